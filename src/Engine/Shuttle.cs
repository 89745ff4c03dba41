namespace ProtonReplay.Engine;

/// <summary>
/// The ShuttleXpress reader.
/// </summary>
public static class Shuttle
{
    /// <summary>The first of the five buttons in the report's buttons word;
    /// button n is bit <c>Shuttle.FirstButtonBit + n</c>.</summary>
    public const int FirstButtonBit = 4;
    public const int ButtonCount = 5;

    /// <summary>
    /// Begin reading.
    /// </summary>
    public static void Start()
    {
        int n = Native.ShuttleStart();
        // Any negative start result is reported under -1, so the native value does not reach the
        // exception.
        if (n < 0)
            throw new EngineException("Starting the ShuttleXpress reader", -1);
    }

    public static void Stop() => Native.ShuttleStop();

    /// <summary>The controller's state now.</summary>
    public static unsafe ShuttleState Poll()
    {
        int n = Native.ShuttlePoll(out var s);
        if (n < 0)
            throw new EngineException("Reading the ShuttleXpress", n);
        var report = new ReadOnlySpan<byte>(s.LastReport, Math.Clamp(s.ReportLength, 0, 8)).ToArray();
        // The product is a NUL-terminated UTF-8 field, read as DeckLink reads its names.
        return new ShuttleState(s.Connected != 0, s.OpenResult, s.Ring, s.Jog, s.Buttons, s.Pressed,
            s.Reports, report, System.Runtime.InteropServices.Marshal.PtrToStringUTF8((nint)s.Product) ?? "");
    }
}
