namespace ObreVia.Engine.Compare;

/// <summary>
/// Compares two documents and produces the change list in reading order.
/// This class owns no UI.
/// </summary>
public static class Comparer
{
    /// <summary>
    /// Whether compare finds text that has merely moved, shown where it
    /// came from, when the caller does not say. On by default: a reworded
    /// sentence that also moved is one change (moved and edited), not a
    /// deletion plus an unrelated insertion.
    /// </summary>
    public const bool FindsMoves = true;

    /// <summary>Words a page needs before it reads as text.</summary>
    public const int MinWords = 3;
    /// <summary>Words a moved hunk needs on each side; shorter strings are common phrases.</summary>
    public const int MinMoveWords = 4;
    /// <summary>Dice similarity of two deletion/insertion hunks for the second to count as the first moved and edited.</summary>
    public const double MoveSimilarity = 0.8;
    /// <summary>Page word similarity for one page counting as another page moved: well above pairing.</summary>
    public const double PageMoveSimilarity = 0.9;
    /// <summary>Minimum page word similarity for two pages to count as one page that changed.</summary>
    public const double PagePairSimilarity = 0.3;

    /// <summary>
    /// A null findMoves falls back to FindsMoves.
    /// </summary>
    public static Comparison Compare(PdfDocument left, PdfDocument right,
        IProgress<double>? progress = null, CancellationToken cancel = default,
        bool? findMoves = null)
        => new Job(left, right, progress, cancel, findMoves ?? FindsMoves).Run();

