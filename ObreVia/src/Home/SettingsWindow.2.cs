using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ObreVia.Document;
using ObreVia.Foundation;
using ObreVia.Resources;
using ObreVia.Sign;

namespace ObreVia.Home;

/// <summary>Application settings — full window, sidebar + pages, every preference a toggle or a choice.</summary>
public sealed class SettingsWindow : Window
{
	public enum Section { General, Viewing, Signatures, About }

	/// <summary>Settings is a single window — opening it again shows the existing one.</summary>
	private static SettingsWindow? s_shown;

	public static void ShowSingle(Section? section = null)
	{
		if (s_shown is null)
		{
			s_shown = new SettingsWindow();
			// Clearing the field when the window closes lets the next call build a fresh window
			// instead of showing a closed one.
			s_shown.Closed += (_, _) => s_shown = null;
			AppWindows.Track(s_shown);
			s_shown.Show();
		}
		// A section is chosen only when asked for, so reopening without one keeps the page the
		// user was on.
		if (section is { } chosen) s_shown.ShowSection(chosen);
		AppWindows.Activate(s_shown);
	}

	private static string SectionTitle(Section section) => section switch
	{
		Section.General => Strings.Settings_General,
		Section.Viewing => Strings.Settings_Viewing,
		Section.Signatures => Strings.Settings_Signatures,
		_ => Strings.Settings_About
	};

	/// <summary>The symbol of each section — taken from the same icon set as the rest of the app.</summary>
	private static string Glyph(Section section) => section switch
	{
		Section.General => "\uF6AA",
		Section.Viewing => "\uE5F3",
		Section.Signatures => "\uF6DD",
		_ => "\uF4A4"
	};

	private readonly ListBox _sections;
	private readonly StackPanel _page;
	private readonly ScrollViewer _scroller;

	internal SettingsWindow()
	{
		Title = Strings.Settings_Title;
		Width = 960;
		Height = 680;
		MinWidth = 700;
		MinHeight = 420;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;

		_sections = new ListBox { BorderThickness = new Thickness(0), Padding = new Thickness(6, 12, 6, 8) };
		_sections.Classes.Add("navigation");
		foreach (var section in Enum.GetValues<Section>())
		{
			var content = new StackPanel { Orientation = Orientation.Horizontal };
			content.Children.Add(new TextBlock
			{
				Text = Glyph(section), FontFamily = Icons.Regular, FontSize = 16,
				Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center
			});
			content.Children.Add(new TextBlock { Text = SectionTitle(section), VerticalAlignment = VerticalAlignment.Center });
			var item = new ListBoxItem { Content = content, Tag = section };
			AutomationProperties.SetName(item, SectionTitle(section));
			_sections.Items.Add(item);
		}
		_sections.SelectionChanged += (_, _) => ShowSection();
		var sidebar = new Border
		{
			Child = _sections, Width = 240,
			BorderThickness = new Thickness(0, 0, 1, 0)
		};
		sidebar.Bind(Border.BorderBrushProperty, sidebar.GetResourceObservable("PdfDividerBrush"));
		sidebar.Bind(Border.BackgroundProperty, sidebar.GetResourceObservable("PdfBarBrush"));

		_scroller = new ScrollViewer
		{
			Content = _page = new StackPanel
			{
				Margin = new Thickness(32, 24, 32, 32), MaxWidth = 720, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
			},
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
		};
		DockPanel.SetDock(sidebar, Dock.Left);
		Content = new DockPanel { Children = { sidebar, _scroller } };

		SignatureStore.Changed += Refresh;
		// The store is static and outlives the window, so the handler is detached on close to keep
		// a closed window from rebuilding its page.
		Closed += (_, _) => SignatureStore.Changed -= Refresh;
		// This is set last, because the selection handler fills the page and needs the scroller
		// and page built first.
		_sections.SelectedIndex = 0;
	}

	/// <summary>Which section is on screen — what keeps the window from jumping back to the first one.</summary>
	internal Section Current
		=> _sections.SelectedItem is ListBoxItem { Tag: Section section } ? section : Section.General;

