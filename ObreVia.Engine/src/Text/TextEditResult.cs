using ObreVia.Engine.Fonts;

namespace ObreVia.Engine.Text;

/// <summary>
/// The text a text edit writes, the bounds of the existing ink it covers, and whether the original
/// font was substituted.
/// </summary>
public sealed record TextEditResult(byte[] Data, PdfRect Bounds, bool SubstitutedFont);
