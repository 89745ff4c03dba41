namespace ProtonReplay.Engine;

/// <summary>
/// A four-character code as the DeckLink interfaces use them for display modes and pixel
/// formats, packed into a 32-bit word.
/// </summary>
public readonly record struct FourCC(uint Value)
{
    public static readonly FourCC V210 = Parse("v210");

    /// <summary>The four characters, the first from the most significant byte; "-" for zero.</summary>
    public override string ToString()
    {
        // Zero prints as "-" rather than as four NUL characters.
        if (Value == 0)
            return "-";

        Span<char> letters = stackalloc char[4];
        // No mask here: shifting the uint right by 24 leaves only the top byte.
        letters[0] = (char)(Value >> 24);
        letters[1] = (char)((Value >> 16) & 0xff);
        letters[2] = (char)((Value >> 8) & 0xff);
        letters[3] = (char)(Value & 0xff);
        return new string(letters);
    }

    /// <summary>
    /// Four characters packed into the 32-bit word the SDK's FourCCs are, first character in
    /// the most significant byte.
    /// </summary>
    public static FourCC Parse(string s)
    {
        if (s.Length != 4)
            throw new ArgumentException($"A FourCC has four characters: '{s}'", nameof(s));

        // "v210" packs to 0x76323130, with 'v' in the top byte.
        return new FourCC(
            ((uint)s[0] << 24) | ((uint)s[1] << 16) | ((uint)s[2] << 8) | s[3]
        );
    }
}
