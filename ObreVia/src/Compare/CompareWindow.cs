using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ObreVia.Create;
using ObreVia.Document;
using ObreVia.Engine;
using ObreVia.Engine.Compare;
using ObreVia.Engine.Fonts;
using ObreVia.Foundation;
using ObreVia.MarkupTools;
using ObreVia.Resources;
using System.Diagnostics.CodeAnalysis;

namespace ObreVia.Compare;

/// <summary>Side by side comparison of two PDFs - the answer to "what is new in this contract"</summary>
/// <seealso cref="Engine.Compare.DocumentComparison.Compare"/>
[SuppressMessage("Performance", "CA1873", Justification = "Log only failure.")]
public sealed class CompareWindow: Window {
	/// <summary>The glyph used as the compare toolbar button and as the tab glyph for documents being compared</summary>
	public const string TopicGlyph = "\uE3CB";

	/// <summary>Pretends to pick files during tests</summary>
	internal static Func<Window, string[]>? ChooseFilesForTests;

	/// <summary>Pretends to pick a save location during tests</summary>
	internal static Func<Window, string, string?>? SaveLocationForTests;

	private readonly ListBox ChangeList = new();
	private readonly TextBlock ListHeader = new();
	private readonly TextBlock Summary = new();
	private readonly TextBlock EmptyText = new();
	private readonly ProgressBar Progress = new();
	private readonly Button CompareButton = new();
	private readonly Button ExportButton = new();
	private readonly Button PreviousButton = new();
	private readonly Button NextButton = new();
	private readonly Button ZoomInButton = new();
	private readonly Button ZoomOutButton = new();
	private readonly ToggleButton ScrollTogetherButton = new();
	private readonly AppMenu AppMenu = new();
	private readonly MenuItem ExportItem = new();
	private readonly MenuItem PreviousItem = new();
	private readonly MenuItem NextItem = new();
	private readonly MenuItem ScrollTogetherItem = new();
	private readonly Border ListPanel = new();
	private readonly List<PdfDocument> _retired = [];
	private readonly Side _original;
	private readonly Side _revised;
	private Comparison? _comparison;
	private CancellationTokenSource? _comparing;
	private bool _following;
	private bool _updatingList;

	internal AppMenu TopMenu => AppMenu;
	public Comparison? Comparison => _comparison;
	internal Side Original => _original;
	internal Side Revised => _revised;
	internal ListBox Changes => ChangeList;
	internal Border ChangesPanel => ListPanel;

	/// <summary>The text above the list, reachable through automation</summary>
	internal TextBlock SummaryText => Summary;

	/// <summary>
	/// IsChecked is nullable, and only true counts as on.
	/// </summary>
	internal bool ScrollTogether => ScrollTogetherButton.IsChecked == true;

	/// <summary>The task of the comparison currently running - completed when there is none - so a test can wait for it</summary>
	public Task Comparing { get; private set; } = Task.CompletedTask;