	/// <summary>
	/// This cast relies on the list items being added in enum order, one item per section.
	/// </summary>
	internal void ShowSection(Section section) => _sections.SelectedIndex = (int)section;

	private void Refresh()
	{
		// Other pages hold no signature rows, so a store change while they are shown leaves them
		// untouched.
		if (Current == Section.Signatures) ShowSection();
	}

	// ----------------------------------------------------------------------
	//  The pages — plain rows of controls
	// ----------------------------------------------------------------------

	private void ShowSection()
	{
		// Every page is rebuilt from nothing, so handlers and controls from the previous page are
		// dropped with it.
		_page.Children.Clear();
		_page.Children.Add(new TextBlock { Text = SectionTitle(Current), FontSize = 28, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 18) });
		switch (Current)
		{
			case Section.General: General(); break;
			case Section.Viewing: Viewing(); break;
			case Section.Signatures: Signatures(); break;
			default: _page.Children.Add(AboutWindow.Panel(this, embedded: true)); break;
		}
		// A new page starts at its top, not wherever the previous one happened to be scrolled to.
		_scroller.Offset = new Vector(0, 0);
	}

	internal static Border Card(params Control[] rows)
	{
		var stack = new StackPanel();
		for (var index = 0; index < rows.Length; index++)
		{
			// A hidden row leaves no trace — its divider must not be stranded either.
			if (index > 0)
			{
				var divider = new Border { Height = 1, Margin = new Thickness(0, 10) };
				divider.Bind(Border.BackgroundProperty, divider.GetResourceObservable("PdfDividerBrush"));
				// Each divider sits above its row and follows that row's visibility, so the first
				// row never has a divider and a hidden row takes its own divider with it.
				divider.Bind(Border.IsVisibleProperty, rows[index].GetObservable(IsVisibleProperty));
				stack.Children.Add(divider);
			}
			stack.Children.Add(rows[index]);
		}
		var card = new Border
		{
			Child = stack, Padding = new Thickness(16, 12), CornerRadius = new CornerRadius(6),
			BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 6)
		};
		card.Bind(Border.BackgroundProperty, card.GetResourceObservable("PdfCardBrush"));
		card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("PdfCardStrokeBrush"));
		return card;
	}

	/// <summary>A settings row — a name on the left, its control on the right.</summary>
	internal static DockPanel Row(string name, Control? control, string? detail = null)
	{
		var row = new DockPanel { LastChildFill = true, MinHeight = 32 };
		if (control is not null)
		{
			control.VerticalAlignment = VerticalAlignment.Center;
			control.Margin = new Thickness(16, 0, 0, 0);
			DockPanel.SetDock(control, Dock.Right);
			row.Children.Add(control);
			// The caption on the left is what tells a screen reader which control this is.
			if (string.IsNullOrEmpty(AutomationProperties.GetName(control))) AutomationProperties.SetName(control, name);
		}
		var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
		text.Children.Add(new TextBlock { Text = name, TextWrapping = TextWrapping.Wrap });
		if (detail is not null) text.Children.Add(Secondary(detail, 12));
		row.Children.Add(text);
		return row;
	}

	/// <summary>The text that explains a setting — small and secondary.</summary>
	internal static TextBlock Secondary(string text, double size = 13) => new()
	{
		Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0),
		Classes = { "secondary" }
	};

	/// <summary>The bold row that groups what follows — and the standalone ones that do not go in a card.</summary>
	internal static TextBlock HeadingText(string text) => new()
	{
		Text = text, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 18, 0, 8),
		TextWrapping = TextWrapping.Wrap
	};

	/// <summary>The small grey line under a card — a sentence that would have been longer than the heading above it.</summary>
	internal static TextBlock FooterText(string text)
	{
		var footer = Secondary(text);
		footer.Margin = new Thickness(4, 2, 0, 8);
		return footer;
	}

	private void Heading(string text) => _page.Children.Add(HeadingText(text));
	private void Footer(string text) => _page.Children.Add(FooterText(text));

	private static ComboBox Choice(string[] titles, int selected, Action<int> chosen)
	{
		var box = new ComboBox { MinWidth = 220 };
		foreach (var title in titles) box.Items.Add(title);
		box.SelectedIndex = selected;
		// A cleared selection reports -1, so only a real index reaches the callback.
		box.SelectionChanged += (_, _) => { if (box.SelectedIndex >= 0) chosen(box.SelectedIndex); };
		return box;
	}

	private static CheckBox Check(bool value, Action<bool> changed)
	{
		var box = new CheckBox { IsChecked = value, MinWidth = 0 };
		box.IsCheckedChanged += (_, _) => changed(box.IsChecked == true);
		return box;
	}

	internal static Button Button(string text, Action action)
	{
		var button = new Button { Content = text, MinWidth = 96, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
		button.Click += (_, _) => action();
		return button;
	}

	private void General()
	{
		var preferences = Preferences.Shared;

		// The interface language — picked on the spot, applied the next time the app starts.
		var startedWith = preferences.Language ?? "";
		// The empty code sits at index 0, next to the "system" title in the names list, so both
		// lists line up index for index.
		var cultures = new List<string> { "" };   // the empty code — follow the system
		cultures.AddRange(AppLanguage.Languages.Select(l => l.Code));
		var restart = Row(Strings.Language_RestartNote, Button(Strings.Language_RestartNow, App.Restart));
		restart.IsVisible = false;
		var names = new List<string> { Strings.Language_System };
		names.AddRange(AppLanguage.Languages.Select(l => l.Name));
		// A stored language that is no longer offered gives -1, and this falls back to the system
		// choice at index 0.
		var language = Choice(names.ToArray(), Math.Max(0, cultures.IndexOf(startedWith)),
			index =>
			{
				// The empty code is stored as null, the same value the preference starts from when
				// no language is set.
				preferences.Language = cultures[index].Length > 0 ? cultures[index] : null;
				// The restart row is compared with the language the page opened with, so picking
				// that language again hides it.
				restart.IsVisible = cultures[index] != startedWith;
			});

		_page.Children.Add(Card(
			Row(Strings.Settings_Appearance, Choice(
				new[] { Strings.Settings_AppearanceSystem, Strings.Settings_AppearanceLight, Strings.Settings_AppearanceDark },
				(int)preferences.Appearance, index => { preferences.Appearance = (Appearance)index; AppTheme.Apply(); })),
			Row(Strings.Settings_ShowStart, Check(preferences.ShowStartWindow, value => preferences.ShowStartWindow = value)),
			Row(Strings.Language_Label, language),
			restart));

		// The default PDF application — a query and an operation the app can actually do.
		Control? appAction = DefaultPdfApp.IsDefault ? Secondary(Strings.Settings_DefaultAppIs)
			: DefaultPdfApp.CanOpenFileAssociations ? Button(Strings.Settings_DefaultAppOpen, DefaultPdfApp.OpenFileAssociations)
			: null;
		var appDetail = Strings.Settings_DefaultAppDetail;
		if (!DefaultPdfApp.IsDefault && !DefaultPdfApp.CanOpenFileAssociations) appDetail += "\n" + Strings.Settings_DefaultAppHint;
		_page.Children.Add(Card(Row(Strings.Settings_DefaultApp, appAction, appDetail)));

		Heading(Strings.Settings_Learning);
		_page.Children.Add(Card(
			Row(Strings.Help_WelcomeGuide, Button(Strings.Settings_Show, WelcomeWindow.ShowSingle)),
			Row(Strings.Help_Window, Button(Strings.Settings_OpenHelp, () => HelpWindow.ShowSingle()))));

		// The review form — one review per installation, so the button turns off once it is sent.
		var review = Button(ReviewWindow.CommandText, () => ReviewWindow.ShowSingle(this));
		review.IsEnabled = ReviewWindow.CanReview;
		// This handler is added every time the page is built, and is never removed here.
		ReviewWindow.ReviewSent += () =>
		{
			review.Content = ReviewWindow.CommandText;
			review.IsEnabled = false;
		};
		_page.Children.Add(Card(Row(Strings.Review_SettingsLabel, review, Strings.Review_SettingsDetail)));

		// Update — the updater drives both buttons and the status line.
		Heading(Strings.Update_Section);
		// The empty actions are placeholders; what these buttons do is left to the updater, which
		// receives them below.
		var checkNow = Button(Strings.Update_CheckNow, () => { });
		var install = Button(Strings.Update_Now, () => { });
		install.Classes.Add("accent");
		var updateButtons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8,
			Children = { checkNow, install } };
		var version = Row("ObreVia " + AppInfo.Version, updateButtons);
		// The caption of the version row — the first line of its text column, the row's last panel.
		if (version.Children.OfType<StackPanel>().LastOrDefault() is { Children: { Count: >= 1 } column } && column[0] is TextBlock caption)
		{
			// A live region, so a screen reader announces the status the updater writes into it.
			AutomationProperties.SetLiveSetting(caption, AutomationLiveSetting.Polite);
			if (Updater.Shared is { } updater) updater.AttachSettings(caption, checkNow, install);
			else checkNow.IsEnabled = install.IsVisible = false;   // a build that does not update itself
		}
		_page.Children.Add(Card(
			Row(Strings.Update_CheckAutomatically, Check(preferences.CheckForUpdates, value => preferences.CheckForUpdates = value)),
			version));
		Footer(Strings.Update_Note);

		// The installation count — opt-in, with the identifier it sends and the page that shows the reviews.
		var needsCounting = FooterText(Strings.InstallCount_NeedsCounting);
		needsCounting.IsVisible = !preferences.CountInstallation;
		var installationCount = Card(
			Row(Strings.InstallCount_Toggle, Check(preferences.CountInstallation, value =>
			{
				preferences.CountInstallation = value;
				needsCounting.IsVisible = !value;
			}), Strings.InstallCount_Footer),
			InstallationIdRow(),
			WebReviewRow());
		// The top margin of 12 sets this card apart from the update footer above it.
		installationCount.Margin = new Thickness(0, 12, 0, 6);
		_page.Children.Add(installationCount);
		Footer(Strings.InstallCount_IdFooter);
		_page.Children.Add(needsCounting);
	}

	/// <summary>The anonymous installation identifier, with a button that copies it.</summary>
	private static Control InstallationIdRow()
	{
		var id = AppInstallCount.Id;
		var copy = Button(Strings.InstallCount_Copy, () => { });
		// Copying is wired here rather than through the Button action because it needs the button
		// itself as the clipboard's owner and as the label to change.
		copy.Click += (_, _) =>
		{
			Clipboards.SetText(copy, id);
			copy.Content = Strings.InstallCount_Copied;
			// After 1.5 seconds the label goes back to "copy", so a second click shows the
			// feedback again.
			DispatcherTimer.RunOnce(() => copy.Content = Strings.InstallCount_Copy, TimeSpan.FromSeconds(1.5));
		};
		// The name is fixed to the idle label, so a screen reader does not read the brief "copied"
		// text as the button's name.
		AutomationProperties.SetName(copy, Strings.InstallCount_Copy);
		var row = Row(Strings.InstallCount_IdLabel, copy);
		var value = new SelectableTextBlock
		{
			Text = id, FontFamily = new FontFamily("monospace"), FontSize = 13,
			Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap
		};
		AutomationProperties.SetName(value, Strings.InstallCount_IdLabel);
		((StackPanel)((DockPanel)row).Children[^1]).Children.Add(value);   // the caption's column, under the caption
		return row;
	}

	/// <summary>The webpage that shows the reviews.</summary>
	private static Control WebReviewRow()
	{
		var button = Button(Strings.InstallCount_WebReview, () => LinkOpener.Open(AppInstallCount.ReviewAddress));
		button.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
		return button;
	}

	private void Viewing()
	{
		var preferences = Preferences.Shared;
		_page.Children.Add(Card(
			Row(Strings.Settings_OpenDocuments, Choice(
				new[] { Strings.Settings_OpenFitWidth, Strings.Settings_OpenFitPage, Strings.Settings_OpenActualSize },
				(int)preferences.OpenZoom, index => preferences.OpenZoom = (OpenZoom)index)),
			Row(Strings.Settings_ShowSidebar, Check(preferences.ShowSidebar, value => preferences.ShowSidebar = value))));
		Footer(Strings.Settings_ViewingFooter);
	}

	private void Signatures()
	{
		SavedSignatures(Strings.Sign_Signatures, SignatureStore.Signatures.ToList(), Strings.Settings_NoSignature, Strings.Sign_NewSignature, Signature.Kind.Signature);
		SavedSignatures(Strings.Sign_Initials, SignatureStore.Initials.ToList(), Strings.Settings_NoInitials, Strings.Sign_NewInitials, Signature.Kind.Initials);
		Footer(Strings.Settings_SignaturesFooter);

		// The user's own certificate — created here, or taken over from an existing file.
		Heading(Strings.Settings_CertificateHeader);
		var own = OwnCertificate.Load();
		if (own is not null)
		{
			var actions = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
			var export = Button(Strings.Settings_ExportP12, () => Export(own));
			ToolTip.SetTip(export, Strings.Settings_ExportP12Tip);
			actions.Children.Add(export);
			var deleteOwn = Button(Strings.Settings_Delete, DeleteOwn);
			deleteOwn.Margin = new Thickness(8, 0, 0, 0);
			actions.Children.Add(deleteOwn);
			_page.Children.Add(Card(Row(Strings.Settings_MyCertificate, actions,
				$"{own.Name}\n" + string.Format(Strings.Settings_SelfSignedUntil, own.Info.ValidUntil.ToString("d")))));
		}
		else _page.Children.Add(Card(Row(Strings.Settings_MyCertificate, Button(Strings.Settings_Create, () =>
		{
			// The page is redrawn only when a certificate was made, so cancelling leaves it as it
			// is.
			if (CreateCertificateWindow.Ask(this) is not null)
				ShowSection();
		}))));
		Footer(Strings.Settings_CertificateFooter);

		// Certificates taken in from another file — the store keeps its own copy.
		Heading(Strings.Settings_ImportedHeader);
		var rows = new List<Control>();
		// The list is sorted by name with culture-aware, case-insensitive order, so the rows do
		// not follow the order the store keeps.
		var identities = ImportedCertificates.Load().OrderBy(identity => identity.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
		if (identities.Count == 0) rows.Add(Secondary(Strings.Settings_NoImported));
		foreach (var identity in identities)
		{
				var remove = Button(Strings.Settings_Remove, () =>
				{
					ImportedCertificates.Remove(identity);
					ShowSection();
				});
				AutomationProperties.SetName(remove, Strings.Settings_Remove + " " + identity.Name);
				// An empty issuer leaves no stray comma before the validity date.
				var issuer = identity.Info.Issuer.Length > 0 ? identity.Info.Issuer + ", " : "";
				rows.Add(Row(identity.Name, remove, issuer + string.Format(Strings.Settings_ValidUntil, identity.Info.ValidUntil.ToString("d"))));
		}
		var importChoice = Button(Strings.Settings_Import, Import);
		importChoice.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
		rows.Add(importChoice);
		_page.Children.Add(Card(rows.ToArray()));
		Footer(Strings.Settings_ImportedFooter);

		// The default timestamp server and whether each signature asks it for one at all.
		var server = Choice(Timestamps.Servers.Select(s => s.Name + " (" + new Uri(s.Url).Host + ")").ToArray(),
			Array.FindIndex(Timestamps.Servers, s => s.Url == Timestamps.ServerUrl),
			index => Timestamps.ServerUrl = Timestamps.Servers[index].Url);
		// The server choice is only editable while timestamps are on, and the check box below
		// keeps the two in step.
		server.IsEnabled = Timestamps.IsEnabled;
		_page.Children.Add(Card(
			Row(Strings.Settings_AddTimestamp, Check(Timestamps.IsEnabled, value =>
			{
				Timestamps.IsEnabled = value;
				server.IsEnabled = value;
			})),
			Row(Strings.Settings_TimestampServer, server)));
		Footer(Strings.Settings_TimestampFooter);

		// Where the identity and the stores live — abbreviated with ~ so a home path fits on the line.
		var folder = HomeRelative(AppInfo.DataFolder);
		var protection = PrivateData.KeyStore switch
		{
			"secret-service" => Strings.Settings_PrivateDataSecretService,
			"file" => Strings.Settings_PrivateDataFile,
			_ => Strings.Settings_PrivateDataUnknown
		};
		Footer(string.Format(protection, folder));
	}

	/// <summary>A path with the home folder written as ~, the way Settings shows it.</summary>
	internal static string HomeRelative(string path)
	{
		var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		// Requiring a "/" after the home path stops a sibling folder with a longer name from being
		// shortened, and a home of "/" or an empty one is never replaced.
		return home.Length > 1 && path.StartsWith(home + "/", StringComparison.Ordinal) ? "~" + path[home.Length..] : path;
	}

	private void SavedSignatures(string heading, List<Signature> saved, string none, string newText, Signature.Kind kind)
	{
		Heading(heading);
		var rows = new List<Control>();
		if (saved.Count == 0) rows.Add(Secondary(none));
		foreach (var signature in saved)
		{
			var thumbnail = new Image { Source = signature.Thumbnail(172, 44), Width = 172, Height = 44 };
			var border = new Border { Width = 184, Height = 52, CornerRadius = new CornerRadius(6), Background = Brushes.White, BorderThickness = new Thickness(1), Child = thumbnail };
			border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("PdfCardStrokeBrush"));
			var row = new DockPanel();
			// The page is not rebuilt here; the store's Changed event triggers Refresh, which
			// redraws this section.
			var remove = Button(Strings.Settings_Remove, () => SignatureStore.Remove(signature));
			// Only the creation date tells one saved signature from another to a screen reader.
			AutomationProperties.SetName(remove, $"{Strings.Settings_Remove} {signature.Created:d}");
			remove.VerticalAlignment = VerticalAlignment.Center;
			DockPanel.SetDock(remove, Dock.Right);
			row.Children.Add(remove);
			DockPanel.SetDock(border, Dock.Left);
			row.Children.Add(border);
			var date = Secondary(signature.Created.ToString("d"));
			date.Margin = new Thickness(16, 0, 0, 0);
			date.VerticalAlignment = VerticalAlignment.Center;
			row.Children.Add(date);
			rows.Add(row);
		}
		var button = Button(newText, () => SignaturePadWindow.Ask(this, kind));
		button.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
		rows.Add(button);
		_page.Children.Add(Card(rows.ToArray()));
	}

	// ----------------------------------------------------------------------
	//  Their own certificate
	// ----------------------------------------------------------------------

	/// <summary>Save the certificate as a PKCS#12 file, behind a password of the user's choosing.</summary>
	private void Export(SigningIdentity identity)
	{
		var save = new FilePickerSaveOptions
		{
			SuggestedFileName = identity.Name + ".p12", DefaultExtension = "p12",
			ShowOverwritePrompt = true,
			FileTypeChoices = [new FilePickerFileType(Strings.Settings_ExportFilterP12) { Patterns = ["*.p12", "*.pfx"], MimeTypes = ["application/x-pkcs12"] }]
		};
		var picked = Modal.Wait(StorageProvider.SaveFilePickerAsync(save));
		if (picked?.TryGetLocalPath() is not { } path) return;
		// A path with no extension gets ".p12", so a name typed without one still matches the
		// filter and the suggested name.
		if (Path.GetExtension(path).Length == 0) path += ".p12";

		// The password is asked only after a target has been picked, so cancelling either step
		// writes nothing.
		var protection = AskNewPassword();
		if (protection is null) return;
		try
		{
			// The export runs inside the try, so a failure to produce the bytes reports the same
			// way a failed write does.
			var data = identity.Certificate.ExportPkcs12(System.Security.Cryptography.X509Certificates.Pkcs12ExportPbeParameters.Pbes2Aes256Sha256, protection);
			WriteUserOnly(path, data);
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
		{
			MessageDialog.Show(this, string.Format(Strings.Error_CouldNotSave, Path.GetFileName(path)), error.Message, MessageBoxImage.Error);
		}
	}

	/// <summary>The password a newly exported file is protected with — asked twice.</summary>
	private string? AskNewPassword()
	{
		while (true)
		{
			var password = PasswordDialog.AskFor(this, Strings.Settings_ExportPassword, Strings.Settings_ExportPasswordDetail);
			if (password is null) return null;
			// An empty password is not accepted — the question is asked again.
			if (password.Length == 0) continue;
			var again = PasswordDialog.AskFor(this, Strings.Settings_ExportPasswordAgain);
			if (again is null) return null;
			if (again == password) return password;
			// Different answers show a warning and start over from the first question.
			MessageDialog.Show(this, Strings.Settings_PasswordsDiffer, null, MessageBoxImage.Warning);
		}
	}

	/// <summary>Writes a file only its owner can read — on Unix the mode is set at creation.</summary>
	private static void WriteUserOnly(string path, byte[] data)
	{
		// On Windows the file is written with its default access, and the Unix file-mode calls
		// below are not used there.
		if (OperatingSystem.IsWindows())
		{
			File.WriteAllBytes(path, data);
			return;
		}
		const UnixFileMode ownerOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite;
		// The mode at creation — no instant in which the file is readable by anyone else.
		using (var stream = new FileStream(path, new FileStreamOptions
		{
			Mode = FileMode.Create, Access = FileAccess.Write, UnixCreateMode = ownerOnly
		}))
			stream.Write(data);
		// An existing file keeps its mode when overwritten — so ensure it after the write too.
		File.SetUnixFileMode(path, ownerOnly);
	}

	private void Import()
	{
		// Both letter cases are listed because a pattern may match case-sensitively on some
		// platforms, and a ".P12" file must still show under the certificate filter.
		var open = new FilePickerOpenOptions
		{
			Title = Strings.Settings_ImportTitle, AllowMultiple = false,
			FileTypeFilter = [new FilePickerFileType(Strings.Settings_ImportFilter) { Patterns = ["*.p12", "*.pfx", "*.P12", "*.PFX"], MimeTypes = ["application/x-pkcs12"] },
				new FilePickerFileType(Strings.Dialog_AllFiles) { Patterns = ["*"] }]
		};
		var picked = Modal.Wait(StorageProvider.OpenFilePickerAsync(open));
		// A cancelled picker yields an empty list, and a file with no local path cannot be read by
		// the store, so both end the import quietly.
		if (picked.Count == 0 || picked[0].TryGetLocalPath() is not { } path) return;
		var fileName = Path.GetFileName(path);
		var askedAgain = false;
		while (true)
		{
			var password = PasswordDialog.AskForCertificate(this, fileName, askedAgain);
			if (password is null) return;
			try
			{
				ImportedCertificates.Import(path, password);
				ShowSection();
			}
			catch (System.Security.Cryptography.CryptographicException)
			{
				// The flag only changes how the dialog words its question, and the loop keeps
				// asking until a password is accepted or the dialog is cancelled.
				askedAgain = true;   // most often the wrong password — ask once more
				continue;
			}
			catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
			{
				MessageDialog.Show(this, string.Format(Strings.Settings_ImportFailed, fileName), error.Message, MessageBoxImage.Error);
			}
			// Reached after a successful import or after the error message has been shown, so only
			// a cryptographic failure repeats the question.
			break;
		}
	}

	private void DeleteOwn()
	{
		if (MessageDialog.Ask(this, Strings.Settings_DeleteCertificateTitle, Strings.Settings_DeleteCertificateDetail,
			new[] { Strings.Settings_Delete, Strings.Common_Cancel }, 1, 1, MessageBoxImage.Warning) != 0) return;
		OwnCertificate.Delete();
		ShowSection();
	}
}
