using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ProtonReplay.App.Models;

/// <summary>The header of a clip: its size, pixel layout, phase rate and optional label.</summary>
public sealed record ClipMetadata(
    int Number,
    DateTime Created,
    long Frames,
    int Width,
    int Height,
    int RowBytes,
    string PixelFormat,
    double PhaseRate,
    int Phases,
    string? StartTimecode = null,
    string? Label = null);

/// <summary>A clip as the grid shows it and the engine plays it.</summary>
public sealed partial class Clip : ObservableObject
{
    /// <summary>The handle the engine knows this clip by once it has been sent; -1 until then.</summary>
    public int EngineId { get; set; } = -1;
    [ObservableProperty] private string stateText = "";
    [ObservableProperty] private bool saving;
    [ObservableProperty] private bool failed;

    /// <summary>True once the engine has the clip and it has not failed.</summary>
    public bool Playable => EngineId >= 0 && !Failed;
    public Clip(ClipMetadata meta, string path, long inPoint = -1)
    {
        Meta = meta;
        FramesPath = path;
        In = inPoint;
    }

    public ClipMetadata Meta { get; private set; }
    /// <summary>The folder holding the clip's frames.</summary>
    public string FramesPath { get; }
    public int Number => Meta.Number;
    /// <summary>The label if it has one, the numbered name otherwise.</summary>
    public string Name => string.IsNullOrWhiteSpace(Meta.Label) ? $"Clip {Meta.Number}" : Meta.Label!;
    public DateTime Created => Meta.Created;

    /// <summary>The start timecode without its fraction; empty for a clip that has none.</summary>
    public string StartTimecode => Meta.StartTimecode?.Split('.')[0] ?? "";

    public long Frames => Meta.Frames;

    /// <summary>Where in the recording the clip starts; -1 when it is not known.</summary>
    public long In { get; }
    /// <summary>
    /// Inclusive last frame: In 100 with 50 frames gives Out 149. Out stays -1 while In is unknown.
    /// </summary>
    public long Out => In >= 0 ? In + Frames - 1 : -1;
    /// <summary>The clip's length in real time.</summary>
    public double RealSeconds => Meta.PhaseRate > 0 ? Frames / Meta.PhaseRate : 0;
    /// <summary>The real length, then how long it takes played back at native slow motion.</summary>
    public string Duration => string.Create(CultureInfo.InvariantCulture, $"{RealSeconds:0.0} s  ({RealSeconds * Meta.Phases:0.#} s at {100.0 / Meta.Phases:0}%)");
    /// <summary>
    /// Clips from today show only the time. Older ones add day and month.
    /// </summary>
    public string CreatedText => Created.Date == DateTime.Today
        ? Created.ToString("HH:mm:ss", CultureInfo.InvariantCulture)
        : Created.ToString("dd/MM HH:mm", CultureInfo.InvariantCulture);

    /// <summary>Where the last playback of the clip stopped.</summary>
    public double LastPosition { get; set; }

    /// <summary>Raised once a new name has been kept.</summary>
    public event Action<Clip>? Renamed;

    [ObservableProperty] private bool renaming;
    [ObservableProperty] private string newName = "";

    [RelayCommand]
    private void BeginRename()
    {
        // Starts from the label, not Name, so an unlabelled clip opens an empty field rather than
        // "Clip N".
        NewName = Meta.Label ?? "";
        Renaming = true;
    }

    [RelayCommand]
    private void CancelRename() => Renaming = false;

    [RelayCommand]
    private void KeepName()
    {
        // An emptied field falls back to the numbered name.
        var text = NewName.Trim();
        // Meta is a record, so the label changes by replacing Meta. Nothing raises a change for
        // Meta or Name on its own.
        Meta = Meta with { Label = text.Length > 0 ? text : null };
        Renaming = false;
        // Name reads Meta, which is not observable, so the grid sees the new name only through
        // this.
        OnPropertyChanged(nameof(Name));
        // Raised last, so handlers read the new Meta and Name.
        Renamed?.Invoke(this);
    }
}
