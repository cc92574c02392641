/*
 * Makes the standard Fluent controls use the settings kit's colours by setting per-theme resource
 * dictionaries on a root element. One dictionary is built for light and one for dark, each from
 * SettingsColors.Palette with the given accent or BelsaRelBlue. Each dictionary maps the Fluent
 * brush keys for buttons, toggle buttons, combo boxes and list highlights to five palette brushes.
 * Storing them in ThemeDictionaries lets Avalonia pick the matching set whenever the theme variant
 * changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using BelsaRel.SettingsKit;

namespace ObreVia.Home;

/// <summary>Small builders shared by the settings sections.</summary>
internal static class SettingsParts
{
	// Gives the standard Fluent controls the kit's palette, for both light and dark themes.
	public static void FluentInKitColours(StyledElement root, SettingsAccent? accent = null)
	{
		// Two passes, light first and then dark; each pass builds its own brushes and its own
		// dictionary.
		foreach (var dark in new[] { false, true })
		{
			var colors = SettingsColors.Palette(dark, accent ?? SettingsAccent.BelsaRelBlue);

			// Each call makes a new SolidColorBrush from one palette entry, and these five brushes
			// are then shared by many keys.
			IBrush Brush(string key) => new SolidColorBrush(colors[key]);
			var surface = Brush("BelsaRelSettings.Surface");
			var surface2 = Brush("BelsaRelSettings.Surface2");
			var border = Brush("BelsaRelSettings.Border");
			var text = Brush("BelsaRelSettings.Text");
			var selected = Brush("BelsaRelSettings.SelectedRow");

			// The corner radius lives in the same per-theme dictionary, so it takes effect through
			// the theme lookup just like the brushes.
			var resources = new ResourceDictionary { ["ControlCornerRadius"] = new CornerRadius(9) };
			// Writes one brush under several keys; writing an existing key replaces the brush
			// stored there.
			void Set(IBrush brush, params string[] keys)
			{
				foreach (var key in keys) resources[key] = brush;
			}

			// The accent list-highlight keys show the selected-row colour, and the plain low and
			// medium highlights show the second surface colour.
			Set(selected, "SystemControlHighlightListAccentLowBrush",
				"SystemControlHighlightListAccentMediumBrush", "SystemControlHighlightListAccentHighBrush");
			Set(surface2, "SystemControlHighlightListLowBrush", "SystemControlHighlightListMediumBrush");

			Set(surface, "ButtonBackground");
			Set(surface2, "ButtonBackgroundPointerOver", "ButtonBackgroundPressed",
				"ToggleButtonBackgroundPointerOver", "ToggleButtonBackgroundPressed");
			Set(border, "ButtonBorderBrush", "ButtonBorderBrushPointerOver", "ButtonBorderBrushPressed");
			Set(text, "ButtonForeground", "ButtonForegroundPointerOver", "ButtonForegroundPressed",
				"ToggleButtonForegroundChecked", "ToggleButtonForegroundCheckedPointerOver",
				"ToggleButtonForegroundCheckedPressed");
			Set(selected, "ToggleButtonBackgroundChecked", "ToggleButtonBackgroundCheckedPointerOver",
				"ToggleButtonBackgroundCheckedPressed");

			Set(surface, "ComboBoxBackground", "ComboBoxBackgroundUnfocused", "ComboBoxDropDownBackground");
			Set(surface2, "ComboBoxBackgroundPointerOver", "ComboBoxBackgroundPressed",
				"ComboBoxItemBackgroundPointerOver", "ComboBoxItemBackgroundPressed");
			Set(border, "ComboBoxBorderBrush", "ComboBoxBorderBrushPointerOver", "ComboBoxBorderBrushPressed",
				"ComboBoxDropDownBorderBrush");
			Set(text, "ComboBoxForeground", "ComboBoxItemForegroundSelected",
				"ComboBoxItemForegroundSelectedPointerOver", "ComboBoxItemForegroundSelectedPressed");
			Set(selected, "ComboBoxItemBackgroundSelected", "ComboBoxItemBackgroundSelectedPointerOver",
				"ComboBoxItemBackgroundSelectedPressed");

			// Assigning by variant replaces any dictionary stored earlier for that variant, so
			// calling this again swaps in the new palette.
			root.Resources.ThemeDictionaries[dark ? ThemeVariant.Dark : ThemeVariant.Light] = resources;
		}
	}
}
