using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using ProtonReplay.App.Models;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Input;

namespace ProtonReplay.App.Controls;

/// <summary>Where the replay buffer is: what has spilled to disk, what is still RAM-hot, where
/// the player stands, and which part gets saved — drag to select a range. Every time is
/// expressed through the phase clock, as an elapsed timestamp the operator recognises from
/// the game: "live" at the right edge, "-5m18" behind it.</summary>
public sealed class BufferTimeline : Control
{
    public static readonly StyledProperty<long> CapacityProperty = AvaloniaProperty.Register<BufferTimeline, long>(nameof(Capacity));
    /// <summary>
    /// -1 on Oldest, Newest, Position and MarkIn means none. Render and the hit tests skip
    /// negatives.
    /// </summary>
    public static readonly StyledProperty<long> OldestProperty = AvaloniaProperty.Register<BufferTimeline, long>(nameof(Oldest), -1);
    public static readonly StyledProperty<long> NewestProperty = AvaloniaProperty.Register<BufferTimeline, long>(nameof(Newest), -1);
    public static readonly StyledProperty<double> PositionProperty = AvaloniaProperty.Register<BufferTimeline, double>(nameof(Position), -1);
    public static readonly StyledProperty<long> RamFramesProperty = AvaloniaProperty.Register<BufferTimeline, long>(nameof(RamFrames));
    public static readonly StyledProperty<long> MarkInProperty = AvaloniaProperty.Register<BufferTimeline, long>(nameof(MarkIn), -1);
    public static readonly StyledProperty<double> PhaseRateProperty = AvaloniaProperty.Register<BufferTimeline, double>(nameof(PhaseRate));
    public static readonly StyledProperty<IReadOnlyList<Clip>?> ClipsProperty = AvaloniaProperty.Register<BufferTimeline, IReadOnlyList<Clip>?>(nameof(Clips));
    public static readonly StyledProperty<Clip?> SelectedClipProperty = AvaloniaProperty.Register<BufferTimeline, Clip?>(nameof(SelectedClip));
    public static readonly StyledProperty<int> RevisionProperty = AvaloniaProperty.Register<BufferTimeline, int>(nameof(Revision));
    public static readonly StyledProperty<ICommand?> SeekCommandProperty = AvaloniaProperty.Register<BufferTimeline, ICommand?>(nameof(SeekCommand));
    public static readonly StyledProperty<ICommand?> RangeCommandProperty = AvaloniaProperty.Register<BufferTimeline, ICommand?>(nameof(RangeCommand));
    public static readonly StyledProperty<ICommand?> PointCommandProperty = AvaloniaProperty.Register<BufferTimeline, ICommand?>(nameof(PointCommand));
    public static readonly StyledProperty<bool> ClipModeProperty = AvaloniaProperty.Register<BufferTimeline, bool>(nameof(ClipMode));

    private static readonly IBrush Background = new SolidColorBrush(Color.FromRgb(36, 36, 40));
    private static readonly IBrush Filled = new SolidColorBrush(Color.FromRgb(60, 70, 84));
    private static readonly IBrush ClipBrush = new SolidColorBrush(Color.FromArgb(176, 47, 125, 216));
    private static readonly IBrush SelectedClipBrush = new SolidColorBrush(Color.FromArgb(208, 79, 168, 255));
    private static readonly IPen MarkInPen = new Pen(Brushes.Gold, 2);
    private static readonly IPen PlayheadPen = new Pen(Brushes.Red, 2);
    private static readonly IBrush DragFill = new SolidColorBrush(Color.FromArgb(96, 240, 192, 32));
    private static readonly IBrush RamFill = new SolidColorBrush(Color.FromRgb(76, 90, 108));
    private static readonly IPen RamEdgePen = new Pen(new SolidColorBrush(Color.FromArgb(128, 255, 255, 255)), 1);
    private static readonly IPen TickPen = new Pen(new SolidColorBrush(Color.FromArgb(96, 255, 255, 255)));
    private static readonly IPen StemPen = new Pen(new SolidColorBrush(Color.FromArgb(160, 143, 184, 255)));
    private static readonly Typeface Face = new(FontFamily.Default);

    /// <summary>Preferred tick spacings in seconds, smallest first. The first one that keeps labels
    /// at least 70 px apart wins; otherwise the last one is used.</summary>
    private static readonly double[] StepLadder = [0.2, 0.5, 1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 900, 1800, 3600];

