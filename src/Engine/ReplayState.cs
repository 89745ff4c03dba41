namespace ProtonReplay.Engine;

/// <summary>Snapshot of the transport: nominal speed/position, the clip the head is on, the chosen loop, and live mode.</summary>
public readonly record struct ReplayState(
    double Position,
    double Speed,
    int Clip,
    bool Loop,
    long ClipFrames,
    bool FollowLive);
