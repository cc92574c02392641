/*
 * Runs the markup tools: the toolbar toggles, the variant drop-downs, the options bar with colour
 * swatches, line width and font size, and the Sign and Tools menus. Every tool change goes through
 * ChooseTool, and every refresh goes through UpdateTools. UpdateTools sets the checked buttons and
 * the option controls from Editor.Tool, the selected annotation and ToolStyles. While UpdateTools
 * writes those controls, it raises _updatingTools or _updatingOptions, so their change handlers do
 * not feed the values back as user choices. Menu actions are posted to the dispatcher, so the menu
 * closes before anything else takes focus.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using ObreVia.Engine;
using ObreVia.Foundation;
using ObreVia.Home;
using ObreVia.MarkupTools;
using ObreVia.Resources;
using ObreVia.Sign;

namespace ObreVia.Document;

public partial class DocumentWindow
{
    /// <summary>
    /// Names and point sizes share one index with LineWidthBox's items.
    /// </summary>
    private static readonly (string Name, double Points)[] Widths =
    {
        (Strings.Options_Thin, 1),
        (Strings.Options_Medium, 2),
        (Strings.Options_Thick, 4),
    };

    /// <summary>
    /// Each index here matches the same index in FontSizeBox.
    /// </summary>
    private static readonly int[] FontSizes = { 9, 10, 11, 12, 14, 16, 18, 24, 32, 48 };

    /// <summary>
    /// True while UpdateTools sets the boxes' selected indexes. Without it, that programmatic
    /// selection would write the value back into ToolStyles.
    /// </summary>
    private bool _updatingOptions;
    /// <summary>
    /// True while UpdateTools sets the toggle buttons' checked states. Without it, each change
    /// would call ChooseTool again.
    /// </summary>
    private bool _updatingTools;

    // --— Markup

    /// <summary>Wires the tool buttons, their variant menus and the options bar.</summary>
    private void SetUpTools()
    {
        Wire(SelectTool, () => Tool.Select);
        // The mark and shape buttons use the variant chosen last. The lambda reads _lastMark and
        // _lastShape at click time.
        Wire(MarkTool, () => _lastMark);
        Wire(PenTool, () => Tool.Pen);
        Wire(ShapeTool, () => _lastShape);
        Wire(TextTool, () => Tool.Text);
        Wire(NoteTool, () => Tool.Note);
        Wire(EditTextTool, () => Tool.EditText);
        MarkMenuButton.Click += (_, _) => ShowVariants(MarkTool, Tools.TextMarks);
        ShapeMenuButton.Click += (_, _) => ShowVariants(ShapeTool, Tools.Shapes);

        ToolTip.SetTip(SelectTool, Tools.Title(Tool.Select));
        ToolTip.SetTip(PenTool, Tools.Title(Tool.Pen));
        ToolTip.SetTip(TextTool, Tools.Title(Tool.Text));
        ToolTip.SetTip(NoteTool, Tools.Title(Tool.Note));
        ToolTip.SetTip(EditTextTool, Strings.Toolbar_EditText);

        SignButton.Click += (_, _) =>
        {
            // The Sign menu is built fresh on every click, so it lists the signatures saved so
            // far.
            var menu = new ContextMenu();
            FillSignMenu(menu.Items);
            MenuPlacement.OpenDropDown(menu, SignButton);
        };
        OptionsDone.Click += (_, _) =>
        {
            // Done first returns to the Select tool. If Select is already active, it clears the
            // selected annotation instead.
            if (Editor.Tool != Tool.Select) Editor.Tool = Tool.Select;
            else Editor.SelectedAnnotation = null;
            _canvas.Focus();
        };
        OptionsDelete.Click += (_, _) =>
        {
            Editor.RemoveSelectedAnnotation();
            _canvas.Focus();
        };

        foreach (var (name, _) in Widths) LineWidthBox.Items.Add(name);
        LineWidthBox.SelectionChanged += (_, _) =>
        {
            if (_updatingOptions || LineWidthBox.SelectedIndex < 0) return;
            double width = Widths[LineWidthBox.SelectedIndex].Points;
            // Only the line width of the current tool's style is replaced; the other fields are
            // kept.
            ToolStyles.Update(Editor.Tool, s => s with { LineWidth = width });
        };
        foreach (int size in FontSizes) FontSizeBox.Items.Add($"{size} pt");
        FontSizeBox.SelectionChanged += (_, _) =>
        {
            if (_updatingOptions || FontSizeBox.SelectedIndex < 0) return;
            // The chosen entry's point size becomes the current tool's FontSize.
            double size = FontSizes[FontSizeBox.SelectedIndex];
            ToolStyles.Update(Editor.Tool, s => s with { FontSize = size });
        };

        ToolStyles.Changed += UpdateTools;
        // ToolStyles is shared by every window, so the handler is removed when this window closes.
        // Otherwise a closed window would keep being refreshed.
        Closed += (_, _) => ToolStyles.Changed -= UpdateTools;
        UpdateTools();
    }

    private void Wire(ToggleButton button, Func<Tool> tool)
    {
        button.IsCheckedChanged += (_, _) =>
        {
            // Ignores the checked-state changes that UpdateTools makes itself.
            if (_updatingTools) return;
            // Unchecking the active tool's button returns to Select.
            ChooseTool(button.IsChecked == true ? tool() : Tool.Select);
        };
    }

    /// <summary>The tool the menu item and the toolbar button both call, so they cannot disagree.</summary>
    private void ChooseTool(Tool tool)
    {
        // An open text box is ended before the tool changes, so its text is not lost when the
        // canvas switches modes.
        _canvas.EndTextBox(true);
        Editor.Tool = tool;
        UpdateTools();
        _canvas.Focus();
    }

    private void ShowVariants(Control anchor, Tool[] variants)
    {
        var menu = new ContextMenu();
        foreach (var tool in variants)
        {
            var item = new MenuItem
            {
                Header = Tools.Title(tool),
                Icon = new TextBlock { Text = Tools.Glyph(tool), FontFamily = Icons.Regular, FontSize = 16 },
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = Editor.Tool == tool,
            };
            // The tool change is posted, so the drop-down closes before focus moves to the canvas.
            item.Click += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() => ChooseTool(tool));
            menu.Items.Add(item);
        }
        MenuPlacement.OpenDropDown(menu, anchor);
    }

    /// <summary>Everything that follows the current tool — toolbar, menu, bar.</summary>
    private void UpdateTools()
    {
        var tool = Editor.Tool;
        // Remembers the last mark and shape variant, so each group's button shows what it will
        // pick.
        if (Tools.IsTextMark(tool)) _lastMark = tool;
        if (Tools.IsShape(tool)) _lastShape = tool;

        // Disabled until the document is ready.
        bool ready = Editor.State == DocumentEditor.EditorState.Ready;
        ToolButtons.IsEnabled = ready;

        // The tool is not changed here, only shown. The flag stops Wire's handlers from treating
        // these assignments as clicks.
        _updatingTools = true;
        SelectTool.IsChecked = tool == Tool.Select;
        MarkTool.IsChecked = Tools.IsTextMark(tool);
        MarkTool.Content = Tools.Glyph(_lastMark);
        ToolTip.SetTip(MarkTool, Tools.Title(_lastMark));
        PenTool.IsChecked = tool == Tool.Pen;
        ShapeTool.IsChecked = Tools.IsShape(tool);
        ShapeTool.Content = Tools.Glyph(_lastShape);
        ToolTip.SetTip(ShapeTool, Tools.Title(_lastShape));
        TextTool.IsChecked = tool == Tool.Text;
        NoteTool.IsChecked = tool == Tool.Note;
        EditTextTool.IsChecked = tool == Tool.EditText;
        RedactTool.IsChecked = tool == Tool.Redact;
        _updatingTools = false;

        _updatingOptions = true;
        try
        {
            // The redaction strip follows the tool, and leaving Redact closes its panel.
            UpdateRedactionStrip(tool);
            // With Select and a selected object, the bar shows that object's own settings.
            if (tool == Tool.Select && Editor.SelectedAnnotation is { } selection)
            {
                // An object's own settings, never the tool's defaults.
                var item = selection.Annotation;
                OptionsBar.IsVisible = true;
                OptionsGlyph.Text = "\uF295";
                OptionsTitle.Text = DocumentEditor.Title(item);
                // Recolorable objects show their colour, or black if they have none. Other objects
                // get no selected colour, and the swatches are hidden.
                FillSwatches(DocumentEditor.CanRecolor(item) ? item.Markup?.Color ?? Rgba.Black : null,
                    Editor.RecolorSelectedAnnotation, DocumentEditor.CanRecolor(item));
                // Line width and font size are hidden for a selected object.
                LineWidthBox.IsVisible = FontSizeBox.IsVisible = false;
                OptionsHint.Text = item.Markup?.Type == Engine.Markup.Kind.Text
                    ? Strings.Options_DoubleClickText : item.IsNote ? Strings.Options_DoubleClickNote : "";
                OptionsDelete.IsVisible = true;
                // Locked objects cannot be deleted. A redaction mark's button says remove mark
                // instead of delete.
                OptionsDelete.IsEnabled = !item.IsLocked;
                OptionsDeleteText.Text = item.IsRedactionMark ? Strings.Redact_RemoveMark : Strings.Options_Delete;
                // The return still runs the finally block, which clears _updatingOptions.
                return;
            }
            if (tool != Tool.Select)
            {
                var style = ToolStyles.Style(tool);
                OptionsBar.IsVisible = true;
                OptionsGlyph.Text = Tools.Glyph(tool);
                OptionsTitle.Text = Tools.Title(tool);
                FillSwatches(style.Color, c => ToolStyles.Update(tool, s => s with { Color = c }), Tools.HasColor(tool));

                LineWidthBox.IsVisible = Tools.HasLineWidth(tool);
                // Finds the listed width within 0.01 of the style's width: 2.0 selects index 1
                // (Medium). A width not in the list gives -1, and nothing is selected.
                LineWidthBox.SelectedIndex = Array.FindIndex(Widths, w => Math.Abs(w.Points - style.LineWidth) < 0.01);
                FontSizeBox.IsVisible = Tools.HasFontSize(tool);
                // The style's size is rounded before lookup: 11.6 becomes 12 and selects index 3.
                // A size not in the list gives -1.
                FontSizeBox.SelectedIndex = Array.IndexOf(FontSizes, (int)Math.Round(style.FontSize));

                OptionsHint.Text = Tools.Hint(tool);
                OptionsDelete.IsVisible = false;
                return;
            }
            // Select with nothing selected has no options, so the bar is hidden.
            OptionsBar.IsVisible = false;
        }
        finally
        {
            _updatingOptions = false;
        }
    }

    private void FillSwatches(Rgba? selected, Action<Rgba> choose, bool enabled)
    {
        // The swatches are rebuilt on every refresh. When colour doesn't apply, the row is hidden,
        // but it is still filled.
        Swatches.Children.Clear();
        Swatches.IsVisible = enabled;
        foreach (var color in Engine.Palette.All)
        {
            // Alpha is ignored; the swatch is always drawn opaque.
            var (r, g, b, _) = color.Bytes;
            bool active = Engine.Palette.Matches(color, selected);
            var dot = new Grid { Width = 22, Height = 22 };
            // The outer ring has width only for the swatch that matches the selected colour.
            dot.Children.Add(new Ellipse { StrokeThickness = active ? 2 : 0, Stroke = AppTheme.AccentBrush });
            // A black swatch on a dark bar was invisible against it.
            dot.Children.Add(new Ellipse
            {
                Width = 16, Height = 16,
                Fill = new SolidColorBrush(Color.FromRgb((byte)r, (byte)g, (byte)b)),
                Stroke = new SolidColorBrush(Color.FromArgb(0x2E, 128, 128, 128)),
                StrokeThickness = 1,
            });
            // Not focusable, so clicking a swatch leaves keyboard focus where it was before the
            // click handler returns it to the canvas.
            var button = new Button
            {
                Content = dot,
                Padding = new Avalonia.Thickness(0),
                Margin = new Avalonia.Thickness(1, 0),
                Background = Brushes.Transparent,
                BorderThickness = new Avalonia.Thickness(0),
                Focusable = false,
                MinWidth = 0,
                MinHeight = 0,
            };
            ToolTip.SetTip(button, Tools.ColorName(color));
            Avalonia.Automation.AutomationProperties.SetName(button, Tools.ColorName(color));
            button.Click += (_, _) =>
            {
                // The colour is applied, then UpdateTools redraws the row so the ring moves to the
                // new swatch.
                choose(color);
                UpdateTools();
                _canvas.Focus();   // back to the canvas
            };
            Swatches.Children.Add(button);
        }
    }

    /// <summary>Saved signatures and initials, new ones, certificate signing, and managing them.</summary>
    private void FillSignMenu(ItemCollection items)
    {
        items.Clear();
        bool ready = Editor.State == DocumentEditor.EditorState.Ready;
        // An empty group adds nothing. Otherwise a disabled item serves as the heading, the
        // entries follow, and a separator closes the group.
        void AddSaved(IEnumerable<Signature> saved, string title)
        {
            var list = saved.ToList();
            if (list.Count == 0) return;
            items.Add(new MenuItem { Header = title, IsEnabled = false });
            foreach (var signature in list)
            {
                var entry = new MenuItem
                {
                    Header = new Image { Source = signature.Thumbnail(140, 38), Width = 140, Height = 38 },
                    IsEnabled = ready,
                    [ToolTip.TipProperty] = signature.Created.ToString("d"),
                };
                // The entry's content is only an image, so it gets a name for screen readers from
                // the heading and the creation date.
                Avalonia.Automation.AutomationProperties.SetName(entry, $"{title} {signature.Created:d}");
                entry.Click += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() => Place(signature));
                items.Add(entry);
            }
            items.Add(new Separator());
        }

        AddSaved(SignatureStore.Signatures, Strings.Sign_Signatures);
        AddSaved(SignatureStore.Initials, Strings.Sign_Initials);
        var newSignature = new MenuItem { Header = Strings.Sign_NewSignature, IsEnabled = ready };
        // Placing is posted, so the signature pad opens after the menu has closed.
        newSignature.Click += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() => NewSignature(Signature.Kind.Signature));
        items.Add(newSignature);
        var initials = new MenuItem { Header = Strings.Sign_NewInitials, IsEnabled = ready };
        initials.Click += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() => NewSignature(Signature.Kind.Initials));
        items.Add(initials);
        items.Add(new Separator());

        var certificate = new MenuItem
        {
            Header = Strings.Sign_WithCertificate,
            Icon = new TextBlock { Text = "\uF27F", FontFamily = Icons.Regular, FontSize = 16 },
            IsEnabled = Editor.CanSignWithCertificate,
        };
        // Certificate signing is posted like the other entries. Its enabled state follows
        // CanSignWithCertificate only, not ready.
        certificate.Click += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(BeginCertificateSigning);
        items.Add(certificate);

        // The Remove submenu appears only when something is saved. Its clicks remove the record at
        // once, without being posted.
        if (SignatureStore.All.Count > 0)
        {
            var removeSaved = new MenuItem { Header = Strings.Sign_Remove };
            foreach (var record in SignatureStore.All)
            {
                var saved = new MenuItem
                {
                    Header = new Image { Source = record.Thumbnail(110, 30), Width = 110, Height = 30 },
                };
                Avalonia.Automation.AutomationProperties.SetName(saved, $"{Strings.Sign_Remove} {record.Created:d}");
                saved.Click += (_, _) => SignatureStore.Remove(record);
                removeSaved.Items.Add(saved);
            }
            items.Add(new Separator());
            items.Add(removeSaved);
        }

        var manage = new MenuItem { Header = Strings.Sign_Manage };
        // Posted, like everything else here: opening a window from inside a
        // menu item's own handler steals focus mid-opening.
        manage.Click += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            SettingsWindow.ShowSingle(SettingsWindow.Section.Signatures));
        items.Add(new Separator());
        items.Add(manage);
    }

    private void NewSignature(Signature.Kind kind)
    {
        // A null result means the pad was cancelled, and nothing is placed.
        var made = SignaturePadWindow.Ask(this, kind);
        if (made is not null) Place(made);
    }

    private void Place(Signature signature)
    {
        _canvas.EndTextBox(true);
        // Setting Placement hands the signature to the canvas to be put on the page.
        Editor.Placement = signature;
        _canvas.Focus();
    }

    /// <summary>
    /// Rebuilt each time it opens, since the tool, the selection and the
    /// signatures may have changed.
    /// </summary>
    private void ToolsMenuOpened()
    {
        // Emptied first, because this runs on every opening and would otherwise repeat the items.
        ToolsMenu.Items.Clear();
        bool ready = Editor.State == DocumentEditor.EditorState.Ready;
        foreach (var tool in Tools.All)
        {
            var item = new MenuItem
            {
                Header = Tools.Title(tool),
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = Editor.Tool == tool,
                IsEnabled = ready,   // same reason as the toolbar's
                InputGesture = tool == Tool.EditText ? KeyGesture.Parse("Ctrl+Shift+E") : null,
            };
            item.Click += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() => ChooseTool(tool));
            ToolsMenu.Items.Add(item);
            // A separator after each of these tools splits the list into groups.
            if (tool is Tool.Select or Tool.Strikeout or Tool.Pen or Tool.Arrow or Tool.Note)
                ToolsMenu.Items.Add(new Separator());
        }
        ToolsMenu.Items.Add(new Separator());

        var sign = new MenuItem { Header = Strings.Sign_Menu, IsEnabled = ready };
        FillSignMenu(sign.Items);
        ToolsMenu.Items.Add(sign);
        ToolsMenu.Items.Add(new Separator());

        // Recognition is enabled only by CanRecognizeText, not by ready.
        var recognize = new MenuItem { Header = Strings.Tools_RecognizeText, IsEnabled = Editor.CanRecognizeText };
        recognize.Click += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() => Editor.RecognizeText());
        ToolsMenu.Items.Add(recognize);
        ToolsMenu.Items.Add(new Separator());
        AddRedactionItems(ToolsMenu.Items);
        ToolsMenu.Items.Add(new Separator());
        var highlight = new MenuItem
        {
            Header = Strings.Tools_HighlightSelection,
            InputGesture = KeyGesture.Parse("Ctrl+Shift+H"),
            IsEnabled = Editor.TextSelection is not null,
        };
        highlight.Click += (_, _) => Editor.MarkSelectedText(Engine.Markup.Kind.Highlight);
        ToolsMenu.Items.Add(highlight);
        var remove = new MenuItem
        {
            Header = Strings.Tools_DeleteAnnotation,
            InputGesture = KeyGesture.Parse("Delete"),
            IsEnabled = Editor.SelectedAnnotation?.Annotation is { } annotation && !annotation.IsLocked,
        };
        remove.Click += (_, _) => Editor.RemoveSelectedAnnotation();
        ToolsMenu.Items.Add(remove);
    }

    // --— Signature bar

    private void SetUpSigning()
    {
        NoticeClose.Click += (_, _) =>
        {
            // The close button also stops a pending certificate placement. SetUpRedaction adds a
            // second handler that cancels a running redaction.
            if (Editor.CertificatePlacement is not null)
                Editor.CertificatePlacement = null;
            HideNotice();
        };
        SignatureBarButton.Click += (_, _) =>
        {
            // The sidebar is opened and the choice saved first, so ShowSignatures has a visible
            // sidebar to switch.
            if (SidebarToggle.IsChecked != true)
            {
                SidebarToggle.IsChecked = true;
                Preferences.Shared.ShowSidebar = true;
                ApplySidebar();
            }
            Sidebar.ShowSignatures();
        };
        Editor.PropertyChanged += SigningChanged;
        // Editor messages use the same notice bar, with the 8-second timer.
        Editor.NoticeRaised += message => ShowNotice(message, "\uF299", AppTheme.SuccessBrush, stays: false);
        Editor.CautionRaised += message => ShowNotice(message, "\uF86A", AppTheme.CautionBrush, stays: false);
        UpdateSignatureBar();
    }

    private void SigningChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // Signature changes redraw the signature bar. Changes of mode go to the single state
            // notice.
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

    /// <summary>
    /// Asks for a certificate; an invisible signature is made at once, a
    /// visible one is placed on the page first.
    /// </summary>
    private void BeginCertificateSigning()
    {
        // Skipped when the editor cannot sign or the licence does not allow changes.
        if (!Editor.CanSignWithCertificate || !LicenseGate.AllowsChanges()) return;
        _canvas.EndTextBox(true);

        // Another tool would swallow the drag meant to place the signature.
        Editor.Tool = Tool.Select;
        var chosen = CertificateSignWindow.Ask(this);
        if (chosen is not null)
        {
            // An invisible signature is made at once on the current page, with no rectangle. A
            // visible one waits on the canvas until the user places it.
            if (chosen.Appearance == CertificateSignJob.Look.Invisible)
                Editor.SignWithCertificate(chosen, Editor.CurrentPage, null);
            else
                Editor.CertificatePlacement = chosen;
        }
        _canvas.Focus();
    }

    public void SignForChecks()
    {
        // Makes a self-signed identity and signs page 0 in a fixed rectangle, then shows the
        // signatures in the sidebar.
        var identity = new SigningIdentity(
            Engine.Signing.PdfSigner.MakeSelfSignedCertificate("Anna Muster", "", "BelsaRel", "Engineering", 1),
            SigningIdentity.Source.Own, null, null);
        var job = new CertificateSignJob(identity, CertificateSignJob.Look.Details,
            null, "Engineering", "I approve this document", "Zurich", false);
        Editor.SignWithCertificate(job, 0, new PdfRect(330, 690, 220, 60));
        // The continuation is posted to the UI thread because it touches controls.
        Editor.SigningFinished.ContinueWith(_ =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                SidebarToggle.IsChecked = true;
                ApplySidebar();
                Sidebar.ShowSignatures();
            }));
    }

    public void EditTextForChecks(string needle)
    {
        // Switches to the edit-text tool before opening the paragraph editor on the given text.
        ChooseTool(Tool.EditText);
        _canvas.OpenParagraphEditor(needle);
    }

    /// <summary>
    /// The modes the window can be in, in one notice, so there is one way out rather than one per mode.
    /// </summary>
    private void UpdateStateNotice()
    {
        // Signing comes before text editing, and text editing before certificate placement. When
        // none applies, the notice is hidden only if it was a state notice, so a passing message
        // is not cut short.
        if (Editor.IsSigning)
            ShowNotice(string.Format(Strings.CertificateSign_Signing, Editor.SigningAs), "\uF6DD", AppTheme.AccentBrush, stays: true);
        else if (Editor.IsEditingText)
            ShowNotice(Strings.EditText_Changing, "\uF7DA", AppTheme.AccentBrush, stays: true);
        else if (Editor.CertificatePlacement is not null)
            ShowNotice(Strings.CertificateSign_PlaceHint, "\uF27F", AppTheme.AccentBrush, stays: true);
        else if (_stateNotice)
            HideNotice();
    }
}