    public long Capacity { get => GetValue(CapacityProperty); set => SetValue(CapacityProperty, value); }
    public long Oldest { get => GetValue(OldestProperty); set => SetValue(OldestProperty, value); }
    public long Newest { get => GetValue(NewestProperty); set => SetValue(NewestProperty, value); }
    public double Position { get => GetValue(PositionProperty); set => SetValue(PositionProperty, value); }
    public long RamFrames { get => GetValue(RamFramesProperty); set => SetValue(RamFramesProperty, value); }
    public long MarkIn { get => GetValue(MarkInProperty); set => SetValue(MarkInProperty, value); }
    public double PhaseRate { get => GetValue(PhaseRateProperty); set => SetValue(PhaseRateProperty, value); }
    public IReadOnlyList<Clip>? Clips { get => GetValue(ClipsProperty); set => SetValue(ClipsProperty, value); }
    public Clip? SelectedClip { get => GetValue(SelectedClipProperty); set => SetValue(SelectedClipProperty, value); }
    public int Revision { get => GetValue(RevisionProperty); set => SetValue(RevisionProperty, value); }
    public ICommand? SeekCommand { get => GetValue(SeekCommandProperty); set => SetValue(SeekCommandProperty, value); }
    public ICommand? RangeCommand { get => GetValue(RangeCommandProperty); set => SetValue(RangeCommandProperty, value); }
    public ICommand? PointCommand { get => GetValue(PointCommandProperty); set => SetValue(PointCommandProperty, value); }
    public bool ClipMode { get => GetValue(ClipModeProperty); set => SetValue(ClipModeProperty, value); }

    /// <summary>
    /// Left-edge frame of a window of Capacity frames ending at Newest: Newest 999 with Capacity
    /// 600 gives 400.
    /// </summary>
    private double Start => Newest - Capacity + 1;

    /// <summary>
    /// Frame index to pixel, with Start at 0 and Newest + 1 at the right edge, so a frame covers
    /// [X(i), X(i + 1)). With Start 400, Capacity 600 and width 300, frame 700 lands at 150.
    /// </summary>
    private double X(double index) => Capacity <= 0 ? 0 : (index - Start) / Capacity * Bounds.Width;

    /// <summary>
    /// -1 means unset. _dragTo stays -1 until the pointer has moved at least 4 px, so a plain click
    /// never counts as a range.
    /// </summary>
    private long _dragFrom = -1, _dragTo = -1;
    private double _dragStartX;

    static BufferTimeline()
    {
        // Revision is never read while drawing; changing it only forces a redraw, e.g. after the
        // clip list changes without a new reference.
        AffectsRender<BufferTimeline>(CapacityProperty, OldestProperty, NewestProperty, PositionProperty, MarkInProperty, PhaseRateProperty, ClipsProperty, SelectedClipProperty, RevisionProperty, ClipModeProperty, RamFramesProperty);
    }

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        var top = ClipMode ? 4.0 : 18.0; // outside clip mode the clip labels need the strip above the track
        var bar = new Rect(0, top, bounds.Width, Math.Max(0, bounds.Height - top - 16));  // 16 px ruler band below

        context.FillRectangle(Background, bar);
        // Newest of -1 marks an empty buffer; only the background is drawn.
        if (Capacity <= 0 || Newest < 0)
            return;

        // Bottom band: whole buffer — the on-disk segments (filled from the oldest) with the RAM
        // tail lighter at its newest end — then the clips and their labels.
        var onDiskStart = X(Math.Max(Oldest, Start));
        // Oldest may lie before the window, so the fill starts at the left edge. The width clamps
        // to 0 when nothing is held.
        context.FillRectangle(Filled, new Rect(onDiskStart, bar.Top, Math.Max(0, X(Newest + 1) - onDiskStart), bar.Height));

        // A RAM count of zero, or of the whole capacity, draws no RAM band.
        if (RamFrames > 0 && RamFrames < Capacity)
        {
            // The RAM band never starts left of the oldest held frame or of the on-disk fill.
            var ramStart = Math.Max(X(Math.Max(Newest - RamFrames + 1, Oldest)), onDiskStart); // clamped if spill lags the RAM tail
            var edge = X(Newest + 1);
            if (edge > ramStart)
            {
                context.FillRectangle(RamFill, new Rect(ramStart, bar.Top, edge - ramStart, bar.Height));
                context.DrawLine(RamEdgePen, new Point(ramStart, bar.Top), new Point(ramStart, bar.Bottom));

                var ramLabel = new FormattedText("RAM", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Face, 10, Brushes.White);
                // The label shows only when the band is wider than the text plus 6 px.
                if (edge - ramStart > ramLabel.Width + 6)
                    context.DrawText(ramLabel, new Point(ramStart + 3, bar.Top + 2));
            }
        }

