/*
 * Builds the main window's view model: it loads the saved settings, creates a background poll
 * timer that calls Poll every 50 ms, and opens the clip store in the configured folder or the
 * default one. The constructor copies each saved value into its bound property, then restores the
 * saved format choices. The lists of export, buffer and clip formats come from the engine's format
 * tables. ClipFormatNote and ApplyKeepFormats both treat an empty saved format as a default, and
 * ApplyKeepFormats does nothing until an engine exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using Avalonia.Media.Imaging;
using ProtonReplay.App.Models;
using ProtonReplay.Engine;
using Avalonia;
using Avalonia.Platform.Storage;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Threading;
using Avalonia.Controls;
using ProtonReplay.App.Services;
using Avalonia.Layout;
using Avalonia.Controls.ApplicationLifetimes;

namespace ProtonReplay.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IControlTarget, IApiTarget, IDisposable
{
    /// <summary>
    /// Reads one unsigned 64-bit value by name through sysctlbyname: size must hold the byte size
    /// of value on entry and receives the size written, and the call returns 0 on success or -1 on
    /// failure.
    /// </summary>
    [DllImport("libc", EntryPoint = "sysctlbyname", ExactSpelling = true)]
    internal static extern int Sysctl(string name, out ulong value, ref nuint size, nint newValue, nuint newLength);

    private const double SlotBytes = 5537792;    // one frame rounded UP to the buffer's alignment
    /// <summary>
    /// Loaded while the instance is built, before the constructor body runs, so every value the
    /// constructor reads comes from this copy.
    /// </summary>
    private readonly Settings _settings = Settings.Load();
    private readonly DispatcherTimer _poll;
    private ClipStore _store;
    private ReplayEngine? _engine;
    /// <summary>The channel the engine was opened on: -1 while it is closed.</summary>
    private int _channel = -1;
    private PreviewRenderer? _renderer;
    private CancellationTokenSource? _starting;
    private InputStatus _input;
    private ReplayState _replay;
    /// <summary>
    /// Volatile, so a read on any thread sees the latest write without a lock.
    /// </summary>
    private volatile int _livePhase;
    private double _nativePercent = 25;
    private long _lastStateLog;
    private int _ramClipCount;
    private MarkPoint? _markIn;
    private long _noticeUntil;
    private VideoMode _outputMode;
    private ulong _deviceGeneration;
    ulong _schedulingErrors;
    private ulong _driverCalls;
    private long _driverCallAt;
    private long _nextDeviceCheck;
    private bool _attaching;
    private bool _selectingNewClip;
    private int _speedPreset;
    private bool _choosingFormats;
    private InputStatus _formatsFor;
    private readonly List<Task> _exports = new List<Task>();
    private ControlApi? _api;
    private bool _settingsLoaded;
    /// <summary>
    /// Static, so it is shared by every instance.
    /// </summary>
    private static bool _testLossDone;
    private bool _disposed;
    private bool _measuringFreeSpace;
    private long _freeSpaceAt;
    private long _freeBytes;
    private long _polledAt;
    private TimeSpan _gcPaused;
    private FourCC _reportedColor;
    private int _reportedEotf;
    private string _liveTc = "";
    private string _replayTc = "";
    private bool _targetPinned;
    /// <summary>What the last HTTP event did, for /api/state.</summary>
    private string LastEvent { get; set; } = "";
    /// <summary>The highest phase rate a buffer is sized for, in frames a second.</summary>
    private const double MaxPhaseRate = 60;
    /// <summary>Memory left to the system and the previews when clips are kept in RAM.</summary>
    private const long RamMarginBytes = 2L << 30;
    private const string NoInputText = "No signal on the input";
    private const string NoDriverText = "No DeckLink driver: install Desktop Video";
    private const string NoCardText = "No DeckLink card found: plug one in";

public MainViewModel()
{
    // Background priority runs each tick on the UI dispatcher only after higher-priority work such
    // as input and layout.
    _poll = new DispatcherTimer(
        TimeSpan.FromMilliseconds(50),
        DispatcherPriority.Background,
        (_, _) => Poll());

    // A null or empty ClipsFolder falls back to the default, and ClipsFolder is later shown from
    // the store, so it shows the default rather than an empty text.
    _store = new ClipStore(
        string.IsNullOrEmpty(_settings.ClipsFolder)
            ? ClipStore.DefaultFolder
            : _settings.ClipsFolder);

    _livePhase           = _settings.LivePhase;
    var preset           = _settings.SpeedPreset;
    SpeedPercent         = _settings.SpeedPercent;
    // Setting SpeedPercent may drop the preset, so the saved one is put back.
    _speedPreset         = preset;
    _settings.SpeedPreset = preset;
    // Settings written before BufferSeconds existed carry only a size in GiB: turn it into seconds once.
    if (_settings.BufferSeconds <= 0 && _settings.BufferGiB > 0)
        _settings.BufferSeconds = Math.Floor(Math.Min(_settings.BufferGiB, RamCapGiB) * (1024.0 * 1024 * 1024) / SlotBytes / MaxPhaseRate);
    // At least one second, even when both saved sizes are zero or negative.
    BufferSeconds        = (decimal)Math.Max(1, _settings.BufferSeconds);
    // Holding the last picture maps to index 0; anything else maps to 1.
    MissingIndex         = _settings.HoldLastPicture ? 0 : 1;
    RingFolder           = _settings.RingFolder;
    ClipSeconds          = (decimal)_settings.ClipSeconds;
    BackSeconds          = (decimal)_settings.BackSeconds;
    MouseClipSeconds     = (decimal)_settings.MouseClipSeconds;
    ApiEnabled           = _settings.ApiEnabled;
    ApiPort              = _settings.ApiPort;
    ApiToken             = _settings.ApiToken;
    LivePhaseIndex       = _settings.LivePhase;
    IsLoop               = _settings.Loop;
    ClipsFolder          = _store.Folder;
    ExportsFolder        = _settings.ExportsFolder;
    StorageIndex         = _settings.Storage == ClipStorage.Disk ? 1 : 0;
    Marks                = _settings.Marks;
    SelectNewClip        = _settings.SelectNewClip;
    NewClipAtEnd         = _settings.NewClipAtEnd;
    NewClipPlays         = _settings.NewClipPlays;
    // One label per phase, such as Phase 1 to Phase 3 for three; zero phases gives an empty list
    // and a negative count throws ArgumentOutOfRangeException.
    PhaseChoices = Enumerable.Range(1, _settings.Phases).Select(p => $"Phase {p}").ToArray();
    AutoExport           = _settings.AutoExport;
    // Matches the codec's text against the saved name; with no match the first format is used, or
    // null when the list is empty.
    SelectedExportFormat = ExportFormats.FirstOrDefault(f => f.Format.Codec.ToString() == _settings.ExportFormat)
                           ?? (ExportFormats.Count > 0 ? ExportFormats[0] : null);
    // The flag is true only while the two saved format choices are assigned, and is reset before
    // anything else runs.
    _choosingFormats  = true;
    // An empty RingFormats list makes this index throw, whereas ClipFormats always holds its "Same
    // as the buffer" entry, so its fallback exists.
    SelectedRingFormat = RingFormats.FirstOrDefault(f => f.Key == _settings.RingFormat) ?? RingFormats[0];
    SelectedClipFormat = ClipFormats.FirstOrDefault(f => f.Key == _settings.ClipFormat) ?? ClipFormats[0];
    _choosingFormats   = false;
    // First throws InvalidOperationException when no choice matches the saved value.
    SelectedSourceColor  = ColorChoices.First(c => c.Mode == _settings.SourceColor);
    SelectedDisplayColor = DisplayChoices.First(c => c.Space == _settings.DisplayColor);
    // Built last and handed this, so every property above is already set when it starts.
    Shuttle  = new ShuttleViewModel(_settings.Shuttle, this);
    Keyboard = new KeyboardViewModel(_settings);
}

public ShuttleViewModel Shuttle { get; }

[ObservableProperty] public partial bool ApiEnabled { get; set; }
[ObservableProperty] public partial int ApiPort { get; set; }
[ObservableProperty] public partial string ApiToken { get; set; } = "";
[ObservableProperty] public partial string ApiText { get; set; } = "";

public KeyboardViewModel Keyboard { get; }

public IReadOnlyList<FormatChoice>   ExportFormats { get; } = new List<FormatChoice>(ReplayEngine.ExportFormats.Select(f => new FormatChoice(f)));
/// <summary>What the ring buffer is kept in.</summary>
public IReadOnlyList<KeepChoice>     RingFormats   { get; } = new List<KeepChoice>(ReplayEngine.KeepFormats.Select(f => new KeepChoice(f.Codec.ToString(), f.Name)));
/// <summary>What a clip is saved in; empty means "the same as the buffer", and the clip is then
/// copied rather than encoded again.</summary>
public IReadOnlyList<KeepChoice>     ClipFormats   { get; } = new List<KeepChoice> { new KeepChoice("", "Same as the buffer") }
                                                              .Concat(ReplayEngine.KeepFormats.Select(f => new KeepChoice(f.Codec.ToString(), f.Name))).ToList();
[ObservableProperty] private KeepChoice? _selectedRingFormat;
[ObservableProperty] private KeepChoice? _selectedClipFormat;
/// <summary>Says whether a clip in the chosen format is copied from the buffer or encoded again.</summary>
public string ClipFormatNote
{
    get
    {
        // Empty ring means v210 and empty clip means the ring's format; for example, both empty
        // compare equal and give the copied note.
        var ring = _settings.RingFormat.Length == 0 ? "v210" : _settings.RingFormat;
        var clip = _settings.ClipFormat.Length == 0 ? ring : _settings.ClipFormat;
        if (clip == ring) return "Copied, not encoded again.";
        // Falls back to the code text when no display name is found.
        var ringName = ReplayEngine.KeepFormats.FirstOrDefault(f => f.Codec.ToString() == ring).Name ?? ring;
        return $"Encoded again from {ringName}, which costs a generation of the picture.";
    }
}
/// <summary>
/// Pushes the saved buffer and clip formats and buffer length to the open engine, with an empty
/// clip format sent as a zero code, meaning the same as the buffer.
/// </summary>
private void ApplyKeepFormats()
{
    // The field is read once into a local, so the check and the uses see the same engine.
    var e = _engine; if (e is null) return;
    try
    {
        e.RingFormat = _settings.RingFormat.Length == 0 ? FourCC.V210 : FourCC.Parse(_settings.RingFormat);
        e.ClipFormat = _settings.ClipFormat.Length == 0 ? new FourCC(0u) : FourCC.Parse(_settings.ClipFormat);
        e.RingSeconds = _settings.BufferSeconds;
    }
    catch (EngineException ex) { Status = $"That format cannot be used here: {ex.Message}"; }
}
/// <summary>The format a manual export is written in.</summary>
[ObservableProperty] private FormatChoice? _selectedExportFormat;

}
