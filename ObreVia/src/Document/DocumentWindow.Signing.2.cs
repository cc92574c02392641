/*
 * Drives the annotation and signing side of the document window: the tool toggles and their
 * variant pull-downs, the options bar for the current tool or the selected annotation, the sign
 * menu, the notice bar and the banner summarising a signed document's signatures. SigningChanged
 * listens to the editor and refreshes the banner or the lasting state notice. Tool, annotation and
 * shared style changes go through UpdateTools, which writes button and box state under the
 * _updatingTools and _updatingOptions flags so the handlers those writes trigger do not feed back
 * into the editor. Anything that switches tool or places a signature first commits an open canvas
 * text box.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ObreVia.Engine;
using ObreVia.Engine.Signing;
using ObreVia.Foundation;
using ObreVia.MarkupTools;
using ObreVia.Pages;
using ObreVia.Sign;
using ObreVia.Resources;

namespace ObreVia.Document;

/// Everything the document window does about annotations and signatures.
public partial class DocumentWindow
{
    /// <summary>
    /// Line width choices in LineWidthBox order. UpdateTools picks the entry within 0.01 of the
    /// tool's width, so a width that is not listed leaves the box empty.
    /// </summary>
    private static readonly (string Title, double Width)[] Widths =
    [
        (Strings.Options_Thin, 1),
        (Strings.Options_Medium, 2),
        (Strings.Options_Thick, 4)
    ];

    /// <summary>
    /// Font sizes in points, in FontSizeBox order; a style's size is rounded to a whole number
    /// before lookup.
    /// </summary>
    private static readonly int[] FontSizes = [9, 10, 11, 12, 14, 16, 18, 24, 32, 48];

    // The bars above the canvas: the notice bar and the signature banner.
    private void SetUpSigning()
    {
        // Closing the notice also drops a pending certificate placement, so the placement hint and
        // the placement end together.
        NoticeClose.Click += (_, _) =>
        {
            if (Editor.CertificatePlacement != null) Editor.CertificatePlacement = null;
            HideNotice();
        };
        // Opens the sidebar first if it is hidden and saves that as the preference, then shows its
        // signature list.
        SignatureBarButton.Click += (_, _) =>
        {
            if (SidebarToggle.IsChecked != true)
            {
                SidebarToggle.IsChecked = true;
                Preferences.Shared.ShowSidebar = true;
                ApplySidebar();
            }
            Sidebar.ShowSignatures();
        };
        Editor.PropertyChanged += SigningChanged;
        // Editor notices and cautions appear as timed notices, in the success or caution colour.
        Editor.NoticeRaised += text => ShowNotice(text, "\uF299", AppTheme.SuccessBrush, stays: false);
        Editor.CautionRaised += text => ShowNotice(text, "\uF86A", AppTheme.CautionBrush, stays: false);
        UpdateSignatureBar();
    }

    private void SigningChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Changes to the signature list or its checking redraw the banner; signing, placement and
        // text-editing changes refresh the lasting notice.
        switch (e.PropertyName)
        {
            case nameof(DocumentEditor.Signatures):
            case nameof(DocumentEditor.IsCheckingSignatures):
                UpdateSignatureBar();
                break;
            case nameof(DocumentEditor.IsSigning):
            case nameof(DocumentEditor.CertificatePlacement):
            case nameof(DocumentEditor.IsEditingText):
                UpdateStateNotice();
                break;
        }
    }

    /// Signing with a certificate: the dialog, then either an invisible
    /// signature on the current page or a placement on the canvas.
    private void BeginCertificateSigning()
    {
        // Does nothing unless the editor allows certificate signing and LicenseGate.AllowsChanges
        // returns true.
        if (!Editor.CanSignWithCertificate || !LicenseGate.AllowsChanges()) return;
        // Any open canvas text box is committed and the select tool restored before the dialog
        // opens, so no drawing tool is active during placement.
        _canvas.EndTextBox(commit: true);
        Editor.Tool = MarkupTools.Tool.Select;
        var job = CertificateSignWindow.Ask(this);
        // A null job from the dialog signs nothing.
        if (job != null)
        {
            // Invisible signatures need no position and go on the current page at once. Visible
            // ones become CertificatePlacement, which SigningChanged turns into the placement
            // hint.
            if (job.Appearance == CertificateSignJob.Look.Invisible)
                Editor.SignWithCertificate(job, Editor.CurrentPage, null);
            else
                Editor.CertificatePlacement = job;
        }
        _canvas.Focus();
    }

    public void SignForChecks()
    {
        // Builds a fixed self-signed identity and a job using the details appearance.
        var job = new CertificateSignJob(
            new SigningIdentity(PdfSigner.MakeSelfSignedCertificate("Sam Example", "", "BelsaRel", "Engineering", 1),
                SigningIdentity.Source.Own, null, null),
            CertificateSignJob.Look.Details, null, "Engineering", "I approve this document", "Zurich", false);
        // Signs page 0 at a fixed 220-by-60 rectangle at (330, 690), in PdfRect's units.
        Editor.SignWithCertificate(job, 0, new PdfRect(330, 690, 220, 60));
        // The continuation posts to the UI dispatcher before touching the sidebar controls.
        Editor.SigningFinished.ContinueWith(_ => Dispatcher.UIThread.Post(() =>
        {
            SidebarToggle.IsChecked = true;
            ApplySidebar();
            Sidebar.ShowSignatures();
        }));
    }

    public void EditTextForChecks(string needle)
    {
        // Switches to the text editing tool, then opens the paragraph editor on the given text.
        ChooseTool(MarkupTools.Tool.EditText);
        _canvas.OpenParagraphEditor(needle, null);
    }

    /// The working states shown in the notice bar: signing, changing text
    /// and placing a certificate signature.
    private void UpdateStateNotice()
    {
        // Only one state notice shows at a time, in this priority: signing, then text editing,
        // then certificate placement. When none applies, the bar is hidden only if it held a state
        // notice, so a timed notice keeps running.
        if (Editor.IsSigning)
            ShowNotice(string.Format(Strings.CertificateSign_Signing, Editor.SigningAs), "\uF6DD",
                AppTheme.AccentBrush, stays: true);
        else if (Editor.IsEditingText)
            ShowNotice(Strings.EditText_Changing, "\uF7DA", AppTheme.AccentBrush, stays: true);
        else if (Editor.CertificatePlacement != null)
            ShowNotice(Strings.CertificateSign_PlaceHint, "\uF27F", AppTheme.AccentBrush, stays: true);
        else if (_stateNotice) HideNotice();
    }

    private void ShowNotice(string message, string glyph, IBrush brush, bool stays)
    {
        NoticeText.Text = message;
        NoticeGlyph.Text = glyph;
        NoticeGlyph.Foreground = brush;
        NoticeBar.IsVisible = true;
        // stays marks a state notice. It has no timer, and only a later UpdateStateNotice or the
        // close button hides it.
        _stateNotice = stays;
        // Any running countdown stops, so a new timed notice gets its full 8 seconds.
        _noticeTimer?.Stop();
        if (stays) return;
        // The timer is created once. Its tick hides the bar unless a state notice has replaced the
        // timed one in the meantime.
        if (_noticeTimer == null)
        {
            _noticeTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(8)
            };
            _noticeTimer.Tick += (_, _) => { _noticeTimer.Stop(); if (!_stateNotice) HideNotice(); };
        }
        _noticeTimer.Start();
    }

    private void HideNotice()
    {
        // Clears the state flag together with the bar, so UpdateStateNotice and the timer both see
        // the bar as empty.
        _noticeTimer?.Stop();
        NoticeBar.IsVisible = false;
        _stateNotice = false;
    }

    private void UpdateSignatureBar()
    {
        // Unsigned documents get no banner.
        if (!Editor.IsSigned)
        {
            SignatureBar.IsVisible = false;
            return;
        }
        SignatureBar.IsVisible = true;
        // While checks run, the spinner replaces the glyph and the plain bar background is used.
        if (Editor.IsCheckingSignatures)
        {
            SignatureBarProgress.IsVisible = true;
            SignatureBarGlyph.IsVisible = false;
            SignatureBarTitle.Text = Strings.Signatures_Checking;
            SignatureBarDetail.Text = "";
            SignatureBar.Background = AppTheme.Brush("PdfBarBrush");
            return;
        }
        // Each signature gets a status from its trust, and the lowest Rank is taken as the most
        // serious.
        var statuses = Editor.Signatures.Select(signature
            => SignatureStatus.Of(signature, Editor.TrustOf(signature))).ToList();
        // One banner for them all, judged by the most serious.
        var worst = statuses.OrderBy(status => status.Rank).First();
        SignatureBarProgress.IsVisible = false;
        SignatureBarGlyph.IsVisible = true;
        SignatureBarGlyph.Text = worst.Glyph;
        SignatureBarGlyph.Foreground = worst.Brush;
        // With several signatures the title adds the count of the others, so three signatures give
        // the worst title with 2.
        SignatureBarTitle.Text = statuses.Count > 1
            ? string.Format(Strings.Status_AndMore, worst.Title, statuses.Count - 1) : worst.Title;
        // Two spaces separate the detail from the title. The tooltip carries the full detail
        // because the text may be trimmed, and it is removed when there is no detail.
        SignatureBarDetail.Text = worst.Detail.Length > 0 ? "  " + worst.Detail : "";
        ToolTip.SetTip(SignatureBarDetail, worst.Detail.Length > 0 ? worst.Detail : null);
        SignatureBar.Background = worst.Background;
    }

    private void SetUpTools()
    {
        // Mark and Shape read _lastMark and _lastShape at click time, so they pick the variant
        // used last.
        Wire(SelectTool, () => MarkupTools.Tool.Select);
        Wire(MarkTool, () => _lastMark);
        Wire(PenTool, () => MarkupTools.Tool.Pen);
        Wire(ShapeTool, () => _lastShape);
        Wire(TextTool, () => MarkupTools.Tool.Text);
        Wire(NoteTool, () => MarkupTools.Tool.Note);
        Wire(EditTextTool, () => MarkupTools.Tool.EditText);
        // The arrow buttons list all text-mark or shape variants.
        MarkMenuButton.Click += (_, _) => ShowVariants(MarkMenuButton, Tools.TextMarks);
        ShapeMenuButton.Click += (_, _) => ShowVariants(ShapeMenuButton, Tools.Shapes);
        // Mark and Shape get no tooltip here; UpdateTools sets theirs to the remembered variant.
        ToolTip.SetTip(SelectTool, Tools.Title(MarkupTools.Tool.Select));
        ToolTip.SetTip(PenTool, Tools.Title(MarkupTools.Tool.Pen));
        ToolTip.SetTip(TextTool, Tools.Title(MarkupTools.Tool.Text));
        ToolTip.SetTip(NoteTool, Tools.Title(MarkupTools.Tool.Note));
        ToolTip.SetTip(EditTextTool, Strings.Toolbar_EditText);
        SignButton.Click += (_, _) =>
        {
            // The sign menu is rebuilt on each click, so saved signatures and the ready state are
            // current.
            var menu = new ContextMenu { Placement = PlacementMode.Bottom };
            FillSignMenu(menu.Items);
            menu.Open(SignButton);
        };

        OptionsDone.Click += (_, _) =>
        {
            // Done leaves a drawing tool for select or, when select is already active, clears the
            // annotation selection. Either change reaches UpdateTools through EditorChanged, which
            // hides the bar.
            if (Editor.Tool != MarkupTools.Tool.Select) Editor.Tool = MarkupTools.Tool.Select;
            else Editor.SelectedAnnotation = null;
            _canvas.Focus();
        };
        OptionsDelete.Click += (_, _) => { Editor.RemoveSelectedAnnotation(); _canvas.Focus(); };

        foreach (var (title, _) in Widths) LineWidthBox.Items.Add(title);
        // A user's pick changes the current tool's shared style; picks made by UpdateTools are
        // ignored through _updatingOptions.
        LineWidthBox.SelectionChanged += (_, _) =>
        {
            if (_updatingOptions || LineWidthBox.SelectedIndex < 0) return;
            double width = Widths[LineWidthBox.SelectedIndex].Width;
            ToolStyles.Update(Editor.Tool, style => style with { LineWidth = width });
        };
        // Entries are whole point sizes, so the index maps straight back into FontSizes.
        foreach (int size in FontSizes) FontSizeBox.Items.Add($"{size} pt");
        FontSizeBox.SelectionChanged += (_, _) =>
        {
            if (_updatingOptions || FontSizeBox.SelectedIndex < 0) return;
            double size = FontSizes[FontSizeBox.SelectedIndex];
            ToolStyles.Update(Editor.Tool, style => style with { FontSize = size });
        };
        // ToolStyles is shared, so its Changed event refreshes this window's options, and the
        // handler is detached when the window closes.
        ToolStyles.Changed += UpdateTools;
        Closed += (_, _) => ToolStyles.Changed -= UpdateTools;
        UpdateTools();
    }

    /// A tool button: its tool, or – clicked again – back to select.
    private void Wire(ToggleButton button, Func<MarkupTools.Tool> tool)
        => button.IsCheckedChanged += (_, _) =>
        {
            // _updatingTools skips the check changes UpdateTools makes itself. Unchecking the
            // active button returns to select.
            if (!_updatingTools) ChooseTool(button.IsChecked == true ? tool() : MarkupTools.Tool.Select);
        };

    private void ChooseTool(MarkupTools.Tool tool)
    {
        // Commits any open text box before switching, then refreshes the buttons at once.
        _canvas.EndTextBox(commit: true);
        Editor.Tool = tool;
        UpdateTools();
        _canvas.Focus();
    }

    /// The combined buttons' pull-down.
    private void ShowVariants(Button button, MarkupTools.Tool[] variants)
    {
        var menu = new ContextMenu { Placement = PlacementMode.Bottom };
        foreach (var tool in variants)
        {
            // Each variant is checked if it is the current tool; the choice is posted to run after
            // the click.
            var item = new MenuItem
            {
                Header = Tools.Title(tool),
                Icon = new TextBlock { Text = Tools.Glyph(tool), FontFamily = Icons.Regular, FontSize = 16 },
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = Editor.Tool == tool
            };
            item.Click += (_, _) => Dispatcher.UIThread.Post(() => ChooseTool(tool));
            menu.Items.Add(item);
        }
        menu.Open(button);
    }

    /// The tool buttons and the options bar, for the current tool or the selected annotation.
    private void UpdateTools()
    {
        var tool = Editor.Tool;
        // Remembering the variant here means one picked from any menu or shortcut also becomes the
        // button's default.
        if (Tools.IsTextMark(tool)) _lastMark = tool;
        if (Tools.IsShape(tool)) _lastShape = tool;
        bool ready = Editor.State == DocumentEditor.EditorState.Ready;
        // The tool buttons are enabled only while the document is ready, which keeps them off
        // while it is locked.
        ToolButtons.IsEnabled = ready;
        _updatingTools = true;
        SelectTool.IsChecked = tool == MarkupTools.Tool.Select;
        MarkTool.IsChecked = Tools.IsTextMark(tool);
        MarkTool.Content = Tools.Glyph(_lastMark);
        ToolTip.SetTip(MarkTool, Tools.Title(_lastMark));
        PenTool.IsChecked = tool == MarkupTools.Tool.Pen;
        ShapeTool.IsChecked = Tools.IsShape(tool);
        ShapeTool.Content = Tools.Glyph(_lastShape);
        ToolTip.SetTip(ShapeTool, Tools.Title(_lastShape));
        TextTool.IsChecked = tool == MarkupTools.Tool.Text;
        NoteTool.IsChecked = tool == MarkupTools.Tool.Note;
        EditTextTool.IsChecked = tool == MarkupTools.Tool.EditText;
        _updatingTools = false;
        _updatingOptions = true;
        try
        {
            // Three cases: select with an annotation chosen shows that annotation's options,
            // another tool shows its style, and select with nothing chosen hides the bar.
            if (tool == MarkupTools.Tool.Select && Editor.SelectedAnnotation is { } selection)
            {
                var chosen = selection.Annotation;
                OptionsBar.IsVisible = true;
                OptionsGlyph.Text = "\uF295";
                OptionsTitle.Text = DocumentEditor.Title(chosen);
                // Swatches show the annotation's colour, or black if it has none, only when it can
                // be recoloured; otherwise the row is hidden.
                FillSwatches(DocumentEditor.CanRecolor(chosen) ? chosen.Markup?.Color ?? Rgba.Black : null,
                    Editor.RecolorSelectedAnnotation, DocumentEditor.CanRecolor(chosen));
                LineWidthBox.IsVisible = FontSizeBox.IsVisible = false;
                // The hint explains double-clicking for text boxes and notes; other annotations
                // get none.
                OptionsHint.Text = chosen.Markup?.Type == Markup.Kind.Text
                    ? Strings.Options_DoubleClickText
                    : chosen.IsNote ? Strings.Options_DoubleClickNote : "";
                OptionsDelete.IsVisible = true;
                // A locked annotation keeps the Delete button visible but disabled.
                OptionsDelete.IsEnabled = !chosen.IsLocked;
            }
            else if (tool != MarkupTools.Tool.Select)
            {
                var style = ToolStyles.Style(tool);
                OptionsBar.IsVisible = true;
                OptionsGlyph.Text = Tools.Glyph(tool);
                OptionsTitle.Text = Tools.Title(tool);
                FillSwatches(style.Color, color => ToolStyles.Update(tool, s => s with { Color = color }),
                    Tools.HasColor(tool));
                LineWidthBox.IsVisible = Tools.HasLineWidth(tool);
                // A width or size not in the lists gives index -1, which leaves the box with
                // nothing selected. A font size of 11.6 rounds to 12, which is index 3.
                LineWidthBox.SelectedIndex = Array.FindIndex(Widths,
                    width => Math.Abs(width.Width - style.LineWidth) < 0.01);
                FontSizeBox.IsVisible = Tools.HasFontSize(tool);
                FontSizeBox.SelectedIndex = Array.IndexOf(FontSizes, (int)Math.Round(style.FontSize));
                OptionsHint.Text = Tools.Hint(tool);
                OptionsDelete.IsVisible = false;
            }
            else OptionsBar.IsVisible = false;
        }
        finally { _updatingOptions = false; }
    }

    private void FillSwatches(Rgba? selected, Action<Rgba> choose, bool enabled)
    {
        // Rebuilt on every UpdateTools call; hidden when the tool or annotation has no colour.
        Swatches.Children.Clear();
        Swatches.IsVisible = enabled;
        foreach (var color in Palette.All)
        {
            var (r, g, b, _) = color.Bytes;
            // isSet, from Palette.Matches, gives the swatch a 2-pixel accent ring.
            bool isSet = Palette.Matches(color, selected);
            // A ring around the chosen colour.
            var swatch = new Grid { Width = 22, Height = 22 };
            swatch.Children.Add(new Avalonia.Controls.Shapes.Ellipse
            {
                StrokeThickness = isSet ? 2 : 0,
                Stroke = AppTheme.AccentBrush
            });
            // A faint grey outline (alpha 46 of 255) keeps pale colours visible against the bar.
            swatch.Children.Add(new Avalonia.Controls.Shapes.Ellipse
            {
                Width = 16, Height = 16,
                Fill = new SolidColorBrush(Color.FromRgb((byte)r, (byte)g, (byte)b)),
                Stroke = new SolidColorBrush(Color.FromArgb(46, 128, 128, 128)), StrokeThickness = 1
            });
            // Not focusable, so clicking a swatch leaves keyboard focus where it was.
            var button = new Button
            {
                Content = swatch, Padding = new Thickness(0), Margin = new Thickness(1, 0),
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Focusable = false, MinWidth = 0, MinHeight = 0
            };
            ToolTip.SetTip(button, Tools.ColorName(color));
            AutomationProperties.SetName(button, Tools.ColorName(color));
            // After the choice, UpdateTools rebuilds the swatches so the ring moves to the new
            // colour.
            button.Click += (_, _) => { choose(color); UpdateTools(); _canvas.Focus(); };
            Swatches.Children.Add(button);
        }
    }

    /// The sign button's pull-down: saved signatures and initials, new ones,
    /// signing with a certificate, and removing a saved one.
    private void FillSignMenu(ItemCollection items)
    {
        items.Clear();
        bool ready = Editor.State == DocumentEditor.EditorState.Ready;
        // Each non-empty group gets a disabled heading, one thumbnail item per saved entry and a
        // trailing separator; empty groups add nothing.
        void section(IEnumerable<Signature> saved, string title)
        {
            var list = saved.ToList();
            if (list.Count == 0) return;
            items.Add(new MenuItem { Header = title, IsEnabled = false });
            foreach (var signature in list)
            {
                var item = new MenuItem
                {
                    Header = new Image { Source = signature.Thumbnail(140, 38), Width = 140, Height = 38 },
                    IsEnabled = ready
                };
                // The tooltip and the automation name carry the creation date in short date form.
                ToolTip.SetTip(item, signature.Created.ToString("d"));
                AutomationProperties.SetName(item, $"{title} {signature.Created:d}");
                item.Click += (_, _) => Dispatcher.UIThread.Post(() => Place(signature));
                items.Add(item);
            }
            items.Add(new Separator());
        }
        section(SignatureStore.Signatures, Strings.Sign_Signatures);
        section(SignatureStore.Initials, Strings.Sign_Initials);

        var newSignature = new MenuItem { Header = Strings.Sign_NewSignature, IsEnabled = ready };
        newSignature.Click += (_, _) => Dispatcher.UIThread.Post(() => NewSignature(Signature.Kind.Signature));
        items.Add(newSignature);
        var newInitials = new MenuItem { Header = Strings.Sign_NewInitials, IsEnabled = ready };
        newInitials.Click += (_, _) => Dispatcher.UIThread.Post(() => NewSignature(Signature.Kind.Initials));
        items.Add(newInitials);
        items.Add(new Separator());
        // Certificate signing is enabled by the editor's own check rather than by the ready state.
        var certificate = new MenuItem
        {
            Header = Strings.Sign_WithCertificate,
            Icon = new TextBlock { Text = "\uF27F", FontFamily = Icons.Regular, FontSize = 16 },
            IsEnabled = Editor.CanSignWithCertificate
        };
        certificate.Click += (_, _) => Dispatcher.UIThread.Post(BeginCertificateSigning);
        items.Add(certificate);
        // The remove submenu appears only when SignatureStore.All has entries and lists each of
        // them; its clicks remove at once instead of posting.
        if (SignatureStore.All.Count > 0)
        {
            var remove = new MenuItem { Header = Strings.Sign_Remove };
            foreach (var signature in SignatureStore.All)
            {
                var item = new MenuItem
                {
                    Header = new Image { Source = signature.Thumbnail(110, 30), Width = 110, Height = 30 }
                };
                AutomationProperties.SetName(item, $"{Strings.Sign_Remove} {signature.Created:d}");
                item.Click += (_, _) => SignatureStore.Remove(signature);
                remove.Items.Add(item);
            }
            items.Add(new Separator());
            items.Add(remove);
        }
    }

    private void NewSignature(Signature.Kind kind)
    {
        // A null result from the pad places nothing.
        var signature = SignaturePadWindow.Ask(this, kind);
        if (signature != null) Place(signature);
    }

    private void Place(Signature signature)
    {
        // Commits any open text box, then sets the editor's pending placement.
        _canvas.EndTextBox(commit: true);
        Editor.Placement = signature;
        _canvas.Focus();
    }

    private void ToolsMenuOpened()
    {
        // Rebuilt on every opening, with the current tool checked and every tool entry disabled
        // until the document is ready.
        ToolsMenu.Items.Clear();
        bool ready = Editor.State == DocumentEditor.EditorState.Ready;
        foreach (var tool in Tools.All)
        {
            var choice = new MenuItem
            {
                Header = Tools.Title(tool),
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = Editor.Tool == tool,
                IsEnabled = ready,
                InputGesture = tool == MarkupTools.Tool.EditText
                    ? KeyGesture.Parse("Ctrl+Shift+E") : null
            };
            choice.Click += (_, _) => Dispatcher.UIThread.Post(() => ChooseTool(tool));
            ToolsMenu.Items.Add(choice);
            // Separators after these tools split the list into groups.
            if (tool is Tool.Select or Tool.Strikeout or Tool.Pen or Tool.Arrow or Tool.Note)
                ToolsMenu.Items.Add(new Separator());
        }
        ToolsMenu.Items.Add(new Separator());

        var sign = new MenuItem { Header = Strings.Sign_Menu, IsEnabled = ready };
        // The sign submenu reuses FillSignMenu, so it matches the Sign button's menu.
        FillSignMenu(sign.Items);
        ToolsMenu.Items.Add(sign);

        ToolsMenu.Items.Add(new Separator());
        var recognize = new MenuItem
        {
            Header = Strings.Tools_RecognizeText, IsEnabled = Editor.CanRecognizeText
        };
        recognize.Click += (_, _) => Dispatcher.UIThread.Post(() => Editor.RecognizeText());
        ToolsMenu.Items.Add(recognize);

        ToolsMenu.Items.Add(new Separator());
        var highlight = new MenuItem
        {
            Header = Strings.Tools_HighlightSelection, InputGesture = KeyGesture.Parse("Ctrl+Shift+H"),
            IsEnabled = Editor.TextSelection != null
        };
        highlight.Click += (_, _) => Editor.MarkSelectedText(Engine.Markup.Kind.Highlight);
        ToolsMenu.Items.Add(highlight);
        // Enabled only for a selected annotation that is not locked; with nothing selected the
        // pattern does not match.
        var delete = new MenuItem
        {
            Header = Strings.Tools_DeleteAnnotation, InputGesture = KeyGesture.Parse("Delete"),
            IsEnabled = Editor.SelectedAnnotation?.Annotation is { IsLocked: false }
        };
        delete.Click += (_, _) => Editor.RemoveSelectedAnnotation();
        ToolsMenu.Items.Add(delete);
    }
}