        // In clip mode the clips and their labels are not drawn.
        if (Clips is { } clips && !ClipMode)
        {
            // Sorted by In because the label passes below assume left-to-right order. Clips with
            // no In, or that end before the window, are skipped.
            var visible = clips.Where(c => c.In >= 0 && c.Out >= Start).OrderBy(c => c.In).ToList();
            foreach (var clip in visible)
            {
                var x1 = X(Math.Max(clip.In, Start));
                // Out is inclusive, hence Out + 1. The 1.5 px minimum keeps a one-frame clip
                // visible.
                context.FillRectangle(clip == SelectedClip ? SelectedClipBrush : ClipBrush, new Rect(x1, bar.Top + bar.Height * 0.2, Math.Max(1.5, X(clip.Out + 1) - x1), bar.Height * 0.6));
            }

            // Labels float above the band as stem + badge.
            var labels = visible.Select(c =>
            {
                var text = new FormattedText(c.Number.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Face, 11, Brushes.White);
                return (clip: c, text, x: X(Math.Max(c.In, Start)), width: text.Width + 8, left: 0.0);
            }).ToArray();

            // A left-to-right pass pushes each label past its predecessor (no overlap); a
            // right-to-left pass then pulls the labels back inside the bar without reintroducing
            // the overlap.
            for (var i = 0; i < labels.Length; i++)
                labels[i].left = Math.Max(labels[i].x - labels[i].width / 2, i > 0 ? labels[i - 1].left + labels[i - 1].width + 2 : 0);
            // Each label's right limit is 2 px before its right neighbour, or the control's edge
            // for the last one.
            for (var i = labels.Length - 1; i >= 0; i--)
            {
                var right = i < labels.Length - 1 ? labels[i + 1].left - 2 : bounds.Width;
                labels[i].left = Math.Max(0, Math.Min(labels[i].left, right - labels[i].width));
            }

            foreach (var (clip, text, tick, width, left) in labels)
            {
                // The 13 px badge sits in the strip above the track that exists only outside clip
                // mode.
                var pill = new Rect(left, 1, width, 13);
                context.DrawLine(StemPen, new Point(tick, pill.Bottom), new Point(tick, bar.Top + bar.Height * 0.2));
                // When a badge was pushed off its tick, a short elbow joins the badge centre to
                // the stem.
                if (Math.Abs(left + width / 2 - tick) > 1)
                    context.DrawLine(StemPen, new Point(left + width / 2, pill.Bottom), new Point(tick, pill.Bottom + 3));
                context.DrawRectangle(clip == SelectedClip ? SelectedClipBrush : ClipBrush, null, pill, 3, 3);
                context.DrawText(text, new Point(pill.X + 4, pill.Y + (pill.Height - text.Height) / 2));
            }
        }

        // The timebase ruler: one tick per TickStep, newest at the right edge.
        if (PhaseRate > 0 && bounds.Width > 0)
        {
            // Buffer length in seconds: 54000 frames at 60 per second gives 900.
            var bufferSeconds = Capacity / PhaseRate;
            // For 900 s across 700 px, a 60 s step puts ticks 46.7 px apart, so 120 s (93 px) is
            // chosen.
            var step = TickStep(bufferSeconds, bounds.Width);
            // The 1e-6 slack keeps the final tick at exactly bufferSeconds, which repeated
            // additions of steps such as 0.2 can overshoot slightly.
            for (var t = 0.0; t <= bufferSeconds + 1e-6; t += step)
            {
                var x = ClipMode ? X(t * PhaseRate) : X(Newest - t * PhaseRate);
                context.DrawLine(TickPen, new Point(x, bar.Bottom - 6), new Point(x, bar.Bottom));

                var text = new FormattedText(ClipMode ? Elapsed(t) : t == 0 ? "live" : "-" + Elapsed(t),
                    CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Face, 10, Brushes.Gray);
                // Labels are centred on their tick but kept inside the bar.
                var tx = Math.Clamp(x - text.Width / 2, 0, Math.Max(0, bounds.Width - text.Width));
                context.DrawText(text, new Point(tx, bar.Bottom + 2));
            }
        }

        // A mark before the window would fall left of the control, so it is not drawn.
        if (MarkIn >= 0 && MarkIn >= Start)
            context.DrawLine(MarkInPen, new Point(X(MarkIn), bar.Top), new Point(X(MarkIn), bar.Bottom));

        // The playhead reaches a little above the bar, so it stays visible over a mark at the
        // same spot.
        if (Position >= 0 && Position >= Start)
            context.DrawLine(PlayheadPen, new Point(X(Position), bar.Top - 3), new Point(X(Position), bar.Bottom));

