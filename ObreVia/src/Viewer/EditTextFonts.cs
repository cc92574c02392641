using System;
using ObreVia.Engine.Fonts;
using ObreVia.Engine.Text;
using TextBlock = ObreVia.Engine.Text.TextBlock;
using Avalonia.Media;
using Avalonia.Media.Fonts;
using Avalonia.Platform;
using SkiaSharp;

namespace ObreVia.Viewer;

/// <summary>The typefaces a text block is edited in, matched to how the page showed it.</summary>
/// <remarks>
/// A face embedded in the document is used when it can be drawn; otherwise the bundled Liberation
/// face that matches the block's family, weight, and posture.
/// </remarks>
static class EditTextFonts {
   /// <summary>The fonts that come with the app, read from its folder once.</summary>
   static readonly Lazy<FontLibrary> Library = new(() =>
      FontLibrary.FromFolder(System.IO.Path.Combine(AppContext.BaseDirectory, "fonts")));

   /// <summary>The family, weight, and posture the block was drawn in, falling back to Liberation.</summary>
   public static (FontFamily Family, FontWeight Weight, FontStyle Posture) For(TextBlock block, byte[]? embedded = null) {
      // An embedded face is tried first, and only one the registry accepts is used; any other
      // falls through to the bundled family.
      if (embedded is not null) {
         var family = DocumentFonts.Family(embedded);
         if (family is not null) {
            // The bytes carry the weight and the posture too, so they are left to them rather than
            // asked for a second time and guessed at.
            return (family, FontWeight.Normal, FontStyle.Normal);
         }
      }
      // Any family other than serif or mono is shown in the sans face, so an unknown style still
      // gets a drawable font.
      var name = block.Style.Family switch {
         FontLibrary.Family.Serif => "Liberation Serif",
         FontLibrary.Family.Mono => "Liberation Mono",
         _ => "Liberation Sans",
      };
      // The bundled faces carry no weight or posture of their own choosing, so bold and italic are
      // asked for from the block's style.
      return (new FontFamily($"avares://ObreVia/Assets/Liberation#{name}"),
         block.Style.Bold ? FontWeight.Bold : FontWeight.Normal,
         block.Style.Italic ? FontStyle.Italic : FontStyle.Normal);
   }

   /// <summary>The face itself, for the layout to measure the words in.</summary>
   public static FontFace? Face(TextBlock block) {
      // A style with no matching file in the library gives no face, and the layout has to do
      // without one.
      var bytes = Library.Value.Data(block.Style);
      return bytes is null ? null : FontFace.Load(bytes);
   }

   /// <summary>Where the first line's baseline sits, as a share of its font's height.</summary>
   public const double Baseline = 0.905;

   /// <summary>One line's height, as a multiple of the font's size.</summary>
   public const double LineSpacing = 1.149;
}

/// <summary>Fonts embedded in the document, so editing keeps the face the text was set in.</summary>
/// <remarks>
/// Avalonia draws with its own registry, and a typeface read from outside it cannot be used, so the
/// bytes are added there once and the text is shown in them. A face that cannot be added is left out,
/// and the text keeps the bundled face instead.
/// </remarks>
sealed class DocumentFonts : FontCollectionBase {
   /// <inheritdoc/>
   public override Uri Key => CollectionKey;

   /// <summary>
   /// The collection is found again by this key, so the families made below stay valid only while
   /// it is unchanged.
   /// </summary>
   static readonly Uri CollectionKey = new("fonts:ObreViaDocumentFonts");
   static DocumentFonts? s_shared;
   /// <summary>
   /// Keyed by content hash, so the same font embedded twice or in two documents is added once;
   /// failures are remembered as null and not retried.
   /// </summary>
   static readonly Dictionary<string, FontFamily?> Known = [];

   /// <summary>The family the bytes were added under, <see langword="null"/> for one that is not drawable.</summary>
   public static FontFamily? Family(byte[] data) {
      var key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data));
      if (Known.TryGetValue(key, out var known)) {
         return known;
      }
      FontFamily? family = null;
      try {
         // The collection is registered with the font manager on first use, before any typeface is
         // added to it.
         if (s_shared is null) {
            s_shared = new();
            Avalonia.Media.FontManager.Current.AddFontCollection(s_shared);
         }
         if (s_shared.TryAddGlyphTypeface(new System.IO.MemoryStream(data), out var typeface) && typeface is not null) {
            family = new FontFamily(CollectionKey, "#" + typeface.FamilyName);
         }

      } catch {
         // A face that refuses to load keeps the bundled one instead.
      }
      // The result is cached even when null, so a font that failed to load is not parsed again on
      // every edit.
      Known[key] = family;
      return family;
   }
}
