using Avalonia.Layout;
using Avalonia.Threading;

using ObreVia.Resources;

namespace ObreVia.Foundation;

/// <summary>
/// Asks for a password or PIN and returns it, or null when the dialog was cancelled. It returns
/// once the dialog has closed.
/// </summary>
public static class PasswordDialog
{
    /// <summary>The password of a protected document; <paramref name="wrong"/> says the last one was refused.</summary>
    public static string? Ask(Window owner, string fileName, bool wrong) =>
        AskFor(owner, string.Format(Strings.Password_Prompt, fileName), null, wrong);

    /// <summary>The password of a certificate file (.p12/.pfx) being imported.</summary>
    public static string? AskForCertificate(Window owner, string fileName, bool wrong) =>
        AskFor(owner, Strings.CertificatePassword_Prompt, fileName + "\n" + Strings.CertificatePassword_Detail, wrong);

    /// <summary>
    /// Asks with <paramref name="prompt"/> in bold and <paramref name="detail"/> below it. When
    /// <paramref name="wrong"/>, the refusal of the last entry is shown as well.
    /// </summary>
    public static string? AskFor(Window? owner, string prompt, string? detail = null, bool wrong = false)
    {
        if (!Dispatcher.UIThread.CheckAccess())
            return Dispatcher.UIThread.Invoke(() => AskFor(owner, prompt, detail, wrong));
        var dialog = new PasswordWindow(prompt, detail, wrong);
        owner = MessageDialog.Usable(owner);
        if (owner is not null)
        {
            Modal.ShowDialog(dialog, owner);
        }
        else
        {
            var closed = new TaskCompletionSource();
            dialog.Closed += (_, _) => closed.TrySetResult();
            dialog.Show();
            Modal.Wait(closed.Task);
        }
        return dialog.Answer;
    }

    private sealed class PasswordWindow : Window
    {
        public string? Answer { get; private set; }

        public PasswordWindow(string prompt, string? detail, bool wrong)
        {
            MessageDialog.Dress(this);
            Title = Strings.Password_Title;
            var box = new TextBox { PasswordChar = '•', Margin = new Thickness(0, 12, 0, 0) };
            Avalonia.Automation.AutomationProperties.SetName(box, Strings.Password_Label);
            var texts = new StackPanel { MaxWidth = 440, MinWidth = 320 };
            texts.Children.Add(new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap, FontSize = 15, FontWeight = FontWeight.SemiBold });
            if (!string.IsNullOrEmpty(detail))
                texts.Children.Add(new TextBlock { Text = detail, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
            texts.Children.Add(box);
            if (wrong)
                texts.Children.Add(new TextBlock { Text = Strings.Password_Wrong, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), Foreground = AppTheme.CriticalBrush });

            var ok = new Button { Content = Strings.Common_OK, MinWidth = 96, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
            ok.Classes.Add("accent");
            ok.Click += (_, _) =>
            {
                Answer = box.Text ?? "";
                Close();
            };
            var cancel = new Button { Content = Strings.Common_Cancel, MinWidth = 96, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };
            cancel.Click += (_, _) => Close();

            Content = MessageDialog.Frame(MessageBoxImage.None, texts, [ok, cancel]);
            Opened += (_, _) => box.Focus();
        }
    }
}
