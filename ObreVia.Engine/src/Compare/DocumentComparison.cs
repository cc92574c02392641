using System.Text;
using ObreVia.Engine.Pdfium;

namespace ObreVia.Engine.Compare;

/// <summary>
/// Компаратор документов: что изменилось текстом, что визуально, какие
/// страницы соответствуют друг другу.
///
/// Текст читается посимвольно из текстового слоя pdfium и режется на слова;
/// слова двух документов сравниваются как последовательности. Страницы без
/// текста сравниваются по картинке.
/// </summary>
public sealed class DocumentComparison
{
    /// <summary>
    /// Отпечаток страницы без текста: сетка 24х32 ячеек. По нему
    /// сопоставляются страницы, на которых нет текста.
    /// </summary>
    private const int SignatureWidth = 24, SignatureHeight = 32;

    /// <summary>
    /// Размер большей стороны страницы в пикселях при сравнении графики.
    /// </summary>
    public const int VisualPixels = 1000;

    /// <summary>
    /// Удалённый кусок из трёх слов и длиннее может стать перемещением;
    /// меньшие куски остаются правками.
    /// </summary>
    public const int MinMovedWords = 3;

    public required IReadOnlyList<DocumentChange> Changes { get; init; }
    public required IReadOnlyList<PagePair> Pages { get; init; }
    public required int OriginalPageCount { get; init; }
    public required int RevisedPageCount { get; init; }

    private readonly record struct DocWord(int Page, int Start, int End, string Text, string Key);