    /// <summary>The monstrous part of the job, with everything it reads and writes.</summary>
    private sealed class Job(
        PdfDocument left, PdfDocument right,
        IProgress<double>? progress, CancellationToken cancel, bool findMoves)
    {
        private readonly int _leftCount = left.PageCount;
        private readonly int _rightCount = right.PageCount;
        private List<Token>[] _leftWords = [];
        private List<Token>[] _rightWords = [];
        private bool[] _leftText = [];
        private bool[] _rightText = [];
        // The two sides as the sequence matcher sees them: the words of
        // every page that reads as text and has not moved whole, in
        // reading order, and one id per distinct word, the only thing
        // the matcher compares.
        private Token[] _a = [];
        private Token[] _b = [];
        private int[] _aIds = [];
        private int[] _bIds = [];
        private readonly Dictionary<(CompareSide Side, int Page), float[]> _signatures = [];
        private List<PageRow> _rows = [];
        private int[] _leftRow = [];
        private int[] _rightRow = [];
        private readonly List<Change> _changes = [];
        private readonly Dictionary<string, int> _ids = new(StringComparer.Ordinal);
        // Pages that moved whole are out of both streams: their text
        // lives in one page-to-page change.
        private readonly HashSet<int> _movedLeft = [];
        private readonly HashSet<int> _movedRight = [];
        private readonly Dictionary<(CompareSide Side, int Page), Dictionary<int, int>> _bags = [];

        public Comparison Run()
        {
            ReadWords();
            Streams();
            var runs = SequenceDiff.Compute(_aIds, _bIds, cancel);
            progress?.Report(0.6);
            cancel.ThrowIfCancellationRequested();
            // Rows come from the first match, which still holds the moved pages' words. MovedPages
            // then edits these rows in place, and they are not rebuilt after the second match.
            _rows = Rows(runs);
            // Pages that only moved: their text must not be matched in place,
            // and there must not be one change per matched page of theirs.
            // Only when some moved are the streams rebuilt and matched again.
            var movedPages = findMoves ? MovedPages() : [];
            if (movedPages.Count > 0)
            {
                // The ids dictionary is kept across rebuilds, so ids from the first match still
                // mean the same words, and cached page bags stay valid.
                Streams();
                runs = SequenceDiff.Compute(_aIds, _bIds, cancel);
            }
            // Consecutive differences joined into one hunk and slid along
            // their ambiguity to where a reader would put them.
            var hunks = Slide(Join(Hunks(runs, 0, 0)));
            // Removed and inserted hunks that read alike pair up as moves.
            var moves = findMoves ? PairMoves(hunks) : [];
            cancel.ThrowIfCancellationRequested();

            // Display row of every page, for placing the changes.
            _leftRow = RowIndex(CompareSide.Left, _leftCount);
            // Built only after MovedPages, because it removes rows and so shifts every later row
            // index.
            _rightRow = RowIndex(CompareSide.Right, _rightCount);
            progress?.Report(0.65);

            TextChanges(hunks, moves);
            MovedPageChanges(movedPages);
            var visualRows = VisualChanges();
            // Rows are set only once every change exists, because RowOf reads the row indexes
            // built above.
            foreach (var change in _changes)
                change.Row = RowOf(change);
            // Sorted by display row, then position, then the order found.
            var ordered = _changes.Select((change, index) => (change, index))
                .OrderBy(item => item.change.Row)
                .ThenBy(item => item.change.Order)
                .ThenBy(item => item.index)
                .Select(item => item.change)
                .ToList();
            progress?.Report(1);
            return new Comparison
            {
                Changes = ordered,
                Rows = _rows,
                VisualRows = visualRows,
                LeftPageCount = _leftCount,
                RightPageCount = _rightCount,
            };
        }

        private void ReadWords()
        {
            // Reported over both documents together, so the bar moves smoothly
            // through the pages rather than jumping at the half-way mark.
            var total = Math.Max(1, _leftCount + _rightCount);
            var done = 0;
            _leftWords = ReadWords(left, _leftCount, ref done, total);
            _rightWords = ReadWords(right, _rightCount, ref done, total);
            // A page reads as text when it has enough words.
            _leftText = _leftWords.Select(words => words.Count >= MinWords).ToArray();
            _rightText = _rightWords.Select(words => words.Count >= MinWords).ToArray();
        }

        /// <summary>
        /// The two read streams the page rows and the sequence matcher work
        /// on: the words of every page that reads as text (rebuilt whenever
        /// the moved pages change: their words are not to be matched in
        /// place), and one id per distinct word, which is all the match ever
        /// compares.
        /// </summary>
        private void Streams()
        {
            _a = [.. _leftWords.Where((_, page) => _leftText[page] && !_movedLeft.Contains(page)).SelectMany(w => w)];
            _b = [.. _rightWords.Where((_, page) => _rightText[page] && !_movedRight.Contains(page)).SelectMany(w => w)];
            _aIds = [.. _a.Select(Id)];
            _bIds = [.. _b.Select(Id)];
        }

        /// <summary>
        /// The id of a token's text: one per distinct string, in order of
        /// first appearance. Ids are only ever compared to each other, so
        /// the ordering is immaterial; what matters is that two tokens get
        /// the same id exactly when they are the same word.
        /// </summary>
        private int Id(Token token)
        {
            // Ids run 0, 1, 2... by first appearance. For example, "the cat the" gives 0, 1, 0.
            if (!_ids.TryGetValue(token.Key, out var id))
                _ids[token.Key] = id = _ids.Count;
            return id;
        }

        /// <summary>
        /// The words of one page as a bag: every id with how often it occurs.
        /// Cached per page: the row pairing and the move pairing ask the same
        /// questions of the same pages again and again.
        /// </summary>
        private Dictionary<int, int> Bag(CompareSide side, int page)
        {
            // The bag holds all words of the page, including pages that moved out of the streams,
            // so it never depends on a rebuild.
            if (_bags.TryGetValue((side, page), out var bag))
                return bag;
            bag = [];
            foreach (var token in (side == CompareSide.Left ? _leftWords : _rightWords)[page])
            {
                var id = Id(token);
                bag[id] = bag.GetValueOrDefault(id) + 1;
            }
            return _bags[(side, page)] = bag;
        }

        /// <summary>A stretch of ids as a bag: every id with how often it occurs.</summary>
        internal static Dictionary<int, int> Bag(int[] ids, int start, int length)
        {
            var bag = new Dictionary<int, int>();
            for (var i = start; i < start + length; i++)
                bag[ids[i]] = bag.GetValueOrDefault(ids[i]) + 1;
            return bag;
        }

        /// <summary>
        /// Dice similarity of two pages read as bags of words: how many words
        /// they have in common, page and page.
        /// </summary>
        private double Dice(int leftPage, int rightPage)
        {
            var left = Bag(CompareSide.Left, leftPage);
            var right = Bag(CompareSide.Right, rightPage);
            var total = left.Values.Sum() + right.Values.Sum();
            // Two empty pages count as unlike rather than dividing by zero.
            if (total == 0)
                return 0;
            var shared = left.Sum(pair => Math.Min(pair.Value, right.GetValueOrDefault(pair.Key)));
            // For example, bags {a:2, b:1} and {a:1, b:1, c:1} share min(2,1) + min(1,1) = 2 of 6
            // words, giving 2 × 2 / 6 = 0.67.
            return 2.0 * shared / total;
        }

        /// <summary>
        /// The hunks of a run list: equal runs are dropped, consecutive
        /// deletions and insertions become one hunk with both ends.
        /// </summary>
        private static List<Hunk> Hunks(List<SequenceDiff.Run> runs, int baseA, int baseB)
        {
            var hunks = new List<Hunk>();
            Hunk? current = null;
            foreach (var run in runs)
            {
                if (run.Kind == SequenceDiff.Kind.Equal)
                {
                    if (current is { } done)
                        hunks.Add(done);
                    current = null;
                    continue;
                }
                // A new hunk starts at the first differing run's position on both sides. Later
                // runs only push the ends out, so an end never shrinks.
                var hunk = current ?? new Hunk(baseA + run.A, baseA + run.A, baseB + run.B, baseB + run.B);
                current = run.Kind == SequenceDiff.Kind.Delete
                    ? hunk with { AEnd = Math.Max(hunk.AEnd, baseA + run.A + run.Length) }
                    : hunk with { BEnd = Math.Max(hunk.BEnd, baseB + run.B + run.Length) };
            }
            if (current is { } last)
                hunks.Add(last);
            return hunks;
        }

        /// <summary>
        /// Hunks that touch, or are separated only by punctuation or by a
        /// short stretch between two replacements, are one difference.
        /// </summary>
        private List<Hunk> Join(List<Hunk> hunks)
        {
            var merged = new List<Hunk>();
            foreach (var next in hunks)
            {
                if (merged.Count > 0 && ShouldJoin(merged[^1], next))
                    merged[^1] = new Hunk(merged[^1].A, next.AEnd, merged[^1].B, next.BEnd);
                else
                    merged.Add(next);
            }
            return merged;
        }

        private bool ShouldJoin(Hunk first, Hunk second)
        {
            // The gap is measured on the left stream only, as is the text between.
            var gap = second.A - first.AEnd;
            if (gap <= 0)
                return true;   // a replacement arrived as two hunks
            if (gap > 2)
                return false;
            var between = _a.AsSpan(first.AEnd, gap).ToArray();
            // Only punctuation between them.
            if (between.All(token => token.IsPunctuation))
                return true;
            // Two replacements with a few words between them that say less
            // than either replacement.
            return first.ALength > 0 && first.BLength > 0
                   && second.ALength > 0 && second.BLength > 0
                   && between.Sum(token => token.Text.Length)
                   <= Math.Min(Characters(first), Characters(second));
        }

        /// <summary>
        /// Where the diff is ambiguous, a view of the text puts the change
        /// where a reader would, not in the middle of somebody's name.
        /// Moves pure add/delete hunks along their ambiguity to the place
        /// that reads best: after a sentence, not starting on punctuation.
        /// </summary>
        private List<Hunk> Slide(List<Hunk> hunks)
        {
            for (var i = 0; i < hunks.Count; i++)
            {
                var hunk = hunks[i];
                var deleted = hunk.BLength == 0 && hunk.ALength > 0;
                var inserted = hunk.ALength == 0 && hunk.BLength > 0;
                if (!deleted && !inserted)
                    continue;
                var tokens = deleted ? _a : _b;
                var ids = deleted ? _aIds : _bIds;
                var start = deleted ? hunk.A : hunk.B;
                var end = deleted ? hunk.AEnd : hunk.BEnd;
                // The previous hunk may already have slid, and its end is the floor, so a slid
                // hunk never overlaps either neighbour.
                var floor = i > 0 ? (deleted ? hunks[i - 1].AEnd : hunks[i - 1].BEnd) : 0;
                // As far as the next hunk.
                var ceiling = i + 1 < hunks.Count ? (deleted ? hunks[i + 1].A : hunks[i + 1].B) : tokens.Length;
                // How far the run can move in either direction without
                // changing: back until a token differs, forward likewise.
                var back = start;
                var backEnd = end;
                // Back while the token before the window equals the window's last token. For
                // example, deleting the second "a b" from "a b a b" can also be read as deleting
                // the first.
                while (back > floor && ids[back - 1] == ids[backEnd - 1])
                {
                    back--;
                    backEnd--;
                }
                // Ties keep the original place: only a strictly better score moves the run.
                var move = start;
                var best = Score(tokens, start, end);
                // The window keeps the run's length from here on: it starts at the earliest
                // equivalent place and is tried one step forward at a time.
                end = backEnd;
                for (var shift = back; ; shift++)
                {
                    var score = Score(tokens, shift, end);
                    if (score > best)
                    {
                        move = shift;
                        best = score;
                    }
                    // The window can advance only while the token it drops at the front equals the
                    // token it takes in at the back, so the text it covers reads the same. It
                    // never passes the next hunk.
                    if (end >= ceiling || ids[shift] != ids[end])
                        break;
                    end++;
                }
                // Both sides shift by the same amount because the tokens slid over are matched on
                // both sides, so a pure hunk's empty side stays between the same matched words.
                if (move != start)
                    hunks[i] = new Hunk(hunk.A + move - start, hunk.AEnd + move - start,
                                        hunk.B + move - start, hunk.BEnd + move - start);
            }
            return hunks;
        }

        /// <summary>
        /// How well a run reads where it starts and where it ends:
        /// after a sentence, ending one, not starting on punctuation.
        /// </summary>
        private static int Score(Token[] tokens, int start, int end)
        {
            var score = 0;
            // Score runs from 0 to 4. For example, a run starting on a word right after "." and
            // ending on "." scores 2 + 1 + 1 = 4. The start of the stream counts as after a
            // sentence.
            if (start == 0 || EndsSentence(tokens[start - 1]))
                score += 2;
            if (EndsSentence(tokens[end - 1]))
                score += 1;
            if (!tokens[start].IsPunctuation)
                score += 1;
            return score;
        }

        private static bool EndsSentence(Token token)
            => token.IsPunctuation && token.Text is "." or "!" or "?" or ":" or ";"
               or "。" or "！" or "？" or "：" or "；";

        /// <summary>
        /// How much either side says, whichever is more: the join measure.
        /// </summary>
        private int Characters(Hunk hunk)
            => Math.Max(_a.AsSpan(hunk.A, hunk.ALength).ToArray().Sum(token => token.Text.Length),
                        _b.AsSpan(hunk.B, hunk.BLength).ToArray().Sum(token => token.Text.Length));

        /// <summary>
        /// Pairs removed hunks with inserted ones that read as the same
        /// text elsewhere: (removal, its new place). Each insertion pairs
        /// at most once, and the number of candidates looked at is capped
        /// so large comparisons stay fast.
        /// </summary>
        private List<(int Delete, int Insert, List<SequenceDiff.Run> Runs)> PairMoves(List<Hunk> hunks)
        {
            var deletions = Enumerable.Range(0, hunks.Count).Where(i => hunks[i].BLength == 0 && hunks[i].ALength >= MinMoveWords).ToList();
            var insertions = Enumerable.Range(0, hunks.Count).Where(i => hunks[i].ALength == 0 && hunks[i].BLength >= MinMoveWords).ToList();
            var pairs = new List<(int Delete, int Insert, List<SequenceDiff.Run> Runs)>();
            if (deletions.Count == 0 || insertions.Count == 0)
                return pairs;

            var deletedBags = deletions.ToDictionary(i => i, i => Bag(_aIds, hunks[i].A, hunks[i].ALength));
            var addedBags = insertions.ToDictionary(i => i, i => Bag(_bIds, hunks[i].B, hunks[i].BLength));
            var taken = new HashSet<int>();
            var budget = 40000;
            // Greedy in stream order: an earlier deletion claims its best insertion before later
            // deletions can.
            foreach (var index in deletions)
            {
                var bestIndex = -1;
                // Starting at the threshold means a pair needs at least 0.8. Because of >=, a tie
                // goes to the later insertion.
                var bestSimilarity = MoveSimilarity;
                List<SequenceDiff.Run>? bestRuns = null;
                foreach (var candidate in insertions)
                {
                    // The budget counts candidate checks across all deletions together. Once it is
                    // spent, every remaining pair is skipped. Insertions already taken cost
                    // nothing, because that test comes first.
                    if (taken.Contains(candidate) || --budget < 0)
                        continue;
                    // A moved hunk and its new home come out about the same
                    // size: a short phrase found inside a long passage is
                    // a coincidence, not a move.
                    var deletedLength = hunks[index].ALength;
                    var insertedLength = hunks[candidate].BLength;
                    // The shorter hunk must be at least 60% of the longer. For example, 10 words
                    // against 16 is allowed (9.6), but 10 against 17 is not (10.2).
                    if (Math.Min(deletedLength, insertedLength) < 0.6 * Math.Max(deletedLength, insertedLength))
                        continue;
                    // The words two hunks have in common bound what any
                    // alignment of them can share, so the cheap bag test
                    // comes first and spares the matcher for pairs that
                    // cannot reach the similarity anyway.
                    var shared = deletedBags[index].Sum(pair => Math.Min(pair.Value, addedBags[candidate].GetValueOrDefault(pair.Key)));
                    // For example, 10 deleted and 12 inserted words sharing 9 give 18 / 22 = 0.82,
                    // which goes on to the matcher.
                    if (2.0 * shared / (deletedLength + insertedLength) < MoveSimilarity)
                        continue;
                    cancel.ThrowIfCancellationRequested();
                    var runs = SequenceDiff.Compute(
                        _aIds[hunks[index].A..hunks[index].AEnd],
                        _bIds[hunks[candidate].B..hunks[candidate].BEnd], cancel);
                    var common = runs.Where(run => run.Kind == SequenceDiff.Kind.Equal).Sum(run => run.Length);
                    var similarity = 2.0 * common / (deletedLength + insertedLength);
                    if (similarity >= bestSimilarity)
                    {
                        bestIndex = candidate;
                        bestSimilarity = similarity;
                        bestRuns = runs;
                    }
                }
                if (bestIndex >= 0)
                {
                    taken.Add(bestIndex);
                    // The runs are relative to the two slices. TextChanges adds the hunks' starts
                    // back.
                    pairs.Add((index, bestIndex, bestRuns!));
                }
            }
            return pairs;
        }

        private void TextChanges(List<Hunk> hunks, List<(int Delete, int Insert, List<SequenceDiff.Run> Runs)> moves)
        {
            // Both hunks of a move are left out of the plain changes. The move reports them
            // instead.
            var moved = moves.SelectMany(move => new[] { move.Delete, move.Insert }).ToHashSet();

            for (var i = 0; i < hunks.Count; i++)
            {
                if (!moved.Contains(i))
                    AddChange(hunks[i]);
            }
            foreach (var (delete, insert, runs) in moves)
            {
                var deletion = hunks[delete];
                var insertion = hunks[insert];
                _changes.Add(new Change
                {
                    Kind = ChangeKind.Moved,
                    Left = Side(_a[deletion.A..deletion.AEnd]),
                    Right = Side(_b[insertion.B..insertion.BEnd]),
                    Order = insertion.B,
                });
                // Inside the move, the edits still show.
                foreach (var hunk in Hunks(runs, deletion.A, insertion.B))
                    AddChange(hunk);
            }
        }

        private void MovedPageChanges(List<(int Left, int Right)> pages)
        {
            foreach (var (leftPage, rightPage) in pages)
            {
                // Show the page as a whole page moved,
                // and under it every edit that was made during the move.
                _changes.Add(new Change
                {
                    Kind = ChangeKind.Moved,
                    Left = WholePage(left, leftPage),
                    Right = WholePage(right, rightPage),
                    Order = -1, // ahead of the page's own edits
                });
                // Moved pages are out of both streams, so their edits come from matching the two
                // pages on their own. Positions and Order here are page-local.
                var oldWords = _leftWords[leftPage].ToArray();
                var newWords = _rightWords[rightPage].ToArray();
                foreach (var hunk in Hunks(
                    SequenceDiff.Compute(oldWords.Select(Id).ToArray(), newWords.Select(Id).ToArray(), cancel), 0, 0))
                {
                    var deleted = oldWords[hunk.A..hunk.AEnd];
                    var inserted = newWords[hunk.B..hunk.BEnd];
                    _changes.Add(new Change
                    {
                        Kind = deleted.Length == 0 ? ChangeKind.Added : inserted.Length == 0 ? ChangeKind.Removed : ChangeKind.Changed,
                        Left = deleted.Length != 0 ? Side(deleted) : AnchorSide(oldWords, hunk.A, leftPage),
                        Right = inserted.Length != 0 ? Side(inserted) : AnchorSide(newWords, hunk.B, rightPage),
                        Order = hunk.B,
                    });
                }
            }
        }

        private void AddChange(Hunk hunk)
        {
            var deleted = _a[hunk.A..hunk.AEnd];
            var inserted = _b[hunk.B..hunk.BEnd];
            if (deleted.Length > 0 && inserted.Length > 0)
            {
                // A replacement stays one change even when it spans pages. Only pure hunks are
                // split by page.
                _changes.Add(new Change { Kind = ChangeKind.Changed, Left = Side(deleted), Right = Side(inserted), Order = hunk.B });
                return;
            }
            // A pure insertion or deletion is split by page: one change for
            // every page it touches, anchored on the page across from it.
            if (inserted.Length > 0)
            {
                foreach (var group in inserted.GroupBy(token => token.Page))
                {
                    // The page shown across from the inserted page's row. When that row has no
                    // left page, this is null and AnchorSide falls back to any neighbour.
                    var page = _rows[_rightRow[group.Key]].Left;
                    _changes.Add(new Change
                    {
                        Kind = ChangeKind.Added,
                        Left = AnchorSide(_a, hunk.A, page),
                        Right = Side(group.ToArray()),
                        Order = hunk.B,
                    });
                }
            }
            else
            {
                foreach (var group in deleted.GroupBy(token => token.Page))
                {
                    var page = _rows[_leftRow[group.Key]].Right;
                    _changes.Add(new Change
                    {
                        Kind = ChangeKind.Removed,
                        Left = Side(group.ToArray()),
                        Right = AnchorSide(_b, hunk.B, page),
                        Order = hunk.B,
                    });
                }
            }
        }

        private static ChangeSide Side(Token[] tokens)
        {
            var marks = new List<PageMark>();
            foreach (var token in tokens)
            {
                foreach (var rect in token.Rects)
                {
                    // Each rectangle in turn; consecutive ones on a line
                    // merged into one mark.
                    if (marks.Count > 0 && marks[^1].Page == token.Page && PageWords.SameLine(marks[^1].Rect, rect))
                        marks[^1] = marks[^1] with { Rect = marks[^1].Rect.Union(rect) };
                    else
                        marks.Add(new PageMark(token.Page, rect));
                }
            }
            return new ChangeSide { Marks = marks, Text = PageWords.Join(tokens) };
        }

        /// <summary>
        /// A place to aim from when one side of a change has nothing on the page:
        /// the edge of whatever is there next to it.
        /// </summary>
        private static ChangeSide AnchorSide(Token[] tokens, int position, int? preferredPage)
        {
            // The position may equal the stream length, at the very end, when there is no token
            // after.
            Token? before = position > 0 && position - 1 < tokens.Length ? tokens[position - 1] : null;
            Token? after = position >= 0 && position < tokens.Length ? tokens[position] : null;
            Token? anchor;
            bool takesRightEdge;
            if (preferredPage is { } page)
            {
                // With a preferred page, only a neighbour on that page anchors. Without one, the
                // token before wins over the token after.
                if (before?.Page == page)
                    (anchor, takesRightEdge) = (before, true);
                else if (after?.Page == page)
                    (anchor, takesRightEdge) = (after, false);
                else
                    (anchor, takesRightEdge) = (null, false);
            }
            else if (before != null)
                (anchor, takesRightEdge) = (before, true);
            else
                (anchor, takesRightEdge) = (after, false);
            if (anchor == null || anchor.Rects.Length == 0)
                return ChangeSide.None;
            var rect = takesRightEdge ? anchor.Rects[^1] : anchor.Rects[0];
            return new ChangeSide
            {
                Anchor = new PageMark(anchor.Page, new PdfRect(takesRightEdge ? rect.MaxX : rect.MinX, rect.MinY, 0, rect.Height))
            };
        }

        /// <summary>
        /// Rows: the page pairs the matched text chains in order on both
        /// sides pair up on the same display row; the pages between them
        /// are aligned gap by gap.
        /// </summary>
        private List<PageRow> Rows(List<SequenceDiff.Run> runs)
        {
            // Pages read off the words they kept and the ones they lost: each
            // contiguous stretch that carries over is a candidate
            // (left, right, length) of unchanged text between two pages.
            var candidates = new List<(int Left, int Right, int Words)>();
            foreach (var run in runs.Where(run => run.Kind == SequenceDiff.Kind.Equal))
            {
                for (var i = 0; i < run.Length; i++)
                {
                    // The streams are in page order, so candidates come out ordered by left page.
                    // A page pair interrupted by another one starts a fresh candidate.
                    var left = _a[run.A + i].Page;
                    var right = _b[run.B + i].Page;
                    if (candidates.Count > 0 && candidates[^1].Left == left && candidates[^1].Right == right)
                        candidates[^1] = candidates[^1] with { Words = candidates[^1].Words + 1 };   // kept on the very same page pair
                    else
                        candidates.Add((left, right, 1));
                }
            }
            // A page pair counts when enough of its words carry over and the
            // two pages read alike overall. Only pages that read as text take
            // part: the streams hold no others.
            candidates = candidates.Where(pair =>
                    pair.Words >= 2
                    && pair.Words >= 0.1 * Math.Min(_leftWords[pair.Left].Count, _rightWords[pair.Right].Count)
                    && Dice(pair.Left, pair.Right) >= PagePairSimilarity)
                .ToList();

            // Heaviest chain of page pairs that stand in the same order on
            // both sides (DP over candidates ordered by left page).
            var length = new double[candidates.Count];
            var previous = new int[candidates.Count];
            var best = -1;
            for (var i = 0; i < candidates.Count; i++)
            {
                length[i] = candidates[i].Words;
                previous[i] = -1;
                // Only the 400 candidates before this one: the cap bounds
                // the work on long documents.
                for (var j = i - 1; j >= System.Math.Max(0, i - 400); j--)
                {
                    // Pairs in the chain increase strictly on both sides, so no page appears twice
                    // and the gaps between chained pairs are never negative.
                    if (candidates[j].Left < candidates[i].Left
                        && candidates[j].Right < candidates[i].Right
                        && length[j] + candidates[i].Words > length[i])
                    {
                        length[i] = length[j] + candidates[i].Words;
                        previous[i] = j;
                    }
                }
                // On a tie the earlier chain end is kept. With no candidates, best stays -1 and
                // the whole document is one gap.
                if (best < 0 || length[i] > length[best])
                    best = i;
            }

            var chain = new List<(int Left, int Right)>();
            for (var step = best; step >= 0; step = previous[step])
                chain.Add((candidates[step].Left, candidates[step].Right));
            chain.Reverse();

            // Fill the gaps between the chained pages by aligning the pages
            // in each gap; the chained pairs themselves are rows.
            List<PageRow> rows = [];
            int leftPage = 0, rightPage = 0;
            // The sentinel pair closes the last gap. It is no page, so it never becomes a row.
            foreach (var (fixedLeft, fixedRight) in chain.Append((_leftCount, _rightCount)))
            {
                cancel.ThrowIfCancellationRequested();
                FillGap(rows, leftPage, fixedLeft, rightPage, fixedRight);
                if (fixedLeft < _leftCount && fixedRight < _rightCount)
                    rows.Add(new PageRow(fixedLeft, fixedRight));
                leftPage = fixedLeft + 1;
                rightPage = fixedRight + 1;
            }
            return rows;
        }

        /// <summary>A page alone on one side now, alone on the other earlier: it moved, not deleted and added.</summary>
        private List<(int Left, int Right)> MovedPages()
        {
            // Page text decides, not how the pages look.
            var moved = new List<(int Left, int Right)>();
            for (var row = 0; row < _rows.Count; row++)
            {
                var original = _rows[row];
                // Only a text page alone on the left may move. Rows already paired, including
                // those paired by an earlier move, are skipped.
                if (original.Left is not { } page || original.Right != null || !_leftText[page])
                    continue;
                // Best sufficiently similar page alone on the other side now,
                // anywhere in the document: a move need not stay inside one
                // neighbourhood.
                int bestRow = -1;
                var best = PageMoveSimilarity;
                for (var candidate = 0; candidate < _rows.Count; candidate++)
                {
                    var candidateRow = _rows[candidate];
                    if (candidateRow.Left == null && candidateRow.Right is { } candidatePage && _rightText[candidatePage])
                    {
                        var similarity = Dice(page, candidatePage);
                        // With >= the later of equally good rows wins. A right page that has been
                        // taken leaves the list, so it pairs at most once.
                        if (similarity >= best)
                        {
                            bestRow = candidate;
                            best = similarity;
                        }
                    }
                }
                if (bestRow < 0)
                    continue;
                var other = _rows[bestRow].Right!.Value;
                // The moved pair takes the left page's row. The right page's own row disappears.
                _rows[row] = new PageRow(page, other, Moved: true);
                _rows.RemoveAt(bestRow);
                if (bestRow < row)
                    row--;   // the gap closed behind us; stay on this row
                moved.Add((page, other));
                _movedLeft.Add(page);
                _movedRight.Add(other);
            }
            return moved;
        }

        private void FillGap(List<PageRow> rows, int leftStart, int leftEnd, int rightStart, int rightEnd)
        {
            var left = leftEnd - leftStart;
            var right = rightEnd - rightStart;
            if (left <= 0 || right <= 0)
            {
                for (var page = leftStart; page < leftEnd; page++) rows.Add(new PageRow(page, null));
                for (var page = rightStart; page < rightEnd; page++) rows.Add(new PageRow(null, page));
                return;
            }
            // Beyond about 4 million cells the pages pair up by position with no similarity check.
            // For example, 2000 pages on each side gives 2001 × 2001 = 4,004,001. The long
            // multiply keeps large gaps from overflowing int.
            if ((long)(left + 1) * (right + 1) > 4_000_000)
            {
                for (var i = 0; i < Math.Max(left, right); i++)
                    rows.Add(new PageRow(i < left ? leftStart + i : null, i < right ? rightStart + i : null));
                return;
            }
            var score = new double[left + 1, right + 1];
            var from = new byte[left + 1, right + 1];
            // from: 1 leaves a left page alone, 2 a right page, 3 pairs them. The borders can only
            // leave pages alone.
            for (var i = 1; i <= left; i++) from[i, 0] = 1;
            for (var j = 1; j <= right; j++) from[0, j] = 2;
            for (var i = 1; i <= left; i++)
            {
                cancel.ThrowIfCancellationRequested();
                for (var j = 1; j <= right; j++)
                {
                    var best = score[i - 1, j];
                    from[i, j] = 1;
                    // Strict, so on a tie leaving the left page alone wins over leaving the right
                    // one.
                    if (score[i, j - 1] > best)
                    {
                        best = score[i, j - 1];
                        from[i, j] = 2;
                    }
                    score[i, j] = best;
                    // Positions are fractions of the gap, from 0 up to (n − 1) / n, scaled back to
                    // pages by the larger side.
                    var pair = PairScore(leftStart + i - 1, rightStart + j - 1, (i - 1.0) / left, (j - 1.0) / right, Math.Max(left, right));
                    // a pairing is taken when it scores at least as well as
                    // leaving a page alone
                    if (pair > 0 && score[i - 1, j - 1] + pair >= score[i, j])
                    {
                        score[i, j] = score[i - 1, j - 1] + pair;
                        from[i, j] = 3;
                    }
                }
            }
            var pairs = new List<PageRow>();
            for (int i = left, j = right; i > 0 || j > 0;)
            {
                switch (from[i, j])
                {
                    case 1: pairs.Add(new PageRow(leftStart + --i, null)); break;
                    case 3: pairs.Add(new PageRow(leftStart + --i, rightStart + --j)); break;
                    default: pairs.Add(new PageRow(null, rightStart + --j)); break;
                }
            }
            pairs.Reverse();
            rows.AddRange(pairs);
        }

        /// <summary>Alignment score of two pages: word Dice for text pages, image similarity otherwise.</summary>
        private double PairScore(int leftPage, int rightPage, double leftAt, double rightAt, int span)
        {
            // A text page facing a non-text page is judged by its look, not its words.
            if (_leftText[leftPage] && _rightText[rightPage])
            {
                // Two text pages pair on their words, from 30% shared on.
                var sharedText = Dice(leftPage, rightPage);
                return sharedText >= PagePairSimilarity ? sharedText : 0;
            }
            // Otherwise by how the pages look, and only pages at about the
            // same place in the gap may pair, so extra pages stay where they
            // were inserted instead of a global shuffle.
            if (Math.Abs(leftAt - rightAt) * span > 40)
                return 0;
            var similarity = Similarity(leftPage, rightPage);
            return similarity >= 0.5 ? similarity : 0;
        }

        /// <summary>
        /// How alike two pages of the compared documents look: the dot
        /// product of their visual signatures.
        /// </summary>
        private double Similarity(int leftPage, int rightPage)
        {
            var a = Signature(CompareSide.Left, leftPage);
            var b = Signature(CompareSide.Right, rightPage);
            if (a.Length == 0 || b.Length == 0)
                return a.Length == b.Length ? 1 : 0;
            double dot = 0;
            for (var i = 0; i < a.Length; i++)
                dot += a[i] * b[i];
            return dot;
        }

        /// <summary>
        /// Signatures are cached per side and page, because FillGap may ask about the same page
        /// many times.
        /// </summary>
        private float[] Signature(CompareSide side, int page)
            => _signatures.TryGetValue((side, page), out var s)
                ? s
                : _signatures[(side, page)] = VisualDiff.Signature(side == CompareSide.Left ? left : right, page);

        /// <summary>Display row of every page on one side, 0 when the page is in no row.</summary>
        private int[] RowIndex(CompareSide side, int count)
        {
            var rows = new int[count];
            for (var row = 0; row < _rows.Count; row++)
            {
                // Pages in no row keep row 0.
                if (_rows[row].Page(side) is { } page && page < count)
                    rows[page] = row;
            }
            return rows;
        }

        /// <summary>Display row a change belongs to: where its text is shown.</summary>
        private int RowOf(Change change)
        {
            // The side that holds the change's text comes first: left for removals, right
            // otherwise.
            var first = change.Kind == ChangeKind.Removed ? CompareSide.Left : CompareSide.Right;
            var second = first == CompareSide.Left ? CompareSide.Right : CompareSide.Left;
            // A side with marks first, the changed side ahead of the other;
            // then a side that only has an anchor.
            foreach (var side in new[] { first, second })
            {
                if (change.Side(side).Marks.Count > 0 && change.Side(side).Page is { } page)
                    return side == CompareSide.Left ? _leftRow[page] : _rightRow[page];
            }
            foreach (var side in new[] { first, second })
            {
                if (change.Side(side).Page is { } page)
                    return side == CompareSide.Left ? _leftRow[page] : _rightRow[page];
            }
            return 0;
        }

        /// <summary>
        /// Rows with a page that does not read as text are compared by how
        /// they look (VisualDiff): every differing area is a change, and a
        /// page alone on its side is one whole-page change. Returns the rows
        /// so compared.
        /// </summary>
        private HashSet<int> VisualChanges()
        {
            var flagged = new HashSet<int>();
            var worthRendering = Enumerable.Range(0, _rows.Count).Where(row =>
            {
                var leftPage = _rows[row].Left;
                var rightPage = _rows[row].Right;
                // A row qualifies when either of its pages does not read as text. The row is
                // flagged even when no area differs.
                return leftPage is { } l && rightPage is { } r && (!_leftText[l] || !_rightText[r])
                    || (leftPage is { } onlyL && !_leftText[onlyL])
                    || (rightPage is { } onlyR && !_rightText[onlyR]);
            }).ToList();
            // Rendering is the expensive part, so cancellation is checked
            // between rows.
            var rendered = 0;
            foreach (var row in worthRendering)
            {
                cancel.ThrowIfCancellationRequested();
                flagged.Add(row);
                var leftPage = _rows[row].Left;
                var rightPage = _rows[row].Right;
                if (leftPage is { } oldPage && rightPage is { } newPage)
                {
                    foreach (var (oldArea, newArea) in VisualDiff.Compare(left, oldPage, right, newPage, cancel))
                        _changes.Add(new Change
                        {
                            Kind = ChangeKind.Changed,
                            IsVisual = true,
                            Left = AreaSide(left, oldPage, oldArea),
                            Right = AreaSide(right, newPage, newArea),
                            Order = oldArea.IsNull ? newArea.MinY : oldArea.MinY,
                        });
                }
                else if (leftPage is { } removedPage)
                {
                    _changes.Add(new Change
                    {
                        Kind = ChangeKind.Removed, IsVisual = true,
                        Left = WholePage(left, removedPage), Right = ChangeSide.None,
                    });
                }
                else if (rightPage is { } addedPage)
                {
                    _changes.Add(new Change
                    {
                        Kind = ChangeKind.Added, IsVisual = true,
                        Left = ChangeSide.None, Right = WholePage(right, addedPage),
                    });
                }
                // Rendering fills progress from 0.65 to 1. The count is never zero inside this
                // loop.
                progress?.Report(0.65 + 0.35 * ++rendered / worthRendering.Count);
            }
            return flagged;
        }

        private static ChangeSide AreaSide(PdfDocument document, int page, PdfRect area)
            => area.IsNull || area.IsEmpty || document.Geometry(page) is not { } geometry
                ? ChangeSide.None
                : new ChangeSide { Marks = [new PageMark(page, geometry.ToPage(area))] };

        private static ChangeSide WholePage(PdfDocument document, int page)
            => document.Geometry(page) is not { } geometry
                ? ChangeSide.None
                : new ChangeSide { Marks = [new PageMark(page, geometry.Box)] };

        private List<Token>[] ReadWords(PdfDocument document, int count, ref int done, int total)
        {
            var pages = new List<Token>[count];
            for (var page = 0; page < count; page++)
            {
                cancel.ThrowIfCancellationRequested();
                pages[page] = PageWords.Read(document, page);
                // Reading fills the first half of the progress bar.
                progress?.Report(0.5 * ++done / total);
            }
            return pages;
        }
    }

    /// <summary>
    /// One difference between the two token streams: a range of tokens
    /// on each side.
    /// </summary>
    /// <param name="A">Words on the left, inclusive.</param>
    /// <param name="AEnd">Words on the left, exclusive.</param>
    /// <param name="B">Words on the right, inclusive.</param>
    /// <param name="BEnd">Words on the right, exclusive.</param>
    private readonly record struct Hunk(int A, int AEnd, int B, int BEnd)
    {
        public int ALength => AEnd - A;
        public int BLength => BEnd - B;
    }
}
