namespace ProtonReplay.App.Models;

/// <summary>Where clips are kept; the settings list shows them in this order, by index.</summary>
public enum ClipStorage
{
    Ram = 0,
    Disk = 1,
}
