using System;

namespace ObreVia.Engine;

/// <summary>
/// A color in PDF space: sRGB, alpha 0..1.
/// </summary>
public readonly record struct Rgba(double Red, double Green, double Blue, double Alpha = 1.0)
{
    public static readonly Rgba Black = new(0, 0, 0, 1);
    public static readonly Rgba White = new(1, 1, 1, 1);

    /// <summary>
    /// Channels are clamped to 0..1 before scaling, so out-of-range values saturate at 0 or 255
    /// rather than wrapping.
    /// </summary>
    public (uint r, uint g, uint b, uint a) Bytes => (ToByte(Red), ToByte(Green), ToByte(Blue), ToByte(Alpha));

    /// <summary>
    /// 0.5 scales to 127.5 and Math.Round's default banker's rounding gives 128.
    /// </summary>
    private static uint ToByte(double value) => (uint)Math.Round(Math.Clamp(value, 0.0, 1.0) * 255.0);

    /// <summary>
    /// Inputs above 255 are not clamped and produce channels above 1.
    /// </summary>
    public static Rgba FromBytes(uint r, uint g, uint b, uint a = 255) =>
        new(r / 255.0, g / 255.0, b / 255.0, a / 255.0);
}

/// <summary>
/// One color per UI swatch, so every tool draws the same ink.
/// </summary>
public static class Palette
{
    public static readonly Rgba Yellow = new(1.0, 0.85, 0.10, 1.0);
    public static readonly Rgba Green = new(0.20, 0.80, 0.40, 1.0);
    public static readonly Rgba Blue = new(0.20, 0.50, 1.00, 1.0);
    public static readonly Rgba Pink = new(1.00, 0.40, 0.65, 1.0);
    public static readonly Rgba Red = new(0.92, 0.20, 0.18, 1.0);
    public static readonly Rgba Black = new(0.08, 0.08, 0.10, 1.0);
    public static readonly Rgba Ink = new(0.05, 0.15, 0.40, 1.0);

    /// <summary>
    /// Swatch order as presented; Ink comes before Black here.
    /// </summary>
    public static readonly Rgba[] All = { Yellow, Green, Blue, Pink, Red, Ink, Black };

    /// <summary>
    /// True when the summed RGB channel difference is under 0.05; alpha is
    /// ignored and a missing color never matches.
    /// </summary>
    public static bool Matches(Rgba a, Rgba? b)
        => b is { } c
        && Math.Abs(a.Red - c.Red) + Math.Abs(a.Green - c.Green) + Math.Abs(a.Blue - c.Blue) < 0.05;
}