    /// <summary>
    /// Сравнение двух документов целиком. При отмене бросает
    /// OperationCanceledException; progress даётся в диапазоне 0..1.
    /// </summary>
    public static DocumentComparison Compare(
        PdfDocument original, PdfDocument revised,
        CancellationToken cancel = default, IProgress<double>? progress = null)
    {
        // Every progress step is also a cancellation point.
        void Report(double share) { cancel.ThrowIfCancellationRequested(); progress?.Report(Math.Clamp(share, 0, 1)); }

        var pagesA = original.PageCount;
        var pagesB = revised.PageCount;
        // The minimum of 1 avoids a division by zero when both documents have no pages.
        var reading = Math.Max(1, pagesA + pagesB); // чтение текста — первые 40% шкалы
        var done = 0;

        var wordsA = new List<DocWord>();
        var wordsB = new List<DocWord>();
        var textA = new bool[pagesA];
        var textB = new bool[pagesB];
        for (var i = 0; i < pagesA; i++)
        {
            textA[i] = AddWords(original, i, wordsA);
            Report(0.4 * ++done / reading);
        }
        for (var j = 0; j < pagesB; j++)
        {
            textB[j] = AddWords(revised, j, wordsB);
            Report(0.4 * ++done / reading);
        }

        // Каждый ключ слова получает свой номер: дальше сравнение идёт по
        // целым числам независимо от длины слова.
        var ids = new Dictionary<string, int>(StringComparer.Ordinal);
        // The right side is read before the entry is stored, so ids run from 0 upward in order of
        // first appearance. Equal keys share one id even if their texts differ.
        int Intern(string key) => ids.TryGetValue(key, out var id) ? id : ids[key] = ids.Count;
        var a = wordsA.Select(w => Intern(w.Key)).ToArray();
        var b = wordsB.Select(w => Intern(w.Key)).ToArray();

        // Сравнение последовательностей слов.
        var runs = SequenceDiff.Diff(a, b, 3000);

        // Границы правок выравниваются с учётом того, какие куски — слова,
        // а какие — только знаки препинания.
        runs = SequenceDiff.Slide(runs, a, b, wordsA.Select(w => IsWord(w.Text)).ToList(), wordsB.Select(w => IsWord(w.Text)).ToList());
        // Очистка мелких совпадений между правками с учётом длин слов.
        runs = SequenceDiff.Cleanup(runs, wordsA.Select(w => w.Text.Length).ToList(), wordsB.Select(w => w.Text.Length).ToList());
        Report(0.5);

        // Сколько общих слов у каждой пары страниц.
        var shared = new Dictionary<(int, int), int>();
        foreach (var run in runs.Where(run => run.Kind == SequenceDiff.Kind.Equal))
            for (var offset = 0; offset < run.OldCount; offset++)
            {
                // Equal runs have the same length on both sides, so one offset walks both word
                // lists.
                var pair = (wordsA[run.OldStart + offset].Page, wordsB[run.NewStart + offset].Page);
                shared[pair] = shared.GetValueOrDefault(pair) + 1;
            }

        var signaturesA = Signatures(original, textA, cancel);
        var signaturesB = Signatures(revised, textB, cancel);
        Report(0.6);

        /// Вес пары страниц: число общих слов, а для страниц без общих слов —
        /// близость отпечатков (0, если отпечатки далеки или их нет).
        int Weight(int i, int j)
        {
            // Any shared word decides the weight. Signatures count only for pairs with no shared
            // word, and only textless pages have signatures.
            if (shared.TryGetValue((i, j), out var words)) return words;
            if (!signaturesA.TryGetValue(i, out var signatureA) || !signaturesB.TryGetValue(j, out var signatureB))
                return 0;
            var diff = VisualDiff.Distance(signatureA, signatureB);
            // Distances from 0 up to 0.5 map to weights 101 down to 1: a distance of 0 gives 101,
            // 0.25 gives 51, and 0.5 or more gives 0, so that pair is never matched on looks
            // alone.
            return diff < 0.5 ? 1 + (int)Math.Round(100 * (1 - diff / 0.5)) : 0;
        }

        var pages = Align(pagesA, pagesB, Weight, textA, textB);

        // Правки раскладываются по парам страниц: сначала по странице
        // новой стороны, иначе по странице исходной.
        var collected = new List<(int Page, int Order, DocumentChange Change)>();
        var byOriginal = new Dictionary<int, int>();
        var byRevised = new Dictionary<int, int>();
        for (var i = 0; i < pages.Count; i++)
        {
            if (pages[i].Original is { } o) byOriginal[o] = i;
            if (pages[i].Revised is { } v) byRevised[v] = i;
        }
        int FirstPair(ChangeSide? second, ChangeSide? first)
        {
            if (second is { Page: >= 0 } && byRevised.TryGetValue(second.Page, out var pair)) return pair;
            if (first is { Page: >= 0 } && byOriginal.TryGetValue(first.Page, out pair)) return pair;
            return 0;
        }

        var order = 0;
        var hunks = SequenceDiff.Hunks(runs);
        // Подвижка = вырезка + вставка: удаление и вставка одного и того же
        // куска превращаются в одну правку "moved".
        var moves = Moves(hunks, a, b, wordsA, wordsB);
        var moved = new HashSet<int>(moves.Values);
        for (var h = 0; h < hunks.Count; h++)
        {
            cancel.ThrowIfCancellationRequested();
            // The removal half of a move is skipped here. The move is reported once, at the
            // position of its insertion.
            if (moved.Contains(h)) continue;
            var (startA, removed, startB, added) = hunks[h];

            var kind = removed > 0 && added > 0 ? ChangeKind.Modified : removed > 0 ? ChangeKind.Removed : ChangeKind.Added;
            if (moves.TryGetValue(h, out var revisedHunk))
            {
                (startA, removed, _, _) = hunks[revisedHunk];
                kind = ChangeKind.Moved;
            }

            var from = removed > 0 ? Side(original, wordsA, startA, removed) : Anchor(original, wordsA, startA);
            var to = added > 0 ? Side(revised, wordsB, startB, added) : Anchor(revised, wordsB, startB);
            // Anchor can return null for a side without words. The other side is then used, and if
            // neither maps to a pair the change goes to the first pair.
            var pair = FirstPair(to, from);
            collected.Add((pair, order++, new DocumentChange(kind, from, to, false)));
        }

        // Страничные эффекты, пара за парой: графика сравнивается на парах
        // страниц без текста, а страница без текста и без пары помечается
        // целиком.
        Report(0.7);
        // This count must use the same three conditions as the loop below so progress reaches its
        // end. The minimum of 1 avoids a division by zero.
        var pairsTotal = Math.Max(1, pages.Count(pair => pair.Visual
            || (pair.Original is { } o && !textA[o] && pair.Revised is null)
            || (pair.Revised is { } v && !textB[v] && pair.Original is null)));
        var paired = 0;
        for (var p = 0; p < pages.Count; p++)
        {
            var pair = pages[p];
            if (pair.Visual && pair.Original is { } i && pair.Revised is { } j)
            {
                foreach (var region in ComparePictures(original, i, revised, j))
                {
                    var from = FromFraction(original, i, region.Original);
                    var to = FromFraction(revised, j, region.Revised);
                    collected.Add((p, order++, new DocumentChange(region.Kind, new ChangeSide([new PageArea(i, from)], "", false),
                        new ChangeSide([new PageArea(j, to)], "", false), true)));
                }
                Report(0.7 + 0.3 * ++paired / pairsTotal);
            }
            else if (pair.Original is { } o && !textA[o] && pair.Revised is null)
            {
                collected.Add((p, order++, new DocumentChange(ChangeKind.Removed,
                    new ChangeSide([new PageArea(o, WholePage(original, o))], "", false), null, true)));
                Report(0.7 + 0.3 * ++paired / pairsTotal);
            }
            else if (pair.Revised is { } v && !textB[v] && pair.Original is null)
            {
                collected.Add((p, order++, new DocumentChange(ChangeKind.Added,
                    null, new ChangeSide([new PageArea(v, WholePage(revised, v))], "", false), true)));
                Report(0.7 + 0.3 * ++paired / pairsTotal);
            }
        }
        Report(1);

        var changes = new DocumentComparison
        {
            Changes = collected.OrderBy(change => change.Page).ThenBy(change => change.Order).Select(change => change.Change).ToList(),
            Pages = pages,
            OriginalPageCount = pagesA,
            RevisedPageCount = pagesB,
        };
        return changes;
    }

