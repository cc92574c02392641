/*
 * Builds the app's preferences window on the shared settings kit. A static entry point keeps at
 * most one window open at a time. A SettingsConfig lists four sections whose page factories read
 * and write Preferences.Shared, Timestamps and the certificate and signature stores as soon as a
 * control changes. Each page sits in a host that rebuilds it when settings change underneath it.
 * An Owner holder goes into Config before the base constructor runs and is filled in afterwards,
 * so page dialogs can find this window as their owner. Certificate export and import run modal
 * file pickers and password dialogs, and exports are written owner-only on Unix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using BelsaRel.SettingsKit;
using ObreVia.Foundation;
using ObreVia.Platform;
using ObreVia.Resources;
using ObreVia.Sign;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace ObreVia.Home;

using Key = Avalonia.Input.Key;

/// <summary>
/// ObreVia preferences in the shared settings kit.
/// </summary>
public sealed class SettingsWindow : BelsaRel.SettingsKit.SettingsWindow
{
    /// <summary>
    /// The constructor applies these sizes; the minimums bound how far the user can shrink the
    /// window.
    /// </summary>
    public const double DefaultWidth = 880;
    public const double DefaultHeight = 640;
    public const double MinimumWidth = 780;
    public const double MinimumHeight = 420;

    /// <summary>The settings window that is showing, if any.</summary>
    private static SettingsWindow? s_shown;

    /// <summary>For the tests.</summary>
    internal static string WindowTitle => Strings.Settings_WindowTitle;

    /// <summary>Shows the one settings window, opening it or switching its section.</summary>
    public static void ShowSingle(Section? section = null)
    {
        // s_shown is cleared by the Closed handler, so a call after closing builds a fresh window.
        // A null section on an open window keeps whatever section it already shows.
        if (s_shown is null)
        {
            s_shown = new SettingsWindow(section ?? Section.General);
            // Without this reset, later calls would try to switch and activate a window that is
            // already closed.
            s_shown.Closed += (_, _) => s_shown = null;
            AppWindows.Track(s_shown);
            s_shown.Show();
        }
        else if (section is { } chosen)
            s_shown.ShowSection(chosen);
        // Runs in both branches, so a second request brings the existing window to the front.
        AppWindows.Activate(s_shown);
    }

    /// <summary>For the tests.</summary>
    internal static SettingsWindow? Showing => s_shown;

    /// <summary>The section's id in the kit.</summary>
    public static string Id(Section section) => section.ToString().ToLowerInvariant();

    /// <summary>Parses a section id ignoring case.</summary>
    public static Section? Parse(string? name)
        => Enum.TryParse<Section>(name?.Trim(), true, out Section section)
            && Enum.IsDefined(section) ? section : (Section?)null;

    /// <summary>
    /// Every value besides the first three falls to the About title, including any undefined number
    /// cast to Section.
    /// </summary>
    internal static string SectionTitle(Section section) => section switch
    {
        Section.General => Strings.Settings_General,
        Section.Viewing => Strings.Settings_Viewing,
        Section.Signatures => Strings.Settings_Signatures,
        _ => Strings.Settings_About,
    };

    /// <summary>Icons come from the shared app set.</summary>
    private static SettingsIcon Glyph(Section section) => SettingsIcon.Glyph(section switch
    {
        Section.General => "\uF6AA",
        Section.Viewing => "\uF3AF",
        Section.Signatures => "\uF6DD",
        _ => "\uF4A4",
    },
        Icons.Regular);

    /// <summary>
    /// Each window gets its own Owner holder, which the private constructor fills in once the base
    /// constructor has run.
    /// </summary>
    internal SettingsWindow(Section first = Section.General) : this(new(), first) { }

    /// <summary>The pages hold windows. The factory must see the one being built.</summary>
    private SettingsWindow(Owner owner, Section first) : base(Config(() => owner.Window), Id(first))
    {
        // The Config lambda reads owner.Window when called, not when made, so any call before this
        // line yields null and every call after yields this window.
        owner.Window = this;
        Title = WindowTitle;

        Width = DefaultWidth;
        Height = DefaultHeight;
        MinWidth = MinimumWidth;
        MinHeight = MinimumHeight;

        AppIcons.Apply(this);
        SettingsParts.FluentInKitColours(this, AppAccent.Settings);

        // Without a sync engine the ?. skips the call, and the window opens all the same.
        AppSettingsSync.Engine?.CheckSoon();

        KeyDown += (_, e) =>
        {
            // Requires exactly Control with no other modifiers; marking the event handled keeps W
            // from reaching other handlers.
            if (e.Key == Key.W && e.KeyModifiers == KeyModifiers.Control)
            {
                e.Handled = true;
                Close();
            }
        };
    }

    /// <summary>
    /// Maps the kit's current id back through Parse; an id no Section matches falls back to
    /// General.
    /// </summary>
    internal Section Selected => Parse(View.Current.Id) ?? Section.General;

    /// <summary>
    /// Uses the same lowercase id that Config registered for the section, e.g. Section.Viewing
    /// becomes "viewing".
    /// </summary>
    internal void ShowSection(Section section) => View.Show(Id(section));

    internal static SettingsConfig Config(Func<Window?> owner)
    {
        // The language is read once per Config call and passed to every web link built here.
        string language = ReviewClient.Language();
        return new SettingsConfig
        {
            Sections = [
                new SettingsSection(Id(Section.General), SectionTitle(Section.General),
                    Glyph(Section.General), _ => GeneralPage(owner)),
                new SettingsSection(Id(Section.Viewing), SectionTitle(Section.Viewing),
                    Glyph(Section.Viewing), _ => ViewingPage()),
                new SettingsSection(Id(Section.Signatures), SectionTitle(Section.Signatures),
                    Glyph(Section.Signatures), _ => SignaturesPage(owner)),
                new SettingsSection(Id(Section.About), SectionTitle(Section.About),
                    Glyph(Section.About), AboutPage),
            ],
            Texts = new SettingsTexts
            {
                Close = Strings.Common_Close,
                Settings = Strings.Settings_Title,
                Sections = Strings.Settings_Sections,
                Coffee = Strings.Settings_BuyCoffee,
                VersionFormat = Strings.About_Version,
                Links = Strings.Settings_Links,
                Privacy = Strings.Help_Privacy_Title,
                PrivacyLabel = Strings.Settings_PrivacyHeadline,
                PrivacyText = Strings.Help_Privacy_P1,
            },
            App = new SettingsAppInfo
            {
                Icon = AppIcons.For(false),
                IconDark = AppIcons.For(true),
                Name = "PDF",
                Version = AppInfo.Version,
                Description = Strings.Start_Subtitle,
                CoffeeUrl = CoffeeLink.Address,
                Links = AboutLinks(language, Installation.Shared.ReviewSent, owner),
                PrivacyPolicy = new SettingsLinkItem(Strings.About_Privacy,
                    Web("privacy", language), null),
            },
            Accent = AppAccent.Settings,
            OpenUrl = url => OpenUrl(url),
        };
    }

    /// <summary>
    /// Prefixes the page with "pdf/", so Web("privacy", language) asks for "pdf/privacy" and
    /// Web("", language) asks for "pdf/" itself.
    /// </summary>
    internal static string Web(string page, string language)
        => SettingsWeb.Page("pdf/" + page, language);

    internal static IReadOnlyList<SettingsLinkItem> AboutLinks(
        string language, bool reviewSent, Func<Window?>? owner = null)
    {
        // Items with a null address use their action instead. The fixed order is website, welcome
        // guide, what's new and support, followed by the optional items below.
        List<SettingsLinkItem> links =
        [
            new(Strings.About_Website, Web("", language), null),
            new(Strings.Help_WelcomeGuide, null, WelcomeWindow.ShowSingle),
            new(Strings.Update_WhatsNew, Web("whats-new", language), null),
            SettingsWeb.Support(Strings.About_SupportLink, language),
        ];

        // reviewSent is read when Config runs, so this list stays fixed for the life of the window
        // even after a review is sent.
        if (!reviewSent)
            links.Add(new(Strings.Review_Command, null, () => ReviewWindow.ShowSingle(owner?.Invoke())));
        // Falls back to AppWindows.Latest when no owner function is given or it still returns
        // null.
        links.Add(new(Strings.About_Acknowledgements, null,
            () => AboutWindow.ShowAcknowledgements(owner?.Invoke() ?? AppWindows.Latest)));
        links.Add(new(Strings.Settings_BuyCoffee, InstallationId.CoffeeAddress(language).AbsoluteUri, null));
        return links;
    }

    // ----- Pages

    /// <summary>Settings can change behind the page on import or export.</summary>
    private static Border Rebuildable(Func<Action, Control> build, bool followSync = true,
        bool signatures = false)
    {
        // Rebuild swaps in a freshly built child and hands itself to build, so a page can ask to
        // be rebuilt after changing a store it shows.
        Border host = new();
        Rebuild();

        void Rebuild() => host.Child = build(Rebuild);
        // Posting defers the rebuild to the UI thread, after the code raising the event has
        // returned.
        void Again() => Avalonia.Threading.Dispatcher.UIThread.Post(Rebuild);

        // Handlers are added on attach and removed on detach, so the static events don't keep
        // calling pages that are no longer on screen.
        host.AttachedToVisualTree += (_, _) =>
        {
            if (followSync)
                if (AppSettingsSync.Engine is { } engine)
                    engine.Applied += Again;
            if (signatures)
                SignatureStore.Changed += Again;
        };
        host.DetachedFromVisualTree += (_, _) =>
        {
            // Mirrors the attach handler. The engine is looked up again here, and the same Again
            // delegate is removed.
            if (followSync)
                if (AppSettingsSync.Engine is { } engine)
                    engine.Applied -= Again;
            if (signatures)
                SignatureStore.Changed -= Again;
        };
        return host;
    }

    /// <summary>
    /// followSync is false, so this page doesn't rebuild on sync; the sync group gets the rebuild
    /// callback directly instead.
    /// </summary>
    private static Control GeneralPage(Func<Window?> owner) => Rebuildable(rebuild =>
    {
        Preferences pref = Preferences.Shared;
        // The language saved when the page was built; an empty string stands for the system
        // language. The restart row compares later choices against it.
        string startedWith = pref.Language ?? "";
        // Index 0 is the system entry, lined up with languageTitles index 0. With languages en and
        // de, cultures is ["", "en", "de"], and a saved "de" selects index 2.
        List<string> cultures = [""];
        cultures.AddRange(AppLanguage.Languages.Select(l => l.Code));

        SettingsRow restart = SettingsUi.Row(
            Strings.Language_RestartNote, null,
            SettingsUi.Button(Strings.Language_RestartNow, App.Restart, SettingsButtonKind.Normal, true));
        restart.IsVisible = false;
        List<string> languageTitles = [Strings.Language_System];
        languageTitles.AddRange(AppLanguage.Languages.Select(l => l.Name));
        // A saved code not in the list gives IndexOf -1, which Math.Max turns into 0, the system
        // entry.
        ComboBox language = Choice(languageTitles.ToArray(), Math.Max(0, cultures.IndexOf(startedWith)),
            index =>
            {
                // Index 0 is stored as null. Choosing the starting language again hides the
                // restart row.
                pref.Language = cultures[index].Length > 0 ? cultures[index] : null;
                restart.IsVisible = cultures[index] != startedWith;
            });

        // When the app is already the default, this shows muted text. Otherwise it shows a button
        // if file associations can be opened.
        Control defaultApp = !DefaultPdfApp.IsDefault
            ? DefaultPdfApp.CanOpenFileAssociations
                ? SettingsUi.Button(Strings.Settings_DefaultAppOpen, DefaultPdfApp.OpenFileAssociations,
                    SettingsButtonKind.Normal, true)
                : null!
            : SettingsUi.Value(Strings.Settings_DefaultAppIs, SettingsTone.Muted);
        // The extra hint is shown only when the app is not the default and the associations can't
        // be opened from here.
        string[] defaultDetail = DefaultPdfApp.IsDefault || DefaultPdfApp.CanOpenFileAssociations
            ? [Strings.Settings_DefaultAppDetail]
            : [Strings.Settings_DefaultAppDetail, Strings.Settings_DefaultAppHint];

        // While off ours does not count.
        TextBlock needsCounting = SettingsUi.Note(
            Strings.InstallCount_NeedsCounting, SettingsTone.Muted);
        // Kept in step with the counting switch below.
        needsCounting.IsVisible = !pref.CountInstallation;

        // The appearance titles must stay in the Appearance enum's order, since the index is cast
        // straight to and from it.
        return SettingsUi.Page(
            SettingsUi.Group(null, [
                SettingsUi.Row(Strings.Settings_Appearance, null,
                    Choice([Strings.Settings_AppearanceSystem,
                            Strings.Settings_AppearanceLight,
                            Strings.Settings_AppearanceDark],
                        (int)pref.Appearance, i => { pref.Appearance = (Appearance)i; AppTheme.Apply(); })),
                SettingsUi.Row(Strings.Settings_ShowStart, null,
                    SettingsUi.Switch(pref.ShowStartWindow, on => pref.ShowStartWindow = on)),
                // One system combo keeps width and padding same.
                SettingsUi.Row(Strings.Language_Label, null, language),
                restart,
            ]),
            SettingsSyncGroup.Build(owner, rebuild),
            SettingsUi.Group(null, [SettingsUi.Row(Strings.Settings_DefaultApp, null, defaultApp)],
                defaultDetail),
            SettingsUi.Group(Strings.Settings_Learning, [
                SettingsUi.Row(Strings.Help_WelcomeGuide, null,
                    SettingsUi.Button(Strings.Settings_Show, WelcomeWindow.ShowSingle,
                        SettingsButtonKind.Normal, true)),
                SettingsUi.Row(Strings.Help_Window, null,
                    SettingsUi.Button(Strings.Settings_OpenHelp, () => HelpWindow.ShowSingle(),
                        SettingsButtonKind.Normal, true)),
            ]),
            SettingsUi.Group(Strings.Update_Section, [
                SettingsUi.Row(Strings.Update_CheckAutomatically, null,
                    SettingsUi.Switch(pref.CheckForUpdates, on => pref.CheckForUpdates = on)),
                UpdateStatusRow(),
            ], Strings.Update_Note),
            SettingsUi.Group(null, [
                SettingsUi.Row(Strings.InstallCount_Toggle, Strings.InstallCount_Footer,
                    SettingsUi.Switch(pref.CountInstallation, on =>
                    {
                        // Hides or shows the note below as soon as the switch changes, matching
                        // the visibility set when the page was built.
                        pref.CountInstallation = on;
                        needsCounting.IsVisible = !on;
                    })),
                InstallationIdRow(),
                WebReviewRow(),
            ], Strings.InstallCount_IdFooter),
            needsCounting,
            SettingsUi.Group(null, [ReviewRow(owner)]));
    }, followSync: false);

    /// <summary>Version status and download progress in one row.</summary>
    private static Control UpdateStatusRow()
    {
        // Both buttons start without actions; the updater attaches behaviour to them, the label
        // and the row.
        SettingsButton check = SettingsUi.Button(Strings.Update_CheckNow, null, SettingsButtonKind.Normal, true);
        SettingsButton download = SettingsUi.Button(Strings.Update_Now, null, SettingsButtonKind.Primary, true);
        SettingsRow row = SettingsUi.Row("PDF " + AppInfo.Version, null, SettingsUi.Buttons(check, download));
        // A polite live region makes screen readers announce status text changes without
        // interrupting.
        AutomationProperties.SetLiveSetting(row.Label, AutomationLiveSetting.Polite);

        // Without an updater, the check button is disabled and the download button hidden, leaving
        // only the version label.
        if (Updater.Shared is { } updater)
            updater.AttachSettings(row.Label, check, download);
        else
            check.IsEnabled = download.IsVisible = false;
        return row;
    }

    /// <summary>The id is under Settings like the web counter's.</summary>
    private static Control InstallationIdRow()
    {
        // The id is read once, when the page is built, and both the box and the copy action use
        // that value.
        string id = AppInstallCount.Id;
        SettingsButton copy = SettingsUi.Button(Strings.InstallCount_Copy, null,
            SettingsButtonKind.Normal, true);
        copy.Click += (_, _) =>
        {
            // The button reads "Copied" for 1.5 seconds and then reverts; each click schedules its
            // own revert.
            Clipboards.SetText(copy, id);
            copy.Text = Strings.InstallCount_Copied;
            Avalonia.Threading.DispatcherTimer.RunOnce(
                () => copy.Text = Strings.InstallCount_Copy, TimeSpan.FromSeconds(1.5));
        };
        // Fixed accessible name, so it doesn't change while the visible text briefly says Copied.
        AutomationProperties.SetName(copy, Strings.InstallCount_Copy);
        SettingsPathBox box = SettingsUi.PathBox(id);
        AutomationProperties.SetName(box.Text, Strings.InstallCount_IdLabel);
        return SettingsUi.Row(Strings.InstallCount_IdLabel, null, copy, box);
    }

    /// <summary>
    /// Both addresses go through OpenUrl, which can be replaced because it has a setter.
    /// </summary>
    private static Control WebReviewRow() => SettingsUi.Row(null, null,
        SettingsUi.Buttons(
            SettingsUi.Button(Strings.Ideas_Suggest, () => OpenUrl(AppInstallCount.IdeaAddress.AbsoluteUri),
                SettingsButtonKind.Normal, true),
            SettingsUi.Button(Strings.InstallCount_WebReview, () => OpenUrl(AppInstallCount.ReviewAddress.AbsoluteUri),
                SettingsButtonKind.Normal, true)));

    /// <summary>
    /// The button opens the review window with this window as owner and is enabled only while
    /// ReviewWindow.CanReview holds.
    /// </summary>
    private static Control ReviewRow(Func<Window?> owner)
    {
        SettingsButton button = SettingsUi.Button(ReviewWindow.CommandText,
            () => ReviewWindow.ShowSingle(owner()), SettingsButtonKind.Normal, true);
        button.IsEnabled = ReviewWindow.CanReview;
        AutomationProperties.SetName(button, ReviewWindow.CommandText);
        SettingsRow row = SettingsUi.Row(
            Strings.Review_SettingsLabel, Strings.Review_SettingsDetail, button);

        // Refreshes the text, the enabled state and the accessible name together after a review is
        // sent.
        void Sent() { button.Text = ReviewWindow.CommandText; button.IsEnabled = ReviewWindow.CanReview;
            AutomationProperties.SetName(button, ReviewWindow.CommandText); }

        // Subscribes only while the button is in the visual tree, so the static event doesn't keep
        // calling a removed row.
        button.AttachedToVisualTree += (_, _) => ReviewWindow.ReviewSent += Sent;
        button.DetachedFromVisualTree += (_, _) => ReviewWindow.ReviewSent -= Sent;
        return row;
    }

    /// <summary>
    /// The rebuild callback isn't used here; the page still rebuilds when sync applies. The titles
    /// must follow OpenZoom's order, since the index is cast.
    /// </summary>
    private static Control ViewingPage() => Rebuildable(_ =>
    {
        Preferences pref = Preferences.Shared;
        return SettingsUi.Page(
            SettingsUi.Group(null, [
                SettingsUi.Row(Strings.Settings_OpenDocuments, null,
                    Choice([Strings.Settings_OpenFitWidth, Strings.Settings_OpenFitPage,
                            Strings.Settings_OpenActualSize],
                        (int)pref.OpenZoom, i => pref.OpenZoom = (OpenZoom)i)),
                SettingsUi.Row(Strings.Settings_ShowSidebar, null,
                    SettingsUi.Switch(pref.ShowSidebar, on => pref.ShowSidebar = on)),
            ],
                Strings.Settings_ViewingFooter));
    }, signatures: false);

    /// <summary>
    /// Wrapped with signatures: true, so this page also rebuilds on SignatureStore.Changed as well
    /// as on sync.
    /// </summary>
    private static Control SignaturesPage(Func<Window?> owner) => Rebuildable(rebuild =>
    {
        // --- Certificate
        SigningIdentity? own = OwnCertificate.Load();
        Control certificate;
        // With an own certificate the row offers export and delete. Without one it offers create,
        // and rebuilds only when the create dialog returns a result.
        if (own is not null)
        {
            SettingsButton export = SettingsUi.Button(Strings.Settings_ExportP12,
                () => Export(owner()!, own), SettingsButtonKind.Normal, true);
            ToolTip.SetTip(export, Strings.Settings_ExportP12Tip);
            SettingsButton delete = SettingsUi.Button(Strings.Settings_Delete,
                () => DeleteOwn(owner()!, rebuild), SettingsButtonKind.Normal, true);
            // The detail has two lines: the name, then the validity end date in the current
            // culture's short date format.
            certificate = SettingsUi.Row(Strings.Settings_MyCertificate,
                own.Name + "\n" + string.Format(Strings.Settings_SelfSignedUntil,
                    own.Info.ValidUntil.ToString("d")),
                SettingsUi.Buttons(export, delete));
        }
        else
        {
            certificate = SettingsUi.Row(Strings.Settings_MyCertificate, null,
                SettingsUi.Button(Strings.Settings_Create, () =>
                {
                    if (owner() is { } window && CreateCertificateWindow.Ask(window) is not null)
                        rebuild();
                }, SettingsButtonKind.Normal, true));
        }

        // --- Imported
        List<SigningIdentity> imported = ImportedCertificates.Load()
            .OrderBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

        // The imported list is already sorted by name, ignoring case, in the current culture.
        List<Control> importedRows = new();
        if (imported.Count == 0)
            importedRows.Add(SettingsUi.Row(null, Strings.Settings_NoImported));

        foreach (SigningIdentity identity in imported)
        {
            SettingsButton remove = SettingsUi.Button(Strings.Settings_Remove,
                () =>
                {
                    // rebuild is called right away so the removed row disappears from the page.
                    ImportedCertificates.Remove(identity);
                    rebuild();
                }, SettingsButtonKind.Normal, true);
            AutomationProperties.SetName(remove, Strings.Settings_Remove + " " + identity.Name);
            // An empty issuer is left out together with its comma.
            string issuer = identity.Info.Issuer.Length > 0 ? identity.Info.Issuer + ", " : "";
            importedRows.Add(SettingsUi.Row(identity.Name,
                issuer + string.Format(Strings.Settings_ValidUntil,
                    identity.Info.ValidUntil.ToString("d")),
                remove));
        }

        // Import gets the rebuild callback and calls it only after a successful import.
        SettingsButton add = SettingsUi.Button(Strings.Settings_Import,
            () => Import(owner()!, rebuild), SettingsButtonKind.Normal, true);
        add.HorizontalAlignment = HorizontalAlignment.Left;
        importedRows.Add(SettingsUi.Row(null, null, null, add));

        // --- Timestamps
        ComboBox server = Choice(
            Timestamps.Servers.Select(s => s.Name + " (" + new Uri(s.Url).Host + ")").ToArray(),
            Array.FindIndex(Timestamps.Servers, s => s.Url == Timestamps.ServerUrl),
            i => Timestamps.ServerUrl = Timestamps.Servers[i].Url);
        // Kept in step with the timestamp switch below, so the server cannot be changed while timestamps
        // are off.
        server.IsEnabled = Timestamps.IsEnabled;

        // Unknown key store names get the generic text; each text is formatted with the data
        // folder shortened by HomeRelative.
        string privateNote = string.Format(PrivateData.KeyStore switch
        {
            "secret-service" => Strings.Settings_PrivateDataSecretService,
            "file" => Strings.Settings_PrivateDataFile,
            _ => Strings.Settings_PrivateDataUnknown,
        }, HomeRelative(AppInfo.DataFolder));

        // The initials group carries the shared footer for both saved-mark groups.
        return SettingsUi.Page(
            SavedSignatures(owner, Strings.Sign_Signatures, SignatureStore.Signatures.ToList(),
                Strings.Settings_NoSignature, Strings.Sign_NewSignature, Signature.Kind.Signature),
            SavedSignatures(owner, Strings.Sign_Initials, SignatureStore.Initials.ToList(),
                Strings.Settings_NoInitials, Strings.Sign_NewInitials, Signature.Kind.Initials,
                Strings.Settings_SignaturesFooter),
            SettingsUi.Group(Strings.Settings_CertificateHeader, [certificate],
                Strings.Settings_CertificateFooter),
            SettingsUi.Group(Strings.Settings_ImportedHeader, importedRows,
                Strings.Settings_ImportedFooter),
            SettingsUi.Group(null, [
                SettingsUi.Row(Strings.Settings_AddTimestamp, null,
                    SettingsUi.Switch(Timestamps.IsEnabled, on =>
                    {
                        // The server box follows the switch at once, matching the enabled state
                        // set when the page was built.
                        Timestamps.IsEnabled = on;
                        server.IsEnabled = on;
                    })),
                SettingsUi.Row(Strings.Settings_TimestampServer, null, server),
            ],
                Strings.Settings_TimestampFooter, privateNote));
    }, signatures: true);

    /// <summary>Saved marks and a way to add one.</summary>
    private static SettingsGroup SavedSignatures(Func<Window?> owner, string title, List<Signature> saved,
        string none, string newText, Signature.Kind kind, params string[] footer)
    {
        // An empty list shows a single row with the none text, then the add button.
        List<Control> rows = new();
        if (saved.Count == 0)
            rows.Add(SettingsUi.Row(null, none));

        foreach (Signature signature in saved)
        {
            // No rebuild call here: the Signatures page rebuilds on SignatureStore.Changed.
            SettingsButton remove = SettingsUi.Button(Strings.Settings_Remove,
                () => SignatureStore.Remove(signature), SettingsButtonKind.Normal, true);
            // The creation date names the button for screen readers, because a signature has no
            // title.
            AutomationProperties.SetName(remove, $"{Strings.Settings_Remove} {signature.Created:d}");
            // The 172 by 44 image sits in a 184 by 52 border, leaving 12 pixels across and 8 down
            // for border and spacing.
            Border thumbnail = new()
            {
                Width = 184, Height = 52, CornerRadius = new CornerRadius(6),
                Background = Brushes.White, BorderThickness = new Thickness(1),
                Child = new Image { Source = signature.Thumbnail(172, 44), Width = 172, Height = 44 },
            };
            // Binding to the kit's colour key lets the outline follow theme changes.
            SettingsColors.Bind(thumbnail, Border.BorderBrushProperty, "BelsaRelSettings.Border");
            TextBlock created = SettingsUi.Value(signature.Created.ToString("d"), SettingsTone.Muted);
            DockPanel line = new() { Margin = new Thickness(0, 8) };
            remove.VerticalAlignment = VerticalAlignment.Center;
            remove.Margin = new Thickness(12, 0, 0, 0);
            // Docking the thumbnail left and the remove button right leaves the last child, the
            // date, to fill the middle, where it is aligned right, next to the button.
            DockPanel.SetDock(thumbnail, Dock.Left);
            DockPanel.SetDock(remove, Dock.Right);
            line.Children.Add(thumbnail);
            line.Children.Add(remove);
            created.HorizontalAlignment = HorizontalAlignment.Right;
            line.Children.Add(created);
            rows.Add(line);
        }

        // Like removal, adding doesn't rebuild here; a new signature appears through the page's
        // store subscription.
        SettingsButton add = SettingsUi.Button(newText, () => SignaturePadWindow.Ask(owner()!, kind),
            SettingsButtonKind.Normal, true);
        add.HorizontalAlignment = HorizontalAlignment.Left;
        rows.Add(SettingsUi.Row(null, null, null, add));
        return SettingsUi.Group(title, rows, footer);
    }

    /// <summary>License, project.</summary>
    private static Control AboutPage(SettingsContext context)
    {
        // The notes are added only when the kit's page is a Panel; any other control is returned
        // unchanged. Empty strings are skipped.
        Control page = SettingsAbout.Page(context);
        if (page is Panel panel)
        {
            StackPanel notes = new() { Spacing = 2 };
            foreach (string line in new[] { AppInfo.Copyright, Strings.About_FreeSoftware,
                    Strings.About_MadeIn, Strings.About_PdfEngine }.Where(l => l.Length > 0))
                notes.Children.Add(SettingsUi.Note(line, SettingsTone.Muted));
            panel.Children.Add(notes);
        }
        return page;
    }

    /// <summary>
    /// All combo boxes share this 220 minimum width, so their columns line up across pages.
    /// </summary>
    private static ComboBox Choice(string[] titles, int selected, Action<int> chosen)
    {
        ComboBox box = new() { MinWidth = 220 };
        foreach (string title in titles)
            box.Items.Add(title);
        // Set before subscribing, so the starting selection doesn't call chosen.
        box.SelectedIndex = selected;
        box.SelectionChanged += (_, _) =>
        {
            // An index of -1 means nothing is selected, e.g. a saved timestamp URL that isn't in
            // the server list. It is ignored rather than passed on.
            if (box.SelectedIndex >= 0)
                chosen(box.SelectedIndex);
        };
        return box;
    }

    /// <summary>Shortens a path under the home folder to start with ~.</summary>
    internal static string HomeRelative(string path)
    {
        // With home "/home/user", "/home/user/data" becomes "~/data". Home itself, other folders
        // and backslash paths stay as they are, and a home of one character or less is never used.
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return home.Length > 1 && path.StartsWith(home + "/", StringComparison.Ordinal)
            ? "~" + path[home.Length..]
            : path;
    }

    // ----- Export / Import

    private static void Export(Window owner, SigningIdentity identity)
    {
        // Callers pass owner()!, which can still be null before the window is set, so this check
        // stops before any picker.
        if (owner is null)
            return;

        FilePickerSaveOptions options = new()
        {
            SuggestedFileName = identity.Name + ".p12",
            DefaultExtension = "p12",
            ShowOverwritePrompt = true,
            FileTypeChoices = [new FilePickerFileType(Strings.Settings_ExportFilterP12)
            {
                Patterns = ["*.p12", "*.pfx"],
                MimeTypes = ["application/x-pkcs12"],
            }],
        };

        // A cancelled picker or a file with no local path ends the export before any password is
        // asked.
        IStorageFile? file = Modal.Wait(owner.StorageProvider.SaveFilePickerAsync(options));
        if (file?.TryGetLocalPath() is not { } path)
            return;

        // Only a missing extension is filled in: "Me" becomes "Me.p12", while "Me.pfx" is kept.
        if (string.IsNullOrEmpty(Path.GetExtension(path)))
            path += ".p12";

        // The dialog asks for the password twice so
        // typing mistakes don't make an unreadable file.
        var password = AskNewPassword(owner);
        // Null means the user closed a password dialog, so nothing is written.
        if (password is null)
            return;

        try
        {
            // Exports with PBES2, AES-256 and SHA-256. Only I/O, access and cryptography errors
            // are shown to the user; any other exception propagates.
            byte[] data = identity.Certificate.ExportPkcs12(
                Pkcs12ExportPbeParameters.Pbes2Aes256Sha256, password);
            // The key is in here.
            WriteUserOnly(path, data);
        }
        catch (Exception ex) when (ex is System.IO.IOException
            or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            MessageDialog.Show(owner, string.Format(Strings.Error_CouldNotSave, Path.GetFileName(path)),
                ex.Message, MessageBoxImage.Error);
        }
    }

    /// <summary>Asks until the two entries match or the dialog closes.</summary>
    private static string? AskNewPassword(Window owner)
    {
        // An empty first entry silently asks again. Closing either dialog returns null. A mismatch
        // shows a warning and starts over from the first entry.
        while (true)
        {
            var first = PasswordDialog.AskFor(owner, Strings.Settings_ExportPassword,
                Strings.Settings_ExportPasswordDetail, false);
            if (first is null)
                return null;
            if (first.Length == 0)
                continue;

            var second = PasswordDialog.AskFor(owner, Strings.Settings_ExportPasswordAgain, null, false);
            if (second is null)
                return null;
            if (second == first)
                return first;

            MessageDialog.Show(owner, Strings.Settings_PasswordsDiffer, null, MessageBoxImage.Warning);
        }
    }

    /// <summary>Owner only. On Unix the mode is set before bytes land. On Windows the user-profile ACL is the boundary.</summary>
    private static void WriteUserOnly(string path, byte[] data)
    {
        // On Windows the bytes are written with default permissions.
        if (OperatingSystem.IsWindows())
        {
            File.WriteAllBytes(path, data);
            return;
        }
        const UnixFileMode ownerRW = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        // FileMode.Create truncates an existing file. UnixCreateMode applies only when the file is
        // newly created.
        using (FileStream stream = new(path, new FileStreamOptions
        {
            Mode = FileMode.Create,
            Access = FileAccess.Write,
            UnixCreateMode = ownerRW,
        }))
            stream.Write(data);
        File.SetUnixFileMode(path, ownerRW); // an existing file keeps its permissions
    }

    private static void Import(Window owner, Action rebuild)
    {
        if (owner is null)
            return;

        // A single file only, so the open picker's list holds at most one entry.
        FilePickerOpenOptions options = new()
        {
            Title = Strings.Settings_ImportTitle,
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType(Strings.Settings_ImportFilter)
            {
                // Upper-case patterns are listed too, for pickers that match case-sensitively; the
                // second choice allows any file.
                Patterns = ["*.p12", "*.pfx", "*.P12", "*.PFX"],
                MimeTypes = ["application/x-pkcs12"],
            }, new FilePickerFileType(Strings.Dialog_AllFiles) { Patterns = ["*"] }],
        };

        IReadOnlyList<IStorageFile> files = Modal.Wait(owner.StorageProvider.OpenFilePickerAsync(options));
        // A cancelled picker or a file with no local path ends the import.
        if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path)
            return;

        string name = Path.GetFileName(path);
        // After a cryptographic failure the password dialog is asked again with failed set, so it
        // can show that the last try didn't work.
        bool failed = false;
        while (true)
        {
            string? password = PasswordDialog.AskForCertificate(owner, name, failed);
            if (password is null)
                return;

            // A CryptographicException loops back for another password. I/O, access and invalid
            // data errors show a message and stop. Closing the dialog stops too.
            try
            {
                ImportedCertificates.Import(path, password);
                rebuild();
                return;
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                failed = true;
            }
            catch (Exception ex) when (ex is System.IO.IOException
                or UnauthorizedAccessException or InvalidDataException)
            {
                MessageDialog.Show(owner, string.Format(Strings.Settings_ImportFailed, name),
                    ex.Message, MessageBoxImage.Error);
                return;
            }
        }
    }

    private static void DeleteOwn(Window owner, Action rebuild)
    {
        // Cancel is both the preferred and the cancel choice, so only an explicit Delete, index 0,
        // goes ahead.
        if (MessageDialog.Ask(owner, Strings.Settings_DeleteCertificateTitle,
                Strings.Settings_DeleteCertificateDetail,
                new[] { Strings.Settings_Delete, Strings.Common_Cancel },
                preferred: 1, cancel: 1, MessageBoxImage.Warning) != 0)
            return;

        // The page is rebuilt afterwards so the row switches back to offering create.
        OwnCertificate.Delete();
        rebuild();
    }

    /// <summary>
    /// Every link and web button opens through this, so replacing it redirects all of them.
    /// </summary>
    internal static Action<string> OpenUrl { get; set; } = FileManager.Open;

    /// <summary>Holds the window once it is built.</summary>
    private sealed class Owner
    {
        /// <summary>
        /// Stays null until the private constructor sets it after the base constructor returns.
        /// </summary>
        public SettingsWindow? Window;
    }

    /// <summary>
    /// Ids are the lowercased member names, so renaming a member changes its section id and what
    /// Parse accepts.
    /// </summary>
    public enum Section
    {
        General,
        Viewing,
        Signatures,
        About,
    }
}
