/*
 * Removes content that overlaps a set of mark rectangles from one content stream. Redact walks the
 * operators once, tracking a stack of graphics and text states. Each text show, painted path,
 * image, inline image or form under a mark gets replacement bytes recorded against its operator
 * index. Assemble then writes untouched operators byte for byte and replacements in their place.
 * Forms are handled by a nested instance that shares the context, carries a deeper depth and the
 * object numbers of forms already entered, and returns rewritten content that is stored as a new
 * stream. Resource changes go to a copy of the dictionary made on first need, and marked content
 * around rewritten operators reports its MCIDs.
 */
using ObreVia.Engine.Objects;
using ObreVia.Engine.Text;

namespace ObreVia.Engine.Redaction;

/// <summary>Removes redacted material from a content stream, including forms it draws.</summary>
internal sealed class ContentRedactor
{
    /// <summary>
    /// Shared services for the whole pass: object resolution, fonts, images, the object store,
    /// cancellation and the report counters.
    /// </summary>
    private readonly RedactionContext _context;
    /// <summary>
    /// Mark rectangles in the space the CTM maps into; every overlap test compares transformed
    /// points against these.
    /// </summary>
    private readonly IReadOnlyList<PdfRect> _marks;
    /// <summary>
    /// Nesting level of forms; DrawForm stops descending once this reaches 12.
    /// </summary>
    private readonly int _depth;
    /// <summary>
    /// Object numbers of the forms on the chain that led here, so a form that draws itself is not
    /// entered again.
    /// </summary>
    private readonly HashSet<int> _forms;
    private readonly PdfDictionary _resources;
    /// <summary>
    /// Stays null until the first resource change; after that it is the copy that receives every
    /// change.
    /// </summary>
    private PdfDictionary? _changedResources;
    private byte[] _content = Array.Empty<byte>();
    private ContentStream _stream = null!;
    /// <summary>
    /// Operator index to the bytes written in its place; an empty array means the operator is
    /// dropped.
    /// </summary>
    private readonly Dictionary<int, byte[]> _replacements = new();
    /// <summary>
    /// Stack of the BMC/BDC operators open at the current point, pushed and popped by the main
    /// loop.
    /// </summary>
    private readonly List<(int Index, bool Touched)> _marked = new();
    /// <summary>
    /// Indices of marked-content openers that were open when some enclosed operator was rewritten.
    /// </summary>
    private readonly HashSet<int> _touchedMarked = new();
    /// <summary>
    /// Counter behind generated resource names; only ever incremented, so each generated name is
    /// new within this instance.
    /// </summary>
    private int _nameCounter;

    /// <summary>
    /// True when the stream had a Q with no matching q.
    /// </summary>
    public bool UnbalancedRestore { get; private set; }
    /// <summary>
    /// Number of q operators still unmatched when the stream ended.
    /// </summary>
    public int OpenSaves { get; private set; }

    /// <summary>
    /// MCIDs of marked content that enclosed rewritten material, including those reported by nested
    /// forms.
    /// </summary>
    public HashSet<int> TouchedMcids { get; } = new();
    public bool Changed { get; private set; }
    /// <summary>
    /// The dictionary the rewritten stream should be used with: the changed copy if one exists,
    /// else the original.
    /// </summary>
    public PdfDictionary Resources => _changedResources ?? _resources;
    public bool ResourcesChanged => _changedResources is not null;
    /// <summary>The CTM of the outermost graphics state when the stream ends.</summary>
    public ContentMatrix FinalBaseCtm { get; private set; } = ContentMatrix.Identity;

    /// <summary>
    /// One entry of the graphics state stack; being a struct, pushing it on q copies it and later
    /// changes leave the saved entry alone.
    /// </summary>
    private struct State
    {
        public ContentMatrix Ctm;
        /// <summary>
        /// Null when no font was set or the font could not be loaded; text shown then is checked
        /// with Uncertain.
        /// </summary>
        public FontMetrics? Font;
        public double Size, CharSpacing, WordSpacing, Scale, Leading, Rise, LineWidth;
        /// <summary>
        /// Text rendering mode, kept only for values 0 to 7.
        /// </summary>
        public int Mode;
        public ContentMatrix Tm, Tlm;
        /// <summary>
        /// Whether Tm is a reliable position; it turns false after text whose advance could not be
        /// computed.
        /// </summary>
        public bool Known;
        /// <summary>
        /// The last reliable Tm, used to place the check for text drawn after the position was
        /// lost.
        /// </summary>
        public ContentMatrix LastKnown;
    }

    public ContentRedactor(RedactionContext context, PdfDictionary resources, IReadOnlyList<PdfRect> marks,
        int depth = 0, HashSet<int>? forms = null)
    {
        _context = context;
        _resources = resources;
        _marks = marks;
        _depth = depth;
        // A top-level instance starts with an empty chain of entered forms.
        _forms = forms ?? new HashSet<int>();
    }

    /// <summary>
    /// Looks up a resource category such as Font or XObject in the current resources, following an
    /// indirect reference.
    /// </summary>
    private PdfDictionary? Category(string name)
        => _context.Resolve(Resources[name]) as PdfDictionary;

    /// <summary>
    /// A missing operand name gives null, not an exception.
    /// </summary>
    private PdfObject? Named(string category, string? name)
        => name is null ? null : Category(category)?[name];

    /// <summary>
    /// Adds a value under a fresh name and returns that name. Both the resource dictionary and the
    /// category dictionary are copied before they are written, so the originals stay as they were.
    /// For category XObject the first name tried is "RdX1", and the counter moves on until a name
    /// not already in the category is found.
    /// </summary>
    private string AddResource(string category, PdfObject value)
    {
        _changedResources ??= _resources.Copy();
        var categoryEntries = _context.Resolve(_changedResources[category]) as PdfDictionary;
        categoryEntries = categoryEntries?.Copy() ?? new PdfDictionary();
        string name;
        do name = $"Rd{category[0]}{++_nameCounter}";
        while (categoryEntries.ContainsKey(name));
        categoryEntries[name] = value;
        _changedResources[category] = categoryEntries;
        return name;
    }

