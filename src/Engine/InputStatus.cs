namespace ProtonReplay.Engine;

/// <summary>
/// A snapshot of the engine's live input state.
/// </summary>
public readonly record struct InputStatus(
    bool Running,
    bool Signal,
    FourCC DisplayMode,
    FourCC PixelFormat,
    int Width,
    int Height,
    long FrameDuration,
    long TimeScale,
    Packing Packing,
    int Phases,
    FourCC DetectedColorspace,
    int DetectedEotf,
    int SlotWidth,
    int SlotHeight,
    int SlotRowBytes,
    bool MemoryLocked,
    ulong SlotCount,
    ulong SlotCapacity,
    ulong RingBytes,
    ulong EncodeLost,
    ulong DecodeFailed,
    ulong DecodeSlow,
    ulong DecodeWorstUs,
    ulong DiskSlots,
    ulong DiskWritten,
    ulong DiskLost,
    int DiskError,
    ulong FramesCaptured,
    ulong FramesDropped,
    ulong FramesNoSignal,
    ulong FormatChanges,
    long Newest,
    long Oldest)
{
    /// <summary>The capture rate. Zero when the rate is unknown.</summary>
    public double BaseRate => FrameDuration > 0 ? (double)TimeScale / FrameDuration : 0;

    /// <summary>The base rate multiplied by the number of phases.</summary>
    public double PhaseRate => BaseRate * Phases;

    /// <summary>How much history the window holds now, at <see cref="PhaseRate"/>.</summary>
    public double BufferedSeconds => Newest >= 0 && PhaseRate > 0 ? (Newest - Oldest + 1) / PhaseRate : 0;

    /// <summary>The color the engine read off the live stream: transfer 3 means BT.2020 HLG, a BT.2020
    /// colorspace means BT.2020, BT.601 or BT.709 means BT.709. <c>null</c> for anything else.</summary>
    public PreviewColor? DetectedColor
        => DetectedEotf == 3 ? PreviewColor.Bt2020Hlg
        : DetectedColorspace.Value == 0x32303230u ? PreviewColor.Bt2020
        : DetectedColorspace.Value is 0x72363031u or 0x72373039u ? PreviewColor.Bt709
        : null;
}

/// <summary>
/// An export codec.
/// </summary>
public readonly record struct ExportFormat(
    FourCC Codec,
    string Name,
    string Details,
    string Extension,
    double BitsPerPixel);
