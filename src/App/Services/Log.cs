using System.Globalization;

namespace ProtonReplay.App.Services;

/// <summary>
/// Appends timestamped lines to a log file of its own, one file per run.
/// </summary>
public static class Log
{
    public static string Folder { get; } = OperatingSystem.IsMacOS()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Logs", "PROTON Replay")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "PROTON Replay", "Logs");

    /// <summary>
    /// The name is fixed once, at first use of the class, so every line of a run goes to one file.
    /// Two runs started in the same second append to the same file.
    /// </summary>
    private static readonly string FilePath =
        Path.Combine(Folder, $"replay-{DateTime.Now:yyyyMMdd-HHmmss}.log");

    private static readonly System.Threading.Lock Gate = new();

    public static void Write(string message)
    {
        var line = string.Create(CultureInfo.InvariantCulture, $"{DateTime.Now:HH:mm:ss.fff} {message}{Environment.NewLine}");
        // The lock keeps lines from different threads whole and in the order they take it.
        lock (Gate)
        {
            // A full disk or a removed folder is no reason to stop replaying.
            try
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(FilePath, line);
            }
            catch (IOException) { }
        }
    }
}
