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
}
