using ObreVia;
using ObreVia.Document;
using ObreVia.Engine.Signing;
using ObreVia.Foundation;
using ObreVia.Resources;
using ObreVia.Sign;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;

namespace ObreVia.Pages;

/// <summary>How one signature stands, for the list and for the bar.</summary>
public sealed record SignatureStatus(SignatureStatus.Level Severity, string Title, string Detail)
{
    public enum Level { Valid, Caution, Invalid }

    public static SignatureStatus Of(SignatureInfo signature, SignatureTrust? trust)
    {
        // An empty signer name shows a generic unknown-signer label in every title below rather
        // than a blank name.
        string who = signature.SignerName.Length == 0 ? Strings.Status_UnknownSigner : signature.SignerName;
        // Integrity is decided first: a broken or unknown signature returns here, so no later
        // change or trust state can raise it.
        switch (signature.Integrity)
        {
            case SignatureInfo.IntegrityState.Broken:
                return new(Level.Invalid, string.Format(Strings.Status_InvalidTitle, who),
                    Strings.Status_InvalidDetail);
            case SignatureInfo.IntegrityState.Unknown:
                // The unknown case puts SubFilter in the detail, so the reader sees which
                // signature format could not be checked.
                return new(Level.Caution, string.Format(Strings.Status_UnknownTitle, who),
                    string.Format(Strings.Status_UnknownDetail, signature.SubFilter));
        }

        SignatureInfo.ChangeState changes = signature.ChangesAfterSigning;
        // A certification broken by later edits is Invalid whatever the trust; the wording follows
        // the certification level, and anything other than the two named levels, null included,
        // falls to the comments wording.
        if (changes == SignatureInfo.ChangeState.Invalidated)
        {
            SignatureInfo.CertificationLevel? certification = signature.Certification;
            string reason = certification switch
            {
                SignatureInfo.CertificationLevel.NoChangesAllowed => Strings.Status_CertifiedNoChanges,
                SignatureInfo.CertificationLevel.FormFillingAndSigning => Strings.Status_CertifiedFormFilling,
                _ => Strings.Status_CertifiedComments,
            };
            return new(Level.Invalid, string.Format(Strings.Status_CertificationInvalidTitle, who), reason);
        }
        // Form filling, added annotations, other changes to the pages and changes that could not be
        // rated all count as changed for the title; added validation data keeps the plain title and
        // shows only in the detail text.
        bool changed = changes is SignatureInfo.ChangeState.FormFilled or SignatureInfo.ChangeState.AnnotationsAdded
            or SignatureInfo.ChangeState.Other or SignatureInfo.ChangeState.Unknown;
        string changedTitle = string.Format(Strings.Status_ChangedTitle, who);
        // With no trust result yet the signature is never shown as Valid, and the detail is empty
        // so Row adds no detail line.
        if (trust is null)
            return new(Level.Caution, changed ? changedTitle : string.Format(Strings.Status_SignedBy, who), "");
        // Changes beyond filling and markup, or changes that could not be rated, are told as such
        // whoever signed: a trusted signer does not vouch for what was changed after.
        string? unrated = changes switch
        {
            SignatureInfo.ChangeState.Other => Strings.Status_ContentChanged,
            SignatureInfo.ChangeState.Unknown => Strings.Status_ChangeNotChecked,
            _ => null,
        };
        // Valid needs both a trusted signer and no change beyond added validation data; a trusted
        // signer with changes stays at Caution.
        if (trust.SignerIsTrusted)
        {
            return changed
                ? new(Level.Caution, changedTitle,
                    unrated is null ? Strings.Status_ValidChanged : string.Format(unrated, "").TrimEnd())
                : new(Level.Valid, string.Format(Strings.Status_SignedBy, who),
                    signature.CoversWholeDocument ? Strings.Status_ValidUnchanged : Strings.Status_ValidAdded);
        }
        // None and ValidationAdded get their own wording, as do other and unrated changes; form
        // and annotation changes share the changed wording.
        string change = unrated ?? changes switch
        {
            SignatureInfo.ChangeState.None => Strings.Status_UntrustedUnchanged,
            SignatureInfo.ChangeState.ValidationAdded => Strings.Status_UntrustedAdded,
            _ => Strings.Status_UntrustedChanged,
        };
        // The chosen wording is formatted with trust.Why, and TrimEnd drops whatever trailing
        // whitespace is left once that text is inserted.
        return new(Level.Caution, changed ? changedTitle : string.Format(Strings.Status_NotTrustedTitle, who),
            string.Format(change, trust.Why).TrimEnd());
    }

