namespace ObreVia.Engine.Redaction;

/// <summary>One hit of the search: where it is on its page.</summary>
/// <param name="Page">Zero based.</param>
/// <param name="Range">Characters, in <see cref="PdfDocument.Extract"/> coordinates.</param>
/// <param name="Rects">On screen order, so a hit spanning a line end is several rectangles.</param>
/// <param name="Kind">What was looked for; what was found is <see cref="Text"/>.</param>
public sealed record RedactionCandidate(int Page, CharRange Range, string Text, SensitiveKind Kind, IReadOnlyList<PdfRect> Rects);

/// <summary>
/// What a redaction pass would catch, found the way the redactor found it: one page of <see cref="PdfDocument.Extract"/>, so the same
/// characters on the same indices, the same wording also covering characters that are not in the file and leaving out ones that are.
/// </summary>
public static class RedactionSearch
{
	/// <summary>Every pattern this program reports, found on its own so each hit can be ticked on its own.</summary>
	public static readonly SensitiveKind[] Kinds = [SensitiveKind.Email, SensitiveKind.Phone, SensitiveKind.Url, SensitiveKind.Iban, SensitiveKind.Card];

	/// <summary>The terms the search field was given, separated by commas, semicolons or the ends of lines.</summary>
	public static List<string> Terms(string query) => [.. query.Split([',', ';', '\n', '\r', '\u2028', '\u2029'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];

	/// <summary>
	/// The search the app runs: the query's words with its options (<see cref="RedactionFind.Case"/>, whole
	/// <see cref="RedactionFind.Words"/>, any <see cref="RedactionFind.Digits"/>) and the categories it asks for, as matches of those
	/// categories.
	/// </summary>
	public static List<RedactionMatch> Find(PdfDocument document, int page, RedactionQuery query) =>
	[
		.. Find(document, page, string.Join('\n', query.Words), query.Kinds.Select(RedactionFinds.Pattern).OfType<SensitiveKind>().ToHashSet(),
				query.Kinds.Contains(RedactionFind.Case), query.Kinds.Contains(RedactionFind.Words), query.Kinds.Contains(RedactionFind.Digits))
			.Select(hit => new RedactionMatch(hit.Page, hit.Range, hit.Text, RedactionFinds.Of(hit.Kind) ?? RedactionFind.Words, hit.Rects)),
	];

	/// <summary>
	/// Every hit on the page, the word search first (what was typed is what is wanted) then every checked pattern between words, each
	/// to the rectangles it is drawn with. Overlaps resolve in favour of the word search. The options are those of
	/// <see cref="SensitiveText.FindWords"/>.
	/// </summary>
	public static List<RedactionCandidate> Find(PdfDocument document, int page, string words, IReadOnlySet<SensitiveKind> kinds,
		bool matchCase = false, bool wholeWords = false, bool anyDigit = false)
	{
		List<RedactionCandidate> candidates = [];
		int count = document.CharacterCount(page);
		if (count <= 0)
		{
			return candidates;
		}

		string text = document.Text(page, new CharRange(0, count));
		if (text.Length != count)
		{
			return candidates; // unmatchable indices would draw marks nowhere that could be read back
		}

		List<SensitiveMatch> hits = [];
		foreach (string word in Terms(words))
		{
			foreach (SensitiveMatch match in SensitiveText.FindWords(word, text, matchCase, wholeWords, anyDigit))
			{
				// Ranges are half-open, so 2..5 and 5..8 touch without overlapping. On overlap,
				// the earlier term keeps the hit.
				if (!hits.Any(m => m.Start < match.End && match.Start < m.End))
				{
					hits.Add(match);
				}
			}
		}

		if (kinds.Count > 0) // never over what the typed terms already matched, so every hit has one checkbox only
		{
			int position = 0;
			while (position < text.Length)
			{
				// Between the line ends, so a match can never span one: an address at the end of one line and a number at the start of the next are two facts next to each other, not one.
				int end = text.IndexOfAny(['\r', '\n'], position);
				if (end < 0)
				{
					end = text.Length;
				}

				if (end > position)
				{
					foreach (SensitiveMatch match in SensitiveText.Find(text[position..end], kinds))
					{
						// Segment offsets become page offsets: a match at 3..10 in a segment
						// starting at 40 becomes 43..50.
						SensitiveMatch placed = match with { Start = match.Start + position, End = match.End + position };
						if (!hits.Any(m => m.Start < placed.End && placed.Start < m.End))
						{
							hits.Add(placed);
						}
					}
				}

				// This skips one line-end character. The second of a \r\n pair gives an empty
				// segment, which the check above passes over.
				position = end + 1;
			}
		}

		// Sorted by start, so hits come back in page order whichever search found them.
		foreach (SensitiveMatch match in hits.OrderBy(m => m.Start))
		{
			CharRange range = new(match.Start, match.End - match.Start);
			List<PdfRect> rects = document.TextRects(page, range);
			// Only the displayed text collapses whitespace runs to single spaces. The range still
			// covers the original characters.
			string shown = string.Join(' ', match.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
			// A hit with no rectangles has nothing to tick on screen and is dropped.
			if (rects.Count > 0)
			{
				candidates.Add(new(page, range, shown, match.Kind, rects));
			}
		}

		return candidates;
	}
}
