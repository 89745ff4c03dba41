/*
 * Part of the main view model that holds the choice lists and status texts the UI binds to, and
 * derives the export and RAM estimate texts. ExportEstimate combines the selected export format,
 * the input slot size, PhaseRate and the clip length, and gets its frame rate from
 * ExportRateOrOutput as a duration/scale pair. RunChecks reads view-model state on the UI thread,
 * then runs the Diagnostics checks on a worker thread and publishes their results as Checks.
 * ApplyPreviewColor maps the chosen source colour onto the renderer, falling back to the colour
 * detected on the input.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ProtonReplay.App.Models;
using ProtonReplay.App.Services;
using ProtonReplay.Engine;

namespace ProtonReplay.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IControlTarget, IApiTarget, IDisposable
{
    /// <summary>Estimated size and bitrate of an export; approximate unless the format is v210.</summary>
    public string ExportEstimate
    {
        get
        {
            var f = SelectedExportFormat;
            // With no format, no slot width or no phase rate the estimate is an empty string, so
            // the UI shows nothing instead of a zero or a division by zero.
            if (f is null || _input.SlotWidth <= 0 || PhaseRate <= 0) return "";
            double pixels = (double)_input.SlotWidth * _input.SlotHeight;
            // Bytes per frame: 1920×1080 at 20 bits per pixel gives 2,073,600 × 20 / 8 = 5,184,000
            // bytes.
            double bytes = pixels * f.Format.BitsPerPixel / 8;
            double seconds = (double)ClipSeconds;
            // Counts every captured phase over the clip: 5,184,000 bytes × 100 phases/s × 10 s =
            // 5.184e9, shown as "5.2 GB".
            double total = bytes * PhaseRate * seconds;

            (long num, long den) = ExportRateOrOutput();
            // The pair is (frame duration, time scale), so fps is den/num. For example, (1001,
            // 60000) gives about 59.94 fps. A zero or negative duration gives 0 fps.
            double fps = num > 0 ? (double)den / num : 0;
            // Only v210 sizes are shown as exact; every other codec is prefixed with "≈".
            string approx = f.Format.Codec == FourCC.V210 ? "" : "≈ ";
            string size = total >= 1e9
                ? string.Create(CultureInfo.InvariantCulture, $"{total / 1e9:0.0} GB")
                : string.Create(CultureInfo.InvariantCulture, $"{total / 1e6:0} MB");

            // The bitrate uses the export fps, not PhaseRate, while the size above uses PhaseRate.
            return string.Create(CultureInfo.InvariantCulture, $"{approx}{size} for a {seconds:0.#} s clip · {approx}{bytes * 8 * fps / 1e6:0} Mb/s at {fps:0.##} fps");
        }
    }

    /// <summary>
    /// Picks the rate in this order: the "phases" key gives PhaseRate; a "n/d" key is parsed as
    /// (duration, scale); otherwise the output mode's duration and scale are used when one is set,
    /// else PhaseRate divided by the phase count.
    /// </summary>
    private (long Num, long Den) ExportRateOrOutput()
    {
        string key = SelectedExportRate?.Key ?? "";
        if (key == "phases") return RationalFor(PhaseRate);
        // A key needs exactly two invariant integers to count as a rate. "1001/60000" gives (1001,
        // 60000); an empty key or any other text falls through to the output mode.
        var parts = key.Split('/');
        if (parts.Length == 2 && long.TryParse(parts[0], CultureInfo.InvariantCulture, out long n)
                              && long.TryParse(parts[1], CultureInfo.InvariantCulture, out long d))
            return (n, d);
        // Math.Max keeps a phase count of zero from dividing by zero.
        return _outputMode is { } m ? (m.FrameDuration, m.TimeScale) : RationalFor(PhaseRate / Math.Max(1, _settings.Phases));
    }

    public IReadOnlyList<ColorChoice> ColorChoices { get; } =
    [
        new(PreviewColorMode.Auto, "Auto: as the stream says"),
        new(PreviewColorMode.Bt709, "BT.709"),
        new(PreviewColorMode.Bt2020, "BT.2020"),
        new(PreviewColorMode.Bt2020Hlg, "BT.2020 HLG"),
    ];
    public IReadOnlyList<DisplayChoice> DisplayChoices { get; } =
    [
        new(DisplayColorSpace.Srgb, "sRGB"),
        new(DisplayColorSpace.DisplayP3, "Display P3"),
        new(DisplayColorSpace.Bt709, "BT.709"),
        new(DisplayColorSpace.Native, "The display's own"),
    ];
    [ObservableProperty] public partial ColorChoice SelectedSourceColor { get; set; }
    [ObservableProperty] public partial DisplayChoice SelectedDisplayColor { get; set; }
    [ObservableProperty] public partial string DetectedColorText { get; set; } = "";

    public event Action<DisplayColorSpace> DisplayColorChanged;

    [ObservableProperty] public partial bool AutoExport { get; set; }

    public IReadOnlyList<string> MissingChoices { get; } = ["Hold the last picture", "Black"];
    [ObservableProperty] public partial int MissingIndex { get; set; }

    [ObservableProperty] public partial IReadOnlyList<Check> Checks { get; set; }
    [ObservableProperty] public partial string CheckedAt { get; set; } = "";
    [ObservableProperty] public partial bool Checking { get; set; }

    [RelayCommand]
    private async Task RunChecks()
    {
        // Ignores a second run while one is in progress. Checking is reset in finally, even if a
        // check throws.
        if (Checking) return;
        Checking = true;
        CheckedAt = "running…";
        try
        {
            // These values are read on the UI thread and captured, so the worker lambda does not
            // touch view-model properties.
            var status = _input;
            double asked = AskedGiB;
            string folder = _store.Folder;
            bool onDisk = SessionOnDisk;
            var shuttle = (Shuttle.Connected, Shuttle.Status);

            // Off the UI thread: the checks go to the disk and the devices.
            Checks = await Task.Run(() =>
            {
                var found = Diagnostics.Environment();
                found.Add(Diagnostics.Buffer(status, asked));
                found.Add(Diagnostics.Clips(folder, onDisk));
                found.Add(Diagnostics.Shuttle(shuttle.Connected, shuttle.Status));
                return found;
            });
            // Only set on success. If a check throws, CheckedAt stays "running…" and the exception
            // propagates from the command.
            CheckedAt = $"run at {DateTime.Now:HH:mm:ss}";
        }
        finally { Checking = false; }
    }

    /// <summary>
    /// Any colour other than the two BT.2020 values, including default, is named BT.709.
    /// </summary>
    private static string Name(PreviewColor color) => color switch
    {
        PreviewColor.Bt2020 => "BT.2020",
        PreviewColor.Bt2020Hlg => "BT.2020 HLG",
        _ => "BT.709",
    };

    private void ApplyPreviewColor()
    {
        // Does nothing until a renderer exists.
        if (_renderer is null) return;
        // A null selection is treated as Auto.
        var mode = SelectedSourceColor?.Mode ?? PreviewColorMode.Auto;
        var before = _renderer.Color;
        _renderer.Color = mode switch
        {
            PreviewColorMode.Bt709 => PreviewColor.Bt709,
            PreviewColorMode.Bt2020 => PreviewColor.Bt2020,
            PreviewColorMode.Bt2020Hlg => PreviewColor.Bt2020Hlg,
            _ => _input.DetectedColor ?? default,
        };
        // Logs only when the colour actually changes, so repeated calls with the same result write
        // nothing.
        if (_renderer.Color != before)
            Log.Write($"preview colour {Name(_renderer.Color)} ({mode})");
    }

    public ObservableCollection<OutputChoice> OutputFormats { get; } = [];
    public ObservableCollection<ExportChoice> ExportRates { get; } = [];
    [ObservableProperty] public partial OutputChoice SelectedOutputFormat { get; set; }
    [ObservableProperty] public partial ExportChoice SelectedExportRate { get; set; }
    [ObservableProperty] public partial string InputFormatText { get; set; } = "";
    [ObservableProperty] public partial string Preset1Text { get; set; } = "";
    [ObservableProperty] public partial string Preset2Text { get; set; } = "";
    [ObservableProperty] public partial string Preset3Text { get; set; } = "";
    [ObservableProperty] public partial string Preset4Text { get; set; } = "";
    public IReadOnlyList<string> StorageChoices { get; } = ["In RAM", "On disk"];
    public event Action PreviewsUpdated;
    public ObservableCollection<Clip> Clips { get; } = [];

    public IReadOnlyList<string> PhaseChoices { get; }

    /// <summary>Available RAM and the longest buffer that fits under the RAM cap.</summary>
    public string RamText
    {
        get
        {
            double availableGiB = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1073741824d;
            // Uses MaxPhaseRate when no phase rate is known yet.
            double rate = PhaseRate > 0 ? PhaseRate : MaxPhaseRate;
            // Seconds equal cap bytes / FrameBudget / rate. With a 16 GiB cap, a FrameBudget of
            // 8,388,608 and 100 phases/s, that is 2048 frames / 100 = 20.48, shown as "20 s".
            double maxSeconds = RamCapGiB * 1073741824d / FrameBudget / rate;
            return string.Create(CultureInfo.InvariantCulture, $"RAM {availableGiB:0} GiB · at most {maxSeconds:0} s ({RamCapGiB:0.#} GiB)");
        }
    }
    [ObservableProperty] public partial IReadOnlyList<DeckLinkDevice> Devices { get; set; }
    [ObservableProperty] public partial string Status { get; set; } = "";
    [ObservableProperty] public partial string Warning { get; set; } = "";
    [ObservableProperty] public partial bool IsReady { get; set; }
    [ObservableProperty] public partial WriteableBitmap LiveImage { get; set; }
    [ObservableProperty] public partial WriteableBitmap ReplayImage { get; set; }
    [ObservableProperty] public partial string InputText { get; set; } = "";
    [ObservableProperty] public partial string BufferText { get; set; } = "";
    [ObservableProperty] public partial string OutputText { get; set; } = "";
    [ObservableProperty] public partial string DiskText { get; set; } = "";
}
