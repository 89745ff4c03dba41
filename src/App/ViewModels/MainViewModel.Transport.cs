using System.Globalization;
using System.Net.Sockets;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ProtonReplay.App.Models;
using ProtonReplay.App.Services;
using ProtonReplay.Engine;

namespace ProtonReplay.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IControlTarget, IApiTarget, IDisposable
{
    // Mark follows the output: the last card driven on a replay stops, one driven on
    // the live edge stops. cause is what drove the card — the Air button is air, the
    // Playback transport is not, and the choice for one says nothing about the other.
    private void MarksFollow(bool replay, TargetCause cause = TargetCause.Playback)
    {
        // Auto follows only the transport and OnAir only the Air button. Live and Clip never
        // follow, because they fix the side outright.
        var follows = Marks switch
        {
            MarkMode.Auto => cause == TargetCause.Playback,
            MarkMode.OnAir => cause == TargetCause.Air,
            _ => false
        };
        // A target chosen by hand (_targetPinned) is never moved here. When the side is already
        // the same, nothing is rewritten.
        if (!follows || _targetPinned || ReplayChosenForMarks == replay) return;
        ReplayChosenForMarks = replay;
        MarksOnReplay = replay;
    }

    // Which side of the card Mark and I/O are reading -- read now so the answer does
    // not move between the two mark events a tap fires.
    private bool MarksOnReplayNow() => Marks switch
    {
        MarkMode.Live => false,
        MarkMode.Clip => true,
        _ => ReplayChosenForMarks
    };

    private MarkPoint CurrentMark()
    {
        if (!MarksOnReplayNow()) return new MarkPoint(null, LiveIndex());
        // The 1e-9 absorbs floating error just under a whole frame: a position of 41.9999999999
        // marks frame 42, not 41.
        var at = (long)System.Math.Floor(_replay.Position + 1e-9);
        if (LoadedClip is { } loaded) return new MarkPoint(loaded, at);
        // On the output's own object the frame numbers are the output's: pin the live
        // one to the source clock, where the source side reads the number.
        return new MarkPoint(null, _replay.FollowLive ? LiveIndex() : at);
    }

    // Pointing Mark at a deck from either edge: the jog wheel turning, or the headers
    // letting go. Forcing Mark at the far side from Mark on the playback card or
    // Mark on air would send the I/O points somewhere unexpected.
    public void ChooseMarkTarget(bool replay)
    {
        // Auto and OnAir are kept as they are; any other mode is forced to the side chosen.
        if (Marks is not (MarkMode.Auto or MarkMode.OnAir))
            Marks = replay ? MarkMode.Clip : MarkMode.Live;
        ReplayChosenForMarks = replay;
        // Pinning keeps MarksFollow from moving the choice afterwards.
        _targetPinned = true;
        MarksOnReplay = MarksOnReplayNow();
        Log.Write("jog on " + (MarksOnReplay ? "replay" : "buffer"));
    }

    // Back onto the buffer, remembering the place in the clip being left.
    private void IntoBuffer()
    {
        if (!Ready) return;
        // This must run before LoadClip(-1), while the clip is still loaded and its position is
        // still readable.
        if (LoadedClip != null) RememberClipPosition();
        _engine!.LoadClip(_channel, -1);
        IsPlaying = false;
    }

    // Into the selected clip, or the first one. Nothing playable means nothing.
    private Clip? IntoClip()
    {
        if (!Ready || LoadedClip != null) return null;
        var pick = SelectedClip ?? Clips.FirstOrDefault();
        if (pick is null || !pick.Playable) return null;
        Cue(pick);   // one path for cueing: the list, Cue and the front end's row tap
        return pick;
    }

    [RelayCommand]
    public void ToggleMarkTarget()
    {
        if (!Ready) return;
        if (LoadedClip != null) { IntoBuffer(); Log.Write("jog on the buffer"); }
        else if (!_replay.FollowLive)
        {
            IntoBuffer();
            Log.Write("jog back on the live edge");
        }
        else
        {
            var clip = IntoClip();
            if (clip != null) Log.Write("jog on " + clip.Name);
            else Log.Write("jog on the buffer, no clip to go back into");
        }
        MarksFollow(true);
    }

