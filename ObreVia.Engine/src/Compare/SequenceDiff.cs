namespace ObreVia.Engine.Compare;

/// <summary>
/// Aligns two token sequences and reports the longest common subsequence
/// runs (Myers, narrowed by unique-symbol anchors).
///
/// Partitioning at symbols that occur exactly once on each side keeps the
/// edit script local to the divergent region whenever the texts share any
/// unique token at all, and recursion goes back to plain Myers within the
/// segments the anchors leave.
/// </summary>
public static class SequenceDiff
{
    /// <summary>
    /// A and B are start positions in a and b. For Delete, B is where in b the deleted range falls;
    /// for Insert, A is where in a the inserted range falls. Runs come out in order and together
    /// cover both sequences.
    /// </summary>
    public readonly record struct Run(Kind Kind, int A, int B, int Length);

    /// <summary>
    /// Upper bound on the edit distance the Myers pass searches. Past it, the
    /// region is reported as one deletion followed by one insertion.
    /// </summary>
    public const int MaxEdits = 2_000;
    const int MaxDepth = 64;

    public static List<Run> Compute(int[] a, int[] b, CancellationToken cancel = default)
    {
        var output = new Output();
        Diff(a, 0, a.Length, b, 0, b.Length, output, 0, cancel);
        return output.Runs;
    }

    static void Diff(int[] a, int a0, int a1, int[] b, int b0, int b1, Output output, int depth, CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();

        int prefix = 0;
        while (a0 + prefix < a1 && b0 + prefix < b1 && a[a0 + prefix] == b[b0 + prefix])
        {
            prefix++;
        }

        // The prefix is emitted now and the suffix only at the end, keeping runs in order. The
        // suffix scan stops at the new start, so no token is claimed twice: a = 1 2 1 against b =
        // 1 1 gives Equal 1, Delete 1, Equal 1.
        output.Add(Kind.Equal, a0, b0, prefix);
        a0 += prefix;
        b0 += prefix;

        int suffix = 0;
        while (a1 - suffix > a0 && b1 - suffix > b0 && a[a1 - suffix - 1] == b[b1 - suffix - 1])
        {
            suffix++;
        }
        a1 -= suffix;
        b1 -= suffix;

        if (a0 == a1 || b0 == b1)
        {
            // One side is empty, so there is nothing to align: either a deletion, an insertion, or both.
            output.Add(Kind.Delete, a0, b0, a1 - a0);
            // The insert sits at a1, after the deleted range, so a replacement always reads as
            // Delete then Insert.
            output.Add(Kind.Insert, a1, b0, b1 - b0);
        }
        else
        {
            // Past the recursion limit anchoring stops and a plain Myers pass
            // aligns the rest.
            List<(int, int)>? anchors = depth < MaxDepth ? Anchors(a, a0, a1, b, b0, b1) : null;
            // Anchors is null only at the depth limit; an empty list means no symbol occurs once
            // on both sides.
            if (anchors is null || anchors.Count == 0)
            {
                Myers(a, a0, a1, b, b0, b1, output, cancel);
            }
            else
            {
                int left = a0;
                int right = b0;
                // Anchors rise strictly on both sides, so every gap between them is a valid,
                // possibly empty, pair of ranges.
                foreach (var (ai, bi) in anchors)
                {
                    Diff(a, left, ai, b, right, bi, output, depth + 1, cancel);
                    output.Add(Kind.Equal, ai, bi, 1);
                    left = ai + 1;
                    right = bi + 1;
                }

                Diff(a, left, a1, b, right, b1, output, depth + 1, cancel);
            }
        }

        output.Add(Kind.Equal, a1, b1, suffix);
    }

