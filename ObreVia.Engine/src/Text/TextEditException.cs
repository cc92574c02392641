namespace ObreVia.Engine.Text;

/// <summary>
/// The engine's failure, structured so both ends carry their own words. <see cref="Reason"/> is
/// stable and what decisions key on; <see cref="Detail"/> is the engine's named verdict when it had
/// one, carried for diagnostics. The <see cref="Exception.Message"/> is engine-owned and English,
/// so an adapter should key off
/// <see cref="Kind"/>/<see cref="Detail"/> and present its own localized text, never show the message.
/// </summary>
public sealed class TextEditException : Exception
{
    /// <summary>
    /// The message is built from the kind, so callers pass no text of their own.
    /// </summary>
    public TextEditException(Reason kind, TextEditProblem? detail = null) : base(DefaultMessage(kind, detail))
    {
        Kind = kind;
        Detail = detail;
    }

    /// <summary>Which failure happened.</summary>
    public Reason Kind { get; }

    /// <summary>The engine's named verdict, when it had one; otherwise null — the <see cref="Reason"/>
    /// alone then says all the engine knows.</summary>
    public TextEditProblem? Detail { get; }

    /// <summary>
    /// Only NotEditable, VerificationFailed and any later reason fall through to the detail's name.
    /// When there is no detail, they get the generic text.
    /// </summary>
    private static string DefaultMessage(Reason kind, TextEditProblem? detail) => kind switch
    {
        Reason.UnsupportedCharacters => "The text has characters the available fonts cannot show.",
        Reason.DoesNotFit => "The new text needs more room than this text has.",
        Reason.Failed => "The text could not be changed.",
        _ => detail?.ToString() ?? "The text could not be changed.",
    };

    /// <summary>Why a region's text could not be changed — the engine's verdict, so each adapter shows
    /// its own words rather than a message carried across.</summary>
    public enum Reason
    {
        /// <summary>The region has nothing the engine can rewrite safely — including text the
        /// extractor read through a missing ToUnicode map, which it would write back wrong.</summary>
        NotEditable,

        /// <summary>The new text uses characters the region's fonts cannot show, and no embedded
        /// font is at hand to cover them.</summary>
        UnsupportedCharacters,

        /// <summary>The new text needs more room than the region's text was given — taller lines, or
        /// ink past the page edge.</summary>
        DoesNotFit,

        /// <summary>The rewritten page failed the engine's own check before saving.</summary>
        VerificationFailed,

        /// <summary>None of those: the document would not load, the page is unreachable, saving failed.
        /// See <see cref="TextEditException.Detail"/> for which.</summary>
        Failed,
    }
}
