using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using ProtonReplay.Engine;

namespace ProtonReplay.App.Services;

/// <summary>
/// The input and the replay, decoded from the ring at half the width and half the height,
/// on a 20 ms timer off the UI thread, and handed to the UI thread together.
/// </summary>
public sealed class PreviewRenderer : IDisposable
{
    private const int Downscale = 2;
    private readonly ReplayEngine _engine;
    private readonly Func<Frames> _indices;
    private readonly View _live;
    private readonly View _replay;
    private readonly int _width;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;
    private int _blitPending;
    private bool _disposed;
    // Switching the colour clears what is shown, so the next 20 ms tick redraws both at once.
    private PreviewColor _color;

    /// <summary>
    /// Which wiring to draw the preview through. Changing it clears what is shown, and the
    /// next tick redraws both picture panels under the new mapping — it does not wait for a
    /// frame to come and go.
    /// </summary>
    public PreviewColor Color
    {
        get => _color;
        set
        {
            if (_color == value) return;
            _color = value;
            foreach (var v in new[] { _live, _replay })
                lock (v.Gate) v.Shown = -1;
        }
    }

    public PreviewRenderer(ReplayEngine engine, int slotWidth, int slotHeight, Func<Frames> indices)
    {
        _engine = engine;
        _indices = indices;
        // Odd sizes round down. For example, a 1920×1080 slot gives a 960×540 preview.
        _width = slotWidth / Downscale;
        _live = new View(_width, slotHeight / Downscale);
        _replay = new View(_width, slotHeight / Downscale);
        _loop = Task.Run(Loop);
    }

    public WriteableBitmap LiveBitmap => _live.Bitmap;
    public WriteableBitmap ReplayBitmap => _replay.Bitmap;
    public event Action? Updated;

    private async Task Loop()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(20));
        try
        {
            while (await timer.WaitForNextTickAsync(_stop.Token).ConfigureAwait(false))
            {
                // Both Render calls run every tick. The non-short-circuit | keeps a changed live
                // view from skipping the replay.
                var (live, clip, replay) = _indices();
                // Both views behind the one handoff below, so they reach the screen together.
                var changed = Render(_live, -1, live) | Render(_replay, clip, replay);
                // _blitPending keeps at most one Blit queued, however many ticks change something
                // before the UI thread runs it.
                if (changed && Interlocked.Exchange(ref _blitPending, 1) == 0)
                    Dispatcher.UIThread.Post(Blit, DispatcherPriority.Render);
            }
        }
        catch (OperationCanceledException) { }
    }

    private bool Render(View view, int clip, long index)
    {
        // A negative index means nothing to show. Shown set to -1 by Color never equals a real
        // index, so it forces a redraw.
        if (index < 0 || (index == view.Shown && clip == view.ShownClip)) return false;
        // The ring decodes straight into the shown buffer, and the colour mode is read once
        // under the view's lock.
        lock (view.Gate)
        {
            var color = _color;
            var found = clip >= 0
                ? _engine.TryClipPreview(clip, index, Downscale, view.Pixels, _width * 4, color)
                : _engine.TryPreview(index, Downscale, view.Pixels, _width * 4, out _, color);
            // A frame not found leaves the old picture and the old Shown, so the next tick tries
            // again.
            if (!found) return false;
            view.Shown = index;
            view.ShownClip = clip;
            view.Dirty = true;
        }
        return true;
    }

    // One handoff for both panels, so they change together.
    private void Blit()
    {
        // The flag is cleared before copying, so a render finishing during the copy posts another
        // Blit instead of being lost.
        Interlocked.Exchange(ref _blitPending, 0);
        if (_disposed) return;
        Copy(_live);
        Copy(_replay);
        Updated?.Invoke();
    }

    private static void Copy(View view)
    {
        lock (view.Gate)
        {
            // A tick that changed nothing left the buffer as it was: copying an allocation
            // nothing wrote to changes nothing either.
            if (!view.Dirty) return;
            using var fb = view.Bitmap.Lock();
            // Pixels rows are packed at width × 4 bytes (Bgra8888), while the bitmap's rows are
            // RowBytes apart. That is why the copy goes row by row.
            var stride = view.Bitmap.PixelSize.Width * 4;
            for (var row = 0; row < view.Bitmap.PixelSize.Height; row++)
                Marshal.Copy(view.Pixels, row * stride, fb.Address + row * fb.RowBytes, stride);
            view.Dirty = false;
        }
    }

    private sealed class View : IDisposable
    {
        public readonly WriteableBitmap Bitmap;
        public readonly byte[] Pixels;
        public readonly Lock Gate = new();
        public long Shown = -1;
        public int ShownClip = -1;
        public bool Dirty;

        public View(int width, int height)
        {
            Bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96),
                PixelFormat.Bgra8888, AlphaFormat.Opaque);
            Pixels = GC.AllocateArray<byte>(width * height * 4, pinned: true);
        }

        public void Dispose() => Bitmap.Dispose();
    }

    public readonly record struct Frames(long LiveIndex, int Clip, long ClipFrame);

    public void Dispose()
    {
        // This is set before anything is disposed, so a Blit already posted returns without
        // touching the bitmaps.
        _disposed = true;
        _stop.Cancel();
        // The loop ends itself on cancellation. The wait is capped at one second.
        try { _loop.Wait(TimeSpan.FromSeconds(1)); } catch (AggregateException) { }
        _stop.Dispose();
        _live.Dispose();
        _replay.Dispose();
    }
}
