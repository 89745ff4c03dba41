using System.Runtime.InteropServices;

namespace ProtonReplay.Engine;

/// <summary>
/// A DeckLink device as the native bridge describes it. <see cref="Index"/> is its position in
/// the bridge's enumeration; <see cref="PersistentId"/> is the identifier the driver reports for it.
/// </summary>
public sealed record DeckLinkDevice(
    int Index,
    string DisplayName,
    string ModelName,
    long PersistentId,
    int SubDeviceIndex,
    int SubDeviceCount,
    FourCC Profile,
    FourCC Duplex,
    VideoConnections Inputs,
    VideoConnections Outputs,
    DeviceCapabilities Flags,
    int MinPrerollFrames
);

public static class DeckLink
{
    /// <summary>The SDK version the native bridge reports, or "" when it reports none.</summary>
    public static string ApiVersion =>
        Marshal.PtrToStringUTF8(Native.DeckLinkVersion()) ?? "";

    public static IReadOnlyList<DeckLinkDevice> Devices()
    {
        // A count of zero or less skips the loop and yields an empty list.
        var count = Native.DeviceCount();
        var devices = new List<DeckLinkDevice>();

        // Index keeps the bridge's position, so when a device is skipped the Index values in the
        // list have a gap and differ from list positions.
        for (var index = 0; index < count; index++)
        {
            // A device the driver lists but will not describe is skipped rather than
            // reported as a blank entry.
            if (Native.DeviceInfoGet(index, out var info) == Native.Ok)
                devices.Add(ToDevice(index, info));
        }

        // A new list is built on every call; nothing is cached between calls.
        return devices;
    }

    /// <summary>
    /// The casts keep the raw integers, so bits the flag enums do not name pass through unchanged.
    /// </summary>
    private static unsafe DeckLinkDevice ToDevice(int index, Native.DeviceInfo info) =>
        new(
            Index: index,
            DisplayName: CString(info.DisplayName),
            ModelName: CString(info.ModelName),
            PersistentId: info.PersistentId,
            SubDeviceIndex: info.SubDeviceIndex,
            SubDeviceCount: info.SubDeviceCount,
            Profile: new FourCC(info.ProfileId),
            Duplex: new FourCC(info.Duplex),
            Inputs: (VideoConnections)info.InputConnections,
            Outputs: (VideoConnections)info.OutputConnections,
            Flags: (DeviceCapabilities)info.Flags,
            MinPrerollFrames: info.MinPrerollFrames
        );

    /// <summary>
    /// A NUL-terminated UTF-8 string inside the structure, copied into a .NET string at once,
    /// so nothing kept past this frame refers to the structure's buffer.
    /// </summary>
    private static unsafe string CString(byte* p) => Marshal.PtrToStringUTF8((nint)p) ?? "";
}
