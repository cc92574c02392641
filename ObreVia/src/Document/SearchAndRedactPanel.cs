using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

using ObreVia.Engine;
using ObreVia.Engine.Redaction;
using ObreVia.Resources;

namespace ObreVia.Document;

/// The Redact tool's Find-and-Redact panel: a live search with
/// options and a checklist of the matches. The search itself runs
/// through the editor; this panel is the UI half — it shows the
/// matches, lets each be unticked, and hands the ticked ones' areas
/// back through <see cref="Marked"/>.
public sealed partial class SearchAndRedactPanel : Border
{
    private readonly DocumentEditor _editor;
    private readonly TextBox _words;
    private readonly Dictionary<RedactionFind, CheckBox> _kinds = new();
    private readonly TextBlock _summary;
    private readonly Button _selectAll, _deselectAll;
    private readonly StackPanel _list = new() { Spacing = 1 };
    private readonly TextBlock _empty;
    private readonly Button _mark;
    private readonly Grid _results;
    /// <summary>
    /// Typing waits this long after the last keystroke before searching, so a word is not searched
    /// letter by letter.
    /// </summary>
    private readonly DispatcherTimer _delay = new() { Interval = TimeSpan.FromMilliseconds(300) };
    private CancellationTokenSource? _search;
    private readonly List<(RedactionMatch Match, CheckBox Ticked)> _rows = new();

    public SearchAndRedactPanel(DocumentEditor editor)
    {
        _editor = editor;
        Padding = new Thickness(10, 6);
        // Stopped before searching, so one pause in typing gives one search; the timer does not
        // repeat.
        _delay.Tick += (_, _) => { _delay.Stop(); Search(); };

        var words = new TextBox { Watermark = Strings.Redact_WordsWatermark };
        _words = words;
        // Stop then Start restarts the full interval on every change.
        words.TextChanged += (_, _) => { _delay.Stop(); _delay.Start(); };

        // The three modes, reusing the strings the redaction editor's own
        // search pane already translates — same words, same meanings.
        _kinds[RedactionFind.Words] = new CheckBox { Content = Strings.Find_WholeWords };
        _kinds[RedactionFind.Case] = new CheckBox { Content = Strings.Find_MatchCase, Margin = new Thickness(10, 0, 0, 0) };
        _kinds[RedactionFind.Digits] = new CheckBox { Content = Strings.Redact_Digits, Margin = new Thickness(10, 0, 0, 0) };
        // The patterns found without typing them, each switched on as a whole; their hits join the
        // words' in one list.
        _kinds[RedactionFind.Email] = new CheckBox { Content = Strings.Redact_FindEmail };
        _kinds[RedactionFind.Phone] = new CheckBox { Content = Strings.Redact_FindPhone };
        _kinds[RedactionFind.WebAddress] = new CheckBox { Content = Strings.Redact_FindWebAddress };
        _kinds[RedactionFind.Iban] = new CheckBox { Content = Strings.Redact_FindIban };
        _kinds[RedactionFind.CardNumber] = new CheckBox { Content = Strings.Redact_FindCardNumber };
        var patterns = new WrapPanel();
        foreach (var find in new[] { RedactionFind.Email, RedactionFind.Phone, RedactionFind.WebAddress, RedactionFind.Iban, RedactionFind.CardNumber })
        {
            if (patterns.Children.Count > 0) _kinds[find].Margin = new Thickness(10, 0, 0, 0);
            patterns.Children.Add(_kinds[find]);
        }
        foreach (var box in _kinds.Values)
        {
            box.VerticalAlignment = VerticalAlignment.Center;
            // Option changes search at once, without the typing delay.
            box.IsCheckedChanged += (_, _) => Search();
        }

        _summary = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Opacity = 0.7, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };

