/*
 * Sizes the replay ring and reports the estimate, and attaches to and detaches from the capture
 * card. The requested seconds become GiB through FrameBudget. Split puts as much as RamCapGiB
 * allows in RAM and the rest on a disk ring, and the estimate strings read from that split. Start
 * returns at once and leaves the buffer to start in the background. AttachAsync waits for a
 * signal, then opens the output and the preview. DetachAsync tears down with a 5 s cap on the
 * driver. CardLostAsync and WatchForCardAsync share the _attaching flag and the _nextDeviceCheck
 * time, so a loss and a reattach never overlap and device checks are spaced out.
 * OpenSavedClipsAsync opens the stored clips on a worker thread and shows them on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ProtonReplay.App.Models;
using ProtonReplay.App.Services;
using ProtonReplay.Engine;

namespace ProtonReplay.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IControlTarget, IApiTarget, IDisposable
{
    // Ring length in seconds.
    [ObservableProperty]
    public partial decimal BufferSeconds { get; set; }

    /// <summary>
    /// Bytes the engine budgets for one 1920×1080 frame in the ring's pixel format, or V210 when
    /// the settings name none; the row bytes passed are those of a V210 row 1920 wide.
    /// </summary>
    long FrameBudget =>
        ReplayEngine.FrameBudget(_settings.RingFormat.Length == 0 ? FourCC.V210 : FourCC.Parse(_settings.RingFormat), 1920, 1080,
                                 ReplayEngine.V210RowBytes(1920));

    /// <summary>
    /// Seconds × frames per second × bytes per frame, in GiB. With an assumed 5 MiB budget, 10 s at
    /// 240 frames/s is 12000 MiB, about 11.7 GiB.
    /// </summary>
    public double AskedGiB => (double) BufferSeconds * MaxPhaseRate * FrameBudget / (1L << 30);

    [ObservableProperty]
    public partial string RingFolder { get; set; }

    [ObservableProperty]
    public partial int LivePhaseIndex { get; set; }

    [ObservableProperty]
    public partial decimal ClipSeconds { get; set; }

    [ObservableProperty]
    public partial decimal BackSeconds { get; set; }

    [ObservableProperty]
    public partial decimal MouseClipSeconds { get; set; }

    [ObservableProperty]
    public partial string ClipsFolder { get; set; }

    [ObservableProperty]
    public partial string ExportsFolder { get; set; }

    [ObservableProperty]
    public partial int StorageIndex { get; set; }

    [ObservableProperty]
    public partial string StorageWarning { get; set; }

    [ObservableProperty]
    public partial bool SelectNewClip { get; set; }

    [ObservableProperty]
    public partial bool NewClipAtEnd { get; set; }

    [ObservableProperty]
    public partial bool NewClipPlays { get; set; }

    /// <summary>
    /// An inverse view of NewClipAtEnd: reading it negates the stored flag, and writing it stores
    /// the negation, so only one value is kept.
    /// </summary>
    public bool NewClipAtStart
    {
        get => !NewClipAtEnd;
        set => NewClipAtEnd = !value;
    }

    /// <summary>
    /// The inverse of NewClipPlays, kept the same way as NewClipAtStart.
    /// </summary>
    public bool NewClipPaused
    {
        get => !NewClipPlays;
        set => NewClipPlays = !value;
    }

    /// <summary>
    /// Reflects the storage choice being edited, while SessionOnDisk reflects what the saved
    /// settings hold for the running session.
    /// </summary>
    public bool DiskStorage => StorageIndex == (int) ClipStorage.Disk;

    bool SessionOnDisk => _settings.Storage == ClipStorage.Disk;

    /// <summary>
    /// A blank folder falls back to an Exports subfolder of the store's folder when the session is
    /// on disk, otherwise of ClipStore.DefaultFolder.
    /// </summary>
    public string ExportsTo => string.IsNullOrWhiteSpace(ExportsFolder)
        ? Path.Combine(SessionOnDisk ? _store.Folder : ClipStore.DefaultFolder, "Exports")
        : ExportsFolder!;

    public string SpeedText => string.Create(CultureInfo.InvariantCulture, $"{SpeedPercent:0}%");

    /// <summary>
    /// Available memory less the RAM part of the ring (converted from GiB to bytes) and
    /// RamMarginBytes, never below zero.
    /// </summary>
    double ClipRamBudget => Math.Max(0, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes - Split().ram * (1L << 30)
                                                                                      - RamMarginBytes);

    /// <summary>
    /// Bytes per frame as measured from the ring once it holds frames and bytes, otherwise
    /// SlotBytes.
    /// </summary>
    double FrameWeight => RamFrames > 0 && RingBytes > 0 ? (double) RingBytes / RamFrames : SlotBytes;

    /// <summary>
    /// Only clips with an engine id of zero or more count toward memory.
    /// </summary>
    double ClipsInRam => Clips.Where(c => c.EngineId >= 0).Sum(c => c.Frames) * FrameWeight;

    // The 75 % cap, and on macOS the kernel's own limit on what can be held
    // wired, less 3 GiB for the desktop and the preview.
    static double RamCapGiB
    {
        get
        {
            // On a 64 GiB machine, 75 % is 48 GiB. A 56 GiB wire limit leaves 53 GiB after 3 GiB,
            // so the smaller figure, 48 GiB, wins.
            double ram = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes * 0.75;
            double wired = WireLimitBytes;
            return (wired > 0 ? Math.Min(ram, wired - (3UL << 30)) : ram) / (1L << 30);
        }
    }

    // The most memory that can be locked down on this machine.
    static double WireLimitBytes
    {
        get
        {
            // Zero means no kernel limit; RamCapGiB then uses the 75 % figure alone.
            if (!OperatingSystem.IsMacOS())
                return 0;
            try
            {
                // The value is read into an 8-byte ulong, and any nonzero result from the call
                // falls back to 0.
                nuint size = sizeof(ulong);
                return Sysctl("vm.global_user_wire_limit", out ulong value, ref size, IntPtr.Zero, 0) == 0 ? (long) value : 0;
            }
            catch (DllNotFoundException)
            {
                return 0;
            }
        }
    }

    // Where the request goes: as much of it as fits in RAM, the rest to the ring
    // on the disk.
    (double ram, double disk) Split()
    {
        // Asking for 60 GiB with a 48 GiB cap gives 48 GiB in RAM and 12 GiB on disk.
        double ram = Math.Min(AskedGiB, RamCapGiB);
        return (ram, Math.Max(0, AskedGiB - ram));
    }

    public bool NeedsDisk => Split().disk > 0;
    /// <summary>
    /// True only when part of the request must go to disk and no folder has been chosen for it.
    /// </summary>
    public bool DiskMissing => NeedsDisk && string.IsNullOrEmpty(RingFolder);

    public string RingEstimate
    {
        // What it was measured at, until an output has been chosen.
        get
        {
            // The measured rate is used only for the disk write speed; the split itself always
            // uses MaxPhaseRate.
            double rate = PhaseRate > 0 ? PhaseRate : MaxPhaseRate;
            var (ram, disk) = Split();
            double seconds = (double) BufferSeconds;
            // Seconds are split in the same proportion as bytes: 60 s with 48 of 60 GiB in RAM
            // gives 48 s in RAM and 12 s on disk. A zero request counts every second as in RAM.
            double ramSeconds = AskedGiB > 0 ? seconds * ram / AskedGiB : seconds;

            if (disk <= 0)
                return string.Create(CultureInfo.InvariantCulture,
                    $"All {seconds:0} s in RAM, {ram:0.#} GiB of it");

            if (DiskMissing)
                return string.Create(CultureInfo.InvariantCulture,
                    $"More than RAM can hold ({RamCapGiB:0.#} GiB): choose a folder for the {disk:0.#} GiB left, or ask for less.");

            // The disk figure assumes every frame at this rate is written through to the ring
            // folder.
            return string.Create(CultureInfo.InvariantCulture,
                $"{ramSeconds:0} s in RAM ({ram:0.#} GiB) + {seconds - ramSeconds:0} s on disk ({disk:0.#} GiB) · {FrameBudget * rate / 1e6:0} MB/s written to the disk");
        }
    }

    /// <summary>
    /// Playing at 1/phases speed stretches the buffer: 30 s with 4 phases plays for 120 s at 25%.
    /// </summary>
    public string BufferEstimate => string.Create(CultureInfo.InvariantCulture,
        $"{AskedGiB:0.#} GiB · {(double) BufferSeconds * _settings.Phases:0} s played at {100.0 / _settings.Phases:0}%");

    double Speed => SpeedPercent / 100.0;

    public void Start()
    {
        _settingsLoaded = true;
        ApplyApi();
        // Loading and attaching take a while; the window should not wait for
        // them before it is shown.
        _ = StartBuffer();
    }

    /// <summary>
    /// Runs with the engine already created. Every failure inside it either leaves the status
    /// saying it will retry or hands over to NoCard.
    /// </summary>
    async Task AttachAsync(CancellationToken ct)
    {
        var engine = _engine!;
        try
        {
            // Records the device generation the engine reports at the moment of attaching.
            _deviceGeneration = ReplayEngine.DeviceGeneration;
            engine.StartInput(InputDevice!.Index, Packing.Quad, _settings.Phases);
            Status = NoInputText;

            // Nothing more to do until there is a signal to capture.
            int wait = 0;
            InputStatus input;
            while (true)
            {
                input = engine.Input;
                // All three are needed: the output mode below is derived from the frame duration
                // and time scale.
                if (input.Signal && input.Newest >= 0 && input.FrameDuration > 0)
                    break;
                ct.ThrowIfCancellationRequested();
                // A card pulled while this waits is looked for every twentieth round.
                if (wait > 0 && wait % 20 == 0 && !DeviceStillThere())
                {
                    Log.Write("attach: the card went away again while waiting for a signal");
                    await DetachAsync();
                    NoCard();
                    return;
                }
                // Rounds are 50 ms apart, so the check every twentieth round happens about once a
                // second.
                await Task.Delay(50, ct);
                wait++;
            }
            _input = input;
            FillFormatChoices(input);
            // A chosen output format wins; otherwise the HD progressive mode matching the input
            // rate is used. If neither exists, the engine error is thrown and caught below.
            var mode = SelectedOutputFormat?.Mode ?? DisplayModes.HdProgressiveAt(input.FrameDuration, input.TimeScale)
                ?? throw new EngineException($"No HD output mode for {input.BaseRate:0.##} fps", -6);

            _channel = engine.OpenOutput(OutputDevice!.Index, mode.Mode, OutputSource.Live);
            _outputMode = mode;
            // The new channel gets the current live phase, hold and loop settings before anything
            // is played.
            engine.SetLivePhase(_channel, _livePhase);
            engine.SetHoldLastPicture(_channel, _settings.HoldLastPicture);
            engine.SetLoop(_channel, IsLoop);
            UpdateSpeedPresets();

            // The preview is sized from the input's slot dimensions.
            _renderer = new PreviewRenderer(engine, input.SlotWidth, input.SlotHeight, () => PreviewFrames());
            ApplyPreviewColor();
            _renderer.Updated += () => PreviewsUpdated?.Invoke();
            LiveImage = _renderer.LiveBitmap;
            ReplayImage = _renderer.ReplayBitmap;

            // Error and driver-call counters start fresh for each attachment.
            _schedulingErrors = 0;
            _driverCalls = 0;
            _driverCallAt = Environment.TickCount64;
            IsReady = true;
            Status = "";
            _poll.Start();
            // Polls once at once rather than waiting for the timer's first tick.
            Poll();
            Log.Write($"attached to {InputDevice.DisplayName}, output {_outputMode?.Name}");
            RunChecks();
            ArmTestCardLoss();

            // The replay monitor should not have to wait for somebody to find it.
            if (SelectedClip is { } first)
                Cue(first);
        }
        catch (OperationCanceledException)
        {
        }
        catch (EngineException e)
        {
            Log.Write($"attach failed: {e.Message}");
            // Detaching first releases whatever part of the input or output was opened before the
            // failure.
            await DetachAsync();
            // What it says, and another attempt a little later.
            Status = $"{e.Message} · trying again…";
            // The retry waits 2 s, against 1 s after a plain card absence.
            _nextDeviceCheck = Environment.TickCount64 + 2000;
        }
    }

    // What an empty window says before there is anything to say about a card.
    static string NothingText => DeckLink.ApiVersion.Length == 0 ? NoDriverText : NoCardText;

    // What a test run asks for, without waiting out the driver's timeout.
    public void SimulateCardLoss() => _ = CardLostAsync("asked for by hand");

    // A timer in the environment before an unattended run, and the loss asked
    // for that way a few seconds in.
    void ArmTestCardLoss()
    {
        // Runs once per process, and only when the variable holds a positive number parsed
        // invariantly.
        if (_testLossDone || Environment.GetEnvironmentVariable("PRN_TEST_CARD_LOSS") is not { Length: > 0 } s
            || !double.TryParse(s, CultureInfo.InvariantCulture, out double sec) || sec <= 0)
            return;
        _testLossDone = true;
        Log.Write($"test: dropping the card in {sec:0.#} s");
        // The continuation is posted to the caller's synchronization context, so the loss runs on
        // the UI thread.
        Task.Delay(TimeSpan.FromSeconds(sec)).ContinueWith(_ => SimulateCardLoss(),
            TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Shows the no-driver or no-card text and schedules the next device check in 1 s.
    /// </summary>
    void NoCard()
    {
        string s = NothingText;
        // The log gets the text only when it changes, so repeated checks do not repeat it.
        if (Status != s)
            Log.Write(s);
        Status = s;
        _nextDeviceCheck = Environment.TickCount64 + 1000;
    }

    async Task DetachAsync()
    {
        var engine = _engine;
        int channel = _channel;
        // The channel is cleared before closing, so later calls see no output even while the close
        // is still running.
        _channel = -1;
        IsReady = false;
        IsPlaying = false;
        LiveImage = null;
        ReplayImage = null;
        _renderer?.Dispose();
        _renderer = null;
        // UI state is already cleared above even when there is no engine.
        if (engine == null)
            return;

        // Closing can block in the driver for as long as the card is not actually
        // there, so it runs on its own thread and is only waited for so long.
        var done = Task.Run(() =>
        {
            try
            {
                if (channel >= 0)
                    engine.CloseOutput(channel);
                engine.StopInput();
            }
            catch (EngineException e)
            {
                Log.Write($"detach: {e.Message}");
            }
        });
        // After 5 s this stops waiting; the close task is left running in the background.
        if (await Task.WhenAny(done, Task.Delay(TimeSpan.FromSeconds(5))) != done)
            Log.Write("detach: the driver has not returned after 5 s");
    }

    // The card going away while attached.
    async Task CardLostAsync(string why)
    {
        // A loss during an attach or reattach is ignored.
        if (_attaching)
            return;
        _attaching = true;
        try
        {
            Log.Write($"card lost: {why}");
            Notice = "";
            await DetachAsync();
            Status = NothingText;
        }
        finally
        {
            // Whatever happened, the watcher waits at least 1 s before looking for the card again.
            _nextDeviceCheck = Environment.TickCount64 + 1000;
            _attaching = false;
        }
    }

    async Task WatchForCardAsync()
    {
        // Returns at once when busy, when there is no engine, or before the next check is due.
        if (_attaching || _engine == null || Environment.TickCount64 < _nextDeviceCheck)
            return;
        // The next check time is set before any work, so a failed attempt also waits 1 s.
        _nextDeviceCheck = Environment.TickCount64 + 1000;
        _attaching = true;
        try
        {
            IReadOnlyList<DeckLinkDevice> devices;
            try
            {
                devices = await Task.Run<IReadOnlyList<DeckLinkDevice>>(DeckLink.Devices);
                // The engine can have been cleared while the device list was being read.
                if (_engine == null)
                    return;
                if (devices.Count == 0)
                    return;
                Devices = devices;
                long wanted = InputDevice?.PersistentId ?? 0;
                // Matches the saved card by persistent id. With no input chosen yet, it takes the
                // settings index clamped into range. With one chosen but gone, it takes a card
                // only if exactly one is present.
                var found = devices.FirstOrDefault(d => d.PersistentId == wanted)
                    ?? (InputDevice == null ? devices[Math.Clamp(_settings.InputDevice, 0, devices.Count - 1)]
                        : devices.Count == 1 ? devices[0] : null);
                if (found == null)
                    return;
                InputDevice = found;
                // The output keeps its previous card when that card is still present, otherwise it
                // uses the input card.
                OutputDevice = devices.FirstOrDefault(d => d.PersistentId == (OutputDevice?.PersistentId ?? 0))
                    ?? found;
                Log.Write($"card here: {found.DisplayName} (id {found.PersistentId})");
                Status = "Card found, taking it…";
                // _attaching stays set during the attach, so a card loss reported meanwhile is
                // ignored.
                await AttachAsync(CancellationToken.None);
                return;
            }
            catch (EngineException e)
            {
                Log.Write($"reattach: {e.Message}");
            }
        }
        finally
        {
            _attaching = false;
        }
    }

    // The clips in the folder when the window opened.
    async Task OpenSavedClipsAsync(ReplayEngine engine, CancellationToken ct)
    {
        var store = _store;
        Status = "Reading the clips in " + store.Folder + "…";

        var watch = Stopwatch.StartNew();
        List<(Clip clip, int id)> opened;
        int failed;
        try
        {
            (opened, failed) = await Task.Run(() =>
            {
                var list = new List<(Clip, int)>();
                int bad = 0;
                // Each stored clip is opened in the engine as it is read; a clip the engine
                // rejects is only counted.
                foreach (var (metadata, folder) in store.Load())
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        int id = engine.OpenClip(folder, metadata.Width, metadata.Height, metadata.RowBytes,
                            FourCC.Parse(metadata.PixelFormat), metadata.PhaseRate);
                        // The engine id stays -1 here; the real id is set on the UI thread below.
                        list.Add((new Clip(metadata, folder, -1) { StateText = "on disk" }, id));
                    }
                    catch (EngineException)
                    {
                        bad++;
                    }
                }
                return (list, bad);
            }, ct);
        }
        catch (OperationCanceledException)
        {
            // A cancelled load shows nothing and keeps the current status.
            return;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Status = $"Cannot read the clips folder: {e.Message}";
            Log.Write($"clips folder unreadable: {e.Message}");
            return;
        }

        // Back on the UI thread, in the same order the folder had.
        foreach (var (clip, id) in opened)
        {
            clip.EngineId = id;
            Show(clip);
        }
        // Selects the first clip, or none if the folder held none.
        SelectedClip = Clips.FirstOrDefault();
        if (failed > 0)
            Status = $"{failed} clip(s) in the folder could not be opened";
        Log.Write($"opened {Clips.Count} saved clips from {store.Folder} in {watch.ElapsedMilliseconds} ms");
    }
}
