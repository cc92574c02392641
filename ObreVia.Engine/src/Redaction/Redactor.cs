/*
 * Removes everything drawn under given page areas from a PDF and writes a fresh copy, falling back
 * to rasterizing a page when its content cannot be cut. Apply drives repeated passes. Each Run
 * opens the input into a RedactionContext whose File, Store, Removed set and Report are shared by
 * every step, and works in a fixed order. Pages are rewritten first, which yields the removed
 * widget numbers and cut marked-content ids; forms and the structure tree are cleaned with these.
 * Catalog then builds the trailer, Write serializes what it reaches, and Check reads the output
 * back with Pdfium. Pages that fail the check, or throw PageNeedsFlattening, are flattened and the
 * whole pass is repeated.
 */
using ObreVia.Engine.Objects;
using ObreVia.Engine.Pdfium;
using ObreVia.Engine.Text;

namespace ObreVia.Engine.Redaction;

public static partial class Redactor
{
    /// <summary>The output DPI when a page is flattened.</summary>
    public const double FlattenedResolution = 300.0;

    /// <summary>
    /// Uses the redaction marks stored in the document itself as the areas. The document is
    /// disposed before Apply opens the same bytes again.
    /// </summary>
    public static RedactionResult ApplyMarks(byte[] data, string? password, RedactionOptions options, CancellationToken cancel = default)
    {
        List<RedactionArea> marks;
        using (var document = new PdfDocument(data, password))
            marks = document.RedactionMarks();
        return Apply(data, password, marks, options, cancel);
    }

    /// <summary>
    /// Writes a copy of the input with everything under the given areas removed. A page whose
    /// content cannot be cut, or on which text is still found under a mark, is flattened to an
    /// image and the run is repeated.
    /// </summary>
    public static RedactionResult Apply(byte[] data, string? password, IReadOnlyList<RedactionArea> areas, RedactionOptions options, CancellationToken cancel = default)
    {
        // Zero-based indexes of pages to rasterize. The set only grows and survives every attempt,
        // and each attempt starts again from the original bytes.
        var flattened = new HashSet<int>();
        // The counter also rises on a PageNeedsFlattening retry, so those retries count toward the
        // limit checked below.
        for (int attempt = 0; ; attempt++)
        {
            cancel.ThrowIfCancellationRequested();
            // Flatten always works on the original data, never on an earlier attempt's output, and
            // rasterizes every page in the set together.
            var source = flattened.Count == 0 ? data : Flatten(data, password, areas, flattened);
            RedactionResult result;
            HashSet<int> leftovers;
            try
            {
                (result, leftovers) = Run(source, password, areas, flattened, options, cancel);
            }
            catch (PageNeedsFlattening failure) when (!flattened.Contains(failure.Page))
            {
                flattened.Add(failure.Page);
                continue;
            }
            // Success: no page still shows a character under a mark. PagesFlattened reports how
            // many pages were rasterized, not how many attempts ran.
            if (leftovers.Count == 0)
            {
                result.Report.PagesFlattened = flattened.Count;
                return result;
            }
            // Gives up when flattening again could not help, because every leftover page is
            // already an image, or once more than three attempts have run. The message is
            // one-based, so leftovers {4, 7} report page 5.
            if (leftovers.All(flattened.Contains) || attempt > 2)
                throw new RedactionException(RedactionException.Reason.TextRemains,
                    "A character is still under a mark on page " + (leftovers.Min() + 1) + ".");
            // Only new leftover pages change the next attempt, because the whole pass reruns from
            // the original data.
            flattened.UnionWith(leftovers);
        }
    }

    /// <summary>
    /// Control flow only. Run throws it to abandon a pass and tell Apply which zero-based page to
    /// rasterize. The catch filter in Apply lets it escape for a page already in the set.
    /// </summary>
    private sealed class PageNeedsFlattening : Exception
    {
        public PageNeedsFlattening(int page) => Page = page;
        public int Page { get; }
    }

