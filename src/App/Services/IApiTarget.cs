namespace ProtonReplay.App.Services;

/// <summary>
/// What <see cref="ControlApi"/> may ask of the application.
/// </summary>
/// <remarks>
/// The server does not cut a clip or read a button. It passes on what it was asked, and each
/// action it carries has to mean what the matching button means. Keeping the two apart lets the
/// HTTP side be tested without a card.
/// </remarks>
public interface IApiTarget
{
    /// <summary>What the application can answer now.</summary>
    ApiState State();

    /// <summary>An event arrived: keep this much before and this much after it.</summary>
    ApiResult ClipAroundEvent(double? fromSeconds, double? toSeconds, double agoMs, string name);

    /// <summary>Keep everything from this many seconds ago to now.</summary>
    ApiResult ClipLastSeconds(double seconds, string name);

    /// <summary><c>in</c>, <c>out</c>, or <c>toggle</c>.</summary>
    ApiResult Mark(string which);
}
