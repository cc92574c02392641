/*
 * Builds and runs a modal dialog that collects a name plus an optional e-mail, organisation and
 * department, and turns them into a SigningIdentity through OwnCertificate.Create. Ask opens the
 * dialog and returns _result, which only a successful Create sets. The name box is prefilled from
 * the passwd entry by UserFullName, and the Create button stays disabled while the trimmed name is
 * empty. If certificate creation throws, the dialog stays open and shows the exception message in
 * _problem.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls.Primitives;
using ObreVia.Foundation;
using ObreVia.Resources;

namespace ObreVia.Sign;

/// <summary>
/// Dialog that creates the user's own signing certificate from a name and,
/// optionally, an e-mail address, an organisation and a department.
/// </summary>
public sealed class CreateCertificateWindow : Window
{
    private readonly TextBox _name;
    private readonly TextBox _email;
    private readonly TextBox _organization;
    private readonly TextBox _department;
    private readonly TextBlock _problem;
    private readonly Button _create;

    /// <summary>
    /// Stays null unless OwnCertificate.Create returns, so Cancel, the close box or a failed
    /// attempt all give Ask a null result.
    /// </summary>
    private SigningIdentity? _result;

    /// <summary>
    /// Reads _result after Modal.ShowDialog returns; callers treat null as "no certificate
    /// created".
    /// </summary>
    public static SigningIdentity? Ask(Window owner)
    {
        var dlg = new CreateCertificateWindow();
        Modal.ShowDialog(dlg, owner);
        return dlg._result;
    }

    private CreateCertificateWindow()
    {
        _name = new TextBox();
        _email = new TextBox();
        _organization = new TextBox();
        _department = new TextBox();
        _problem = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0),
            IsVisible = false,
            Foreground = AppTheme.CriticalBrush,
        };
        _create = new Button
        {
            Content = Strings.CreateCertificate_Create,
            MinWidth = 96,
            IsDefault = true,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        _create.Classes.Add("accent");

        Title = Strings.CreateCertificate_Title;
        SizeToContent = SizeToContent.Height;
        Width = 500;
        CanResize = false;
        CanMinimize = false;
        CanMaximize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var body = new StackPanel { Margin = new Thickness(24, 20, 24, 18) };
        body.Children.Add(new TextBlock
        {
            Text = Strings.CreateCertificate_Title,
            Classes = { "title" },
        });
        body.Children.Add(new TextBlock
        {
            Text = Strings.CreateCertificate_Explanation,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 14),
            Classes = { "secondary" },
        });

        // The Auto column sizes to the widest label and the star column gives the text boxes the
        // rest; Row appends one grid row per call, in call order.
        var form = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Row(form, Strings.CreateCertificate_Name, _name, null);
        Row(form, Strings.CreateCertificate_Email, _email, Strings.Common_Optional);
        Row(form, Strings.CreateCertificate_Organization, _organization, Strings.Common_Optional);
        Row(form, Strings.CreateCertificate_Department, _department, Strings.Common_Optional);
        body.Children.Add(form);

        var kept = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0), Opacity = 0.75 };
        kept.Children.Add(new TextBlock
        {
            Text = "\uE790",
            FontFamily = Icons.Regular,
            FontSize = 12,
            Margin = new Thickness(0, 2, 6, 0),
        });
        kept.Children.Add(new TextBlock
        {
            Text = Strings.Linux_CreateCertificateKept,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 420,
        });
        body.Children.Add(kept);
        body.Children.Add(_problem);

        // Goes through Create rather than Close, so the window closes only when the certificate
        // was made.
        _create.Click += (_, _) => Create();
        var cancel = new Button
        {
            Content = Strings.Common_Cancel,
            MinWidth = 96,
            IsCancel = true,
            Margin = new Thickness(8, 0, 0, 0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        cancel.Click += (_, _) => Close();

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        actions.Children.Add(_create);
        actions.Children.Add(cancel);

        var bar = new Border
        {
            Child = actions,
            Padding = new Thickness(24, 16, 24, 16),
            BorderThickness = new Thickness(0, 1, 0, 0),
        };
        // Binding to resource observables rather than assigning brushes once lets the bar pick up
        // later changes to these resources.
        bar.Bind(Border.BackgroundProperty, bar.GetResourceObservable("PdfBarBrush"));
        bar.Bind(Border.BorderBrushProperty, bar.GetResourceObservable("PdfDividerBrush"));

        var root = new DockPanel();
        // The bar is docked and added first so body, as the last child, fills the space left above
        // it.
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);
        root.Children.Add(body);
        Content = root;

        _name.Text = UserFullName();
        // Whitespace-only names count as empty, so "   " keeps Create disabled.
        _name.TextChanged += (_, _) => _create.IsEnabled = (_name.Text ?? "").Trim().Length > 0;
        // Applies the same rule to the prefilled value, since TextChanged may not have fired yet;
        // Text is non-null because UserFullName always returns a string.
        _create.IsEnabled = _name.Text!.Trim().Length > 0;
        Opened += (_, _) =>
        {
            _name.Focus();
            _name.SelectAll();   // the prefilled value is replaced as soon as the user types
        };
    }

    private void Create()
    {
        try
        {
            // Every field is trimmed, and blank optional fields are passed as empty strings.
            _result = OwnCertificate.Create(
                (_name.Text ?? "").Trim(),
                (_email.Text ?? "").Trim(),
                (_organization.Text ?? "").Trim(),
                (_department.Text ?? "").Trim());
            Close();
        }
        catch (Exception ex)
        {
            // Showing the message instead of closing lets the user correct the input and retry;
            // _result is left as it was.
            _problem.Text = ex.Message;
            _problem.IsVisible = true;
        }
    }

    /// <summary>
    /// Real name from the GECOS field of the passwd entry, falling back to
    /// the login name. The GECOS convention allows a comma-separated list
    /// with the full name first; anything else in there (room, phone) is dropped.
    /// </summary>
    internal static string UserFullName()
    {
        // The login name is both the key for the passwd lookup and the fallback result.
        string login = Environment.UserName;
        try
        {
            foreach (string line in File.ReadLines("/etc/passwd"))
            {
                // Example: "user:x:1000:1000:Full Name,Room,Phone:/home/user:/bin/sh" splits into
                // seven fields; f[4] is "Full Name,Room,Phone", and the first comma item gives
                // "Full Name".
                var f = line.Split(':');
                if (f.Length >= 5 && f[0] == login)
                {
                    string gecos = f[4].Split(',')[0].Trim();
                    if (gecos.Length > 0) return gecos;
                    // A matching entry with an empty GECOS field stops the search and falls back
                    // to the login name.
                    break;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* unavailable */ }
        return login;
    }

    private static void Row(Grid form, string label, TextBox box, string? hint)
    {
        // The current row count is the index of the row about to be added, so the first call fills
        // row 0, the next row 1, and so on.
        int r = form.RowDefinitions.Count;
        form.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        var lab = new TextBlock
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 8),
            MinWidth = 110,
        };
        Grid.SetRow(lab, r);
        form.Children.Add(lab);

        box.Margin = new Thickness(0, 0, 0, 8);
        // A null hint, as passed for the name, leaves the box without placeholder text.
        box.PlaceholderText = hint;
        // Giving the box the label text as its automation name lets assistive technology announce
        // which field it is.
        AutomationProperties.SetName(box, label);
        Grid.SetRow(box, r);
        Grid.SetColumn(box, 1);
        form.Children.Add(box);
    }
}