    /// <summary>
    /// One full redaction pass over the input. It returns the written copy and the pages on which
    /// text still lies under a mark.
    /// </summary>
    private static (RedactionResult, HashSet<int>) Run(byte[] data, string? password, IReadOnlyList<RedactionArea> areas, HashSet<int> flattened, RedactionOptions options, CancellationToken cancel)
    {
        PdfFile file;
        // A PdfException passes through unchanged. Any other failure while opening becomes a
        // Damaged PdfException, so callers see a single error type.
        try { file = PdfFile.Open(data, password, true); } catch (PdfException) { throw; } catch (Exception ex) { throw new PdfException(PdfError.Damaged, ex.Message); }
        var context = new RedactionContext(file, cancel);
        var pages = file.Pages();
        // Only valid areas are grouped and counted, so Report.Areas can be lower than the number
        // of areas passed in.
        var marks = ByPage(areas, pages.Count);
        context.Report.Areas = marks.Values.Sum(list => list.Count);
        // Keyed by annotation object number. CleanForms uses it to prune fields whose widgets were
        // removed here.
        var removedWidgets = new HashSet<int>();
        // Keyed by page object number rather than index, because structure elements refer to pages
        // through Pg references.
        var touchedMcids = new Dictionary<int, HashSet<int>>();
        var touchedPages = new HashSet<int>();
        // Pages whose work is finished stay in context.Store even when a later page aborts the
        // pass. This is harmless, because each attempt opens a new context.
        for (int number = 0; number < pages.Count; number++)
        {
            cancel.ThrowIfCancellationRequested();
            // Pages without marks are still visited so that redaction annotations, and attachments
            // when hidden information is removed, are dropped everywhere.
            if (marks.TryGetValue(number, out var pageMarks))
            {
                bool flatten = flattened.Contains(number);
                // Also stored by object number, for the same Pg matching in CleanStructure.
                if (flatten) touchedPages.Add(pages[number].Number);
                // Only an Unsafe failure on a page not yet flattened turns into a flattening
                // request. Any other exception ends the redaction.
                try { RedactPage(context, pages[number], pageMarks, removedWidgets, touchedMcids, options.RemoveHiddenInformation, flatten); }
                catch (RedactionException failure) when (failure.Kind == RedactionException.Reason.Unsafe && !flatten)
                {
                    // The content cannot be cut safely, so the page is flattened instead.
                    throw new PageNeedsFlattening(number);
                }
            }
            else RemoveMarks(context, pages[number], options.RemoveHiddenInformation);
        }
        cancel.ThrowIfCancellationRequested();
        // Both cleanups need the collections the page loop filled, so they must run after it.
        CleanForms(context, removedWidgets);
        CleanStructure(context, touchedMcids, touchedPages);
        // Catalog rewrites the root and returns the new trailer that Write starts from.
        var catalog = Catalog(context, options.RemoveHiddenInformation);
        var output = Write(context, catalog, data, options.RemoveHiddenInformation);
        cancel.ThrowIfCancellationRequested();
        // Marks are compared by zero-based page index. Check also fails the pass if the output's
        // page count differs from the input's.
        var leftovers = Check(output, password, marks, pages.Count);
        context.Report.HiddenInformationRemoved = options.RemoveHiddenInformation;
        return (new RedactionResult(output, context.Report), leftovers);
    }

    /// <summary>
    /// Drops areas on a page outside 0..pageCount-1 and null or empty rectangles. For example, an
    /// area on page 5 of a three-page file, or one 0 wide, is ignored. Overlapping or duplicate
    /// rectangles are kept as given.
    /// </summary>
    private static Dictionary<int, IReadOnlyList<PdfRect>> ByPage(IReadOnlyList<RedactionArea> areas, int pageCount) =>
        areas.Where(a => a.Page >= 0 && a.Page < pageCount && !a.Rect.IsNull && a.Rect.Width > 0 && a.Rect.Height > 0)
            .GroupBy(a => a.Page).ToDictionary(g => g.Key, g => (IReadOnlyList<PdfRect>)new List<PdfRect>(g.Select(a => a.Rect)));