    /// <summary>A filled symbol with no unfilled sibling to compare against, so one
    /// glyph and its colour carry the whole idea between them.</summary>
    public string Glyph => Severity switch
    {
        Level.Valid => "\uF299",
        Level.Caution => "\uF882",
        _ => "\uF3F1",
    };

    /// <summary>
    /// Brush, Background and Glyph all switch on Severity with Invalid as the default arm, so a
    /// value outside the three levels reads as broken.
    /// </summary>
    public IBrush Brush => Severity switch
    {
        Level.Valid => AppTheme.SuccessBrush,
        Level.Caution => AppTheme.CautionBrush,
        _ => AppTheme.CriticalBrush,
    };

    /// <summary>
    /// A new brush is built on every read of this property.
    /// </summary>
    public IBrush Background => Severity switch
    {
        Level.Valid => new SolidColorBrush(Color.FromArgb(36, 0x10, 0x7C, 0x10)),
        Level.Caution => new SolidColorBrush(Color.FromArgb(40, 0xFF, 0xB9, 0x00)),
        _ => new SolidColorBrush(Color.FromArgb(36, 0xC4, 0x2B, 0x1C)),
    };

    /// <summary>0 is the one to show. Substantive beats cosmetic beats fine.</summary>
    public int Rank => Severity switch
    {
        Level.Invalid => 0,
        Level.Caution => 1,
        _ => 2,
    };
}

/// <summary>
/// Answers the whole question before anyone scrolls, and then carries the evidence
/// one step away. A row is a person, when they signed, and what was found out about
/// them; the layout is borrowed from Acrobat, the arithmetic is ours.
/// </summary>
public sealed class SignaturesPanel : UserControl
{
    private readonly StackPanel _list;
    private DocumentEditor? _editor;

    public SignaturesPanel()
    {
        _list = new StackPanel { Margin = new Thickness(12, 8, 10, 12) };
        var scroller = new ScrollViewer { Content = _list };
        ScrollViewer.SetVerticalScrollBarVisibility(scroller, ScrollBarVisibility.Auto);
        ScrollViewer.SetHorizontalScrollBarVisibility(scroller, ScrollBarVisibility.Disabled);
        Content = scroller;
    }

    public void Attach(DocumentEditor editor)
    {
        _editor = editor;
        Rebuild();
    }

