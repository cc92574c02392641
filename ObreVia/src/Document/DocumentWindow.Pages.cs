/*
 * Builds the window's menu bar: File, Edit, View, Go, Pages, Tools and Help. It also refreshes the
 * parts that depend on state when a menu opens. Items whose header or enabled state changes are
 * fields, passed to Item as into, so the same instances can be updated later. FileMenuOpened and
 * EditMenuOpened update those fields in place, while Pages and Tools are rebuilt completely by
 * FillPageCommands and ToolsMenuOpened. Every SubmenuOpened handler checks e.Source, so a nested
 * submenu opening does not trigger its parent's refresh.
 */
using Avalonia.Controls;
using ObreVia.Compare;
using ObreVia.Create;
using ObreVia.Engine;
using ObreVia.Foundation;
using ObreVia.Home;
using ObreVia.Platform;
using ObreVia.Resources;
using ObreVia.Viewer;

namespace ObreVia.Document;

public partial class DocumentWindow
{
    // --– Menus

    private void BuildMenu()
    {
        var file = new MenuItem { Header = Strings.Menu_File };
        // SubmenuOpened also arrives from nested menus such as Open Recent. The Source check
        // limits the refresh to File itself.
        file.SubmenuOpened += (_, e) => { if (e.Source == file) FileMenuOpened(); };

        RecentMenu.Header = Strings.File_OpenRecent;
        // A disabled Clear item gives Open Recent content before the first File opening replaces
        // its items.
        RecentMenu.Items.Add(new MenuItem { Header = Strings.File_ClearRecent, IsEnabled = false });

        file.Items.Add(Item(Strings.File_New, "Ctrl+N", DocumentOpener.NewBlank));
        file.Items.Add(Item(Strings.File_NewFromClipboard, "Ctrl+Shift+N", () => DocumentOpener.NewFromClipboard(this)));
        file.Items.Add(Item(Strings.File_NewFromPictures, null, () => DocumentOpener.NewFromPicturesWithDialog(this)));
        file.Items.Add(Item(Strings.File_Combine, null, () => DocumentOpener.CombineWithDialog(this)));
        file.Items.Add(Item(Strings.File_Compare, null, () => CompareWindow.Open(this)));
        file.Items.Add(new Separator());
        file.Items.Add(Item(Strings.File_Open, "Ctrl+O", () => DocumentOpener.OpenWithDialog(this)));
        file.Items.Add(RecentMenu);
        file.Items.Add(new Separator());
        // Save and Save As go into existing fields, so these items are the instances the class
        // keeps.
        file.Items.Add(Item(Strings.File_Save, "Ctrl+S", () => Save(), SaveItem));
        file.Items.Add(Item(Strings.File_SaveAs, "Ctrl+Shift+S", () => SaveAs(), SaveAsItem));
        // ReduceItem is enabled or disabled in FileMenuOpened, according to whether the editor is
        // Ready.
        file.Items.Add(Item(Strings.Reduce_Menu, null, ReduceFileSize, ReduceItem));
        file.Items.Add(Item(Strings.Linux_ShowInFolder, null, ShowInFolderClicked, ShowInFolderItem));
        file.Items.Add(new Separator());
        file.Items.Add(Item(Strings.File_Print, "Ctrl+P", Print, PrintItem));
        file.Items.Add(Item(Strings.File_Flatten, null, FlattenClicked, FlattenItem));
        file.Items.Add(new Separator());
        file.Items.Add(Item(Strings.File_Settings, "Ctrl+OemComma", () => SettingsWindow.ShowSingle()));
        file.Items.Add(new Separator());
        file.Items.Add(Item(Strings.File_Close, "Ctrl+W", Close));
        file.Items.Add(Item(Strings.Linux_Quit, "Ctrl+Q", () => AppWindows.CloseAll(true)));

        var edit = new MenuItem { Header = Strings.Menu_Edit };
        edit.SubmenuOpened += (_, e) => { if (e.Source == edit) EditMenuOpened(); };
        // Undo and Redo are bound as method groups. Their headers and enabled states are set in
        // EditMenuOpened.
        edit.Items.Add(Item(Strings.Edit_Undo, "Ctrl+Z", Editor.Undo, UndoItem));
        edit.Items.Add(Item(Strings.Edit_Redo, "Ctrl+Y", Editor.Redo, RedoItem));
        edit.Items.Add(new Separator());
        // Copy is wrapped in a lambda, and its enabled state follows TextSelection each time the
        // menu opens.
        edit.Items.Add(Item(Strings.Edit_Copy, "Ctrl+C", () => _canvas.CopySelection(), CopyItem));
        edit.Items.Add(Item(Strings.Edit_SelectAll, "Ctrl+A", () => Editor.SelectAllText(Editor.CurrentPage)));
        edit.Items.Add(new Separator());
        edit.Items.Add(Item(Strings.Edit_Find, "Ctrl+F", FocusSearch));
        edit.Items.Add(Item(Strings.Edit_FindNext, "F3", () => Editor.Search.Next(), FindNextItem));
        edit.Items.Add(Item(Strings.Edit_FindPrevious, "Shift+F3", () => Editor.Search.Previous(), FindPreviousItem));

        var view = new MenuItem { Header = Strings.Menu_View };
        SidebarItem.ToggleType = MenuItemToggleType.CheckBox;
        view.Items.Add(Item(Strings.View_Sidebar, null, SidebarItemClicked, SidebarItem));
        view.Items.Add(new Separator());
        // The gesture strings are only labels beside the items. The Ctrl shortcuts for these view
        // commands are matched in WindowPreviewKeyDown.
        view.Items.Add(Item(Strings.View_ActualSize, "Ctrl+D1", () => _canvas.ActualSize()));
        view.Items.Add(Item(Strings.View_FitWidth, "Ctrl+D2", () => _canvas.FitWidth()));
        view.Items.Add(Item(Strings.View_FitPage, "Ctrl+D0", () => _canvas.FitPage()));
        view.Items.Add(Item(Strings.View_ZoomIn, "Ctrl+OemPlus", () => _canvas.ZoomIn()));
        view.Items.Add(Item(Strings.View_ZoomOut, "Ctrl+OemMinus", () => _canvas.ZoomOut()));

        var go = new MenuItem { Header = Strings.Menu_Go };
        // Previous and next are computed from CurrentPage at click time, not when the menu was
        // built.
        go.Items.Add(Item(Strings.Go_PreviousPage, "Ctrl+Left", () => Editor.ShowPage(Editor.CurrentPage - 1)));
        go.Items.Add(Item(Strings.Go_NextPage, "Ctrl+Right", () => Editor.ShowPage(Editor.CurrentPage + 1)));
        go.Items.Add(new Separator());
        go.Items.Add(Item(Strings.Go_FirstPage, "Home", () => Editor.ShowPage(0)));
        go.Items.Add(Item(Strings.Go_LastPage, "End", () => Editor.ShowPage(Editor.PageCount - 1)));
        go.Items.Add(new Separator());
        go.Items.Add(Item(Strings.Go_ToPage, "Ctrl+G", FocusPageBox));

        PagesMenu.Header = Strings.Menu_Pages;
        PagesMenu.Items.Add(new MenuItem());   // placeholder for the opening event
        // The page commands are refilled on each opening, with their shortcut labels.
        PagesMenu.SubmenuOpened += (_, e) => { if (e.Source == PagesMenu) FillPageCommands(PagesMenu.Items, withShortcuts: true); };

        ToolsMenu.Header = Strings.Menu_Tools;
        ToolsMenu.Items.Add(new MenuItem());   // placeholder for the opening event
        // Tools is rebuilt completely on each opening, because the current tool, the selection and
        // the saved signatures may have changed.
        ToolsMenu.SubmenuOpened += (_, e) => { if (e.Source == ToolsMenu) ToolsMenuOpened(); };

        HelpMenu.Header = Strings.Menu_Help;
        HelpMenu.Items.Add(Item(Strings.Help_Window, "F1", () => HelpWindow.ShowSingle(null)));
        HelpMenu.Items.Add(Item(Strings.Help_WelcomeGuide, null, WelcomeWindow.ShowSingle));
        HelpMenu.Items.Add(new Separator());
        HelpMenu.Items.Add(Item(Strings.Help_Sample, null, () => SampleDocument.Open()));
        HelpMenu.Items.Add(Item(Strings.Linux_SourceCode, null, () => LinkOpener.Open(new Uri("https://source.example/pdf-editor"))));
        HelpMenu.Items.Add(new Separator());
        HelpMenu.Items.Add(Item(Strings.Help_About, null, () => AboutWindow.ShowSingle(this)));
        HelpMenu.Items.Add(Item(ReviewWindow.CommandText, null, () => ReviewWindow.ShowSingle(this), _reviewItem));
        HelpMenu.Items.Add(Item(Strings.Ideas_Suggest, null, () => LinkOpener.Open(AppInstallCount.IdeaAddress)));
        // The update item is added only when an Updater exists, so _updateItem is not always in
        // the menu.
        if (Updater.Shared is { } installedUpdater)
            HelpMenu.Items.Add(Item(installedUpdater.MenuTitle, null, installedUpdater.CheckFromMenu, _updateItem));
        // The review item's enabled state is set now, and set again with its header on every Help
        // opening.
        _reviewItem.IsEnabled = ReviewWindow.CanReview;
        HelpMenu.SubmenuOpened += (_, e) =>
        {
            if (e.Source != HelpMenu) return;
            _reviewItem.Header = ReviewWindow.CommandText;
            _reviewItem.IsEnabled = ReviewWindow.CanReview;
            if (Updater.Shared is { } u) _updateItem.Header = u.MenuTitle;
        };

        // This order is the order the menus appear in MainMenu.
        foreach (var menu in new[] { file, edit, view, go, PagesMenu, ToolsMenu, HelpMenu })
            MainMenu.Add(menu);
    }