    /// <summary>
    /// The given CTM becomes the base state, so a nested form is measured in page space. Fonts are
    /// measured before the walk so that Show can ask for advances during it.
    /// </summary>
    public byte[] Redact(byte[] content, ContentMatrix ctm)
    {
        _content = content;
        _stream = new ContentStream(content);
        MeasureFonts();
        // The base state starts with identity text matrices, 100% horizontal scale and a line
        // width of 1.
        var states = new List<State> { new State
        {
            Ctm = ctm, Scale = 1, Tm = ContentMatrix.Identity, Tlm = ContentMatrix.Identity,
            Known = true, LineWidth = 1,
        }};
        // Path construction operators collected since the last paint: operator index, kind and the
        // user-space points that came with it.
        var path = new List<(int, char, PdfPoint[])>();
        // Set by W or W*, so the next painting operator ends a clipping path and that path is not
        // redacted.
        var clipping = false;
        // Counted rather than applied so the base state is never popped.
        var restoresWithoutSave = 0;

        for (var index = 0; index < _stream.Operations.Count; index++)
        {
            // Cancellation is checked once every 1024 operators.
            if ((index & 1023) == 0) _context.Cancel.ThrowIfCancellationRequested();
            var operation = _stream.Operations[index];
            // Each operator works on a copy of the top state, which is written back after the
            // switch.
            var top = states.Count - 1;
            var state = states[top];

            switch (operation.Name)
            {
                case "q":
                    states.Add(state);
                    break;
                case "Q":
                    // The base state stays on the stack; an extra Q leaves it in place and is only
                    // counted.
                    if (states.Count > 1) states.RemoveAt(top);
                    else restoresWithoutSave++;
                    break;
                case "cm":
                    // The operator's matrix comes first, so the new CTM maps user space through it
                    // and then through the old CTM.
                    state.Ctm = ContentMatrix.Of(operation).Then(state.Ctm);
                    break;
                case "w":
                    state.LineWidth = operation.Number(0);
                    break;
                case "gs":
                    // Only line width and font are taken from an extended graphics state; a font
                    // set this way is measured now, since MeasureFonts only saw fonts set by Tf.
                    if (_context.Resolve(Named("ExtGState", operation.OperandFromEnd(0)?.Name)) is PdfDictionary extended)
                    {
                        if (_context.Resolve(extended["LW"]) is PdfNumber width) state.LineWidth = width.Value;
                        if (_context.Resolve(extended["Font"]) is PdfArray pair && pair.Count == 2
                            && _context.Resolve(pair[1]) is PdfNumber fontSize)
                        {
                            state.Font = _context.Font(pair[0]);
                            state.Size = fontSize.Value;
                            if (state.Font is not null) Measure(state.Font, pair[0]);
                        }
                    }
                    break;
                case "BT":
                    // Each text object starts at the origin of text space, so its position is
                    // known again.
                    state.Tlm = state.Tm = ContentMatrix.Identity;
                    state.Known = true;
                    break;
                case "Tf":
                    var font = Named("Font", operation.OperandFromEnd(1)?.Name);
                    state.Font = _context.Font(font);
                    // Operands are read counting from the end, so 0 is the size and 1 is the font
                    // name.
                    state.Size = operation.Number(0);
                    break;
                case "Tc": state.CharSpacing = operation.Number(0); break;
                case "Tw": state.WordSpacing = operation.Number(0); break;
                // Tz is a percentage; 100 becomes a factor of 1.
                case "Tz": state.Scale = operation.Number(0) / 100; break;
                case "TL": state.Leading = operation.Number(0); break;
                case "Ts": state.Rise = operation.Number(0); break;
                case "Tr":
                    var mode = operation.Number(0);
                    // An out-of-range mode leaves the previous mode in place.
                    if (mode is > -1 and < 8) state.Mode = (int)mode;
                    break;
                case "Td":
                case "TD":
                    // TD also sets the leading to minus its vertical offset, as T* would then use
                    // it.
                    if (operation.Name == "TD") state.Leading = -operation.Number(0);
                    // Operands from the end give tx as 1 and ty as 0; the translation is applied
                    // in line-matrix space.
                    state.Tlm = ContentMatrix.Translation(operation.Number(1), operation.Number(0)).Then(state.Tlm);
                    state.Tm = state.Tlm;
                    state.Known = true;
                    break;
                case "Tm":
                    state.Tlm = ContentMatrix.Of(operation);
                    state.Tm = state.Tlm;
                    state.Known = true;
                    break;
                case "T*":
                    state.Tlm = ContentMatrix.Translation(0, -state.Leading).Then(state.Tlm);
                    state.Tm = state.Tlm;
                    state.Known = true;
                    break;
                case "Tj":
                case "TJ":
                case "\"":
                case "'":
                    // The " operator sets word spacing (its first operand) and character spacing
                    // (its second) before moving to the next line, and ' only moves; Show then
                    // works from the updated state.
                    if (operation.Name == "\"") { state.WordSpacing = operation.Number(2); state.CharSpacing = operation.Number(1); }
                    if (operation.Name is "'" or "\"") { state.Tlm = ContentMatrix.Translation(0, -state.Leading).Then(state.Tlm); state.Tm = state.Tlm; state.Known = true; }
                    Show(index, operation, ref state);
                    break;
                case "l":
                case "m":
                    // Path points stay in user space here; Paint maps them through the CTM that
                    // holds at paint time.
                    path.Add((index, operation.Name[0], [new PdfPoint(operation.Number(1), operation.Number(0))]));
                    break;
                case "c":
                    path.Add((index, 'c', [new PdfPoint(operation.Number(5), operation.Number(4)), new PdfPoint(operation.Number(3), operation.Number(2)), new PdfPoint(operation.Number(1), operation.Number(0))]));
                    break;
                case "v":
                    path.Add((index, 'v', [new PdfPoint(operation.Number(3), operation.Number(2)), new PdfPoint(operation.Number(1), operation.Number(0))]));
                    break;
                case "y":
                    path.Add((index, 'y', [new PdfPoint(operation.Number(3), operation.Number(2)), new PdfPoint(operation.Number(1), operation.Number(0))]));
                    break;
                case "h":
                    path.Add((index, 'h', []));
                    break;
                case "re":
                    // A rectangle is stored as its corner and its width and height, not as a
                    // second point.
                    path.Add((index, 'r', [new PdfPoint(operation.Number(3), operation.Number(2)), new PdfPoint(operation.Number(1), operation.Number(0))]));
                    break;
                case "W":
                case "W*":
                    clipping = true;
                    break;
                case "S":
                case "s":
                case "f":
                case "F":
                case "f*":
                case "B":
                case "B*":
                case "b":
                case "b*":
                case "n":
                    // A path that ended a clip, or was ended by n, is discarded without being
                    // checked, and an empty path has nothing to paint.
                    if (!clipping && operation.Name != "n" && path.Count > 0)
                        Paint(index, operation.Name, path, state);
                    // Every painting operator ends the current path whatever happened to it.
                    path.Clear();
                    clipping = false;
                    break;
                case "Do":
                    Draw(index, operation, state);
                    break;
                case "BI":
                    DrawInline(index, operation, state);
                    break;
                case "BMC":
                case "BDC":
                    // Opened marked content is pushed, and Touch later records every entry still
                    // open.
                    _marked.Add((index, false));
                    break;
                case "EMC":
                    // An EMC with nothing open is ignored.
                    if (_marked.Count > 0) _marked.RemoveAt(_marked.Count - 1);
                    break;
            }

            // Restore must reach the save it closes: assigning the working state back
            // would commit what the Q itself undid.
            if (operation.Name != "Q") states[top] = state;
        }

        // The CTM of the base state, which is the state in effect after the last balanced Q.
        FinalBaseCtm = states[0].Ctm;
        UnbalancedRestore = restoresWithoutSave > 0;
        OpenSaves = states.Count - 1;

        // Marked content is rewritten before assembly so its replacements go into the output too.
        ReplaceTouchedMarkedContent();
        // Pruning works on the assembled output because it needs the Do names that are still
        // drawn.
        var output = Assemble();
        if (Changed) PruneXObjects(output);
        return output;
    }

