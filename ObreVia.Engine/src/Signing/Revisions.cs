using ObreVia.Engine.Objects;

namespace ObreVia.Engine.Signing;

/// <summary>
/// Comparison of a document and one of its signed revisions. The difference between
/// them is what a signature was granted to permit: a form being filled, an annotation
/// being added, or the document being changed while the signature is assumed to
/// cover it.
///
/// <para>What differs decides, and nothing is reported as permitted by default.</para>
///
/// <para>The levels are validation, filling, annotating and other. A revision the
/// comparison could not read rates <c>Unknown</c>.</para>
/// </summary>
public static class Revisions
{
    private const int Validation = 1;
    private const int Filling = 2;
    private const int Annotating = 3;
    private const int Other = 4;

    /// <summary>
    /// The state of the document against an earlier one of its signed forms:
    /// <paramref name="signedLength"/>, the byte length of the document as its
    /// signature was computed (where its second byte range ends). A level of change
    /// above <paramref name="certification"/> rates <c>Invalidated</c>.
    /// </summary>
    public static SignatureInfo.ChangeState Changes(byte[] pdf, long signedLength, string password, SignatureInfo.CertificationLevel? certification = null)
    {
        int level = Level(pdf, signedLength, password);

        // Levels 0 and -1 never exceed a certification, so an unreadable revision reports Unknown,
        // not Invalidated. The cast assumes the certification values line up with the levels 1 to
        // 4.
        if (certification.HasValue && level > (int)certification.Value)
            return SignatureInfo.ChangeState.Invalidated;

        return level switch
        {
            0 => SignatureInfo.ChangeState.None,
            Validation => SignatureInfo.ChangeState.ValidationAdded,
            Filling => SignatureInfo.ChangeState.FormFilled,
            Annotating => SignatureInfo.ChangeState.AnnotationsAdded,
            Other => SignatureInfo.ChangeState.Other,
            _ => SignatureInfo.ChangeState.Unknown
        };
    }

    /// <summary>
    /// The level of the difference: none (0) when nothing follows the signed bytes,
    /// validation (1), filling (2), annotating (3), other (4) when the document differs
    /// where nothing is permitted, or -1 when the comparison could not be made.
    /// </summary>
    public static int Level(byte[] pdf, long signedLength, string password)
    {
        // The signed length counts from the header, so bytes before the header are added. With the
        // header at offset 0 and a signed length of 1000, a 1000-byte file ends exactly at the
        // signature and rates none.
        var start = PdfFile.FindHeader(pdf) + signedLength;
        // This runs before the range check, so a file ending exactly at the signed bytes rates
        // none without being parsed.
        if (start == pdf.Length)
            return 0;
        if (signedLength <= 0 || start > pdf.Length)
            return -1;

        try
        {
            var now = PdfFile.Open(pdf, password);
            // The earlier revision is parsed from the signed prefix alone. The cast to int cannot
            // overflow because start is at most pdf.Length.
            var then = PdfFile.Open(pdf.AsMemory(0, (int)start), password);

            return Compare(now, then);
        }
        catch (Exception x) when (x is PdfException or FormatException or InvalidOperationException or ArgumentException or IndexOutOfRangeException)
        {
            return -1;
        }
    }