    /// <summary>
    /// Перемещения среди правок: ключ — индекс чистой вставки, значение —
    /// индекс чистого удаления с тем же содержимым.
    ///
    /// Удаление учитывается, если в нём не меньше <see cref="MinMovedWords"/>
    /// слов; одинаковые удаления раздаются вставкам по порядку, каждое не
    /// более одного раза.
    /// </summary>
    private static Dictionary<int, int> Moves(
        List<(int StartA, int RemovedCount, int StartB, int AddedCount)> hunks,
        int[] a, int[] b, List<DocWord> wordsA, List<DocWord> wordsB)
    {
        var result = new Dictionary<int, int>();
        var sources = new Dictionary<string, Queue<int>>(StringComparer.Ordinal);
        for (var h = 0; h < hunks.Count; h++)
        {
            var (startA, removed, _, added) = hunks[h];
            // Only pure removals with at least MinMovedWords content words can be sources.
            // Punctuation-only words are not counted.
            if (added > 0 || Words(wordsA, startA, removed) < MinMovedWords) continue;
            // Keys are word ids joined with commas, so an insertion matches only an identical id
            // sequence.
            var key = string.Join(',', a.Skip(startA).Take(removed));
            if (!sources.TryGetValue(key, out var queue)) sources[key] = queue = [];
            queue.Enqueue(h);
        }
        if (sources.Count == 0) return result;

        for (var h = 0; h < hunks.Count; h++)
        {
            var (_, removed, startB, added) = hunks[h];
            // Only pure insertions can be move targets.
            if (removed > 0 || added == 0) continue;
            var key = string.Join(',', b.Skip(startB).Take(added));
            // Identical removals are handed out first in, first out, each to one insertion at
            // most.
            if (sources.TryGetValue(key, out var queue) && queue.Count > 0)
                result[h] = queue.Dequeue();
        }
        return result;
    }

    /// <summary>Число слов в диапазоне; чистые знаки препинания не считаются.</summary>
    private static int Words(List<DocWord> words, int start, int count)
    {
        var n = 0;
        for (var i = start; i < start + count; i++) if (IsWord(words[i].Text)) n++;
        return n;
    }

    /// <summary>
    /// Контент-слово: есть хотя бы одна буква или цифра.
    /// </summary>
    private static bool IsWord(string text)
    {
        foreach (var rune in text.EnumerateRunes())
            if (Rune.IsLetterOrDigit(rune)) return true;
        return false;
    }