    /// <summary>
    /// A form is redacted each time something draws it, so removing the draw must also
    /// remove the entry the pass itself added — otherwise every save leaves one behind.
    /// </summary>
    private void PruneXObjects(byte[] output)
    {
        // Reads XObject from the current resources, so entries added during this pass are checked
        // as well.
        var xobjects = Category("XObject");
        if (xobjects is null) return;

        // Names reached by some Do in the output or in a form that inherits these resources.
        var used = new HashSet<string>();
        // Object numbers of forms already walked, so a form reached twice is read once.
        var visited = new HashSet<int>();
        void Collect(byte[] content, int depth)
        {
            foreach (var operation in new ContentStream(content).Operations)
            {
                if (operation.Name != "Do") continue;
                var name = operation.OperandFromEnd(0)?.Name;
                // The name counts as used even past depth 8; only the walk into it stops there.
                if (name is null || !used.Add(name) || depth > 8) continue;
                var value = xobjects[name];
                if (_context.Resolve(value) is not PdfStream form) continue;
                // Images and other subtypes draw no further names.
                if ((_context.Resolve(form.Dictionary["Subtype"]) as PdfName)?.Value != "Form") continue;
                // Only a form that inherits these resources draws names from them.
                if (form.Dictionary["Resources"] is not null) continue;
                // An indirect form can be drawn from more than one place.
                if (value is PdfReference target && !visited.Add(target.Number)) continue;
                // A form that cannot be decoded adds no names of its own.
                try { Collect(_context.File.Decoded(form), depth + 1); }
                catch (Exception) { }
            }
        }
        Collect(output, 0);

        // Entries that some Do still reaches, in their original order.
        var kept = new PdfDictionary();
        foreach (var (name, value) in xobjects.Entries)
            if (used.Contains(name)) kept[name] = value;
        // Nothing changes when every entry is still in use.
        if (kept.Count == xobjects.Count) return;

        _changedResources ??= _resources.Copy();
        _changedResources["XObject"] = kept;
    }

    /// <summary>The new stream keeps every untouched operator as the original wrote it.</summary>
    private byte[] Assemble()
    {
        // Sized at the original length plus a little, since the output is usually about as long as
        // the input.
        var output = new MemoryStream(_content.Length + 256);
        // Operators are written in their original order, each ending in a newline whatever
        // separated them before.
        foreach (var (operation, index) in _stream.Operations.Select((o, i) => (o, i)))
        {
            if (_replacements.TryGetValue(index, out var replacement))
            {
                // An operator replaced by nothing is dropped.
                if (replacement.Length == 0) continue;
                output.Write(replacement);
            }
            else
            {
                // An untouched operator is copied from its own byte range in the original content,
                // operands included.
                output.Write(_content, operation.Start, operation.End - operation.Start);
            }
            output.WriteByte((byte)'\n');
        }
        return output.ToArray();
    }

    /// <summary>
    /// Replacement text is plain operator syntax and is written as ASCII bytes.
    /// </summary>
    private void Replace(int operation, string text) => Replace(operation, System.Text.Encoding.ASCII.GetBytes(text));

    private void Replace(int operation, byte[] bytes)
    {
        // A later Replace for the same operator overwrites an earlier one.
        _replacements[operation] = bytes;
        Changed = true;
    }

    /// <summary>A structure element over content that was rewritten must not be copied untouched.</summary>
    private void Touch()
    {
        // Every marked-content opener on the stack encloses this change, the outermost one
        // included.
        Changed = true;
        foreach (var (index, _) in _marked)
            _touchedMarked.Add(index);
    }

    // ---------- fonts ----------