    [RelayCommand]
    public void TogglePlay()
    {
        if (IsPlaying) { Pause(); return; }
        // Off the live edge on the buffer, Play jumps back to the live edge and does not start
        // playing, so IsPlaying stays false.
        if (Ready && LoadedClip == null && !_replay.FollowLive)
        {
            IntoBuffer();
            Log.Write("play on the buffer: back on the live edge");
            return;
        }
        Play();
    }

    // The transport's one meaning per card, the way Mark's is.
    private void Play()
    {
        if (!Ready) return;
        _engine!.SetSpeed(_channel, Speed);
        IsPlaying = true;
        MarksFollow(false);
        Log.Write($"play speed={Speed}");
    }

    private void Pause()
    {
        if (!Ready) return;
        _engine!.SetSpeed(_channel, 0);
        IsPlaying = false;
        MarksFollow(true);
        Log.Write("pause");
    }

    [RelayCommand] private void StepBack() => Step(-1);
    [RelayCommand] private void StepForward() => Step(1);

    // Whole frames. Moving through the timeline is how a replay happens, so the card
    // does not keep running away from under the jog.
    public void Step(int frames)
    {
        if (!Ready) return;
        _engine!.Step(_channel, frames);
        IsPlaying = false;
        Log.Write($"step {frames}");
    }

    // Jog knob and 1s steppers: a second of signal per turn or tap, whole frames so
    // the play position does not round off.
    public void StepSeconds(int direction)
    {
        var rate = LoadedClip?.Meta.PhaseRate ?? _input.PhaseRate;
        // The step is rounded to whole frames, using the loaded clip's rate when there is one:
        // 59.94 fps steps 60 frames.
        Step(direction * (int)System.Math.Round(rate));
    }

    // Start / End of the timeline the transport is in: the buffer, or a clip from its
    // own top. The end of the buffer is the live edge.
    [RelayCommand]
    public void GoToStart()
    {
        if (!Ready) return;
        // A clip's timeline starts at frame 0, while the buffer's starts at its oldest kept frame.
        _engine!.Seek(_channel, LoadedClip == null ? _input.Oldest : 0);
        Pause();
    }

    [RelayCommand]
    public void GoToEnd()
    {
        if (!Ready) return;
        // On the buffer, the end is the live edge, which is treated like playing, so marks follow
        // as Play would.
        if (LoadedClip == null) { IntoBuffer(); MarksFollow(false); return; }
        _engine!.Seek(_channel, LoadedClip.Frames - 1);
        Pause();
    }

    [RelayCommand]
    public void SpeedPreset(string preset)
    {
        // The preset must be a numeric command parameter; int.Parse throws otherwise. Values
        // outside 1..4 are clamped.
        _speedPreset = System.Math.Clamp(int.Parse(preset, CultureInfo.InvariantCulture), 1, 4);
        SpeedPercent = PresetPercent(_speedPreset);
        Play();
    }

    // The presets are multiples of the speed that gives one output phase per input
    // phase, capped at 100 %; the last one is always 100 %.
    private double PresetPercent(int preset) =>
        preset < 4 ? System.Math.Min(100, preset * _nativePercent) : 100;

    /// <summary>
    /// This returns 0 when the speed matches no preset within 0.01 %.
    /// </summary>
    private int PresetOf(double percent)
    {
        for (var preset = 1; preset <= 4; preset++)
            if (System.Math.Abs(percent - PresetPercent(preset)) < 0.01) return preset;
        return 0;
    }

    private double NativePercent()
    {
        var inputRate = _input.PhaseRate;
        var mode = _outputMode;
        // For example, a 50 fps output over a 200 phases/s input gives 25 %. With no output or a
        // zero input rate, this falls back to 25.
        return mode is { } && inputRate > 0
            ? System.Math.Min(100, 100 * mode.Rate / inputRate)
            : 25;   // matching the pipe: the former fixed presets
    }

