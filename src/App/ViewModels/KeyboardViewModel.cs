namespace ProtonReplay.App.ViewModels;

using System.Collections.ObjectModel;
using System.IO;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Models;
using Services;

/// <summary>The keys the run hotkeys answer to, as the screen edits them.</summary>
public sealed partial class KeyboardViewModel : ObservableObject
{
    private readonly Settings _settings;
    private Dictionary<ControlAction, KeyGesture> _map;
    private bool _quiet;                 // set while the list is refilled, so the pick is not applied again
    [ObservableProperty] private KeyboardPreset? preset;
    public ObservableCollection<KeyboardPreset> Presets { get; } = [];
    [ObservableProperty] private string presetName = "";

    public KeyboardViewModel(Settings settings)
    {
        _settings = settings;
        _map = KeyMap.FromSettings(settings.Keyboard);
        // None gets no row, so lighting None clears every row.
        Rows = new(ActionChoice.All.Where(c => c.Action != ControlAction.None).Select(c => new KeyRow(c)));
        LoadPresets();
        Show();
    }

    /// <summary>Every action, with the key each one is on.</summary>
    public ObservableCollection<KeyRow> Rows { get; }

    [RelayCommand]
    private void SavePreset()
    {
        // A name of only spaces counts as empty.
        string name = PresetName.Trim();

        if (name.Length == 0) { Notice = "Give the preset a name first."; return; }

        Notice = new KeyboardPreset { Name = name, Keys = KeyMap.ToSettings(_map) }.Save();
        // Refilled so the new preset is listed; the current pick stays by name.
        LoadPresets();
    }

    [RelayCommand]
    private void OpenPresetFolder()
    {
        try
        {
            // Created first, so the folder opens even before any preset was saved.
            Directory.CreateDirectory(KeyboardPreset.Folder);
            Engine.ReplayEngine.OpenFolder(KeyboardPreset.Folder);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                   or Engine.EngineException)
        {
            Notice = "The folder could not be opened: " + e.Message;
        }
    }

    /// <summary>The line the screen shows about what just happened.</summary>
    [ObservableProperty] private string notice = "";

    /// <summary>The keys as the run will see them.</summary>
    public IReadOnlyDictionary<ControlAction, KeyGesture> Map => _map;

    /// <summary>Whether one of the rows is waiting for its key.</summary>
    public bool Listening => Rows.Any(r => r.Listening);

    /// <summary>A key came in while the run was going; the matching row lights.</summary>
    public void Lit(ControlAction action, KeyGesture pressed)
    {
        foreach (KeyRow row in Rows) row.Hit = row.Choice.Action == action;

        Notice = action == ControlAction.None
                     ? $"{pressed}: no action on this key."
                     : $"{pressed}: {ActionChoice.For(action).Label}.";
    }

    /// <summary>The run is over; nothing is lit any more.</summary>
    public void Dark()
    {
        foreach (KeyRow row in Rows) row.Hit = false;
    }

    [RelayCommand]
    private void Listen(KeyRow row)
    {
        // Only one row listens at a time; Took serves the first listening row.
        foreach (KeyRow other in Rows) other.Listening = false;
        row.Listening = true;
        Notice = "Press the key for “" + row.Name + "”, or Escape to leave it.";
    }

    [RelayCommand]
    private void Clear(KeyRow row)
    {
        row.Listening = false;
        _map.Remove(row.Choice.Action);
        Save();
        Notice = row.Name + " has no key now.";
    }

    [RelayCommand]
    private void Reset()
    {
        _map = KeyMap.Default();
        Save();
        Notice = "Back to the keys it came with.";
    }

    // Listening for a key.

    /// <summary>Takes a key the screen holds the keyboard for.</summary>
    /// <returns>True when a row was waiting, so the window stops there.</returns>
    public bool Took(KeyEventArgs key)
    {
        KeyRow? row = Rows.FirstOrDefault(r => r.Listening);
        if (row == null) return false;

        // Escape is never bound; it always ends listening without a change.
        if (key.Key == Key.Escape)                           // the key this screen answers to, left alone
        {
            row.Listening = false;
            Notice = "Left as it was.";
            return true;
        }
        // The press is swallowed and the row keeps listening, so a combination such as Ctrl plus a
        // letter arrives as one gesture.
        if (key.Key is >= Key.LeftShift and <= Key.RightAlt // modifiers on their own are not bound
                    or >= Key.LWin and <= Key.RWin

        ) return true;

        var gesture = new KeyGesture(key.Key, key.KeyModifiers);
        // Compared by text form, so the same key with the same modifiers matches. The row's own
        // action is left out, so binding a row to the key it already has takes it from no one.
        var taken = _map.FirstOrDefault(pair => pair.Value.ToString() == gesture.ToString()
                                                && pair.Key != row.Choice.Action);

        // A key sits on one action only. A miss gives a default pair whose Value is null; the Key
        // is not checked because its default may be a real action.
        if (taken.Value != null) _map.Remove(taken.Key);
        _map[row.Choice.Action] = gesture;
        row.Listening = false;
        Save();

        Notice = taken.Value == null
                     ? $"{row.Name}: {gesture}"
                     : $"{row.Name}: {gesture}, taken from “{ActionChoice.For(taken.Key).Label}”.";

        Log.Write($"keyboard: {row.Choice.Action} on {gesture}");
        return true;
    }

    // The keys on disk.

    private void Save()
    {
        // Every change to the map goes through here, so settings and the shown keys stay in step.
        _settings.Keyboard = KeyMap.ToSettings(_map);
        Show();
    }

    private void Show()
    {
        foreach (KeyRow row in Rows)
        {
            row.Key = _map.TryGetValue(row.Choice.Action, out KeyGesture? gesture)
                          ? gesture.ToString()!
                          : "";
        }
    }

    partial void OnPresetChanged(KeyboardPreset? value)
    {
        if (value == null || _quiet) return;
        _map = KeyMap.FromSettings(value.Keys);
        PresetName = value.Builtin ? "" : value.Name;
        Save();
        Notice = "Keys from “" + value.Name + "”.";
        Log.Write("keyboard preset: " + value.Name);
    }

    private void LoadPresets()
    {
        // Read before the refill, because the new preset objects are matched by name, not by
        // reference.
        string? chosen = Preset?.Name;
        Presets.Clear(); foreach (KeyboardPreset pr in KeyboardPreset.All()) Presets.Add(pr);

        _quiet = true;                                         // picked again by name, without loading its keys
        Preset = Presets.FirstOrDefault(p => p.Name == chosen);
        _quiet = false;
    }
}
