using Avalonia.Automation;
using Avalonia.Controls;     // Button, ContextMenu, MenuItem, ToolTip
using Avalonia.Controls.Primitives;

using ObreVia.Resources;

namespace ObreVia.Foundation;

/// <summary>
/// The application menu: one flat menu per window, reached by a toolbar `Button` whose
/// content is a single glyph.
/// </summary>
public sealed class AppMenu
{
    /// <summary>The button's content, a private use character of the symbol font.</summary>
    public const string Glyph = "\uE825";

    /// <summary>
    /// The toolbar's button, styled <c>glyph</c>, which opens and closes the menu. Items can be
    /// added later without the button being rewired.
    /// </summary>
    public AppMenu()
    {
        Button = new Button();
        Button.Classes.Add("glyph");
        Button.Content = Glyph;
        // The button shows only a glyph, so the same string gives it both a tooltip and an
        // accessible name.
        ToolTip.SetTip(Button, Strings.Toolbar_SeeMore);
        AutomationProperties.SetName(Button, Strings.Toolbar_SeeMore);
        Button.Click += (_, _) => Open();
    }

    public Button Button { get; }

    public ContextMenu Menu { get; } = new();

    /// <summary>Adds an item to the menu.</summary>
    public void Add(MenuItem menu) => Menu.Items.Add(menu);

    /// <summary>Opens the menu as a drop-down from the button, or closes it when it is open.</summary>
    public void Open()
    {
        // A click while the menu is open closes it, so the button toggles the menu rather than
        // reopening it.
        if (Menu.IsOpen)
        {
            Menu.Close();
            return;
        }
        MenuPlacement.OpenDropDown(Menu, Button);
    }
}