    private void UpdateSpeedPresets()
    {
        static string Text(double v) => v.ToString("0.#", CultureInfo.InvariantCulture) + "%";
        var native = NativePercent();
        _nativePercent = native;
        // A preset of 0 means a free speed, which is left alone when the rate changes.
        if (_speedPreset > 0) SpeedPercent = PresetPercent(_speedPreset);   // re-pick: the rate changed under the speed
        Preset1Text = Text(native);
        Preset2Text = Text(System.Math.Min(100, 2 * native));
        Preset3Text = Text(System.Math.Min(100, 3 * native));
        Preset4Text = "100%";
    }

    // Inputs and outputs read differently (fields over frames, a phase as well), so
    // the whole-speed arithmetic asks the display -- which runs the same test as the
    // matching that decides whether a player could keep up, leftovers and all.
    private void FillFormatChoices(InputStatus input)
    {
        _choosingFormats = true;
        _formatsFor = input;
        InputFormatText = string.Create(CultureInfo.InvariantCulture,
            $"{input.Height}p{input.BaseRate:0.##} · {input.Phases} phases · {input.PhaseRate:0.##} fps (detected)");

        OutputFormats.Clear();
        var fps = DisplayModes.HdProgressiveAt(input.FrameDuration, input.TimeScale);
        if (fps != null) OutputFormats.Add(new OutputChoice(null, $"Match input · {fps.Name} · {StrideHint(fps.Rate)}"));
        foreach (var (mode, _) in DisplayModes.WholeOutputs(input.FrameDuration, input.TimeScale, input.Phases))
            OutputFormats.Add(new OutputChoice(mode, $"{mode.Name} · {StrideHint(mode.Rate)}"));
        // An unknown saved mode falls back to the first entry, which is "Match input" whenever the
        // input has a progressive mode.
        SelectedOutputFormat = OutputFormats.FirstOrDefault(c => c.Mode?.Mode.ToString() == _settings.OutputMode)
            ?? OutputFormats.FirstOrDefault();
        if (_settings.OutputMode.Length > 0 && SelectedOutputFormat?.Mode is null)
            Status = $"Output {_settings.OutputMode} does not divide {input.PhaseRate:0.##} fps evenly; back to matching the input";

        // Exports: the output's rate, every phase, or any progressive mode.
        ExportRates.Clear();
        // The empty key is the one ExportTiming treats as matching the output.
        ExportRates.Add(new ExportChoice("", "Match output"));
        ExportRates.Add(new ExportChoice("phases", string.Create(CultureInfo.InvariantCulture, $"{input.PhaseRate:0.##} fps · real time, every phase")));
        foreach (var mode in DisplayModes.HdOutputs
            .Where(m => !m.Interlaced)
            .OrderByDescending(m => m.Rate))
            ExportRates.Add(new ExportChoice($"{mode.FrameDuration}/{mode.TimeScale}",
                string.Create(CultureInfo.InvariantCulture, $"{mode.Rate:0.##} fps · {StrideHint(mode.Rate)}")));
        SelectedExportRate = ExportRates.FirstOrDefault(c => c.Key == _settings.ExportRate) ?? ExportRates[0];
        _choosingFormats = false;
    }

    // Reopen the output in the chosen mode, or in the input's own when matching.
    private void ApplyOutputFormat()
    {
        var target = SelectedOutputFormat?.Mode ?? DisplayModes.HdProgressiveAt(_input.FrameDuration, _input.TimeScale);
        // There is no reopen when nothing matches or the mode is unchanged.
        if (target is null || target == _outputMode) return;
        var source = ReplayOnAir ? OutputSource.Replay : OutputSource.Live;
        try
        {
            // After a failed open there is no output left to close.
            if (_outputMode is not null) _engine!.CloseOutput(_channel);
            // The old output is closed, so a failed open below leaves no mode named, and choosing
            // the old mode again opens it.
            _outputMode = null;
            _channel = _engine!.OpenOutput(OutputDevice?.Index ?? 0, target.Mode, source);
            _outputMode = target;
            // The reopened channel gets the live phase and loop setting applied again.
            _engine.SetLivePhase(_channel, _livePhase);
            _engine.SetLoop(_channel, IsLoop);
            // The presets depend on the output rate, so they are recomputed for the new mode.
            UpdateSpeedPresets();
            Notice = "Output now " + target.Name;
            _noticeUntil = Environment.TickCount64 + 5000;
            Log.Write("output " + target.Name);
        }
        catch (EngineException ex)
        {
            Status = "Output " + target.Name + " not opened: " + ex.Message;
            Log.Write("output " + target.Name + " failed: " + ex.Message);
        }
    }

