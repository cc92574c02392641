using System;
using System.Collections.Generic;
using System.IO;

namespace ObreVia.Engine.Fonts;

/// <summary>
/// Styled font files keyed by (family, bold, italic). The engine ships the
/// liberation metric-compatible families for Arial / Times New Roman /
/// Courier New, so any document font can embed and subset.
/// </summary>
public sealed class FontLibrary
{
    public enum Family { Sans, Serif, Mono }

    public readonly record struct Style(Family Family, bool Bold = false, bool Italic = false);

    private readonly Dictionary<Style, byte[]> _files;

    /// <summary>
    /// App-supplied resolver for a style the library does not hold. It
    /// returns the face bytes, or null when it has none.
    /// </summary>
    public Func<string, Style, byte[]?>? Fallback { get; init; }

    /// <summary>
    /// Keeps the caller's dictionary itself, not a copy, so later changes to it show in lookups.
    /// </summary>
    public FontLibrary(Dictionary<Style, byte[]> files) => _files = files;

    /// <summary>Load all four faces of each family from a folder of the
    /// liberation TTFs. Faces whose file is missing are skipped, so a
    /// missing folder yields an empty library. The
    /// <paramref name="fallback"/> resolver is wired the same way the
    /// init-only setter would wire it.</summary>
    public static FontLibrary FromFolder(string folder, Func<string, Style, byte[]?>? fallback = null)
    {
        var dict = new Dictionary<Style, byte[]>();
        foreach (Family family in Enum.GetValues<Family>())
        foreach ((bool bold, bool italic) in new[] { (false, false), (true, false), (false, true), (true, true) })
        {
            string suffix = (bold, italic) switch
            {
                (true, true) => "BoldItalic",
                (true, false) => "Bold",
                (false, true) => "Italic",
                _ => "Regular"
            };
            // The enum name fills the file name, so Mono with bold only gives
            // "LiberationMono-Bold.ttf".
            string path = Path.Combine(folder, $"Liberation{family}-{suffix}.ttf");
            // File.Exists is false for a missing file or folder, so that face is skipped rather
            // than throwing.
            if (File.Exists(path)) dict[new Style(family, bold, italic)] = File.ReadAllBytes(path);
        }
        return new FontLibrary(dict) { Fallback = fallback };
    }

    /// <summary>
    /// Look up the face for a style: the exact face first, then the
    /// family's regular face, then the sans face of the same weight/slant,
    /// then sans regular.
    /// </summary>
    public byte[]? Data(Style style)
    {
        // The pattern also treats a stored null entry as absent, so lookup falls through.
        if (_files.GetValueOrDefault(style) is { } b) return b;
        if (_files.GetValueOrDefault(style with { Bold = false, Italic = false }) is { } reg) return reg;
        // Null only when neither the sans face of this weight and slant nor sans regular is held.
        return _files.GetValueOrDefault(style with { Family = Family.Sans })
               ?? _files.GetValueOrDefault(new Style(Family.Sans, false, false));
    }

    /// <summary>
    /// When true, Data returns null for every style.
    /// </summary>
    public bool IsEmpty => _files.Count == 0;
}
