using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ProtonReplay.App.Models;
using ProtonReplay.App.Services;
using ProtonReplay.Engine;

namespace ProtonReplay.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IControlTarget, IApiTarget, IDisposable
{
    // What is on the air right now: the newest live frame and the frame under
    // the replay playhead.
    private PreviewRenderer.Frames PreviewFrames()
    {
        // Engine and channel are read once into locals, so a StopSession clearing the fields
        // between the check and the calls cannot cause a null dereference. An engine disposed
        // meanwhile surfaces as the EngineException caught below.
        var e = _engine;
        int ch = _channel;
        if (e is null || ch < 0)
            return new(LiveIndex: -1, Clip: -1, ClipFrame: -1);
        try
        {
            var r = e.Replay(ch);
            // The small epsilon keeps a position that float arithmetic leaves just under a whole
            // frame on that frame: 4.9999999999 floors to 5, not 4.
            return new(LiveIndex: e.LiveIndex(ch), Clip: r.Clip, ClipFrame: (long)Math.Floor(r.Position + 1e-9));
        }
        catch (EngineException) { /* engine gone between the poll and the refresh */ }
        return new(LiveIndex: -1, Clip: -1, ClipFrame: -1);
    }

    // Exports finish before the engine goes, since they read from what it
    // frees. The wait is bounded, so an export that never comes back cannot
    // keep the program from closing.
    private void StopSession()
    {
        Log.Write("stopping: waiting for exports");
        // Cancelled before the wait, so a start still in progress does not begin new work during
        // the shutdown.
        _starting?.Cancel();
        // The exports are copied before waiting. When the 60 s run out, shutdown goes on with
        // whatever is still running.
        Task.WaitAll([.. _exports], TimeSpan.FromSeconds(60));
        _exports.Clear();
        Log.Write("stopping: exports done, closing the preview");
        _poll.Stop();
        // Previews go first, then the engine underneath them: no frame is
        // read while it is being freed.
        LiveImage = null;
        ReplayImage = null;
        _renderer?.Dispose();
        _renderer = null;
        Log.Write("stopping: preview closed, closing the engine");
        _engine?.Dispose();
        _engine = null;
        Log.Write("stopping: engine closed");
        _channel = -1;
        IsReady = false;
        IsPlaying = false;
        LoadedClip = null;
        MarkInPoint = -1;
        Revision++;
    }