        // Tick-all / untick-all share the ghost button theme so they read as
        // links rather than buttons competing with the one primary action
        // below; unticking everything is how you inspect a cluster of
        // matches and mark only the one you found by hand.
        _selectAll = new Button { Content = Strings.Redact_MarkAll, Padding = new Thickness(6, 2), Background = Brushes.Transparent, BorderThickness = new Thickness(0), VerticalAlignment = VerticalAlignment.Center };
        _selectAll.Classes.Add("link");
        _selectAll.Click += (_, _) => TickAll(true);
        _deselectAll = new Button { Content = Strings.Redact_DeselectAll, Padding = new Thickness(6, 2), Background = Brushes.Transparent, BorderThickness = new Thickness(0), VerticalAlignment = VerticalAlignment.Center };
        _deselectAll.Classes.Add("link");
        _deselectAll.Click += (_, _) => TickAll(false);
        var toolbar = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
        DockPanel.SetDock(_deselectAll, Dock.Right);
        DockPanel.SetDock(_selectAll, Dock.Right);
        toolbar.Children.Add(_deselectAll);
        toolbar.Children.Add(_selectAll);
        toolbar.Children.Add(_summary);
        var scroller = new ScrollViewer { MaxHeight = 212, Margin = new Thickness(0, 0, -10, 0), Content = _list };
        // The pane's own border already draws the body's top rule, so a
        // second one under this toolbar would just sit on top of it.
        _results = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto"), IsVisible = false };
        _results.Children.Add(Headed(Strings.Redact_FindResults, toolbar));
        _results.Children.Add(scroller);
        Grid.SetRow(scroller, 1);
        // Shown only once a search has found nothing.
        _empty = new TextBlock { Text = Strings.Redact_NoMatches, Opacity = 0.55, IsVisible = false };

        _mark = new Button { Padding = new Thickness(10, 6), Classes = { "primary" } };
        _mark.Click += (_, _) => MarkTicked();

