/*
 * Holds one action's key-binding row: the chosen action, the assigned key text and listening/hit
 * flags, with Shown merging them into display text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ProtonReplay.App.Models;

namespace ProtonReplay.App.ViewModels;

public sealed partial class KeyRow : ObservableObject
{
    public KeyRow(ActionChoice choice)
    {
        Choice = choice;
        key = "";
    }

    public ActionChoice Choice { get; }
    public string Name => Choice.Label;

    [ObservableProperty] private string key;
    [ObservableProperty] private bool listening;
    [ObservableProperty] private bool hit;

    public string Shown => Listening ? "press a key…" : (Key.Length > 0 ? Key : "—");

    /// <summary>
    /// Shown has no backing field, so each change to Key or Listening must raise its notification
    /// here or the view keeps stale text.
    /// </summary>
    partial void OnKeyChanged(string value) => OnPropertyChanged(nameof(Shown));
    partial void OnListeningChanged(bool value) => OnPropertyChanged(nameof(Shown));
}
