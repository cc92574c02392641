using Avalonia.Controls.Primitives;
using Avalonia.Input;

namespace ObreVia.Foundation;

/// <summary>
/// Where menus and pop-ups open: drop-downs under the control that opened them, context menus at
/// the pointer, or at the selection when opened from the keyboard.
/// </summary>
public static class MenuPlacement
{
    /// <summary>The menu or pop-up opened last through this class, while it is open.</summary>
    private static Control? s_open;

    /// <summary>
    /// Menus and pop-ups are windows of their own on X11: they would stay above other applications
    /// when their window loses focus, so each window closes them when it is deactivated.
    /// </summary>
    public static void Install(Application app) =>
        Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => window.Deactivated += (_, _) => CloseOpen(window));

    /// <summary>Opens <paramref name="menu"/> below <paramref name="anchor"/>, left edges aligned.</summary>
    public static void OpenDropDown(ContextMenu menu, Control anchor)
    {
        menu.Placement = PlacementMode.BottomEdgeAlignedLeft;
        menu.PlacementTarget = anchor;
        menu.Open(anchor);
        s_open = menu;
    }

    /// <summary>Opens <paramref name="popup"/> below <paramref name="anchor"/>, or closes it when it is open.</summary>
    public static void Toggle(Popup popup, Control anchor)
    {
        if (popup.IsOpen)
        {
            popup.IsOpen = false;
            return;
        }
        popup.Placement = PlacementMode.BottomEdgeAlignedRight;
        popup.PlacementTarget = anchor;
        popup.IsOpen = true;
        s_open = popup;
    }

    /// <summary>
    /// Opens a context menu for <paramref name="target"/>: at the pointer when the request came from
    /// the pointer, else below <paramref name="selection"/> (in <paramref name="target"/>'s
    /// coordinates) or the middle of the control.
    /// </summary>
    public static void OpenContext(ContextMenu menu, Control target, ContextRequestedEventArgs e, Rect? selection)
    {
        menu.PlacementTarget = target;
        if (e.TryGetPosition(target, out Point point))
        {
            menu.Placement = PlacementMode.Pointer;
        }
        else
        {
            Rect area = selection ?? new Rect(target.Bounds.Size).CenterRect(new Rect(0, 0, 1, 1));
            menu.Placement = PlacementMode.BottomEdgeAlignedLeft;
            menu.PlacementRect = area;
        }
        menu.Open(target);
        s_open = menu;
        e.Handled = true;
    }

    private static void CloseOpen(Window window)
    {
        if (s_open is not { } open) return;
        if (open is ContextMenu { IsOpen: true } menu && TopLevel.GetTopLevel(menu.PlacementTarget) == window) menu.Close();
        else if (open is Popup { IsOpen: true } popup && TopLevel.GetTopLevel(popup.PlacementTarget) == window) popup.IsOpen = false;
        s_open = null;
    }
}
