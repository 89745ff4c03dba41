/*
 * Holds the main view model's transport, buffer, clip and marking state as observable properties
 * generated by the MVVM toolkit, which raise change notifications when assigned. Four bool
 * properties present the single Marks mode as mutually exclusive options, and they are the only
 * hand-written logic here. Each reads true only while Marks equals its own mode.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using ProtonReplay.App.Models;
using ProtonReplay.App.Services;
using ProtonReplay.Engine;

namespace ProtonReplay.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IControlTarget, IApiTarget, IDisposable
{
    /// <summary>
    /// The three text properties start as empty strings rather than null, so they always hold a
    /// string.
    /// </summary>
    [ObservableProperty] public partial string Notice { get; set; } = "";
    [ObservableProperty] public partial string LiveText { get; set; } = "";
    [ObservableProperty] public partial string ReplayText { get; set; } = "";
    [ObservableProperty] public partial bool ReplayOnAir { get; set; }
    [ObservableProperty] public partial bool IsPlaying { get; set; }
    [ObservableProperty] public partial bool IsLoop { get; set; }

    [ObservableProperty] public partial double SpeedPercent { get; set; }

    [ObservableProperty] public partial Clip? SelectedClip { get; set; }

    [ObservableProperty] public partial long Capacity { get; set; }
    [ObservableProperty] public partial long Oldest { get; set; }
    [ObservableProperty] public partial long Newest { get; set; }
    [ObservableProperty] public partial double Position { get; set; }
    [ObservableProperty] public partial long RamFrames { get; set; }
    [ObservableProperty] public partial long RingBytes { get; set; }
    [ObservableProperty] public partial bool HasDiskTail { get; set; }

    [ObservableProperty] public partial bool MarkArmedOnLive { get; set; }
    [ObservableProperty] public partial bool MarkArmedOnClip { get; set; }
    [ObservableProperty] public partial string MarkArmedText { get; set; } = "";
    [ObservableProperty] public partial long MarkInPoint { get; set; }

    [ObservableProperty] public partial double PhaseRate { get; set; }

    [ObservableProperty] public partial int Revision { get; set; }

    [ObservableProperty] public partial Clip? LoadedClip { get; set; }
    [ObservableProperty] public partial Clip? DisplayedClip { get; set; }
    [ObservableProperty] public partial bool DisplayedClipLoaded { get; set; }
    [ObservableProperty] public partial long ClipMarkIn { get; set; }
    [ObservableProperty] public partial bool MarksOnReplay { get; set; }
    [ObservableProperty] public partial bool ReplayChosenForMarks { get; set; }

    /// <summary>
    /// Marks is the one stored value behind MarksAuto, MarksOnAir, MarksLive and MarksClip; those
    /// four keep no state of their own.
    /// </summary>
    [ObservableProperty] public partial MarkMode Marks { get; set; }

    /// <summary>
    /// Assigning false is ignored, so unchecking this option leaves Marks unchanged; only setting
    /// another option true moves it. Example: with Marks = Live, setting MarksAuto = true makes
    /// MarksAuto read true and MarksLive read false.
    /// </summary>
    public bool MarksAuto
    {
        get => Marks == MarkMode.Auto;
        set { if (value) Marks = MarkMode.Auto; }
    }

    /// <summary>
    /// Same pattern as MarksAuto, for MarkMode.OnAir.
    /// </summary>
    public bool MarksOnAir
    {
        get => Marks == MarkMode.OnAir;
        set { if (value) Marks = MarkMode.OnAir; }
    }

    /// <summary>
    /// Same pattern as MarksAuto, for MarkMode.Live.
    /// </summary>
    public bool MarksLive
    {
        get => Marks == MarkMode.Live;
        set { if (value) Marks = MarkMode.Live; }
    }

    /// <summary>
    /// Same pattern as MarksAuto, for MarkMode.Clip.
    /// </summary>
    public bool MarksClip
    {
        get => Marks == MarkMode.Clip;
        set { if (value) Marks = MarkMode.Clip; }
    }

    [ObservableProperty] public partial long LoadedClipLast { get; set; }
    [ObservableProperty] public partial long LoadedClipFrames { get; set; }
    [ObservableProperty] public partial double ClipPosition { get; set; }
    [ObservableProperty] public partial double ClipPhaseRate { get; set; }

    /// <summary>
    /// Both device properties are nullable, so either may hold no device.
    /// </summary>
    [ObservableProperty] public partial DeckLinkDevice? InputDevice { get; set; }

    [ObservableProperty] public partial DeckLinkDevice? OutputDevice { get; set; }
}