    private void InputFormatChanged(InputStatus input)
    {
        // This logs _formatsFor before FillFormatChoices overwrites it with the new input.
        Log.Write(string.Create(CultureInfo.InvariantCulture,
            $"input format {_formatsFor.Height}p{_formatsFor.BaseRate:0.##} x{_formatsFor.Phases} -> {input.Height}p{input.BaseRate:0.##} x{input.Phases}"));
        _input = input;
        FillFormatChoices(input);
        ApplyOutputFormat();
        UpdateSpeedPresets();
        Notice = string.Create(CultureInfo.InvariantCulture,
            $"Input now {input.Height}p{input.BaseRate:0.##}, {input.PhaseRate:0.##} fps; output {_outputMode?.Name}");
        _noticeUntil = Environment.TickCount64 + 8000;
    }

    /// <summary>
    /// Whole rates print as is, and rates 0.1 % under a whole one print as a fraction. For example,
    /// 50 gives "50p", and 59.94 × 1.001 = 60.00 gives "60/1.001p".
    /// </summary>
    private static string StrideHint(double rate) =>
        (rate % 1 == 0 ? ((int)rate).ToString()
         : System.Math.Abs(rate * 1.001 - System.Math.Round(rate * 1.001)) < 0.01 ? ((int)System.Math.Round(rate * 1.001)) + "/1.001"
         : ((int)System.Math.Round(rate * 1.001)).ToString()) + "p";

    private (long duration, long timeScale) ExportTiming(Clip clip)
    {
        var key = SelectedExportRate?.Key ?? "";
        if (key == "phases") return RationalFor(clip.Meta.PhaseRate);
        var parts = key.Split('/');
        if (parts.Length == 2 && long.TryParse(parts[0], CultureInfo.InvariantCulture, out var d)
            && long.TryParse(parts[1], CultureInfo.InvariantCulture, out var s)) return (d, s);
        // An empty key means matching the output. With no output open, this uses the phase rate
        // over the phase count, e.g. 200 / 4 = 50 fps.
        return _outputMode is { } mode ? (mode.FrameDuration, mode.TimeScale)
            : RationalFor(clip.Meta.PhaseRate / System.Math.Max(1, clip.Meta.Phases));   // matching: the pipe's rate
    }

    // The native rate, or its NTSC twin (x1000/1001) when the decimal rate lies 0.1 %
    // off it.
    private static (long duration, long timeScale) RationalFor(double rate)
    {
        // For 59.94, 59.94 × 1.001 rounds to 60, giving (1001, 60000). For 50, the rate is whole,
        // giving (1000, 50000).
        var ntsc = rate * 1.001;
        if (System.Math.Abs(rate - System.Math.Round(rate)) > 0.001 && System.Math.Abs(ntsc - System.Math.Round(ntsc)) < 0.01)
            return (1001, (long)System.Math.Round(ntsc) * 1000);
        return (1000, (long)System.Math.Round(rate * 1000));
    }

    public void NudgeSpeed(double delta) =>
        SpeedPercent = System.Math.Clamp(System.Math.Round(SpeedPercent + delta), 0, 100);

    [RelayCommand]
    public void ToggleLoop() => IsLoop = !IsLoop;

    [RelayCommand]
    private void Seek(long index)
    {
        if (!Ready) return;
        // Any slider move unloads the clip and clears the range before seeking, so the index is a
        // buffer frame.
        if (LoadedClip != null) _engine!.LoadClip(_channel, -1);   // a slider returns the transport to the buffer
        _engine!.SetRange(_channel, -1, -1);
        _engine.Seek(_channel, index);
        Position = index;
        MarksFollow(true);
        Log.Write($"seek {index}");
    }