    /// <summary>
    /// Builds a changed copy of the page dictionary and stores it under the same reference at the
    /// end. A reference that does not resolve to a dictionary leaves the page untouched.
    /// </summary>
    private static void RedactPage(RedactionContext context, PdfReference reference, IReadOnlyList<PdfRect> marks, HashSet<int> removedWidgets, Dictionary<int, HashSet<int>> touchedMcids, bool hidden, bool flattened)
    {
        if (context.Resolve(reference) is not PdfDictionary page) return;
        // The original dictionary is only read, and every change goes to the copy.
        var copy = page.Copy();
        // A flattened page's content is already an image with the marks painted in, so only its
        // images are compressed and its content is not parsed.
        if (flattened)
        {
            // Images without a filter are stored compressed.
            if (context.Resolve(context.File.Inherited(page, "Resources")) is PdfDictionary resources)
                CompressPictures(context, resources);
        }
        else
        {
            // Resources may be inherited from a parent page-tree node. Without any, the redactor
            // starts from an empty dictionary.
            var resourcesObject = context.File.Inherited(page, "Resources");
            var originalResources = context.Resolve(resourcesObject) as PdfDictionary ?? new PdfDictionary();
            var streams = new List<byte[]>();
            var contents = context.Resolve(page["Contents"]);
            // Contents may be one stream or an array of streams. Array items that are not streams
            // are skipped, and the decoded parts are joined before parsing.
            if (contents is PdfStream stream) streams.Add(context.File.Decoded(stream));
            else if (contents is PdfArray array) foreach (var item in array.Items)
                if (context.Resolve(item) is PdfStream part) streams.Add(context.File.Decoded(part));
            var redactor = new ContentRedactor(context, originalResources, marks, 0, null);
            var remaining = redactor.Redact(ContentUpdate.Joined(streams), ContentMatrix.Identity);
            // Recorded even when empty; CleanStructure's early exit treats empty sets as nothing
            // cut.
            touchedMcids[reference.Number] = redactor.TouchedMcids;
            var newContent = new MemoryStream();
            // Sets black fill, adds each mark as a rectangle path and fills all of them with one
            // f. For example, a mark at 10,20 of 100 by 30 adds "10 20 100 30 re".
            var drawn = new System.Text.StringBuilder("0 0 0 rg\n");
            foreach (var mark in marks) drawn.Append(ContentMatrix.Format(mark.X)).Append(' ').Append(ContentMatrix.Format(mark.Y)).Append(' ')
                .Append(ContentMatrix.Format(mark.Width)).Append(' ').Append(ContentMatrix.Format(mark.Height)).Append(" re\n");
            drawn.Append("f\n");
            var resources = redactor.Resources;
            // Chooses between wrapping the cut content in one outer save, when its saves and
            // restores can be balanced, and the fallback below.
            if (!redactor.UnbalancedRestore)
            {
                // The content is wrapped in a saved state, every state still open is closed, then the black is drawn.
                newContent.Write("q\n"u8);
                newContent.Write(remaining);
                // Runs OpenSaves + 1 times: once for the wrapping q and once for each save the
                // content leaves open. With OpenSaves 2 it writes three Q, so the black is drawn
                // in the default coordinate space.
                for (int i = 0; i <= redactor.OpenSaves; i++) newContent.Write("Q\n"u8);
                newContent.Write(System.Text.Encoding.ASCII.GetBytes("q\n" + drawn + "Q\n"));
            }
            else
            {
                // The content restores more states than it saves, so it is not wrapped. The black is
                // drawn after undoing the final base transformation.
                newContent.Write(remaining);
                // Without an outer q, only the saves left open are closed. The transformation
                // active at the base level may remain.
                for (int i = 0; i < redactor.OpenSaves; i++) newContent.Write("Q\n"u8);
                // Copied so the shared resources dictionary is not changed. The copy also makes
                // the ReferenceEquals test below fail, so the page gets its own resources.
                resources = resources.Copy();
                // An opaque graphics state without blend mode or soft mask for the black fill.
                var overrides = (context.Resolve(resources["ExtGState"]) as PdfDictionary)?.Copy() ?? new PdfDictionary();
                // The black fill could otherwise inherit transparency, a blend mode or a soft mask
                // from the state the content leaves behind. Any existing RdOpaque entry is
                // replaced.
                overrides["RdOpaque"] = new PdfDictionary { ["CA"] = new PdfNumber(1), ["ca"] = new PdfNumber(1), ["BM"] = new PdfName("Normal"), ["SMask"] = new PdfName("None") };
                resources["ExtGState"] = overrides;
                // A transformation with no inverse falls back to the identity, so the marks are
                // then drawn in whatever space remains.
                var undo = redactor.FinalBaseCtm.Inverted ?? ContentMatrix.Identity;
                newContent.Write(System.Text.Encoding.ASCII.GetBytes("q\n" + undo.Pdf + " cm\n/RdOpaque gs\n" + drawn + "Q\n"));
            }
            // A single new Flate stream replaces every old content stream, so none of the original
            // content bytes stay referenced from the page.
            copy["Contents"] = context.Store.Add(new PdfStream(new PdfDictionary { ["Filter"] = new PdfName("FlateDecode") }, StreamFilters.Deflate(newContent.ToArray())));
            // Unchanged resources are referenced as before; changed ones belong to this page.
            copy["Resources"] = ReferenceEquals(resources, originalResources) && resourcesObject != null ? resourcesObject : resources;
        }
        // A thumbnail and application data may still show the old content.
        foreach (var name in new[] { "Thumb", "PieceInfo", "LastModified" }) copy[name] = null;
        // Annotations that overlap a mark are removed.
        if (context.Resolve(page["Annots"]) is PdfArray annots)
            copy["Annots"] = Annotations(context, annots, marks, removedWidgets, hidden);
        // Stores the changed page under its own reference, so everything that points to that page
        // sees the new version.
        context.Store.Set(reference, copy);
    }

