/*
 * Marks IN and OUT points and cuts clips from the live buffer or from an existing clip, then
 * plays, selects, deletes and exports them, and maps control actions and HTTP calls onto those
 * steps. Every cut ends in CreateClip. MarkOut and ClipLast get there through MakeClip and
 * ClipStart, while the timeline commands, the held mark and the HTTP cut first clamp their frames
 * to the buffer's Oldest..Newest range. CreateClip checks the RAM budget, has the engine save the
 * frames, builds the metadata and inserts the clip at the front of Clips, so Clips[0] is the
 * newest clip right after a cut. The pending IN (_markIn), Clips, SelectedClip, LoadedClip, Status
 * and Notice are shared by all these paths. Exports run on a worker task, and their progress and
 * result come back to the interface thread.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ProtonReplay.App.Models;
using ProtonReplay.App.Services;
using ProtonReplay.Engine;

namespace ProtonReplay.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IControlTarget, IApiTarget, IDisposable
{
    /// <summary>
    /// Takes an IN or OUT point at the current playing position (HTTP type "action").
    /// `which`: "in", "out", or "toggle" — the same verbs as the card's keys.
    /// </summary>
    public ApiResult Mark(string which)
    {
        // The check and the mark run inside OnInterfaceThread, and the ApiResult built here
        // becomes this call's result.
        return OnInterfaceThread(() =>
        {
            if (!Ready) return new ApiResult(false, "No picture: the card is not running");
            switch (which)
            {
                case "in":
                    MarkIn();
                    return new ApiResult(true, "IN taken");
                case "out":
                    MarkOut();
                    return new ApiResult(true, "OUT taken");
                case "toggle":
                    ToggleMark();
                    // Calling MarkOut through MakeClip clears _markIn, so a null _markIn after the
                    // toggle means the press closed a clip. Otherwise the press stored a new IN.
                    return new ApiResult(true, _markIn is null ? "OUT taken" : "IN taken");
                default:
                    return new ApiResult(false, "No such mark: " + which);
            }
        });
    }

    /// <summary>
    /// Milliseconds to wait before a frame that has not been decoded yet. The gap comes off the
    /// engine's own counters, the same ones the screen shows, so the two never disagree about
    /// where the picture is.
    /// </summary>
    private int WaitFor(long index, double rate)
    {
        // The gap is counted in frames past the live index; zero or less means the frame has
        // already arrived.
        long gap = index - LiveIndex();
        // The gap becomes milliseconds, rounded up, plus a 150 ms margin. For example, a gap of 30
        // frames at 50 frames per second gives 0.6 s, which returns 600 + 150 = 750 ms.
        return gap > 0 ? (int)Math.Ceiling(gap / rate * 1000) + 150 : 0;
    }

    /// <summary>
    /// Cuts a clip between two buffer frames, waiting for the end of it to arrive first.
    /// </summary>
    private ApiResult CutEvent(long from, long to, string name, int tries = 0)
    {
        if (!Ready || _input.Newest < 0)
            return new ApiResult(false, "No picture: the card is not running");
        // Keeping the rate at least 1 means a zero PhaseRate cannot become a divisor in WaitFor or
        // in the reported length.
        double rate = Math.Max(1, _input.PhaseRate);

        // A moment that has not been decoded yet is not refused: the cut is scheduled for
        // when it has arrived.
        int wait = WaitFor(to, rate);
        // The call reschedules itself at most 10 times, and after that the cut goes ahead with
        // `to` clamped to Newest. The caller gets success at once; the later outcome only reaches
        // LastEvent and Status, because the rescheduled call's result is dropped.
        if (wait > 0 && tries < 10)
        {
            Later(wait, () => CutEvent(from, to, name, tries + 1));
            return new ApiResult(true, $"Waiting {wait} ms more for the end of it", from, to);
        }
        // `from` is clamped to max(Oldest, 0)..Newest and `to` to from..Newest. With Oldest=200
        // and Newest=1000, a request for 100..400 becomes 200..400.
        from = Math.Clamp(from, Math.Max(_input.Oldest, 0), _input.Newest);
        to = Math.Clamp(to, from, _input.Newest);
        // A reversed range is clamped until to equals from, so it lands here and is refused, just
        // like a single-frame range.
        if (to <= from) return new ApiResult(false, "That moment has left the buffer");

        // CreateClip returns nothing, so an unchanged count is the only sign that it refused the
        // cut.
        int before = Clips.Count;
        CreateClip(null, from, to, name);
        if (Clips.Count == before)
        {
            // A refused clip only leaves its reason in Status; hand that back to the caller.
            LastEvent = Status.Length > 0 ? Status : "The clip was refused";
            return new ApiResult(false, LastEvent);
        }
        // Length counts both ends: frames 0..49 at 50 frames per second give 1.00 s. Clips[0] is
        // the clip just made, because Show inserts at the front.
        LastEvent = $"{Clips[0].Name}: {(to - from + 1) / rate:0.00} s";
        return new ApiResult(true, LastEvent, from, to, (to - from + 1) / rate, 0, Clips[0].Name);
    }

    /// <summary>Calls back later on the interface thread, for whatever has to wait without blocking it.</summary>
    private static void Later(int ms, Action work)
    {
        // The constructor's handler does nothing, and the real work is attached through Tick. The
        // interval is at least 1 ms.
        DispatcherTimer wait = new(TimeSpan.FromMilliseconds(Math.Max(1, ms)),
                                   DispatcherPriority.Default, (_, _) => { });
        // Stopping the timer before running the work makes each Later call fire exactly once.
        wait.Tick += (sender, _) => { ((DispatcherTimer)sender!).Stop(); work(); };
        wait.Start();
    }

    [RelayCommand]
    public void MarkIn()
    {
        if (!Ready || _input.Newest < 0)
            return;
        // A MarkPoint with a null Clip refers to the live buffer, and one with a Clip refers to a
        // frame of that clip.
        _markIn = CurrentMark();
        string where = _markIn.Value.Clip is { } clip
            ? $"in {clip.Name} frame {_markIn.Value.Index}"
            : $"in {_markIn.Value.Index}";
        Log.Write(where);
        Poll();
    }

    [RelayCommand]
    public void MarkOut() => MakeClip(null);

    [RelayCommand]
    public void ToggleMark()
    {
        // Once IN is taken on what is playing, the next press closes it.
        if (_markIn is { } markIn && markIn.Clip == CurrentMark().Clip) MarkOut();
        else MarkIn();
    }

    /// <summary>Cuts the last `seconds` of the live picture.</summary>
    public void ClipLast(double seconds) => MakeClip(seconds);

    /// <summary>
    /// Cuts an exact buffer range from the mouse timeline.
    /// </summary>
    [RelayCommand]
    private void ClipRange((long First, long Last) range)
    {
        if (!Ready || _input.Newest < 0)
            return;
        // Taking the Min and Max lets a drag run in either direction before the ends are clamped
        // into the buffer.
        long first = Math.Clamp(Math.Min(range.First, range.Last), Math.Max(_input.Oldest, 0), _input.Newest);
        long last = Math.Clamp(Math.Max(range.First, range.Last), first, _input.Newest);
        // A range that clamps down to one frame or less cuts nothing.
        if (last > first) CreateClip(null, first, last);
    }

    [RelayCommand]
    private void ClipAround(long index)
    {
        if (!Ready || _input.Newest < 0)
            return;
        // Half of MouseClipSeconds, in frames, goes on each side of the index. For example, 4 s at
        // 50 frames per second gives 100, so the cut covers index-100..index+100 before clamping.
        long count = (long)Math.Round((double)MouseClipSeconds * Math.Max(1, _input.PhaseRate) / 2);
        long from = Math.Clamp(index - count, Math.Max(_input.Oldest, 0), _input.Newest);
        long to = Math.Clamp(index + count, from, _input.Newest);
        if (to > from) CreateClip(null, from, to);
    }

    private void MakeClip(double? lastSeconds)
    {
        if (!Ready || _input.Newest < 0)
            return;
        // An OUT press cuts at the current mark, which may lie inside a clip. ClipLast always cuts
        // at the live index of the buffer.
        MarkPoint outPoint = lastSeconds is null ? CurrentMark() : new MarkPoint(null, LiveIndex());
        Clip? at = outPoint.Clip;
        // A cut inside a clip measures seconds at that clip's recorded rate, not at the input's
        // rate.
        double rate = at?.Meta.PhaseRate ?? _input.PhaseRate;
        // The pending IN counts only for an OUT press, and only when it was taken on the same
        // source as the OUT.
        long? pendingIn = lastSeconds is null && _markIn is { } taken && taken.Clip == at
            ? taken.Index : null;
        // The lowest allowed start is the buffer's Oldest for buffer cuts and 0 inside a clip.
        // ClipSeconds is the default length when no IN applies.
        long start = ClipStart(outPoint.Index, pendingIn,
                               lastSeconds ?? (double)ClipSeconds, rate, at is null ? _input.Oldest : 0);
        long end = outPoint.Index;
        // An OUT press uses up the pending IN, while ClipLast leaves it in place.
        if (lastSeconds is null)
            _markIn = null;
        CreateClip(at, start, end);
    }

    private void CreateClip(Clip? source, long inPoint, long outPoint, string? label = null)
    {
        System.Diagnostics.Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();
        long setStorage, opened;
        // The estimated size in bytes is the frame count times FrameWeight; the messages below
        // divide it by 1e9 to show GB.
        double wanted = (outPoint - inPoint + 1) * FrameWeight;
        // The RAM budget applies only when clips are not kept on disk.
        if (!SessionOnDisk && ClipsInRam + wanted > ClipRamBudget)
        {
            double rate = Math.Max(1, _input.PhaseRate);
            Status = string.Create(CultureInfo.InvariantCulture,
                $"Clip not created: {(outPoint - inPoint + 1) / rate:0.0} s takes " +
                $"{wanted / 1e9:0.0} GB and the clips already" +
                $" hold {ClipsInRam / 1e9:0.0} of the {ClipRamBudget / 1e9:0.0} GB this machine can spare." +
                $" Keep the clips on a disk in Settings, or remove one.");
            Log.Write(string.Create(CultureInfo.InvariantCulture,
                $"clip refused: {wanted / 1e9:0.0} GB wanted, {ClipsInRam / 1e9:0.0} of {ClipRamBudget / 1e9:0.0} GB held in RAM"));
            return;
        }
        int number;
        string file;
        int entry;
        try
        {
            // On disk the store hands out the number; in RAM a local counter does, and the frames
            // path stays empty.
            number = SessionOnDisk ? _store!.NextNumber() : ++_ramClipCount;
            file = SessionOnDisk ? _store!.FramesPath(number) : "";
            // These elapsed times feed the breakdown in the final log line.
            setStorage = timer.ElapsedMilliseconds;
            // Buffer cuts and cuts from a clip use different engine calls. A null path is passed
            // whenever the clips are not kept on disk.
            entry = source is null
                ? _engine.SaveClip(inPoint, outPoint, SessionOnDisk ? file : null)
                : _engine.SaveClipRange(source.EngineId, inPoint, outPoint, SessionOnDisk ? file : null);
            opened = timer.ElapsedMilliseconds;
        }
        catch (Exception error) when (error is EngineException or IOException or UnauthorizedAccessException)
        {
            Status = "Clip not created: " + error.Message;
            Log.Write("clip failed: " + error.Message);
            return;
        }
        if (!string.IsNullOrWhiteSpace(label))
            label = label.Trim();
        // A cut from a clip copies the source's metadata and replaces only the number, time and
        // frame count. A buffer cut builds fresh metadata from the input's slot geometry, v210,
        // rate and phases.
        ClipMetadata metadata = source is not null
            ? source.Meta with
            {
                Number = number,
                Created = DateTime.Now,
                Frames = outPoint - inPoint + 1,
            }
            : new ClipMetadata(
                number, DateTime.Now, outPoint - inPoint + 1,
                _input.SlotWidth, _input.SlotHeight, _input.SlotRowBytes,
                FourCC.V210.ToString(), _input.PhaseRate, _input.Phases);
        // The start timecode is read from frame 0 of the new engine entry and is set only when
        // that timecode is valid.
        if (_engine.TryGetClipFrameInfo(entry, 0, out FrameInfo firstFrame) &&
            firstFrame.Timecode.IsValid)
        {
            metadata = metadata with { StartTimecode = firstFrame.Timecode.ToString() };
        }
        // This is where the clip starts in the buffer. For a cut from a clip it is the source's In
        // plus the offset (In 1000 and inPoint 40 give 1040), or -1 when the source has no known
        // start.
        long startsAt = source is null ? inPoint : source.In >= 0 ? source.In + inPoint : -1;
        if (!string.IsNullOrWhiteSpace(label))
            metadata = metadata with { Label = label };
        // Saving stays true while the frames are copied, and Keep skips the metadata write for a
        // clip in that state.
        Clip clip = new(metadata, file, startsAt) { EngineId = entry, Saving = true, StateText = "copying" };
        Show(clip);
        // Revision goes up on every change to the clip list, here and in DeleteClip.
        Revision++;
        bool activated = ActivateNewClip(clip);
        Log.Write(source is null
            ? $"clip {number} in={inPoint} out={outPoint} newest={_input.Newest} -> {file}"
            : $"clip {number} cut from {source.Name} frames {inPoint}-{outPoint} -> {file}");
        string fromDescription = source is not null
            ? $"{source.Name}, frames {inPoint + 1}–{outPoint + 1}"
            : outPoint >= LiveIndex() - _settings.Phases ? "the live picture" : "the buffer";
        string stayedOnAir = activated
            ? ""
            : " · " + (LoadedClip?.Name ?? "the replay") + " stays active";
        Notice = string.Create(CultureInfo.InvariantCulture,
            $"{clip.Name}: {clip.RealSeconds:0.00} s cut from {fromDescription}{stayedOnAir}");
        // TickCount64 is in milliseconds, so the notice is held for 8 seconds.
        _noticeUntil = Environment.TickCount64 + 8000;
        Log.Write(string.Create(CultureInfo.InvariantCulture,
            $"clip {number} took {timer.ElapsedMilliseconds} ms of the interface" +
            $" (number {setStorage} ms, open {opened - setStorage} ms, show {timer.ElapsedMilliseconds - opened} ms)"));
    }

    private void Show(Clip clip)
    {
        // Subscribing before the insert means every later rename of this clip reaches Keep.
        clip.Renamed += Keep;
        Clips.Insert(0, clip);
    }

    /// <summary>
    /// A new name on a clip that has a folder goes to its metadata, so the name outlives the
    /// session.
    /// </summary>
    private void Keep(Clip clip)
    {
        Log.Write($"clip {clip.Number} renamed to \"{clip.Name}\"");
        Notice = $"Clip {clip.Number} is now {clip.Name}";
        _noticeUntil = Environment.TickCount64 + 4000;
        // Only clips with a frames file that have finished saving get the new name written; a RAM
        // clip keeps its name only in memory.
        if (clip.FramesPath.Length == 0 || clip.Saving) return;
        // The write runs off the interface thread. Its result is handled back on it, and any
        // failure is shown.
        _ = Task.Run(() => ClipStore.WriteMetadata(clip)).ContinueWith(t =>
        {
            if (t.Exception?.InnerException is { } error)
                clip.StateText = "name not written: " + error.Message;
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Index of the first frame a clip gets: pressing IN before OUT keeps that frame
    /// (IN=600, OUT=855, key 4 -> 256 frames = IN..OUT); without a preceding IN the length
    /// in seconds applies. Never below `first`.
    /// </summary>
    public static long ClipStart(long outIndex, long? pendingIn, double seconds, double rate, long first)
    {
        // The pending IN is used only when it lies strictly before OUT; otherwise the length
        // applies. With OUT 855, 5 s at 50 frames per second gives 855 - 250 + 1 = 606, so frames
        // 606..855 make 250 frames, and an IN of 900 would be ignored.
        long start = pendingIn is { } at && at < outIndex
            ? at
            : outIndex - (long)Math.Round(seconds * rate) + 1;
        return Math.Max(start, first);
    }

    private void Cue(Clip clip)
    {
        if (!Ready || !clip.Playable)
            return;
        // RememberClipPosition is called before LoadClip, while the previous clip is still on the
        // channel.
        RememberClipPosition();
        _engine.LoadClip(_channel, clip.EngineId);
        // The resume point is clamped to 0..Frames-1; a clip with no frames seeks to 0.
        _engine.Seek(_channel, Math.Clamp(clip.LastPosition, 0, Math.Max(0, clip.Frames - 1)));
        IsPlaying = false;
        _targetPinned = false;
        MarksFollow(false, TargetCause.Playback);
        Log.Write($"cue clip {clip.Number}");
    }

    [RelayCommand]
    public void PlayClip()
    {
        // Without a selection, the clip played is the newest one, Clips[0].
        Clip? clip = SelectedClip ?? Clips.FirstOrDefault();
        if (!Ready || clip is null)
            return;
        if (!clip.Playable)
        {
            Status = clip.Name + " cannot be played: " + clip.StateText;
            return;
        }
        SelectedClip = clip;
        // A clip that is already loaded is not reloaded or seeked, so playing it resumes from
        // where it stands.
        if (clip != LoadedClip)
        {
            RememberClipPosition();
            _engine.LoadClip(_channel, clip.EngineId);
            _engine.Seek(_channel, Math.Clamp(clip.LastPosition, 0, Math.Max(0, clip.Frames - 1)));
            _targetPinned = false;
        }
        Log.Write($"play clip {clip.Number}");
        Play();
        TakeReplay();
    }

    [RelayCommand]
    public void DeleteClip()
    {
        if (SelectedClip is not { } clip) return;
        // Teardown runs in order: the clip is unloaded from the channel, its pending IN is
        // dropped, its engine entry is closed, and then its files go to the trash.
        if (Ready && LoadedClip == clip) _engine.LoadClip(_channel, -1);
        if (_markIn?.Clip == clip) _markIn = null;
        if (Ready && clip.EngineId >= 0) _engine.CloseClip(clip.EngineId);
        if (clip.FramesPath.Length > 0)
        {
            // A failed trash move is only reported; the clip still leaves the list below.
            try { _store!.Trash(clip); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                Status = clip.Name + " not moved to the trash: " + error.Message;
            }
        }
        int index = Clips.IndexOf(clip);
        Clips.Remove(clip);
        // The selection moves to the clip that took the deleted one's place, or to the new last
        // clip. Deleting index 4 of 5 selects index 3.
        SelectedClip = Clips.Count == 0 ? null : Clips[Math.Min(index, Clips.Count - 1)];
        Revision++;
        Log.Write($"clip {clip.Number} moved to the trash");
    }

    [RelayCommand]
    public void SelectPreviousClip() => MoveSelection(-1);

    [RelayCommand]
    public void SelectNextClip() => MoveSelection(1);

    public void SelectClipNumber(int number)
    {
        Clip? clip = Clips.FirstOrDefault(c => c.Number == number);
        if (clip is not null)
            SelectedClip = clip;
        else
            Notice = $"No clip {number}";
    }

    private void MoveSelection(int direction)
    {
        if (Clips.Count == 0) return;
        int index = SelectedClip is null ? -1 : Clips.IndexOf(SelectedClip);
        // Clips are newest first, so Previous (-1) moves to a higher index. With nothing selected,
        // both directions clamp to the first clip.
        SelectedClip = Clips[Math.Clamp(index - direction, 0, Clips.Count - 1)];
    }

    [RelayCommand]
    public void ExportClip()
    {
        if (Ready && SelectedClip is { } clip)
            Export(clip);
    }

    private void Export(Clip clip)
    {
        // Exporting needs a playable clip whose frames have finished saving.
        if (!clip.Playable || clip.Saving)
        {
            Status = clip.Name + " cannot be exported yet: " + clip.StateText;
            return;
        }
        // When no format is chosen, the first available format is used.
        FormatChoice? format = SelectedExportFormat ?? (ExportFormats.Count > 0 ? ExportFormats[0] : null);
        if (format is null)
        {
            Status = "No encoder on this machine";
            return;
        }
        string path;
        try
        {
            Directory.CreateDirectory(ExportsTo);
            path = Path.Combine(ExportsTo,
                FormattableString.Invariant($"{clip.Name} {clip.Created:yyyy-MM-dd HH-mm-ss}.{format.Format.Extension}"));
            // The loop tries "(2)", "(3)" and so on until it finds a name that does not exist yet.
            for (int copy = 2; File.Exists(path); copy++)
            {
                // A second export of the same clip gets the same name with a number, not a second number.
                path = Path.Combine(ExportsTo,
                    FormattableString.Invariant($"{clip.Name} {clip.Created:yyyy-MM-dd HH-mm-ss} ({copy}).{format.Format.Extension}"));
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Status = "Exports folder not reachable: " + error.Message;
            return;
        }
        (long duration, long scale) = ExportTiming(clip);
        // Copying the engine and id into locals fixes the values the worker task uses.
        ReplayEngine engine = _engine;
        int id = clip.EngineId;
        // The earlier state text is kept so the final "exported" or "failed" suffix replaces the
        // progress percentage.
        string before = clip.StateText;
        ExportProgress progress = new();
        // The timer runs on the interface thread and shows progress.Value times 100 every 200 ms.
        DispatcherTimer timer = new(TimeSpan.FromMilliseconds(200), DispatcherPriority.Background, (_, _) => clip.StateText =
            string.Create(CultureInfo.InvariantCulture, $"exporting {progress.Value * 100:0}%"));
        timer.Start();
        Log.Write($"export clip {clip.Number} -> {path}");
        Task export = Task.Run(() => engine.ExportClip(id, path, format.Format.Codec,
                                                       duration, scale, progress));
        // _exports holds each running export until its continuation removes it.
        _exports.Add(export);
        // The continuation runs on the interface thread. It stops the timer first, so no later
        // tick can overwrite the final text.
        export.ContinueWith(t =>
        {
            timer.Stop();
            progress.Dispose();
            _exports.Remove(export);
            if (t.Exception?.InnerException is { } error)
            {
                clip.StateText = before + " · export failed";
                Status = error.Message;
                Log.Write($"export clip {clip.Number} failed: {error.Message}");
            }
            else
            {
                clip.StateText = before + " · exported";
                Log.Write($"export clip {clip.Number} done");
            }
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// When no OpenFolder is set, the exports folder is still created but not opened.
    /// </summary>
    public Func<string, Task>? OpenFolder { get; set; }

    /// <summary>Opens the exports folder, creating it first.</summary>
    [RelayCommand]
    private async Task OpenExportsFolder()
    {
        string path = ExportsTo;
        try { Directory.CreateDirectory(path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Status = "Exports folder not reachable: " + error.Message;
            return;
        }
        if (OpenFolder is null) return;
        try { await OpenFolder(path); }
        catch (EngineException error) { Status = "Exports folder not opened: " + error.Message; }
    }

    public void Execute(ControlAction action)
    {
        switch (action)
        {
            case ControlAction.PlayPause: TogglePlay(); break;
            case ControlAction.MarkIn: MarkIn(); break;
            // A held mark starts like an IN; Release turns the frames up to the key's release into
            // a clip.
            case ControlAction.MarkWhileHeld: MarkIn(); break;
            case ControlAction.MarkToggle: ToggleMark(); break;
            case ControlAction.MarkOut: MarkOut(); break;
            case ControlAction.Export: ExportClip(); break;
            case ControlAction.PlayClip: PlayClip(); break;
            case ControlAction.ClipLast5: ClipLast(5); break;
            case ControlAction.ClipLast10: ClipLast(10); break;
            case ControlAction.ClipLast15: ClipLast(15); break;
            case ControlAction.Live: GoLive(); break;
            case ControlAction.Replay: TakeReplay(); break;
            case ControlAction.ToggleOnAir: ToggleOnAir(); break;
            case ControlAction.ToggleMarkTarget: ToggleMarkTarget(); break;
            case ControlAction.ReplayBack: ReplayBack(); break;
            case ControlAction.Loop: ToggleLoop(); break;
            case ControlAction.GoToStart: GoToStart(); break;
            case ControlAction.GoToEnd: GoToEnd(); break;
            case ControlAction.StepBack: Step(-1); break;
            case ControlAction.StepForward: Step(1); break;
            case ControlAction.StepBackSecond: StepSeconds(-1); break;
            case ControlAction.StepForwardSecond: StepSeconds(1); break;
            case ControlAction.SpeedUp: NudgeSpeed(5); break;
            case ControlAction.SpeedDown: NudgeSpeed(-5); break;
            // Speed presets are selected by the same key strings "1".."4" used elsewhere.
            case ControlAction.Speed25: SpeedPreset("1"); break;
            case ControlAction.Speed50: SpeedPreset("2"); break;
            case ControlAction.Speed75: SpeedPreset("3"); break;
            case ControlAction.Speed100: SpeedPreset("4"); break;
            case ControlAction.NextLivePhase: NextLivePhase(); break;
            case ControlAction.DeleteClip: DeleteClip(); break;
            case ControlAction.PreviousClip: SelectPreviousClip(); break;
            case ControlAction.NextClip: SelectNextClip(); break;
            default:
                // This relies on SelectClip1..SelectClip9 being consecutive values, so SelectClip1
                // maps to clip number 1 and SelectClip9 to number 9.
                if (action >= ControlAction.SelectClip1 && action <= ControlAction.SelectClip9)
                    SelectClipNumber(action - ControlAction.SelectClip1 + 1);
                break;
        }
    }

    /// <summary>
    /// Sets the replay speed at once, pausing at zero (HTTP "play", "pause").
    /// </summary>
    public void PlayAt(double speed)
    {
        if (!Ready) return;
        bool wasPlaying = IsPlaying;
        // Marks stop following when any speed is set, and follow again only when a running
        // playback is paused.
        _engine.SetSpeed(_channel, speed);
        IsPlaying = speed != 0;
        if (speed != 0)
            MarksFollow(false, TargetCause.Playback);
        else if (wasPlaying)
            MarksFollow(true, TargetCause.Playback);
    }

    /// <summary>
    /// Sets the playback speed in percent (HTTP "speed"), clamped to the 0..100 fader.
    /// </summary>
    public void SetSpeedPercent(double percent)
    {
        // Out-of-range input is clamped, so 150 becomes 100 and -5 becomes 0.
        SpeedPercent = Math.Clamp(percent, 0, 100);
    }

    /// <summary>
    /// Steps by the given number of phases.
    /// </summary>
    public void StepPhases(int phases)
    {
        Step(phases);
    }

    /// <summary>
    /// Ends a held mark: the frames between press and release become a clip.
    /// </summary>
    public void Release(ControlAction action)
    {
        // Only the held-mark action with a pending IN finishes a clip here.
        if (action != ControlAction.MarkWhileHeld || !Ready || _markIn is not { } from)
            return;
        MarkPoint to = CurrentMark();
        // The release must land on the same source and on a different frame. Moving backwards is
        // allowed because the ends are ordered below.
        if (to.Clip != from.Clip || to.Index == from.Index) return;
        long a = Math.Min(from.Index, to.Index), b = Math.Max(from.Index, to.Index);
        // The pending IN is cleared before the cut, so a refused cut does not leave it hanging.
        _markIn = null;
        Log.Write($"mark held: {a} -> {b}");
        CreateClip(from.Clip, a, b);
    }
}
