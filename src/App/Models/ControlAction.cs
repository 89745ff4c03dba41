namespace ProtonReplay.App.Models;

/// <summary>
/// Everything a key, a shuttle button or the remote can ask for. Settings store it by name, so
/// members may be added anywhere; None stays first, because a button with no saved action reads
/// the default, and SelectClip1..SelectClip9 stay consecutive, because Execute counts from
/// SelectClip1.
/// </summary>
public enum ControlAction
{
    None,
    PlayPause,
    MarkIn,
    MarkOut,
    MarkWhileHeld,
    MarkToggle,
    PlayClip,
    Live,
    Replay,
    ToggleOnAir,
    ToggleMarkTarget,
    ReplayBack,
    Loop,
    GoToStart,
    GoToEnd,
    StepBack,
    StepForward,
    StepBackSecond,
    StepForwardSecond,
    SpeedUp,
    SpeedDown,
    NextLivePhase,
    DeleteClip,
    PreviousClip,
    NextClip,
    SelectClip1,
    SelectClip2,
    SelectClip3,
    SelectClip4,
    SelectClip5,
    SelectClip6,
    SelectClip7,
    SelectClip8,
    SelectClip9,
    Export,
    ClipLast5,
    ClipLast10,
    ClipLast15,
    Speed25,
    Speed50,
    Speed75,
    Speed100,
}