	public CompareWindow() {
		Title = Strings.Compare_Title;
		Width = 1280;
		Height = 860;
		MinWidth = 760;
		MinHeight = 480;

		_original = new Side { IsOriginal = true, View = new ComparePagesView { IsOriginal = true } };
		_revised = new Side { IsOriginal = false, View = new ComparePagesView { IsOriginal = false } };

		Content = BuildLayout();
		foreach (Side side in new[] { _original, _revised }) SetUpSide(side);

		// Rebuilding the list changes its selection; _updatingList keeps that from showing a
		// change. The row's Tag is its index in Changes.
		ChangeList.SelectionChanged += (_, _) => { if (!_updatingList && ChangeList.SelectedItem is ListBoxItem { Tag: int index }) ShowChange(index); };
		// Tunnel routing lets the window see its keys before the focused control, such as the list
		// with Alt+arrows, can act on them.
		AddHandler(KeyDownEvent, WindowKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
		Closed += (_, _) => Release();
		AppWindows.Track(this);
		UpdateState();
	}

	/// <summary>Builds the menu, the toolbar and the two sides</summary>
	private Control BuildLayout() {
		MenuItem file = new() { Header = Strings.Menu_File };
		file.Items.Add(Item(Strings.Compare_ExportReport, null, () => ExportReport(), into: ExportItem));
		file.Items.Add(new Separator());
		file.Items.Add(Item(Strings.File_Close, "Ctrl+W", Close));

		MenuItem view = new() { Header = Strings.Menu_View };
		ScrollTogetherItem.ToggleType = MenuItemToggleType.CheckBox;
		view.Items.Add(Item(Strings.Compare_ScrollTogether, null, () => SetScrollTogether(!ScrollTogether), into: ScrollTogetherItem));
		view.Items.Add(new Separator());
		view.Items.Add(Item(Strings.View_FitWidth, "Ctrl+D2", FitWidth));
		view.Items.Add(Item(Strings.View_ZoomIn, "Ctrl+OemPlus", () => ZoomBy(1.25)));
		view.Items.Add(Item(Strings.View_ZoomOut, "Ctrl+OemMinus", () => ZoomBy(0.8)));

		MenuItem go = new() { Header = Strings.Menu_Go };
		go.Items.Add(Item(Strings.Compare_PreviousChange, "Alt+Up", PreviousChange, into: PreviousItem));
		go.Items.Add(Item(Strings.Compare_NextChange, "Alt+Down", NextChange, into: NextItem));

		foreach (MenuItem menu in new[] { file, view, go }) AppMenu.Add(menu);

		StackPanel toolbar = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
		toolbar.Children.Add(AppMenu.Button);
		toolbar.Children.Add(new Border { Classes = { "separator" } });

		Glyph(PreviousButton, "\uF2B7", Strings.Compare_PreviousChange, 14);
		PreviousButton.Click += (_, _) => PreviousChange();
		Glyph(NextButton, "\uF2A4", Strings.Compare_NextChange, 14);
		NextButton.Click += (_, _) => NextChange();
		toolbar.Children.Add(PreviousButton);
		toolbar.Children.Add(NextButton);
		toolbar.Children.Add(new Border { Classes = { "separator" } });

		ScrollTogetherButton.Classes.Add("glyph");
		ScrollTogetherButton.Content = "\uF4E5";
		ScrollTogetherButton.IsChecked = true;
		ToolTip.SetTip(ScrollTogetherButton, Strings.Compare_ScrollTogether);
		AutomationProperties.SetName(ScrollTogetherButton, Strings.Compare_ScrollTogether);
		// A ToggleButton has already flipped IsChecked when Click fires, so its new state is
		// passed on to keep the menu item in step and align the sides.
		ScrollTogetherButton.Click += (_, _) => SetScrollTogether(ScrollTogether);
		toolbar.Children.Add(ScrollTogetherButton);
		toolbar.Children.Add(new Border { Classes = { "separator" } });

		Glyph(ZoomOutButton, "\uF8C7", Strings.Toolbar_ZoomOut);
		ZoomOutButton.Click += (_, _) => ZoomBy(0.8);
		Glyph(ZoomInButton, "\uF8C5", Strings.Toolbar_ZoomIn);
		ZoomInButton.Click += (_, _) => ZoomBy(1.25);
		toolbar.Children.Add(ZoomOutButton);
		toolbar.Children.Add(ZoomInButton);
		toolbar.Children.Add(new Border { Classes = { "separator" } });

		foreach ((string text, ChangeKind kind) in new[] { (Strings.Compare_Added, ChangeKind.Added), (Strings.Compare_Removed, ChangeKind.Removed), (Strings.Compare_Changed, ChangeKind.Changed), (Strings.Compare_Moved, ChangeKind.Moved) }) {
			toolbar.Children.Add(Chip(kind, new Thickness(10, 0, 6, 0)));
			toolbar.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
		}

		StackPanel right = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Spacing = 8 };
		ProgressBar progress = Progress;
		progress.IsVisible = false;
		progress.Width = 120;
		progress.MinWidth = 120;
		progress.Minimum = 0;
		progress.Maximum = 1;
		progress.VerticalAlignment = VerticalAlignment.Center;
		right.Children.Add(progress);
		Button compare = CompareButton;
		compare.Content = Strings.Compare_Compare;
		compare.Classes.Add("accent");
		compare.MinWidth = 96;
		compare.HorizontalContentAlignment = HorizontalAlignment.Center;
		compare.Click += (_, _) => StartComparison();
		right.Children.Add(compare);

		Button export = ExportButton;
		export.Content = Strings.Compare_ExportReport;
		// Opens a modal save dialog that pumps its own loop: deferring past the current dispatcher frame leaves the window untouched meanwhile.
		export.Click += (_, _) => Dispatcher.UIThread.Post(() => ExportReport());
		right.Children.Add(export);

		DockPanel actions = new();
		DockPanel.SetDock(right, Dock.Right);
		actions.Children.Add(right);
		actions.Children.Add(toolbar);

		Border strip = new() { Padding = new Thickness(6, 4, 8, 4), BorderThickness = new Thickness(0, 0, 0, 1) };
		strip.Bind(Border.BorderBrushProperty, strip.GetResourceObservable("PdfDividerBrush"));
		strip.Child = new ScrollViewer {
			Content = actions,
			HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden,
			VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
		};

		// The list: a bold heading, a one line count, then every change - one click takes you to it.
		ListHeader.Text = Strings.Compare_Changes;
		ListHeader.FontWeight = FontWeight.SemiBold;
		ListHeader.FontSize = 15;
		Summary.Classes.Add("secondary");
		Summary.Margin = new Thickness(0, 2, 0, 0);
		Summary.TextWrapping = TextWrapping.Wrap;

		// The prompt for an empty start - its own text block rather than a list item.
		EmptyText.Text = Strings.Compare_ChooseTwo;
		EmptyText.TextWrapping = TextWrapping.Wrap;
		EmptyText.Classes.Add("secondary");
		EmptyText.Margin = new Thickness(14, 12, 14, 0);

		StackPanel heading = new() { Margin = new Thickness(14, 12, 14, 8) };
		heading.Children.Add(ListHeader);
		heading.Children.Add(Summary);

		ChangeList.Background = Brushes.Transparent;

		// Room for the selected row's outline - the list ends where its region does, so without it the outline is cut off at the edge.
		ChangeList.Padding = new Thickness(0, 0, 24, 0);
		ScrollViewer.SetHorizontalScrollBarVisibility(ChangeList, ScrollBarVisibility.Disabled);

		// The heading stays above the scroll position - only the rows below it scroll.
		DockPanel listPanel = new();
		DockPanel.SetDock(heading, Dock.Top);
		DockPanel.SetDock(EmptyText, Dock.Top);
		listPanel.Children.Add(heading);
		listPanel.Children.Add(EmptyText);
		listPanel.Children.Add(ChangeList);

		ListPanel.Child = listPanel;
		ListPanel.Width = 280;
		ListPanel.BorderThickness = new Thickness(0, 0, 1, 0);
		ListPanel.Bind(Border.BorderBrushProperty, ListPanel.GetResourceObservable("PdfDividerBrush"));
		ListPanel.Bind(Border.BackgroundProperty, ListPanel.GetResourceObservable("PdfBarBrush"));

		// The two sides share the space evenly, each with its name and its own scroll bar.
		Grid pages = new() { ColumnDefinitions = new ColumnDefinitions("*,*") };
		BuildSide(_original);
		BuildSide(_revised);
		Grid.SetColumn(_revised.Frame, 1);
		_original.Frame.BorderThickness = new Thickness(0, 0, 1, 0);
		_original.Frame.Bind(Border.BorderBrushProperty, _original.Frame.GetResourceObservable("PdfDividerBrush"));
		pages.Children.Add(_original.Frame);
		pages.Children.Add(_revised.Frame);

		DockPanel host = new();
		DockPanel.SetDock(ListPanel, Dock.Left);
		host.Children.Add(ListPanel);
		host.Children.Add(pages);

		// The toolbar stretches across the whole top of the window.
		DockPanel root = new();
		DockPanel.SetDock(strip, Dock.Top);
		root.Children.Add(strip);
		root.Children.Add(host);
		return root;
	}