    private void MeasureFonts()
    {
        // Every string shown anywhere in the stream, used to find which codes composite fonts
        // need.
        var all = new List<byte[]>();
        // Font objects named by each Tf, in order, repeats included.
        var fonts = new List<PdfObject>();
        foreach (var operation in _stream.Operations)
        {
            switch (operation.Name)
            {
                case "Tf":
                {
                    var value = Named("Font", operation.OperandFromEnd(1)?.Name);
                    if (value is not null) fonts.Add(value);
                    break;
                }
                // For ' and " the string is the last operand.
                case "Tj" or "'" or "\"":
                    if (operation.OperandFromEnd(0)?.Bytes is { } text) all.Add(text);
                    break;
                case "TJ":
                    if (operation.OperandFromEnd(0)?.Items is { } items)
                        foreach (var item in items) if (item.Bytes is { } piece) all.Add(piece);
                    break;
            }
        }

        // One measurement per font, with the codes of every string in the stream.
        var jobs = new List<(FontMetrics Metrics, PdfObject Font, IReadOnlyCollection<CharCode> Codes)>();
        // Two Tf operators can reach the same metrics object; reference identity keeps it to one
        // job.
        var measured = new HashSet<FontMetrics>(ReferenceEqualityComparer.Instance);
        foreach (var value in fonts)
        {
            var metrics = _context.Font(value);
            if (metrics is null || !measured.Add(metrics)) continue;
            // Fonts that failed to load or have an unsupported codec are left unmeasured, and Show
            // treats their text as uncertain.
            if (!metrics.Codec.Supported || metrics.Failed) continue;
            jobs.Add((metrics, value, Codes(metrics, all)));
        }
        // All fonts in the stream are measured in one call.
        FontProbe.Measure(_context.File, jobs);
    }

    private void Measure(FontMetrics metrics, PdfObject font)
    {
        if (!metrics.Codec.Supported || metrics.Failed) return;
        // Strings from every operand of every operator, array items included, serve as the code
        // list.
        var strings = _stream.Operations.SelectMany(o => o.Operands)
            .SelectMany(o => o.Items ?? [o]).Select(o => o.Bytes!).OfType<byte[]>().ToList();
        FontProbe.Measure(_context.File, [(metrics, font, Codes(metrics, strings))]);
    }

    /// <summary>
    /// A simple font gets all 256 one-byte codes, so any later string in it can be measured. A
    /// composite font gets only the codes its strings actually split into, each kept once by its
    /// key.
    /// </summary>
    private static IReadOnlyCollection<CharCode> Codes(FontMetrics metrics, List<byte[]> strings)
    {
        if (!metrics.Codec.IsComposite)
        {
            var single = new List<CharCode>();
            single.AddRange(Enumerable.Range(0, 256).Select(code => new CharCode((uint)code, 1)));
            return single;
        }
        var seen = new Dictionary<ulong, CharCode>();
        foreach (var text in strings)
            foreach (var (_, code) in metrics.Codec.Split(text)) seen[code.Key] = code;
        return seen.Values;
    }

    // ---------- text ----------

    private void Show(int index, Operation operation, ref State state)
    {
        // TJ gives its array; the other operators give one string wrapped as a single item; a
        // missing operand gives no items.
        var items = operation.Name == "TJ" ? operation.OperandFromEnd(0)?.Items ?? [] :
                    operation.OperandFromEnd(0)?.Bytes is { } one ? [Operand.OfString(one)] : [];
        // Strings of length zero draw nothing and do not count as shown text.
        var touches = items.Any(item => item.Bytes is { Length: > 0 });
        var font = state.Font;
        // For a vertical font, advances and shifts move text down the page instead of across it.
        var vertical = font?.Codec.Vertical == true;
        // A string can only be cut when the font places every one of its characters.
        var expressible = font is not null && !font.Failed && font.Codec.Supported
            && touches && items.All(item => item.Bytes is not { } bytes
                || font.Codec.Split(bytes).All(c => font.Knows(c.Item2)));
        if (!touches)
        {
            // A move that writes nothing can still carry a mark to where text is.
            foreach (var item in items)
                if (item.Number is { } shift && state.Known)
                    state.Tm = Displace(state, -shift / 1000 * state.Size, vertical).Then(state.Tm);
            return;
        }
        // Without a font the position after the string is unknown.
        if (font is null)
        {
            // The text is checked against the marks, and the last known position is kept so a
            // later uncertain show can still be checked against them.
            Uncertain(ref state, vertical);
            return;
        }
        // Without known metrics for each character or a known position, the check falls back to
        // the wide box in Uncertain.
        if (!expressible || !state.Known) { Uncertain(ref state, vertical); return; }

        // The new TJ array in order: byte arrays of kept characters and double shifts.
        var pieces = new List<object>();
        var kept = new List<byte>();
        void Flush()
        {
            if (kept.Count == 0) return;
            pieces.Add(kept.ToArray());
            kept.Clear();
        }
        // Sum of shifts that replace removed characters, written out before the next kept
        // character.
        double pendingShift = 0;
        var removed = 0;
        // A copy of the state moves along the string, so the caller's Tm only changes once all
        // characters have been walked.
        var position = state;
        foreach (var item in items)
        {
            if (item.Number is { } shift)
            {
                Flush();
                pieces.Add(shift);
                // The number itself is kept as it stands, and only the tracked position follows
                // it.
                position.Tm = Displace(position, -shift / 1000 * position.Size, vertical).Then(position.Tm);
                continue;
            }
            if (item.Bytes is not { } bytes) continue;
            var codes = font.Codec.Split(bytes);
            for (var c = 0; c < codes.Count; c++)
            {
                var (start, code) = codes[c];
                // The code's bytes run up to where the next code starts, or to the end of the
                // string.
                var end = c + 1 < codes.Count ? codes[c + 1].Item1 : bytes.Length;
                // The expressible check above means every code here has an advance.
                var (horizontalAdvance, verticalAdvance) = font.Advance(code)!.Value;
                // Word spacing applies only to the one-byte code 32.
                var isSpace = code.Length == 1 && code.Value == 32;
                // Horizontal advance is (width × size + Tc + Tw for a space) × Th: width 0.5, size
                // 10, Tc 1, Th 1 gives 6 units. Vertical advance is not scaled by Th.
                var advance = vertical ? verticalAdvance * position.Size + position.CharSpacing
                    + (isSpace ? position.WordSpacing : 0)
                    : (horizontalAdvance * position.Size + position.CharSpacing
                    + (isSpace ? position.WordSpacing : 0)) * position.Scale;
                if (Under(position, font, vertical ? verticalAdvance : horizontalAdvance, vertical))
                {
                    Flush();
                    // Converts a distance back into thousandths of text space, which is what a TJ
                    // number measures.
                    var unit = vertical ? position.Size : position.Size * position.Scale;
                    if (Math.Abs(advance) > 1e-9)
                    {
                        if (Math.Abs(unit) < 1e-9)
                            throw new RedactionException(RedactionException.Reason.Unsafe,
                                "A character of size 0 under a mark moves the text.");
                        // A removed character advancing 5 units at size 10 and scale 1 becomes a
                        // shift of -500, which moves the following text 5 units on, so it stays
                        // where it was.
                        pendingShift += -advance * 1000 / unit;
                    }
                    removed++;
                }
                else
                {
                    // The shift goes in front of the next kept character so that character lands
                    // where it was.
                    if (pendingShift != 0) { Flush(); pieces.Add(pendingShift); pendingShift = 0; }
                    kept.AddRange(bytes.AsSpan(start, end - start).ToArray());
                }
                // The advance already includes the horizontal scale, so Displace is told not to
                // apply it again.
                position.Tm = Displace(position, advance, vertical, false).Then(position.Tm);
            }
        }
        Flush();
        // A shift after the last kept character keeps the text position after the string as it
        // was.
        if (pendingShift != 0) pieces.Add(pendingShift);

        state.Tm = position.Tm;
        // A string with nothing under a mark keeps its operator as written.
        if (removed == 0) return;
        _context.Report.CharactersRemoved += removed;
        Touch();

        var text = new System.Text.StringBuilder();
        // The spacing the " operator set travels with the show operator that replaces it.
        if (operation.Name == "\"") text.Append(ContentMatrix.Format(state.WordSpacing)).Append(" Tw ")
            .Append(ContentMatrix.Format(state.CharSpacing)).Append(" Tc ");
        // The original line move is written again, as the replacing TJ does not move to the next
        // line itself.
        if (operation.Name is "'" or "\"") text.Append("T* ");

        // A spacing value between two strings divides them and changes the spacing
        // between what remains, so a value that ends up beside another is summed and a
        // value left with nothing beside it written is dropped.
        var joined = new List<object>();
        foreach (var piece in pieces)
        {
            if (piece is double value && joined.Count > 0 && joined[^1] is double previous)
                joined[^1] = previous + value;
            else
                joined.Add(piece);
        }
        // When nothing remains to draw or shift, no TJ is written, and an empty replacement drops
        // the operator.
        if (joined.Any(p => p is byte[] || p is double v && Math.Abs(v) > 1e-9))
        {
            text.Append('[');
            foreach (var piece in joined)
                if (piece is byte[] bytes) text.Append('<').Append(Convert.ToHexString(bytes)).Append('>');
                else if (piece is double shift && Math.Abs(shift) > 1e-9) text.Append(' ').Append(ContentMatrix.Format(shift)).Append(' ');
            text.Append("] TJ");
        }
        // A " or ' that lost all its text still keeps its state changes and line move.
        Replace(index, text.ToString().Trim());
    }