        // Drag selection, translucent over the bottom band. It carries its elapsed time as a
        // readout when there is room.
        if (_dragFrom >= 0 && _dragTo >= 0 && _dragFrom != _dragTo)
        {
            // Ordered so a leftward drag draws the same as a rightward one.
            var x1 = X(Math.Min(_dragFrom, _dragTo));
            var x2 = X(Math.Max(_dragFrom, _dragTo));
            context.FillRectangle(DragFill, new Rect(x1, bar.Top, Math.Max(1, x2 - x1), bar.Height));
            if (PhaseRate > 0)
            {
                // Frame span to seconds: 1800 frames at 60 per second reads "30s".
                var readout = new FormattedText(Elapsed(Math.Abs(_dragTo - _dragFrom) / PhaseRate),
                    CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Face, 11, Brushes.White);
                if (x2 - x1 > readout.Width + 6)
                    context.DrawText(readout, new Point(x1 + 3, bar.Top + 3));
            }
        }
    }

    /// <summary>The first ladder step whose ticks stay at least 70 px apart across the buffer;
    /// the ladder's largest step when none does.</summary>
    private static double TickStep(double seconds, double width)
    {
        foreach (var step in StepLadder)
            if (width / (seconds / step) >= 70)
                return step;
        return StepLadder[^1];
    }

    /// <summary>Elapsed mark-phase time as the game shows it: bare seconds under a minute,
    /// "5m18" above — whole minutes drop the seconds (a 15-minute buffer shows "15m").</summary>
    private static string Elapsed(double seconds)
    {
        if (seconds < 60)
            return seconds.ToString(seconds < 1 ? "0.#" : "0", CultureInfo.InvariantCulture) + "s";
        // Rounds to whole seconds first: 318.4 gives "5m18", 305 gives "5m05", 900 gives "15m".
        var whole = (int)Math.Round(seconds);
        return whole % 60 == 0 ? $"{whole / 60}m" : $"{whole / 60}m{whole % 60:00}";
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        // Capture so a drag keeps reporting after the pointer leaves the control.
        e.Pointer.Capture(this);
        _dragStartX = e.GetPosition(this).X;
        _dragFrom = IndexAt(_dragStartX);
        _dragTo = -1;

        // Double-click hands the frame under the pointer to the point command instead of seeking there.
        if (e.ClickCount >= 2)
        {
            // Disarms the drag so the moves and release that follow this press neither seek nor
            // send a range.
            _dragFrom = -1;
            if (PointCommand is { } pointCommand && IndexAt(_dragStartX) is { } point && point >= 0)
                pointCommand.Execute(point);
            return;
        }

        // A press seeks at once, so a click that never moves still seeks.
        Seek(_dragStartX);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // Only a press on this control that armed a drag with the left button reaches the drag
        // logic.
        if (!ReferenceEquals(e.Pointer.Captured, this) || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || _dragFrom < 0)
            return;

        var x = e.GetPosition(this).X;
        // Within 4 px of the press and before any drag has begun, movement keeps seeking. Once
        // _dragTo is set, it stays a drag even back inside that distance.
        if (Math.Abs(x - _dragStartX) < 4 && _dragTo < 0)
        {
            Seek(x);
            return;
        }

        _dragTo = IndexAt(x);
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        e.Pointer.Capture(null);
        // The range goes out low-to-high as a pair of frame indices, whichever way the drag ran,
        // and only when the ends differ.
        if (_dragFrom >= 0 && _dragTo >= 0 && _dragFrom != _dragTo && RangeCommand is { } command)
            command.Execute((Math.Min(_dragFrom, _dragTo), Math.Max(_dragFrom, _dragTo)));

        // Clearing both ends also removes the selection overlay on the next redraw.
        _dragFrom = _dragTo = -1;
        InvalidateVisual();
    }

    private long IndexAt(double x)
    {
        // -1 means there is no frame to hit; callers treat negative as nothing.
        if (Capacity <= 0 || Newest < 0 || Bounds.Width <= 0)
            return -1;

        // Inverse of X, truncated to a whole frame and clamped to the held frames, so a captured
        // pointer past either edge still yields a valid index. With Start 400, Capacity 600 and
        // width 300, x = 150 gives 700.
        return (long)Math.Clamp(Start + x / Bounds.Width * Capacity, Math.Max(Oldest, 0), Newest);
    }

    private void Seek(double x)
    {
        if (Capacity <= 0 || Newest < 0 || Bounds.Width <= 0)
            return;

        var index = (long)Math.Clamp(Start + x / Bounds.Width * Capacity, Math.Max(Oldest, 0), Newest);
        // The seek is sent only when SeekCommand exists and accepts the index.
        if (SeekCommand?.CanExecute(index) ?? false)
            SeekCommand.Execute(index);
    }
}
