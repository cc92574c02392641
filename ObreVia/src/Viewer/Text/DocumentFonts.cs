using System.Collections.Concurrent;
using System.Security.Cryptography;
using ObreVia.Document;
using ObreVia.Engine;
using Avalonia.Media;
using Avalonia.Media.Fonts;

namespace ObreVia.Viewer.Text;

/// <summary>
/// Font collection exposing each PDF's embedded fonts as Typeface entries.
/// Registered with the global FontManager so the document's original fonts
/// can be found by family name.
/// </summary>
internal sealed class DocumentFonts : FontCollectionBase
{
	private static readonly Uri CollectionKey = new("fonts:ObreViaDocumentFonts");
	private static readonly Dictionary<string, FontFamily?> Known = new();
	private static DocumentFonts? s_shared;

	public override Uri Key => CollectionKey;

	public static FontFamily? Family(byte[] data)
	{
		// Keyed by content hash, so identical font bytes register once however many times they are
		// seen.
		string text = Convert.ToHexString(SHA256.HashData(data));
		if (Known.TryGetValue(text, out var value))
		{
			return value;
		}
		FontFamily val = null;
		try
		{
			// The collection is created and added to the global FontManager on first use only.
			if (s_shared == null)
			{
				s_shared = new DocumentFonts();
				FontManager.Current.AddFontCollection(s_shared);
			}
			if (s_shared!.TryAddGlyphTypeface(new MemoryStream(data), out var typeface) && typeface != null)
			{
				// The family is addressed inside this collection by its key plus "#" and the
				// parsed family name.
				val = new FontFamily(CollectionKey, "#" + typeface.FamilyName);
			}
		}
		catch
		{
		}
		// Failures are stored as null too, so unreadable data is not parsed again.
		Known[text] = val;
		return val;
	}
}
