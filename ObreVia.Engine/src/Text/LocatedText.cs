using System.Collections.Generic;

namespace ObreVia.Engine.Text;

/// <summary>
/// Pdfium text objects found for a target, plus the character ordinals those objects cover.
/// RemovedCharacters carries a per-ordinal count of the characters removed.
/// </summary>
internal sealed record LocatedText(
    List<nint> Objects,
    HashSet<int> Ordinals,
    int ObjectCount,
    Dictionary<int, int> RemovedCharacters);