    /// <summary>
    /// A shift scaled by the horizontal scale is a horizontal distance. The same shift
    /// moves the text down the page when the writing direction is vertical, where that
    /// distance belongs to no axis the text is laid out on.
    /// </summary>
    private static ContentMatrix Displace(State state, double amount, bool vertical, bool scaled = true)
        => vertical
            ? ContentMatrix.Translation(0, amount)
            : ContentMatrix.Translation(scaled ? amount * state.Scale : amount, 0);

    /// <summary>Whether the character's box overlaps a mark.</summary>
    private bool Under(State state, FontMetrics font, double advance, bool vertical)
    {
        // Maps text space to the space the marks are in.
        var matrix = state.Tm.Then(state.Ctm);
        var size = state.Size;
        var scale = state.Scale;
        double horizontal0, horizontal1, vertical0, vertical1;
        if (vertical)
        {
            // For a degenerate (<1e-6) advance, use the nominal 1em so the glyph is
            // still measured alongside its stacked neighbours. Sign follows advance so
            // stacking direction flips for downward-writing fonts.
            horizontal0 = -0.5 * size * scale;
            horizontal1 = 0.5 * size * scale;
            var drop = Math.Abs(advance) > 1e-6 ? advance * size : -size;
            vertical0 = state.Rise + Math.Min(drop, 0);
            vertical1 = state.Rise + Math.Max(drop, 0);
        }
        else
        {
            // A character is as wide as its advance. An advance below 0.15 em falls
            // back to a box that wide on either side of the origin.
            var width = advance * size * scale;
            if (Math.Abs(width) < 0.15 * Math.Abs(size * scale))
            {
                horizontal0 = -0.15 * size * scale;
                horizontal1 = 0.15 * size * scale;
            }
            else
            {
                horizontal0 = Math.Min(0, width);
                horizontal1 = Math.Max(0, width);
            }
            // The box's height runs from the font's descent to its ascent, lifted by the rise.
            vertical0 = state.Rise + font.Descent * size;
            vertical1 = state.Rise + font.Ascent * size;
        }
        // Three transformed corners are enough, since an affine map keeps the box a parallelogram.
        var origin = RedactGeometry.Apply(matrix, horizontal0, vertical0);
        var across = RedactGeometry.Apply(matrix, horizontal1, vertical0);
        var down = RedactGeometry.Apply(matrix, horizontal0, vertical1);
        var axis = new PdfPoint(across.X - origin.X, across.Y - origin.Y);
        var side = new PdfPoint(down.X - origin.X, down.Y - origin.Y);
        PdfPoint Corner(double u, double v) => new(origin.X + axis.X * u + side.X * v, origin.Y + axis.Y * u + side.Y * v);

        // The box is shrunk by a small margin so a mark ending right at a character's
        // edge does not count as covering it.
        var along = Math.Sqrt(axis.X * axis.X + axis.Y * axis.Y);
        var sideLength = Math.Sqrt(side.X * side.X + side.Y * side.Y);
        // Margins are fractions of each side: 0.05 units plus 1%, at most a quarter. A side 10
        // units long gets 0.015 of its length, 0.15 units, off each end.
        var horizontalMargin = along > 1e-9 ? Math.Min(0.05 / along + 0.01, 0.25) : 0.0;
        var verticalMargin = sideLength > 1e-9 ? Math.Min(0.05 / sideLength + 0.01, 0.25) : 0.0;
        var box = new[]
        {
            Corner(horizontalMargin, verticalMargin),
            Corner(1 - horizontalMargin, verticalMargin),
            Corner(1 - horizontalMargin, 1 - verticalMargin),
            Corner(horizontalMargin, 1 - verticalMargin),
        };
        return RedactGeometry.Overlaps(box, _marks);
    }

