/*
 * Picks the Avalonia font used to show a text block while editing. A font embedded in the document
 * is used if it loads; otherwise a bundled Liberation family is chosen with the block's bold and
 * italic flags. Separately, engine font faces are loaded from a fonts folder beside the app.
 */
using System.Collections.Concurrent;
using ObreVia.Engine.Fonts;
using ObreVia.Engine.Text;
using TextBlock = ObreVia.Engine.Text.TextBlock;
using Avalonia.Media;

namespace ObreVia.Viewer.Text;

internal static class EditTextFonts
{
	/// <summary>
	/// The folder is read lazily on the first Face call, and every later call shares that library.
	/// </summary>
	private static readonly Lazy<FontLibrary> Library = new Lazy<FontLibrary>((Func<FontLibrary>)(() => FontLibrary.FromFolder(Path.Combine(AppContext.BaseDirectory, "fonts"))));

	public const double Baseline = 0.905;

	public const double LineSpacing = 1.149;

	public static (FontFamily Family, FontWeight Weight, FontStyle Style) For(TextBlock block, byte[]? embedded = null)
	{
		if (embedded != null)
		{
			FontFamily val = DocumentFonts.Family(embedded);
			if (val != null)
			{
				// Weight and style stay normal here and are not taken from the block.
				return (Family: val, Weight: FontWeight.Normal, Style: FontStyle.Normal);
			}
		}
		// Any family other than Serif or Mono falls back to Sans.
		string text = (block.Style.Family switch
		{
			FontLibrary.Family.Serif => "Liberation Serif", 
			FontLibrary.Family.Mono => "Liberation Mono", 
			_ => "Liberation Sans", 
		});
		return (Family: new FontFamily("avares://ObreVia/Assets/Liberation#" + text), Weight: block.Style.Bold ? FontWeight.Bold : FontWeight.Normal, Style: block.Style.Italic ? FontStyle.Italic : FontStyle.Normal);
	}

	/// <summary>
	/// Returns null when the library has no data for the block's style.
	/// </summary>
	public static FontFace? Face(TextBlock block) => Library.Value.Data(block.Style) switch
	{
		{ } value => FontFace.Load(value), 
		_ => null, 
	};
}
