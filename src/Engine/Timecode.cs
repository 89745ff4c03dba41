using System.Globalization;
using System.Runtime.InteropServices;

namespace ProtonReplay.Engine;

/// <summary>
/// A capture timecode: <see cref="Bcd"/> packs hh:mm:ss:ff (two BCD digits per field, hours in the top byte).
/// <c>0xFFFFFFFF</c> means "no timecode".
/// </summary>
/// <param name="Bcd">Packed hh:mm:ss:ff.</param>
[StructLayout(LayoutKind.Sequential)]
public readonly record struct Timecode(uint Bcd, byte Flags, byte Repeat)
{
    /// <summary>Whether the timecode is valid ("no timecode" when Bcd is all ones).</summary>
    public bool IsValid => Bcd != 0xFFFFFFFFu;

    /// <summary>"hh:mm:ss:ff", or "--:--:--:--" if not valid.</summary>
    public override string ToString()
    {
        if (!this.IsValid)
        {
            return "--:--:--:--";
        }

        // Each byte holds two BCD digits, tens in the high nibble, so byte 0x59 gives 5*10+9 = 59.
        static int Digits(uint v, int shift) => (int)((v >>> shift + 4 & 0xF) * 10 + (v >>> shift & 0xF));

        // Invariant culture keeps the text the same whatever the thread culture.
        return string.Create(CultureInfo.InvariantCulture,
            $"{Digits(this.Bcd, 24):00}:{Digits(this.Bcd, 16):00}:{Digits(this.Bcd, 8):00}:{Digits(this.Bcd, 0):00}");
    }
}
