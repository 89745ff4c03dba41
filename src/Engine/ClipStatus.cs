using System.Runtime.InteropServices;

namespace ProtonReplay.Engine;

/// <summary>What a clip is carrying.</summary>
[StructLayout(LayoutKind.Sequential)]
public readonly record struct ClipStatus(
    long Frames,
    long Written,
    long Lost,
    ClipState State,
    int Error,
    int Width,
    int Height,
    int RowBytes,
    FourCC PixelFormat,
    double PhaseRate);
