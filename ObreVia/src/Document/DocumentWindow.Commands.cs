/*
 * Holds the page commands, the editor-change routing, the password panel logic, the custom scroll
 * bars and the window-wide keyboard handling. FillPageCommands rebuilds a menu's items every time
 * the menu opens, so what is enabled follows the current TargetPages and editor State. Both the
 * Pages menu and the sidebar's context menu use it. EditorChanged sends DocumentEditor property
 * changes to the page box, the password panel and the tool refresh. WindowPreviewKeyDown is
 * registered as a tunnelling handler, so it sees keys before the focused control does. It turns a
 * modifier-and-key pair into an action and marks the key handled only when it finds one.
 */
using Avalonia.Controls;
using Avalonia.Input;
using ObreVia.Create;
using ObreVia.Engine.Signing;
using ObreVia.Foundation;
using ObreVia.Home;
using ObreVia.MarkupTools;
using ObreVia.Pages;
using ObreVia.Resources;
using ObreVia.Viewer;

namespace ObreVia.Document;

public partial class DocumentWindow
{
    /// <summary>
    /// Rotate, insert, duplicate, extract and delete — the same menu from the
    /// Pages menu and from a right-click on the thumbnails, so it is one list
    /// built once.
    /// </summary>
    private void FillPageCommands(ItemCollection items, bool withShortcuts)
    {
        // The same collection is filled again on every opening, so it is emptied first; without
        // this the commands would pile up each time the menu opens.
        items.Clear();
        var target = Editor.TargetPages;
        // Every command here needs at least one targeted page and a Ready editor. A locked or
        // loading document gets a menu of greyed-out items.
        bool ready = target.Length > 0 && Editor.State == DocumentEditor.EditorState.Ready;
        // Inserted pages go one past the highest targeted page, or after the current page when
        // nothing is targeted. With targets {2, 5} (zero-based), after is 6, so the new pages land
        // between pages 5 and 6. The value is taken when the menu is filled, while the other
        // commands read TargetPages again when clicked.
        int after = (target.Length > 0 ? target.Max() : Editor.CurrentPage) + 1;

        void Add(string header, string? gesture, bool enabled, Action action)
        {
            // The shortcut label is shown only when withShortcuts is true. Item posts the action
            // to the dispatcher instead of running it inside the click.
            var item = Item(header, withShortcuts ? gesture : null, action);
            item.IsEnabled = enabled;
            items.Add(item);
        }

        // Rotation passes -1 for left and 1 for right. The thumbnail toolbar buttons and Ctrl+L /
        // Ctrl+R use the same calls.
        Add(Strings.Pages_RotateLeft, "Ctrl+L", ready, () => Editor.Rotate(Editor.TargetPages, -1));
        Add(Strings.Pages_RotateRight, "Ctrl+R", ready, () => Editor.Rotate(Editor.TargetPages, 1));
        items.Add(new Separator());
        Add(Strings.Pages_InsertBlank, null, ready, () => Editor.InsertBlankPage(after));
        Add(Strings.Pages_InsertFromFile, null, ready, () => InsertFromFile(after));
        Add(Strings.Pages_Duplicate, null, ready, () => Editor.Duplicate(Editor.TargetPages));
        Add(Strings.Pages_Extract, null, ready, () => ExtractPages(Editor.TargetPages));
        items.Add(new Separator());
        // Never all pages: a document keeps at least one.
        Add(Strings.Pages_Delete, "Delete", ready && target.Length < Editor.PageCount, () => Editor.Delete(Editor.TargetPages));
    }

    private ContextMenu PageContextMenu()
    {
        var menu = new ContextMenu();
        // An empty item so the menu has content before its first opening. Opening clears it
        // through FillPageCommands and puts the real commands in its place.
        menu.Items.Add(new MenuItem());
        // Filled at Opening rather than once, so the enabled states match the pages selected at
        // the moment of the right-click.
        menu.Opening += (_, _) => FillPageCommands(menu.Items, withShortcuts: true);
        return menu;
    }

