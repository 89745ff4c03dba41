namespace ProtonReplay.App.Models;

/// <summary>How the previews read the source's colours: Auto takes what the stream reports.</summary>
public enum PreviewColorMode
{
    Auto,
    Bt709,
    Bt2020,
    Bt2020Hlg,
}