    /// <summary>Every image without a filter is stored with Flate compression.</summary>
    private static void CompressPictures(RedactionContext context, PdfDictionary resources)
    {
        // Only images referenced indirectly from the XObject dictionary are handled. Inline
        // dictionaries and forms are skipped.
        if (context.Resolve(resources["XObject"]) is not PdfDictionary xobjects) return;
        foreach (var (name, value) in xobjects.Entries)
            if (value is PdfReference reference && context.Resolve(reference) is PdfStream picture
                && (context.Resolve(picture.Dictionary["Subtype"]) as PdfName)?.Value == "Image"
                && picture.Dictionary["Filter"] == null)
            {
                // DecodeParms is cleared along with adding the filter, because the new Flate
                // filter takes no parameters. Storing under the same reference updates every page
                // sharing the image.
                var copy = picture.Dictionary.Copy();
                copy["Filter"] = new PdfName("FlateDecode");
                copy["DecodeParms"] = null;
                context.Store.Set(reference, new PdfStream(copy, StreamFilters.Deflate(picture.Data)));
            }
    }

    /// <summary>
    /// Rasterizes each listed page at FlattenedResolution with its marks painted in, in ascending
    /// page order. The words PageFlattener recognized are then added back as invisible text. A
    /// listed page without valid marks is left as it is.
    /// </summary>
    private static byte[] Flatten(byte[] data, string? password, IReadOnlyList<RedactionArea> areas, HashSet<int> pages)
    {
        using var document = new PdfDocument(data, password);
        var marks = ByPage(areas, document.PageCount);
        var recognized = new Dictionary<int, List<RecognizedWord>>();
        foreach (var number in pages.Order())
            if (marks.TryGetValue(number, out var pageMarks))
                recognized[number] = PageFlattener.Flatten(document, number, pageMarks, FlattenedResolution);
        document.AddInvisibleText(recognized);
        return document.Data(false, true);
    }

    /// <summary>
    /// Removes annotations by kind alone, since the mark list is empty. The page is rewritten only
    /// when at least one annotation went.
    /// </summary>
    private static void RemoveMarks(RedactionContext context, PdfReference reference, bool hidden)
    {
        if (context.Resolve(reference) is not PdfDictionary page || context.Resolve(page["Annots"]) is not PdfArray annots) return;
        var kept = Annotations(context, annots, Array.Empty<PdfRect>(), new HashSet<int>(), hidden);
        if (kept.Count == annots.Count) return;
        var copy = page.Copy();
        copy["Annots"] = kept;
        context.Store.Set(reference, copy);
    }

    /// <summary>
    /// Works in two passes. The first decides which annotations go and collects their object
    /// numbers and those of their popups. The second builds the kept array and also drops popups
    /// whose Parent was removed. The numbers go into context.Removed so the writer leaves those
    /// objects out.
    /// </summary>
    private static PdfArray Annotations(RedactionContext context, PdfArray annotations, IReadOnlyList<PdfRect> marks, HashSet<int> removedWidgets, bool hidden)
    {
        var numbers = new HashSet<int>();
        // Compares by identity, so annotations stored directly in the array, which have no object
        // number, can still be matched in the second pass.
        var removed = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        foreach (var item in annotations.Items)
        {
            if (context.Resolve(item) is not PdfDictionary annotation) continue;
            string subtype = (context.Resolve(annotation["Subtype"]) as PdfName)?.Value ?? "";
            // Always removed: Redact annotations and annotations whose ObreVia entry describes a
            // redaction. File attachments go only when hidden information is removed.
            bool remove = (hidden && subtype is "FileAttachment") || subtype == "Redact"
                || Markup.FromJson((context.Resolve(annotation["ObreVia"]) as PdfString)?.Text ?? "")?.Type == Markup.Kind.Redact;
            // Popups skip the overlap test, because they follow their parent annotation.
            if (!remove && Rect(context, annotation["Rect"]) is { } rect && subtype != "Popup")
                remove = marks.Any(mark => RedactGeometry.Overlap(rect, mark, 0.01));
            if (remove)
            {
                removed.Add(annotation);
                // Only referenced widgets are reported, because CleanForms matches field-tree
                // entries by object number.
                if (item is PdfReference leaf) { numbers.Add(leaf.Number); if (subtype == "Widget") removedWidgets.Add(leaf.Number); }
                if (annotation["Popup"] is PdfReference popup) numbers.Add(popup.Number);
            }
        }
        var kept = new PdfArray();
        foreach (var item in annotations.Items)
        {
            if (context.Resolve(item) is PdfDictionary d && removed.Contains(d)) continue;
            if (item is PdfReference r && numbers.Contains(r.Number)) continue;
            // Catches a popup that names a removed parent through Parent even if the parent's
            // Popup entry did not point to it.
            if (context.Resolve(item) is PdfDictionary parentCandidate && parentCandidate["Parent"] is PdfReference parent
                && numbers.Contains(parent.Number) && (context.Resolve(parentCandidate["Subtype"]) as PdfName)?.Value == "Popup")
            { if (item is PdfReference popupReference) numbers.Add(popupReference.Number); continue; }
            kept.Items.Add(item);
        }
        context.Removed.UnionWith(numbers);
        // Counts every dropped entry, including popups removed together with their parent.
        context.Report.AnnotationsRemoved += annotations.Count - kept.Count;
        return kept;
    }

