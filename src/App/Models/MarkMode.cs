namespace ProtonReplay.App.Models;

/// <summary>Which picture Mark reads: Auto follows the transport, OnAir follows what is on air,
/// Live and Clip fix the side.</summary>
public enum MarkMode
{
    Auto,
    OnAir,
    Live,
    Clip,
}
