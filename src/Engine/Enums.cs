namespace ProtonReplay.Engine;

/// <summary>
/// Format and display capabilities reported by the device.
/// </summary>
[Flags]
public enum DeviceCapabilities : uint
{
    /// <summary>No capabilities.</summary>
    None = 0,

    /// <summary>The device supports autonomous input format detection.</summary>
    FormatDetection = 1u << 0,

    /// <summary>The device supports internally keyed output.</summary>
    InternalKeying = 1u << 1,

    /// <summary>The device supports externally keyed output.</summary>
    ExternalKeying = 1u << 2,

    /// <summary>The device supports 4K QuadLink output.</summary>
    QuadLink = 1u << 3,

    /// <summary>The device supports SDI monitor output.</summary>
    MonitorOut = 1u << 4,

    /// <summary>The device supports reference input.</summary>
    ReferenceInput = 1u << 5,

    /// <summary>The device supports high-frame-rate timecode.</summary>
    HfrTimecode = 1u << 6,

    /// <summary>The device can capture.</summary>
    CanCapture = 1u << 7,

    /// <summary>The device can playback.</summary>
    CanPlayback = 1u << 8,
}

/// <summary>
/// SDI, HDMI, compression, and internal-loopback connection families.
/// </summary>
[Flags]
public enum VideoConnections : uint
{
    /// <summary>No connection.</summary>
    None = 0,

    /// <summary>SDI connector.</summary>
    Sdi = 1u << 0,

    /// <summary>HDMI connector.</summary>
    Hdmi = 1u << 1,

    /// <summary>Optical SDI connector.</summary>
    OpticalSdi = 1u << 2,

    /// <summary>Component analogue connector.</summary>
    Component = 1u << 3,

    /// <summary>Composite analogue connector.</summary>
    Composite = 1u << 4,

    /// <summary>S-Video analogue connector.</summary>
    SVideo = 1u << 5,

    /// <summary>Ethernet compression connector.</summary>
    Ethernet = 1u << 6,

    /// <summary>Optical-Ethernet compression connector.</summary>
    OpticalEthernet = 1u << 7,

    /// <summary>Internal loopback/keying path.</summary>
    Internal = 1u << 8,
}

/// <summary>Preview colour reference and transfer mapping.</summary>
public enum PreviewColor
{
    /// <summary>BT.709, SDR.</summary>
    Bt709 = 0,

    /// <summary>BT.2020, SDR or PQ.</summary>
    Bt2020 = 1,

    /// <summary>BT.2020 with HLG preview transfer.</summary>
    Bt2020Hlg = 2,
}

/// <summary>Display colour source selection.</summary>
public enum DisplayColorSpace
{
    /// <summary>sRGB.</summary>
    Srgb = 0,

    /// <summary>Display P3.</summary>
    DisplayP3 = 1,

    /// <summary>BT.709.</summary>
    Bt709 = 2,

    /// <summary>Native capture colour.</summary>
    Native = 3,
}

/// <summary>What an output shows.</summary>
public enum OutputSource
{
    /// <summary>Black.</summary>
    Black = 0,

    /// <summary>The live input.</summary>
    Live = 1,

    /// <summary>Replay.</summary>
    Replay = 2,
}

/// <summary>How a frame is spread over the links.</summary>
public enum Packing
{
    /// <summary>One link.</summary>
    Single = 0,

    /// <summary>Four quadrants.</summary>
    Quad = 1,

    /// <summary>Two-sample interleave.</summary>
    TwoSampleInterleave = 2,
}
