/*
 * Each hook here runs when a generated view-model property changes: it copies the new choice into
 * _settings, passes it to the engine when Ready, and raises notifications for the estimate and
 * text properties derived from it. A null value or a set _choosingFormats flag means a list is
 * being rebuilt, and the format hooks then leave the saved settings alone. New replays go through
 * ActivateNewClip, which sets _selectingNewClip around the selection so OnSelectedClipChanged does
 * not cue the clip a second time. Changing the clips folder or the storage index reruns the FAT32
 * check.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using ProtonReplay.App.Models;
using ProtonReplay.Engine;
using ProtonReplay.App.Services;

namespace ProtonReplay.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IControlTarget, IApiTarget, IDisposable
{
    private void CheckFolder()
    {
        // Cleared before the early return, so a stale warning goes away when disk storage is
        // turned off or the folder is emptied.
        StorageWarning = "";
        if (!DiskStorage || string.IsNullOrEmpty(ClipsFolder)) return;
        try
        {
            var full = Path.GetFullPath(ClipsFolder);
            // Several drive roots can be prefixes of the path, such as "/" and "/Volumes/X/".
            // Taking the longest name picks the volume that actually holds the folder.
            var drive = DriveInfo.GetDrives()
                .Where(d => full.StartsWith(d.Name, StringComparison.Ordinal))
                .MaxBy(d => d.Name.Length);
            if (drive?.DriveFormat == "msdos")
                StorageWarning = "FAT32 disk: 4 GB per file at most, which is a 3.6 s clip. Reformat it as exFAT or APFS.";
        }
        catch (IOException) { }
    }

    /// <summary>
    /// A replay just entered the clip set. When the operator asked for it, bring it in:
    /// select it, cue it, put the playhead at its start or end, and play it when asked.
    /// True when it happened.
    /// </summary>
    private bool ActivateNewClip(Clip clip)
    {
        if (!SelectNewClip || !Ready || !clip.Playable) return false;
        // The flag is up only while SelectedClip is assigned. OnSelectedClipChanged still bumps
        // Revision but returns before cueing, so the Cue below runs just once.
        _selectingNewClip = true;
        SelectedClip = clip;
        _selectingNewClip = false;
        Cue(clip);
        // The last frame index is Frames - 1, so a 250-frame clip is sought to frame 249.
        if (NewClipAtEnd) _engine.Seek(_channel, clip.Frames - 1);
        if (NewClipPlays) Play();
        Log.Write($"new clip {clip.Name} active, at its {(NewClipAtEnd ? "end" : "start")}, {(NewClipPlays ? "playing" : "paused")}");
        return true;
    }

    partial void OnSelectedRingFormatChanged(KeepChoice? value)
    {
        if (value is null || _choosingFormats)
            return;                                        // items are being rebuilt, not a real choice
        // Choosing v210 for the ring is saved as an empty key, and any other key is saved as it
        // is.
        _settings.RingFormat = value.Key == "v210" ? "" : value.Key;
        ApplyKeepFormats();
        OnPropertyChanged(nameof(ClipFormatNote));
        OnPropertyChanged(nameof(AskedGiB));
        OnPropertyChanged(nameof(BufferEstimate));
        OnPropertyChanged(nameof(RingEstimate));
        OnPropertyChanged(nameof(RamText));
        OnPropertyChanged(nameof(NeedsDisk));
        OnPropertyChanged(nameof(DiskMissing));
    }

    partial void OnSelectedClipFormatChanged(KeepChoice? value)
    {
        if (value is null || _choosingFormats)
            return;
        // v210 is saved as an empty key only while the ring key is also empty. Once the ring has
        // another format, v210 is stored explicitly for clips.
        _settings.ClipFormat = value.Key == "v210" && _settings.RingFormat.Length == 0 ? "" : value.Key;
        ApplyKeepFormats();
        OnPropertyChanged(nameof(ClipFormatNote));
    }

    partial void OnSelectedExportFormatChanged(FormatChoice? value)
    {
        // A null choice keeps the previously saved format, but ExportEstimate is still refreshed.
        if (value is not null) _settings.ExportFormat = value.Format.Codec.ToString();
        OnPropertyChanged(nameof(ExportEstimate));
    }

    partial void OnSelectedSourceColorChanged(ColorChoice? value)
    {
        if (value is null) return;
        _settings.SourceColor = value.Mode;
        ApplyPreviewColor();
    }

    partial void OnSelectedDisplayColorChanged(DisplayChoice? value)
    {
        if (value is null) return;
        _settings.DisplayColor = value.Space;
        DisplayColorChanged?.Invoke(value.Space);
    }

    partial void OnAutoExportChanged(bool value)
    {
        _settings.AutoExport = value;
    }

    partial void OnMissingIndexChanged(int value)
    {
        // The setting is saved even before an engine or channel exists. The engine only receives
        // it once both are set up.
        _settings.HoldLastPicture = value == 0;            // 0 == Hold last
        if (_engine is not null && _channel >= 0)
            _engine.SetHoldLastPicture(_channel, _settings.HoldLastPicture);
    }

    partial void OnSelectedOutputFormatChanged(OutputChoice? value)
    {
        // Unlike the other format hooks, this one also skips the change when the engine is not
        // Ready, so a choice made then is neither saved nor applied.
        if (_choosingFormats || value is null || !Ready) return;
        _settings.OutputMode = value.Mode?.Mode.ToString() ?? "";
        ApplyOutputFormat();
    }

    partial void OnSelectedExportRateChanged(ExportChoice? value)
    {
        if (!_choosingFormats && value is not null) _settings.ExportRate = value.Key;
        OnPropertyChanged(nameof(ExportEstimate));
    }

    partial void OnWarningChanged(string oldValue, string newValue)
    {
        // Logs only when the warning switches between empty and non-empty. Replacing one warning
        // text with another writes nothing.
        if (oldValue.Length == 0 != (newValue.Length == 0))
            Log.Write(newValue.Length == 0 ? "warning cleared" : "warning: " + newValue);
    }

    partial void OnIsLoopChanged(bool value)
    {
        if (Ready) _engine.SetLoop(_channel, value);
        Log.Write($"loop {value}");
    }

    partial void OnSpeedPercentChanged(double value)
    {
        OnPropertyChanged(nameof(SpeedText));
        // The percentage is kept as a preset for the settings, and the engine gets a fraction: 50
        // becomes 0.5. The engine speed is only pushed while playing.
        _speedPreset = PresetOf(value);
        _settings.SpeedPreset = _speedPreset;
        if (IsPlaying && Ready) _engine.SetSpeed(_channel, value / 100.0);
    }

    partial void OnSelectedClipChanged(Clip? value)
    {
        // Revision rises on every selection change, including the one made by ActivateNewClip.
        Revision++;
        if (_selectingNewClip) return;
        // A selection only cues the clip when no replay is on air and the clip is not already
        // loaded, so reselecting the loaded clip does not reset it.
        if (value is not null && !ReplayOnAir && LoadedClip != value)
            Cue(value);
    }

    partial void OnPhaseRateChanged(double value)
    {
        OnPropertyChanged(nameof(BufferEstimate));
        OnPropertyChanged(nameof(RingEstimate));
        OnPropertyChanged(nameof(RamText));
        OnPropertyChanged(nameof(ExportEstimate));
    }

    partial void OnMarksChanged(MarkMode value)
    {
        _settings.Marks = value;
        OnPropertyChanged(nameof(MarksAuto));
        OnPropertyChanged(nameof(MarksOnAir));
        OnPropertyChanged(nameof(MarksLive));
        OnPropertyChanged(nameof(MarksClip));
        MarksOnReplay = MarksOnReplayNow();
    }

    partial void OnBufferSecondsChanged(decimal value)
    {
        OnPropertyChanged(nameof(BufferEstimate));
        OnPropertyChanged(nameof(RingEstimate));
        OnPropertyChanged(nameof(AskedGiB));
        OnPropertyChanged(nameof(NeedsDisk));
        OnPropertyChanged(nameof(DiskMissing));
    }

    partial void OnRingFolderChanged(string value)
    {
        OnPropertyChanged(nameof(RingEstimate));
        OnPropertyChanged(nameof(DiskMissing));
    }

    partial void OnLivePhaseIndexChanged(int value)
    {
        // During a rebuild the index drops below zero, which would otherwise overwrite _livePhase.
        if (value < 0) return;                 // the combo is rebuilding, not a real choice
        _livePhase = value;
        if (Ready) _engine.SetLivePhase(_channel, value);
    }

    partial void OnClipSecondsChanged(decimal value) => OnPropertyChanged(nameof(ExportEstimate));
    partial void OnMouseClipSecondsChanged(decimal value) => _settings.MouseClipSeconds = (double)value;
    partial void OnClipsFolderChanged(string value) => CheckFolder();
    partial void OnExportsFolderChanged(string value)
    {
        _settings.ExportsFolder = value;
        OnPropertyChanged(nameof(ExportsTo));
    }

    partial void OnStorageIndexChanged(int value)
    {
        OnPropertyChanged(nameof(DiskStorage));
        CheckFolder();
    }

    partial void OnSelectNewClipChanged(bool value)
    {
        _settings.SelectNewClip = value;
    }

    partial void OnNewClipAtEndChanged(bool value)
    {
        _settings.NewClipAtEnd = value;
        OnPropertyChanged(nameof(NewClipAtStart));
    }

    partial void OnNewClipPlaysChanged(bool value)
    {
        _settings.NewClipPlays = value;
        OnPropertyChanged(nameof(NewClipPaused));
    }

    // Gate the three behind the load so loading the settings does not start or stop the API.
    partial void OnApiEnabledChanged(bool value) { _settings.ApiEnabled = value; if (_settingsLoaded) ApplyApi(); }
    /// <summary>
    /// Port and token follow the same rule: they are saved at once, but the API is reapplied only
    /// after settings have loaded.
    /// </summary>
    partial void OnApiPortChanged(int value)     { _settings.ApiPort = value; if (_settingsLoaded) ApplyApi(); }
    partial void OnApiTokenChanged(string value) { _settings.ApiToken = value; if (_settingsLoaded) ApplyApi(); }

    // ---- change notifications from the engine ----

    private void OnEngineChanged(object? sender, EventArgs e) => Poll();

    // Matches against the saved settings, to find the chosen item in each list.
    private bool IsExportFormat(FormatChoice f) => f.Format.Codec.ToString() == _settings.ExportFormat;
    private bool IsRingFormat(KeepChoice f) => f.Key == _settings.RingFormat;
    private bool IsClipFormat(KeepChoice f) => f.Key == _settings.ClipFormat;
    private bool IsSourceColor(ColorChoice c) => c.Mode == _settings.SourceColor;
    private bool IsDisplayColor(DisplayChoice c) => c.Space == _settings.DisplayColor;

    /// <summary>
    /// Holds a clip together with an index into it.
    /// </summary>
    private readonly record struct MarkPoint(Clip Clip, long Index);
}