    [RelayCommand]
    private void ApplySettings()
    {
        // With no device selected the stored index stays as it was.
        _settings.InputDevice = InputDevice?.Index ?? _settings.InputDevice;
        _settings.OutputDevice = OutputDevice?.Index ?? _settings.OutputDevice;
        _settings.BufferSeconds = (double)BufferSeconds;
        _settings.RingFolder = RingFolder;
        // A folder equal to the default is stored as empty, not as the path.
        _settings.ClipsFolder = ClipsFolder == ClipStore.DefaultFolder ? "" : ClipsFolder;
        _settings.Storage = DiskStorage ? ClipStorage.Disk : ClipStorage.Ram;
        // Saved before the session stops, then a new store on the chosen folder is made and the
        // session restarted with the new values.
        SaveSettings();
        StopSession();
        _store = new ClipStore(ClipsFolder);
        Start();
    }

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_disposed) return;
        _disposed = true;
        Log.Write("quit: closing the shuttle");
        // The API and shuttle close before the session, so no command from them reaches an engine
        // being freed.
        _api?.Dispose();
        _api = null;
        Shuttle.Dispose();
        StopSession();
        // Last thing, synchronously: the settings on going out are what the
        // next start shows.
        SaveSettings(wait: true);
        Log.Write("quit: done");
    }

    private void RefreshFreeSpace()
    {
        // At most one measurement every 5 s and never two at once. TickCount64 is monotonic, so
        // clock changes do not affect the interval.
        if (!SessionOnDisk || _measuringFreeSpace || Environment.TickCount64 - _freeSpaceAt < 5000) return;
        _measuringFreeSpace = true;
        _freeSpaceAt = Environment.TickCount64;
        // Captured now, so a store replaced by ApplySettings meanwhile does not change which one
        // is measured.
        var store = _store;
        _ = Task.Run(() => store.FreeBytes).ContinueWith(t =>
        {
            // Only a question that finished may change the number: a drive
            // that does not answer keeps the last one that did.
            if (t.Status == TaskStatus.RanToCompletion) _freeBytes = t.Result;
            // Cleared whatever the outcome, so a failed measurement is tried again after the
            // interval.
            _measuringFreeSpace = false;
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private bool _savingSettings;
    private Task _settingsWrite = Task.CompletedTask;

    private void SaveSettings(bool wait = false)
    {
        // Values are copied in even when the write is skipped, so the next write carries them.
        _settings.SpeedPercent = SpeedPercent;
        _settings.ClipSeconds = (double)ClipSeconds;
        _settings.BackSeconds = (double)BackSeconds;
        _settings.LivePhase = _livePhase;
        _settings.Loop = IsLoop;
        // One write at a time: a second write launched behind a still-running
        // one would race it.
        if (_savingSettings && !wait) return;
        _savingSettings = true;
        var settings = _settings;
        // Chained behind the last write, so the write at close never runs beside the last
        // once-a-second one.
        var write = _settingsWrite.ContinueWith(_ =>
        {
            // An empty string means saved. Any other exception faults the task, and the
            // continuation then leaves the status untouched.
            try { settings.Save(); return ""; }
            catch (IOException e) { return "Settings not saved: " + e.Message; }
        }, TaskScheduler.Default);
        _settingsWrite = write;
        if (wait)
        {
            // The close waits at most three seconds, so a blocked write
            // cannot hold it up.
            write.Wait(TimeSpan.FromSeconds(3));
            _savingSettings = false;
            return;
        }
        write.ContinueWith(t =>
        {
            _savingSettings = false;
            // Only a failure message reaches the status, so a successful save never clears another
            // message.
            if (t.Status == TaskStatus.RanToCompletion && t.Result.Length > 0) Status = t.Result;
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    // A gap between polls longer than 150 ms is a stall in the interface's own
    // thread, and the log says how much of it was spent in garbage collection.
    private void PollGap()
    {
        long now = Environment.TickCount64;
        // The first poll has no previous time and only records the baseline.
        var pause = GC.GetTotalPauseDuration();
        if (_polledAt != 0 && now - _polledAt > 150)
            Log.Write(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"ui held {now - _polledAt} ms, {(pause - _gcPaused).TotalMilliseconds:0} ms of it collecting"));
        _polledAt = now;
        _gcPaused = pause;
    }

    private void Poll()
    {
        // An error here would propagate into the dispatcher and out of the
        // program. The interface keeps running and says what broke.
        try { PollOnce(); }
        catch (Exception e) { Log.Write($"poll failed: {e}"); Status = "The interface hit an error and kept going: " + e.Message; }
    }

    private void PollOnce()
    {
        PollGap();
        if (_engine is null) return;
        // Until a channel exists there is nothing to read. The card is watched for instead.
        if (_channel < 0) { WatchForCardAsync(); return; }
        var input = _engine.Input;
        var output = _engine.Output(_channel);
        var replay = _engine.Replay(_channel);
        _input = input;     // for Mark In, which presses between polls
        _replay = replay;
        var loaded = replay.Clip >= 0 ? Clips.FirstOrDefault(c => c.EngineId == replay.Clip) : null;
        // Remember where the playhead rests, so the clip comes back there.
        if (loaded is not null) loaded.LastPosition = replay.Position;
        LoadedClip = loaded;
        // The platter names the clip that is on the shuttle. Where it is cued
        // shows only when Replay is running that same clip.
        var platterClip = SelectedClip ?? loaded;
        DisplayedClip = platterClip;
        DisplayedClipLoaded = platterClip is not null && ReferenceEquals(platterClip, loaded);
        // Last frame index is one less than the count, so a 100-frame clip reads 99. With no clip
        // it reads -1.
        LoadedClipLast = platterClip is null ? -1 : platterClip.Frames - 1;
        LoadedClipFrames = platterClip?.Frames ?? 0;
        // -1 tells the view the platter clip is not the one playing, so no cue position is drawn.
        ClipPosition = DisplayedClipLoaded ? replay.Position : -1;
        ClipPhaseRate = platterClip?.Meta.PhaseRate ?? 0;
        MarksOnReplay = MarksOnReplayNow();
        MarkInPoint = _markIn is { Clip: null } m ? m.Index : -1;
        MarkArmedOnLive = _markIn is { Clip: null };
        MarkArmedOnClip = _markIn is { Clip: not null };
        // The mark's offset from where the playhead is now: over the clip's own
        // frames where the mark is in a clip, over the input frames where it is
        // not. A mark elsewhere than the playhead reads zero.
        if (_markIn is { } mk)
        {
            // Max(1, ...) keeps the division finite before the input reports a rate, and for a
            // clip whose metadata has none. A 120-frame offset at 60 frames per second reads 2.0 s.
            var markRate = Math.Max(1, mk.Clip?.Meta.PhaseRate ?? input.PhaseRate);
            var current = CurrentMark();
            var offset = ReferenceEquals(current.Clip, mk.Clip) ? Math.Abs(current.Index - mk.Index) / markRate : 0;
            MarkArmedText = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"IN · {offset:0.0} s");
        }
        else MarkArmedText = "";
        ClipMarkIn = _markIn is { Clip: { } markClip } cm && ReferenceEquals(markClip, platterClip) ? cm.Index : -1;
        // The sum moves when either counter moves, so a card that reports no signal still counts
        // as delivering.
        var cap = input.FramesCaptured + input.FramesNoSignal;
        if (cap != _driverCalls)
        {
            _driverCalls = cap;
            _driverCallAt = Environment.TickCount64;
        }
        else if (Environment.TickCount64 - _driverCallAt > 3000)
        {
            // Neither a frame nor a no-signal callback for three seconds: the
            // driver has stopped delivering.
            CardLostAsync($"no frame from the driver for 3 s (generation {ReplayEngine.DeviceGeneration}, still listed: {DeviceStillThere()})");
            // Everything after this assumes a working card.
            return;
        }
        // Only when the answer can actually have changed: the device set
        // changed, or the card refused more frames.
        if (ReplayEngine.DeviceGeneration != _deviceGeneration || output.ScheduleErrors > _schedulingErrors)
        {
            _deviceGeneration = ReplayEngine.DeviceGeneration;
            // Taken before the stored count is overwritten, so it is the number refused since the
            // last check.
            var refused = output.ScheduleErrors - _schedulingErrors;
            _schedulingErrors = output.ScheduleErrors;
            if (!DeviceStillThere())
            {
                // The card is gone from the driver's list.
                CardLostAsync(refused > 0 ? $"{refused} frames refused by the card" : "the driver says it is gone");
                return;
            }
        }
        // Compared against the format last set up for. The frame duration is
        // part of it: a change of timebase (24.000 against 23.976) keeps the
        // mode name and still invalidates every phase time derived from it.
        if (input.Signal && input.FrameDuration > 0 && input.Newest >= 0 &&
            (input.FrameDuration != _formatsFor.FrameDuration || input.TimeScale != _formatsFor.TimeScale || input.Phases != _formatsFor.Phases))
            InputFormatChanged(input);
        Capacity = (long)(input.SlotCapacity + input.DiskSlots);
        RamFrames = (long)input.SlotCount;
        RingBytes = (long)input.RingBytes;
        HasDiskTail = input.DiskSlots != 0;
        Oldest = input.Oldest;
        Newest = input.Newest;
        // With a clip loaded the playhead counts from the clip start, so the buffer index is In
        // plus the position, for example 1000 + 25.5 = 1025.5. A clip with In below zero has no
        // buffer position and reads -1.
        Position = loaded is null ? replay.Position : loaded.In >= 0 ? loaded.In + replay.Position : -1;
        PhaseRate = input.PhaseRate;
        ReplayOnAir = output.Source == OutputSource.Replay;
        IsPlaying = replay.Speed != 0;
        ApplyPreviewColor();

        // Said once per colorimetry change: the stream's own words and the
        // reader's reading of them, which are the two things a by-hand choice
        // overrides.
        if (input.DetectedColorspace != _reportedColor || input.DetectedEotf != _reportedEotf)
        {
            _reportedColor = input.DetectedColorspace;
            _reportedEotf = input.DetectedEotf;
            Log.Write($"stream colorimetry: colorspace '{input.DetectedColorspace}' eotf {input.DetectedEotf} -> {(input.DetectedColor is { } reported ? Name(reported) : "unknown")}");
        }
        // What the stream labels itself with, before our own mapping of it:
        // on a machine where the picture adopts the BT.709 fallback even
        // though the camera sends BT.2020, this line is what says so.
        DetectedColorText = input.DetectedColor is { } dc
            ? $"The stream reports {Name(dc)}"
            : $"The stream says nothing about its colours; Auto reads it as {Name(PreviewColor.Bt709)}, pick BT.2020 HLG by hand if that is what the camera sends";

        // The no-input text is set only over an empty status, so it never hides another message.
        // It is cleared only while it is still that text.
        if (!input.Signal && Status.Length == 0) Status = NoInputText;
        else if (input.Signal && Status == NoInputText) Status = "";

        var noSignal = input.Signal ? "" : " · NO SIGNAL";
        var dropped = input.FramesDropped > 0 ? $" · {input.FramesDropped} dropped" : "";
        InputText = string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"Input {input.Height}p{input.BaseRate:0.##} · {input.Phases} phases · {input.PhaseRate:0.##} fps{noSignal}{dropped}");
        var unlocked = input.MemoryLocked ? "" : " · memory not locked";
        // The same divisor the shuttle seconds use, so the seconds shown here
        // are the same seconds.
        var bufferRate = Math.Max(1, input.PhaseRate);
        var diskHalf = input.DiskSlots == 0 ? "" : input.DiskError == 0
            ? string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $" + disk {input.DiskSlots} frames ({input.DiskSlots / bufferRate:0} s){(input.DiskLost > 0 ? $" · {input.DiskLost} lost" : "")}")
            : string.Create(System.Globalization.CultureInfo.InvariantCulture, $" · disk tail failed (errno {input.DiskError})");
        BufferText = string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"Buffer {input.BufferedSeconds:0.0} s held · RAM {input.SlotCount} frames ({input.SlotCount / bufferRate:0.0} s){diskHalf}{unlocked}");
        OutputText = string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"Output {DisplayModes.Describe(output.DisplayMode)} · {output.FramesLate} late · {output.FramesDropped} dropped");

        // The timecode the camera stamped on the live frame.
        if (_engine.TryGetFrameInfo(LiveIndex(), out var liveFrame))
            _liveTc = liveFrame.Timecode.IsValid ? $" · TC {liveFrame.Timecode}" : "";
        LiveText = $"LIVE · phase {_livePhase + 1}{_liveTc}";

        // Same epsilon as the preview, so the timecode shown is for the frame the preview draws.
        var playing = (long)Math.Floor(replay.Position + 1e-9);
        var shownTc = loaded is null
            ? (_engine.TryGetFrameInfo(playing, out var ip) ? ip : (FrameInfo?)null)
            : (_engine.TryGetClipFrameInfo(loaded.EngineId, playing, out var cp) ? cp : (FrameInfo?)null);
        // As with live, a missing frame info keeps the previous replay timecode.
        if (shownTc is { } tc)
            _replayTc = tc.Timecode.IsValid ? $" · TC {tc.Timecode} · phase {tc.Phase + 1}" : "";

        var speed = replay.Speed == 0 ? "paused" : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{replay.Speed * 100:0}%");
        var looping = replay.Loop ? " · loop" : "";
        if (loaded is not null)
        {
            // A clip without its own rate falls back to the input rate.
            var rate = loaded.Meta.PhaseRate > 0 ? loaded.Meta.PhaseRate : input.PhaseRate;
            ReplayText = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{loaded.Name} · {replay.Position / rate:0.00} / {loaded.RealSeconds:0.00} s · frame {Math.Floor(replay.Position) + 1:0}/{loaded.Frames}{_replayTc} · {speed}{looping}");
        }
        else if (replay.FollowLive) ReplayText = $"REPLAY · following live{_replayTc}";
        else
        {
            // How far the playhead trails the newest frame: (1200 - 900) / 60 = 5.00 s.
            var behind = input.PhaseRate > 0 ? (input.Newest - replay.Position) / input.PhaseRate : 0;
            ReplayText = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"REPLAY · buffer -{behind:0.00} s{_replayTc} · {speed}{looping}");
        }

        // A notice is cleared once its display time has passed.
        if (Notice.Length > 0 && Environment.TickCount64 > _noticeUntil) Notice = "";
        UpdateSavingClips();
        // The warning is about what the wall sees, so it is shown only when
        // the wall sees replay, or is about to after the countdown.
        Warning = ReplayOnAir || replay.Speed != 0 ? RingWarning(input, replay) : "";

        // Once a second: save settings, refresh free space and log a state line.
        if (Environment.TickCount64 - _lastStateLog >= 1000)
        {
            _lastStateLog = Environment.TickCount64;
            // Bytes the process holds in clip frames right now.
            var clipBytes = Clips.Where(c => c.EngineId >= 0 && !SessionOnDisk).Sum(c => c.Frames) * SlotBytes;
            SaveSettings();
            RefreshFreeSpace();
            DiskText = SessionOnDisk
                ? string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"Disk: {_freeBytes / 1e9:0} GB free ≈ {_freeBytes / (SlotBytes * Math.Max(1.0, input.PhaseRate)):0} s of clips")
                : string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"Clips in RAM: {clipBytes / 1e9:0.0} of {ClipRamBudget / 1e9:0.0} GB");
            var codec = input.EncodeLost <= 0 && input.DecodeFailed <= 0 && input.DecodeSlow <= 0 ? "" :
                string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $" codec={input.EncodeLost} unencoded/{input.DecodeFailed} undecoded/{input.DecodeSlow} slow, worst {input.DecodeWorstUs / 1000.0:0.0} ms");
            Log.Write(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"state clip={replay.Clip} pos={replay.Position:0.0} speed={replay.Speed:0.00} loop={replay.Loop} source={output.Source} " +
                $"oldest={input.Oldest} newest={input.Newest} " +
                $"completed={output.FramesCompleted} late={output.FramesLate} dropped={output.FramesDropped} black={output.FramesBlack} shown={output.ShownIndex}{codec}"));
        }
    }

    private void UpdateSavingClips()
    {
        foreach (var clip in Clips)
        {
            // Only clips still saving are polled.
            if (!clip.Saving || _engine is null) continue;
            var st = _engine.Clip(clip.EngineId);
            switch (st.State)
            {
                case ClipState.Saving:
                    clip.StateText = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                        $"saving {100.0 * st.Written / st.Frames:0}%");
                    break;
                case ClipState.Saved:
                    clip.Saving = false;
                    // A clip with no frames path was saved in RAM.
                    var where = clip.FramesPath.Length > 0 ? "on disk" : "in RAM";
                    clip.StateText = st.Lost > 0 ? $"{where} · {st.Lost} frames lost" : where;
                    if (clip.FramesPath.Length > 0)
                    {
                        var saved = clip;
                        // Written off the interface thread; a failure shows on
                        // the clip.
                        _ = Task.Run(() => ClipStore.WriteMetadata(saved)).ContinueWith(t =>
                        {
                            // Any failure changes the clip's text.
                            if (t.Exception?.InnerException is { } e) saved.StateText = "metadata not written: " + e.Message;
                        }, TaskScheduler.FromCurrentSynchronizationContext());
                    }
                    Log.Write($"clip {clip.Number} saved, lost {st.Lost}");
                    if (AutoExport) Export(clip);
                    break;
                case ClipState.Failed:
                    clip.Saving = false;
                    clip.Failed = true;
                    clip.StateText = $"save failed (errno {st.Error})";
                    Log.Write($"clip {clip.Number} failed, errno {st.Error}");
                    break;
            }
        }
    }

    // The driver's own list: OpenDevice reports "no device" both when the card
    // is gone and when the permission is, so the list is asked which of the two
    // it is.
    private bool DeviceStillThere()
    {
        long wanted = InputDevice is { } s ? s.PersistentId : 0;
        // A failure to list devices counts as the card being gone.
        try { return DeckLink.Devices().Any(d => d.PersistentId == wanted); }
        catch (EngineException) { return false; }
    }

    // A replay playhead at the oldest frame of a full buffer is about to have
    // its frames overwritten under it.
    private static string RingWarning(InputStatus s, ReplayState r)
    {
        // Only buffer playback can be overwritten this way, and without a rate there is no quarter
        // second to measure.
        if (s.PhaseRate <= 0 || r.Clip >= 0) return "";
        // Full means held frames reach the slot count less two frames per phase. With 3000 slots
        // and 2 phases, 2996 held frames count as full.
        bool full = s.Newest - s.Oldest + 1 >= (long)s.SlotCount - 2 * s.Phases;
        // At the end means within a quarter second of the oldest frame. At 60 frames per second
        // that is 15 frames.
        bool atEnd = r.Position <= s.Oldest + s.PhaseRate * 0.25;
        return full && atEnd ? "Replay playhead at the end of the buffer: frames are being overwritten under it" : "";
    }

    private bool Ready => _engine is not null && _channel >= 0;

    private long LiveIndex()
    {
        if (!Ready) return -1;
        return _engine!.LiveIndex(_channel);
    }
}
