/*
 * Checks the rules under the jobs directly on the program's classes, with no card running. It
 * covers key maps and presets, the settings file, storage messages, clip numbering and trash,
 * timecode and FourCC text, output modes, clip start arithmetic and renaming. Each test builds its
 * inputs, calls one static helper or small object, and compares the text or numbers it returns.
 */
using System.Text.Json;
using Avalonia.Input;
using ProtonReplay.App.Models;
using ProtonReplay.App.Services;
using ProtonReplay.App.ViewModels;
using ProtonReplay.Engine;

namespace ProtonReplay.Tests;

/// <summary>The rules the jobs rest on, through the program's own classes.</summary>
public class RuleTests
{
    /// <summary>
    /// Builds a key-down event as the window raises it, for KeyMap.Match.
    /// </summary>
    static KeyEventArgs Press(Key key, KeyModifiers modifiers = KeyModifiers.None) =>
        new() { RoutedEvent = InputElement.KeyDownEvent, Key = key, KeyModifiers = modifiers };

    [Fact]
    public void KeyMapPutsSavedKeysOverTheDefaults()
    {
        var keys = KeyMap.FromSettings(new Dictionary<string, string>
        {
            ["MarkIn"] = "F2",            // a saved key wins
            ["MarkOut"] = "",             // an empty one takes the key away
            ["Live"] = "Ctrl+Nonsense",   // an unreadable one leaves the default
            ["NoSuchAction"] = "F3",      // an unknown name is skipped
        });
        Assert.Equal(new KeyGesture(Key.F2), keys[ControlAction.MarkIn]);
        Assert.False(keys.ContainsKey(ControlAction.MarkOut));
        Assert.Equal(new KeyGesture(Key.L), keys[ControlAction.Live]);
        // Actions missing from the saved map keep their defaults, such as Space for PlayPause.
        Assert.Equal(new KeyGesture(Key.Space), keys[ControlAction.PlayPause]);
        // Match checks key and modifiers together: Shift+Left gives StepBackSecond, and O, bound
        // to nothing, gives None.
        Assert.Equal(ControlAction.MarkIn, KeyMap.Match(keys, Press(Key.F2)));
        Assert.Equal(ControlAction.StepBackSecond, KeyMap.Match(keys, Press(Key.Left, KeyModifiers.Shift)));
        Assert.Equal(ControlAction.None, KeyMap.Match(keys, Press(Key.O)));
    }

    [Fact]
    public void KeyboardPresetsSaveListAndSkipABadFile()
    {
        // A slash in the name becomes a hyphen in the file name, while the Name read back keeps
        // the slash.
        var said = new KeyboardPreset { Name = "night/shift", Keys = new() { ["MarkIn"] = "F2" } }.Save();
        Assert.StartsWith("Saved as", said);
        Assert.True(File.Exists(Path.Combine(KeyboardPreset.Folder, "night-shift.json")));
        // An unreadable preset file is left out of All instead of failing the list; the built-in
        // Standard comes first.
        File.WriteAllText(Path.Combine(KeyboardPreset.Folder, "broken.json"), "{ not json");
        var all = KeyboardPreset.All();
        Assert.Equal("Standard", all[0].Name);
        Assert.Contains(all, p => p.Name == "night/shift" && p.Keys["MarkIn"] == "F2" && !p.Builtin);
        Assert.DoesNotContain(all, p => p.Name == "broken");
    }

    [Fact]
    public void SettingsComeBackAndABrokenFileFallsBackToDefaults()
    {
        // Enum values survive the save and load; a truncated file makes Load return defaults,
        // where BufferSeconds is 15.
        new Settings { BufferSeconds = 42, Marks = MarkMode.Live, Storage = ClipStorage.Ram }.Save();
        var loaded = Settings.Load();
        Assert.Equal(42, loaded.BufferSeconds);
        Assert.Equal(MarkMode.Live, loaded.Marks);
        Assert.Equal(ClipStorage.Ram, loaded.Storage);
        File.WriteAllText(Rig.SettingsFile, "{ \"BufferSeconds\": ");
        Assert.Equal(15, Settings.Load().BufferSeconds);
    }

