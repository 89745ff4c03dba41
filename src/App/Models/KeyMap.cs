/*
 * Maps each ControlAction to an Avalonia KeyGesture and converts that map to and from text pairs
 * for saving. Default builds the full table, and FromSettings lays saved text over a fresh copy of
 * it. ToSettings turns a map back into text, and Match finds which action a key event triggers.
 * Nothing is kept between calls; every map is passed in or returned.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Input;

namespace ProtonReplay.App.Models;

/// <summary>The default key of every control. Settings store the gesture as text and load this first, so a
/// setting with no key of its own still has its default.</summary>
public static class KeyMap
{
    /// <summary>
    /// Builds a new dictionary on every call, so a caller may change or remove entries without
    /// touching the table that FromSettings starts from.
    /// </summary>
    public static Dictionary<ControlAction, KeyGesture> Default() => new()
    {
        [ControlAction.PlayPause] = new KeyGesture(Key.Space),
        [ControlAction.StepBack] = new KeyGesture(Key.Left),
        [ControlAction.StepForward] = new KeyGesture(Key.Right),
        [ControlAction.StepBackSecond] = new KeyGesture(Key.Left, KeyModifiers.Shift),
        [ControlAction.StepForwardSecond] = new KeyGesture(Key.Right, KeyModifiers.Shift),
        [ControlAction.SpeedUp] = new KeyGesture(Key.Up),
        [ControlAction.SpeedDown] = new KeyGesture(Key.Down),
        [ControlAction.SelectClip1] = new KeyGesture(Key.D1),
        [ControlAction.SelectClip2] = new KeyGesture(Key.D2),
        [ControlAction.SelectClip3] = new KeyGesture(Key.D3),
        [ControlAction.SelectClip4] = new KeyGesture(Key.D4),
        [ControlAction.SelectClip5] = new KeyGesture(Key.D5),
        [ControlAction.SelectClip6] = new KeyGesture(Key.D6),
        [ControlAction.SelectClip7] = new KeyGesture(Key.D7),
        [ControlAction.SelectClip8] = new KeyGesture(Key.D8),
        [ControlAction.SelectClip9] = new KeyGesture(Key.D9),
        [ControlAction.Speed25] = new KeyGesture(Key.NumPad1),
        [ControlAction.Speed50] = new KeyGesture(Key.NumPad2),
        [ControlAction.Speed75] = new KeyGesture(Key.NumPad3),
        [ControlAction.Speed100] = new KeyGesture(Key.NumPad4),
        [ControlAction.MarkIn] = new KeyGesture(Key.I),
        [ControlAction.MarkOut] = new KeyGesture(Key.O),
        [ControlAction.MarkToggle] = new KeyGesture(Key.M),
        [ControlAction.PlayClip] = new KeyGesture(Key.Enter),
        [ControlAction.ReplayBack] = new KeyGesture(Key.B),
        [ControlAction.Live] = new KeyGesture(Key.L),
        [ControlAction.Replay] = new KeyGesture(Key.R),
        [ControlAction.ToggleOnAir] = new KeyGesture(Key.A),
        [ControlAction.NextLivePhase] = new KeyGesture(Key.P),
        [ControlAction.Loop] = new KeyGesture(Key.K),
        [ControlAction.ToggleMarkTarget] = new KeyGesture(Key.Tab),
        [ControlAction.Export] = new KeyGesture(Key.E),
        [ControlAction.GoToStart] = new KeyGesture(Key.Home),
        [ControlAction.GoToEnd] = new KeyGesture(Key.End),
        [ControlAction.DeleteClip] = new KeyGesture(Key.Delete),
        [ControlAction.PreviousClip] = new KeyGesture(Key.Oem4),
        [ControlAction.NextClip] = new KeyGesture(Key.Oem6),
        [ControlAction.ClipLast5] = new KeyGesture(Key.F5),
        [ControlAction.ClipLast10] = new KeyGesture(Key.F6),
        [ControlAction.ClipLast15] = new KeyGesture(Key.F7)
    };

    /// <summary>
    /// Keys are the enum names and values the gesture text, the form that FromSettings reads back.
    /// Only actions present in the map are written. An action absent here gets its default key back
    /// on the next FromSettings, because only an empty string removes one.
    /// </summary>
    public static Dictionary<string, string> ToSettings(IDictionary<ControlAction, KeyGesture> map)
        => map.ToDictionary(pair => pair.Key.ToString(), pair => pair.Value.ToString());

    /// <summary>The map with what was saved added over it. A setting left empty takes that control's
    /// key away.</summary>
    public static Dictionary<ControlAction, KeyGesture> FromSettings(IDictionary<string, string>? saved)
    {
        var keys = Default();
        if (saved is null)
        {
            return keys;
        }
        foreach (var (name, gesture) in saved)
        {
            // Names that are not a ControlAction member are skipped and change nothing.
            if (!System.Enum.TryParse(name, out ControlAction action))
            {
                continue;
            }
            if (gesture.Length == 0)
            {
                keys.Remove(action);
                continue;
            }
            try
            {
                // For example a saved "Shift+Left" for PlayPause replaces Space, so Space is no
                // longer tied to PlayPause.
                keys[action] = KeyGesture.Parse(gesture);
            }
            catch (System.ArgumentException)
            {
                // An unreadable gesture leaves that control on its key.
            }
        }
        return keys;
    }

    /// <summary>Which control a keystroke is for, <see cref="ControlAction.None"/> if none.</summary>
    public static ControlAction Match(IReadOnlyDictionary<ControlAction, KeyGesture> map, KeyEventArgs key)
    {
        // The first action in the dictionary's enumeration order whose gesture matches wins, so if
        // two actions share a gesture only one of them is ever returned.
        foreach (var (action, gesture) in map)
        {
            if (gesture.Matches(key))
            {
                return action;
            }
        }
        return ControlAction.None;
    }
}
