/*
 * Gathers what this machine has, for a diagnostics list. It reads installed tools' output through
 * Spawn.Ask and the card library through DeckLink, and turns each finding into a Check with a
 * state, a message and sometimes a remedy. Environment runs the machine-level checks in a fixed
 * order, and Card reads the Desktop Video result by its position. A tool that fails or times out
 * comes back as empty output, which each check reports as Warn or Bad. Buffer, Clips and Shuttle
 * are public so callers holding runtime status can build those rows themselves.
 */
using System.Globalization;
using ProtonReplay.Engine;

namespace ProtonReplay.App.Services;

/// <summary>
/// What it takes for this to work, and whether this machine has it.
/// Never throws: a check that cannot be made is reported, not raised, because the thing
/// being diagnosed is usually why it cannot be made.
/// </summary>
public static class Diagnostics
{
    // Only because these were the systems it was run on. Nothing is refused outside the list.
    private static readonly string[] TestedMacOs = ["15.5", "27.0.1"];
    /// <summary>
    /// Compared by exact string equality with DeckLink.ApiVersion; an unlisted version is a Warn,
    /// not a Bad.
    /// </summary>
    private static readonly string[] TestedDesktopVideo = ["16.4"];

    /// <summary>
    /// Matched as an ordinal substring against each line of the systemextensionsctl listing.
    /// </summary>
    private const string DriverExtension = "com.blackmagic-design.BlackmagicIO.DExt";
    /// <summary>
    /// The remedy text shared by Extension and by Card when a card is seen but unclaimed.
    /// </summary>
    private const string ExtensionPath =
        "System Settings > General > Login Items & Extensions > Driver Extensions, " +
        "and Privacy & Security at the bottom if macOS says the software was blocked";

    public static List<Check> Environment()
    {
        // The order matters: index 2 must stay DesktopVideo, because the next line reads it.
        var checks = new List<Check> { Application(), MacOs(), DesktopVideo(), Extension() };
        // If Desktop Video is Bad, the card hint says to install it instead of pointing at the
        // extension pane.
        checks.Add(Card(checks[2].State == CheckState.Bad));
        checks.Add(Machine());
        return checks;
    }

    // The version the bundle carries, when this runs from one.
    private static Check Application()
    {
        // Looks one directory above the executable's folder, which is where a bundle keeps
        // Info.plist.
        var plist = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Info.plist"));
        if (File.Exists(plist))
        {
            // The info string is tried first, and the short version is the fallback.
            foreach (var key in new[] { "CFBundleGetInfoString", "CFBundleShortVersionString" })
            {
                // defaults is given the file without its extension
                var value = Spawn.Ask("/usr/bin/defaults", "read", plist.Substring(0, plist.Length - 6), key).Trim();
                // An empty answer, or one starting with '@', is passed over and the next key is
                // tried.
                if (value.Length > 0 && !value.StartsWith('@'))
                    return new Check("Version", CheckState.Info, value);
            }
        }
        // Reached when there is no plist, or when neither key gave a usable value.
        return new Check("Version", CheckState.Info, "built here, not packaged");
    }

