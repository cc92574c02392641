/*
 * Shows a review form with a one-to-five star rating, a name and a text, checks it through
 * ReviewDraft.Problem, and sends it with a ReviewClient. ShowSingle keeps at most one window open
 * through s_shown, and every entry point first checks Installation.Shared.ReviewSent. The
 * constructor builds the form and restores s_draft. Every edit goes through Update, which decides
 * whether Send is enabled. SendAsync turns the service's result into a message and either locks
 * the form or leaves it editable for another try.
 */
using ObreVia.Foundation;
using ObreVia.Resources;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System;

namespace ObreVia.Home;

/// <summary>The optional window that invites the user to review the application.
///
/// It opens only on demand, one instance at a time, and Escape closes it.
/// </summary>
public sealed class ReviewWindow : Window
{
    /// <summary>
    /// The instance opened by ShowSingle. Windows built with the constructor directly never set it.
    /// </summary>
    private static ReviewWindow? s_shown;

    /// <summary>What the user typed. It is kept when the window closes while the review is
    /// unsent, or when sending fails, and it is restored on the next opening.
    /// </summary>
    private static ReviewDraft? s_draft;

    /// <summary>Raised when the review has been sent, or when the service reports that it
    /// already has it.</summary>
    public static event Action? ReviewSent;

    /// <summary>The command's text: the invitation while the review is unsent, the record
    /// once it is sent.</summary>
    public static string CommandText =>
        Installation.Shared.ReviewSent ? Strings.Review_SentCommand : Strings.Review_Command;

    /// <summary>Whether a review can still be written: only while none has been sent.</summary>
    public static bool CanReview => !Installation.Shared.ReviewSent;

    /// <summary>Opens the window if it is not already open (single instance).</summary>
    public static void ShowSingle(Window? owner)
    {
        // Once a review is recorded, this returns without showing or activating any window, even
        // one that is still open.
        if (!CanReview)
        {
            return;
        }

        // A second request brings the open window forward instead of creating another one, so two
        // forms never edit the same draft.
        if (s_shown is { } existing)
        {
            existing.Activate();
            return;
        }

        ReviewWindow window = new();
        s_shown = window;
        // Cleared on Closed so the next call builds a fresh window; a closed window is never shown
        // again.
        window.Closed += (_, _) => s_shown = null;

        // The window gets an owner only if the given one is visible; otherwise it opens unowned.
        if (owner is { IsVisible: true })
        {
            window.Show(owner);
        }
        else
        {
            window.Show();
        }
    }

    /// <summary>
    /// The counter compares the cleaned text against this limit, which is separate from the text
    /// box's own MaxLength of 1000.
    /// </summary>
    private const int MaxChars = ReviewDraft.TextMax;
    /// <summary>
    /// Zero means no star is chosen. It is changed only through SetRating, which also repaints the
    /// stars.
    /// </summary>
    private int _rating;

    /// <summary>
    /// The star at index i stands for rating i + 1.
    /// </summary>
    private readonly ToggleButton[] _stars = new ToggleButton[5];
    private readonly TextBox _name;
    private readonly TextBox _text;
    private readonly TextBlock _counter;
    private readonly TextBlock _message;
    private readonly Button _send;
    private readonly Button _cancel;

    public ReviewWindow()
    {
        Title = Strings.Review_Title;
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        CanMinimize = false;
        CanMaximize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        AppIcons.Apply(this);

        StackPanel column = new() { Margin = new Thickness(24, 20, 24, 16) };

        column.Children.Add(new TextBlock { Text = Strings.Review_Heading, Classes = { "title" }, TextWrapping = TextWrapping.Wrap });

        StackPanel starRow = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(-4, 12, 0, 8) };
        for (int value = 1; value <= 5; value++)
        {
            // A copy per pass is needed because a for loop shares one variable across iterations;
            // capturing value directly would make every star set the rating to 6.
            int v = value;
            ToggleButton star = new()
            {
                Content = "\u2605", // ★
                FontSize = 28,
                Width = 44,
                Height = 44,
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            ToolTip.SetTip(star, string.Format(Strings.Review_Stars, v));
            AutomationProperties.SetName(star, string.Format(Strings.Review_Stars, v));
            // Clicking star 3 sets the rating to 3. SetRating then rewrites IsChecked on all five
            // stars, which replaces the toggle's own flip, so clicking the same star again does
            // not clear it.
            star.Click += (_, _) => SetRating(v);
            _stars[v - 1] = star;
            starRow.Children.Add(star);
        }
        column.Children.Add(starRow);

        column.Children.Add(Label(Strings.Review_Name));
        column.Children.Add(_name = new TextBox { MaxLength = 80, AcceptsReturn = false, PlaceholderText = Strings.Review_NamePlaceholder });

        column.Children.Add(Label(Strings.Review_Text, top: 14));
        _text = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 150, MaxLength = 1000, PlaceholderText = Strings.Review_TextPlaceholder };
        ScrollViewer.SetVerticalScrollBarVisibility(_text, ScrollBarVisibility.Auto);
        column.Children.Add(_text);