    private void ShowInFolderClicked()
    {
        // Does nothing for a document without a file, or one whose file has since been moved or
        // deleted.
        if (FilePath is null || !File.Exists(FilePath)) return;
        Platform.FileManager.ShowItem(FilePath);
    }

    private void FlattenClicked()
    {
        // The confirm button is answer 0 and cancel is answer 1. Only answer 0 flattens; any other
        // answer leaves the document alone.
        int answer = MessageDialog.Ask(this, Strings.Flatten_Title, Strings.Flatten_Detail,
            new[] { Strings.Flatten_Confirm, Strings.Common_Cancel }, 0, 1, MessageBoxImage.Question);
        if (answer == 0)
            Editor.Flatten();
    }

    private void EditorChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Each editor property is mapped to the smallest refresh that covers it. Properties not
        // listed here are handled by other subscribers, such as RecognitionChanged and
        // SigningChanged.
        switch (e.PropertyName)
        {
            case nameof(DocumentEditor.CurrentPage):
            case nameof(DocumentEditor.PageCount):
                UpdatePageBox();
                break;
            case nameof(DocumentEditor.State):
            // A wrong password changes the password panel, not the page. The tools are refreshed
            // as well because their buttons stay disabled until the State is Ready.
            case nameof(DocumentEditor.WrongPassword):
                UpdateState();
                UpdateTools();
                break;
            case nameof(DocumentEditor.Tool):
            case nameof(DocumentEditor.SelectedAnnotation):
                UpdateTools();
                break;
        }
    }

    private void UpdateTitle()
    {
        // The edited format is picked while IsEdited is true, and DisplayName is put into it.
        // EditedChanged calls this again whenever the edited flag flips.
        Title = string.Format(Editor.IsEdited ? Strings.App_WindowTitleEdited : Strings.App_WindowTitle, DisplayName);
    }

    // --— Toolbar

    private void UpdatePageBox()
    {
        if (!PageBox.IsFocused)  // never while typing a page number
            PageBox.Text = Editor.PageCount == 0 ? "" : (Editor.CurrentPage + 1).ToString(System.Globalization.CultureInfo.CurrentCulture);
        // The page total is written even while the user types in PageBox, so "of N" stays right
        // after pages are inserted or deleted.
        PageOf.Text = string.Format(Strings.Toolbar_PageOf, Editor.PageCount);
    }

    // --— Password

    /// <summary>
    /// While the document is locked, the password panel covers the page and
    /// the page controls are disabled.
    /// </summary>
    private void UpdateState()
    {
        // Locked disables every page control listed below and the Pages menu, and shows the
        // password card over the page area.
        bool locked = Editor.State == DocumentEditor.EditorState.Locked;
        PasswordPanel.IsVisible = locked;
        PasswordPrompt.Text = string.Format(Strings.Password_Prompt, DisplayName);
        PasswordWrong.IsVisible = Editor.WrongPassword;
        PagesMenu.IsEnabled = !locked;
        foreach (Control control in new Control[] { PageBox, ZoomBox, SearchBox, RotateLeftButton, RotateRightButton, PrintButton, SidebarToggle })
            control.IsEnabled = !locked;
        // Focus for the password field is posted at Input priority, so it runs after the panel has
        // become visible. Unlocking moves focus back to the canvas instead.
        if (locked)
            Avalonia.Threading.Dispatcher.UIThread.Post(() => PasswordInput.Focus(), Avalonia.Threading.DispatcherPriority.Input);
        else
            _canvas.Focus();
        // The page count may change when the document unlocks, so the page box is refreshed last.
        UpdatePageBox();
    }

    /// <summary>
    /// Tries the password; a wrong one is selected so it can be typed over.
    /// </summary>
    private void PasswordOpenClicked()
    {
        // A null field counts as an empty password.
        if (Editor.Unlock(PasswordInput.Text ?? ""))
        {
            PasswordInput.Text = "";
            // After a successful unlock the sidebar is attached again, so its thumbnails come from
            // the now-readable document.
            Sidebar.Attach(Editor, _renderer);
        }
        else
        {
            PasswordInput.SelectAll();
            PasswordInput.Focus();
        }
        // Runs on both outcomes: success hides the panel, and failure shows the wrong-password
        // line, because Unlock sets WrongPassword.
        UpdateState();
    }

    // --— Scroll bars

    private void UpdateScrollBars()
    {
        // Maximum is the extent less the viewport, never below 0. An extent of 3000 and a viewport
        // of 800 give a Maximum of 2200, and a LargeChange of 720 (90% of a screen).
        double vMax = _canvas.ExtentHeight, vPage = _canvas.ViewportHeight;
        VerticalBar.Maximum = Math.Max(0, vMax - vPage);
        VerticalBar.ViewportSize = vPage;
        VerticalBar.LargeChange = vPage * 0.9;
        VerticalBar.SmallChange = 48;
        VerticalBar.Value = _canvas.VerticalOffset;
        // The vertical bar always stays visible. The horizontal one appears only when the content
        // is wider than the view by more than half a pixel, so rounding alone does not show it.
        VerticalBar.IsVisible = true;

        double hMax = _canvas.ExtentWidth, hPage = _canvas.ViewportWidth;
        HorizontalBar.Maximum = Math.Max(0, hMax - hPage);
        HorizontalBar.ViewportSize = hPage;
        HorizontalBar.LargeChange = hPage * 0.9;
        HorizontalBar.SmallChange = 48;
        HorizontalBar.Value = _canvas.HorizontalOffset;
        HorizontalBar.IsVisible = hMax > hPage + 0.5;
    }

    // --— Window keys

    private void WindowPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        var key = e.Key;
        // Only Control, Shift and Alt are kept. Any other modifier flag is dropped, so it does not
        // stop a match.
        var modifiers = e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Shift | KeyModifiers.Alt);
        // When a text box or combo box has focus, undo, redo, Ctrl+Home/End and the edit-text
        // toggle are left to that control.
        var typing = FocusManager?.GetFocusedElement() is TextBox or ComboBox;
        bool ready = Editor.State == DocumentEditor.EditorState.Ready;

        // The first matching arm wins. An arm whose when-guard fails falls through to later arms,
        // and in the end to null, which leaves the key with the focused control.
        Action? action = (modifiers, key) switch
        {
            (KeyModifiers.Control, Key.N) => () => DocumentOpener.NewBlank(),
            (KeyModifiers.Control | KeyModifiers.Shift, Key.N) => () => DocumentOpener.NewFromClipboard(this),
            (KeyModifiers.Control, Key.O) => () => DocumentOpener.OpenWithDialog(this),
            (KeyModifiers.Control, Key.S) => () => Save(),
            (KeyModifiers.Control | KeyModifiers.Shift, Key.S) => () => SaveAs(),
            (KeyModifiers.Control, Key.P) when ready => Print,
            (KeyModifiers.Control, Key.W) => Close,
            (KeyModifiers.Control, Key.Q) => () => AppWindows.CloseAll(true),
            (KeyModifiers.Control, Key.OemComma) => () => SettingsWindow.ShowSingle(),
            (KeyModifiers.None, Key.F1) => () => HelpWindow.ShowSingle(null),
            (KeyModifiers.None, Key.F10) => MainMenu.Open,
            (KeyModifiers.Control, Key.F) when ready => FocusSearch,
            (KeyModifiers.None, Key.F3) when ready => Editor.Search.Next,
            (KeyModifiers.Shift, Key.F3) when ready => Editor.Search.Previous,
            (KeyModifiers.Control, Key.G) when ready => FocusPageBox,
            (KeyModifiers.Control, Key.D1) when ready => _canvas.ActualSize,
            (KeyModifiers.Control, Key.NumPad1) when ready => _canvas.ActualSize,
            (KeyModifiers.Control, Key.D2) when ready => _canvas.FitWidth,
            (KeyModifiers.Control, Key.NumPad2) when ready => _canvas.FitWidth,
            (KeyModifiers.Control, Key.D0) when ready => _canvas.FitPage,
            (KeyModifiers.Control, Key.NumPad0) when ready => _canvas.FitPage,
            (KeyModifiers.Control, Key.OemPlus) when ready => _canvas.ZoomIn,
            (KeyModifiers.Control, Key.Add) when ready => _canvas.ZoomIn,
            (KeyModifiers.Control | KeyModifiers.Shift, Key.OemPlus) when ready => _canvas.ZoomIn,
            (KeyModifiers.Control | KeyModifiers.Shift, Key.Add) when ready => _canvas.ZoomIn,
            (KeyModifiers.Control, Key.OemMinus) when ready => _canvas.ZoomOut,
            (KeyModifiers.Control, Key.Subtract) when ready => _canvas.ZoomOut,
            (KeyModifiers.Control, Key.L) when ready => () => Editor.Rotate(Editor.TargetPages, -1),
            (KeyModifiers.Control, Key.R) when ready => () => Editor.Rotate(Editor.TargetPages, 1),
            (KeyModifiers.Control | KeyModifiers.Shift, Key.H) when ready && Editor.TextSelection is not null
                => () => Editor.MarkSelectedText(Engine.Markup.Kind.Highlight),
            (KeyModifiers.Control | KeyModifiers.Shift, Key.E) when ready && !typing
                => () => ChooseTool(Editor.Tool == Tool.EditText ? Tool.Select : Tool.EditText),
            (KeyModifiers.Control, Key.Z) when ready && !typing => Editor.Undo,
            (KeyModifiers.Control, Key.Y) when ready && !typing => Editor.Redo,
            (KeyModifiers.Control | KeyModifiers.Shift, Key.Z) when ready && !typing => Editor.Redo,
            (KeyModifiers.Control, Key.Home) when ready && !typing => () => Editor.ShowPage(0),
            (KeyModifiers.Control, Key.End) when ready && !typing => () => Editor.ShowPage(Editor.PageCount - 1),
            _ => null,
        };

        // Whatever part of the window holds focus, or none at all — the page
        // you are looking at is the thing to copy from.
        if (action is null && !typing && ready && modifiers == KeyModifiers.Control && !Sidebar.HasKeyboard)
        {
            // Copy and select-all take over only when no shortcut matched, no field is typing, the
            // sidebar does not own the keyboard and no form field has focus. Ctrl+C and Ctrl+A
            // then work on the page's text wherever focus happens to be.
            if (key == Key.C && Editor.Pdf.Form?.FocusedPage is null)
                action = () => _canvas.CopySelection();
            if (key == Key.A && Editor.Pdf.Form?.FocusedPage is null)
                action = () => Editor.SelectAllText(Editor.CurrentPage);
        }
        if (action is null) return;
        // Marked handled before running, so the focused control does not also act on the same key.
        e.Handled = true;
        action();
    }

    private void SidebarKeyDown(object? sender, KeyEventArgs e)
    {
        // Plain Delete in the thumbnails deletes the targeted pages when the editor is Ready.
        // Delete with any modifier is left to the sidebar.
        if (e.Key == Key.Delete && e.KeyModifiers == KeyModifiers.None && Editor.State == DocumentEditor.EditorState.Ready)
        {
            Editor.Delete(Editor.TargetPages);
            e.Handled = true;
        }
    }

    private void FocusPageBox()
    {
        PageBox.Focus();
        // The field's text is selected so a new number replaces the old one.
        PageBox.SelectAll();
    }

    private void PageBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // The number is read in the current culture and clamped to 1..PageCount (at least 1),
            // then made zero-based. "99" in a 12-page document shows page index 11, and "0" shows
            // index 0. Text that does not parse changes nothing.
            if (int.TryParse((PageBox.Text ?? "").Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out int page))
                Editor.ShowPage(Math.Clamp(page, 1, Math.Max(Editor.PageCount, 1)) - 1);
            // Focus leaves the field before UpdatePageBox, because UpdatePageBox does not write
            // into a focused box. In this order the field shows the page actually displayed.
            _canvas.Focus();
            UpdatePageBox();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Escape drops whatever was typed: focus goes back to the canvas and the field is
            // rewritten from CurrentPage.
            _canvas.Focus();
            UpdatePageBox();
            e.Handled = true;
        }
    }
}