    // The slider under the clip timeline works the clip it shows: a different clip is
    // loaded first.
    [RelayCommand]
    private void SeekInClip(long frame)
    {
        if (!Ready || DisplayedClip is not { Playable: true } clip) return;
        if (clip != LoadedClip)
        {
            _engine!.LoadClip(_channel, clip.EngineId);
            IsPlaying = false;
            Log.Write($"cue clip {clip.Number} from its timeline");
        }
        _engine!.Seek(_channel, frame);
        ClipPosition = frame;
        MarksFollow(true);
    }

    // Remember where the jog was on the clip it is about to leave, wherever it goes
    // next -- a slider of the other one's deck included.
    private void RememberClipPosition()
    {
        if (Ready && LoadedClip is { } clip) clip.LastPosition = _replay.Position;
    }

    [RelayCommand]
    public void GoLive()
    {
        if (!Ready) return;
        _engine!.SetSource(_channel, OutputSource.Live);
        // Set here rather than left to the next poll, as in TakeReplay.
        ReplayOnAir = false;
        // With a clip loaded, the clip stays cued and only the source changes.
        if (LoadedClip == null) _engine.LoadClip(_channel, -1);   // back to the live edge
        MarksFollow(false, TargetCause.Air);
        Log.Write("live");
    }

    [RelayCommand]
    public void TakeReplay()
    {
        if (Ready)
        {
            _engine!.SetSource(_channel, OutputSource.Replay);
            // Set here rather than left to the next poll, so a toggle right after reads what is
            // on air.
            ReplayOnAir = true;
        }
        MarksFollow(true, TargetCause.Air);
        Log.Write("replay");
    }

    [RelayCommand]
    public void ToggleOnAir()
    {
        if (ReplayOnAir) GoLive(); else TakeReplay();
    }

    [RelayCommand]
    public void ReplayBack()
    {
        if (!Ready || _input.Newest < 0) return;
        _engine!.LoadClip(_channel, -1);                                    // back to the buffer
        // For example, Newest 10000, BackSeconds 5 and 50 fps land on 9750, but never before the
        // oldest frame.
        _engine!.Seek(_channel, System.Math.Max(_input.Oldest, _input.Newest - (double)BackSeconds * _input.PhaseRate));
        Log.Write($"back {BackSeconds}s");
        // Play runs before TakeReplay. Play moves marks as the Playback cause with replay false,
        // then TakeReplay moves them as the Air cause with replay true. In Auto mode only the
        // first applies; in OnAir mode only the second does.
        Play();                       // the replay starts moving, so that is what plays
        TakeReplay();
    }

    /// <summary>
    /// _settings.Phases must be above zero; the index cycles 0..Phases-1.
    /// </summary>
    public void NextLivePhase() => LivePhaseIndex = (LivePhaseIndex + 1) % _settings.Phases;

    // The HTTP control API, so a phone on the same network can play and cut.
    // It starts only when asked.
    private void ApplyApi()
    {
        // The old listener is disposed first, so its port is free for the new one.
        _api?.Dispose();
        _api = null;
        if (!ApiEnabled) { ApiText = "Off. On, a microphone or a button on the network can cut clips."; return; }
        var api = new ControlApi(this, ApiPort, ApiToken);
        api.Start();
        // The listener is kept even when it is not running, so the next call disposes it.
        _api = api;
        ApiText = api.Running
            ? $"Answering on port {ApiPort}: {LocalAddresses(ApiPort)} — open one on a phone on the same network"
            : "Not answering: " + api.Problem;
        Log.Write("api: " + ApiText);
    }

    private static string LocalAddresses(int port)
    {
        var hints = new List<string>();
        try
        {
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                // This skips interfaces that are down and loopback, and lists IPv4 addresses only.
                if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up
                    || nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                foreach (var address in nic.GetIPProperties().UnicastAddresses)
                    if (address.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        hints.Add($"http://{address.Address}:{port}/");
            }
        }
        catch (Exception ex) when (ex is System.Net.NetworkInformation.NetworkInformationException or PlatformNotSupportedException) { }   // asking for every address the network offers is optional
        // With no address found, this falls back to the machine name.
        return hints.Count > 0 ? string.Join("  ", hints) : $"http://{Environment.MachineName}:{port}/";
    }

