/*
 * Builds a redacted copy of a PDF as a complete new file rather than an update. Annotations, form
 * fields and catalog entries are pruned from the source document, while each marked page takes its
 * content streams, and only the resources they name, from a flattened version of the same
 * document. The Writer records every edit as an object-number override in _changes and every
 * dropped object in _removed. Each step reads what the earlier ones recorded, so
 * RemoveAnnotations, CleanPages, CleanCatalog and Serialize must run in that order. Serialize
 * walks references from the catalog and document info, cleaning each object it reaches, so
 * anything no longer linked is left out. An encrypted source's objects are re-encrypted with its
 * own security handler.
 */
using ObreVia.Engine.Objects;
using System.Security.Cryptography;
using System.Text;
namespace ObreVia.Engine.Redaction;

internal static class RedactedCopy {
    /// <summary>
    /// Opens the flattened bytes with the source's password. Page indexes in marks are zero-based
    /// and are matched by position against both files' page lists.
    /// </summary>
    public static byte[] Write(PdfFile source, byte[] flattened, string password, IReadOnlyDictionary<int, List<PdfRect>> marks, bool removeHiddenInformation)
        => new Writer(source, PdfFile.Open(flattened, password, true), marks, removeHiddenInformation).Write();

    private sealed class Writer {
        /// <summary>
        /// The document being redacted, and the flattened copy whose page contents and resources
        /// replace those of marked pages.
        /// </summary>
        PdfFile source, flat;
        /// <summary>
        /// Redaction rectangles keyed by zero-based page index. A page with an entry counts as
        /// redacted even when its list is empty.
        /// </summary>
        IReadOnlyDictionary<int, List<PdfRect>> marks;
        bool removeHidden;
        /// <summary>
        /// Security handler and inlined encryption dictionary of the source. Both are null when the
        /// source is not encrypted.
        /// </summary>
        readonly StandardSecurity? _security;
        readonly PdfDictionary? _encryption;
        /// <summary>
        /// Next unused object number for objects created by Add and Import. It starts above every
        /// number the source uses, so new objects never take an existing number.
        /// </summary>
        int _nextNumber;
        /// <summary>
        /// Maps flattened-file object numbers to their new references, so an object shared by
        /// several imports is copied once and reference cycles end.
        /// </summary>
        readonly Dictionary<int, PdfReference> _imported;
        /// <summary>
        /// Replacement objects by number. Get and Resolve read these before the source, so later
        /// steps see earlier edits.
        /// </summary>
        readonly Dictionary<int, PdfObject> _changes;
        /// <summary>
        /// Object numbers that must not be written. Serialize skips them, and Clean drops every
        /// reference to them.
        /// </summary>
        readonly HashSet<int> _removed;
        /// <summary>
        /// Set by CleanCatalog when a structure tree was dropped, and read later, during Serialize,
        /// to strip SE entries.
        /// </summary>
        bool _structureRemoved;

        public Writer(PdfFile file, PdfFile flat, IReadOnlyDictionary<int, List<PdfRect>> marks, bool removeHiddenInformation) {
            source = file;
            this.flat = flat;
            this.marks = marks;
            removeHidden = removeHiddenInformation;
            _security = source.Security;
            // The encryption dictionary is written as one standalone object that the reference
            // walk in Serialize never reaches, so its indirect values are resolved into it here.
            _encryption = source.Security == null ? null : Inline(source, source.Resolve(source.Trailer["Encrypt"]) as PdfDictionary);
            // Example: entries up to 40 and a trailer Size of 45 give max(40, 44) + 1 = 45.
            // Without Size the fallback 1 gives 0, so only the entries count.
            _nextNumber = Math.Max(source.Entries.Count == 0 ? 0 : source.Entries.Keys.Max(), ((source.Trailer["Size"] as PdfNumber)?.Int ?? 1) - 1) + 1;
            _imported = new();
            _changes = new();
            _removed = new();
        }

