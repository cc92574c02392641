/*
 * Shows one X.509 certificate in a modal window: its subject, issuer, validity, key details,
 * fingerprints and issuing chain, with a button to export it to a file. The constructor builds the
 * whole layout in code: a header with the name and validity status, three fact sections built by
 * Section, the chain built by PathSection, and a footer bar holding Save and Close. The static
 * helpers turn certificate fields into display strings and return an empty string when a field is
 * absent, so Section can drop that row. ChainOf, Grouped, KeyText and Encoded are internal and can
 * be reached from elsewhere in the assembly. Save asks for a path through the window's storage
 * provider, and Encoded picks DER or PEM from that path's extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ObreVia.Foundation;
using ObreVia.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace ObreVia.Sign;

public sealed class CertificateViewer : Window
{
    /// <summary>
    /// Kept only for Save; every other use of the certificate happens once, in the constructor.
    /// </summary>
    private readonly X509Certificate2 _certificate;

    /// <summary>
    /// The constructor is private, so this is the only way to open the viewer, and it always goes
    /// through Modal.ShowDialog with an owner.
    /// </summary>
    public static void Show(Window owner, X509Certificate2 certificate) =>
        Modal.ShowDialog(new CertificateViewer(certificate), owner);

    private CertificateViewer(X509Certificate2 certificate)
    {
        _certificate = certificate;
        var info = CertificateInfo.Of(certificate);

        Title = Strings.Certificate_ViewerTitle;
        Width = 580;
        // The window grows to fit its content up to MaxHeight. Past 760 pixels the ScrollViewer
        // around the body scrolls instead.
        SizeToContent = SizeToContent.Height;
        MaxHeight = 760;
        CanMinimize = false;
        CanMaximize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var body = new StackPanel { Margin = new Thickness(24, 20, 24, 18) };

        var header = new DockPanel();
        var sealMark = new TextBlock
        {
            Text = "\uF27F",
            FontFamily = Icons.Regular,
            FontSize = 32,
            Margin = new Thickness(0, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        DockPanel.SetDock(sealMark, Dock.Left);
        header.Children.Add(sealMark);
        var identity = new StackPanel();
        identity.Children.Add(new SelectableTextBlock
        {
            Text = info.Name.Length > 0 ? info.Name : Strings.Certificate_Unnamed,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 20,
            FontWeight = FontWeight.SemiBold,
        });
        var (statusText, statusBrush) = Status(info);
        identity.Children.Add(new TextBlock
        {
            Text = statusText,
            Foreground = statusBrush,
            Margin = new Thickness(0, 2, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        });
        if (info.IsSelfSigned)
            identity.Children.Add(new TextBlock
            {
                Text = Strings.Certificate_SelfSignedNote,
                Margin = new Thickness(0, 2, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                Classes = { "secondary" },
            });
        header.Children.Add(identity);
        body.Children.Add(header);

        // Rows whose value is empty are dropped by Section, so a certificate without an email or
        // department simply shows fewer rows.
        body.Children.Add(Section(Strings.Certificate_IssuedTo, new (string, string)[]
        {
            (Strings.CreateCertificate_Name, info.Name),
            (Strings.CreateCertificate_Email, info.Email),
            (Strings.CreateCertificate_Organization, info.Organization),
            (Strings.CreateCertificate_Department, info.Department),
        }));
        var issuer = certificate.IssuerName;
        // The issuer is read straight from its distinguished name by attribute OID: common name,
        // organization and organizational unit. Part returns an empty string for any attribute the
        // issuer lacks.
        body.Children.Add(Section(Strings.Signatures_IssuedBy,
        [
            (Strings.CreateCertificate_Name, Part(issuer, "2.5.4.3")),
            (Strings.CreateCertificate_Organization, Part(issuer, "2.5.4.10")),
            (Strings.CreateCertificate_Department, Part(issuer, "2.5.4.11")),
        ]));
        // The serial number and both fingerprints are split into byte pairs by Grouped. Dates use
        // the culture's full date and time pattern.
        body.Children.Add(Section(Strings.Certificate_Details,
        [
            (Strings.Certificate_SerialNumber, Grouped(certificate.SerialNumber)),
            (Strings.Certificate_ValidFrom, certificate.NotBefore.ToString("F")),
            (Strings.Certificate_ValidUntil, certificate.NotAfter.ToString("F")),
            (Strings.Certificate_PublicKey, KeyText(certificate)),
            (Strings.Certificate_SignatureAlgorithm,
                certificate.SignatureAlgorithm.FriendlyName ?? certificate.SignatureAlgorithm.Value ?? ""),
            (Strings.Certificate_KeyUsage, KeyUsages(certificate)),
            (Strings.Certificate_ExtendedKeyUsage, ExtendedUsages(certificate)),
            (Strings.Certificate_Fingerprint256, Grouped(certificate.GetCertHashString(HashAlgorithmName.SHA256))),
            (Strings.Certificate_Fingerprint1, Grouped(certificate.GetCertHashString(HashAlgorithmName.SHA1))),
        ]));
        body.Children.Add(PathSection(certificate));

        // Export, then Close as the platform's default action.
        var save = new Button { Content = Strings.Certificate_Save };
        save.Click += (_, _) => Save();
        var close = new Button
        {
            Content = Strings.Common_Close,
            MinWidth = 96,
            IsDefault = true,
            IsCancel = true,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Classes = { "accent" },
        };
        close.Click += (_, _) => Close();
        var footer = new DockPanel();
        // Close is docked right and added first. Save is added last, so it takes the remaining
        // space on the left.
        DockPanel.SetDock(close, Dock.Right);
        footer.Children.Add(close);
        footer.Children.Add(save);

        var bar = new Border
        {
            Child = footer,
            Padding = new Thickness(24, 16),
            BorderThickness = new Thickness(0, 1, 0, 0),
        };
        // The brushes are bound to resource observables rather than looked up once, so the bar
        // follows theme changes while the window is open.
        bar.Bind(Border.BackgroundProperty, bar.GetResourceObservable("PdfBarBrush"));
        bar.Bind(Border.BorderBrushProperty, bar.GetResourceObservable("PdfDividerBrush"));

        var root = new DockPanel();
        // The bar must be added before the ScrollViewer. As the last child, the ScrollViewer fills
        // what remains above the bar. With horizontal scrolling disabled, long values wrap instead
        // of widening the window.
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);
        root.Children.Add(new ScrollViewer { Content = body, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
        Content = root;

        // Focusing Close on open lets Enter or Escape dismiss the window straight away.
        Opened += (_, _) => close.Focus();
    }

    /// <summary>How long the certificate is good for, in words and in colour.</summary>
    private static (string text, IBrush brush) Status(CertificateInfo info)
    {
        // Not-yet-valid is checked first, then expired. A moment exactly equal to either bound
        // counts as valid. For example, now = ValidUntil falls through to the valid case and shows
        // in the success colour.
        var now = DateTime.Now;
        if (now < info.ValidFrom)
            return (string.Format(Strings.Certificate_NotYetValid, info.ValidFrom.ToString("d")), AppTheme.CautionBrush);
        if (now > info.ValidUntil)
            return (string.Format(Strings.Certificate_Expired, info.ValidUntil.ToString("d")), AppTheme.CriticalBrush);
        return (string.Format(Strings.Certificate_ValidNow, info.ValidUntil.ToString("d")), AppTheme.SuccessBrush);
    }

    /// <summary>A group of facts under one heading — columns, so the values line up.</summary>
    private static Control Section(string heading, IEnumerable<(string name, string value)> facts)
    {
        // Facts with empty values are filtered out before any rows are made. If every value is
        // empty, the heading is still shown above an empty grid.
        var shown = facts.Where(fact => fact.value.Length > 0).ToArray();
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        var rows = grid.RowDefinitions;
        foreach (var (name, value) in shown)
        {
            // The row index is taken before the new row is added, so the first fact lands in row
            // 0.
            var row = rows.Count;
            rows.Add(new RowDefinition(GridLength.Auto));
            var label = new TextBlock
            {
                Text = name,
                Margin = new Thickness(0, 0, 16, 6),
                MinWidth = 150,
                MaxWidth = 190,
                TextWrapping = TextWrapping.Wrap,
                Classes = { "secondary" },
            };
            Grid.SetRow(label, row);
            grid.Children.Add(label);
            var text = new SelectableTextBlock { Text = value, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
            Grid.SetRow(text, row);
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);
        }
        var section = new StackPanel { Margin = new Thickness(0, 18, 0, 0) };
        section.Children.Add(new TextBlock { Text = heading, Margin = new Thickness(0, 0, 0, 6), Classes = { "subtitle" } });
        section.Children.Add(grid);
        return section;
    }

    /// <summary>The chain from the certificate up to the one that issued it, root last.</summary>
    private static Control PathSection(X509Certificate2 certificate)
    {
        var section = new StackPanel { Margin = new Thickness(0, 18, 0, 0) };
        section.Children.Add(new TextBlock { Text = Strings.Certificate_Path, Margin = new Thickness(0, 0, 0, 6), Classes = { "subtitle" } });
        // ChainOf returns the chain with the root first and this certificate last. Each level is
        // indented 16 pixels more, so the viewed certificate sits deepest and is the one set in
        // semibold.
        var chain = ChainOf(certificate);
        for (var level = 0; level < chain.Count; level++)
        {
            var link = CertificateInfo.Of(chain[level]);
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(level * 16, 0, 0, 4) };
            row.Children.Add(new TextBlock
            {
                Text = "\uF27F",
                FontFamily = Icons.Regular,
                FontSize = 14,
                Margin = new Thickness(0, 1, 6, 0),
                Opacity = 0.75,
            });
            // Falls back to the full subject string when a chain member has no name in
            // CertificateInfo.
            row.Children.Add(new SelectableTextBlock
            {
                Text = link.Name.Length > 0 ? link.Name : chain[level].Subject,
                FontWeight = level == chain.Count - 1 ? FontWeight.SemiBold : FontWeight.Normal,
            });
            section.Children.Add(row);
        }
        // A one-element chain is normal for a certificate that issued itself. Otherwise it means
        // no issuer could be found, and the note says so.
        if (chain.Count == 1 && !CertificateInfo.IssuedByItself(certificate))
            section.Children.Add(new TextBlock
            {
                Text = Strings.Certificate_PathUnknown,
                Margin = new Thickness(0, 2, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                Classes = { "secondary" },
            });
        return section;
    }

    /// <summary>The path back to the root. Built from the certificate itself, not fetched.</summary>
    internal static List<X509Certificate2> ChainOf(X509Certificate2 certificate)
    {
        using var chain = new X509Chain();
        // Revocation checks and downloads are off, so only locally available certificates can join
        // the chain. AllFlags tells Build to ignore every verification error, so the element list
        // is used even when Build reports the chain as invalid.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.DisableCertificateDownloads = true;
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
        try
        {
            // Build's return value is ignored on purpose: the viewer wants whatever path was
            // assembled, not a trust verdict.
            chain.Build(certificate);
        }
        catch (CryptographicException)
        {
            // The certificate itself is still worth showing.
            return [certificate];
        }
        // X509Chain lists elements from the certificate up to the root. The list is reversed below
        // so callers get the root first.
        var built = new List<X509Certificate2>();
        foreach (var element in chain.ChainElements)
            built.Add(element.Certificate);
        if (built.Count == 0)
            return [certificate];
        built.Reverse();
        return built;
    }

    /// <summary>One part of a name by its OID, or nothing if the name does not carry it.</summary>
    private static string Part(X500DistinguishedName name, string oid)
    {
        // Only single-valued relative names are examined, and multi-valued ones are skipped. The
        // first matching attribute wins, so with two OU entries only the first is shown.
        foreach (var relative in name.EnumerateRelativeDistinguishedNames())
            if (!relative.HasMultipleElements && relative.GetSingleElementType().Value == oid)
                return relative.GetSingleElementValue() ?? "";
        return "";
    }

    /// <summary>A long hexadecimal value, in pairs so nobody has to count the digits.</summary>
    internal static string Grouped(string hex) =>
        string.Join(" ", Enumerable.Range(0, hex.Length / 2).Select(i => hex.Substring(i * 2, 2)));

    /// <summary>
    /// Tries RSA, then ECDSA, and reports the algorithm with its key size through
    /// Certificate_KeyBits, e.g. "RSA" and 2048. Any other key type, or a CryptographicException
    /// while reading the key, falls back to the public key algorithm's OID name or value.
    /// </summary>
    internal static string KeyText(X509Certificate2 certificate)
    {
        try
        {
            using var rsa = certificate.GetRSAPublicKey();
            if (rsa is not null)
                return string.Format(Strings.Certificate_KeyBits, "RSA", rsa.KeySize);
            using var ecdsa = certificate.GetECDsaPublicKey();
            if (ecdsa is not null)
            {
                // The curve name is added only when the OID has a friendly name; otherwise the
                // label is plain "ECDSA".
                var curve = ecdsa.ExportParameters(false).Curve.Oid?.FriendlyName ?? "";
                return string.Format(Strings.Certificate_KeyBits,
                    curve.Length > 0 ? "ECDSA " + curve : "ECDSA", ecdsa.KeySize);
            }
        }
        catch (CryptographicException)
        {
        }
        return certificate.PublicKey.Oid.FriendlyName ?? certificate.PublicKey.Oid.Value ?? "";
    }

    private static string KeyUsages(X509Certificate2 certificate)
    {
        // Only the first key usage extension is read. A certificate without one yields an empty
        // string, which hides the row.
        var usage = certificate.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
        if (usage is null)
            return "";
        var names = new List<string>();
        void Add(X509KeyUsageFlags flag, string name)
        {
            if ((usage.KeyUsages & flag) != 0)
                names.Add(name);
        }
        // Flags are listed in this fixed order regardless of bit order, joined with commas, e.g.
        // "Digital signature, Non-repudiation".
        Add(X509KeyUsageFlags.DigitalSignature, Strings.Certificate_UsageDigitalSignature);
        Add(X509KeyUsageFlags.NonRepudiation, Strings.Certificate_UsageNonRepudiation);
        Add(X509KeyUsageFlags.KeyEncipherment, Strings.Certificate_UsageKeyEncipherment);
        Add(X509KeyUsageFlags.DataEncipherment, Strings.Certificate_UsageDataEncipherment);
        Add(X509KeyUsageFlags.KeyAgreement, Strings.Certificate_UsageKeyAgreement);
        Add(X509KeyUsageFlags.KeyCertSign, Strings.Certificate_UsageCertificateSigning);
        Add(X509KeyUsageFlags.CrlSign, Strings.Certificate_UsageCrlSigning);
        Add(X509KeyUsageFlags.EncipherOnly, Strings.Certificate_UsageEncipherOnly);
        Add(X509KeyUsageFlags.DecipherOnly, Strings.Certificate_UsageDecipherOnly);
        return string.Join(", ", names);
    }

    private static string ExtendedUsages(X509Certificate2 certificate)
    {
        // Each purpose shows its friendly name when it has a non-empty one, otherwise its dotted
        // OID value.
        var usage = certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();
        if (usage is null)
            return "";
        return string.Join(", ", usage.EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>()
            .Select(oid => oid.FriendlyName is { Length: > 0 } name ? name : (oid.Value ?? "")));
    }

    /// <summary>Write the certificate out — the form follows the ending the user chose.</summary>
    private void Save()
    {
        // The subject name becomes the suggested file name, or "certificate" when the name is
        // empty.
        var suggested = CertificateInfo.Of(_certificate).Name is { Length: > 0 } name ? name : "certificate";
        // Backslash is appended because on Unix the invalid-name set holds only '/' and NUL.
        // Without it, a name such as "A\B" would be suggested as-is there and might be read as a
        // path elsewhere. For example, "Sales/East" becomes "Sales_East".
        foreach (var bad in Path.GetInvalidFileNameChars().Append('\\'))
            suggested = suggested.Replace(bad, '_');
        var options = new FilePickerSaveOptions
        {
            Title = Strings.Certificate_SaveTitle,
            SuggestedFileName = suggested + ".cer",
            DefaultExtension = "cer",
            ShowOverwritePrompt = true,
            FileTypeChoices =
            [
                new FilePickerFileType(Strings.Certificate_DerFilter)
                {
                    Patterns = ["*.cer", "*.der"],
                    MimeTypes = ["application/pkix-cert"],
                },
                new FilePickerFileType(Strings.Certificate_PemFilter)
                {
                    Patterns = ["*.pem", "*.crt"],
                    MimeTypes = ["application/x-pem-file"],
                },
            ],
        };
        // A cancelled picker gives a null file. A file with no local path also gives null, and
        // both end the save silently.
        var file = Modal.Wait(StorageProvider.SaveFilePickerAsync(options));
        var path = file?.TryGetLocalPath();
        if (path is null)
            return;
        // A bare name gets ".cer", which Encoded then writes as DER.
        if (Path.GetExtension(path).Length == 0)
            path += ".cer";
        try
        {
            // Only I/O and permission failures are caught and reported in a dialog. Any other
            // exception from encoding or writing is not handled here.
            File.WriteAllBytes(path, Encoded(_certificate, path));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            MessageDialog.Show(this, Strings.Certificate_NotSaved, e.Message, MessageBoxImage.Error);
        }
    }

    /// <summary>The certificate in the chosen format — DER, or PEM with its ASCII armour.</summary>
    internal static byte[] Encoded(X509Certificate2 certificate, string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".pem" or ".crt"
            ? System.Text.Encoding.ASCII.GetBytes(
                PemEncoding.WriteString("CERTIFICATE".AsSpan(), certificate.RawData) + "\n")
            : certificate.RawData;
}
