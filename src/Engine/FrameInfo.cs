namespace ProtonReplay.Engine;

/// <summary>Everything the engine reports about one video frame, plus its playback phase.</summary>
public readonly record struct FrameInfo(
    /// <summary>Index of the frame returned by the engine.</summary>
    long Index,
    /// <summary>Underlying capture frame number.</summary>
    long CaptureFrame,
    /// <summary>Playback phase.</summary>
    int Phase,
    int Width,
    int Height,
    int RowBytes,
    /// <summary>Pixel format reported by the engine.</summary>
    FourCC PixelFormat,
    /// <summary>Hardware capture time of the frame.</summary>
    long HwTimeUs,
    Timecode Timecode);