        /// <summary>
        /// Returns a deep copy with references replaced by the objects they point to. Referenced
        /// streams and unresolvable references become null, and a reference met at depth eight or
        /// more is kept as a reference.
        /// </summary>
        static PdfDictionary? Inline(PdfFile file, PdfDictionary? dictionary) {
            if (dictionary == null) return null;
            PdfDictionary result = new();
            foreach (var (key, value) in dictionary.Entries) result[key] = InlineValue(value, 0);
            return result;

            PdfObject InlineValue(PdfObject value, int depth) {
                switch (value) {
                case PdfReference when depth < 8:
                    PdfObject? resolved = file.Resolve(value);
                    return resolved == null || resolved is PdfStream ? PdfNull.Instance : InlineValue(resolved, depth + 1);
                case PdfArray array:
                    return new PdfArray(array.Items.Select(item => InlineValue(item, depth + 1)));
                case PdfDictionary child:
                    return RedactedCopy.Writer.Inline(file, child)!;
                default:
                    return value;
                }
            }
        }

        /// <summary>
        /// Current view of an object: the override in _changes if there is one, otherwise the
        /// source object.
        /// </summary>
        PdfObject? Get(PdfReference reference) => _changes.TryGetValue(reference.Number, out PdfObject? changed) ? changed : source.Get(reference);

        /// <summary>
        /// Follows a reference chain through Get for at most 32 hops. A chain still unresolved
        /// after that, such as a cycle, yields null.
        /// </summary>
        PdfObject? Resolve(PdfObject? value) {
            for (var depth = 0; value is PdfReference reference && depth < 32; depth++) value = Get(reference);
            return value is PdfReference ? null : value;
        }

        /// <summary>
        /// RemoveAnnotations fills _removed, CleanPages and CleanCatalog prune against it and store
        /// overrides, and Serialize writes the result.
        /// </summary>
        public byte[] Write() {
            var pages = source.Pages();
            RemoveAnnotations(pages);
            CleanPages(pages);
            CleanCatalog();
            return Serialize();
        }

        static string? Subtype(PdfDictionary annotation) => (annotation["Subtype"] as PdfName)?.Value;

        /// <summary>
        /// A rectangle with positive size must intersect a mark. A degenerate rectangle counts only
        /// if its center lies inside a mark, and an annotation without a rectangle never counts.
        /// </summary>
        bool OverMark(PdfDictionary annotation, List<PdfRect> rects) {
            if (RedactionMarks.RectOf(source, annotation) is not { } rect || rect.Width <= 0 || rect.Height <= 0)
                return RedactionMarks.RectOf(source, annotation)?.Center is { } center && rects.Any(mark => mark.Contains(center));
            return rects.Any(mark => mark.Intersects(rect));
        }

