namespace ProtonReplay.Engine;

/// <summary>Processing state of one clip.</summary>
/// <remarks>
/// <c>Failed</c> is distinct from <c>Saving</c>. A controller can therefore tell a file that is
/// still being written from one that will never arrive.
/// </remarks>
public enum ClipState
{
    /// <summary>The write failed; the clip will not arrive at its requested path.</summary>
    Failed = -1,

    /// <summary>Still writing.</summary>
    Saving = 0,

    /// <summary>On the card.</summary>
    Saved = 1,
}
