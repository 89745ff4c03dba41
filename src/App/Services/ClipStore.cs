using System.Globalization;
using System.Text.Json;

using ProtonReplay.App.Models;


namespace ProtonReplay.App.Services;

// Clips live as a pair of files: the frames and a metadata file kept beside them.
// The metadata is what makes a clip a named, annotated thing and not just that
// disembodied block of frames. A frames file with no metadata is put in the
// trash rather than shown as a clip.
//
//   clip-0001.v210                frames
//   clip-0001.v210.tc             timecode for each frame
//   clip-0001.json                this program's metadata, for its own browser


/// <summary>
/// Where clips live on disk and what they cost to keep.
/// </summary>
public sealed class ClipStore
{
    public const string TrashName = "Trash";

    public ClipStore(string folder) => Folder = folder;

    public string Folder { get; }

    public static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos, Environment.SpecialFolderOption.DoNotVerify), "PROTON Replay");

    public long FreeBytes
    {
        get
        {
            // A missing folder or a drive read error reports 0 free bytes.
            try { return Directory.Exists(Folder) ? new DriveInfo(Folder).AvailableFreeSpace : 0; }
            catch (IOException) { return 0; }
        }
    }

    /// <summary>
    /// Padded to four digits; numbers above 9999 just grow longer.
    /// </summary>
    public string FramesPath(int number) =>
        Path.Combine(Folder, $"clip-{number.ToString("0000", CultureInfo.InvariantCulture)}.v210");


    static string MetadataPath(string framesPath) => Path.ChangeExtension(framesPath, ".json");


    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string Problem() => Storage.Prepare(Folder, 0, "");

    public int NextNumber()
    {
        Directory.CreateDirectory(Folder);
        // Counts every file named clip-*, so frames, timecode and metadata all hold a number.
        // Timecode names still end in ".v210" after one extension is stripped, so they fail to
        // parse and count as 0, as do non-numeric names. For example, a highest clip-0007 gives 8,
        // and an empty folder gives 1.
        return Directory.EnumerateFiles(Folder, "clip-*.*")
            .Select(f => Path.GetFileNameWithoutExtension(f)[5..])
            .Select(n => int.TryParse(n, NumberStyles.None, CultureInfo.InvariantCulture, out var v) ? v : 0)
            .DefaultIfEmpty(0).Max() + 1;
    }

    public static void WriteMetadata(Clip clip) =>
        File.WriteAllText(MetadataPath(clip.FramesPath), JsonSerializer.Serialize(clip.Meta, Json));

    /// <summary>
    /// All saved clips, oldest first. A frames file whose metadata is missing is
    /// moved to the trash rather than left to be half-loaded; one whose metadata
    /// cannot be read is skipped, since the file itself may still be intact.
    /// </summary>
    public List<(ClipMetadata Meta, string FramesPath)> Load()
    {
        var clips = new List<(ClipMetadata Meta, string FramesPath)>();
        if (!Directory.Exists(Folder)) return clips;

        foreach (var frames in Directory.EnumerateFiles(Folder, "clip-*.v210"))
        {
            var metaPath = MetadataPath(frames);
            if (!File.Exists(metaPath)) { MoveToTrash(frames); continue; }

            try
            {
                if (JsonSerializer.Deserialize<ClipMetadata>(File.ReadAllText(metaPath), Json) is { } meta)
                    clips.Add((meta, frames));
            }
            catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { /* leave it where someone can see it */ }
        }
        // Ordered by the number stored in the metadata, because file enumeration order is not
        // fixed.
        return clips.OrderBy(c => c.Meta.Number).ToList();
    }

    // Trash rather than delete: a stray drag, and the library is the only copy of
    // anything worth keeping. Emptying the trash is the deliberate step.
    public void Trash(Clip clip)
    {
        MoveToTrash(clip.FramesPath);
        // The timecode name appends to the full frames name rather than replacing its extension.
        MoveToTrash(clip.FramesPath + ".tc");
        MoveToTrash(MetadataPath(clip.FramesPath));
    }

    private void MoveToTrash(string path)
    {
        if (!File.Exists(path)) return;

        var dir = Path.Combine(Folder, TrashName);
        Directory.CreateDirectory(dir);
        var dest = Path.Combine(dir, Path.GetFileName(path));
        // A name already in the trash gets a local timestamp suffix, so both copies are kept.
        if (File.Exists(dest))
            dest = Path.Combine(dir, string.Create(CultureInfo.InvariantCulture,
                $"{Path.GetFileNameWithoutExtension(path)}-{DateTime.Now:yyyyMMdd-HHmmss}{Path.GetExtension(path)}"));
        File.Move(path, dest);
    }
}