        /// <summary>
        /// Collects the object numbers of annotations to drop. Only indirect annotations are judged
        /// here; direct ones are filtered in CleanPages.
        /// </summary>
        void RemoveAnnotations(List<PdfReference> pages) {
            HashSet<PdfReference> widgets = new();
            for (var index = 0; index < pages.Count; index++) {
                marks.TryGetValue(index, out List<PdfRect>? rects);
                foreach (var (value, annotation) in Annotations(pages[index])) {
                    if (value is not PdfReference reference) continue;
                    bool over = rects != null && OverMark(annotation, rects);
                    // File attachments go only when hidden information is removed; signature
                    // widgets always go.
                    bool attachment = removeHidden && Subtype(annotation) == "FileAttachment";
                    bool signatureWidget = Subtype(annotation) == "Widget" && FieldType(annotation) == "Sig";
                    if (!RedactionMarks.IsMark(annotation) && !over && !attachment && !signatureWidget) continue;
                    _removed.Add(reference.Number);
                    // A widget with no T of its own but with a Parent reference is one kid of a
                    // field, so the parent field is queued. Otherwise the widget is itself the
                    // field.
                    if (Subtype(annotation) == "Widget") widgets.Add(annotation["T"] == null && annotation["Parent"] is PdfReference parent ? parent : reference);
                }
            }
            // Dropping a field also drops all of its indirect kid widgets, including ones on other
            // pages or not over any mark.
            foreach (PdfReference widget in widgets) {
                _removed.Add(widget.Number);
                if (Resolve(widget) is PdfDictionary field && Resolve(field["Kids"]) is PdfArray kids)
                    foreach (PdfReference kid in kids.Items.OfType<PdfReference>()) _removed.Add(kid.Number);
            }
            // Repeats until a pass adds nothing, for at most 16 passes, because popups and replies
            // chain: a reply to a reply of a removed note is caught only on the pass after its
            // target was added.
            for (var pass = 0; pass < 16; pass++) {
                var changed = false;
                foreach (PdfReference page in pages)
                    foreach (var (value, annotation) in Annotations(page)) {
                        if (value is not PdfReference reference) continue;
                        // The popup of a removed annotation is removed too. changed turns true
                        // only when a number is new to the set.
                        if (_removed.Contains(reference.Number)) { if (annotation["Popup"] is PdfReference popupReference) changed |= _removed.Add(popupReference.Number); continue; }
                        // Popups whose Parent was removed and replies whose IRT target was removed
                        // are added as well.
                        bool popup = annotation["Parent"] is PdfReference parent && Subtype(annotation) == "Popup" && _removed.Contains(parent.Number);
                        bool reply = annotation["IRT"] is PdfReference target && _removed.Contains(target.Number);
                        if (popup || reply) changed |= _removed.Add(reference.Number);
                    }
                if (!changed) break;
            }
        }

        /// <summary>
        /// Walks up the Parent chain, at most 16 levels, because FT may be inherited. Returns the
        /// first field type found, or null.
        /// </summary>
        string? FieldType(PdfDictionary? field) {
            for (var depth = 0; depth < 16 && field != null; depth++) {
                if (field["FT"] is PdfName value) return value.Value;
                field = Resolve(field["Parent"]) as PdfDictionary;
            }
            return null;
        }

        /// <summary>
        /// Yields the raw array entry, needed to tell references from direct dictionaries, together
        /// with the resolved dictionary. Entries that don't resolve to a dictionary are skipped.
        /// </summary>
        IEnumerable<(PdfObject Value, PdfDictionary Annotation)> Annotations(PdfReference page) {
            if (Resolve(page) is PdfDictionary pageObject && Resolve(pageObject["Annots"]) is PdfArray annots) {
                foreach (PdfObject value in annots.Items) if (Resolve(value) is PdfDictionary annotation) yield return (value, annotation);
            }
        }

        /// <summary>
        /// Stores every page as an override. All pages lose removed annotations, and marked pages
        /// take the flattened page's content and resources.
        /// </summary>
        void CleanPages(List<PdfReference> pages) {
            List<PdfReference> flatPages = flat.Pages();
            // Pages are paired by index, so with unequal counts a mark could land on the wrong
            // page.
            if (flatPages.Count != pages.Count) throw new RedactionNotSafeException("The redacted pages do not match the document's.");
            for (var index = 0; index < pages.Count; index++) {
                // Starts from the source page, not from an override. A page that isn't a
                // dictionary is left as it is.
                if (source.Get(pages[index]) is not PdfDictionary original) continue;
                PdfDictionary page = original.Copy();
                bool changed = marks.TryGetValue(index, out List<PdfRect>? rects);
                if (Resolve(page["Annots"]) is PdfArray annots) {
                    List<PdfObject> kept = new();
                    foreach (PdfObject annotation in annots.Items) {
                        if (annotation is PdfReference reference && _removed.Contains(reference.Number)) continue;
                        // Indirect entries were judged in RemoveAnnotations and stay unless
                        // removed. Direct entries are dropped if they are marks or, on a marked
                        // page, lie over a mark. Entries that don't resolve to a dictionary are
                        // dropped.
                        if (Resolve(annotation) is PdfDictionary value && (annotation is PdfReference || (!RedactionMarks.IsMark(value) && !(changed && OverMark(value, rects!))))) kept.Add(annotation);
                    }
                    // An empty result removes the Annots key instead of writing an empty array.
                    page["Annots"] = kept.Count > 0 ? new PdfArray(kept) : null;
                }
                if (changed) {
                    if (flat.Get(flatPages[index]) is not PdfDictionary flatPage) throw new RedactionNotSafeException("A redacted page is missing.");
                    page["Contents"] = ImportedContents(flatPage);
                    page["Resources"] = UsedResources(flatPage);
                    // Thumbnail, private data, metadata, structure link and transparency group all
                    // belong to the content being replaced, so they go with it.
                    foreach (string key in new[] { "Thumb", "PieceInfo", "Metadata", "StructParents", "Group" }) page[key] = null;
                }
                // Thumbnails and article beads go whenever hidden information is removed, on every
                // page.
                if (removeHidden) {
                    page["Thumb"] = null;
                    page["B"] = null;
                }
                _changes[pages[index].Number] = page;
            }
        }

