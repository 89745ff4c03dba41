namespace ProtonReplay.Engine;

/// <summary>
/// A display mode: its four-character code, its name, and its frame duration over time scale.
///
/// The rate is kept as the two integers so the exactness test — does this output rate divide
/// the input rate whole — stays in integers.
/// </summary>
public sealed record VideoMode(FourCC Mode, string Name, long FrameDuration, long TimeScale)
{
    /// <summary>
    /// This double is used only for ordering; matching stays in the integers. Hi50 and Hp25 both
    /// give 25.0, so the ordering falls back to Interlaced.
    /// </summary>
    public double Rate => (double)TimeScale / FrameDuration;

    /// <summary>
    /// Read from the name: any 'i' marks interlaced. False sorts before true, so progressive modes
    /// come first at a tie.
    /// </summary>
    public bool Interlaced => Name.Contains('i', StringComparison.Ordinal);
}

/// <summary>
/// Rate lookups cross-multiply, so 2002/60000 finds Hp29 just as 1001/30000 does.
/// </summary>
public static class DisplayModes
{
    /// <summary>The mode's name, or the code when the catalogue does not know it.</summary>
    public static string Describe(FourCC mode) =>
        HdOutputs.FirstOrDefault(m => m.Mode == mode)?.Name ?? mode.ToString();

    /// <summary>
    /// Output frames per input frame, multiplied by <paramref name="phases"/>, as a whole count;
    /// 0 when the result is not whole.
    /// </summary>
    public static long PhasesPerFrame(
        long inputDuration, long inputScale, int phases, VideoMode output
    )
    {
        // Exactness in integers: output/input = (phases * inputScale * outFd) / (inputDur *
        // outScale), whole when divisible.
        var numerator = (long)phases * inputScale * output.FrameDuration;
        var denominator = inputDuration * output.TimeScale;
        // The denominator test avoids dividing by zero when the input duration is zero, and turns
        // a negative one into 0. Input 1000/50000 (50 fps) to Hp25 (1000/25000) with phases 1
        // gives 50000000/25000000 = 2. Input at 25 fps to Hp50 gives one half, so 0, and phases 2
        // makes it 1.
        return denominator > 0 && numerator % denominator == 0 ? numerator / denominator : 0;
    }

    /// <summary>
    /// The catalogued outputs whose phase count per input frame is whole and at least one,
    /// descending by rate, progressive before interlaced at the same rate.
    /// </summary>
    public static IReadOnlyList<(VideoMode Mode, long Phases)> WholeOutputs(
        long inputDuration, long inputScale, int phases
    ) =>
        [
            .. HdOutputs
                .Select(m => (M: m, P: PhasesPerFrame(inputDuration, inputScale, phases, m)))
                .Where(x => x.P >= 1)
                .OrderByDescending(x => x.M.Rate)
                .ThenBy(x => x.M.Interlaced),
        ];

    /// <summary>
    /// The catalogued progressive HD mode at the given rate, or null.
    /// </summary>
    public static VideoMode? HdProgressiveAt(long frameDuration, long timeScale) =>
        HdOutputs.FirstOrDefault(m =>
            !m.Interlaced && m.FrameDuration * timeScale == frameDuration * m.TimeScale
        );

    /// <summary>
    /// The code of the progressive HD mode at <paramref name="frameDuration"/>/<paramref name="timeScale"/>
    /// seconds per frame, or null when there is none or the duration is not positive.
    /// </summary>
    public static FourCC? HdProgressiveFor(long frameDuration, long timeScale) =>
        frameDuration <= 0 ? null : HdProgressiveAt(frameDuration, timeScale)?.Mode;

    /// <summary>
    /// The HD modes this build knows, with their display-mode codes, names and rates.
    /// </summary>
    public static IReadOnlyList<VideoMode> HdOutputs { get; } =
    [
        new(FourCC.Parse("23ps"), "1080p23.98", 1001, 24000),
        new(FourCC.Parse("24ps"), "1080p24", 1000, 24000),
        new(FourCC.Parse("Hp25"), "1080p25", 1000, 25000),
        new(FourCC.Parse("Hp29"), "1080p29.97", 1001, 30000),
        new(FourCC.Parse("Hp30"), "1080p30", 1000, 30000),
        new(FourCC.Parse("Hi50"), "1080i50", 1000, 25000),
        new(FourCC.Parse("Hi59"), "1080i59.94", 1001, 30000),
        new(FourCC.Parse("Hp50"), "1080p50", 1000, 50000),
        new(FourCC.Parse("Hp59"), "1080p59.94", 1001, 60000),
        new(FourCC.Parse("Hp60"), "1080p60", 1000, 60000),
    ];
}
