/*
 * Prints the document open in an editor. Run commits pending form input and refuses documents that
 * forbid printing. It then picks a route: the desktop print portal when its bus name has an owner
 * and its Print interface reports version 1 or higher, otherwise the lp command, otherwise a
 * warning. Both routes call Render, which rasterizes every page on a worker into JPEG images,
 * merges them into a temporary PDF in the app's cache folder, and deletes that file in a finally
 * block once it has been handed over. A Portal.CancelledException, which the worker throws when
 * the user cancels, ends the job without a message; any other exception is logged and shown.
 */
using System.Diagnostics;
using System.Globalization;
using ObreVia.Engine;
using ObreVia.Foundation;
using ObreVia.Platform;

namespace ObreVia.Document;

/// <summary>
/// Printing.
///
/// <para>Pages are rasterized in a worker, exactly as the engine renders them in memory, so current
/// edits are what gets printed. The rasterized pages are collected into a temporary PDF file that is
/// handed to the print route.</para>
/// </summary>
public static class PrintJob
{
    /// <summary>
    /// Dividing by 72 points per inch turns this into a scale of about 4.17 pixels per PDF point,
    /// which Render then limits with its pixel cap.
    /// </summary>
    private const double PrintDpi = 300;

    /// <summary>Uses the XDG Desktop Portal's print interface when it is available; <c>lp</c> is the
    /// fallback beneath it.</summary>
    public static void Run(Window owner, DocumentEditor editor, string name)
    {
        // Runs before the permission check and before Render reads editor.Pdf, so form input still
        // being edited is part of the rasterized pages.
        editor.CommitFormInput();
        // A document whose permissions deny printing gets a warning and nothing is rendered.
        if (!editor.Pdf.AllowsPrinting)
        {
            MessageDialog.Show(owner, Resources.Strings.Error_PrintProtected, null,
                MessageBoxImage.Warning);
            return;
        }

        try
        {
            // Both checks must pass, and && skips the property query when the portal service has
            // no owner on the bus.
            if (Modal.Wait(Bus.HasOwnerAsync("org.freedesktop.portal.Desktop")) && Modal.Wait(HasPrintPortalAsync()))
                PrintThroughPortal(owner, editor, name);
            else if (Desktop.FindProgram("lp") is { } lp)
                PrintWithLp(owner, editor, name, lp);
            else
                MessageDialog.Show(owner, Resources.Strings.Error_PrintFailed,
                    Resources.Strings.Linux_NoPrinting, MessageBoxImage.Warning);
        }
        catch (Portal.CancelledException) { }
        catch (Exception ex)
        {
            Log.Write(ex);
            MessageDialog.Show(owner, Resources.Strings.Error_PrintFailed, ex.Message, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Any failure, such as a missing interface, a bus error or an unreadable value, yields false,
    /// so Run falls back to lp instead of reporting an error.
    /// </summary>
    private static async Task<bool> HasPrintPortalAsync()
    {
        try
        {
            return Bus.AsInt64(await Bus.GetPropertyAsync("org.freedesktop.portal.Desktop",
                "/org/freedesktop/portal/desktop", "org.freedesktop.portal.Print", "version")) >= 1;
        }
        catch { return false; }
    }

    /// <summary>
    /// Prints through the portal: PreparePrint shows the system print dialog, then Print hands over the
    /// rendered file. The output target is a plain path on KDE and a <c>file:</c> URI elsewhere.
    /// </summary>
    private static void PrintThroughPortal(Window owner, DocumentEditor editor, string name)
    {
        // For "report.pdf" the title is "report", and the print-to-file target becomes "report
        // (printed).pdf" in Documents, or in the home folder when Documents does not exist.
        string title = Path.GetFileNameWithoutExtension(name);
        string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (!Directory.Exists(docs)) docs = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string output = Path.Combine(docs, title + " (printed).pdf");
        // AbsoluteUri percent-escapes the path, so a space becomes %20 in the file: URI.
        var settings = new Dictionary<string, Tmds.DBus.Protocol.VariantValue>
        {
            ["output-uri"] = Desktop.IsKde ? output : new Uri(output).AbsoluteUri
        };

        // PreparePrint takes the parent window, the title, the settings, an empty page setup and
        // the options. The token read from its result ties the later Print call to what the user
        // chose. Because this runs before Render, rendering starts only after PreparePrint has
        // returned.
        uint token = (uint)Bus.AsInt64(Modal.Wait(Portal.RequestAsync("org.freedesktop.portal.Print", "PreparePrint", "ssa{sv}a{sv}a{sv}",
            (ref Tmds.DBus.Protocol.MessageWriter w) => { w.WriteString(WindowHandle(owner)); w.WriteString(title);
                   w.WriteDictionary(settings); w.WriteDictionary(new Dictionary<string, Tmds.DBus.Protocol.VariantValue>()); },
            new Dictionary<string, Tmds.DBus.Protocol.VariantValue> { ["modal"] = true }))["token"]);

        // Rendering starts only now, after the system dialog has been answered.
        string file = Render(owner, editor);
        try
        {
            // The file goes to the portal as an open read-only descriptor (the h in the
            // signature). The using keeps it open until the Print request returns, and only then
            // does the finally delete the file.
            using var handle = File.OpenHandle(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            Modal.Wait(Portal.RequestAsync("org.freedesktop.portal.Print", "Print", "ssha{sv}",
                (ref Tmds.DBus.Protocol.MessageWriter w) => { w.WriteString(WindowHandle(owner)); w.WriteString(title); w.WriteHandle(handle); },
                new Dictionary<string, Tmds.DBus.Protocol.VariantValue> { ["token"] = token, ["modal"] = true }));
        }
        finally { TryDelete(file); }
    }

    /// <summary>The portal's parent window argument: X11 XIDs map directly; otherwise the dialog
    /// stays unparented.</summary>
    private static string WindowHandle(Window owner)
        => owner.TryGetPlatformHandle() is { HandleDescriptor: "XID" } h ? $"x11:{h.Handle:x}" : "";

    /// <summary>The own dialog asks for printer, copies and pages up front; the pages print exactly as
    /// the engine renders them, so the current annotation/form edits are the ones that ship.</summary>
    private static void PrintWithLp(Window owner, DocumentEditor editor, string name, string lp)
    {
        // A null choice means the dialog closed without OK, so nothing is rendered.
        LpDialog.Choice? choice = LpDialog.Ask(owner, editor.PageCount, editor.CurrentPage);
        if (choice is null) return;

        string file = Render(owner, editor);
        try
        {
            // Standard error is captured so lp's own message can become the exception text.
            var info = new ProcessStartInfo(lp)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };
            // -d is added only for a named printer. The dialog returns null when lpstat listed
            // none, and lp then uses its default destination.
            if (choice.Printer is { Length: > 0 } printer)
            {
                info.ArgumentList.Add("-d");
                info.ArgumentList.Add(printer);
            }
            // The invariant culture keeps the copy count as plain digits.
            info.ArgumentList.Add("-n");
            info.ArgumentList.Add(choice.Copies.ToString(CultureInfo.InvariantCulture));
            // -P is added only for the current page or a typed range. "All" yields null, and an
            // empty range box yields an empty string, which also prints everything.
            if (choice.Pages is { Length: > 0 } pages)
            {
                info.ArgumentList.Add("-P");
                info.ArgumentList.Add(pages);
            }
            info.ArgumentList.Add("-t");
            info.ArgumentList.Add(Path.GetFileNameWithoutExtension(name));
            // fit keeps every page whole on its sheet
            info.ArgumentList.Add("-o");
            info.ArgumentList.Add("fit-to-page");
            // The file to print is the last argument, after all options.
            info.ArgumentList.Add(file);

            // Process.Start can return null, which is turned into an error here.
            using var process = Process.Start(info) ?? throw new InvalidOperationException("lp did not start.");
            // Reading standard error to its end lasts until lp closes the stream. WaitForExit then
            // bounds the remaining wait to 30 seconds, and a nonzero exit code turns lp's message
            // into the exception that Run shows.
            string error = process.StandardError.ReadToEnd();
            process.WaitForExit(30000);
            if (process.ExitCode != 0) throw new InvalidOperationException(error.Trim());
        }
        finally { TryDelete(file); }
    }

    /// <summary>Rasterizes the pages into one PDF at 300 DPI, with each image side capped at
    /// 12000 px.</summary>
    private static string Render(Window owner, DocumentEditor editor)
    {
        PdfDocument document = editor.Pdf;
        int pageCount = editor.PageCount;
        // A new GUID per job keeps temporary files from different print jobs apart.
        string dir = AppInfo.PrivateFolder(AppInfo.CacheFolder);
        string file = Path.Combine(dir, $"print-{Guid.NewGuid():N}.pdf");

        // render off the UI thread; a progress window with a Cancel button can stop the job
        var progress = new PrintProgress(pageCount);
        // The worker reads document and pageCount captured above and reports to the UI thread only
        // through progress.
        Task work = Task.Run(() =>
        {
            using var merged = new PdfDocument();
            for (int i = 0; i < pageCount; i++)
            {
                // Checked once per page, so a cancel takes effect before the next page. The task
                // then faults and the file is never written.
                if (progress.Cancelled) throw new Portal.CancelledException(1);
                PdfSize size = document.DisplaySize(i);
                // For an A4 page of 595×842 points, 12000/842 ≈ 14.25, so the DPI scale of 4.17
                // wins and gives about 2480×3508 px. For a page whose long side is 5000 points,
                // 12000/5000 = 2.4 wins and caps that side at 12000 px. The Max with 1 avoids
                // dividing by zero on an empty page.
                double scale = Math.Min(PrintDpi / 72, 12000.0 / Math.Max(Math.Max(size.Width, size.Height), 1));
                // A null render result becomes a PdfException, which faults the task.
                PixelBuffer pixels = document.Render(i,
                    new PdfRect(0, 0, size.Width, size.Height), scale, true)
                    ?? throw new PdfException(PdfError.RenderFailed, null);
                // Each image page keeps the original page size in points, so the printed sheet
                // matches the document page dimensions.
                merged.InsertImagePage(i, size, Jpeg(pixels), null);
                // Done is updated after each finished page and polled by the progress window's
                // timer.
                progress.Done = i + 1;
            }
            // The file appears only after every page has been rendered, so a failed or cancelled
            // job leaves no file behind.
            File.WriteAllBytes(file, merged.Data(false, true));
        });

        // only a long print earns the progress window
        if (pageCount > 3) progress.ShowWhile(owner, work);
        Modal.Wait(work);
        return file;
    }

    /// <summary>
    /// fixed pins the managed pixel array for as long as Skia reads it. The image and its encoded
    /// data are disposed inside that block, before the pin ends. The pixels are read as opaque BGRA
    /// and encoded as JPEG at quality 92.
    /// </summary>
    private static unsafe byte[] Jpeg(PixelBuffer pixels)
    {
        var info = new SkiaSharp.SKImageInfo(pixels.Width, pixels.Height,
            SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Opaque);
        fixed (byte* bytes = pixels.Data)
        using (SkiaSharp.SKImage image = SkiaSharp.SKImage.FromPixels(info, (nint)bytes, pixels.Stride))
        using (SkiaSharp.SKData encoded = image.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 92))
            return encoded.ToArray();
    }

    /// <summary>
    /// A file that cannot be deleted is left in place without an error, so cleanup never masks the
    /// print result.
    /// </summary>
    private static void TryDelete(string file)
    {
        try { File.Delete(file); } catch { }
    }

    /// <summary>The page-progress window: the progress bar fills to the number of pages rasterized so
    /// far; Cancel — or closing the window — cancels the job, and the worker throws
    /// <see cref="Portal.CancelledException"/> so no half-file is handed to the printer.</summary>
    private sealed class PrintProgress(int total)
    {
        /// <summary>
        /// Both fields are volatile because the worker writes Done and reads Cancelled, while the
        /// UI thread does the opposite.
        /// </summary>
        public volatile int Done;
        public volatile bool Cancelled;

        /// <summary>Shows the progress window until <paramref name="work"/> completes.</summary>
        public void ShowWhile(Window owner, Task work)
        {
            var bar = new ProgressBar { Minimum = 0, Maximum = total, Width = 320, Margin = new Thickness(0, 12, 0, 0) };
            var text = new TextBlock { Text = string.Format(Resources.Strings.Linux_PreparingPrint, 0, total) };
            var cancel = new Button { Content = Resources.Strings.Common_Cancel,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0), IsCancel = true };
            var panel = new StackPanel { Margin = new Thickness(24) };
            panel.Children.Add(text);
            panel.Children.Add(bar);
            panel.Children.Add(cancel);
            var window = new Window
            {
                Title = Resources.Strings.App_Name,
                Content = panel,
                SizeToContent = SizeToContent.WidthAndHeight,
                CanResize = false,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            // Cancel only sets the flag, and the worker reacts before its next page.
            cancel.Click += (_, _) => Cancelled = true;

            // the UI timer polls the counter the worker updates
            var timer = new Avalonia.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(150)
            };
            timer.Tick += (_, _) =>
            {
                bar.Value = Done;
                // The label names the page in progress, clamped to the total. With 10 pages and
                // Done = 4 it shows 5 of 10, and with Done = 10 it shows 10.
                text.Text = string.Format(Resources.Strings.Linux_PreparingPrint, Done + 1 > total ? total : Done + 1, total);
                // Closing here passes the Closing handler, because the work has already completed.
                if (work.IsCompleted) { timer.Stop(); window.Close(); }
            };
            timer.Start();

            // closing cancels the job; the close is vetoed until the worker actually stopped
            window.Closing += (_, e) =>
            {
                // Closing early only requests cancellation. The window stays open until the worker
                // stops, and then the timer's next tick closes it.
                if (!work.IsCompleted) { Cancelled = true; e.Cancel = true; }
            };

            // This call returns once the window has closed, which happens only after the work is
            // complete.
            Modal.ShowDialog(window, owner);
        }
    }

    /// <summary>The print dialog on the lp fallback: printer, copies and pages up front — the choice
    /// is handed to <c>lp</c> as options.</summary>
    private sealed class LpDialog : Window
    {
        /// <summary>
        /// Printer is null when lpstat listed no printers; Pages is null for all pages, or the
        /// range text with spaces removed.
        /// </summary>
        public sealed record Choice(string Printer, int Copies, string Pages);

        private Choice? _choice;

        public static Choice? Ask(Window owner, int pageCount, int currentPage)
        {
            var dialog = new LpDialog(pageCount, currentPage);
            Modal.ShowDialog(dialog, owner);
            // _choice stays null unless OK was clicked, so Cancel, Escape or closing the window
            // all mean "don't print".
            return dialog._choice;
        }

        private LpDialog(int pageCount, int currentPage)
        {
            Title = ObreVia.Resources.Strings.Linux_PrintTitle;
            SizeToContent = SizeToContent.WidthAndHeight;
            CanResize = false;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // With no printers listed, the combo box shows a placeholder entry, but the resulting
            // Choice still carries a null printer.
            var printers = Printers();
            var printer = new ComboBox
            {
                ItemsSource = printers.Count > 0 ? printers : [ObreVia.Resources.Strings.Linux_DefaultPrinter],
                SelectedIndex = 0,
                MinWidth = 260
            };
            // The copy count is limited to 1–999.
            var copies = new NumericUpDown { Value = 1, Minimum = 1, Maximum = 999, Increment = 1,
                FormatString = "0", MinWidth = 120 };
            var all = new RadioButton { Content = ObreVia.Resources.Strings.Linux_PrintAll, IsChecked = true, GroupName = "pages" };
            // currentPage is zero-based, so it is shown and later sent as currentPage + 1.
            var current = new RadioButton { Content = string.Format(ObreVia.Resources.Strings.Linux_PrintCurrent, currentPage + 1),
                GroupName = "pages" };
            var range = new RadioButton { Content = ObreVia.Resources.Strings.Linux_PrintRange, GroupName = "pages" };
            var rangeBox = new TextBox { Watermark = $"1-{pageCount}", MinWidth = 140, Margin = new Thickness(8, 0, 0, 0) };
            // focusing the range box selects the range option
            rangeBox.GotFocus += (_, _) => range.IsChecked = true;

            var pages = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
            pages.Children.Add(range);
            pages.Children.Add(rangeBox);

            // The label reuses the menu text for printing, with the access-key marker removed and
            // trailing dots or an ellipsis trimmed.
            var ok = new Button { Content = AccessKeys.Remove(ObreVia.Resources.Strings.File_Print).TrimEnd('.', '…'),
                IsDefault = true, MinWidth = 96, Classes = { "accent" },
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
            var cancel = new Button { Content = ObreVia.Resources.Strings.Common_Cancel, IsCancel = true,
                MinWidth = 96, Margin = new Thickness(8, 0, 0, 0),
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
            ok.Click += (_, _) =>
            {
                // A range typed as "1 - 3, 5" is passed on as "1-3,5".
                string? which = all.IsChecked == true ? null
                    : current.IsChecked == true ? (currentPage + 1).ToString()
                    : (rangeBox.Text ?? "").Replace(" ", "");
                // A cleared copy field gives a null Value, which counts as 1.
                _choice = new Choice(printers.Count > 0 ? printer.SelectedItem as string : null,
                    (int)(copies.Value ?? 1), which);
                Close();
            };
            cancel.Click += (_, _) => Close();

            var buttons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Margin = new Thickness(0, 20, 0, 0) };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);

            var panel = new StackPanel { Margin = new Thickness(24), Spacing = 8 };
            panel.Children.Add(new TextBlock { Text = ObreVia.Resources.Strings.Linux_Printer });
            panel.Children.Add(printer);
            panel.Children.Add(new TextBlock { Text = ObreVia.Resources.Strings.Linux_Copies, Margin = new Thickness(0, 8, 0, 0) });
            panel.Children.Add(copies);
            panel.Children.Add(new TextBlock { Text = ObreVia.Resources.Strings.Linux_Pages, Margin = new Thickness(0, 8, 0, 0) });
            panel.Children.Add(all);
            panel.Children.Add(current);
            panel.Children.Add(pages);
            panel.Children.Add(buttons);
            Content = panel;
        }

        /// <summary>Lists the printers via lpstat, with the default printer moved to the front.</summary>
        private static List<string> Printers()
        {
            var result = new List<string>();
            try
            {
                string? lpstat = Desktop.FindProgram("lpstat");
                if (lpstat is null) return result;
                // lpstat -e prints one destination per line, and blank lines are dropped.
                using var process = Process.Start(new ProcessStartInfo(lpstat, "-e")
                    { RedirectStandardOutput = true, UseShellExecute = false });
                if (process is null) return result;
                result.AddRange(process.StandardOutput.ReadToEnd()
                    .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                process.WaitForExit(5000);

                using var defaults = Process.Start(new ProcessStartInfo(lpstat, "-d")
                    { RedirectStandardOutput = true, UseShellExecute = false });
                string text = defaults?.StandardOutput.ReadToEnd() ?? "";
                int colon = text.IndexOf(':');
                // The default is taken as the text after the first colon of lpstat -d output, for
                // example "Office" from "system default destination: Office". It moves to the
                // front only when Remove finds it in the list.
                if (colon >= 0 && text[(colon + 1)..].Trim() is { Length: > 0 } name && result.Remove(name))
                    result.Insert(0, name);
            }
            catch { }
            // Any failure returns whatever was collected so far, possibly an empty list or one
            // without the default moved to the front.
            return result;
        }
    }
}