    /// <summary>
    /// Pairs of indices, one from each sequence, for every symbol that occurs
    /// exactly once in both ranges, keeping only those whose relative order
    /// is the same in both. Sharing any of these is what lets recursion
    /// localise the edit script to the surrounding region.
    /// </summary>
    static List<(int a, int b)>? Anchors(int[] a, int a0, int a1, int[] b, int b0, int b1)
    {
        var counts = new Dictionary<int, (int aCount, int bCount, int bIndex)>();
        for (int index = a0; index < a1; index++)
        {
            counts[a[index]] = counts.TryGetValue(a[index], out var found)
                ? found with { aCount = found.aCount + 1 }
                : (1, 0, -1);
        }

        for (int index = b0; index < b1; index++)
        {
            if (counts.TryGetValue(b[index], out var found))
            {
                // Only symbols present in a are counted; the b index kept is the last one, which
                // is the only one once bCount is 1.
                counts[b[index]] = found with { bCount = found.bCount + 1, bIndex = index };
            }
        }

        var pairs = new List<(int a, int b)>();
        // Pairs are gathered in a's order, which LongestIncreasing takes as already sorted.
        for (int index = a0; index < a1; index++)
        {
            var found = counts[a[index]];
            if (found is { aCount: 1, bCount: 1 })
            {
                pairs.Add((index, found.bIndex));
            }
        }

        return LongestIncreasing(pairs);
    }

    /// <summary>
    /// Longest subsequence in which b's index strictly increases, taking a's
    /// index as already increasing: pairs whose relative order differed
    /// between the two sequences would otherwise cross each other.
    /// </summary>
    internal static List<(int a, int b)> LongestIncreasing(List<(int a, int b)> pairs)
    {
        int n = pairs.Count;

        if (n == 0)
        {
            return pairs;
        }

        // heads[l] is the pair ending the best subsequence of length l + 1;
        // tails[i] is the predecessor of pair i in its subsequence.
        var heads = new int[n];
        var tails = new int[n];

        int length = 0;

        for (int i = 0; i < n; i++)
        {
            int low = 0;
            int high = length;
            while (low < high)
            {
                int mid = (low + high) / 2;
                // Binary search for the first length whose head ends at or above this b; that head
                // is replaced by a smaller end, or the best length grows by one.
                if (pairs[heads[mid]].b < pairs[i].b)
                {
                    low = mid + 1;
                }
                else
                {
                    high = mid;
                }
            }

            tails[i] = low > 0 ? heads[low - 1] : -1;
            heads[low] = i;
            if (low == length)
            {
                length++;
            }
        }

        // For b indices 3, 1, 2 the heads end at the pairs with b 1 and 2, and tails link back
        // from 2 to 1, so those two pairs are returned.
        var trace = new (int a, int b)[length];
        int x = length - 1;
        int h = heads[length - 1];
        while (x >= 0)
        {
            trace[x] = pairs[h];
            x--;
            h = tails[h];
        }

        return trace.ToList();
    }

