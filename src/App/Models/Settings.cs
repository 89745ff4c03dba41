/*
 * Holds the user's settings as one JSON object in settings.json under local application data, and
 * checks folders before large writes. Load falls back to a default Settings when the file is
 * missing, is not valid JSON or holds null. Save writes only when the serialized text differs from
 * what this instance last wrote. Storage works out which mount a path is on, creates the folder
 * and compares free space with the bytes needed, returning a message or an empty string.
 * ShuttleSettings is saved inside Settings.Shuttle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ProtonReplay.Engine;

namespace ProtonReplay.App.Models;

public sealed class Settings
{
    public int InputDevice { get; set; }
    public int OutputDevice { get; set; }
    public double BufferSeconds { get; set; } = 15;
    public string RingFolder { get; set; } = "";
    public string RingFormat { get; set; } = "";
    public double BufferGiB { get; set; }
    public int Phases { get; set; } = 4;
    public int LivePhase { get; set; }
    public int[] QuadOrder { get; set; } = { 0, 1, 2, 3 };
    public double SpeedPercent { get; set; } = 25;
    public int SpeedPreset { get; set; } = 1;
    public double ClipSeconds { get; set; } = 4;
    public double MouseClipSeconds { get; set; } = 60;
    public double BackSeconds { get; set; } = 3;
    public ClipStorage Storage { get; set; } = ClipStorage.Disk;
    public string ClipsFolder { get; set; } = "";
    public string ClipFormat { get; set; } = "";
    public string ExportsFolder { get; set; } = "";
    public ShuttleSettings Shuttle { get; set; } = new();
    public MarkMode Marks { get; set; }
    public bool NewClipAtEnd { get; set; }
    public bool Loop { get; set; }
    public bool AutoExport { get; set; }
    public bool SelectNewClip { get; set; } = true;
    public bool NewClipPlays { get; set; } = true;
    /// <summary>
    /// Same shape as the output of KeyMap.ToSettings: action names mapped to gesture text.
    /// </summary>
    public Dictionary<string, string> Keyboard { get; set; } = new();
    public string OutputMode { get; set; } = "";
    public string ExportFormat { get; set; } = "apch";
    public string ExportRate { get; set; } = "";
    public PreviewColorMode SourceColor { get; set; }
    public bool HoldLastPicture { get; set; } = true;
    public DisplayColorSpace DisplayColor { get; set; } = DisplayColorSpace.Bt709;
    public bool ApiEnabled { get; set; }
    public int ApiPort { get; set; } = 7847;
    public string ApiToken { get; set; } = "";

    /// <summary>
    /// DoNotVerify returns the path without checking that the folder exists, and Save creates it
    /// before writing.
    /// </summary>
    [JsonIgnore]
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "PROTON Replay");

    [JsonIgnore]
    private static string FilePath => Path.Combine(Folder, "settings.json");

    public static Settings Load()
    {
        try
        {
            // Only a JsonException is caught here. A file that is not there gives the defaults
            // without any attempt to read.
            if (File.Exists(FilePath))
            {
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath), Json) ?? new();
            }
        }
        catch (JsonException)
        {
            // An unreadable file starts the run on defaults.
        }
        return new();
    }

    /// <summary>
    /// Enums are written and read as their names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    /// <summary>
    /// Starts empty and is set only by Save. The first Save of any instance, including one returned
    /// by Load, therefore always writes the file.
    /// </summary>
    private string _saved = "";

    public void Save()
    {
        var now = JsonSerializer.Serialize(this, Json);
        if (now == _saved)
        {
            return;
        }
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, now);
        _saved = now;
    }
}

/// <summary>Disk and volume checks of one folder, before it is written to.</summary>
public static class Storage
{
    public const string VolumesRoot = "/Volumes/";

    /// <summary>The mount this path lives on, empty if it does not live on one.</summary>
    public static string VolumeOf(string folder)
    {
        if (!folder.StartsWith(VolumesRoot, StringComparison.Ordinal))
        {
            return "";
        }
        // For example /Volumes/Media/clips gives Media and so /Volumes/Media. /Volumes/ alone
        // gives an empty name and returns empty.
        var name = folder[VolumesRoot.Length..].Split('/')[0];
        return name.Length == 0 ? "" : VolumesRoot + name;
    }

    /// <summary>The folder's own volume, the startup disk at worst.</summary>
    public static string MountPointOf(string folder)
    {
        // The deepest drive root that equals the path or lies above it at a slash wins. With
        // drives / and /Volumes/Media, the path /Volumes/Media/clips maps to /Volumes/Media, but
        // /Volumes/MediaX does not. The root / trims to empty and is skipped, which is why / is
        // the starting value.
        var path = folder.TrimEnd('/');
        var mounted = "/";
        foreach (var drive in DriveInfo.GetDrives())
        {
            var root = drive.Name.TrimEnd('/');
            if (root.Length > 0 && (path == root || path.StartsWith(root + "/", StringComparison.Ordinal)) && root.Length > mounted.Length)
            {
                mounted = root;
            }
        }
        return mounted;
    }

    /// <summary>Whether a folder can take <paramref name="needBytes"/> written to it: empty is all right, what to wait
    /// for otherwise. What is already in <paramref name="alreadyThere"/> is counted back; it is overwritten.</summary>
    public static string Prepare(string folder, long needBytes, string alreadyThere = "")
    {
        var mount = MountPointOf(folder);
        var volume = VolumeOf(folder);
        // A folder under /Volumes/ whose volume is not its mount point means that disk is absent.
        // Returning here, before CreateDirectory, keeps the folder from being made on the startup
        // disk.
        if (volume.Length > 0 && !string.Equals(mount, volume, StringComparison.Ordinal))
        {
            return Problem(folder, false, mount, 0, needBytes);
        }
        try
        {
            Directory.CreateDirectory(folder);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return $"{folder} cannot be created: {e.Message}";
        }
        // For example, with 7 GB free, a 4 GB file at alreadyThere and 10 GB needed, the total is
        // 11 GB, which passes because that file is overwritten.
        var own = alreadyThere.Length > 0 && File.Exists(alreadyThere) ? new FileInfo(alreadyThere).Length : 0;
        return Problem(folder, true, mount, new DriveInfo(folder).AvailableFreeSpace + own, needBytes);
    }

    /// <summary>What stands in the way of writing to a folder, empty if nothing does.</summary>
    public static string Problem(string folder, bool exists, string mountPoint, long freeBytes, long needBytes)
    {
        var volume = VolumeOf(folder);
        // This check comes first, so an unmounted disk is reported even when exists is false and
        // free space is zero.
        if (volume.Length > 0 && !string.Equals(mountPoint.TrimEnd('/'), volume, StringComparison.Ordinal))
        {
            return $"{volume} is not mounted: that folder would be written to the startup disk. Is the disk plugged in?";
        }
        if (!exists)
        {
            return $"{folder} is not there.";
        }
        // A needBytes of zero or less skips this check. Sizes print in decimal gigabytes rounded
        // to whole numbers, so 7.4e9 bytes shows as 7 GB.
        if (needBytes > 0 && freeBytes < needBytes)
        {
            return string.Create(CultureInfo.InvariantCulture,
                $"{folder} has {freeBytes / 1e9:0} GB free, less than the {needBytes / 1e9:0} GB asked for.");
        }
        return "";
    }
}

/// <summary>The shuttle's button assignments, its jog step, its ring speeds and whether a ring speed is held.</summary>
public sealed class ShuttleSettings
{
    public ControlAction[] Buttons { get; set; }
        = { ControlAction.MarkToggle, ControlAction.ToggleMarkTarget, ControlAction.PlayPause,
            ControlAction.ToggleOnAir, ControlAction.ClipLast5 };
    public int JogPhases { get; set; } = 1;
    /// <summary>
    /// Seven values rising from 5 to 100 by default, saved as a plain JSON array.
    /// </summary>
    public double[] RingSpeeds { get; set; } = { 5, 10, 20, 25, 50, 75, 100 };
    public bool RingHold { get; set; } = true;
}