    private static int Compare(PdfFile now, PdfFile then)
    {
        var trailer = now.Trailer;
        // A different catalog reference can replace the whole document, so it rates as other
        // before anything else is compared.
        if (!SameEntry(trailer, then.Trailer, "Root"))
            return Other;

        // Without a catalog in both revisions there is nothing to compare, so the result is -1.
        if (now.Catalog is not { } catalog || then.Catalog is not { } thenCatalog ||
            trailer["Root"] is not PdfReference root)
            return -1;

        var nodes = new HashSet<PdfReference>();
        var pages = new HashSet<PdfReference>();
        ReadPageTree(now, catalog["Pages"], nodes, pages);

        // Whatever the page tree reaches is the document's content: no permission
        // covers a change to it.
        var pageObjects = Reachable(now, new[] { catalog["Pages"], catalog["OCProperties"] }, new HashSet<PdfReference>(), nodes);

        // These roots hold form data, validation data and metadata. Objects reached only from them
        // may change at a granted level, not as other.
        List<PdfObject?> grantedRoots = [catalog["AcroForm"], catalog["DSS"], catalog["Metadata"], trailer["Info"]];
        var widgets = new List<PdfObject?>();
        var annotations = new List<PdfObject?>();
        foreach (var reference in pages)
        {
            if (now.Get(reference) is PdfDictionary page)
            {
                grantedRoots.Add(page["Annots"]);
                foreach (var annotation in ReferencesIn(now, page["Annots"]))
                    (Named(now, now.Resolve(annotation) as PdfDictionary, "Subtype", "Widget") ? widgets : annotations).Add(annotation);
            }
        }
        // The catalog and the page-tree nodes are left out, so parent links from widgets or fields
        // cannot pull the whole document into the granted set.
        var aside = new HashSet<PdfReference>(nodes) { root };
        var grantedObjects = Reachable(now, grantedRoots, aside);

        var acroForm = now.Resolve(catalog["AcroForm"]) as PdfDictionary;
        var thenAcroForm = then.Resolve(thenCatalog["AcroForm"]) as PdfDictionary;
        if ((acroForm is null) != (thenAcroForm is null))
            return Other;

        // This is a copy, so the timestamp exclusions narrow only the form's objects and not the
        // annotation or other sets.
        var formAside = new HashSet<PdfReference>(aside);
        foreach (var reference in FieldTree(now, acroForm?["Fields"]))
        {
            // A timestamp field that shows nothing is not counted among the form's
            // objects, so a change to it rates as validation.
            if (now.Resolve(reference) is PdfDictionary field && PartOf(now, field) == Part.Timestamp && ShowsNothing(now, field))
                formAside.Add(reference);
        }

        // Widgets sit in page annotation lists but count as form objects, so a change to them
        // rates as filling.
        var fieldObjects = Reachable(now, [catalog["AcroForm"], .. widgets], formAside);
        var annotationObjects = Reachable(now, annotations, aside);
        // Nothing is excluded here: every object the current revision reaches from Root or Info is
        // compared. An object only the earlier revision reaches is never visited.
        var allObjects = Reachable(now, new[] { trailer["Root"], trailer["Info"] }, new HashSet<PdfReference>());

        // A signature the earlier revision held keeps its value and its signature
        // dictionary unchanged.
        foreach (var reference in FieldTree(then, thenAcroForm?["Fields"]))
        {
            // A signature field without a value is skipped, so signing an empty field is not
            // treated as a change to an existing signature.
            if (then.Resolve(reference) is not PdfDictionary thenField || !Named(then, thenField, "FT", "Sig") || thenField["V"] is null)
                continue;

            if (now.Resolve(reference) is not PdfDictionary field || !SameEntry(field, thenField, "V"))
                return Other;

            // A direct value was already compared by SameEntry. A referenced value is compared as
            // an object, with streams compared by decoded content.
            if (thenField["V"] is PdfReference value)
            {
                var nowValue = now.Get(value);
                var thenValue = then.Get(value);
                if (nowValue is null || thenValue is null || !Same(now, then, nowValue, thenValue))
                    return Other;
            }
        }

        // Bytes follow the signed revision, so the level starts at validation even if no reached
        // object differs.
        var level = Validation;
        var lists = new HashSet<PdfReference>();

        void AddList(PdfObject? list)
        {
            if (list is PdfReference reference)
                lists.Add(reference);
        }

        int AddedField(PdfReference reference) => Revisions.AddedField(now, reference);
        int AddedAnnotation(PdfReference annotation) => Named(now, now.Resolve(annotation) as PdfDictionary, "Subtype", "Widget") ? Revisions.AddedField(now, annotation) : Annotating;

        if (acroForm is not null && thenAcroForm is not null)
        {
            AddList(catalog["AcroForm"]);
            AddList(acroForm["Fields"]);

            // Any change to the form dictionary besides its field list and signature flags rates
            // at least as filling.
            var onlyFields = SameEntries(acroForm, thenAcroForm, ["Fields", "SigFlags"]);
            if (!onlyFields)
                level = Filling;

            level = Math.Max(level, ListChanges(ReferencesIn(now, acroForm["Fields"]), ReferencesIn(then, thenAcroForm["Fields"]), AddedField));
        }

        foreach (var reference in pages)
        {
            // A page absent from the earlier revision is skipped here. The object walk then finds
            // no earlier object for it, and since page objects are never granted, it rates as
            // other.
            if (now.Get(reference) is not PdfDictionary page || then.Get(reference) is not PdfDictionary thenPage)
                continue;

            AddList(page["Annots"]);
            level = Math.Max(level, ListChanges(ReferencesIn(now, page["Annots"]), ReferencesIn(then, thenPage["Annots"]), AddedAnnotation));
        }

        foreach (var reference in allObjects)
        {
            // A list of fields or annotations outside the page tree was rated by its
            // members above.
            var granted = grantedObjects.Contains(reference) && !pageObjects.Contains(reference);
            // Only granted list objects are skipped, because ListChanges already rated their
            // membership.
            if (granted && lists.Contains(reference))
                continue;

            var a = now.Get(reference);
            var b = then.Get(reference);
            bool same;
            // An object present in only one revision matches only if it is absent in both.
            if (a is null || b is null)
                same = a is null && b is null;
            else if (reference.Equals(root))
                same = a is PdfDictionary x && b is PdfDictionary y && Revisions.SameEntries(x, y, ["AcroForm", "DSS", "Metadata", "Extensions", "Version"]);
            else if (pages.Contains(reference))
                same = a is PdfDictionary x && b is PdfDictionary y && Revisions.SameEntries(x, y, ["Annots"]);
            else
                same = Same(now, then, a, b);

            if (same)
                continue;

            if (!granted)
                return Other;

            // When an object belongs to several sets, annotation outranks form, and form outranks
            // validation.
            level = Math.Max(level, annotationObjects.Contains(reference) ? Annotating : fieldObjects.Contains(reference) ? Filling : Validation);
        }

        return level;
    }

