/*
 * Starts the built program as a separate dotnet process, each run under its own HOME. It checks
 * the single-copy lock and clean shutdown by reading the log files the program writes. FindProgram
 * finds the build output from the test's own folder, Run starts a copy with arguments, Log joins
 * the log files in name order, and Count counts a phrase in that text. Signals go through libc
 * kill.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ProtonReplay.Tests;

/// <summary>The built program, started as its operator starts it (a display is needed).</summary>
public class ProgramTests
{
    /// <summary>
    /// Found once, when the class is first used.
    /// </summary>
    static readonly string Dll = FindProgram();

    /// <summary>
    /// Walks up from the test output folder to the one holding ProtonReplay.slnx, then picks
    /// Release or Debug by how the tests themselves were built.
    /// </summary>
    static string FindProgram()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "ProtonReplay.slnx"))) dir = dir.Parent!;
        var config = AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
        return Path.Combine(dir.FullName, "src", "bin", config, "net10.0", "ProtonReplay.dll");
    }

    /// <summary>
    /// The process starts as soon as a Run is constructed; the constructor's parameters feed the
    /// field initializer.
    /// </summary>
    sealed class Run(string home, params string[] args)
    {
        public readonly Process Process = Process.Start(Info(home, args))!;

        static ProcessStartInfo Info(string home, string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardOutput = true };
            info.ArgumentList.Add(Dll);
            foreach (var a in args) info.ArgumentList.Add(a);
            // Each run gets the test's HOME so settings, logs and the lock stay there; the two
            // PRN_ variables are removed so the child does not inherit them from the test process.
            info.Environment["HOME"] = home;
            info.Environment.Remove("PRN_SHUTTLE");
            info.Environment.Remove("PRN_STANDIN_UNPLUG");
            return info;
        }
    }

    /// <summary>
    /// Joins every log file under HOME in file name order, or returns an empty string when the log
    /// folder does not exist yet, so polling can start before the first write.
    /// </summary>
    static string Log(string home)
    {
        var folder = Path.Combine(home, ".local", "share", "PROTON Replay", "Logs");
        return Directory.Exists(folder)
            ? string.Concat(Directory.GetFiles(folder).Order().Select(File.ReadAllText))
            : "";
    }

    static int Count(string text, string part) => text.Split(part).Length - 1;

    // Jobs 1 and 14: one copy runs; a second is refused and --force starts anyway; SIGTERM quits
    // the way closing the window does and lets the next start through.
    [Fact]
    public async Task OneCopyRunsAndQuitsCleanlyOnSigterm()
    {
        Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")), "these tests need a display (Xvfb)");
        var home = Path.Combine(Rig.Home, "program-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(home, ".local", "share", "PROTON Replay"));
        File.WriteAllText(Path.Combine(home, ".local", "share", "PROTON Replay", "settings.json"), "{ \"BufferSeconds\": 1 }");

        var first = new Run(home);
        try
        {
            await Rig.Until(() => Log(home).Contains("attached to DeckLink stand-in"), 30000);

            var second = new Run(home);
            // The second copy is refused: it names the first copy's process id on standard error,
            // exits with code 2 and logs the refusal.
            var refusal = await second.Process.StandardError.ReadToEndAsync();
            await second.Process.WaitForExitAsync();
            Assert.Equal(2, second.Process.ExitCode);
            Assert.Contains($"already running (process {first.Process.Id})", refusal);
            Assert.Contains($"refused to start: the lock is held by process {first.Process.Id}", Log(home));

            var forced = new Run(home, "--force");
            await Rig.Until(() => Count(Log(home), "attached to DeckLink stand-in") == 2, 30000);
            Assert.False(forced.Process.HasExited);
            // Signal 15 is SIGTERM.
            kill(forced.Process.Id, 15);
            await forced.Process.WaitForExitAsync();

            kill(first.Process.Id, 15);
            await first.Process.WaitForExitAsync();
            Assert.Equal(0, first.Process.ExitCode);
            Assert.Equal(2, Count(Log(home), "quit: done"));
            Assert.Contains("SIGTERM: shutting down", Log(home));

            var again = new Run(home);
            await Rig.Until(() => Count(Log(home), "attached to DeckLink stand-in") == 3, 30000);
            kill(again.Process.Id, 15);
            await again.Process.WaitForExitAsync();
            Assert.Equal(0, again.Process.ExitCode);
        }
        finally
        {
            // If an assertion fails, the first copy is killed so it does not outlive the test.
            if (!first.Process.HasExited) first.Process.Kill();
        }
    }

    [DllImport("libc")] private static extern int kill(int pid, int signal);
}