    [Fact]
    public void StorageSaysWhatStandsInTheWay()
    {
        // For /Volumes/Media/ring the volume is /Volumes/Media; a home path gives an empty string.
        Assert.Equal("/Volumes/Media", Storage.VolumeOf("/Volumes/Media/ring"));
        Assert.Equal("", Storage.VolumeOf("/home/me/ring"));
        // Problem is given a path, whether it is there, a further path, free bytes and bytes asked
        // for, and returns an empty string when nothing is in the way. Sizes read in decimal GB:
        // 1,000,000,000 bytes is 1 GB.
        Assert.Contains("is not mounted", Storage.Problem("/Volumes/Media/ring", true, "/", 1L << 40, 1));
        Assert.Equal("/data/x is not there.", Storage.Problem("/data/x", false, "/", 0, 0));
        Assert.Equal("/data/x has 1 GB free, less than the 2 GB asked for.",
            Storage.Problem("/data/x", true, "/", 1_000_000_000, 2_000_000_000));
        Assert.Equal("", Storage.Problem("/data/x", true, "/", 3_000_000_000, 2_000_000_000));
    }

    /// <summary>
    /// Each store test gets a fresh folder under Rig.Home, so numbering starts from an empty
    /// directory.
    /// </summary>
    static string NewFolder()
    {
        var folder = Path.Combine(Rig.Home, "store-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Clip metadata with fixed picture values; only the number changes between calls.
    /// </summary>
    static ClipMetadata Meta(int number) =>
        new(number, DateTime.Now, 10, 1920, 1080, 5120, "v210", 100, 4);

    [Fact]
    public void ClipStoreNumbersLoadsAndTrashes()
    {
        var store = new ClipStore(NewFolder());
        // Only frames files count: the lone .tc file for clip 7 is ignored, and clip 3's frames
        // make the next number 4.
        Assert.Equal(1, store.NextNumber());
        File.WriteAllText(store.FramesPath(7) + ".tc", "");
        File.WriteAllText(store.FramesPath(3), "");
        Assert.Equal(4, store.NextNumber());

        // clip 3 has no metadata: it goes to the trash, clip 5 loads
        var five = new Clip(Meta(5), store.FramesPath(5));
        File.WriteAllText(five.FramesPath, "");
        ClipStore.WriteMetadata(five);
        // Load returns the clips with both frames and metadata, and moves clip 3's frames, which
        // have no metadata, into the trash.
        var loaded = store.Load();
        Assert.Equal([5], loaded.Select(c => c.Meta.Number));
        Assert.True(File.Exists(Path.Combine(store.Folder, ClipStore.TrashName, "clip-0003.v210")));

        // a second clip of the same name in the trash keeps both
        File.WriteAllText(store.FramesPath(3), "again");
        store.Trash(new Clip(Meta(3), store.FramesPath(3)));
        // Trashing clip 3 again keeps the earlier file, so two files match clip-0003*.v210.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(store.Folder, ClipStore.TrashName), "clip-0003*.v210").Length);
    }

    [Fact]
    public void TimecodeAndFourCCReadAsText()
    {
        // Each byte of the packed value shows as one two-digit field; all bits set reads as
        // dashes.
        Assert.Equal("01:02:03:24", new Timecode(0x01020324, 0, 0).ToString());
        Assert.Equal("--:--:--:--", new Timecode(0xFFFFFFFF, 0, 0).ToString());
        // FourCC turns text into a value and back, shows a dash for zero, and Parse refuses a code
        // that is not four characters.
        Assert.Equal("v210", FourCC.Parse("v210").ToString());
        Assert.Equal(0x76323130u, FourCC.V210.Value);
        Assert.Equal("-", new FourCC(0).ToString());
        Assert.Throws<ArgumentException>(() => FourCC.Parse("v21"));
    }

    [Fact]
    public void DisplayModesFindWholeOutputs()
    {
        var hp25 = DisplayModes.HdOutputs.Single(m => m.Name == "1080p25");
        var hp50 = DisplayModes.HdOutputs.Single(m => m.Name == "1080p50");
        // Gives the source phases per output frame when that is whole, else 0. 50 fps in one phase
        // on 25p gives 2; 25 fps in one phase on 50p is half, so 0; in two phases it is 1. A zero
        // duration gives 0.
        Assert.Equal(2, DisplayModes.PhasesPerFrame(1000, 50000, 1, hp25));
        Assert.Equal(0, DisplayModes.PhasesPerFrame(1000, 25000, 1, hp50));
        Assert.Equal(1, DisplayModes.PhasesPerFrame(1000, 25000, 2, hp50));
        Assert.Equal(0, DisplayModes.PhasesPerFrame(0, 25000, 2, hp50));
        // 25 fps in four phases: 50p, then 25p before 25i at the same rate
        Assert.Equal(["1080p50", "1080p25", "1080i50"],
            DisplayModes.WholeOutputs(1000, 25000, 4).Select(o => o.Mode.Name));
        // 120000 / 2002 is about 59.94 and maps to Hp59; a zero duration or a rate with no mode
        // gives null.
        Assert.Equal(FourCC.Parse("Hp59"), DisplayModes.HdProgressiveFor(2002, 120000));
        Assert.Equal(FourCC.Parse("Hp25"), DisplayModes.HdProgressiveFor(1000, 25000));
        Assert.Null(DisplayModes.HdProgressiveFor(0, 25000));
        Assert.Null(DisplayModes.HdProgressiveFor(1000, 12345));
    }

    /// <summary>
    /// ClipStart counts seconds × rate frames back from the OUT, inclusive: 855 − 5 × 50 + 1 = 606.
    /// An IN before the OUT wins, and first is the floor: 855 − 3000 + 1 rises to 700.
    /// </summary>
    [Theory]
    [InlineData(855, 600L, 4, 50, 0, 600)]    // an IN before the OUT is kept
    [InlineData(855, null, 5, 50, 0, 606)]    // no IN: the length in seconds
    [InlineData(855, 900L, 5, 50, 0, 606)]    // an IN after the OUT is ignored
    [InlineData(855, null, 60, 50, 700, 700)] // never before the first frame
    public void ClipStartTakesTheInOrTheLength(long outIndex, long? pendingIn, double seconds, double rate, long first, long start)
        => Assert.Equal(start, MainViewModel.ClipStart(outIndex, pendingIn, seconds, rate, first));

    [Fact]
    public void RenamingKeepsANameAndAnEmptiedOneFallsBack()
    {
        // Renaming trims spaces and raises Renamed with the clip. NewName starts empty with no
        // label and shows the label on the next rename. A blank name clears the label, so Name
        // falls back to Clip and its number.
        var clip = new Clip(Meta(3), "");
        Clip? renamed = null;
        clip.Renamed += c => renamed = c;
        clip.BeginRenameCommand.Execute(null);
        Assert.True(clip.Renaming);
        Assert.Equal("", clip.NewName);
        clip.NewName = "  goal  ";
        clip.KeepNameCommand.Execute(null);
        Assert.Equal("goal", clip.Name);
        Assert.Same(clip, renamed);
        Assert.False(clip.Renaming);

        clip.BeginRenameCommand.Execute(null);
        Assert.Equal("goal", clip.NewName);
        clip.NewName = " ";
        clip.KeepNameCommand.Execute(null);
        Assert.Equal("Clip 3", clip.Name);
        Assert.Null(clip.Meta.Label);
    }
}