        /// <summary>
        /// Each flattened content stream becomes a new indirect object, and Contents is always
        /// written as an array of their references. A page with no stream is refused rather than
        /// written blank.
        /// </summary>
        PdfObject ImportedContents(PdfDictionary redacted) {
            List<PdfStream> streams = Streams(redacted);
            if (streams.Count == 0) throw new RedactionNotSafeException("A redacted page has no content.");
            return new PdfArray(streams.Select(stream => (PdfObject)Add(Import(stream))));
        }

        /// <summary>
        /// The flattened page's Contents may be one stream or an array of them; any item that isn't
        /// a stream is dropped.
        /// </summary>
        List<PdfStream> Streams(PdfDictionary redacted) {
            PdfObject? contents = flat.Resolve(redacted["Contents"]);
            IEnumerable<PdfObject?> values = contents is PdfArray array ? array.Items.Select(flat.Resolve) : new[] { contents };
            return values.OfType<PdfStream>().ToList();
        }

        /// <summary>
        /// Keeps, in each resource category such as Font or XObject, only the entries whose names
        /// occur in the page's content streams. An imported XObject keeps its own Resources,
        /// because Import copies its whole dictionary. Example: content naming F1, with fonts F1
        /// and F2, yields a Font category holding only F1.
        /// </summary>
        PdfDictionary UsedResources(PdfDictionary redacted) {
            HashSet<string> used = ContentNames(redacted);
            PdfDictionary inherited = flat.Resolve(flat.Inherited(redacted, "Resources")) as PdfDictionary ?? new PdfDictionary();
            PdfDictionary required = new();
            foreach (var (key, value) in inherited.Entries) {
                // ProcSet is an array of names rather than a name-keyed category, so it is copied
                // whole.
                if (key == "ProcSet") { required[key] = Import(value); continue; }
                if (flat.Resolve(value) is not PdfDictionary category) continue;
                PdfDictionary selected = new();
                // Categories that aren't dictionaries, or that keep no used entry, are left out.
                foreach (var (name, item) in category.Entries) if (used.Contains(name)) selected[name] = Import(item);
                if (selected.Count > 0) required[key] = selected;
            }
            return required;
        }

        PdfReference Add(PdfObject value) {
            var reference = new PdfReference(_nextNumber++, 0);
            _changes[reference.Number] = value;
            return reference;
        }

        /// <summary>
        /// Deep-copies a value from the flattened file into the output's numbering. Each flattened
        /// object gets exactly one new number.
        /// </summary>
        PdfObject Import(PdfObject value) {
            switch (value) {
            case PdfReference reference:
                if (_imported.TryGetValue(reference.Number, out PdfReference? copy)) return copy;
                PdfReference target = new(_nextNumber++, 0);
                // The mapping is stored before the recursive copy, so a cycle back to this object
                // reuses the new reference instead of looping.
                _imported[reference.Number] = target;
                _changes[target.Number] = Import(flat.Get(reference) ?? PdfNull.Instance);
                return target;
            case PdfArray array:
                return new PdfArray(array.Items.Select(Import));
            case PdfDictionary dictionary:
                return ImportDictionary(dictionary);
            case PdfStream stream:
                PdfDictionary streamDictionary = ImportDictionary(stream.Dictionary);
                streamDictionary["Length"] = null;
                return new PdfStream(streamDictionary, stream.Data);
            default:
                return value;
            }
        }

