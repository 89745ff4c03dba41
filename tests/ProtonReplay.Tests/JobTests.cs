/*
 * Drives each operator job end to end through MainViewModel on the card the Rig starts. Where keys
 * or the screen matter, it also goes through a headless MainWindow. Every test opens a Rig,
 * sometimes with settings overrides given as an anonymous object. It then acts through Execute or
 * the view model's commands and polls with Until until the view model's text, clip list or log
 * shows the result, because the engine answers asynchronously. Clips, exports, settings and
 * presets land on disk and are read back. Two tests start a second Rig with keepSettings to see
 * what survives a restart.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using ProtonReplay.App.Models;
using ProtonReplay.App.ViewModels;
using ProtonReplay.App.Views;
using static ProtonReplay.Tests.Rig;

namespace ProtonReplay.Tests;

/// <summary>Each job of the program, run through the view model on the stand-in card.</summary>
public class JobTests
{
    /// <summary>
    /// Waits until the list holds exactly count clips and none is still being written; checking
    /// files or frame counts before this could catch a clip mid-save.
    /// </summary>
    static Task Saved(MainViewModel vm, int count) =>
        Until(() => vm.Clips.Count == count && vm.Clips.All(c => !c.Saving));

    /// <summary>
    /// Sends a press and its release with the same modifiers, so the window sees a whole stroke and
    /// no key is left down for the next press.
    /// </summary>
    static void Press(MainWindow window, Key key, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        window.KeyPress(key, modifiers, PhysicalKey.None, null);
        window.KeyRelease(key, modifiers, PhysicalKey.None, null);
    }

    // Job 3: the transport moves the replay as the keys ask.
    [AvaloniaFact]
    public async Task TransportPlaysStepsSeeksAndLoops()
    {
        using var rig = await Rig.Start();
        var vm = rig.Vm;
        vm.Execute(ControlAction.Speed50);
        await Until(() => vm.ReplayText.EndsWith("· 50%"));
        // Speed50 then SpeedUp goes from 50% to 55%, so one SpeedUp step is five points;
        // ReplayText and SpeedText must both show it.
        vm.Execute(ControlAction.SpeedUp);
        await Until(() => vm.ReplayText.EndsWith("· 55%") && vm.SpeedText == "55%");
        vm.Execute(ControlAction.PlayPause);
        await Until(() => vm.ReplayText.EndsWith("paused"));
        // Position is read only after ReplayText shows the pause, so the one-frame StepBack is
        // measured from a still picture.
        var at = vm.Position;
        vm.Execute(ControlAction.StepBack);
        await Until(() => vm.Position == at - 1);
        // Seeks 30 frames past Oldest, the earliest frame still held in the buffer.
        vm.SeekCommand.Execute(vm.Oldest + 30);
        long target = vm.Oldest + 30;
        await Until(() => vm.Position == target);
        vm.Execute(ControlAction.Loop);
        await Until(() => vm.ReplayText.EndsWith("paused · loop"));
        // GoToEnd leaves the paused position and follows the live edge, which ReplayText reports
        // at its start.
        vm.Execute(ControlAction.GoToEnd);
        await Until(() => vm.ReplayText.StartsWith("REPLAY · following live"));
        // ReplayBack puts replay on air and plays from behind live, which ReplayText shows as a
        // negative buffer offset.
        vm.Execute(ControlAction.ReplayBack);
        await Until(() => vm.ReplayOnAir && vm.IsPlaying && vm.ReplayText.Contains("buffer -"));
    }

    // Job 4: live, replay and the toggle put the right picture on air; P moves the live phase.
    [AvaloniaFact]
    public async Task OnAirFollowsLiveReplayAndToggle()
    {
        using var rig = await Rig.Start();
        var vm = rig.Vm;
        // Replay, Live and ToggleOnAir each flip ReplayOnAir; every step waits for the flag
        // because the switch reaches the view model asynchronously.
        vm.Execute(ControlAction.Replay);
        await Until(() => vm.ReplayOnAir);
        vm.Execute(ControlAction.Live);
        await Until(() => !vm.ReplayOnAir);
        vm.Execute(ControlAction.ToggleOnAir);
        await Until(() => vm.ReplayOnAir);
        // One NextLivePhase press must bring LiveText to phase 2.
        vm.Execute(ControlAction.NextLivePhase);
        await Until(() => vm.LiveText.StartsWith("LIVE · phase 2"));

        // A toggle pressed right after Replay back, before a poll, takes live.
        vm.Execute(ControlAction.Live);
        await Until(() => !vm.ReplayOnAir);
        vm.Execute(ControlAction.ReplayBack);
        vm.Execute(ControlAction.ToggleOnAir);
        // A fixed wait, not Until: the point is that ReplayOnAir stays false, so the test gives
        // any late switch to replay 300 ms to show before asserting.
        await Task.Delay(300);
        Assert.False(vm.ReplayOnAir);
    }

    // Job 5: every way of marking cuts a clip of its own, written to the clips folder.
    [AvaloniaFact]
    public async Task MarksAndTheTimelineCutClips()
    {
        using var rig = await Rig.Start();
        var vm = rig.Vm;
        // MarkIn only arms a mark, shown at once in MarkArmedText; the 200 ms pause gives the OUT
        // a span of frames after it.
        vm.Execute(ControlAction.MarkIn);
        Assert.StartsWith("IN ·", vm.MarkArmedText);
        await Task.Delay(200);
        vm.Execute(ControlAction.MarkOut);
        await Saved(vm, 1);
        Assert.Contains("cut from the live picture", vm.Notice);

        // ClipLast5, a timeline range, a clip around one frame and the held mark each add one
        // clip, so the awaited count climbs by one each time.
        vm.Execute(ControlAction.ClipLast5);
        await Saved(vm, 2);
        // The range counts both ends: Oldest+2 through Oldest+11 is 10 frames, and the newest clip
        // is always at index 0.
        vm.ClipRangeCommand.Execute((vm.Oldest + 2, vm.Oldest + 11));
        await Saved(vm, 3);
        Assert.Equal(10, vm.Clips[0].Frames);
        // ClipAround is given a frame 5 behind Newest and builds the clip around it.
        vm.ClipAroundCommand.Execute(vm.Newest - 5);
        await Saved(vm, 4);

        // MarkWhileHeld marks IN when it starts and OUT on Release, so the 200 ms between them
        // becomes the clip.
        vm.Execute(ControlAction.MarkWhileHeld);
        await Task.Delay(200);
        vm.Release(ControlAction.MarkWhileHeld);
        await Saved(vm, 5);

        foreach (var clip in vm.Clips)
        {
            // Each frames file holds exactly Frames × 5120 × 1080 bytes with nothing else in it.
            // Its .tc file name appends to the frames path, while the .json name replaces the
            // extension.
            Assert.Equal(clip.Frames * 5120 * 1080, new FileInfo(clip.FramesPath).Length);
            Assert.True(File.Exists(clip.FramesPath + ".tc"));
            // the metadata is written off the interface thread once the frames are saved
            await Until(() => File.Exists(Path.ChangeExtension(clip.FramesPath, ".json")));
        }
        // Clips are numbered from 1 in cutting order as clip-NNNN with four digits; the fifth clip
        // is first because the newest comes first.
        Assert.Equal("clip-0005.v210", Path.GetFileName(vm.Clips[0].FramesPath));
    }

    // Job 6: the library keeps names, trashes what is removed, plays, seeks and cuts clips from
    // clips, and comes back at the next start.
    [AvaloniaFact]
    public async Task ClipLibraryKeepsItsClipsAcrossARestart()
    {
        // folder outlives the first Rig so the second start can check the reloaded clips come from
        // the same clips folder.
        string folder;
        using (var rig = await Rig.Start(new { NewClipPlays = false }))
        {
            var vm = rig.Vm;
            folder = rig.Clips;
            // ClipLast takes a length in seconds; these two short clips become numbers 1 and 2.
            vm.ClipLast(0.3);
            vm.ClipLast(0.2);
            await Saved(vm, 2);
            var first = vm.Clips.Single(c => c.Number == 1);
            // A rename is BeginRename, NewName, then KeepName. The label reaches clip-0001.json as
            // "Label" only after a write that the test must wait for.
            first.BeginRenameCommand.Execute(null);
            first.NewName = "goal";
            first.KeepNameCommand.Execute(null);
            var meta = Path.Combine(folder, "clip-0001.json");
            await Until(() => File.Exists(meta) && File.ReadAllText(meta).Contains("\"Label\": \"goal\""));

            // SelectClip2 picks the clip numbered 2. Deleting it moves its frames file into Trash
            // before Execute returns and leaves clip 1 selected.
            vm.Execute(ControlAction.SelectClip2);
            Assert.Equal(2, vm.SelectedClip!.Number);
            vm.Execute(ControlAction.DeleteClip);
            Assert.True(File.Exists(Path.Combine(folder, "Trash", "clip-0002.v210")));
            Assert.Same(first, vm.SelectedClip);

            // PlayClip puts the selected clip on air under its label, so ReplayText starts with
            // goal. The pause keeps the seek to clip frame 20 from moving on.
            vm.Execute(ControlAction.PlayClip);
            await Until(() => vm.ReplayText.StartsWith("goal ·") && vm.ReplayOnAir);
            vm.Execute(ControlAction.PlayPause);
            vm.SeekInClipCommand.Execute(20L);
            await Until(() => vm.ClipPosition == 20);

            // IN and OUT on the clip itself cut a clip out of it
            vm.Marks = MarkMode.Clip;
            vm.SeekInClipCommand.Execute(5L);
            // Each 150 ms pause lets the seek land before the mark reads the position.
            await Task.Delay(150);
            vm.Execute(ControlAction.MarkIn);
            vm.SeekInClipCommand.Execute(14L);
            await Task.Delay(150);
            vm.Execute(ControlAction.MarkOut);
            await Saved(vm, 2);
            Assert.Equal(10, vm.Clips[0].Frames);
            // numbers come from the files in the folder, so the removed clip's number is free again
            Assert.Equal(2, vm.Clips[0].Number);
        }

        // keepSettings reuses the saved settings, so the same clips folder and its files are found
        // on this start.
        using (var rig = await Rig.Start(keepSettings: true))
        {
            var vm = rig.Vm;
            // Clips load from disk after start, so the count is awaited rather than read at once.
            await Until(() => vm.Clips.Count == 2);
            // the clip cut from "goal" keeps its name
            Assert.Equal([(1, "goal"), (2, "goal")], vm.Clips.Select(c => (c.Number, c.Name)).Order());
            Assert.All(vm.Clips, c => Assert.Equal(folder, Path.GetDirectoryName(c.FramesPath)));
            // NextClip then PreviousClip must still leave a clip selected after a fresh load.
            vm.Execute(ControlAction.NextClip);
            vm.Execute(ControlAction.PreviousClip);
            Assert.NotNull(vm.SelectedClip);
        }
    }

    /// <summary>
    /// Counts frames in a YUV4MPEG2 export. The first line is the header, and each frame after it
    /// is a 6-byte FRAME marker plus 1920 × 1080 × 4 bytes, so removing the header and its newline
    /// and dividing gives the count. For example, a 41-byte header line and 20 frames make 41 + 20
    /// × 8,294,406 bytes.
    /// </summary>
    static long Y4mFrames(string path, out string header)
    {
        using var file = File.OpenRead(path);
        var reader = new StreamReader(file);
        header = reader.ReadLine()!;
        return (file.Length - header.Length - 1) / (6 + 1920 * 1080 * 4);
    }

    // Job 7: the selected clip exports at the chosen rate, and a saved clip exports by itself
    // when asked to.
    [AvaloniaFact]
    public async Task ExportWritesTheClipsFramesAtTheChosenRate()
    {
        using var rig = await Rig.Start();
        var vm = rig.Vm;
        // The rate key 1000/50000 comes out in the header as F50000:1000, the YUV4MPEG2 rate of 50
        // frames per second.
        vm.SelectedExportRate = vm.ExportRates.Single(r => r.Key == "1000/50000");
        vm.ClipLast(0.1);
        await Saved(vm, 1);
        vm.Execute(ControlAction.Export);
        await Until(() => vm.Clips[0].StateText.EndsWith("· exported"));
        // Exports are found by name: Clip 1, a space, more text, then .y4m; Single fails on none
        // or several.
        var file = Directory.GetFiles(vm.ExportsTo, "Clip 1 *.y4m").Single();
        Assert.Equal(vm.Clips[0].Frames, Y4mFrames(file, out var header));
        Assert.Contains(" F50000:1000 ", header);

        // With AutoExport on, a clip exports once saved without an Export action.
        vm.AutoExport = true;
        vm.ClipLast(0.05);
        await Until(() => vm.Clips.Count == 2 && vm.Clips[0].StateText.EndsWith("· exported"));
        Assert.Single(Directory.GetFiles(vm.ExportsTo, "Clip 2 *.y4m"));

        // A folder the system refuses to create is said, not thrown.
        vm.ExportsFolder = "/sys/prn-exports";
        vm.Execute(ControlAction.Export);
        // The refusal is already in Status when Execute returns, with no wait.
        Assert.StartsWith("Exports folder not reachable: ", vm.Status);
    }

    // Job 8: Apply restarts the session on the new settings, and they survive a restart.
    [AvaloniaFact]
    public async Task SettingsApplyAndSurviveARestart()
    {
        using (var rig = await Rig.Start())
        {
            var vm = rig.Vm;
            // Capacity is counted in frames; after applying 2 seconds it must reach 120.
            Assert.Equal(60, vm.Capacity);
            vm.BufferSeconds = 2;
            vm.MissingIndex = 1;
            vm.StorageIndex = (int)ClipStorage.Ram;
            // RingEstimate follows the pending values before Apply, so it already reports 2 s held
            // in RAM.
            Assert.StartsWith("All 2 s in RAM", vm.RingEstimate);
            // Apply restarts the session; readiness and the new Capacity must both show before the
            // settings file is read.
            vm.ApplySettingsCommand.Execute(null);
            await Until(() => vm.IsReady && vm.Capacity == 120);
            await Until(() => File.ReadAllText(Rig.SettingsFile).Contains("\"BufferSeconds\": 2"));
            // An output that fails to open leaves the old mode free to be chosen again.
            var opened = LogFromNow();
            // While the Unplug file exists, opening 1080p50 fails. After it is deleted, picking
            // the first format opens 1080p25, as the log shows, and 1080p50 can then be chosen
            // again.
            File.WriteAllText(Unplug, "");
            vm.SelectedOutputFormat = vm.OutputFormats.Single(c => c.Mode?.Name == "1080p50");
            File.Delete(Unplug);
            vm.SelectedOutputFormat = vm.OutputFormats[0];
            Assert.Contains("output 1080p25", opened());
            vm.SelectedOutputFormat = vm.OutputFormats.Single(c => c.Mode?.Name == "1080p50");
        }
        // Read after the first Rig is disposed; Storage is saved as the enum's name, not its
        // number.
        var settings = JsonDocument.Parse(File.ReadAllText(Rig.SettingsFile)).RootElement;
        Assert.False(settings.GetProperty("HoldLastPicture").GetBoolean());
        Assert.Equal("Ram", settings.GetProperty("Storage").GetString());
        var log = LogFromNow();
        // The restart opens the output on 1080p50 and brings back the buffer length and both
        // indices.
        using (var rig = await Rig.Start(keepSettings: true))
        {
            Assert.Equal("1080p50", rig.Vm.SelectedOutputFormat.Mode?.Name);
            Assert.Contains("output 1080p50", log());
            Assert.Equal(2, rig.Vm.BufferSeconds);
            Assert.Equal(1, rig.Vm.MissingIndex);
            Assert.Equal((int)ClipStorage.Ram, rig.Vm.StorageIndex);
        }
    }

    // Job 9: keys reach their actions through the window; the editor moves a key; presets save.
    [AvaloniaFact]
    public async Task KeysRunActionsAndTheEditorRebindsThem()
    {
        using var rig = await Rig.Start();
        var vm = rig.Vm;
        // A MainWindow bound to the view model takes key events through its own handling, unlike
        // vm.Execute.
        var window = new MainWindow { DataContext = vm };
        window.Show();
        // With the default map, R puts replay on air.
        Press(window, Key.R);
        await Until(() => vm.ReplayOnAir);

        var live = vm.Keyboard.Rows.Single(r => r.Choice.Action == ControlAction.Live);
        // Listen arms the editor on the Live row. The next key becomes its binding instead of
        // running an action, so only the second F9 runs Live.
        vm.Keyboard.ListenCommand.Execute(live);
        Press(window, Key.F9);
        Assert.Equal("F9", live.Key);
        Assert.Equal("Live on air: F9", vm.Keyboard.Notice);
        Press(window, Key.F9);
        await Until(() => !vm.ReplayOnAir);

        // The held-mark key repeats its press while held; the clip runs from the first press.
        var held = vm.Keyboard.Rows.Single(r => r.Choice.Action == ControlAction.MarkWhileHeld);
        vm.Keyboard.ListenCommand.Execute(held);
        // Press binds H to the held mark. Then come a first press, a repeated press 400 ms later
        // as a held key sends, and the release 100 ms after that.
        Press(window, Key.H);
        window.KeyPress(Key.H, RawInputModifiers.None, PhysicalKey.None, null);
        await Task.Delay(400);
        window.KeyPress(Key.H, RawInputModifiers.None, PhysicalKey.None, null);
        await Task.Delay(100);
        window.KeyRelease(Key.H, RawInputModifiers.None, PhysicalKey.None, null);
        await Saved(vm, 1);
        // The clip runs from the first press, about 500 ms before the release, so it must hold
        // more than 0.4 × PhaseRate frames; one started at the repeat would span about 100 ms.
        Assert.True(vm.Clips[0].Frames > 0.4 * vm.PhaseRate, $"{vm.Clips[0].Frames} frames");

        // Clear leaves the row with an empty key; Reset puts the default map back, where Live is
        // L.
        vm.Keyboard.ClearCommand.Execute(live);
        Assert.Equal("", live.Key);
        vm.Keyboard.ResetCommand.Execute(null);
        Assert.Equal("L", live.Key);

        // Saving writes PresetName.json into KeyboardPreset.Folder and adds the preset to the
        // list.
        vm.Keyboard.PresetName = "Mine";
        vm.Keyboard.SavePresetCommand.Execute(null);
        Assert.True(File.Exists(Path.Combine(KeyboardPreset.Folder, "Mine.json")));
        Assert.Contains(vm.Keyboard.Presets, p => p.Name == "Mine");
        window.Close();
    }

    // Job 10: the ShuttleXpress's ring, jog and buttons drive the replay.
    [AvaloniaFact]
    public async Task ShuttleDrivesTheReplay()
    {
        using var rig = await Rig.Start(new { NewClipPlays = false });
        var vm = rig.Vm;
        // Writes go into Rig.Shuttle, which the program reads as the device's input.
        using var fifo = new FileStream(Rig.Shuttle, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
        // Writes one five-byte report: the ring as a signed byte, the jog counter, a zero byte,
        // then the 16-bit button mask low byte first. It then waits wait ms so the program acts
        // before the next report.
        async Task Report(sbyte ring, byte jog, ushort buttons, int wait = 150)
        {
            fifo.Write([(byte)ring, jog, 0, (byte)buttons, (byte)(buttons >> 8)]);
            fifo.Flush();
            await Task.Delay(wait);
        }
        // An all-zero report makes the device known before any movement.
        await Report(0, 0, 0);
        await Until(() => vm.Shuttle.Status.StartsWith("ShuttleXpress connected · "));
        // Ring position 3 plays at 20%; back at 0 the replay pauses.
        await Report(3, 0, 0);
        await Until(() => vm.ReplayText.EndsWith("· 20%"));
        await Report(0, 0, 0);
        await Until(() => vm.ReplayText.EndsWith("paused"));
        var at = vm.Position;
        // The jog byte is a running counter: 0 to 2 steps two frames forward, and later reports
        // hold it at 2 so the jog does not move again.
        await Report(0, 2, 0);
        await Until(() => vm.Position == at + 2);

        // button 1 (bit 4) marks IN; a second press 40 ms later is a bounce
        var log = Rig.LogFromNow();
        // Press, release, press, 40 ms apart: the second press is dropped and logged as bounced,
        // while the first still arms IN.
        await Report(0, 2, 0x10, 40);
        await Report(0, 2, 0, 40);
        await Report(0, 2, 0x10, 40);
        await Report(0, 2, 0);
        await Until(() => vm.MarkArmedText.StartsWith("IN ·"));
        Assert.Contains("bounced", log());

        // button 2 held: IN on press, OUT on release; its dot turns blue while it is held
        vm.Shuttle.Buttons[1].Choice = ActionChoice.For(ControlAction.MarkWhileHeld);
        var window = new MainWindow { DataContext = vm };
        window.Show();
        // The third tab is selected so the button dots are on screen and the Border bound to
        // button 2 can be found.
        window.GetVisualDescendants().OfType<TabControl>().Single().SelectedIndex = 2;
        await Report(0, 2, 0x20);
        await Until(() => vm.Shuttle.Buttons[1].Held);
        // The dot is the 12-wide Border whose DataContext is button 2; its brush is polled for up
        // to 2000 ms until it shows the held colour.
        var dot = window.GetVisualDescendants().OfType<Border>()
            .Single(b => b.Width == 12 && b.DataContext == vm.Shuttle.Buttons[1]);
        await Until(() => ((ISolidColorBrush)dot.Background!).Color == Color.FromUInt32(0xFF4FA8FF), 2000);
        // Closing the window before the release leaves the held mark to finish on the view model;
        // the release then saves one clip.
        window.Close();
        await Report(0, 2, 0);
        await Saved(vm, 1);

        // With RingModeIndex 1, ring position 5 sets the speed to 50% without starting play.
        vm.Shuttle.RingModeIndex = 1;
        await Report(5, 2, 0);
        await Until(() => vm.SpeedPercent == 50);
        Assert.False(vm.IsPlaying);
        await Report(0, 2, 0);
    }

    // Job 11: the health checks run after the attach and list what they found.
    [AvaloniaFact]
    public async Task HealthChecksListTheCardBufferClipsAndShuttle()
    {
        using var rig = await Rig.Start();
        var vm = rig.Vm;
        // The checks run once by themselves after the attach, which CheckedAt shows; the test then
        // runs them again and reads the result.
        await Until(() => vm.CheckedAt.StartsWith("run at"));
        await vm.RunChecksCommand.ExecuteAsync(null);
        // Checks are keyed by Name, so two with the same name would make ToDictionary throw.
        var checks = vm.Checks.ToDictionary(c => c.Name);
        Assert.Equal("one card", checks["Card"].Detail);
        Assert.StartsWith("stand-in 1.0", checks["Desktop Video"].Detail);
        Assert.Contains("frames", checks["Buffer"].Detail);
        Assert.Equal(App.Services.CheckState.Good, checks["Clips"].State);
        Assert.True(checks.ContainsKey("Shuttle"));
        Assert.True(checks.ContainsKey("Machine"));
    }

    /// <summary>
    /// Binds a loopback listener to port 0 so the system picks a free port, reads that port, then
    /// stops listening so the Rig can bind it.
    /// </summary>
    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // Job 12: the control page and its calls cut clips over HTTP.
    [AvaloniaFact]
    public async Task HttpControlCutsClips()
    {
        int port = FreePort();
        // ApiEnabled and ApiPort turn the HTTP control on; ApiText must confirm it answers before
        // any request.
        using var rig = await Rig.Start(new { ApiEnabled = true, ApiPort = port, NewClipPlays = false });
        var vm = rig.Vm;
        Assert.StartsWith($"Answering on port {port}", vm.ApiText);
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };

        // / returns the control page as HTML; /api/state returns JSON with a ready flag.
        Assert.Contains("<title>PROTON Replay</title>", await http.GetStringAsync("/"));
        var state = await http.GetFromJsonAsync<JsonElement>("/api/state");
        Assert.True(state.GetProperty("ready").GetBoolean());

        // A GET with seconds cuts a clip named Clip 1; a POST with a JSON body can name the clip.
        var clip = await http.GetFromJsonAsync<JsonElement>("/api/clip?seconds=0.3");
        Assert.Equal("Clip 1", clip.GetProperty("clip").GetString());
        var named = await (await http.PostAsJsonAsync("/api/clip", new { seconds = 0.2, name = "volley" }))
            .Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("volley", named.GetProperty("clip").GetString());

        // An event cuts from before to after the call. The after part is still to come, so the
        // answer gives wait_ms above zero and the clip appears later.
        var ev = await http.GetFromJsonAsync<JsonElement>("/api/event?before=0.2&after=0.3&name=clap");
        Assert.True(ev.GetProperty("wait_ms").GetInt32() > 0);
        await Until(() => vm.Clips.Any(c => c.Name == "clap"));

        // Marks over HTTP answer with a message; with 200 ms between them they make the fourth
        // clip.
        Assert.Equal("IN taken", (await http.GetFromJsonAsync<JsonElement>("/api/mark/in")).GetProperty("message").GetString());
        await Task.Delay(200);
        Assert.Equal("OUT taken", (await http.GetFromJsonAsync<JsonElement>("/api/mark/out")).GetProperty("message").GetString());
        await Saved(vm, 4);
        // last_event starts with the last event's name and a colon.
        Assert.StartsWith("clap: ", (await http.GetFromJsonAsync<JsonElement>("/api/state")).GetProperty("last_event").GetString());
    }

    // The API's refusals: no token, no such call, nothing to do; and the preflight browsers send.
    [AvaloniaFact]
    public async Task HttpControlRefusesWhatItCannotDo()
    {
        int port = FreePort();
        using var rig = await Rig.Start(new { ApiEnabled = true, ApiPort = port, ApiToken = "s3cret" });
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };

        // With ApiToken set, a request without it gets 401; the token in the query or as a Bearer
        // header gets 200.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/api/state")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/api/state?token=s3cret")).StatusCode);
        var bearer = new HttpRequestMessage(HttpMethod.Get, "/api/state");
        bearer.Headers.Authorization = new("Bearer", "s3cret");
        Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(bearer)).StatusCode);

        // An unknown path is 404; an event call with nothing to cut is 409 Conflict.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/api/nothing?token=s3cret")).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await http.GetAsync("/api/event?from=1&to=-1&token=s3cret")).StatusCode);

        // The OPTIONS preflight that browsers send before cross-origin calls gets 204 without the
        // token, allowing any origin and the Authorization header.
        var preflight = await http.SendAsync(new HttpRequestMessage(HttpMethod.Options, "/api/clip"));
        Assert.Equal(HttpStatusCode.NoContent, preflight.StatusCode);
        Assert.Equal("*", preflight.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Contains("Authorization", preflight.Headers.GetValues("Access-Control-Allow-Headers").Single());
    }

    // Job 13: the card lost by the test timer, by Ctrl+Shift+X and by unplugging, then taken again.
    [AvaloniaFact]
    public async Task ALostCardIsTakenAgain()
    {
        var log = Rig.LogFromNow();
        // Counts a phrase in the log since start by splitting on it: n occurrences give n + 1
        // parts.
        int Count(string part) => log().Split(part).Length - 1;
        // The variable is set only while this Rig starts and cleared at once, so later starts do
        // not see it.
        Rig.Set("PRN_TEST_CARD_LOSS", "0.5");
        using var rig = await Rig.Start();
        Rig.Set("PRN_TEST_CARD_LOSS", null);
        var vm = rig.Vm;
        // One loss by hand and two attaches, the first and the retake, before the card is ready.
        await Until(() => Count("card lost: asked for by hand") == 1 && Count("attached to") == 2 && vm.IsReady);
        Assert.Contains("card here: DeckLink stand-in", log());

        var window = new MainWindow { DataContext = vm };
        window.Show();
        // Ctrl+Shift+X drops the card by hand; a second loss and a third attach must follow.
        Press(window, Key.X, RawInputModifiers.Control | RawInputModifiers.Shift);
        await Until(() => Count("card lost: asked for by hand") == 2 && Count("attached to") == 3 && vm.IsReady);
        window.Close();

        // While the Unplug file exists the card stays gone, still not ready 1.5 s later. finally
        // deletes the file so a failed assertion cannot leave it for later tests.
        File.WriteAllText(Rig.Unplug, "");
        try
        {
            await Until(() => log().Contains("card lost: the driver says it is gone") && !vm.IsReady);
            await Task.Delay(1500);
            Assert.False(vm.IsReady);
        }
        finally
        {
            File.Delete(Rig.Unplug);
        }
        // With the file gone the card is attached a fourth time.
        await Until(() => Count("attached to") == 4 && vm.IsReady);
    }

    // The refusals clips rest on: a clips folder that cannot be made, an export of a clip still
    // being copied, and a RAM clip more than the machine can spare.
    [AvaloniaFact]
    public async Task ClipsFallBackToRamAndRefuseWhatDoesNotFit()
    {
        // A plain file named not-a-folder makes its clips subpath impossible to create, so clips
        // fall back to RAM and the refusal is logged.
        var blocker = Path.Combine(Rig.Home, "not-a-folder");
        File.WriteAllText(blocker, "");
        var log = Rig.LogFromNow();
        using var rig = await Rig.Start(new { ClipsFolder = Path.Combine(blocker, "clips"), NewClipPlays = false });
        var vm = rig.Vm;
        Assert.Contains("clips folder refused: " + Path.Combine(blocker, "clips") + " cannot be created", log());
        Assert.Equal((int)ClipStorage.Ram, vm.StorageIndex);

        vm.ClipLast(0.2);
        // Exporting right after ClipLast is refused while the clip is still copying, and Status
        // says so.
        vm.ExportClip();
        Assert.Equal("Clip 1 cannot be exported yet: copying", vm.Status);
        await Saved(vm, 1);
        // A RAM clip has no frames file, so FramesPath is empty.
        Assert.Equal("in RAM", vm.Clips[0].StateText);
        Assert.Equal("", vm.Clips[0].FramesPath);

        // A 5-second RAM clip is refused: no clip is added and Status says why and what to do.
        vm.ClipLast(5);
        Assert.Single(vm.Clips);
        Assert.StartsWith("Clip not created: ", vm.Status);
        Assert.EndsWith("Keep the clips on a disk in Settings, or remove one.", vm.Status);
    }

    // Job 14: quitting finishes exports, closes the engine and saves the settings.
    [AvaloniaFact]
    public async Task QuittingFinishesExportsAndSavesTheSettings()
    {
        var log = Rig.LogFromNow();
        // Not in a using block, because Dispose is called by hand to quit while an export is
        // pending.
        var rig = await Rig.Start();
        var vm = rig.Vm;
        vm.ClipLast(0.2);
        await Saved(vm, 1);
        vm.ExportClip();
        // BackSeconds is changed after the export starts, so the saved value proves quitting
        // writes the settings.
        vm.BackSeconds = 7;
        // After Dispose returns, the log must already say quit: done, the export must be complete
        // and the settings must hold 7.
        rig.Dispose();
        Assert.Contains("quit: done", log());
        var file = Directory.GetFiles(vm.ExportsTo, "Clip 1 *.y4m").Single();
        // The export holds all 20 frames of the clip.
        Assert.Equal(20, Y4mFrames(file, out _));
        Assert.Equal(7, Settings.Load().BackSeconds);
    }
}
