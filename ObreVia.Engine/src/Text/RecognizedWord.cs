namespace ObreVia.Engine.Text;

/// <summary>
/// A word read off a picture of a page: its text, the two ends of its baseline in page space and
/// the height of its glyphs.
/// </summary>
public sealed record RecognizedWord(string Text, PdfPoint Start, PdfPoint End, double Height);