        /// <summary>
        /// Parent and P point back into the flattened page tree. Importing them would drag the
        /// flattened document's pages into the output.
        /// </summary>
        PdfDictionary ImportDictionary(PdfDictionary dictionary) {
            PdfDictionary result = new();
            foreach (var (key, value) in dictionary.Entries)
                if (key is not ("Parent" or "P" or "Length")) result[key] = Import(value);
            return result;
        }

        /// <summary>
        /// Parses each decoded content stream as a sequence of objects and records every name met.
        /// A parse failure becomes a RedactionNotSafeException instead of yielding an incomplete
        /// set.
        /// </summary>
        HashSet<string> ContentNames(PdfDictionary redacted) {
            HashSet<string> names = new(StringComparer.Ordinal);
            foreach (PdfStream stream in Streams(redacted)) {
                PdfParser parser = new(flat.Decoded(stream), 0);
                try {
                    while (true) {
                        parser.SkipWhitespace();
                        if (parser.Position >= parser.Length) break;
                        Collect(parser.Read(), names);
                    }
                } catch (FormatException error) {
                    throw new RedactionNotSafeException($"A redacted page's content could not be read: {error.Message}");
                }
            }
            return names;
        }

        /// <summary>
        /// Names nested in arrays and dictionaries count too, at any depth.
        /// </summary>
        static void Collect(PdfObject value, HashSet<string> names) {
            switch (value) {
            case PdfName name: names.Add(name.Value); break;
            case PdfArray array: foreach (PdfObject item in array.Items) Collect(item, names); break;
            case PdfDictionary dictionary: foreach (var (_, item) in dictionary.Entries) Collect(item, names); break;
            }
        }

        /// <summary>
        /// Any mark drops the structure tree and tagged-PDF flags, since they can refer to content
        /// that was replaced. Perms goes in every case, because signature widgets and values are
        /// stripped.
        /// </summary>
        void CleanCatalog() {
            // Without a Root reference that resolves to a dictionary, the file is treated as
            // damaged.
            if (source.Trailer["Root"] is not PdfReference root || Get(root) is not PdfDictionary original) throw new PdfException(PdfError.Damaged);
            PdfDictionary catalog = original.Copy();
            if (marks.Count > 0) { _structureRemoved = catalog["StructTreeRoot"] != null; catalog["StructTreeRoot"] = null; catalog["MarkInfo"] = null; catalog["NeedsRendering"] = null; }
            catalog["Perms"] = null;
            if (removeHidden) {
                catalog["Metadata"] = null;
                catalog["PieceInfo"] = null;
                foreach (string key in new[] { "AF", "Threads", "Collection", "AA" }) catalog[key] = null;
                // Only a JavaScript or Launch action dictionary is dropped; a destination array
                // stays.
                if (Resolve(catalog["OpenAction"]) is PdfDictionary action && IsRiskyAction(action)) catalog["OpenAction"] = null;
                PdfObject? names = catalog["Names"];
                // The Names dictionary is edited where it lives: through an override if it is
                // indirect, or in the catalog if it is direct.
                if (names is PdfReference reference) {
                    if (Get(reference) is PdfDictionary value) _changes[reference.Number] = WithoutRiskyNames(value);
                } else if (names is PdfDictionary direct) catalog["Names"] = WithoutRiskyNames(direct);
            }
            // The form is cleaned whether or not hidden information is removed, so that removed
            // widgets also leave the field tree.
            PdfObject? form = catalog["AcroForm"];
            if (form is PdfReference formReference) {
                if (Get(formReference) is PdfDictionary value) _changes[formReference.Number] = CleanForm(value);
            } else if (form is PdfDictionary formDictionary) catalog["AcroForm"] = CleanForm(formDictionary);
            _changes[root.Number] = catalog;
        }