    /// <summary>
    /// Text whose characters cannot be placed must not run where a mark is; its
    /// position is unknown afterwards.
    /// </summary>
    private void Uncertain(ref State state, bool vertical)
    {
        // After the position was lost, the last known position is as close as the code gets.
        var over = state.Known ? state.Tm : state.LastKnown;
        var matrix = over.Then(state.Ctm);
        // Size and scale are kept away from zero so the box never collapses.
        var size = Math.Max(Math.Abs(state.Size), 0.001);
        var scale = Math.Abs(state.Scale) < 1e-6 ? 1 : state.Scale;
        // The box stretches 100000 text units each way along the line, and from 0.6 em below to
        // 1.4 em above the baseline, so nearly any text on that line counts.
        var box = vertical
            ? new[] { RedactGeometry.Apply(matrix, -size * scale, state.Rise + 100000),
                      RedactGeometry.Apply(matrix, size * scale, state.Rise + 100000),
                      RedactGeometry.Apply(matrix, size * scale, state.Rise - 100000),
                      RedactGeometry.Apply(matrix, -size * scale, state.Rise - 100000) }
            : new[] { RedactGeometry.Apply(matrix, -100000, state.Rise - 0.6 * size),
                      RedactGeometry.Apply(matrix, 100000, state.Rise - 0.6 * size),
                      RedactGeometry.Apply(matrix, 100000, state.Rise + 1.4 * size),
                      RedactGeometry.Apply(matrix, -100000, state.Rise + 1.4 * size) };
        // Removing part of such text is not possible, so the whole redaction fails.
        if (RedactGeometry.Overlaps(box, _marks))
            throw new RedactionException(RedactionException.Reason.Unsafe,
                "Text in a font whose characters cannot be placed runs where a mark is.");
        // Only the first loss of position is recorded; further uncertain text keeps the earlier
        // anchor.
        if (state.Known) state.LastKnown = state.Tm;
        state.Known = false;
    }

    // ---------- paths ----------

