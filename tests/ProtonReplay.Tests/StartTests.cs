/*
 * Starts the rig in a headless Avalonia test, waits for the disk line to fill, then checks the
 * status lines, both previews and the attach message in the log.
 */
using Avalonia.Headless.XUnit;

namespace ProtonReplay.Tests;

public class StartTests
{
    // Job 2: the card is found, the buffer reserved, input and output attached, previews shown.
    [AvaloniaFact]
    public async Task StartAttachesTheCardAndFillsTheStatusLines()
    {
        // The log is captured from before Start so the attach message is included.
        var log = Rig.LogFromNow();
        using var rig = await Rig.Start();
        var vm = rig.Vm;
        // Polls until DiskText is non-empty before reading the other lines.
        await Rig.Until(() => vm.DiskText.Length > 0);
        Assert.Contains("1080p25 · 4 phases · 100 fps", vm.InputText);
        Assert.Matches(@"^Buffer [0-9.]+ s held · RAM [0-9]+ frames", vm.BufferText);
        Assert.Contains("Output 1080p25", vm.OutputText);
        Assert.NotNull(vm.LiveImage);
        Assert.NotNull(vm.ReplayImage);
        Assert.Contains("attached to DeckLink stand-in, output 1080p25", log());
    }
}