    // Two dictionaries compared key by key, the ignored keys left out on both sides.
    private static bool SameEntries(PdfDictionary a, PdfDictionary b, string[]? ignored = null)
    {
        ignored ??= [];
        // Equal counts plus every key of a being found in b gives equal key sets, provided keys
        // are unique within a dictionary.
        if (a.Entries.Count(entry => !ignored.Contains(entry.Key)) != b.Entries.Count(entry => !ignored.Contains(entry.Key)))
            return false;

        foreach (var (key, value) in a.Entries)
        {
            if (ignored.Contains(key))
                continue;

            var other = b[key];
            if (other is null || !SameValue(value, other))
                return false;
        }

        return true;
    }

    private static bool SameEntry(PdfDictionary a, PdfDictionary b, string key)
    {
        var value = a[key];
        if (value is null)
            return b[key] is null;

        var other = b[key];
        return other is not null && SameValue(value, other);
    }

    private static bool SameValue(PdfObject a, PdfObject b)
    {
        if (a is PdfNumber x && b is PdfNumber y)
            return x.IsInteger && y.IsInteger ? x.Long == y.Long
                : Math.Abs(x.Value - y.Value) <= 1e-5 * Math.Max(1, Math.Max(Math.Abs(x.Value), Math.Abs(y.Value)));

        if (a is PdfArray xa && b is PdfArray ya)
        {
            if (xa.Count != ya.Count)
                return false;
            for (var i = 0; i < xa.Count; i++)
                if (!SameValue(xa[i], ya[i]))
                    return false;
            return true;
        }

        if (a is PdfDictionary xd && b is PdfDictionary yd)
            return SameEntries(xd, yd);

        if (a is PdfString xs && b is PdfString ys)
            return xs.Bytes.AsSpan().SequenceEqual(ys.Bytes);

        if (a is PdfName xn && b is PdfName yn)
            return xn.Value == yn.Value;

        if (a is PdfBoolean xb && b is PdfBoolean yb)
            return xb.Value == yb.Value;

        if (a is PdfReference xr && b is PdfReference yr)
            return xr.Equals(yr);

        if (a is PdfNull && b is PdfNull)
            return true;

        // Streams nested inside values compare raw, with no decoding.
        return a is PdfStream xst && b is PdfStream yst && SameEntries(xst.Dictionary, yst.Dictionary) && xst.Data.AsSpan().SequenceEqual(yst.Data);
    }