    private void Paint(int index, string paint, List<(int Index, char Kind, PdfPoint[] Points)> path, State state)
    {
        var matrix = state.Ctm;
        // Subpaths in mark space, each with whether it is closed.
        var segments = new List<(List<PdfPoint> Points, bool Closed)>();
        List<PdfPoint>? current = null;
        // Every transformed point including curve control points, which bound the curve, used for
        // the overall bounds.
        var drawn = new List<PdfPoint>();
        foreach (var (_, kind, point) in path)
        {
            if (kind != 'r') foreach (var p in point) drawn.Add(RedactGeometry.Apply(matrix, p));
            switch (kind)
            {
                case 'm': current = [RedactGeometry.Apply(matrix, point[0])];
                    segments.Add((current, false));
                    break;
                // A lineto with no current subpath is ignored.
                case 'l': current?.Add(RedactGeometry.Apply(matrix, point[0])); break;
                case 'c' or 'v' or 'y':
                    if (current is { Count: > 0 })
                    {
                        var start = current[^1];
                        // v uses the current point as its first control point; y uses its end
                        // point as its second.
                        var control1 = kind == 'v' ? start : RedactGeometry.Apply(matrix, point[0]);
                        var control2 = kind == 'y' ? RedactGeometry.Apply(matrix, point[1])
                                       : kind == 'v' ? RedactGeometry.Apply(matrix, point[0])
                                       : RedactGeometry.Apply(matrix, point[1]);
                        var end = kind == 'c' ? RedactGeometry.Apply(matrix, point[2]) : RedactGeometry.Apply(matrix, point[1]);
                        current.AddRange(RedactGeometry.Flatten(start, control1, control2, end));
                    }
                    break;
                case 'h':
                    // Closing a subpath starts the next one at the closed subpath's first point.
                    if (segments.Count > 0) { segments[^1] = (segments[^1].Points, true); current = [segments[^1].Points[0]]; segments.Add((current, false)); }
                    break;
                case 'r':
                    var corner = point[0]; var extent = point[1];
                    var rectangle = new List<PdfPoint> { RedactGeometry.Apply(matrix, corner), RedactGeometry.Apply(matrix, corner.X + extent.X, corner.Y), RedactGeometry.Apply(matrix, corner.X + extent.X, corner.Y + extent.Y), RedactGeometry.Apply(matrix, corner.X, corner.Y + extent.Y) };
                    segments.Add((rectangle, true));
                    drawn.AddRange(rectangle);
                    // After re, the current point is the rectangle's corner, as a new subpath.
                    current = [rectangle[0]]; segments.Add((current, false));
                    break;
            }
        }
        if (drawn.Count == 0) return;

        var stroked = paint is "S" or "s" or "B" or "B*" or "b" or "b*";
        var filled = paint is "f" or "F" or "f*" or "B" or "B*" or "b" or "b*";
        // Unclosed tops are closed before either paint, the way the viewer would.
        if (paint is "s" or "b" or "b*")
            for (var i = segments.Count - 1; i >= 0; i--)
                if (segments[i].Points.Count >= 2) { segments[i] = (segments[i].Points, true); break; }
        // A stroke can reach past its points by its width; this widens the test by the line width
        // in mark space, never less than 1.
        var reach = stroked ? Math.Max(state.LineWidth * RedactGeometry.Stretch(matrix), 1) : 0.0;
        var bounds = RedactGeometry.Bounds(drawn).Inset(-reach, -reach);
        var near = _marks.Where(mark => RedactGeometry.Overlap(bounds, mark, 0)).ToList();
        if (near.Count == 0) return;
        var ops = path.Select(p => p.Index).Append(index).ToList();
        // A path wholly inside the marks is removed outright.
        if (RedactGeometry.Covered(bounds, near))
        {
            foreach (var operationIndex in ops) Replace(operationIndex, Array.Empty<byte>());
            Touch();
            _context.Report.PathsRemoved++;
            return;
        }
        // The overall bounds can touch a mark that no single subpath reaches, and then nothing
        // changes.
        if (!segments.Any(s => s.Points.Count > 0
            && near.Exists(mark => RedactGeometry.Overlap(RedactGeometry.Bounds(s.Points).Inset(-reach, -reach), mark, 0)))) return;
        // A CTM that cannot be inverted leaves no way to write points back into user space, so the
        // path is removed.
        if (matrix.Inverted is not { } inverse) { foreach (var operationIndex in ops) Replace(operationIndex, Array.Empty<byte>()); Touch(); _context.Report.PathsRemoved++; return; }

        var text = new System.Text.StringBuilder();
        // Writes a mark-space point back in user space, since the CTM in effect is unchanged.
        void Move(PdfPoint page, string op)
        {
            var point = RedactGeometry.Apply(inverse, page);
            text.Append(ContentMatrix.Format(point.X)).Append(' ').Append(ContentMatrix.Format(point.Y)).Append(' ').Append(op).Append('\n');
        }
        bool OutsideWholly((PdfPoint From, PdfPoint To) piece)
        {
            var parts = RedactGeometry.OutsideParts(piece.From, piece.To, near);
            // Wholly outside means one piece, from parameter 0 to 1, so the segment is not cut at
            // all.
            return parts is { Count: 1 } && parts[0].Item1 == 0 && parts[0].Item2 == 1;
        }

        if (filled)
        {
            // A count of 512 is passed in; when regions come back null, the fill cannot be split
            // and the path is removed.
            var regions = RedactGeometry.RegionsOutside(bounds, near, 512);
            if (regions is null) { foreach (var operationIndex in ops) Replace(operationIndex, Array.Empty<byte>()); Touch(); _context.Report.PathsRemoved++; return; }
            // Even-odd painting stays even-odd for the rewritten fill.
            var fillOperator = paint is "f*" or "B*" or "b*" ? "f*" : "f";
            foreach (var region in regions)
            {
                var drew = false;
                foreach (var (points, _) in segments)
                {
                    // Each subpath is clipped on its own, so a fill that relied on several
                    // subpaths together is split per region.
                    if (points.Count < 3) continue;
                    var kept = RedactGeometry.Clip(points, region);
                    if (kept.Count < 3) continue;
                    Move(kept[0], "m");
                    foreach (var point in kept.Skip(1)) Move(point, "l");
                    text.Append("h\n");
                    drew = true;
                }
                if (drew) text.Append(fillOperator).Append('\n');
            }
        }
        if (stroked)
        {
            var wrote = false;
            foreach (var (points, closed) in segments)
            {
                if (points.Count < 2) continue;
                var pieces = new List<(PdfPoint, PdfPoint)>();
                for (var i = 0; i + 1 < points.Count; i++) pieces.Add((points[i], points[i + 1]));
                // A closed subpath gets its closing segment unless it already ends where it
                // started.
                if (closed && points[0] != points[^1]) pieces.Add((points[^1], points[0]));
                // A path no mark reaches is written as it was, closed if it was.
                if (pieces.All(OutsideWholly)) { Move(points[0], "m"); foreach (var p in points.Skip(1)) Move(p, "l"); if (closed) text.Append("h\n"); wrote = true; continue; }
                PdfPoint? reached = null;
                foreach (var (a, b) in pieces)
                    foreach (var (from, to) in RedactGeometry.OutsideParts(a, b, near))
                    {
                        var start = RedactGeometry.Lerp(a, b, from);
                        var finish = RedactGeometry.Lerp(a, b, to);
                        // A new moveto starts only where the previous piece did not end, so cut
                        // pieces along a line stay joined.
                        if (reached is null || reached.Value.DistanceTo(start) > 1e-6) Move(start, "m");
                        Move(finish, "l");
                        reached = finish;
                        wrote = true;
                    }
            }
            if (wrote) text.Append("S\n");
        }
        // Every construction operator is dropped, and then the painting operator, which is in the
        // same list, is given the new path.
        foreach (var operationIndex in ops) Replace(operationIndex, Array.Empty<byte>());
        // With a fill, each region is filled in turn and any stroke follows, so B becomes separate
        // fills and one stroke.
        Replace(index, text.ToString());
        Touch();
        _context.Report.PathsCut++;
    }

    // ---------- images and forms ----------

    private void Draw(int index, Operation operation, State state)
    {
        var name = operation.OperandFromEnd(0)?.Name;
        var value = Named("XObject", name);
        // A missing or non-stream XObject is left drawn as it is.
        if (_context.Resolve(value) is not PdfStream stream) return;
        switch ((_context.Resolve(stream.Dictionary["Subtype"]) as PdfName)?.Value)
        {
            case "Image":
                // Null means the image is untouched; otherwise Swap handles removal or the new
                // image.
                var image = _context.Images.Redact(stream, state.Ctm, _marks, Resources, value as PdfReference);
                if (image is not null) Swap(index, image);
                return;
            case "Form":
                DrawForm(index, value as PdfReference, stream, state);
                return;
        }
    }

