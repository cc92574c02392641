using System.Globalization;
using ObreVia.Engine;
using ObreVia.Engine.Signing;
using ObreVia.MarkupTools;

namespace ObreVia.Sign;

/// <summary>
/// A single certificated signing act: whose signature, and which of its faces is
/// to be branded onto the page.
/// </summary>
public sealed record CertificateSignJob(
    SigningIdentity Identity,
    CertificateSignJob.Look Appearance,
    Signature? Drawing,
    string Department,
    string Reason,
    string Location,
    bool Timestamp)
{
    /// <summary>What, if anything, is drawn where the reader will see the seal.</summary>
    public enum Look
    {
        /// <summary>The handwritten mark together with a block of who, when and why.</summary>
        SignatureAndDetails,

        /// <summary>Just the block of who, when and why.</summary>
        Details,

        /// <summary>Nothing at all — the seal is verified, but nothing is painted.</summary>
        Invisible,
    }

    /// <summary>
    /// Any value other than the two visible looks, including one outside the enum, is titled as
    /// invisible.
    /// </summary>
    public static string Title(Look look) => look switch
    {
        Look.SignatureAndDetails => Resources.Strings.CertificateSign_LookSignature,
        Look.Details => Resources.Strings.CertificateSign_LookDetails,
        _ => Resources.Strings.CertificateSign_LookInvisible,
    };
}

/// <summary>Turns a signing job into the drawing laid over the signed page.</summary>
public static class SignatureAppearanceBuilder
{
    public static SignatureAppearance Make(CertificateSignJob job, PdfSize size, DateTimeOffset date)
    {
        var lines = new List<string>
        {
            Resources.Strings.Appearance_SignedBy,
            job.Identity.Name,
        };
        if (job.Department.Length > 0) lines.Add(string.Format(Resources.Strings.Appearance_Department, job.Department));
        lines.Add(string.Format(Resources.Strings.Appearance_Date, DateText(date)));
        if (job.Reason.Length > 0) lines.Add(string.Format(Resources.Strings.Appearance_Reason, job.Reason));
        if (job.Location.Length > 0) lines.Add(string.Format(Resources.Strings.Appearance_Location, job.Location));

        // The margin is 6% of the shorter side, so a 200 by 100 seal keeps 6 points clear on every
        // edge.
        double inset = Math.Min(size.Width, size.Height) * 0.06;
        var box = new PdfRect(0, 0, size.Width, size.Height).Inset(inset, inset);

        var art = new List<VectorPath>();
        var textBox = box;
        if (job.Appearance == CertificateSignJob.Look.SignatureAndDetails
            && job.Drawing?.Art is { } drawn)
        {
            // The offset along the width where the text starts: 48% of the inset box, and the
            // drawing gets that less one inset as a gap.
            double textStart = box.Width * 0.48;   // the signature takes the left portion
            art = drawn.Fitted(new PdfRect(box.MinX, box.MinY, textStart - inset, box.Height));
            textBox = new PdfRect(box.MinX + textStart, box.MinY, box.Width - textStart, box.Height);
        }

        // Widths are measured at size 10 and scaled, so a line 200 wide in a 100-wide box gives
        // size 5.
        double widest = lines.Max(line => Width(line, 10));
        // Size is capped at 10 and also bounded so all lines at 1.25 spacing fit the box height.
        double fontSize = Math.Min(10, Math.Min(10 * textBox.Width / Math.Max(widest, 1),
            textBox.Height / (lines.Count * 1.25)));
        // Below 4 the text is held at 4 even if it then overflows the box.
        fontSize = Math.Max(fontSize, 4);
        double lineHeight = fontSize * 1.25;
        // The block is centred vertically; each baseline sits one font size below its line's top.
        double top = textBox.MidY - lineHeight * lines.Count / 2;
        var placed = lines
            .Select((text, index) => new AppearanceLine(text,
                new PdfPoint(textBox.MinX, top + lineHeight * index + fontSize), fontSize))
            .ToList();

        var ink = new Rgba(0.12, 0.12, 0.14, 1);
        var color = job.Drawing?.Color ?? Palette.Ink;

        // Only when every line fits Helvetica is text passed as font lines; one non-fitting line
        // outlines them all.
        if (lines.All(TextStamp.FitsHelvetica))
            return new SignatureAppearance(size, art, color, placed, ink, []);

        // Non-Latin text is outlined into vector paths rather than drawn as a font,
        // so the seal reaches the renderer and every viewer as the same glyphs.
        return new SignatureAppearance(size, art, color, [], ink,
        [
            .. placed.Select(Outline),
        ]);
    }

    /// <summary>The stamped text is plain ASCII, so the same date is produced on every host.</summary>
    public static string DateText(DateTimeOffset date) =>
        date.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);

    private static double Width(string text, double size) =>
        TextStamp.FitsHelvetica(text) ? TextStamp.Width(text, size) : TextStamp.OutlineWidth(text, size);

    private static VectorPath Outline(AppearanceLine line) =>
        TextStamp.Outline(line.Text, line.Size, line.Baseline);
}
