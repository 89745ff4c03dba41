using ProtonReplay.App.Models;

namespace ProtonReplay.App.Services;

/// <summary>
/// A point-in-time picture of the recorder and its clip directory, in the form
/// the API hands back. Plain data.
/// </summary>
public sealed record ApiState(bool Ready, bool OnAir,
    long Oldest, long Newest,
    double PhaseRate, double BufferSeconds,
    double FromSeconds, double ToSeconds,
    int Clips, string LastClip, string LastEvent);

/// <summary>
/// What a control endpoint did, as plain data like ApiState.
/// </summary>
public sealed record ApiResult(bool Ok, string Message,
    long In = -1, long Out = -1,
    double Seconds = 0, int WaitMs = 0,
    string Clip = null);