    private void FileMenuOpened()
    {
        // Print, Flatten and Reduce need a Ready document. Show in Folder needs only a file path;
        // ShowInFolderClicked also checks that the file still exists.
        bool ready = Editor.State == DocumentEditor.EditorState.Ready;
        PrintItem.IsEnabled = ready;
        FlattenItem.IsEnabled = ready;
        ReduceItem.IsEnabled = ready;
        ShowInFolderItem.IsEnabled = FilePath is not null;

        // Open Recent is rebuilt from the current list each time File opens.
        RecentMenu.Items.Clear();
        // At most 12 recent paths. Underscores are doubled because a single underscore in a menu
        // header marks an access key. The full path goes in the tooltip.
        foreach (var path in Home.RecentDocuments.Paths.Take(12))
        {
            var item = new MenuItem
            {
                Header = Path.GetFileNameWithoutExtension(path).Replace("_", "__"),
                [ToolTip.TipProperty] = path,
            };
            // Opening is posted, so the menu has closed before another window takes focus.
            item.Click += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() => DocumentOpener.Open([path]));
            RecentMenu.Items.Add(item);
        }
        // A separator is added only when at least one recent entry was listed.
        if (RecentMenu.Items.Count > 0)
            RecentMenu.Items.Add(new Separator());
        // Clear is disabled when the recent list is empty. Its click does not rebuild this
        // submenu; the next File opening does.
        var clear = new MenuItem { Header = Strings.File_ClearRecent, IsEnabled = Home.RecentDocuments.Paths.Count > 0 };
        clear.Click += (_, _) => Home.RecentDocuments.Clear();
        RecentMenu.Items.Add(clear);
    }

    private void EditMenuOpened()
    {
        // The header names the action when UndoName has one, and is plain Undo otherwise. Redo
        // below follows the same rule.
        UndoItem.Header = Editor.UndoName is { } undo ? string.Format(Strings.Edit_UndoAction, undo) : Strings.Edit_Undo;
        UndoItem.IsEnabled = Editor.CanUndo;
        RedoItem.Header = Editor.RedoName is { } redo ? string.Format(Strings.Edit_RedoAction, redo) : Strings.Edit_Redo;
        RedoItem.IsEnabled = Editor.CanRedo;
        CopyItem.IsEnabled = Editor.TextSelection is not null;
        // Find next and previous are enabled only while the search has hits.
        FindNextItem.IsEnabled = FindPreviousItem.IsEnabled = Editor.Search.Hits.Count > 0;
    }
}