    /// <summary>
    /// Добавляет слова одной страницы; возвращает, есть ли на странице текст.
    /// </summary>
    private static bool AddWords(PdfDocument document, int page, List<DocWord> into)
    {
        var words = PageWords(document, page);
        foreach (var word in words)
            into.Add(new DocWord(page, word.Start, word.End, word.Text, word.Key));
        // A page whose text layer yields no words counts as textless and is later compared by
        // picture.
        return words.Count > 0;
    }

    /// <summary>
    /// Слова страницы по символам её текстового слоя.
    /// </summary>
    public static List<WordToken> PageWords(PdfDocument document, int page)
        => document.WithPage(page, loaded =>
        {
            var text = loaded.Text;
            if (text == 0) return new List<WordToken>();
            var count = Native.FPDFText_CountChars(text);
            if (count <= 0) return new List<WordToken>();
            var units = new int[count];
            for (var i = 0; i < count; i++) units[i] = (int)Native.FPDFText_GetUnicode(text, i);
            return WordSplitter.Split(units, i => Native.FPDFText_IsHyphen(text, i) == 1);
        }) ?? [];

    /// <summary>
    /// Сторона правки: прямоугольники текста на каждой странице диапазона
    /// и сокращённый текст правки.
    /// </summary>
    private static ChangeSide Side(PdfDocument document, List<DocWord> words, int start, int count)
    {
        var areas = new List<PageArea>();
        var text = new StringBuilder();
        var i = start;
        var end = start + count;
        while (i < end)
        {
            var page = words[i].Page;
            var first = i;
            while (i < end && words[i].Page == page) i++;
            // The range runs from the first word's start to the last word's end on this page, so
            // the spaces between words are included.
            var range = CharRange.FromBounds(words[first].Start, words[i - 1].End);
            foreach (var rect in document.TextRects(page, range))
                areas.Add(new PageArea(page, rect));
            // Text stops growing once it reaches MaxText, but rectangles are still collected for
            // every page of the range.
            if (text.Length < MaxText)
            {
                if (text.Length > 0) text.Append(' ');
                text.Append(Collapse(document.Text(page, range)));
            }
        }
        // A side always carries at least one area, which is empty if no rectangles were found.
        if (areas.Count == 0) areas.Add(new PageArea(words[start].Page, PdfRect.Empty));
        return new ChangeSide(areas, Shorten(text.ToString()), false);
    }

    /// <summary>
    /// Сторона правки, у которой нет своего текста.
    ///
    /// Отметка нулевой ширины ставится у ближайшего слова: после
    /// предыдущего слова (по его правому краю) или перед следующим (по его
    /// левому краю). Если слов нет вовсе, возвращается null.
    /// </summary>
    private static ChangeSide? Anchor(PdfDocument document, List<DocWord> words, int index)
    {
        // The preceding word is used whenever one exists. Index 0 falls back to the first word.
        var after = index > 0;
        if (!after && index >= words.Count) return null;
        var anchor = after ? words[index - 1] : words[index];
        // End is exclusive, so End - 1 is the word's last glyph.
        var glyph = after ? anchor.End - 1 : anchor.Start;
        var rects = document.TextRects(anchor.Page, new CharRange(glyph, 1));
        // Если у одного символа нет прямоугольника, берётся всё слово.
        if (rects.Count == 0) rects = document.TextRects(anchor.Page, CharRange.FromBounds(anchor.Start, anchor.End));
        // Without rectangles or page geometry, the anchor is an empty rectangle on the anchor
        // word's page.
        if (rects.Count == 0 || document.Geometry(anchor.Page) is not { } geometry) return new ChangeSide([new PageArea(anchor.Page, PdfRect.Empty)], "", true);
        // The edge is taken in display coordinates, so the bar lands on the visual right or left
        // edge whatever the page rotation. It is then mapped back to page coordinates.
        var edge = geometry.ToDisplay(after ? rects[^1] : rects[0]);
        var bar = new PdfRect(after ? edge.MaxX : edge.MinX, edge.MinY, 0, edge.Height);
        return new ChangeSide([new PageArea(anchor.Page, geometry.ToPage(bar))], "", true);
    }