        column.Children.Add(_counter = new TextBlock { Classes = { "tertiary" }, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 4, 0, 0) });

        column.Children.Add(new TextBlock { Text = Strings.Review_Note, Classes = { "secondary" }, TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 10, 0, 0) });

        Button privacyButton = new()
        {
            Content = Strings.Review_HowItWorks,
            Padding = new Thickness(0),
            Margin = new Thickness(0, 6, 0, 0),
            FontSize = 12,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = AppTheme.AccentBrush,
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        privacyButton.Click += (_, _) => Document.LinkOpener.Open(ReviewClient.HowReviewsWork);
        column.Children.Add(privacyButton);

        column.Children.Add(_message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), IsVisible = false });

        _send = new Button { Content = Strings.Review_Send, MinWidth = 96, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center, Classes = { "accent" } };
        _cancel = new Button { Content = Strings.Common_Cancel, MinWidth = 96, IsCancel = true, Margin = new Thickness(8, 0, 0, 0), HorizontalContentAlignment = HorizontalAlignment.Center };
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(_send);
        buttons.Children.Add(_cancel);

        Border footer = new()
        {
            Child = buttons,
            Padding = new Thickness(24, 14),
            BorderThickness = new Thickness(0, 1, 0, 0),
        };
        // Binding to the resource, instead of reading it once, lets the footer follow the brush if
        // the resource changes.
        footer.Bind(Border.BackgroundProperty, footer.GetResourceObservable("PdfBarBrush"));
        footer.Bind(Border.BorderBrushProperty, footer.GetResourceObservable("PdfDividerBrush"));

        DockPanel root = new();
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(column);
        Content = root;

        // The live client is used here, while SendAsync accepts any ReviewClient from internal
        // callers.
        _send.Click += async (_, _) => await SendAsync(ReviewClient.Live);
        _cancel.Click += (_, _) => Close();
        _name.TextChanged += (_, _) => Update();
        _text.TextChanged += (_, _) => Update();
        Closing += (_, _) =>
        {
            if (!Installation.Shared.ReviewSent)
            {
                // A draft is stored only if there is a rating or some text. Closing an untouched
                // form leaves any earlier s_draft as it was.
                if (_rating > 0 || (_name.Text ?? "").Length > 0 || (_text.Text ?? "").Length > 0)
                {
                    s_draft = Draft;
                }
            }
        };

        if (s_draft is { } remembered)
        {
            // Setting these texts raises TextChanged, so Update runs before the rating is restored
            // as well.
            _name.Text = remembered.Name;
            _text.Text = remembered.Text;
            SetRating(remembered.Rating);
        }
        else
        {
            // SetRating(0) gives every star the unselected brush, which the star's initializer
            // does not set.
            SetRating(0);
        }
        Update();

        // Focus waits for Opened because the text box can only take focus once the window is
        // shown.
        Opened += (_, _) => _name.Focus();
    }

    private static TextBlock Label(string text, double top = 0)
        => new() { Text = text, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, top, 0, 6) };

    /// <summary>Types into the fields as the user would.</summary>
    internal void Type(string name, string text)
    {
        _name.Text = name;
        _text.Text = text;
    }

    /// <summary>What the user has written, as it stands.</summary>
    internal ReviewDraft Draft => new(_rating, _name.Text ?? "", _text.Text ?? "");

    /// <summary>
    /// No range check is made here. For example, rating 3 checks stars 0 to 2 and paints them
    /// amber, while stars 3 and 4 get the tertiary brush. Any rating of 5 or more lights all five,
    /// and Problem decides whether the value is acceptable.
    /// </summary>
    internal void SetRating(int rating)
    {
        _rating = rating;
        for (int i = 0; i < 5; i++)
        {
            _stars[i].IsChecked = i < rating;
            _stars[i].Foreground = i < rating ? new SolidColorBrush(Color.FromRgb(0xFF, 0xB3, 0x00)) : AppTheme.Brush("PdfTertiaryBrush");
        }
        Update();
    }

    private void Update()
    {
        // The count uses CleanText rather than the raw text, so it can differ from what the box
        // holds. The colour turns critical only once the count exceeds MaxChars.
        int length = Draft.CleanText.Length;
        _counter.Text = $"{length} / {MaxChars}";
        _counter.Foreground = length > MaxChars ? AppTheme.CriticalBrush : AppTheme.Brush("PdfTertiaryBrush");
        // Draft is rebuilt on each access. The tooltip maps the field Problem names to a hint, and
        // any other value, including null, leaves no tooltip.
        _send.IsEnabled = Draft.Problem() is null;
        ToolTip.SetTip(_send, Draft.Problem() switch
        {
            "rating" => Strings.Review_NeedRating,
            "name" => string.Format(Strings.Review_NeedName, ReviewDraft.NameMin, ReviewDraft.NameMax),
            "text" => string.Format(Strings.Review_NeedText, ReviewDraft.TextMin, ReviewDraft.TextMax),
            _ => null,
        });
    }

    internal async System.Threading.Tasks.Task SendAsync(ReviewClient client)
    {
        ReviewDraft draft = Draft;
        // The check is repeated because internal callers can reach this method without the button,
        // and Problem may reject what was enabled earlier.
        if (draft.Problem() is not null)
        {
            return;
        }

        // Send stays disabled while the request runs so it cannot be sent twice. Only the Invalid
        // and failure branches enable it again, through Update.
        _send.IsEnabled = false;
        _send.Content = Strings.Review_Sending;
        ReviewResult result = await client.SendAsync(
            draft,
            AppInstallCount.Id,
            ReviewClient.AppVersion(),
            ReviewClient.OperatingSystem("/etc/os-release"),
            ReviewClient.Language());
        _send.Content = Strings.Review_Send;

        switch (result)
        {
            // The service saying it already has a review counts as success. The installation is
            // marked, the stored draft is dropped and ReviewSent is raised before the form is
            // locked.
            case ReviewResult.Sent or ReviewResult.AlreadySent:
                Installation.Shared.MarkReviewSent();
                s_draft = null;
                ReviewSent?.Invoke();
                Show(result is ReviewResult.Sent ? Strings.Review_Thanks : Strings.Review_AlreadySent, error: false);
                // With Send hidden, Cancel becomes the default Close button, so Enter closes the
                // window.
                _send.IsVisible = false;
                _cancel.Content = Strings.Common_Close;
                _cancel.IsDefault = true;
                foreach (Control field in new Control[] { _name, _text })
                {
                    field.IsEnabled = false;
                }
                foreach (ToggleButton star in _stars)
                {
                    star.IsEnabled = false;
                }
                break;
            // Known reasons reuse the same hints as the Send tooltip. Any other reason is shown
            // inside Review_Invalid, with an empty reason shown as "?". The draft stays in the
            // fields but is not copied to s_draft here.
            case ReviewResult.Invalid(string reason):
                Show(reason switch
                {
                    "rating" => Strings.Review_NeedRating,
                    "name" => string.Format(Strings.Review_NeedName, ReviewDraft.NameMin, ReviewDraft.NameMax),
                    "text" => string.Format(Strings.Review_NeedText, ReviewDraft.TextMin, ReviewDraft.TextMax),
                    _ => string.Format(Strings.Review_Invalid, reason.Length > 0 ? reason : "?"),
                }, error: true);
                Update();
                break;
            default:
                // On a failed or unknown result the draft is stored at once, so it returns on the
                // next opening even if this window is never closed normally.
                s_draft = draft;
                Show(Strings.Review_TryLater, error: true);
                Update();
                break;
        }
    }

    /// <summary>
    /// Null while no message is visible, so reading it shows whether SendAsync has reported
    /// anything yet.
    /// </summary>
    internal string? Message => _message.IsVisible ? _message.Text : null;

    /// <summary>
    /// This takes a string and a flag, so these calls reach it and not Window.Show. Errors use the
    /// critical brush and success uses the success brush.
    /// </summary>
    private void Show(string message, bool error)
    {
        _message.Text = message;
        _message.Foreground = error ? AppTheme.CriticalBrush : AppTheme.SuccessBrush;
        _message.IsVisible = true;
    }
}
