/*
 * Builds the settings section that turns folder-based settings sync on and off, shows the chosen
 * folder and the sync status, and offers a sync-now button. A local ShowAll copies the engine's
 * state into the controls. It runs when the section is built, when the toggle is attached, after
 * each toggle change, and on every StatusChanged event, which is posted to the UI thread. Turning
 * sync on goes through ChooseAsync: it picks a folder, asks what to do if the folder already holds
 * a settings file, and passes the answer to the engine on the thread pool.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using BelsaRel.SettingsKit;
using BelsaRel.SettingsSync;

namespace ObreVia.Home;

/// <summary>Settings section for syncing settings through a chosen folder.</summary>
internal static class SettingsSyncGroup
{
	public static Control? Build(Func<Window?> owner, Action refresh)
	{
		var engine = Foundation.AppSettingsSync.Engine;
		// With no sync engine the section is left out entirely.
		if (engine == null) return null;
		var toggle = SettingsUi.Switch(engine.Enabled);
		var folderRow = SettingsUi.Row(SettingsSyncTexts.Folder, "",
			SettingsUi.Button(SettingsSyncTexts.Choose, () =>
				ChooseAsync(owner(), toggle), SettingsButtonKind.Normal, true));
		// Sub is the row's second line of text; it shows the folder on one line cut with an
		// ellipsis, and ShowAll puts the full path in its tooltip.
		var path = folderRow.Sub;
		path.TextWrapping = Avalonia.Media.TextWrapping.NoWrap;
		path.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
		var statusRow = SettingsUi.Row(null, "",
			SettingsUi.Button(SettingsSyncTexts.SyncNow, () => Task.Run(engine.SyncNow), SettingsButtonKind.Normal, true));
		var status = statusRow.Sub;
		// A polite live region lets screen readers announce new status text without interrupting
		// other speech.
		AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);

		// While ShowAll writes the engine's value into the toggle, this flag makes
		// IsCheckedChanged return instead of treating the write as a user action.
		var showing = false;
		void ShowAll()
		{
			showing = true;
			toggle.IsChecked = engine.Enabled;
			showing = false;
			folderRow.IsVisible = statusRow.IsVisible = engine.Enabled;
			path.Text = engine.Folder == null ? "" : SettingsSyncFolders.Display(engine.Folder);
			ToolTip.SetTip(path, engine.Folder);
			status.Text = StatusText(engine.Status);
		}
		ShowAll();

		// Both handlers post to the UI thread, so the controls are only touched there.
		Action changed = () => Avalonia.Threading.Dispatcher.UIThread.Post(ShowAll);
		Action applied = () => Avalonia.Threading.Dispatcher.UIThread.Post(refresh);
		// Event subscriptions follow the visual tree: they are added on attach and removed on
		// detach. A detached section therefore gets no updates, and re-attaching subscribes again.
		toggle.AttachedToVisualTree += (_, _) =>
		{
			engine.StatusChanged += changed;
			engine.Applied += applied;
			ShowAll();
			engine.CheckSoon();
		};
		toggle.DetachedFromVisualTree += (_, _) =>
		{
			engine.StatusChanged -= changed;
			engine.Applied -= applied;
		};
		toggle.IsCheckedChanged += async (_, _) =>
		{
			// Skips writes made by ShowAll and any value that already matches the engine, such as
			// ChooseAsync resetting the toggle after a cancel.
			if (showing || toggle.IsChecked == engine.Enabled) return;
			if (toggle.IsChecked == true) await ChooseAsync(owner(), toggle);
			else await Task.Run(engine.TurnOff);
			ShowAll();
		};

		return SettingsUi.Group(SettingsSyncTexts.Group,
		[
			SettingsUi.Row(SettingsSyncTexts.Toggle, null, toggle),
			folderRow,
			statusRow
		], SettingsSyncTexts.Explanation);
	}

	public static string StatusText(SyncStatus status) => status.Kind switch
	{
		SyncStatusKind.Waiting => SettingsSyncTexts.Waiting,
		SyncStatusKind.Invalid => SettingsSyncTexts.Invalid,
		SyncStatusKind.Synced when status.LastSynced is { } last => SettingsSyncTexts.LastSyncedAt(last, DateTimeOffset.Now),
		_ => ""
	};

	private static async Task ChooseAsync(Window? owner, Avalonia.Controls.Primitives.ToggleButton toggle)
	{
		var engine = Foundation.AppSettingsSync.Engine;
		if (engine == null) return;
		// Stays null when there is no owner window, the picker returns nothing or no local path,
		// or the picker throws (the exception is logged).
		string folder = null!;
		try
		{
			if (owner != null)
			{
				var storageFolder = await owner.StorageProvider.TryGetFolderFromPathAsync(
					engine.Folder ?? SettingsSyncFolders.Suggested());
				var folders = await owner.StorageProvider.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions
				{
					Title = SettingsSyncTexts.Toggle,
					AllowMultiple = false,
					SuggestedStartLocation = storageFolder
				});
				folder = folders.Count > 0 ? folders[0].TryGetLocalPath()! : null!;
			}
		}
		catch (Exception ex)
		{
			Foundation.Log.Write(ex);
		}
		if (folder == null)
		{
			// Puts the toggle back to the engine's state; IsCheckedChanged then sees matching
			// values and returns.
			toggle.IsChecked = engine.Enabled;
			return;
		}
		// If FolderHasFile is false, no question is asked and UseFolderSettings is passed.
		var choice = FolderAnswer.UseFolderSettings;
		if (engine.FolderHasFile(folder))
		{
			var choices = new[]
			{
				SettingsSyncTexts.UseFolderSettings,
				SettingsSyncTexts.UseThisComputersSettings,
				Resources.Strings.Common_Cancel
			};
			var result = Foundation.MessageDialog.Ask(owner,
				string.Format(SettingsSyncTexts.AlreadyInFolder, "ObreVia"),
				null, choices, 0, 2, Foundation.MessageBoxImage.Question);
			// Only answers 0 and 1 map to a folder choice; any other result, including Cancel,
			// becomes Neither.
			choice = result switch
			{
				0 => FolderAnswer.UseFolderSettings,
				1 => FolderAnswer.UseThisComputersSettings,
				_ => FolderAnswer.Neither
			};
		}
		await Task.Run(() => engine.Answer(folder, choice));
		// The toggle then shows whatever the engine reports after Answer, which is not necessarily
		// on.
		toggle.IsChecked = engine.Enabled;
	}
}
