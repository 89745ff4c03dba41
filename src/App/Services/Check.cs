/*
 * Holds one health-check line as a name, a state, a detail and an optional fix, and maps its state
 * to a text mark for logs and a hex colour for the UI.
 */
namespace ProtonReplay.App.Services;

/// <summary>
/// The switches below treat Bad, and any value outside these four, the same way: the cross mark and
/// red.
/// </summary>
public enum CheckState { Good, Warn, Info, Bad }

/// <summary>One line of the health check.</summary>
/// <param name="Fix">What to do when this line is not Good. Empty when there is nothing to do.</param>
public readonly record struct Check(string Name, CheckState State, string Detail, string Fix = "")
{
    /// <summary>Text mark for logs, since a log has no colours.</summary>
    public string Mark => State switch
    {
        CheckState.Good => "✓",
        CheckState.Warn => "!",
        CheckState.Info => "·",
        _ => "✗",
    };

    /// <summary>Colour for the UI mark, as hex, so the service stays UI-free.</summary>
    public string Tone => State switch
    {
        CheckState.Good => "#4caf50",
        CheckState.Warn => "#e0a030",
        CheckState.Info => "#8a8a94",
        _ => "#e05050",
    };
}
