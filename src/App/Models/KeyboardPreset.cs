namespace ProtonReplay.App.Models;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>A named keyboard layout, chosen from the Options and saved as JSON in its own file.</summary>
public sealed class KeyboardPreset
{
    /// <summary>The presets that come with the program.</summary>
    public static IReadOnlyList<KeyboardPreset> Builtins { get; } =
    [
        new KeyboardPreset
        {
            Name = "Standard",
            Keys = KeyMap.ToSettings(KeyMap.Default()),
            Builtin = true,
        },
    ];

    /// <summary>True for the presets that come with the program.</summary>
    [JsonIgnore]
    public bool Builtin { get; init; }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Where presets of the user are saved; the folder is there once any is.</summary>
    public static string Folder => Path.Combine(Settings.Folder, "Keyboards");

    /// <summary>The built-ins, then the saved ones by file name; a file that does not
    /// deserialize is skipped.</summary>
    public static List<KeyboardPreset> All()
    {
        // A new list, so adding saved presets leaves Builtins unchanged. The built-in presets in
        // it are still the shared objects.
        var presets = new List<KeyboardPreset>(Builtins);
        try
        {
            if (!Directory.Exists(Folder)) return presets;
            // Ordinal sort keeps the order the same across cultures and file systems.
            foreach (var file in Directory.EnumerateFiles(Folder, "*.json").OrderBy(f => f, StringComparer.Ordinal))
            {
                // A malformed or unreadable file is skipped on its own, so the other files still load.
                try
                {
                    // Builtin is not serialized, so a loaded preset is never built-in. A file with
                    // no keys, or null ones, is skipped.
                    if (JsonSerializer.Deserialize<KeyboardPreset>(File.ReadAllText(file)) is { } p && p.Keys?.Count > 0)
                    {
                        if (string.IsNullOrEmpty(p.Name)) p.Name = Path.GetFileNameWithoutExtension(file);
                        presets.Add(p);
                    }
                }
                catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return presets;
    }

    /// <summary>Saves under its name, overwriting one of the same name; characters a file name
    /// cannot hold become '-'. Returns the message to show.</summary>
    public string Save()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // Names that clean to the same text share a file. "a/b" and "a-b" both write
            // "a-b.json", and the later save overwrites the earlier one.
            var path = Path.Combine(Folder, Clean(Name) + ".json");
            File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
            return "Saved as " + path;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return "Not saved: " + e.Message;
        }
    }

    /// <summary>A name with nothing a file name cannot keep.</summary>
    private static string Clean(string name)
    {
        var cleaned = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c).ToArray()).Trim();
        // A name that is empty, or only spaces and invalid characters, saves as "keyboard.json".
        return cleaned.Length > 0 ? cleaned : "keyboard";
    }

    /// <summary>The name as it is chosen and saved.</summary>
    public string Name { get; set; } = "";
    /// <summary>The assignment in action names (<see cref="KeyMap.ToSettings"/>).</summary>
    public Dictionary<string, string> Keys { get; set; } = [];
}