    /// <summary>
    /// Accepts a rectangle with its corners in either order. For example, [100 50 20 10] gives
    /// edges 20, 10, 100, 50. Returns null unless there are exactly four numbers.
    /// </summary>
    private static PdfRect? Rect(RedactionContext context, PdfObject? value)
    {
        if (context.Resolve(value) is not PdfArray array || array.Count != 4) return null;
        var numbers = array.Items.Select(item => (context.Resolve(item) as PdfNumber)?.Value).ToArray();
        if (numbers.Any(v => v is null)) return null;
        return PdfRect.FromEdges(Math.Min(numbers[0]!.Value, numbers[2]!.Value), Math.Min(numbers[1]!.Value, numbers[3]!.Value),
            Math.Max(numbers[0]!.Value, numbers[2]!.Value), Math.Max(numbers[1]!.Value, numbers[3]!.Value));
    }

    /// <summary>
    /// Prunes the AcroForm field tree of widgets removed from pages, clears signed values, and
    /// drops XFA and SigFlags.
    /// </summary>
    private static void CleanForms(RedactionContext context, HashSet<int> removedWidgets)
    {
        if (context.Resolve(context.File.Trailer["Root"]) is not PdfDictionary root) return;
        var formObject = root["AcroForm"];
        if (context.Resolve(formObject) is not PdfDictionary form) return;
        var copy = form.Copy();
        var visited = new HashSet<int>();
        // Returns false to drop a node. The visited set and the depth limit of 32 stop cycles and
        // very deep trees; a node seen again is kept, not walked.
        bool KeepField(PdfObject node, int depth)
        {
            if (node is PdfReference reference)
            {
                if (removedWidgets.Contains(reference.Number))
                {
                    // A removed widget that carries a T entry is also a field, so it counts as a
                    // removed field.
                    if (context.Resolve(reference) is PdfDictionary dead && dead.ContainsKey("T")) context.Report.FieldsRemoved++;
                    return false;
                }
                if (!visited.Add(reference.Number)) return true;
            }
            if (depth > 32 || context.Resolve(node) is not PdfDictionary field) return true;
            if (context.Resolve(field["Kids"]) is PdfArray kids)
            {
                var kept = new PdfArray(kids.Items.Where(kid => KeepField(kid, depth + 1)));
                // A field that had kids but kept none is removed and excluded from the output.
                if (kept.Count == 0 && kids.Count > 0)
                {
                    // Every kid of the field went, so the field goes too.
                    if (field.ContainsKey("T")) context.Report.FieldsRemoved++;
                    if (node is PdfReference own) context.Removed.Add(own.Number);
                    return false;
                }
                // The shortened Kids array is stored only for a referenced parent. A direct parent
                // dictionary is not rewritten.
                if (kept.Count != kids.Count && node is PdfReference owner)
                {
                    var changed = Redactor.Current(context, owner).Copy();
                    changed["Kids"] = kept;
                    context.Store.Set(owner, changed);
                }
            }
            return true;
        }
        if (context.Resolve(copy["Fields"]) is PdfArray rootFields)
        {
            var fields = new PdfArray(rootFields.Items.Where(field => KeepField(field, 0)));
            copy["Fields"] = fields;
            // The calculation order loses entries that point to removed widgets.
            if (context.Resolve(copy["CO"]) is PdfArray calculationOrder)
                copy["CO"] = new PdfArray(calculationOrder.Items.Where(item =>
                    item is not PdfReference node || !removedWidgets.Contains(node.Number)));
            var seen = new HashSet<int>();
            // Walks the kept fields with its own seen set, because KeepField has already filled
            // visited. The field type is inherited from the parent when FT is absent.
            void Signatures(PdfObject node, string? inheritedType, int depth)
            {
                if (depth > 32 || node is PdfReference owner && !seen.Add(owner.Number)
                    || context.Resolve(node) is not PdfDictionary field) return;
                string? type = (context.Resolve(field["FT"]) as PdfName)?.Value ?? inheritedType;
                // Clears the value and Lock of each signed signature field, so the file no longer
                // carries signatures over content that has changed.
                if (type == "Sig" && field["V"] != null && node is PdfReference target)
                {
                    var changed = Redactor.Current(context, target).Copy();
                    changed["V"] = null;
                    changed["Lock"] = null;
                    context.Store.Set(target, changed);
                    context.Report.SignaturesRemoved++;
                }
                if (context.Resolve(Redactor.Current(context, node)["Kids"]) is PdfArray kidsArray)
                    foreach (var kid in kidsArray.Items) Signatures(kid, type, depth + 1);
            }
            foreach (var field in fields.Items) Signatures(field, null, 0);
        }
        copy["XFA"] = null;
        copy["SigFlags"] = null;
        // A form stored as its own object is replaced in place. A form held directly in the
        // catalog is written back through a changed catalog.
        if (formObject is PdfReference formReference) context.Store.Set(formReference, copy);
        else if (context.File.Trailer["Root"] is PdfReference rootReference)
        {
            var changedCatalog = Current(context, rootReference).Copy();
            changedCatalog["AcroForm"] = copy;
            context.Store.Set(rootReference, changedCatalog);
        }
    }