	/// <summary>Wires one side's header, empty state and scroll bar</summary>
	private void BuildSide(Side side) {
		side.Name.FontWeight = FontWeight.SemiBold;
		side.Name.TextTrimming = TextTrimming.CharacterEllipsis;
		side.Name.VerticalAlignment = VerticalAlignment.Center;
		side.HeaderChoose.Content = Strings.Compare_Choose;
		side.HeaderChoose.Margin = new Thickness(8, 0, 0, 0);
		// Posted for the same reason as menu items: the dialog opens after the click has finished.
		side.HeaderChoose.Click += (_, _) => Dispatcher.UIThread.Post(() => Choose(side.IsOriginal));

		DockPanel header = new();
		DockPanel.SetDock(side.HeaderChoose, Dock.Right);
		header.Children.Add(side.HeaderChoose);
		header.Children.Add(side.Name);
		side.Header.Child = header;
		side.Header.Padding = new Thickness(12, 6, 8, 6);
		side.Header.BorderThickness = new Thickness(0, 0, 0, 1);
		side.Header.MinHeight = 44;
		side.Header.Bind(Border.BorderBrushProperty, side.Header.GetResourceObservable("PdfDividerBrush"));

		side.PlaceholderChoose.Content = Strings.Compare_Choose;
		side.PlaceholderChoose.HorizontalAlignment = HorizontalAlignment.Center;
		side.PlaceholderChoose.MinWidth = 110;
		side.PlaceholderChoose.HorizontalContentAlignment = HorizontalAlignment.Center;
		side.PlaceholderChoose.Margin = new Thickness(0, 14, 0, 0);
		side.PlaceholderChoose.Click += (_, _) => Dispatcher.UIThread.Post(() => Choose(side.IsOriginal));

		StackPanel hint = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
		hint.Children.Add(new TextBlock { Text = "\uF379", FontFamily = Icons.Regular, FontSize = 48, Opacity = 0.5, HorizontalAlignment = HorizontalAlignment.Center });
		hint.Children.Add(side.PlaceholderChoose);
		side.Placeholder.Child = hint;
		side.Placeholder.Bind(Border.BackgroundProperty, side.Placeholder.GetResourceObservable("PdfCanvasBrush"));

		// The scroll bar sits beside the view; the placeholder covers both while the side is empty.
		Grid pane = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
		pane.Children.Add(side.View);
		Grid.SetColumn(side.Bar, 1);
		pane.Children.Add(side.Bar);
		pane.Children.Add(side.Placeholder);
		// Added last and spanning both columns, the placeholder covers the view and its bar while
		// the side is empty.
		Grid.SetColumnSpan(side.Placeholder, 2);

		DockPanel.SetDock(side.Header, Dock.Top);
		side.Root.Children.Add(side.Header);
		side.Root.Children.Add(pane);
		side.Frame.Child = side.Root;

		// Dropping a pdf on a side opens it there.
		DragDrop.SetAllowDrop(side.Root, true);
		// Direct and Bubble, so a drag over the view or header still reaches the side's root.
		side.Root.AddHandler(DragDrop.DragOverEvent, (_, e) => e.DragEffects = e.DataTransfer.Contains(DataFormat.File) ? DragDropEffects.Copy : DragDropEffects.None, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
		side.Root.AddHandler(DragDrop.DropEvent, (_, e) => {
			IStorageItem[]? dropped = e.DataTransfer.TryGetFiles();
			if (dropped == null || dropped.Length == 0) return;
			string[] files = [.. dropped.Select(item => item.TryGetLocalPath()).OfType<string>()];
			if (files.Length == 0) return;
			e.Handled = true;
			// Posted so the drop finishes before a password or error dialog opens; paths without a
			// local file were dropped above.
			Dispatcher.UIThread.Post(() => Chosen(side.IsOriginal, files));
		}, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
	}

	/// <summary>Wires a side's view - its ticks, its following and its zooming</summary>
	private void SetUpSide(Side side) {
		ComparePagesView view = side.View;
		view.ScrollChanged += () => UpdateBar(side);
		view.UserScrolled += () => Follow(side);
		view.ZoomRequested += ZoomBy;
		side.Bar.Scroll += (_, e) => view.SetVerticalOffset(e.NewValue);
	}

	/// <summary>A small square badge in the kind's colour</summary>
	private static Border Chip(ChangeKind kind, Thickness margin) => new() {
		Width = 10, Height = 10, CornerRadius = new CornerRadius(2),
		Background = new SolidColorBrush(ComparePagesView.ColorOf(kind)),
		Margin = margin, VerticalAlignment = VerticalAlignment.Center
	};

	private static void Glyph(Button button, string glyph, string tip, double size = 18) {
		button.Classes.Add("glyph");
		// At size 18 the glyph is plain content styled by the "glyph" class; other sizes need
		// their own text block with font and size set.
		button.Content = size == 18 ? glyph : new TextBlock { Text = glyph, FontFamily = Icons.Regular, FontSize = size };
		// The tooltip and the automation name both get the text after AccessKeys.Remove, so they match.
		tip = AccessKeys.Remove(tip);
		ToolTip.SetTip(button, tip);
		AutomationProperties.SetName(button, tip);
	}

	/// <summary>A menu item that acts after its click has finished its own cleanup</summary>
	/// <remarks>Opening a file dialog from inside the click keeps the item's state - such as the tapped sub menu - alive, so the dialog appears behind a window that looks open but cannot be used.</remarks>
	private static MenuItem Item(string header, string? gesture, Action action, MenuItem? into = null) {
		MenuItem item = into ?? new MenuItem();
		item.Header = header;
		if (gesture != null) item.InputGesture = KeyGesture.Parse(gesture);
		item.Click += (_, _) => Dispatcher.UIThread.Post(action);
		return item;
	}

	/// <summary>Asks for a file to put in a side</summary>
	private void Choose(bool original) {
		string[]? chosen = ChooseFilesForTests != null ? ChooseFilesForTests(this) : DocumentOpener.AskForFiles(this, Strings.Compare_Title, pdfs: true, pictures: false);
		if (chosen is { Length: > 0 }) Chosen(original, chosen);
	}

	/// <summary>Puts the first chosen pdf in a side and a second one, if there is one, in the other</summary>
	private void Chosen(bool original, string[] files) {
		string[] pdfs = [.. files.Where(ImportSource.IsPdf)];
		if (pdfs.Length == 0) return;
		// With one pdf the comparison starts at once; with two, the first loads without comparing
		// and the second, loaded only if the first succeeded, starts a single comparison. Dropping
		// a.pdf and b.pdf on the revised side puts b in the original.
		if (Load(original, pdfs[0], compare: pdfs.Length == 1) && pdfs.Length > 1) Load(!original, pdfs[1]);
	}

	/// <summary>Opens a file into one side, asking for a password while it stays encrypted</summary>
	/// <remarks>Returns false once the user gives up or the file cannot be opened.</remarks>
	public bool Load(bool original, string path, bool compare = true) {
		string name = Path.GetFileName(path);
		PdfDocument? document = null;
		try {
			byte[] bytes = File.ReadAllBytes(path);
			// Only a password error leads to the prompt; any other failure reaches the outer catch
			// and its error dialog.
			try { document = new PdfDocument(bytes); } catch (PdfException loading) when (loading.Error == PdfError.PasswordRequired) {
				bool failed = false;
				while (document == null) {
					string? password = PasswordDialog.Ask(this, name, failed);
					if (password == null) break;                    // the user gave up
					// Any failure with a password, not just a wrong one, marks the next prompt as
					// a retry; the loop ends on success or when the dialog returns null.
					try { document = new PdfDocument(bytes, password); } catch (PdfException) { failed = true; }
				}
				// Giving up at the password prompt returns false with no error dialog.
				if (document == null) return false;
			}
		} catch (Exception failure) {
			MessageDialog.Show(this, string.Format(Strings.Error_CouldNotOpen, name), ErrorText.Describe(failure), MessageBoxImage.Error);
			return false;
		}
		// Outside the try, so a failure while showing the document is not reported as a failure to
		// open the file.
		SetDocument(original, document, name, Path.GetFullPath(path), compare);
		return true;
	}

	/// <summary>Shows a document in one side, replacing what was there</summary>
	/// <remarks>The comparison was computed against the replaced document, so it goes - the other side keeps its page and zoom.</remarks>
	public void SetDocument(bool original, PdfDocument document, string fileName, string? path = null, bool compare = true) {
		Side side = original ? _original : _revised;
		// Cancelled and cleared before the swap, because both the running comparison and the old
		// result refer to the document being replaced.
		CancelComparison();
		ClearComparison();
		PdfDocument? displaced = side.Document;
		side.Document = document;
		side.Path = path;
		side.FileName = fileName;
		side.View.SetDocument(document);
		// The displaced document is not disposed here, because a comparison that was just
		// cancelled may still be reading it on the thread pool.
		if (displaced != null) DisposeAfterComparing(displaced);
		UpdateState();
		if (compare && _original.Document != null && _revised.Document != null) StartComparison();
	}

	/// <summary>Compares the two sides again</summary>
	public void StartComparison() {
		if (_original.Document is not { } original || _revised.Document is not { } revised) return;
		CancelComparison();
		ClearComparison();
		CancellationTokenSource cancel = new();
		_comparing = cancel;
		// Progress<T> posts to the context it was created on, the UI thread here; a report from a
		// run that is no longer current is ignored so the bar does not jump back.
		Progress<double> progress = new(value => { if (_comparing == cancel) Progress.Value = value; });
		Progress.Value = 0;
		// Passing the token to Task.Run as well makes a run cancelled before it starts end as
		// cancelled, which Finish treats as silent.
		var task = Task.Run(() => Comparer.Compare(original, revised, progress, cancel.Token), cancel.Token);
		// Comparing is the Finish task rather than the raw comparison, so anyone waiting on it
		// also waits for the list and views to be filled.
		Comparing = Finish(task, cancel);
		UpdateState();
	}

	private async Task Finish(Task<Comparison> task, CancellationTokenSource cancel) {
		Comparison? result = null;
		Exception? failure = null;
		try { result = await task; } catch (OperationCanceledException) { } catch (Exception thrown) { failure = thrown; }
		// CancelComparison nulls _comparing and a newer run replaces it, so a cancelled or
		// superseded run drops its result here and leaves the window to the current one.
		if (_comparing != cancel) return;                               // one started later
		_comparing = null;
		cancel.Dispose();
		if (failure != null) {
			Log.Write(failure);
			UpdateState();
			MessageDialog.Show(this, Strings.Compare_Failed, ErrorText.Describe(failure), MessageBoxImage.Error);
			return;
		}
		if (result != null) ShowComparison(result);
		UpdateState();
	}

	private void CancelComparison() {
		// _comparing is cleared before Cancel so that Finish no longer sees this run as current,
		// whichever thread notices the cancellation first.
		if (_comparing is { } cancel) { _comparing = null; cancel.Cancel(); }
	}

	/// <summary>Forgets the current comparison's differences - before a new one or a document change</summary>
	private void ClearComparison() {
		_comparison = null;
		_original.View.Comparison = null;
		_revised.View.Comparison = null;
		_updatingList = true;
		ChangeList.Items.Clear();
		_updatingList = false;
	}

	private void ShowComparison(Comparison comparison) {
		_comparison = comparison;
		_original.View.Comparison = comparison;
		_revised.View.Comparison = comparison;
		_updatingList = true;
		ChangeList.Items.Clear();
		// Rows are added in the order of Changes, so a row's Tag matches its position.
		for (int i = 0; i < comparison.Changes.Count; i++) ChangeList.Items.Add(ItemFor(comparison.Changes[i], i));
		_updatingList = false;
		UpdateState();
		// Selecting the first change also takes both sides to it.
		if (comparison.Changes.Count > 0) SelectChange(0);
	}

	/// <summary>The row for one change - its kind, its page and what it says</summary>
	private static ListBoxItem ItemFor(Change change, int index) {
		TextBlock kind = new() { Text = KindText(change.Kind), FontWeight = FontWeight.SemiBold };
		TextBlock page = new() { Text = PageText(change), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(8, 0, 0, 0) };
		page.Classes.Add("secondary");
		DockPanel top = new();
		DockPanel.SetDock(page, Dock.Right);
		top.Children.Add(page);
		top.Children.Add(kind);

		StackPanel body = new() { Spacing = 2 };
		body.Children.Add(top);
		string text = change.IsVisual
			? Strings.Compare_ChangedArea
			: change.Kind switch { ChangeKind.Removed => change.Left.Text, ChangeKind.Changed => $"{change.Left.Text} → {change.Right.Text}", _ => change.Right.Text };
		// A row with no text shows only its kind and page.
		if (text.Length > 0) body.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxLines = 3, TextTrimming = TextTrimming.CharacterEllipsis });
		if (change.IsVisual) body.Children.Add(new TextBlock { Text = Strings.Compare_ScannedPage, TextWrapping = TextWrapping.Wrap, FontSize = 11, Classes = { "tertiary" } });

		DockPanel item = new();
		Border badge = Chip(change.Kind, new Thickness(0, 5, 10, 0));
		badge.VerticalAlignment = VerticalAlignment.Top;
		DockPanel.SetDock(badge, Dock.Left);
		item.Children.Add(badge);
		item.Children.Add(body);
		return new ListBoxItem { Content = item, Tag = index, Padding = new Thickness(14, 7, 12, 7) };
	}