        /// <summary>
        /// Drops the embedded-file and JavaScript name trees and keeps the others.
        /// </summary>
        static PdfDictionary WithoutRiskyNames(PdfDictionary names) {
            PdfDictionary result = names.Copy();
            result["EmbeddedFiles"] = null;
            result["JavaScript"] = null;
            return result;
        }

        static bool IsRiskyAction(PdfDictionary action) => (action["S"] as PdfName)?.Value is "JavaScript" or "Launch";

        /// <summary>
        /// Recognizes a signature value by its Type, or otherwise by a ByteRange together with a
        /// string Contents.
        /// </summary>
        static bool IsSignatureValue(PdfDictionary dictionary) {
            string? type = (dictionary["Type"] as PdfName)?.Value;
            return type is "Sig" or "DocTimeStamp"
                || (dictionary["ByteRange"] != null && dictionary["Contents"] is PdfString);
        }

        /// <summary>
        /// XFA and SigFlags always go. Fields loses removed fields, and the calculation order CO
        /// loses references to them.
        /// </summary>
        PdfDictionary CleanForm(PdfDictionary original) {
            PdfDictionary form = original.Copy();
            form["XFA"] = null;
            form["SigFlags"] = null;
            if (Resolve(form["Fields"]) is PdfArray fields) form["Fields"] = KeptFields(fields, 0);
            if (Resolve(form["CO"]) is PdfArray calc) form["CO"] = new PdfArray(calc.Items.Where(item => item is not PdfReference reference || !_removed.Contains(reference.Number)));
            return form;
        }

        /// <summary>
        /// Filters a field array recursively, at most 32 levels deep. Example: a field with three
        /// kids that loses one gets a trimmed copy with two; if indirect, the copy replaces it
        /// through _changes and its reference stays, and if direct, the copy is kept inline. A
        /// field that loses all its kids is dropped, and added to _removed when indirect so other
        /// references to it vanish on output.
        /// </summary>
        PdfArray KeptFields(PdfArray fields, int depth) {
            List<PdfObject> result = new();
            foreach (PdfObject value in fields.Items) {
                if (value is PdfReference reference && _removed.Contains(reference.Number)) continue;
                if (Resolve(value) is not PdfDictionary field) continue;
                if (depth < 32 && Resolve(field["Kids"]) is PdfArray kids && kids.Count > 0) {
                    PdfArray kept = KeptFields(kids, depth + 1);
                    if (kept.Count == 0) { if (value is PdfReference parent) _removed.Add(parent.Number); continue; }
                    if (kept.Count != kids.Count) { PdfDictionary trimmed = field.Copy(); trimmed["Kids"] = kept; if (value is PdfReference changedParent) _changes[changedParent.Number] = trimmed; else { result.Add(trimmed); continue; } }
                }
                result.Add(value);
            }
            return new PdfArray(result);
        }

        /// <summary>
        /// Applied to each object as Serialize writes it. It returns null for a value that must
        /// vanish, and callers then omit that value: references to removed objects and, with
        /// removeHidden, JavaScript or Launch actions, whether referenced or direct.
        /// </summary>
        PdfObject? Clean(PdfObject value) {
            switch (value) {
            case PdfReference reference:
                if (_removed.Contains(reference.Number)) return null;
                if (removeHidden && Resolve(reference) is PdfDictionary action && IsRiskyAction(action)) return null;
                return reference;
            case PdfArray array:
                return new PdfArray(array.Items.Select(Clean).OfType<PdfObject>());
            case PdfDictionary dictionary:
                if (removeHidden && IsRiskyAction(dictionary)) return null;
                return CleanDictionary(dictionary);
            case PdfStream stream:
                PdfDictionary streamDictionary = CleanDictionary(stream.Dictionary);
                streamDictionary["Length"] = null;
                return new PdfStream(streamDictionary, stream.Data);
            default:
                return value;
            }
        }