    /// <summary>Пробелы и управляющие символы сводятся к одному пробелу.</summary>
    private static string Collapse(string text)
    {
        var sb = new StringBuilder(text.Length);
        // A space is written only before a following visible character, so leading and trailing
        // whitespace vanish: "  a\n\tb " becomes "a b".
        var pending = false;
        foreach (var ch in text)
            if (char.IsWhiteSpace(ch) || char.IsControl(ch) || ch is '\uFFFE' or '\uFFFF')
                pending = sb.Length > 0;
            else
            {
                if (pending) sb.Append(' ');
                pending = false;
                sb.Append(ch);
            }
        return sb.ToString();
    }

    /// <summary>
    /// If the 300th character is a high surrogate, Shorten cuts at 299 so the pair stays whole. The
    /// result is at most 300 characters plus the ellipsis.
    /// </summary>
    private const int MaxText = 300;

    /// <summary>
    /// Обрезает текст до <see cref="MaxText"/> символов, не разрывая
    /// суррогатную пару.
    /// </summary>
    private static string Shorten(string text)
        => text.Length > MaxText
            ? text[..(char.IsHighSurrogate(text[MaxText - 1]) ? MaxText - 1 : MaxText)].TrimEnd() + "…"
            : text;

    /// <summary>Отпечатки страниц без текста.</summary>
    private static Dictionary<int, byte[]> Signatures(PdfDocument document, bool[] hasText, CancellationToken cancel)
    {
        var result = new Dictionary<int, byte[]>();
        for (var i = 0; i < hasText.Length; i++)
        {
            if (hasText[i]) continue;
            cancel.ThrowIfCancellationRequested();
            var size = document.DisplaySize(i);
            // A page with no positive size gets no signature, so it weighs 0 against every
            // textless page.
            if (size.Width <= 0 || size.Height <= 0) continue;
            // Страница рисуется с большей стороной в 128 пикселей.
            var scale = 128.0 / Math.Max(size.Width, size.Height);
            // A 612 by 792 page scales by 128/792 to 99 by 128 pixels. Max(1) keeps a very thin
            // page at least one pixel wide.
            var width = Math.Max(1, (int)Math.Round(size.Width * scale));
            var height = Math.Max(1, (int)Math.Round(size.Height * scale));
            if (document.RenderTile(i, width, height, 0, 0, width, height) is { } buffer)
                result[i] = VisualDiff.Cells(buffer, SignatureWidth, SignatureHeight);
        }
        return result;
    }

    private static List<VisualDiff.Region> ComparePictures(PdfDocument original, int i, PdfDocument revised, int j)
    {
        var size = original.DisplaySize(i);
        if (size.Width <= 0 || size.Height <= 0) return [];
        var scale = (double)VisualPixels / Math.Max(size.Width, size.Height);
        var width = Math.Max(1, (int)Math.Round(size.Width * scale));
        var height = Math.Max(1, (int)Math.Round(size.Height * scale));
        // Both pages are rendered at the pixel size derived from the original page, so region
        // fractions apply to both sides. An A4 page of 595 by 842 gives 707 by 1000.
        var original1 = original.RenderTile(i, width, height, 0, 0, width, height);
        var revision = revised.RenderTile(j, width, height, 0, 0, width, height);
        return original1 is not null && revision is not null ? VisualDiff.Compare(original1, revision, null) : [];
    }

    private static PdfRect FromFraction(PdfDocument document, int page, PdfRect fraction)
    {
        var size = document.DisplaySize(page);
        // Fractions scale by display size, so X = 0.5 on a page 600 wide gives 300. Without
        // geometry the display rectangle is returned as is.
        var display = new PdfRect(fraction.X * size.Width, fraction.Y * size.Height,
            fraction.Width * size.Width, fraction.Height * size.Height);
        return document.Geometry(page) is { } geometry ? geometry.ToPage(display) : display;
    }

    /// <summary>
    /// Вся страница целиком в координатах страницы.
    /// </summary>
    private static PdfRect WholePage(PdfDocument document, int page)
        => FromFraction(document, page, new PdfRect(0, 0, 1, 1));

