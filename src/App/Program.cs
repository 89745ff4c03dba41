using Avalonia;
using ProtonReplay.App.Models;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Text;

namespace ProtonReplay.App;

/// <summary>
/// Single-instance guard: a lock file holding "pid unixSeconds", rewritten every two seconds while
/// this copy runs.
/// </summary>
static class Program
{
    private static FileStream? _lock;
    private static Timer? _heartbeat;

    [STAThread]
    public static int Main(string[] args)
    {
        // With --force the first failed open starts anyway; otherwise the open is retried for up
        // to six seconds.
        if (!TakeTheLock(args.Contains("--force", StringComparer.Ordinal)))
        {
            var pid = HolderPid();
            Console.Error.WriteLine(pid > 0
                ? $"PROTON Replay is already running (process {pid}). Close that window first, " +
                  "or start with --force if it is stuck."
                : "PROTON Replay is already running. Close the other window first.");
            Services.Log.Write($"refused to start: the lock is held by process {pid}");
            // Exit code 2 tells a refused start apart from a normal exit, which returns 0.
            return 2;
        }

        try
        {
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
            return 0;
        }
        finally
        {
            // The timer goes first so no new beat starts; one already running may still meet the
            // closed stream, which Beat ignores.
            _heartbeat?.Dispose();
            _lock?.Dispose();
        }
    }

    private static string LockPath => Path.Combine(Settings.Folder, "running.lock");

    /// <summary>Returns true when this process is the only instance.</summary>
    /// <remarks>
    /// On Windows an exclusive <see cref="FileShare.None"/> handle is enough: the second process's
    /// Open fails while the first holds the file and is released the instant the first exits, clean
    /// or not. On Linux and macOS Avalonia's EGL and GL surface teardown does not let the .NET
    /// process finish, so the lock is released and the window stays, and a lock that outlived its
    /// process would refuse the next launch forever. So the holder also beats every two seconds, and a
    /// process that has stopped beating has stopped running.
    /// </remarks>
    private static bool TakeTheLock(bool force)
    {
        Directory.CreateDirectory(Settings.Folder);
        // Six seconds spans three missed two-second beats, the same margin Silent uses.
        var deadline = DateTime.UtcNow.AddSeconds(force ? 0 : 6);
        while (true)
        {
            try
            {
                _lock = new FileStream(LockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                    FileShare.None);
                // Writes the stamp now rather than after the first two-second tick.
                Beat(null);
                _heartbeat = new Timer(Beat, null, 2000, 2000);
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // This copy then runs without the lock; _lock stays null, so Beat writes nothing.
                if (force || Silent())
                {
                    Services.Log.Write(
                        $"lock held by process {HolderPid()} with no heartbeat: starting anyway");
                    return true;
                }
                if (DateTime.UtcNow >= deadline)
                {
                    Services.Log.Write("lock refused: " + e.GetType().Name + ": " + e.Message);
                    return false;
                }
                // At 250 ms per try, that is about 24 tries before the deadline.
                Thread.Sleep(250);
            }
        }
    }

    private static void Beat(object? _)
    {
        try
        {
            if (_lock is null)
                return;
            var bytes = Encoding.UTF8.GetBytes(string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"{Environment.ProcessId} {DateTimeOffset.UtcNow.ToUnixTimeSeconds()}"));
            // Rewind, write over the last beat and then cut the file to this one, so a starting
            // copy never reads it empty (which Silent takes for a dead holder) and no tail is left
            // from a longer earlier beat.
            _lock.Position = 0;
            _lock.Write(bytes);
            _lock.Flush();
            _lock.SetLength(bytes.Length);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { }
    }

    /// <summary>True when the lock's holder has stopped beating: it cannot be running any more, and
    /// no live process will ever release the lock by itself.</summary>
    private static bool Silent() =>
        DateTimeOffset.UtcNow.ToUnixTimeSeconds() - ReadLock().stamp > 6;

    /// <summary>The pid in the lock file, for the refusal message. The lock is the one place it is
    /// written, but it keeps no handle to write into it during a failed Open.</summary>
    private static int HolderPid() => ReadLock().pid;

    private static (int pid, long stamp) ReadLock()
    {
        try
        {
            // Missing or non-numeric fields read as 0.
            var parts = ReadUnlocked(LockPath).Split(' ');
            return (parts.Length > 0 && int.TryParse(parts[0],
                        System.Globalization.CultureInfo.InvariantCulture, out var pid)
                    ? pid
                    : 0,
                parts.Length > 1 && long.TryParse(parts[1],
                        System.Globalization.CultureInfo.InvariantCulture, out var stamp)
                    ? stamp
                    : 0L);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Pid 0 makes the refusal message leave out the process number. A lock that cannot be
            // read is held, as on Windows, where the holder's handle refuses every other open, so
            // it reads as stamped now.
            return (0, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        }
    }

    /// <summary>
    /// .NET reads a file under a shared flock on Linux and macOS, which the holder's exclusive one
    /// refuses, so there the file is opened through the C library, which takes no lock.
    /// </summary>
    private static string ReadUnlocked(string path)
    {
        if (OperatingSystem.IsWindows())
            return File.ReadAllText(path);
        int fd = open(path, 0);
        if (fd < 0)
            throw new IOException($"{path} cannot be opened (errno {Marshal.GetLastPInvokeError()})");
        using var stream = new FileStream(new SafeFileHandle(fd, true), FileAccess.Read);
        return new StreamReader(stream).ReadToEnd();
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int open(string path, int flags);

    // Avalonia configuration, also used by previewer
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<ProtonReplay.App.App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
