using Avalonia.Media.Imaging;
using ObreVia.Engine;

namespace ObreVia.Viewer;

/// <summary>
/// Pictures the viewer has already drawn, so that moving about never draws the same page twice.
///
/// Nothing here reads a wall clock - the viewer ticks it and tells it about edits as they
/// happen - so it stays deterministic.
///
/// A bitmap that is replaced may still be in use by the screen, which draws asynchronously,
/// and one disposed under its feet is a native crash rather than anything a program can
/// catch. It is retired and let go seconds later instead.
/// </summary>
public sealed class TileCache
{
    public readonly record struct Key(int Page, int Scale, int X, int Y);

    public sealed class Entry
    {
        public required Bitmap Bitmap;
        public required PdfRect Area;
        public required double Scale;

        /// <summary>The page's change count the picture was drawn at.</summary>
        public int DrawnAt;

        /// <summary>
        /// The newest edit that touches this tile. Above DrawnAt the picture is known to be
        /// stale and is redrawn; the old picture stays on the screen until the new one has
        /// been made.
        /// </summary>
        public int NeedsAt;

        public long LastUsed;

        /// <summary>
        /// Assumes 4 bytes per pixel. For example, a 512 by 512 tile counts as 1,048,576 bytes.
        /// </summary>
        public long Bytes => (long)Bitmap.PixelSize.Width * Bitmap.PixelSize.Height * 4;
        public bool IsFresh => DrawnAt >= NeedsAt;
    }

    private readonly Dictionary<Key, Entry> _entries = new();
    private readonly Dictionary<int, int> _changes = new();
    private readonly Dictionary<int, List<(int At, PdfRect? Area)>> _recentChanges = new();
    private long _bytes;
    /// <summary>
    /// The budget is 320 MiB. Trim brings the total down to 240 MiB, so it does not run again on
    /// every Put.
    /// </summary>
    private const long Budget = 320L << 20;
    private long _clock;

    /// <summary>
    /// The number of edits recorded against a page so far; zero for a page never edited.
    /// </summary>
    public int ChangeCount(int page) => _changes.GetValueOrDefault(page);

    public Entry? Get(Key key)
    {
        if (!_entries.TryGetValue(key, out var entry))
        {
            return null;
        }
        entry.LastUsed = _clock;
        return entry;
    }

    /// <summary>
    /// Advances the usage clock; pictures used since the last tick are never trimmed.
    /// </summary>
    public void Tick() => _clock++;

    /// <summary>
    /// Takes a picture into the cache. A tile that already has one is never overwritten by an
    /// older one - two answers for the same tile can come back out of order, and the older
    /// must not win.
    /// </summary>
    public void Put(Key key, Bitmap bitmap, PdfRect area, double scale, int drawnAt)
    {
        if (_entries.TryGetValue(key, out var existing))
        {
            // An equal count is allowed through, so a redraw at the same change count still
            // replaces the picture.
            if (drawnAt < existing.DrawnAt)
            {
                return;
            }
            _bytes -= existing.Bytes;
            // The same bitmap put twice must not be retired, or it would be disposed while it is
            // still cached.
            if (!ReferenceEquals(existing.Bitmap, bitmap))
            {
                Retire(existing.Bitmap);
            }
            existing.Bitmap = bitmap;
            existing.Area = area;
            existing.Scale = scale;
            existing.DrawnAt = drawnAt;
            existing.LastUsed = _clock;
            _bytes += existing.Bytes;
        }
        else
        {
            var made = new Entry { Bitmap = bitmap, Area = area, Scale = scale,
                DrawnAt = drawnAt, LastUsed = _clock };
            // A new entry takes NeedsAt from recorded edits that came after its drawing and
            // overlap its area. A null area counts as overlapping. Without this, a tile drawn
            // before an edit but stored after it would pass as fresh.
            if (_recentChanges.TryGetValue(key.Page, out var recent))
            {
                foreach (var (at, touched) in recent)
                {
                    if (at <= drawnAt || (touched is { } t && !t.Intersects(area)))
                    {
                        continue;
                    }
                    made.NeedsAt = Math.Max(made.NeedsAt, at);
                }
            }
            _entries[key] = made;
            _bytes += made.Bytes;
        }
        Trim();
    }

    /// <summary>
    /// Records that a page has been edited. <paramref name="area"/> is the document space
    /// that actually changed - null means all of it.
    ///
    /// A tile whose square overlaps the area is what has to be rebuilt; every other tile for
    /// the page keeps its picture untouched, which is the point of invalidating by area.
    /// </summary>
    public void Invalidate(int page, PdfRect? area)
    {
        var next = ChangeCount(page) + 1;
        _changes[page] = next;
        if (!_recentChanges.TryGetValue(page, out var recent))
        {
            _recentChanges[page] = recent = new List<(int At, PdfRect? Area)>();
        }
        recent.Add((next, area));
        // Only the last 64 edits per page are kept. An older edit is no longer applied to a tile
        // stored late.
        if (recent.Count > 64)
        {
            recent.RemoveAt(0);
        }
        foreach (var (key, entry) in _entries)
        {
            // The tile is skipped only when it is on another page, or when the area is given and
            // misses the tile.
            if (key.Page != page || !(area is null || area.Value.Intersects(entry.Area)))
            {
                continue;
            }
            entry.NeedsAt = next;
        }
    }

    public void Clear()
    {
        foreach (var entry in _entries.Values)
        {
            Retire(entry.Bitmap);
        }
        _entries.Clear();
        // The change counts restart at zero, so any picture still being drawn against the old
        // counts is treated as a new entry.
        _changes.Clear();
        _recentChanges.Clear();
        _bytes = 0;
    }

    /// <summary>
    /// Once over budget, drops the least recently used pictures down to some headroom below
    /// it, and never one used since the last tick.
    /// </summary>
    private void Trim()
    {
        if (_bytes <= Budget)
        {
            return;
        }
        foreach (var (key, entry) in _entries.OrderBy(pair => pair.Value.LastUsed).ToList())
        {
            if (_bytes <= 240L << 20)
            {
                break;
            }
            // Entries are sorted by LastUsed, so the first one used at the current clock means
            // every later one was too. Trim may then leave the cache over budget.
            if (entry.LastUsed >= _clock)
            {
                // From here on every picture is still in use.
                return;
            }
            _entries.Remove(key);
            _bytes -= entry.Bytes;
            Retire(entry.Bitmap);
        }
    }

    private static void Retire(Bitmap bitmap)
    {
        // Disposal waits two seconds on the interface thread, so the screen can finish any draw
        // that still uses the bitmap.
        Avalonia.Threading.DispatcherTimer.RunOnce(() => bitmap.Dispose(),
            TimeSpan.FromSeconds(2), Avalonia.Threading.DispatcherPriority.Background);
    }
}