    // The jog listener and the API both get here — anything else marshals to the UI
    // thread, so the command does the same thing it would from a button.
    private static T OnInterfaceThread<T>(Func<T> work) =>
        Avalonia.Threading.Dispatcher.UIThread.CheckAccess() ? work() : Avalonia.Threading.Dispatcher.UIThread.Invoke(work);

    /// <summary>
    /// The buffer length is inclusive: frames 0..4999 at 50 fps give 100 s. The -4 and 2 here must
    /// match the defaults in ClipAroundEvent.
    /// </summary>
    public ApiState State() => OnInterfaceThread(() => new ApiState(
        Ready, ReplayOnAir, Oldest, Newest, PhaseRate,
        PhaseRate > 0 && Newest >= 0 ? (Newest - Oldest + 1) / PhaseRate : 0,
        -4, 2,   // the event window the Clip button cuts by default
        Clips.Count, Clips.FirstOrDefault()?.Name,
        LastEvent.Length > 0 ? LastEvent : null));

    // One event: the clip runs from fromSeconds to toSeconds around the live frame,
    // backdated by agoMs for a caller whose button was late. When its end is not
    // filmed yet, the cut waits for it.
    public ApiResult ClipAroundEvent(double? fromSeconds, double? toSeconds, double agoMs, string? name) => OnInterfaceThread(() =>
    {
        if (!Ready || _input.Newest < 0)
            return new ApiResult(false, "No picture: the card is not running", -1, -1, 0, 0);
        // The rate is floored at 1 so the seconds arithmetic never divides by zero.
        var rate = System.Math.Max(1, _input.PhaseRate);
        var from = System.Math.Clamp(fromSeconds ?? -4, -600, 600);
        var to = System.Math.Clamp(toSeconds ?? 2, -600, 600);
        // agoMs is clamped to 0..60 s. For example, 300 ms at 50 fps backs the anchor off 15
        // frames.
        var anchor = LiveIndex() - (long)System.Math.Round(System.Math.Clamp(agoMs, 0, 60000) * rate / 1000);
        // With the defaults -4 and 2 at 50 fps, first is anchor-200 and last is anchor+100, giving
        // 301 frames or 6.02 s.
        var first = anchor + (long)System.Math.Round(from * rate);
        var last = anchor + (long)System.Math.Round(to * rate);
        // This is checked before first is clamped to the buffer, so a window whose end has been
        // dropped can still pass.
        if (last <= first) return new ApiResult(false, "Nothing to cut: the window ends before it starts", -1, -1, 0, 0);
        if (first < _input.Oldest) first = System.Math.Max(_input.Oldest, 0);
        var wait = WaitFor(last, rate);
        if (wait > 0)
        {
            // first and last are fixed now, so the cut keeps the window the caller asked for.
            Later(wait, () => CutEvent(first, last, name, 0));
            var cutting = $"Clip of {(last - first + 1) / rate:0.0} s in {wait} ms, once the end of it is filmed";
            LastEvent = cutting;
            return new ApiResult(true, cutting, first, last, (last - first + 1) / rate, wait);
        }
        return CutEvent(first, last, name, 0);
    });

    // Jog: a clip of the last few seconds, exactly so — the in point is a whole number
    // of frames back from the live frame the channel counts. No wait: the end is NOW,
    // and the channel has already passed it.
    public ApiResult ClipLastSeconds(double seconds, string? name) => OnInterfaceThread(() =>
    {
        if (!Ready || _input.Newest < 0)
            return new ApiResult(false, "No picture: the card is not running", -1, -1, 0, 0);
        var rate = System.Math.Max(1, _input.PhaseRate);
        var to = LiveIndex();
        // The range is inclusive, hence the +1: 2 s at 50 fps gives 100 frames. seconds is clamped
        // to 0.1..600.
        var from = System.Math.Max(_input.Oldest,
            to - (long)System.Math.Round(System.Math.Clamp(seconds, 0.1, 600) * rate) + 1);
        return CutEvent(from, to, name, 0);
    });
}
