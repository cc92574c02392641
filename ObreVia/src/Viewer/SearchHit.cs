using ObreVia.Document;
using ObreVia.Engine;
using ObreVia.Foundation;
using ObreVia.Resources;

namespace ObreVia.Viewer;

/// <summary>One match found in the document, with where it lies on its page.</summary>
public sealed record SearchHit(int Page, CharRange Range, IReadOnlyList<PdfRect> Rects);

/// <summary>The Search tool's state: the query, its hits, and which is current.</summary>
/// <remarks>
/// The hits are read from the document, so a change to it, reported through
/// <see cref="DocumentChanged"/>, runs the search again.
/// </remarks>
public sealed class SearchState : System.ComponentModel.INotifyPropertyChanged {

   /// <summary>Makes a tool, with no query and no hits.</summary>
   public SearchState(DocumentEditor editor) {
      _editor = editor;
      Query = "";
      Hits = [];
   }

   /// <summary>What the bar shows above or beside the field.</summary>
   public string? Summary {
      get {
         if (Query.Length is 0) {
            return null;
         }
         if (Hits.Count is 0) {
            return IsSearching ? Strings.Search_Searching : Strings.Search_NotFound;
         }
         return string.Format(Strings.Search_Count, (Current ?? 0) + 1, Hits.Count);
      }
   }

   /// <inheritdoc/>
   public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

   /// <summary>The text last searched for.</summary>
   public string Query { get; private set; }

   /// <summary>The hits, in reading order.</summary>
   public List<SearchHit> Hits { get; private set; }

   /// <summary>The one Previous and Next are up to, or none while nothing was found.</summary>
   public int? Current { get; private set; }

   /// <summary>Whether the pages are still being read.</summary>
   public bool IsSearching { get; private set; }

   /// <summary>Searches the document text for one, matching case when told to.</summary>
   /// <remarks>
   /// Cancels a search still running from an earlier letter, reads the pages on a worker thread so
   /// the window stays live while a long document is read, and shows the first hit from the page the
   /// view is on as soon as the search reaches that page, rather than waiting for the last one — the
   /// list is kept in reading order, so every hit only ever adds to the end.
   /// </remarks>
   public async void Run(string query, bool matchCase) {
      Query = query;
      // A newer query cancels the older one, so two runs never append to the same list.
      _cancel?.Cancel();
      // A fresh list rather than a cleared one, so a run still finishing with the old list cannot
      // touch the new one's hits.
      Hits = [];
      Current = null;
      string needle = query.Trim();
      if (needle.Length is 0 || _editor.State is not DocumentEditor.EditorState.Ready) {
         IsSearching = false;
         Changed();
         return;
      }
      var cancel = new CancellationTokenSource();
      _cancel = cancel;
      IsSearching = true;
      Changed();
      var document = _editor.Pdf!;
      int pages = _editor.PageCount;
      int shown = _editor.CurrentPage;
      try {
         for (int page = 0; page < pages; page++) {
            // The loop variable is copied so the worker lambda reads the page it was started for.
            int index = page;
            var found = await Task.Run(
               () => document.Search(needle, index, matchCase).Select(range =>
                  new SearchHit(index, range, document.TextRects(index, range))).ToList(),
               cancel.Token);
            // Cancellation may land after the page was read, so its hits are dropped here rather
            // than added to a newer search's list.
            if (cancel.IsCancellationRequested) {
               return;
            }
            if (found.Count > 0) {
               Hits.AddRange(found);
               // The first hit is picked once the search reaches the page on view, or at the last
               // page when every hit lies before it.
               if (Current is null && (page >= shown || page == pages - 1)) {
                  // With pages 3 and 7 searched and the view on page 5, this picks the first hit
                  // on page 7.
                  int first = Hits.FindIndex(hit => hit.Page >= shown);
                  Current = first >= 0 ? first : 0;
                  ShowCurrent();
               }
               Changed();
            }
         }
         if (cancel.IsCancellationRequested) {
            return;
         }
         // Reached only when every hit lies on pages before the one shown and the last page had
         // none, so the first hit is chosen.
         if (Current is null && Hits.Count > 0) {
            Current = 0;
            ShowCurrent();
         }
      } catch (OperationCanceledException) {
         return;
      }
      IsSearching = false;
      Changed();
   }

   /// <summary>The hits on a page, as the half-open range of indices into <see cref="Hits"/>.</summary>
   /// <remarks>The hits are listed in reading order, so a page's are found by binary search.</remarks>
   public (int First, int Last) HitRange(int page) {
      var hits = Hits;
      // Finds the first index whose page is at least p; for pages 2, 2, 5 and p of 3 it gives 2.
      int FirstOnOrAfter(int p) {
         int left = 0, right = hits.Count;
         while (left < right) {
            int mid = (left + right) / 2;
            if (hits[mid].Page < p) {
               left = mid + 1;
            } else {
               right = mid;
            }
         }
         return left;
      }
      // Both ends come from the same search, so a page with no hits gives an empty range, First
      // equal to Last.
      return (FirstOnOrAfter(page), FirstOnOrAfter(page + 1));
   }

   /// <summary>Goes to the next hit, wrapping at the end.</summary>
   public void Next() => Step(1);

   /// <summary>Goes to the previous hit, wrapping at the beginning.</summary>
   public void Previous() => Step(-1);

   void Step(int delta) {
      if (Hits.Count is 0) {
         return;
      }
      int count = Hits.Count;
      // With no current hit, Next lands on 0 and Previous on the last; with 3 hits, Previous from
      // 0 gives (0 - 1 + 3) % 3 = 2.
      Current = ((Current ?? (delta > 0 ? -1 : 0)) + delta + count) % count;
      ShowCurrent();
      Changed();
   }

   /// <summary>Brings the current hit into view, its page already known rather than found again.</summary>
   void ShowCurrent() {
      // A stale index past the list, left from an earlier run, shows nothing.
      if (Current is not { } index || index >= Hits.Count) {
         return;
      }
      var hit = Hits[index];
      // The match may span several lines, so the view is brought to the box around all of them.
      var rect = hit.Rects.Aggregate(PdfRect.Null, (union, rect) => union.Union(rect));
      _editor.Canvas?.EditorShow(hit.Page, rect.IsNull ? null : rect);
   }

   /// <summary>Forgets the search and its hits.</summary>
   public void Clear() {
      _cancel?.Cancel();
      Query = "";
      Hits = [];
      Current = null;
      IsSearching = false;
      Changed();
   }

   /// <summary>Redoes the search after the document changed underneath it.</summary>
   public void DocumentChanged() {
      if (Query.Length > 0) {
         Run(Query, Preferences.Shared.MatchCase);
      }
   }

   readonly DocumentEditor _editor;
   CancellationTokenSource? _cancel;

   void Changed([System.Runtime.CompilerServices.CallerMemberName] string? name = null) {
      _editor.Canvas?.EditorOverlayChanged();
      // The name is ignored; Summary and Hits are always raised since every change can alter both.
      PropertyChanged?.Invoke(this, new(nameof(Summary)));
      PropertyChanged?.Invoke(this, new(nameof(Hits)));
   }
}