    private static PdfDictionary Current(RedactionContext context, PdfObject node) => context.Resolve(node) as PdfDictionary ?? new PdfDictionary();

    /// <summary>Walks the structure tree and removes the alternate text, actual text and expansion
    /// of every element whose marked content was cut or lies on a flattened page.</summary>
    private static void CleanStructure(RedactionContext context, Dictionary<int, HashSet<int>> touchedMcids, HashSet<int> flattenedPages)
    {
        // Skips the walk when no marked content was cut and no page was flattened.
        if (touchedMcids.Values.All(set => set.Count == 0) && flattenedPages.Count == 0) return;
        if (context.Resolve(context.File.Trailer["Root"]) is not PdfDictionary root || root["StructTreeRoot"] is not { } structureTree) return;
        var visited = new HashSet<int>();
        void Walk(PdfObject node, int? page, int depth)
        {
            // The depth limit of 64 and the visited set stop cycles and very deep trees.
            if (depth > 64 || node is PdfReference reference && !visited.Add(reference.Number)) return;
            if (context.Resolve(node) is PdfArray list)
            {
                foreach (var item in list.Items) Walk(item, page, depth + 1);
                return;
            }
            if (context.Resolve(node) is not PdfDictionary element) return;
            // An element's page comes from its own Pg, or else from the nearest ancestor that has
            // one.
            int? own = element["Pg"] is PdfReference ownPage ? ownPage.Number : page;
            bool dropped = false;
            var kids = context.Resolve(element["K"]);
            var items = kids is PdfArray array ? array.Items
                : kids != null ? new List<PdfObject> { element["K"]! } : new List<PdfObject>();
            foreach (var item in items)
            {
                var resolved = context.Resolve(item);
                // An integer kid is a marked-content id on the element's page. It matches when
                // that page was flattened or that id was cut there. For example, Pg object 12 with
                // K 3 matches when touchedMcids[12] contains 3.
                if (resolved is PdfNumber mcidKid)
                {
                    if (own != null && (flattenedPages.Contains(own.Value)
                        || touchedMcids.TryGetValue(own.Value, out var touched) && touched.Contains(mcidKid.Int))) dropped = true;
                }
                else if (resolved is PdfDictionary child)
                {
                    // Child elements and object references are walked. Only marked-content
                    // references are matched here, using their own Pg when present.
                    if ((context.Resolve(child["Type"]) as PdfName)?.Value != "MCR") { Walk(item, own, depth + 1); continue; }
                    int? pageNumber = child["Pg"] is PdfReference pg ? pg.Number : own;
                    if (pageNumber == null) continue;
                    if (!flattenedPages.Contains(pageNumber.Value)
                        && (context.Resolve(child["MCID"]) is not PdfNumber mcid || !touchedMcids.TryGetValue(pageNumber.Value, out var marked) || !marked.Contains(mcid.Int))) continue;
                    dropped = true;
                }
            }
            // Only referenced elements are rewritten. The text that could repeat cut content is
            // dropped, while the element itself stays.
            if (dropped && node is PdfReference held && (element.ContainsKey("Alt") || element.ContainsKey("ActualText") || element.ContainsKey("E")))
            {
                var changed = element.Copy();
                changed["Alt"] = null; changed["ActualText"] = null; changed["E"] = null;
                context.Store.Set(held, changed);
            }
        }
        if (context.Resolve(structureTree) is PdfDictionary treeRoot && treeRoot["K"] is { } top) Walk(top, null, 0);
    }

