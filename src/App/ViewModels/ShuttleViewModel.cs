/*
 * Maps a ShuttleXpress controller onto an `IControlTarget`. `ShuttleButton` and `RingStep` write
 * each edit straight into the shared `ShuttleSettings`, so changes take effect at once.
 * `ShuttleViewModel` starts the device and then polls it every 10 ms on the UI dispatcher. Each
 * poll refreshes the display text and turns ring changes into play or speed commands. It also
 * turns jog detent changes into phase steps and button presses into actions, with a 120 ms
 * debounce and a release call when a held button comes up. `Dispose` stops the timer and the
 * device.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using ProtonReplay.App.Models;
using ProtonReplay.App.Services;
using ProtonReplay.Engine;

namespace ProtonReplay.App.ViewModels;

public sealed partial class ShuttleButton : ObservableObject
{
    private readonly ShuttleSettings _settings;

    public ShuttleButton(int number, ShuttleSettings settings)
        {
        this._settings = settings;
        this.Number = number;
        this.Label = $"Button {number}";
        // When the settings hold fewer entries than this button number, `ElementAtOrDefault`
        // yields the enum's default value.
        this._choice = ActionChoice.For(settings.Buttons.ElementAtOrDefault(number - 1));
        }

    public int Number { get; }
    public string Label { get; }

    [ObservableProperty]
    private ActionChoice _choice;

    partial void OnChoiceChanged(ActionChoice value)
        {
        // Grows the array with `None` entries when it is too short, e.g. length 3 for button 5
        // appends two entries before the write.
        if (this._settings.Buttons.Length < this.Number)
            this._settings.Buttons = this._settings.Buttons.Concat(Enumerable.Repeat(ControlAction.None, this.Number - this._settings.Buttons.Length)).ToArray();
        this._settings.Buttons[this.Number - 1] = value.Action;
        }

    [ObservableProperty]
    private bool _held;
}

/// One detent of the ring, with its own speed.
public sealed partial class RingStep : ObservableObject
{
    private readonly ShuttleSettings _settings;

    public RingStep(int position, ShuttleSettings settings)
        {
        this._settings = settings;
        this.Position = position;
        // A missing speed entry reads as 0.
        this._percent = (decimal)settings.RingSpeeds.ElementAtOrDefault(position - 1);
        }

    public int Position { get; }

    [ObservableProperty]
    private decimal _percent;

    /// <summary>
    /// Indexes directly, relying on the view model constructor having ensured at least seven ring
    /// speeds.
    /// </summary>
    partial void OnPercentChanged(decimal value) => this._settings.RingSpeeds[this.Position - 1] = (double)value;
}

public sealed partial class ShuttleViewModel : ObservableObject, IDisposable
{
    public IReadOnlyList<string> RingModes { get; } = new[] {
        "Play while the ring is turned",
        "The ring only sets the speed",
    };

    private readonly ShuttleSettings _settings;
    private readonly IControlTarget _target;
    private readonly DispatcherTimer _poll;

    /// <summary>
    /// `_lastRing` is the ring position last acted on. `_lastJog` stays null until the first
    /// connected poll, so the first jog reading only sets a baseline.
    /// </summary>
    private int _lastRing;
    private int? _lastJog;

    // A second press of the same button within 120 ms is a bounce.
    private const long BounceMs = 120;
    /// <summary>
    /// Holds the `Environment.TickCount64` time of each button's last accepted press, starting at
    /// 0.
    /// </summary>
    private readonly long[] _pressedAt = new long[Shuttle.ButtonCount];
    /// <summary>
    /// The button bit mask from the previous poll, used to detect releases.
    /// </summary>
    private uint _held;

    public ShuttleViewModel(ShuttleSettings settings, IControlTarget target)
        {
        this._settings = settings;
        this._target = target;
        // Fewer than seven speeds replaces the whole list with the default table.
        if (this._settings.RingSpeeds.Length < 7)
            this._settings.RingSpeeds = new[] { 5.0, 10, 20, 25, 50, 75, 100 };
        this.Buttons = new ObservableCollection<ShuttleButton>(Enumerable.Range(1, Shuttle.ButtonCount).Select(n => new ShuttleButton(n, settings)));
        this.RingSteps = new ObservableCollection<RingStep>(Enumerable.Range(1, 7).Select(p => new RingStep(p, settings)));
        this.JogPhases = settings.JogPhases;
        // Index 0 means the ring holds playback while turned, and index 1 means it only sets the
        // speed.
        this.RingModeIndex = settings.RingHold ? 0 : 1;
        try
            { Shuttle.Start(); }
        catch (EngineException ex)
            { this.Status = ex.Message; }

        // A `DispatcherTimer` runs `Poll` on the UI thread at input priority, so bound properties
        // can be set directly.
        this._poll = new DispatcherTimer(TimeSpan.FromMilliseconds(10), DispatcherPriority.Input, (_, _) => this.Poll());
        this._poll.Start();
        }

    public ObservableCollection<ShuttleButton> Buttons { get; }
    public ObservableCollection<RingStep> RingSteps { get; }
    public string RingText { get => this._ringText; set => this.SetProperty(ref this._ringText, value); }
    private string _ringText = "";

    public static IReadOnlyList<ActionChoice> Actions => ActionChoice.All;

    [ObservableProperty]
    private string _status = "ShuttleXpress not detected";

    [ObservableProperty]
    private bool _connected;

    [ObservableProperty]
    private string _jogText = "";

    [ObservableProperty]
    private string _rawText = "";

    [ObservableProperty]
    private int _jogPhases;

    [ObservableProperty]
    private int _ringModeIndex;

    /// <summary>
    /// The settings keep at least 1 even if the property holds a smaller value.
    /// </summary>
    partial void OnJogPhasesChanged(int value) => this._settings.JogPhases = Math.Max(1, value);
    /// <summary>
    /// Any index other than 1 counts as hold mode.
    /// </summary>
    partial void OnRingModeIndexChanged(int value) => this._settings.RingHold = value != 1;

    private void Poll()
        {
        ShuttleState state;
        try
            { state = Shuttle.Poll(); }
        catch (EngineException)
            { return; }

        if (this.Connected != state.Connected)
            Log.Write(state.Connected ? "shuttle connected: " + state.Product : "shuttle disconnected");
        this.Connected = state.Connected;
        this.Status = state.NotPermitted
            ? "Access denied: allow the app in System Settings › Privacy & Security › Input Monitoring"
            : state.Connected ? $"{state.Product} connected · {state.Reports} reports received" : "ShuttleXpress not detected";
        // Resetting the baselines on disconnect means the first readings after a reconnect don't
        // send a ring or jog jump.
        if (!state.Connected)
            {
            this._lastJog = null;
            this._lastRing = 0;
            return;
            }

        // With the default speeds, ring -3 shows "Ring: -3 (-20%)", because position 3 maps to 20.
        this.RingText = state.Ring == 0 ? "Ring: centred" : string.Create(CultureInfo.InvariantCulture, $"Ring: {state.Ring:+0;-0} ({Math.Sign(state.Ring) * this.RingSpeed(state.Ring):0}%)");
        this.JogText = string.Create(CultureInfo.InvariantCulture, $"Jog: {state.Jog} detents");
        this.RawText = "Last report: " + string.Join(' ', state.LastReport.Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
        for (int b = 0; b < this.Buttons.Count; b++)
            this.Buttons[b].Held = (state.Buttons & (1u << (Shuttle.FirstButtonBit + b))) != 0;

        // Commands go out only when the ring moves. In hold mode, centring plays at 0, and ring +5
        // plays at 50/100 = 0.5 with the defaults. In speed-only mode, centring sends nothing.
        if (state.Ring != this._lastRing)
            {
            if (this._settings.RingHold)
                this._target.PlayAt(state.Ring == 0 ? 0 : Math.Sign(state.Ring) * this.RingSpeed(state.Ring) / 100);
            else if (state.Ring != 0)
                this._target.SetSpeedPercent(this.RingSpeed(state.Ring));
            this._lastRing = state.Ring;
            }
        if (this._lastJog is int lastValue && state.Jog != lastValue)
            this._target.StepPhases((state.Jog - lastValue) * Math.Max(1, this._settings.JogPhases));
        this._lastJog = state.Jog;

        for (int b = 0; b < this.Buttons.Count; b++)
            {
            int bit = Shuttle.FirstButtonBit + b;
            bool down = (state.Buttons & (1u << bit)) != 0;
            if ((state.Pressed & (1u << bit)) != 0)
                {
                long now = Environment.TickCount64;
                // Presses at 1000 and 1080 ms differ by 80 < 120, so the second press is ignored.
                // `_pressedAt` keeps 1000, so a third press at 1130 is accepted.
                if (now - this._pressedAt[b] < BounceMs)
                    Log.Write($"shuttle button {b + 1}: bounced {now - this._pressedAt[b]} ms after the last press, ignored");
                else
                    {
                    this._pressedAt[b] = now;
                    Log.Write($"shuttle button {b + 1}: {this.Buttons[b].Choice.Action}");
                    this._target.Execute(this.Buttons[b].Choice.Action);
                    }
                }
            else if (!down && (this._held & (1u << bit)) != 0)
                this._target.Release(this.Buttons[b].Choice.Action);
            }
        // Stored after the loop so the next poll compares against this poll's buttons.
        this._held = state.Buttons;
        }

    /// <summary>
    /// The ring magnitude is clamped to 1 to 7, e.g. ring -9 uses the seventh speed. The sign is
    /// applied by the callers.
    /// </summary>
    private double RingSpeed(int ring) => this._settings.RingSpeeds[Math.Clamp(Math.Abs(ring), 1, 7) - 1];

    public void Dispose()
        {
        this._poll.Stop();
        Shuttle.Stop();
        }
}
