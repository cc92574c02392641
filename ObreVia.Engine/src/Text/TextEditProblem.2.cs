namespace ObreVia.Engine.Text;

/// <summary>Why a text edit stopped, in the user's terms rather than in codes.</summary>
public enum TextEditProblem
{
    /// <summary>The original text is not what is printed there.</summary>
    NotMatched,

    /// <summary>The text shares a text object with other words.</summary>
    SharesLine,

    /// <summary>The text reaches past the page.</summary>
    ClipsContent,

    /// <summary>The page content changed between measuring and editing.</summary>
    PageChanged,

    /// <summary>The text lives inside a form XObject.</summary>
    InGraphic,

    /// <summary>The text is rotated.</summary>
    Angled,

    /// <summary>The text is interleaved with other runs in one text object.</summary>
    Joined,

    /// <summary>There is no glyph drawing mode to repaint with.</summary>
    Invisible,

    /// <summary>PDFium could not decode a single character to Unicode.</summary>
    NoUnicode,

    /// <summary>The new text could not be read back off the repainted page.</summary>
    ReadBack,

    /// <summary>The area changed by something other than the text.</summary>
    OtherText,

    /// <summary>Other pixels underlie the text.</summary>
    OtherPixels,

    /// <summary>The new text was not inked within the width the original text held.</summary>
    NotDrawn,
}