    static void Myers(int[] a, int a0, int a1, int[] b, int b0, int b1, Output output, CancellationToken cancel)
    {
        int n = a1 - a0;
        int m = b1 - b0;

        // n + m edits always suffice, so below MaxEdits the search always meets. Every row is kept
        // for the backtrack: at MaxEdits that is 2001 rows, 2001 squared, about four million ints.
        int limit = Math.Min(n + m, MaxEdits);

        var frontiers = new List<int[]>();

        int meeting = -1;

        for (int d = 0; d <= limit && meeting < 0; d++)
        {
            // Cancellation is polled every 32 rounds, the first included.
            if ((d & 31) == 0)
            {
                cancel.ThrowIfCancellationRequested();
            }

            var current = new int[(2 * d) + 1];

            for (int k = -d; k <= d; k += 2)
            {
                int x;
                if (d == 0)
                {
                    x = 0;
                }
                else
                {
                    var (down, right) = Moves(frontiers[d - 1], d - 1, k, n, m);
                    if (down < 0 && right < 0)
                    {
                        current[k + d] = -1;
                        continue;
                    }

                    // On a tie the insertion wins. The backtrack must apply the same rule, or it
                    // would not retrace the path whose snakes the frontier stored.
                    x = down >= right ? down : right;
                }

                int y = x - k;

                while (x < n && y < m && a[a0 + x] == b[b0 + y])
                {
                    x++;
                    y++;
                }

                current[k + d] = x;

                if (x == n && y == m)
                {
                    meeting = d;
                }
            }

            frontiers.Add(current);
        }

        if (meeting < 0)
        {
            output.Add(Kind.Delete, a0, b0, n);
            output.Add(Kind.Insert, a1, b0, m);
            return;
        }

        var script = new List<Run>();
        int posA = n;
        int posB = m;

        for (int d = meeting; d > 0; d--)
        {
            // The move into this row is recomputed from the previous frontier rather than stored;
            // x, y is the point just after that edit, and the snake from there to posA, posB is
            // the Equal run.
            int diagonal = posA - posB;
            var (downMove, rightMove) = Moves(frontiers[d - 1], d - 1, diagonal, n, m);

            bool down = downMove >= rightMove;
            int x = down ? downMove : rightMove;
            int y = x - diagonal;

            script.Add(new Run(Kind.Equal, x, y, posA - x));

            if (down)
            {
                // An insertion moved down from y - 1, so b[y - 1] is the inserted token and posA
                // stays.
                script.Add(new Run(Kind.Insert, x, y - 1, 1));
                posA = x;
                posB = y - 1;
            }
            else
            {
                script.Add(new Run(Kind.Delete, x - 1, y, 1));
                posA = x - 1;
                posB = y;
            }
        }

        // What is left is the snake from the origin, found at d = 0.
        script.Add(new Run(Kind.Equal, 0, 0, posA));

        // The script was built from the end, so it is replayed backward and shifted by a0 and b0.
        for (int index = script.Count - 1; index >= 0; index--)
        {
            var entry = script[index];
            output.Add(entry.Kind, a0 + entry.A, b0 + entry.B, entry.Length);
        }
    }

    /// <summary>
    /// Where a deletion and an insertion at diagonal k may have come from, as
    /// safely as the previous frontier can know.
    ///
    /// <para>Diagonals of the previous row that cannot exist are read as having
    /// failed, and a move is only valid with room for what it inserts. Without
    /// either rule the highest diagonal ends at a row whose stored values are
    /// never written, and such a value would decide the edit script.</para>
    /// </summary>
    static (int down, int right) Moves(int[] previous, int d, int k, int n, int m)
    {
        // Diagonals outside ±d or of the wrong parity were never written in that row and read as
        // failed.
        int At(int diagonal) =>
            diagonal < -d || diagonal > d || (diagonal + d) % 2 != 0
                ? -1
                : previous[diagonal + d];

        // Deleting reaches the next row one column to the right, so it needs
        // the column it moves over; inserting moves down instead and stays.
        int down = At(k + 1);
        // Such a move would put y past m, outside b.
        if (down >= 0 && down - k > m)
        {
            down = -1;
        }

        int right = At(k - 1);
        right = right >= 0 && right + 1 <= n ? right + 1 : -1;
        return (down, right);
    }
    public enum Kind : byte { Equal, Delete, Insert }

    sealed class Output
    {
        public readonly List<Run> Runs = [];

        public void Add(Kind kind, int a, int b, int length)
        {
            // Zero-length runs are dropped, so callers may add empty prefixes, suffixes and gaps
            // unchecked.
            if (length <= 0)
            {
                return;
            }

            if (Runs.Count > 0)
            {
                var previous = Runs[^1];
                // Runs of one kind merge when they continue each other: Equal on both sides,
                // Delete in a, Insert in b. Delete at 3 of length 2 then Delete at 5 of length 1
                // becomes Delete at 3 of length 3.
                if (previous.Kind == kind &&
                    (kind == Kind.Equal && previous.A + previous.Length == a && previous.B + previous.Length == b ||
                     kind == Kind.Delete && previous.A + previous.Length == a ||
                     kind == Kind.Insert && previous.B + previous.Length == b))
                {
                    Runs[^1] = previous with { Length = previous.Length + length };
                    return;
                }
            }

            Runs.Add(new Run(kind, a, b, length));
        }
    }
}