        /// <summary>
        /// Drops hidden-information keys when asked, signature values under V, SE links once the
        /// structure tree is gone, and every entry whose cleaned value is null.
        /// </summary>
        PdfDictionary CleanDictionary(PdfDictionary dictionary) {
            PdfDictionary result = new();
            foreach (var (key, value) in dictionary.Entries) {
                if (removeHidden && key is "Metadata" or "PieceInfo" or "Thumb" or "AA" or "AF") continue;
                if (key == "V" && Resolve(value) is PdfDictionary sig && IsSignatureValue(sig)) continue;
                if (_structureRemoved && key == "SE") continue; // the removed structural path
                if (Clean(value) is { } cleaned) result[key] = cleaned;
            }
            return result;
        }

        /// <summary>
        /// Pushes every reference inside a value, including those in a stream's dictionary, onto
        /// the work stack.
        /// </summary>
        static void References(PdfObject value, Stack<PdfReference> into) {
            switch (value) {
            case PdfReference reference: into.Push(reference); break;
            case PdfArray array: foreach (PdfObject item in array.Items) References(item, into); break;
            case PdfDictionary dictionary: foreach (var (_, item) in dictionary.Entries) References(item, into); break;
            case PdfStream stream: References(stream.Dictionary, into); break;
            }
        }

        /// <summary>
        /// Only objects reachable from Root and, unless hidden information is removed, from Info
        /// are written, so replaced contents and unlinked objects drop out.
        /// </summary>
        byte[] Serialize() {
            PdfDictionary trailer = source.Trailer;
            SortedDictionary<int, (PdfObject Value, int Generation)> objects = new();
            Stack<PdfReference> pending = new();
            pending.Push((PdfReference)trailer["Root"]!);
            // A direct Info dictionary is cleaned here, because the walk cleans only indirect
            // objects.
            PdfObject? info = removeHidden ? null : trailer["Info"];
            if (info is not null and not PdfReference) info = Clean(info);
            if (info is not null) References(info, pending);
            while (pending.Count > 0) {
                PdfReference reference = pending.Pop();
                // Each number is written once. Removed numbers and references that resolve to
                // nothing are skipped.
                if (objects.ContainsKey(reference.Number) || _removed.Contains(reference.Number)) continue;
                if (Get(reference) is not { } value) continue;
                // Source objects keep their generation; objects made by Add and Import are
                // generation 0.
                int generation = source.Entries.TryGetValue(reference.Number, out PdfFile.Entry entry) ? entry.Generation : reference.Generation;
                // A top-level value that Clean rejects, such as a risky action, is written as
                // null, so references to it still resolve.
                PdfObject cleaned = Clean(value) ?? PdfNull.Instance;
                objects[reference.Number] = (cleaned, generation);
                // References are taken from the cleaned value, so links that Clean dropped pull
                // nothing in.
                References(cleaned, pending);
            }
            PdfReference? encryptReference = null;
            // The encryption dictionary takes the number after the highest written object.
            if (_security != null && _encryption != null) {
                encryptReference = new PdfReference(objects.Count == 0 ? 1 : objects.Keys.Max() + 1, 0);
                objects[encryptReference.Number] = (_encryption, 0);
            }
            MemoryStream output = new();
            // Keeps up to eight header bytes from the source, such as %PDF-1.7. Anything not
            // starting with %PDF- falls back to %PDF-1.7.
            string version = Encoding.ASCII.GetString(source.Data.Span.Slice(source.HeaderOffset, Math.Min(8, source.Data.Length - source.HeaderOffset)));
            if (!version.StartsWith("%PDF-", StringComparison.Ordinal)) version = "%PDF-1.7";
            PdfSerializer.Ascii(output, version + "\n");
            // A comment of high bytes marks the file as binary, as the PDF format recommends.
            output.Write(new byte[] { (byte)'%', 0xE2, 0xE3, 0xCF, 0xD3, 0x0A });
            Dictionary<int, long> offsets = new();
            // Objects come out in ascending number, and each offset is recorded for the
            // cross-reference table before its object is written.
            foreach (var (number, (value, generation)) in objects) {
                offsets[number] = output.Position;
                PdfSerializer.Ascii(output, $"{number} {generation} obj\n");
                bool isEncryptDictionary = encryptReference != null && number == encryptReference.Number;
                // Everything but the encryption dictionary is encrypted under its own number and
                // generation.
                PdfSerializer.Write(output, isEncryptDictionary ? value! : Encrypted(value, number, generation));
                PdfSerializer.Ascii(output, "\nendobj\n");
            }
            long xref = output.Position;
            // Object 0 heads the free list with generation 65535. Each entry must be exactly 20
            // bytes, hence the CR LF.
            PdfSerializer.Ascii(output, "xref\n0 1\n0000000000 65535 f\r\n");
            // Written numbers need not be consecutive, so the table has one subsection per run.
            foreach (var (first, count) in Runs(objects.Keys)) {
                PdfSerializer.Ascii(output, $"{first} {count}\n");
                for (int number = first; number < first + count; number++) PdfSerializer.Ascii(output, $"{offsets[number]:D10} {objects[number].Generation:D5} n\r\n");
            }
            // Size is one past the highest number written.
            PdfDictionary newTrailer = new() { ["Size"] = new PdfNumber(objects.Count == 0 ? 1 : objects.Keys.Max() + 1), ["Root"] = trailer["Root"]! };
            if (info is not null) newTrailer["Info"] = info;
            if (encryptReference != null) newTrailer["Encrypt"] = encryptReference;
            // A fresh ID replaces the old one only for an unencrypted file with hidden information
            // removed. An encrypted file keeps its ID, since the standard security handler can use
            // it in key derivation. Otherwise the source ID, or else the flattened file's, is
            // kept.
            if (removeHidden && encryptReference == null) newTrailer["ID"] = NewId(); else if ((trailer["ID"] ?? flat.Trailer["ID"]) is { } id) newTrailer["ID"] = id;
            PdfSerializer.Ascii(output, "trailer\n");
            PdfSerializer.Write(output, newTrailer);
            PdfSerializer.Ascii(output, $"\nstartxref\n{xref}\n%%EOF\n");
            return output.ToArray();
        }