    // What is on (or is under) this machine; not what it can do, which follows from these.
    private static Check Machine()
    {
        // Converts bytes to GiB: 34,359,738,368 / 2^30 = 32.
        var ram = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (double)(1L << 30);
        var (buses, speed) = Thunderbolt();
        // Stays empty if DriveInfo throws, so the summary simply leaves the disk out.
        var disk = "";
        try
        {
            var drive = new DriveInfo("/");
            // Disk sizes use decimal GB (1e9), while memory above uses binary GiB.
            disk = string.Create(CultureInfo.InvariantCulture,
                $", startup disk {drive.TotalSize / 1e9:0} GB ({drive.AvailableFreeSpace / 1e9:0} free)");
        }
        catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException) { }
        // Only the fastest speed decides the label: 40 gives Thunderbolt 4, and 0 gives no suffix.
        var version = speed >= 80 ? " (Thunderbolt 5)" : speed >= 40 ? " (Thunderbolt 4)" : speed >= 20 ? " (Thunderbolt 3)" : "";
        // For example, 2 buses at 40 gives "2 Thunderbolt buses up to 40 Gb/s (Thunderbolt 4)".
        var link = buses > 0
            ? string.Create(CultureInfo.InvariantCulture,
                  $"{buses} Thunderbolt bus{(buses == 1 ? "" : "es")}{(speed > 0 ? $" up to {speed:0} Gb/s" : "")}{version}")
            : "no Thunderbolt bus";
        return new Check("Machine", CheckState.Info,
            string.Create(CultureInfo.InvariantCulture, $"{ram:0} GiB of memory{disk}, {link}"));
    }

    /// <summary>How many Thunderbolt buses there are and the fastest they run at, in Gb/s.</summary>
    private static (int buses, double gigabits) Thunderbolt()
    {
        var buses = 0;
        var gigabits = 0.0;
        // Empty output from system_profiler leaves the result at (0, 0).
        foreach (var line in Spawn.Ask("/usr/sbin/system_profiler", "SPThunderboltDataType").Split('\n'))
        {
            var row = line.Trim();
            // Counts one bus for each trimmed row that starts with "Thunderbolt" and contains "Bus
            // ".
            if (row.StartsWith("Thunderbolt", StringComparison.Ordinal) && row.Contains("Bus "))
                buses++;
            else if (row.StartsWith("Speed:", StringComparison.Ordinal))
            {
                // Keeps only the first run of digits, so "Speed: Up to 40 Gb/s" gives 40, and a
                // fraction such as 2.5 would read as 2.
                var digits = new string(row.SkipWhile(c => !char.IsDigit(c)).TakeWhile(char.IsDigit).ToArray());
                if (double.TryParse(digits, CultureInfo.InvariantCulture, out var value))
                    gigabits = Math.Max(gigabits, value);
            }
        }
        return (buses, gigabits);
    }

    private static Check MacOs()
    {
        // Comes back empty when sw_vers could not be run or printed nothing.
        var version = Spawn.Ask("/usr/bin/sw_vers", "-productVersion").Trim();
        if (version.Length == 0) return new Check("macOS", CheckState.Warn, "the version could not be read");
        // The match is exact, so a point release not in the list, such as 15.5.1, is a Warn.
        return TestedMacOs.Contains(version)
            ? new Check("macOS", CheckState.Good, version)
            : new Check("macOS", CheckState.Warn, version + ", which this has not been run on",
                "Tried on " + string.Join(" and ", TestedMacOs) + ". Nothing says it will not work here.");
    }

    private static Check DesktopVideo()
    {
        string api;
        // An EngineException from the library becomes a Bad row carrying its message.
        try { api = DeckLink.ApiVersion; }
        catch (EngineException e) { return new Check("Desktop Video", CheckState.Bad, e.Message); }
        // An empty API version is read as Desktop Video not being installed.
        if (api.Length == 0)
            return new Check("Desktop Video", CheckState.Bad, "not installed, so no card can be seen",
                "Install Blackmagic Desktop Video from blackmagicdesign.com/support.");
        return TestedDesktopVideo.Contains(api)
            ? new Check("Desktop Video", CheckState.Good, api)
            : new Check("Desktop Video", CheckState.Warn, api + ", which this has not been run on",
                "Tried on " + string.Join(" and ", TestedDesktopVideo) + ".");
    }

    // The one requirement the application sits next to: the capture is ruled out by macOS
    // itself while it is missing or switched off, and the reason names the pane.
    private static Check Extension()
    {
        // Empty output from Spawn means the listing could not be read, which is a Warn, not a
        // verdict on the extension.
        var listing = Spawn.Ask("/usr/bin/systemextensionsctl", "list");
        if (listing.Length == 0) return new Check("Driver extension", CheckState.Warn, "the list of system extensions could not be read");
        // Uses the first listing line that names the extension; no such line means it was never
        // allowed.
        var line = listing.Split('\n').FirstOrDefault(l => l.Contains(DriverExtension, StringComparison.Ordinal));
        if (line is null)
            return new Check("Driver extension", CheckState.Bad,
                DriverExtension + " is not installed: the driver is on the disk but was never allowed", ExtensionPath);
        // The listing is tab-separated: a "*" in the first column marks it enabled, and in the
        // second, active.
        var fields = line.Split('\t');
        var enabled = fields.Length > 0 && fields[0].Trim() == "*";
        var active = fields.Length > 1 && fields[1].Trim() == "*";
        // Good needs both marks. Enabled without active reports "not active"; otherwise it reports
        // "not enabled".
        return enabled && active
            ? new Check("Driver extension", CheckState.Good, DriverExtension + " is on")
            : new Check("Driver extension", CheckState.Bad,
                DriverExtension + " is installed but " + (enabled ? "not active" : "not enabled"), ExtensionPath);
    }

    private static Check Card(bool noDriver)
    {
        int count;
        // A library failure ends the check as Bad, and the PCI listing is never consulted.
        try { count = DeckLink.Devices().Count; }
        catch (EngineException e) { return new Check("Card", CheckState.Bad, e.Message); }
        if (count > 0) return new Check("Card", CheckState.Good, count == 1 ? "one card" : count + " cards");
        // With no devices found, a case-insensitive search of the PCI device listing for "pcibdbd"
        // separates an unclaimed card from an absent one.
        var pci = Spawn.Ask("/usr/sbin/ioreg", "-c", "IOPCIDevice");
        return pci.Contains("pcibdbd", StringComparison.OrdinalIgnoreCase)
            ? new Check("Card", CheckState.Bad, "the card is plugged in and no driver has taken it",
                noDriver ? "Install Desktop Video." : ExtensionPath)
            : new Check("Card", CheckState.Bad, "no card: nothing of Blackmagic's is on this machine's buses",
                "Check the Thunderbolt cable, and that the card has power.");
    }

    public static Check Buffer(InputStatus input, double askedGiB)
    {
        if (input.SlotCount == 0) return new Check("Buffer", CheckState.Warn, "not allocated yet");
        // Each slot counts as 5,537,792 bytes, so 1000 slots is about 5.2 GiB.
        var holdingGiB = input.SlotCount * 5_537_792.0 / (1L << 30);
        // Slots divided by the phase rate gives seconds held: 3000 slots at 50 is 60 s. An unknown
        // rate gives 0.
        var seconds = input.PhaseRate > 0 ? input.SlotCount / input.PhaseRate : 0;
        var text = string.Create(CultureInfo.InvariantCulture,
            $"{holdingGiB:0.0} GiB in RAM ({input.SlotCount} frames, {seconds:0} s)") +
            (input.DiskSlots > 0 ? $" + {input.DiskSlots} on disk" : "");
        // Only a buffer that is locked in memory is Good; everything else allocated is a Warn.
        if (input.MemoryLocked) return new Check("Buffer", CheckState.Good, text);
        // not pinned is not an error one can raise — and the asked size is now only the
        // cap the software works up to, which is worth saying when it is all that was won
        return new Check("Buffer", CheckState.Warn, text + ", not wired down",
            string.Create(CultureInfo.InvariantCulture,
                $"The system refused to lock {askedGiB:0.#} GiB, so frames can be compressed under the playhead. Ask for less in Settings."));
    }

    public static Check Clips(string folder, bool onDisk)
    {
        // Clips held in memory are a Warn, and the existing folder is not examined at all.
        if (!onDisk)
            return new Check("Clips", CheckState.Warn, "kept in RAM, and gone when the application quits",
                "A clip is gigabytes; on a machine whose ring already holds most of the memory they belong on a disk. Settings > Clips > Storage.");
        try
        {
            // A folder that no longer exists is Bad, and the remedy points to Settings.
            if (!Directory.Exists(folder)) return new Check("Clips", CheckState.Bad, folder + " is not there", "Choose another folder in Settings.");
            // Free space is read from the volume mounted under the folder, not from the startup
            // disk.
            var room = new DriveInfo(Models.Storage.MountPointOf(folder)).AvailableFreeSpace;
            return new Check("Clips", CheckState.Good, string.Create(CultureInfo.InvariantCulture, $"{folder} · {room / 1e9:0} GB free"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // An IO, access or argument error is reported with the folder and the exception
            // message.
            return new Check("Clips", CheckState.Bad, folder + ": " + e.Message);
        }
    }

    /// <summary>
    /// A missing shuttle is only a Warn, since the keyboard covers its buttons.
    /// </summary>
    public static Check Shuttle(bool connected, string product) => connected
        ? new Check("Shuttle", CheckState.Good, product)
        : new Check("Shuttle", CheckState.Warn, "no ShuttleXpress", "The keyboard does everything the buttons do; see the line under the transport.");
}
