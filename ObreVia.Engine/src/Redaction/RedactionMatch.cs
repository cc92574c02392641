/*
 * Records carrying one search hit with its page, range, text and rectangles, and the query of
 * words and categories to search for.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObreVia.Engine.Redaction;

/// <summary>One occurrence of the searched text, with the rectangles to cover.</summary>
public sealed record RedactionMatch(int Page, CharRange Range, string Text, RedactionFind Kind, IReadOnlyList<PdfRect> Rects);

/// <summary>What to search for.</summary>
public sealed record RedactionQuery(IReadOnlyList<string> Words, IReadOnlySet<RedactionFind> Kinds)
{
    /// <summary>
    /// An empty Kinds set also counts as empty, since All is true on no elements.
    /// </summary>
    public bool IsEmpty => Words.Count == 0 && Kinds.All(kind => kind == RedactionFind.None);

    /// <summary>
    /// Splits on commas, semicolons and line breaks, trims, drops blanks and removes
    /// case-insensitive repeats: "Ann, ann;Bob" gives Ann and Bob; null gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> SplitWords(string text) =>
        [
            .. (text ?? "").Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct(StringComparer.OrdinalIgnoreCase),
        ];
}