    /// <summary>
    /// Выравнивание страниц: пары без пересечений с наибольшим суммарным
    /// весом. Между найденными парами страницы идут по порядку; пустые
    /// по тексту страницы сводятся в пары для сравнения графики.
    ///
    /// Таблица строится, только если в ней не больше 6 млн ячеек; иначе
    /// страницы выравниваются одним лишь порядком.
    /// </summary>
    internal static List<PagePair> Align(
        int n, int m, Func<int, int, int> weight,
        bool[] textA, bool[] textB)
    {
        var matched = new List<(int, int)>();
        // The long cast keeps the product from overflowing int. Above the limit, matched stays
        // empty and Gap(n, m) pairs every page by order alone.
        if ((long)(n + 1) * (m + 1) <= 6_000_000L)
        {
            var cols = m + 1;
            var score = new int[(n + 1) * cols];
            for (var i = 1; i <= n; i++)
                for (var j = 1; j <= m; j++)
                {
                    var best = Math.Max(score[(i - 1) * cols + j], score[i * cols + j - 1]);
                    var diag = weight(i - 1, j - 1);
                    // Only a positive weight opens a diagonal, so pages with nothing in common are
                    // never matched here and are paired later by order in Gap.
                    if (diag > 0) best = Math.Max(best, score[(i - 1) * cols + j - 1] + diag);
                    score[i * cols + j] = best;
                }

            for (int i = n, j = m; i > 0 && j > 0;)
            {
                var key = score[i * cols + j];
                var diag = weight(i - 1, j - 1);
                // The backtrack repeats whichever step produced this cell's score, trying the
                // diagonal first, then up, then left. Matches come out last to first and are
                // reversed below.
                if (diag > 0 && key == score[(i - 1) * cols + j - 1] + diag)
                {
                    matched.Add((i - 1, j - 1));
                    i--; j--;
                }
                else if (key == score[(i - 1) * cols + j]) i--;
                else j--;
            }
            matched.Reverse();
        }

        var pairs = new List<PagePair>();
        var lastA = 0; var lastB = 0;
        void Gap(int untilA, int untilB)
        {
            while (lastA < untilA || lastB < untilB)
            {
                // Two pages are paired in order only if both have text or both lack it. A pair of
                // textless pages is flagged Visual for picture comparison.
                if (lastA < untilA && lastB < untilB && textA[lastA] == textB[lastB])
                {
                    pairs.Add(new PagePair(lastA, lastB, !textA[lastA] && !textB[lastB]));
                    lastA++; lastB++;
                }
                else if (lastA < untilA && (lastB >= untilB || untilA - lastA >= untilB - lastB))
                    pairs.Add(new PagePair(lastA++, null, false));
                else
                    pairs.Add(new PagePair(null, lastB++, false));
            }
        }

        foreach (var (i, j) in matched)
        {
            Gap(i, j);
            pairs.Add(new PagePair(i, j, !textA[i] && !textB[j]));
            // The cursors move past the matched pair, so the next Gap starts right after it.
            lastA = i + 1; lastB = j + 1;
        }
        Gap(n, m);
        return pairs;
    }

    /// <summary>
    /// Страница другого документа, соответствующая странице <paramref name="page"/>.
    /// Если у страницы нет пары, берётся ближайшая соседняя с парой: предыдущая
    /// (с долей 1) или следующая (с долей 0). <paramref name="fraction"/> — положение
    /// на исходной странице, передаётся паре как есть.
    /// </summary>
    public (int Page, double Fraction)? Follow(bool fromOriginal, int page, double fraction)
    {
        static int? Other(PagePair pair, bool original) => original ? pair.Revised : pair.Original;
        var current = -1;
        for (var i = 0; i < Pages.Count; i++)
            if ((fromOriginal ? Pages[i].Original : Pages[i].Revised) == page) { current = i; break; }
        if (current < 0) return null;

        // A paired page keeps the given fraction. Otherwise fraction 1 means the end of the
        // preceding paired page and 0 the start of the following one.
        if (Other(Pages[current], fromOriginal) is { } own) return (own, fraction);
        // Своей пары нет — ближайшая соседняя страница, у которой пара есть.
        for (var i = current - 1; i >= 0; i--)
            if (Other(Pages[i], fromOriginal) is { } from) return (from, 1);
        for (var i = current + 1; i < Pages.Count; i++)
            if (Other(Pages[i], fromOriginal) is { } to) return (to, 0);
        return null;
    }
}