    public void Rebuild()
    {
        // Clearing first lets Rebuild be called at any time to replace the whole list; with no
        // editor attached the panel stays empty.
        _list.Children.Clear();
        if (_editor is null)
            return;
        // The checking notice sits above the rows, so signatures already known still show while
        // checking goes on.
        if (_editor.IsCheckingSignatures)
        {
            var checking = new StackPanel { Margin = new Thickness(0, 4, 0, 8) };
            checking.Children.Add(new TextBlock { Text = Strings.Signatures_Checking, FontSize = 13 });
            checking.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 3, MinHeight = 3, Margin = new Thickness(0, 8, 0, 0) });
            _list.Children.Add(checking);
        }
        foreach (SignatureInfo signature in _editor.Signatures)
            _list.Children.Add(Row(signature, _editor.TrustOf(signature)));
    }

    private Control Row(SignatureInfo signature, SignatureTrust? trust)
    {
        SignatureStatus status = SignatureStatus.Of(signature, trust);
        var row = new StackPanel { Margin = new Thickness(0, 4, 0, 14) };
        // Screen readers announce the row by its status title, the same text shown beside the
        // badge.
        AutomationProperties.SetName(row, status.Title);

        var heading = new DockPanel();
        var badge = new TextBlock
        {
            Text = status.Glyph,
            FontFamily = Icons.FilledFont,
            FontSize = 16,
            Margin = new Thickness(0, 1, 8, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Foreground = status.Brush,
        };
        DockPanel.SetDock(badge, Dock.Left);
        heading.Children.Add(badge);

        var text = new StackPanel();
        text.Children.Add(new TextBlock
        {
            Text = status.Title,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });
        // The signing date shows in the short general format; with no date the heading has no
        // second line.
        if (signature.Date is { } date)
            text.Children.Add(Secondary(date.LocalDateTime.ToString("g")));
        heading.Children.Add(text);
        row.Children.Add(heading);

        if (status.Detail.Length > 0)
            row.Children.Add(Secondary(status.Detail, new Thickness(24, 4, 0, 0)));

        var details = new StackPanel { Margin = new Thickness(24, 6, 0, 0), IsVisible = false };
        if (signature.Reason.Length > 0)
            details.Children.Add(Fact(Strings.Signatures_Reason, signature.Reason));
        // A timestamp that does not match the signature wins over trust; a stamp whose trust is
        // unknown, when trust is null, reads as untrusted rather than showing its time.
        string timestamp = signature.Timestamp is { } stamped
            ? !signature.TimestampMatches
                ? Strings.Signatures_TimestampMismatch
                : trust?.TimestampIsTrusted == true
                    ? stamped.LocalDateTime.ToString("G")
                    : Strings.Signatures_TimestampUntrusted
            : Strings.Signatures_NoTimestamp;
        details.Children.Add(Fact(Strings.Signatures_Timestamp, timestamp));

        if (signature.SignerCertificate is { } certificate)
        {
            CertificateInfo info = CertificateInfo.Of(certificate);
            if (info.Department.Length > 0)
                details.Children.Add(Fact(Strings.Signatures_Department, info.Department));
            details.Children.Add(Fact(Strings.Signatures_IssuedBy, info.Issuer));
            // The validity range shows both dates in the short date format, for example a start
            // and end date joined by a dash.
            details.Children.Add(Fact(Strings.Signatures_Valid, $"{info.ValidFrom:d} - {info.ValidUntil:d}"));

            var view = new Button
            {
                Content = Strings.Signatures_ShowCertificate,
                Margin = new Thickness(0, 6, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                FontSize = 12,
            };
            view.Click += (_, _) =>
            {
                // The certificate viewer opens only when the panel sits inside a Window; in any
                // other top level the click does nothing.
                if (TopLevel.GetTopLevel(this) is Window window)
                    CertificateViewer.Show(window, certificate);
            };
            details.Children.Add(view);
        }
        row.Children.Add(details);

        var toggle = new Button
        {
            Content = Strings.Signatures_Details,
            Margin = new Thickness(20, 2, 0, 0),
            Padding = new Thickness(4, 2, 4, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            FontSize = 12,
            Cursor = new Cursor(StandardCursorType.Hand),
            Foreground = AppTheme.AccentBrush,
        };
        toggle.Click += (_, _) =>
        {
            // Each row keeps its own details panel, starting hidden, and the button label tracks
            // whether it is open.
            details.IsVisible = !details.IsVisible;
            toggle.Content = details.IsVisible ? Strings.Signatures_Less : Strings.Signatures_Details;
        };
        row.Children.Add(toggle);

        return row;
    }

    private static TextBlock Secondary(string text, Thickness? margin = null)
    {
        var block = new TextBlock { Text = text, FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        block.Margin = margin ?? new Thickness(0, 2, 0, 0);
        block.Classes.Add("secondary");
        return block;
    }

    private static Control Fact(string label, string value)
    {
        var row = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
        var name = new TextBlock { Text = label, FontSize = 12, FontWeight = FontWeight.SemiBold };
        name.Classes.Add("secondary");
        row.Children.Add(name);
        var detail = new SelectableTextBlock { Text = value, FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        // The value is named by its label so assistive tools read which fact a selectable value
        // belongs to.
        AutomationProperties.SetName(detail, label);
        row.Children.Add(detail);
        return row;
    }
}