    private void DrawForm(int index, PdfReference? reference, PdfStream form, State state)
    {
        // Past depth 12, or for a form already on the chain, the form is drawn as it was.
        if (_depth >= 12 || reference is not null && _forms.Contains(reference.Number)) return;
        var dictionary = form.Dictionary;
        // Matrix is used only when it is six numbers, else identity; non-number entries would give
        // 0 through Number.
        var matrix = _context.Resolve(dictionary["Matrix"]) is PdfArray array && array.Count == 6
                     && array.Items.All(n => _context.Resolve(n) is PdfNumber)
            ? new ContentMatrix(Number(array[0]), Number(array[1]), Number(array[2]), Number(array[3]), Number(array[4]), Number(array[5]))
            : ContentMatrix.Identity;
        // The form matrix applies before the CTM at the draw.
        var placed = matrix.Then(state.Ctm);

        if (_context.Resolve(dictionary["BBox"]) is PdfArray boxArray && boxArray.Count == 4
            && boxArray.Items.All(n => _context.Resolve(n) is PdfNumber))
        {
            var x0 = Number(boxArray[0]); var y0 = Number(boxArray[1]);
            var x1 = Number(boxArray[2]); var y1 = Number(boxArray[3]);
            var spot = new[] { RedactGeometry.Apply(placed, x0, y0), RedactGeometry.Apply(placed, x1, y0), RedactGeometry.Apply(placed, x1, y1), RedactGeometry.Apply(placed, x0, y1) };
            // A form whose placed bounding box misses every mark is left alone; without a valid
            // BBox the form is always read.
            if (!RedactGeometry.Overlaps(spot, _marks)) return;
        }

        // A form without its own resources draws from the ones in effect here.
        var resources = _context.Resolve(dictionary["Resources"]) as PdfDictionary ?? Resources;
        byte[] content;
        try { content = _context.File.Decoded(form); }
        catch (Exception) { throw new RedactionException(RedactionException.Reason.Unsafe, "A form under a mark could not be read."); }

        // A copy is used so the chain covers only this branch, and a form drawn twice side by side
        // is still entered both times.
        var forms = new HashSet<int>(_forms);
        if (reference is not null) forms.Add(reference.Number);
        var nested = new ContentRedactor(_context, resources, _marks, _depth + 1, forms);
        var rewritten = nested.Redact(content, placed);
        // An unchanged form keeps its original Do.
        if (!nested.Changed) return;

        var redactedDictionary = dictionary.Copy();
        // Entries describing the old encoded data or old metadata are cleared before the new data
        // is attached.
        foreach (var removed in new[] { "Length", "Filter", "DecodeParms", "F", "FFilter", "FDecodeParms", "DL", "PieceInfo", "LastModified", "Metadata" })
            redactedDictionary[removed] = null;
        redactedDictionary["Filter"] = new PdfName("FlateDecode");
        // A form that inherited resources is given them outright, as its new content may use names
        // added during the nested pass.
        if (nested.ResourcesChanged || dictionary["Resources"] is null) redactedDictionary["Resources"] = nested.Resources;
        var replacement = _context.Store.Add(new PdfStream(redactedDictionary, Objects.StreamFilters.Deflate(rewritten)));
        foreach (var mcid in nested.TouchedMcids) TouchedMcids.Add(mcid);
        _context.Report.FormsChanged++;
        // The new form is added under a fresh name rather than written over the original, which
        // PruneXObjects may later remove.
        Replace(index, "/" + AddResource("XObject", replacement) + " Do");
        Touch();
    }

    /// <summary>
    /// Anything that does not resolve to a number reads as 0.
    /// </summary>
    private double Number(PdfObject value) => _context.Resolve(value) is PdfNumber number ? number.Value : 0;

    private void DrawInline(int index, Operation operation, State state)
    {
        // The inline image's whole byte range, BI through EI, is handed over as written.
        var raw = _content.AsSpan(operation.Start, operation.End - operation.Start).ToArray();
        var image = _context.Images.RedactInline(raw, state.Ctm, _marks, Resources);
        if (image is not null) Swap(index, image);
    }

    private void Swap(int index, PdfReference image)
    {
        // The Removed sentinel means the image is dropped entirely; any other reference is drawn
        // in its place.
        if (ReferenceEquals(image, ImageRedactor.Removed)) Replace(index, Array.Empty<byte>());
        else Replace(index, "/" + AddResource("XObject", image) + " Do");
        Touch();
    }

    // ---------- marked content ----------

    /// <summary>
    /// Marked content over rewritten material records its MCID, and when it carried a
    /// replacement or alternate text it is rewritten with only its tag and MCID.
    /// </summary>
    private void ReplaceTouchedMarkedContent()
    {
        foreach (var index in _touchedMarked)
        {
            var operation = _stream.Operations[index];
            if (operation.Name != "BDC") continue;
            // A missing tag falls back to Span.
            var tag = operation.OperandFromEnd(1)?.Name ?? "Span";
            var properties = operation.OperandFromEnd(0);
            int? mcid = null;
            var carriesText = false;
            if (properties?.Entries is { } entries)
            {
                if (entries.TryGetValue("MCID", out var value) && value.Number is { } number)
                    mcid = (int)number;
                carriesText = entries.ContainsKey("ActualText") || entries.ContainsKey("Alt") || entries.ContainsKey("E");
            }
            else if (properties?.Name is { } propertiesName)
            {
                var resolved = _context.Resolve(Named("Properties", propertiesName)) as PdfDictionary;
                if (resolved is not null && _context.Resolve(resolved["MCID"]) is PdfNumber number) mcid = number.Int;
                carriesText = resolved is not null && (resolved.ContainsKey("ActualText") || resolved.ContainsKey("Alt") || resolved.ContainsKey("E"));
            }
            if (mcid is { } touchedMcid) TouchedMcids.Add(touchedMcid);
            if (carriesText)
            {
                var buffer = new MemoryStream();
                Objects.PdfSerializer.WriteName(buffer, tag);
                // The serializer escapes the tag as a PDF name, and the result is read back as
                // ASCII for the new operator text.
                var encodedTag = System.Text.Encoding.ASCII.GetString(buffer.ToArray());
                Replace(index, mcid is { } identifier
                    ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{encodedTag} <</MCID {identifier}>> BDC")
                    : $"{encodedTag} BMC");
            }
        }
    }
}