    /// <summary>
    /// Rewrites the document catalog and returns a new trailer with only Root, Info when it is
    /// kept, and ID. A missing catalog is reported as a damaged file.
    /// </summary>
    private static PdfDictionary Catalog(RedactionContext context, bool hidden)
    {
        var file = context.File;
        if (file.Trailer["Root"] is not PdfReference root || context.Resolve(root) is not PdfDictionary catalog)
            throw new PdfException(PdfError.Damaged, "No catalog.");
        var copy = catalog.Copy();
        // Perms and NeedsRendering are removed in every case.
        copy["Perms"] = null;
        copy["NeedsRendering"] = null;
        // In an encrypted document whose metadata is stored unencrypted, the metadata goes.
        bool plainMetadata = file.Security != null && context.Resolve(context.Resolve(file.Trailer["Encrypt"]) is PdfDictionary e ? e["EncryptMetadata"] : null) is PdfBoolean { Value: false };
        if (plainMetadata) copy["Metadata"] = null;
        if (hidden)
        {
            // Metadata, application data, document actions, attached files, threads and scripts go.
            foreach (var name in new[] { "Metadata", "PieceInfo", "AA", "AF", "SpiderInfo", "Threads", "Collection", "Legal" }) copy[name] = null;
            if (context.Resolve(copy["Names"]) is PdfDictionary names)
            {
                var changed = names.Copy();
                changed["JavaScript"] = null;
                changed["EmbeddedFiles"] = null;
                copy["Names"] = changed;
            }
        }
        context.Store.Set(root, copy);
        // The document information is kept unless hidden information is removed.
        var trailer = new PdfDictionary { ["Root"] = root };
        // Direct Info dictionaries are stored as new objects so the trailer can refer to them.
        if (!hidden && file.Trailer["Info"] is { } info)
            trailer["Info"] = info is PdfReference ? info : context.Store.Add(info);
        var id = context.Resolve(file.Trailer["ID"]) as PdfArray;
        // The old identifier is used only when ID is a two-element array whose first element is a
        // string.
        byte[]? old = id != null && id.Count == 2 && context.Resolve(id[0]) is PdfString original ? original.Bytes : null;
        // The old identifier is kept; otherwise a new one is made, from the old one for an encrypted file.
        trailer["ID"] = hidden || old == null ? PdfRewrite.NewId(file.Security != null ? old : null)
            : new PdfArray(new PdfObject[] { new PdfString(old, true), context.Resolve(id![1]) is PdfString current ? new PdfString(current.Bytes, true) : new PdfString(old, true) });
        return trailer;
    }

    /// <summary>
    /// A fresh file of what the new trailer reaches: nothing the session removed, no earlier
    /// revision and no leftover object comes along. With hidden information removed every
    /// dictionary is cleaned on the way. An encrypted input stays encrypted under its own
    /// Encrypt dictionary, which is written out as read.
    /// </summary>
    private static byte[] Write(RedactionContext context, PdfDictionary trailer, byte[] data, bool hidden)
    {
        var file = context.File;
        // The Encrypt dictionary is made fully direct so it can be written out without references
        // to other objects.
        var encrypt = file.Security != null ? Direct(context, file.Trailer["Encrypt"], 0) as PdfDictionary : null;
        // Metadata stays in the clear only where the input said so.
        bool encryptMetadata = context.Resolve(encrypt?["EncryptMetadata"]) is not PdfBoolean { Value: false };
        // Objects are fetched by number with generation 0 from the context's store. Removed object
        // numbers are excluded, and each dictionary passes through the filter when hidden
        // information is removed.
        return new PdfRewrite(number => context.Store.Get(new PdfReference(number, 0)))
        {
            Excluded = context.Removed.Contains,
            Filter = hidden ? dictionary => WithoutHiddenInformation(context, dictionary) : null,
        }.Write(trailer, PdfRewrite.HeaderVersion(data), file.Security, encrypt, encryptMetadata);
    }

    /// <summary>
    /// Inlines references recursively up to depth 16. Beyond that, a resolved value is returned
    /// without further copying. Entries that resolve to nothing become PdfNull, so keys and array
    /// positions are kept.
    /// </summary>
    private static PdfObject? Direct(RedactionContext context, PdfObject? value, int depth)
    {
        value = context.Resolve(value);
        if (depth > 16) return value;
        if (value is PdfArray a) return new PdfArray(a.Items.Select(item => Direct(context, item, depth + 1) ?? PdfNull.Instance));
        if (value is PdfDictionary d)
        {
            var copy = new PdfDictionary();
            foreach (var (key, v) in d.Entries) copy[key] = Direct(context, v, depth + 1) ?? PdfNull.Instance;
            return copy;
        }
        return value;
    }