	/// <summary>A kind's name</summary>
	public static string KindText(ChangeKind kind) => kind switch { ChangeKind.Added => Strings.Compare_Added, ChangeKind.Removed => Strings.Compare_Removed, ChangeKind.Moved => Strings.Compare_Moved, _ => Strings.Compare_Changed };

	private static string PageText(Change change) {
		// A removal is placed by its original page, anything else by its revised page, each
		// falling back to the other side; pages count from 0, so page 4 reads as page 5, and a
		// change with no page on either side gives no text.
		int? page = change.Kind == ChangeKind.Removed ? change.Left.Page ?? change.Right.Page : change.Right.Page ?? change.Left.Page;
		return page is not >= 0 ? "" : string.Format(Strings.Page_Number, page + 1);
	}

	/// <summary>How many differences there are - "12 differences" and the zero/one/other forms</summary>
	public static string CountText(int count) => count switch {
		0 => Strings.Compare_NoDifferences,
		1 => string.Format(Strings.Compare_CountOne, 1),
		_ => string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Compare_CountOther, count)
	};

	/// <summary>The list's selected row, or -1</summary>
	internal int SelectedChange => ChangeList.SelectedIndex;

	/// <summary>Selects one difference and takes both sides to it</summary>
	/// <remarks>Selecting a row makes its handler show it, so the change is shown directly only when its row is already selected.</remarks>
	public void SelectChange(int index) {
		if (_comparison == null || index < 0 || index >= _comparison.Changes.Count) return;
		// Setting SelectedIndex to the index it already has raises no SelectionChanged, so an
		// already selected change is shown here directly.
		if (ChangeList.SelectedIndex == index) ShowChange(index); else ChangeList.SelectedIndex = index;
		ChangeList.ScrollIntoView(index);
	}

	/// <summary>The next change, or the first one</summary>
	public void NextChange() => SelectChange(ChangeList.SelectedIndex < 0 ? 0 : ChangeList.SelectedIndex + 1);

	/// <summary>The previous change</summary>
	public void PreviousChange() => SelectChange(ChangeList.SelectedIndex < 0 ? 0 : ChangeList.SelectedIndex - 1);

	private void ShowChange(int index) {
		if (_comparison is not { } comparison || index < 0 || index >= comparison.Changes.Count) return;
		Change change = comparison.Changes[index];
		_original.View.Current = index;
		_revised.View.Current = index;
		// Revealing scrolls both views, and without this flag each scroll would make the other
		// side follow and undo the reveal; only forced follows get through.
		_following = true;
		try {
			if (change.Left.First is { } original) _original.View.Reveal(original);
			if (change.Right.First is { } revised)  _revised.View.Reveal(revised);
			// An addition has no original area, so the original side is forced to follow even when
			// scrolling together is off; a removal does the same the other way.
			if (change.Left.Page == null) Follow(_revised, true);            // an addition has nothing in the other document to show
			else if (change.Right.Page == null) Follow(_original, true);       // nor has a removal
		} finally { _following = false; }
		UpdateState();
	}

	/// <summary>Turns scrolling both sides together on or off</summary>
	private void SetScrollTogether(bool on) {
		ScrollTogetherButton.IsChecked = on;
		ScrollTogetherItem.IsChecked = on;
		// Turning it on aligns the original to the revised side, or the revised to the original
		// when only the original is open.
		if (on) Follow(_revised.View.Document != null ? _revised : _original, force: true);
	}

	/// <summary>Moves the other side to the same place in its document</summary>
	private void Follow(Side from, bool force = false) {
		// Parsed as (_following && !force) || (!ScrollTogether && !force): a forced follow passes
		// both checks.
		if (_following && !force || (!ScrollTogether && !force)) return;
		Side other = from.IsOriginal ? _revised : _original;
		if (from.View.Position is not (int page, double fraction) || other.View.Frames.Count == 0) return;
		(int, double)? target = _comparison != null
			? _comparison.Follow(from.IsOriginal, page, fraction)
			: (page < other.View.Frames.Count ? (page, fraction) : (other.View.Frames.Count - 1, 1d));
		// The comparison's mapping can give no position, and then the other side stays where it
		// is.
		if (target is not (int targetPage, double targetFraction)) return;
		// The earlier value is restored rather than false, because ShowChange calls this while
		// _following is already true.
		bool was = _following;
		_following = true;
		try { other.View.ShowPosition(targetPage, targetFraction); } finally { _following = was; }
	}

	private void UpdateBar(Side side) {
		ComparePagesView view = side.View;
		// Maximum is the distance that can be scrolled: extent 5000 and viewport 800 give 4200,
		// and never less than 0 when the pages fit.
		side.Bar.Maximum = Math.Max(0, view.ExtentHeight - view.ViewportHeight);
		side.Bar.ViewportSize = view.ViewportHeight;
		// A page step moves 90% of the view, so a strip of the last view stays in sight.
		side.Bar.LargeChange = view.ViewportHeight * 0.9;
		side.Bar.SmallChange = 48;
		side.Bar.Value = view.VerticalOffset;
	}

	private void ZoomBy(double factor) {
		// Both sides take one zoom, read from the original when it is open; 1.25 and 0.8 undo each
		// other, as 1.25 × 0.8 = 1.
		double zoom = (_original.View.Document != null ? _original.View : _revised.View).Zoom * factor;
		_original.View.SetZoom(zoom);
		_revised.View.SetZoom(zoom);
		// Zooming moves content, so the sides are aligned again when scrolling together.
		Follow(_revised.View.Document != null ? _revised : _original, force: ScrollTogether);
	}

	private void FitWidth() { _original.View.FitWidth(); _revised.View.FitWidth(); }

	private void UpdateState() {
		foreach (Side side in new[] { _original, _revised }) {
			bool open = side.Document != null;
			side.Name.Text = side.FileName;
			side.Header.IsVisible = open;
			side.Placeholder.IsVisible = !open;
			side.Bar.IsVisible = open;
			if (side.Path is { } path) ToolTip.SetTip(side.Name, path);
		}

		bool both = _original.Document != null && _revised.Document != null;
		bool comparing = _comparing != null;
		EmptyText.IsVisible = !both;
		Progress.IsVisible = comparing;
		// Compare is offered only when both sides are open and there is no result and no run.
		CompareButton.IsVisible = both && _comparison == null && !comparing;
		Summary.Text = comparing ? Strings.Compare_Comparing : _comparison is { } result ? CountText(result.Changes.Count) : "";
		Summary.IsVisible = Summary.Text.Length > 0;

		int count = _comparison?.Changes.Count ?? 0, index = ChangeList.SelectedIndex;
		bool any = _comparison != null && !comparing;
		ExportButton.IsEnabled = ExportItem.IsEnabled = any;
		// With nothing selected the index is -1, so Previous is off and Next is on whenever there
		// is a change.
		PreviousButton.IsEnabled = PreviousItem.IsEnabled = count > 0 && index > 0;
		NextButton.IsEnabled = NextItem.IsEnabled = count > 0 && index < count - 1;
		ScrollTogetherItem.IsChecked = ScrollTogether;
	}

	/// <summary>The comparison window's keys</summary>
	private void WindowKeyDown(object? sender, KeyEventArgs e) {
		// Only Alt, Control and Shift count, so another modifier held as well does not stop a
		// match.
		KeyModifiers modifiers = e.KeyModifiers & (KeyModifiers.Alt | KeyModifiers.Control | KeyModifiers.Shift);
		const KeyModifiers ControlShift = KeyModifiers.Control | KeyModifiers.Shift;
		Action? action = (modifiers, e.Key) switch {
			(KeyModifiers.Control, Key.W) => Close,
			(KeyModifiers.None, Key.F10) => AppMenu.Open,
			(KeyModifiers.Alt, Key.Down) => NextChange, (KeyModifiers.Alt, Key.Up) => PreviousChange,
			(KeyModifiers.Control, Key.OemPlus) or (KeyModifiers.Control, Key.Add) => () => ZoomBy(1.25),
			(ControlShift, Key.OemPlus) or (ControlShift, Key.Add) => () => ZoomBy(1.25),
			(KeyModifiers.Control, Key.OemMinus) or (KeyModifiers.Control, Key.Subtract) => () => ZoomBy(0.8),
			(KeyModifiers.Control, Key.D2) or (KeyModifiers.Control, Key.NumPad2) => FitWidth,
			_ => null
		};
		if (action == null) return;
		// Marked handled first so the control underneath never also gets the key.
		e.Handled = true;
		action();
	}

	// MARK: - Reports

	/// <summary>The labels the report writes - the two file names, then a page's number</summary>
	internal ReportTexts MakeReportTexts(Comparison comparison) => new() {
		Title = ReportTitle, LeftName = _original.FileName, RightName = _revised.FileName, Changes = Strings.Compare_Changes, Summary = CountText(comparison.Changes.Count),
		Added = Strings.Compare_Added, Removed = Strings.Compare_Removed, Changed = Strings.Compare_Changed, Moved = Strings.Compare_Moved,
		// The report passes page numbers that already count from 1.
		Page = page => string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Page_Number, page),
		ChangedArea = Strings.Compare_ChangedArea, ScannedPage = Strings.Compare_ScannedPage
	};

	/// <summary>The report's title - the two file names with their extensions taken off</summary>
	internal string ReportTitle => string.Format(Strings.Compare_ReportTitle, Path.GetFileNameWithoutExtension(_original.FileName), Path.GetFileNameWithoutExtension(_revised.FileName));

	/// <summary>Saves the comparison as a one-page PDF and reports whether it did</summary>
	public bool ExportReport() {
		// Export needs a finished comparison and both documents still open, and is refused while a
		// comparison runs.
		if (_comparison is not { } comparison || _original.Document is not { } original || _revised.Document is not { } revised || _comparing != null) return false;
		// Characters not allowed in a file name become '_', so "A/B" turns into "A_B".
		string name = new(ReportTitle.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == '/' ? '_' : c).ToArray());
		// Starts in the revised file's folder, else the original's; with neither path
		// GetDirectoryName("") gives null.
		string? start = Path.GetDirectoryName(_revised.Path ?? _original.Path ?? "");
		string? destination = SaveLocationForTests != null
			? SaveLocationForTests(this, name + ".pdf")
			: DocumentOpener.AskForSaveLocation(this, name + ".pdf", start);
		if (destination == null) return false;
		ReportTexts texts = MakeReportTexts(comparison);
		// The report is written to a hidden file beside the destination and then moved over it, so
		// a failed write never leaves a half-written destination; eight hex digits of a new Guid
		// keep two exports apart, as in ".Report.pdf.ab12cd34.tmp".
		string temporary = Path.Combine(Path.GetDirectoryName(destination) ?? ".", "." + Path.GetFileName(destination) + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp");
		try {
			// Text the app fonts cannot show gets glyph outlines through DocumentEditor.Fonts' fallback.
			byte[] bytes = Modal.Wait(Task.Run(() => ComparisonReport.Write(comparison, original, revised, texts, DocumentEditor.Fonts, PaperSize.Standard)));
			File.WriteAllBytes(temporary, bytes);
			File.Move(temporary, destination, overwrite: true);
			return true;
		} catch (Exception failure) {
			// Deleting the leftover is best effort; its own failure is ignored so the real error
			// is the one shown.
			try { File.Delete(temporary); } catch { }
			MessageDialog.Show(this, string.Format(Strings.Error_CouldNotSave, Path.GetFileName(destination)), ErrorText.Describe(failure), MessageBoxImage.Error);
			return false;
		}
	}

	// MARK: - Comparisons

	/// <summary>Keeps a replaced document until any comparison running over it has ended, then disposes it on the main thread</summary>
	private void DisposeAfterComparing(PdfDocument document) {
		_retired.Add(document);
		// Waits for the comparison task as it stands now, then disposes on the UI thread; Remove
		// succeeding means a document retired twice is disposed only once.
		Comparing.ContinueWith(_ => Dispatcher.UIThread.Post(() => { if (_retired.Remove(document)) document.Dispose(); }), TaskScheduler.Default);
	}

	private void Release() {
		CancelComparison();
		// The views let go first, then the documents wait for any running comparison before they
		// are disposed.
		_original.View.SetDocument(null);
		_revised.View.SetDocument(null);
		foreach (PdfDocument document in new[] { _original.Document, _revised.Document }.OfType<PdfDocument>()) DisposeAfterComparing(document);
		_original.Document = null;
		_revised.Document = null;
	}

	/// <summary>The one side of the window - its document, its view and the controls around it</summary>
	internal sealed class Side {
		public required bool IsOriginal { get; init; }
		public required ComparePagesView View { get; init; }
		public PdfDocument? Document { get; set; }
		public string? Path { get; set; }
		/// <summary>
		/// AllowAutoHide is off so the bar stays visible beside the pages.
		/// </summary>
		public ScrollBar Bar { get; } = new() { Orientation = Orientation.Vertical, AllowAutoHide = false };
		public string FileName { get; set; } = "";
		public TextBlock Name { get; } = new();
		public Button HeaderChoose { get; } = new();
		public Button PlaceholderChoose { get; } = new();
		public Border Placeholder { get; } = new();
		public Border Header { get; } = new();
		public DockPanel Root { get; } = new();
		public Border Frame { get; } = new();
	}

	/// <summary>Opens the compare window, its original side filled in with the document's file when it has one</summary>
	public static CompareWindow Open(DocumentWindow from) {
		CompareWindow window = new();
		// Only an existing file is loaded, so a document never saved or since deleted leaves the
		// original side empty; with the revised side empty no comparison starts.
		if (from?.FilePath is { } path && File.Exists(path)) window.Load(true, path, compare: true);
		// Offscreen windows skip centring.
		if (!AppWindows.Offscreen) window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
		window.Show();
		return window;
	}

}