    // Streams compare by their decoded content, so a stream encoded anew still matches.
    private static bool Same(PdfFile now, PdfFile then, PdfObject a, PdfObject b)
    {
        if (a is PdfStream first && b is PdfStream second)
        {
            // Length and encoding may differ after re-encoding, so they are left out here and
            // checked through the decoded filters below.
            if (!SameEntries(first.Dictionary, second.Dictionary, ["Length", "Filter", "DecodeParms"]))
                return false;

            // When the encoding is unchanged and the raw bytes match, decoding is not needed.
            if (SameEntry(first.Dictionary, second.Dictionary, "Filter") && SameEntry(first.Dictionary, second.Dictionary, "DecodeParms") && first.Data.AsSpan().SequenceEqual(second.Data))
                return true;

            var firstFiltered = StreamFilters.Decode(first, now.Resolve, out var firstFilters);
            var secondFiltered = StreamFilters.Decode(second, then.Resolve, out var secondFilters);

            // After decoding, the same filters with the same parameters must have been applied in
            // the same order.
            if (firstFilters.Count != secondFilters.Count)
                return false;
            for (var i = 0; i < firstFilters.Count; i++)
            {
                if (firstFilters[i].Item1 != secondFilters[i].Item1)
                    return false;
                if (firstFilters[i].Item2 is null != (secondFilters[i].Item2 is null))
                    return false;
                if (firstFilters[i].Item2 is { } parms && !SameEntries(parms, secondFilters[i].Item2!))
                    return false;
            }

            return firstFiltered.AsSpan().SequenceEqual(secondFiltered);
        }

        if ((a is PdfStream) != (b is PdfStream))
            return false;

        return SameValue(a, b);
    }

    // Every object reachable by reference from the roots; an excluded reference is
    // not entered. Within the page tree, a node's annotations are left out.
    private static HashSet<PdfReference> Reachable(PdfFile file, IEnumerable<PdfObject?> roots, HashSet<PdfReference> exclude, HashSet<PdfReference>? pageTree = null)
    {
        var found = new HashSet<PdfReference>();
        // Each item carries the reference it was read from, so Annots is skipped only on
        // dictionaries that are page-tree nodes themselves.
        var stack = new Stack<(PdfObject? Value, PdfReference? Source)>(roots.Select(root => (root, (PdfReference?)null)));

        while (stack.Count > 0)
        {
            var (current, source) = stack.Pop();
            switch (current)
            {
                case PdfReference reference:
                    // An excluded reference is neither listed nor entered. found.Add stops cycles
                    // and repeated visits.
                    if (!exclude.Contains(reference) && found.Add(reference))
                        stack.Push((file.Get(reference), reference));
                    break;
                case PdfArray array:
                    foreach (var element in array.Items)
                        stack.Push((element, null));
                    break;
                case PdfDictionary dictionary:
                    var isPageTreeNode = source is not null && (pageTree?.Contains(source) ?? false);
                    foreach (var (key, value) in dictionary.Entries)
                        if (!isPageTreeNode || key != "Annots")
                            stack.Push((value, null));
                    break;
                case PdfStream stream:
                    foreach (var (_, value) in stream.Dictionary.Entries)
                        stack.Push((value, null));
                    break;
            }
        }

        return found;
    }

    // Every node of the page tree from the page-tree root; a node without "Kids" is a page.
    private static void ReadPageTree(PdfFile file, PdfObject? root, HashSet<PdfReference> nodes, HashSet<PdfReference> pages)
    {
        var stack = new Stack<PdfObject?>([root]);
        while (stack.Count > 0)
        {
            // A node already seen is skipped, which guards against a page tree that loops.
            if (stack.Pop() is not PdfReference reference || !nodes.Add(reference))
                continue;
            if (file.Get(reference) is not PdfDictionary node)
                continue;

            // Any node whose Kids is not an array counts as a page.
            if (file.Resolve(node["Kids"]) is PdfArray kids)
            {
                foreach (var kid in kids.Items)
                    stack.Push(kid);
            }
            else
            {
                pages.Add(reference);
            }
        }
    }

    private static bool Named(PdfFile file, PdfDictionary? dictionary, string key, string name)
        => dictionary is not null && file.Resolve(dictionary[key]) is PdfName entry && entry.Value == name;

