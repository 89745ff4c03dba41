using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Headless;
using ProtonReplay.App.Models;
using ProtonReplay.App.ViewModels;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(ProtonReplay.Tests.Rig))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProtonReplay.Tests;

/// <summary>
/// The program as it runs: a temporary home, the stand-in card, and the view model started on it
/// under Avalonia's headless platform.
/// </summary>
public sealed class Rig : IDisposable
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), $"prn-tests-{Environment.ProcessId}");
    public static readonly string Shuttle = Path.Combine(Home, "shuttle");
    public static readonly string Unplug = Path.Combine(Home, "unplug");
    static int _runs;

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<ProtonReplay.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Home);
        // Clips are hundreds of megabytes: the home goes when the run does.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(Home, true); } catch (IOException) { }
        };
        mkfifo(Shuttle, 0x1B6);
        Set("HOME", Home);
        Set("XDG_DATA_HOME", null);
        Set("PRN_SHUTTLE", Shuttle);
        Set("PRN_STANDIN_UNPLUG", Unplug);
    }

    /// <summary>For .NET and for the native library alike, which reads the C environment.</summary>
    public static void Set(string name, string? value)
    {
        Environment.SetEnvironmentVariable(name, value);
        if (value is null) unsetenv(name); else setenv(name, value, 1);
    }

    public static string SettingsFile => Path.Combine(Settings.Folder, "settings.json");

    /// <summary>A settings file for a one-second buffer, its clips in a folder of their own.</summary>
    public static string WriteSettings(object? more = null)
    {
        var clips = Path.Combine(Home, $"clips-{++_runs}");
        var values = new Dictionary<string, object?> { ["BufferSeconds"] = 1, ["ClipsFolder"] = clips };
        if (more is not null)
            foreach (var p in more.GetType().GetProperties()) values[p.Name] = p.GetValue(more);
        Directory.CreateDirectory(Settings.Folder);
        File.WriteAllText(SettingsFile, JsonSerializer.Serialize(values));
        return clips;
    }

    public MainViewModel Vm { get; }
    public string Clips { get; }

    private Rig(MainViewModel vm, string clips) { Vm = vm; Clips = clips; }

    /// <summary>Starts the view model the way App does and waits for the card to be attached.</summary>
    public static async Task<Rig> Start(object? settings = null, bool keepSettings = false)
    {
        var clips = keepSettings ? "" : WriteSettings(settings);
        var vm = new MainViewModel();
        vm.Start();
        var rig = new Rig(vm, clips);
        await Until(() => vm.IsReady && vm.Newest > 20 && vm.PhaseRate > 0);
        return rig;
    }

    public static async Task Until(Func<bool> done, int ms = 15000, [CallerArgumentExpression(nameof(done))] string what = "")
    {
        var end = Environment.TickCount64 + ms;
        while (!done())
        {
            if (Environment.TickCount64 > end) throw new TimeoutException($"waited {ms} ms for {what}");
            await Task.Delay(20);
        }
    }

    /// <summary>What the program's log says from here on.</summary>
    public static Func<string> LogFromNow()
    {
        Directory.CreateDirectory(ProtonReplay.App.Services.Log.Folder);
        var file = Directory.GetFiles(ProtonReplay.App.Services.Log.Folder).OrderBy(f => f).LastOrDefault();
        long start = file is null ? 0 : new FileInfo(file).Length;
        return () =>
        {
            var f = Directory.GetFiles(ProtonReplay.App.Services.Log.Folder).OrderBy(x => x).Last();
            var all = File.ReadAllText(f);
            return f == file ? all[(int)Math.Min(start, all.Length)..] : all;
        };
    }

    public void Dispose() => Vm.Dispose();

    [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);
    [DllImport("libc")] private static extern int unsetenv(string name);
    [DllImport("libc")] private static extern int mkfifo(string path, int mode);
}