    /// <summary>Drops metadata, thumbnails, additional actions and script or launch actions from a
    /// dictionary.</summary>
    private static PdfDictionary WithoutHiddenInformation(RedactionContext context, PdfDictionary dictionary)
    {
        // Article beads (B) are dropped only from pages. Actions count as script actions when
        // their S is JavaScript or Launch.
        string[] droppedKeys = ["Metadata", "PieceInfo", "LastModified", "AA", "AF", "Thumb"];
        bool page = (context.Resolve(dictionary["Type"]) as PdfName)?.Value == "Page";
        bool Script(PdfObject? value) => context.Resolve(value) is PdfDictionary action
            && context.Resolve(action["S"]) is PdfName name && name.Value is "JavaScript" or "Launch";
        // Returns the same instance when nothing would change, so the writer does not copy every
        // dictionary. Any Next array, however, always leads to a copy.
        if (!droppedKeys.Any(dictionary.ContainsKey) && !(page && dictionary.ContainsKey("B")) && !Script(dictionary["A"]) && !Script(dictionary["OpenAction"]) && !Script(dictionary["Next"]) && context.Resolve(dictionary["Next"]) is not PdfArray) return dictionary;
        var copy = dictionary.Copy();
        foreach (var name in droppedKeys) copy[name] = null;
        if (page) copy["B"] = null;
        foreach (var name in new[] { "A", "OpenAction" }) if (Script(copy[name])) copy[name] = null;
        if (Script(copy["Next"])) copy["Next"] = null;
        else if (context.Resolve(copy["Next"]) is PdfArray actions)
            copy["Next"] = new PdfArray(actions.Items.Where(item => !Script(item)));
        return copy;
    }

    /// <summary>Reads the output back and returns the pages on which a character other than
    /// whitespace still lies under a mark.</summary>
    private static HashSet<int> Check(byte[] output, string? password, Dictionary<int, IReadOnlyList<PdfRect>> marks, int pageCount)
    {
        PdfDocument result;
        // An unreadable output fails the redaction outright instead of leading to another attempt.
        try { result = new PdfDocument(output, password); }
        catch (PdfException failure) { throw new RedactionException(RedactionException.Reason.Failed, "The redacted copy cannot be read: " + failure.Message); }
        var pages = new HashSet<int>();
        using (result)
        {
            if (result.PageCount != pageCount) throw new RedactionException(RedactionException.Reason.Failed, "The redacted copy has another number of pages.");
            foreach (var (number, rects) in marks)
                if (result.WithPage(number, page =>
                {
                    var text = page.Text;
                    // A page without a text page counts as clean.
                    if (text == 0) return false;
                    for (int count = Native.FPDFText_CountChars(text), index = 0; index < count; index++)
                        if (Native.FPDFText_IsGenerated(text, index) == 0)
                        {
                            uint scalar = Native.FPDFText_GetUnicode(text, index);
                            // Tab, line feed, carriage return, space, no-break space, line and
                            // paragraph separators and ideographic space are ignored, since they
                            // show nothing.
                            bool whitespace = scalar is 0x9 or 0xa or 0xd or 0x20 or 0xa0 or 0x2028 or 0x2029 or 0x3000;
                            if (!whitespace && Touches(text, index, rects)) return true;
                        }
                    return false;
                })) pages.Add(number);
        }
        return pages;
    }

    /// <summary>Whether the middle half of a character's box overlaps a mark. An empty box is
    /// replaced by the loose box of the character.</summary>
    internal static unsafe bool Touches(nint text, int i, IReadOnlyList<PdfRect> marks)
    {
        double left, right, bottom, top;
        // A character with no box cannot be tested and counts as clear.
        if (Native.FPDFText_GetCharBox(text, i, &left, &right, &bottom, &top) == 0) return false;
        var box = PdfRect.FromEdges(Math.Min(left, right), Math.Min(bottom, top), Math.Max(left, right), Math.Max(bottom, top));
        if (box.Width <= 0 || box.Height <= 0)
        {
            FS_RECTF loose;
            if (Native.FPDFText_GetLooseCharBox(text, i, &loose) != 0)
                box = PdfRect.FromEdges(Math.Min(loose.Left, loose.Right), Math.Min(loose.Bottom, loose.Top), Math.Max(loose.Left, loose.Right), Math.Max(loose.Bottom, loose.Top));
        }
        // Only the middle half of the box in each direction is tested. For example, a box at
        // 100,200 of 8 by 12 gives a probe at 102,203 of 4 by 6, so a glyph that only grazes a
        // mark with its edge does not count.
        var probe = new PdfRect(box.X + box.Width * 0.25, box.Y + box.Height * 0.25, box.Width * 0.5, box.Height * 0.5);
        foreach (var mark in marks)
        {
            // A mark larger than a point is shrunk by half a point on each side, so a character
            // just beside it does not count.
            var area = mark.Width > 1 && mark.Height > 1 ? mark.Inset(0.5, 0.5) : mark;
            // The overlap test is strict, so a probe that only touches a mark's edge does not
            // count.
            if (probe.MinX < area.MaxX && area.MinX < probe.MaxX && probe.MinY < area.MaxY && area.MinY < probe.MaxY) return true;
            // A probe with zero width or height can never pass the strict test, so it counts when
            // its origin lies inside the area.
            if (probe.Width == 0 || probe.Height == 0) { if (area.Contains(probe.Origin)) return true; }
        }
        return false;
    }
}