    // The references an array holds, the array itself possibly behind a reference.
    private static List<PdfReference> ReferencesIn(PdfFile file, PdfObject? array)
    {
        return file.Resolve(array) is not PdfArray values
            ? []
            : values.Items.OfType<PdfReference>().ToList();
    }

    // Every field the tree reaches, itself or through kids, without following a
    // reference twice — a tree that curls back on itself.
    private static HashSet<PdfReference> FieldTree(PdfFile file, PdfObject? fields)
    {
        var found = new HashSet<PdfReference>();
        var pending = new Stack<PdfReference>(ReferencesIn(file, fields));
        while (pending.Count > 0)
        {
            var reference = pending.Pop();
            if (!found.Add(reference))
                continue;

            if (file.Resolve(reference) is PdfDictionary field)
                foreach (var kid in ReferencesIn(file, field["Kids"]))
                    pending.Push(kid);
        }

        return found;
    }

    private enum Part
    {
        Neither,
        Signature,
        Timestamp,
    }

    // A signature field, its type possibly inherited from a parent, is a timestamp when
    // its value is of type DocTimeStamp or has the subfilter ETSI.RFC3161, and a
    // signature otherwise.
    private static Part PartOf(PdfFile file, PdfDictionary? field)
    {
        // The 32-step limit bounds a Parent chain that loops. The nearest ancestor with an FT
        // entry decides the result.
        for (var depth = 0; field is not null && depth < 32; field = file.Resolve(field["Parent"]) as PdfDictionary, depth++)
        {
            if (Named(file, field, "FT", "Sig"))
            {
                var value = file.Resolve(field["V"]) as PdfDictionary;
                return Named(file, value, "Type", "DocTimeStamp") || Named(file, value, "SubFilter", "ETSI.RFC3161")
                    ? Part.Timestamp
                    : Part.Signature;
            }

            // A field typed as something other than a signature stops the search, even if an
            // ancestor is a signature.
            if (field["FT"] is not null)
                return Part.Neither;
        }

        return Part.Neither;
    }

    // A field shows nothing when it has no appearance or its rectangle has no width or
    // no height, and none of its kids shows anything.
    private static bool ShowsNothing(PdfFile file, PdfDictionary? dictionary, int depth = 0)
    {
        if (dictionary is null || depth > 32)
            return true;

        if (dictionary["AP"] is not null)
        {
            // A field with an appearance but no readable four-number rectangle counts as showing
            // something.
            if (file.Resolve(dictionary["Rect"]) is not PdfArray rect || rect.Count != 4)
                return false;

            var edges = rect.Items.Select(edge => file.Resolve(edge) as PdfNumber).ToList();
            if (edges.Any(edge => edge is null))
                return false;

            // A rectangle is degenerate when its width or its height is within 1e-6 of zero.
            if (Math.Abs(edges[2]!.Value - edges[0]!.Value) > 1e-6 &&
                Math.Abs(edges[3]!.Value - edges[1]!.Value) > 1e-6)
                return false;
        }

        foreach (var kid in ReferencesIn(file, dictionary["Kids"]))
            if (!ShowsNothing(file, file.Resolve(kid) as PdfDictionary, depth + 1))
                return false;

        return true;
    }

    // An added signature field rates as filling, a timestamp that shows nothing as
    // validation, and anything else as annotating.
    private static int AddedField(PdfFile file, PdfReference reference)
    {
        var field = file.Resolve(reference) as PdfDictionary;
        return PartOf(file, field) switch
        {
            Part.Signature => Filling,
            Part.Timestamp => ShowsNothing(file, field) ? Validation : Annotating,
            _ => Annotating
        };
    }

    // A list changes in both directions: a member it gains is rated by the caller, and
    // one it loses rates as annotating.
    private static int ListChanges(List<PdfReference> now, List<PdfReference> then, Func<PdfReference, int> added)
    {
        var level = 0;
        foreach (var reference in now)
            if (!then.Contains(reference))
                level = Math.Max(level, added(reference));

        foreach (var reference in then)
            if (!now.Contains(reference))
                level = Math.Max(level, Annotating);

        return level;
    }
}
