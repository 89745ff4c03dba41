/*
 * Pairs each control action with the label it is shown with, so the Options screen can list the
 * choices and a button's assigned action can be named. `All` is a fixed list, and `For` looks an
 * action up in it, taking its first match.
 */
using System.Collections.Generic;
using System.Linq;

namespace ProtonReplay.App.Models;

/// <summary>An action as the Options screen shows it and a button assigns it.</summary>
public sealed record ActionChoice(ControlAction Action, string Label)
{
    /// <summary>
    /// The entries appear in this order wherever the list is shown. The first entry must stay the
    /// `None` one, because `For` falls back to `All[0]` for any action not listed here. If an
    /// action were listed twice, `For` would only ever return its earlier label.
    /// </summary>
    public static IReadOnlyList<ActionChoice> All { get; } =
    [
        new(ControlAction.None, "—"),
        new(ControlAction.PlayPause, "Play / pause"),
        new(ControlAction.MarkIn, "IN"),
        new(ControlAction.MarkOut, "OUT (creates the clip)"),
        new(ControlAction.MarkWhileHeld, "IN held, OUT on release (one button)"),
        new(ControlAction.MarkToggle, "IN, then OUT on the next press (one button)"),
        new(ControlAction.PlayClip, "Play the clip"),
        new(ControlAction.Live, "Live on air"),
        new(ControlAction.Replay, "Replay on air"),
        new(ControlAction.ToggleOnAir, "Toggle live / replay"),
        new(ControlAction.ToggleMarkTarget, "Toggle jog: clip / buffer-ring"),
        new(ControlAction.ReplayBack, "Replay the last seconds"),
        new(ControlAction.Loop, "Loop"),
        new(ControlAction.GoToStart, "Go to start"),
        new(ControlAction.GoToEnd, "Go to end"),
        new(ControlAction.StepBack, "Previous phase"),
        new(ControlAction.StepForward, "Next phase"),
        new(ControlAction.StepBackSecond, "A second back"),
        new(ControlAction.StepForwardSecond, "A second forward"),
        new(ControlAction.SpeedUp, "Speed + 5 %"),
        new(ControlAction.SpeedDown, "Speed − 5 %"),
        new(ControlAction.NextLivePhase, "Next live phase"),
        new(ControlAction.DeleteClip, "Remove the clip"),
        new(ControlAction.PreviousClip, "Previous clip"),
        new(ControlAction.NextClip, "Next clip"),
        new(ControlAction.SelectClip1, "Select clip 1"),
        new(ControlAction.SelectClip2, "Select clip 2"),
        new(ControlAction.SelectClip3, "Select clip 3"),
        new(ControlAction.SelectClip4, "Select clip 4"),
        new(ControlAction.SelectClip5, "Select clip 5"),
        new(ControlAction.SelectClip6, "Select clip 6"),
        new(ControlAction.SelectClip7, "Select clip 7"),
        new(ControlAction.SelectClip8, "Select clip 8"),
        new(ControlAction.SelectClip9, "Select clip 9"),
        new(ControlAction.Export, "Export the clip"),
        new(ControlAction.ClipLast5, "Clip the last 5 s"),
        new(ControlAction.ClipLast10, "Clip the last 10 s"),
        new(ControlAction.ClipLast15, "Clip the last 15 s"),
        new(ControlAction.Speed25, "Speed preset 1 (native slow motion)"),
        new(ControlAction.Speed50, "Speed preset 2 (twice native)"),
        new(ControlAction.Speed75, "Speed preset 3 (three times native)"),
        new(ControlAction.Speed100, "Speed preset 4 (real time)"),
    ];

    /// <summary>The label an action is shown with.</summary>
    public static ActionChoice For(ControlAction action) =>
        All.FirstOrDefault(c => c.Action == action) ?? All[0];
}