        Child = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                words,
                new WrapPanel { Children = { _kinds[RedactionFind.Words], _kinds[RedactionFind.Case], _kinds[RedactionFind.Digits] } },
                patterns,
                _results,
                _empty,
                _mark,
                new TextBlock { Text = Strings.Redact_FindHelp, Opacity = 0.55, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
            },
        };
        // Sets the label and the disabled state for zero ticked matches before any search has run.
        UpdateMarkButton();
    }

    /// Fires after ticked matches' areas have been marked.
    public event Action? Marked;

    /// The in-flight search, awaitable so a test or a caller can wait for
    /// the results without polling.
    internal Task Searching { get; private set; } = Task.CompletedTask;
    internal TextBox Words => _words;
    internal IReadOnlyDictionary<RedactionFind, CheckBox> Kinds => _kinds;
    internal IReadOnlyList<(RedactionMatch Match, CheckBox Ticked)> Rows => _rows;
    internal Button MarkButton => _mark;
    internal TextBlock Summary => _summary;
    internal TextBlock Empty => _empty;

    /// Focus the word box.
    public void FocusWords() => _words.Focus();

    /// Stop listening, so a word typed earlier does not later start a
    /// search.
    public void Cancel()
    {
        _delay.Stop();
        _search?.Cancel();
    }

    internal void Search()
    {
        // Dropping a pending delayed search and cancelling the running one keeps an older query
        // from showing its results after this one.
        _delay.Stop();
        _search?.Cancel();

        // Only boxes ticked outright count; an unset (null) state counts as off.
        var kinds = _kinds.Where(pair => pair.Value.IsChecked == true).Select(pair => pair.Key).ToHashSet();
        var query = new RedactionQuery(RedactionQuery.SplitWords(_words.Text), kinds);
        if (query.IsEmpty)
        {
            // An empty query hides both the results and the no-matches line. Searching completes
            // at once, so a waiting caller is not left on the cancelled search.
            Show(null);
            Searching = Task.CompletedTask;
            return;
        }

        var cancel = new CancellationTokenSource();
        // This field marks the latest search; Find compares against it before showing results.
        _search = cancel;
        Searching = Find(query, cancel);
    }

    private async Task Find(RedactionQuery query, CancellationTokenSource cancel)
    {
        List<RedactionMatch> matches;
        // A cancelled search ends quietly and leaves the list as the newer search sets it.
        try { matches = await _editor.FindForRedaction(query, cancel.Token); }
        catch (OperationCanceledException) { return; }
        // A newer search may have landed while this one waited for the
        // dispatcher — only the latest search's results are shown.
        if (cancel.IsCancellationRequested || cancel != _search)
            return;
        Show(matches);
    }

    private void Show(List<RedactionMatch>? matches)
    {
        _rows.Clear();
        _list.Children.Clear();
        // Null (no query) hides both; an empty list shows only the no-matches line.
        _results.IsVisible = matches is { Count: > 0 };
        _empty.IsVisible = matches is { Count: 0 };

        foreach (var match in matches ?? new())
        {
            var content = new TextBlock { Text = match.Text, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, MaxWidth = 250 };
            // Every new match starts ticked, so marking straight away covers all of them.
            var ticked = new CheckBox { IsChecked = true, Content = content, VerticalAlignment = VerticalAlignment.Center };
            ToolTip.SetTip(ticked, match.Text);
            ticked.IsCheckedChanged += (_, _) => UpdateMarkButton();

            // match.Page is zero-based; page 0 shows as "1".
            var page = new Button
            { Content = string.Format(Strings.Page_Number, (match.Page + 1).ToString(System.Globalization.CultureInfo.CurrentCulture)), Padding = new Thickness(6, 2), Background = Brushes.Transparent, BorderThickness = new Thickness(0), VerticalAlignment = VerticalAlignment.Center };
            page.Classes.Add("secondary");
            var shown = match;
            // Jumps to the box enclosing all of the match's rectangles; nothing happens while no
            // canvas is set.
            page.Click += (_, _) => _editor.Canvas?.EditorShow(shown.Page, shown.Rects.Aggregate(PdfRect.Null, (current, rect) => current.Union(rect)));

            var row = new DockPanel { Margin = new Thickness(0, 1) };
            DockPanel.SetDock(page, Dock.Right);
            row.Children.Add(page);
            row.Children.Add(ticked);
            _list.Children.Add(row);
            _rows.Add((match, ticked));
        }

        var count = _rows.Count;
        // Only a count of exactly one takes the singular string; zero takes the plural.
        _summary.Text = string.Format(count == 1 ? Strings.Redact_MatchesOne : Strings.Redact_MatchesOther, count);
        UpdateMarkButton();
    }

    private void TickAll(bool ticked)
    {
        foreach (var row in _rows) row.Ticked.IsChecked = ticked;
        UpdateMarkButton();
    }

    private int TickedCount => _rows.Count(row => row.Ticked.IsChecked == true);

    private void UpdateMarkButton()
    {
        var count = TickedCount;
        _mark.Content = string.Format(count == 1 ? Strings.Redact_MarkCountOne : Strings.Redact_MarkCountOther, count);
        // Disabled while nothing is ticked, including when there are no rows.
        _mark.IsEnabled = count > 0;
    }

    /// A section of the panel under its own small heading.
    private static Control Headed(string title, Control content) => new StackPanel
    {
        Spacing = 2,
        Children = { new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, Opacity = 0.7 }, content },
    };

    internal void MarkTicked()
    {
        // One area per rectangle: a match spread over two rectangles yields two areas on its page.
        var areas = _rows.Where(row => row.Ticked.IsChecked == true)
            .SelectMany(row => row.Match.Rects.Select(rect => new RedactionArea(row.Match.Page, rect))).ToList();
        // Marked fires only when something was marked; MarkTicked can also be called directly, not
        // just through the button that is disabled when nothing is ticked.
        if (areas.Count == 0)
            return;
        _editor.MarkForRedaction(areas);
        Marked?.Invoke();
    }
}
