using System.Runtime.InteropServices;

namespace ProtonReplay.Engine;

/// <summary>
/// The state of a Contour ShuttleXpress jog/shuttle controller.
/// </summary>
/// <param name="Connected">True once a ShuttleXpress has been opened.</param>
/// <param name="OpenResult">The result of opening the device.</param>
/// <param name="Ring">The shuttle ring's position.</param>
/// <param name="Jog">Clickwheel detents reported this poll.</param>
/// <param name="Buttons">Raw button bits. Bits 4-8 are the five buttons.</param>
/// <param name="Pressed">Buttons newly down since the last poll.</param>
/// <param name="Reports">Input reports that changed the state.</param>
/// <param name="LastReport">The last input report.</param>
/// <param name="Product">The product string, or empty.</param>
[StructLayout(LayoutKind.Sequential)]
public readonly record struct ShuttleState(
    bool Connected,
    int OpenResult,
    int Ring,
    int Jog,
    uint Buttons,
    uint Pressed,
    uint Reports,
    byte[] LastReport,
    string Product)
{
    /// <summary>
    /// True when opening the device was refused as not permitted
    /// (0xE00002E2, kIOReturnNotPermitted).
    /// </summary>
    public bool NotPermitted => OpenResult == unchecked((int)0xE00002E2);
}
