namespace ProtonReplay.Engine;

/// <summary>Snapshot of the output scheduler.</summary>
public readonly record struct OutputStatus(
    OutputSource Source,
    FourCC DisplayMode,
    int LivePhase,
    /// <summary>Frames currently scheduled / in flight.</summary>
    uint Buffered,
    ulong FramesCompleted,
    ulong FramesLate,
    ulong FramesDropped,
    ulong FramesBlack,
    ulong ScheduleErrors,
    long ShownIndex);
