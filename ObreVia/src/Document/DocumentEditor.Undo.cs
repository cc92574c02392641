using System.Collections.Generic;
using ObreVia.Engine;
using ObreVia.Engine.Fonts;
using ObreVia.Engine.Text;

using ObreVia.Resources;
using ObreVia.Sign;

namespace ObreVia.Document;

public sealed partial class DocumentEditor
{
    /// <summary>
    /// What a change amounts to, for bringing the viewer up to date afterwards: only the
    /// pages that changed, or the whole document.
    /// </summary>
    public abstract record Change
    {
        /// <summary>Annotations, text lines or other marks on these pages.</summary>
        public sealed record OfPages(IReadOnlyCollection<int> Pages) : Change;
        /// <summary>The page layout and count; every page is drawn again.</summary>
        public sealed record Structure : Change;
        /// <summary>Pages added, removed or moved.</summary>
        public sealed record Order : Change;
    }

    /// <summary>
    /// The file as it stood before a change, and whether it was still the file the
    /// document was read from. Held in memory.
    /// </summary>
    private sealed record Snapshot(byte[] Data, bool IsPristine);
}