        static PdfArray NewId() => new(new PdfObject[] { new PdfString(RandomNumberGenerator.GetBytes(16), true), new PdfString(RandomNumberGenerator.GetBytes(16), true) });

        /// <summary>
        /// Groups ascending numbers into consecutive runs. Example: 1, 2, 3, 7, 8 gives (1, 3) and
        /// (7, 2).
        /// </summary>
        static IEnumerable<(int FirstNumber, int Count)> Runs(IEnumerable<int> numbers) {
            int start = -1, length = 0;
            foreach (int number in numbers) {
                if (length > 0 && number == start + length) { length++; continue; }
                if (length > 0) yield return (start, length);
                start = number;
                length = 1;
            }
            if (length > 0) yield return (start, length);
        }

        /// <summary>
        /// Re-encrypts every string and stream with the source security handler, keyed by object
        /// number and generation. Values pass through unchanged when the source is not encrypted.
        /// </summary>
        PdfObject Encrypted(PdfObject value, int number, int generation) {
            StandardSecurity? security = _security; if (security == null) return value;
            switch (value) {
            case PdfString text: return new PdfString(security.EncryptString(text.Bytes, number, generation), text.IsHex);
            case PdfArray array: return new PdfArray(array.Items.Select(item => Encrypted(item, number, generation)));
            case PdfDictionary dictionary:
                string? type = (dictionary["Type"] as PdfName)?.Value;
                bool sig = type is "Sig" or "DocTimeStamp";
                PdfDictionary result = new();
                // The Contents of a signature or timestamp dictionary stays unencrypted, as the
                // PDF standard requires.
                foreach (var (key, item) in dictionary.Entries) result[key] = sig && key == "Contents" ? item : Encrypted(item, number, generation);
                return result;
            // Strings in the stream dictionary are encrypted, and the data is encrypted as a
            // whole.
            case PdfStream stream: return new PdfStream((PdfDictionary)Encrypted(stream.Dictionary, number, generation), security.EncryptStream(stream.Data, number, generation));
            default: return value;
            }
        }
    }
}
