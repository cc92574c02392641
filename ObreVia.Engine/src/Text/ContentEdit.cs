using System.Text;
using ObreVia.Engine.Objects;

namespace ObreVia.Engine.Text;

/// <summary>
/// Replaces the drawing operators of existing text showings with text of your own.
///
/// The showings are chosen by their ordinals among the showings that create text objects. The
/// replacement is written in the first chosen showing's place, in its text space.
///
/// Anything we do not understand stops the edit rather than producing a page that merely looks right.
/// </summary>
public sealed class ContentEdit
{
    private readonly byte[] _content;
    private readonly ContentStream _stream;
    private readonly List<TextShowings.Showing> _removed;
    private readonly TextShowings.Showing _first;

    public PdfRect? Clip => _first.Clip;

    public ContentEdit(IReadOnlySet<int> ordinals, int objectCount, byte[] content)
    {
        var stream = new ContentStream(content);
        IReadOnlyList<TextShowings.Showing> showings = new TextShowings(stream).Showings;

        var creating = showings.Where(s => s.CreatesObject).ToList();
        // The generated object count must match the caller's, or the ordinals could point at
        // different showings than the caller chose.
        if (creating.Count != objectCount || ordinals.Count == 0 || ordinals.Max() >= creating.Count)
            throw new TextEditException(TextEditException.Reason.NotEditable, TextEditProblem.NotMatched);

        // The ordinals are absolute, so they are resolved to showings; taking them only from the ends
        // of a sequence while declaring the middle matched would delete text we never saw.
        List<TextShowings.Showing> removed = [.. ordinals.Order().Select(o => creating[o])];
        TextShowings.Showing first = creating[ordinals.Min()];
        var selected = removed.Select(s => s.Operation).ToHashSet();

        // Another showing on the same line would be overprinted.
        var selectedRuns = new HashSet<int>();
        // Runs are recorded in stream order, so a showing on a selected line is only caught when
        // it comes after a selected one.
        foreach (TextShowings.Showing s in showings)
        {
            if (selected.Contains(s.Operation)) selectedRuns.Add(s.Run);
            else if (s.CreatesObject && selectedRuns.Contains(s.Run))
                throw new TextEditException(TextEditException.Reason.NotEditable, TextEditProblem.SharesLine);
        }

        // Render modes 4 and up add to the clipping path, so removing such a showing, or one
        // sharing its text object, would change what later content is clipped to.
        if (removed.Any(s => s.RenderMode >= 4) || first.ClippedByText
            || first.TextObject is { } textObject && showings.Any(s => s.TextObject == textObject && s.RenderMode >= 4))
            throw new TextEditException(TextEditException.Reason.NotEditable, TextEditProblem.ClipsContent);

        // Checked here as well so that a singular transformation fails before any edit is built.
        if (first.Ctm.Inverted is not { } inverse)
            throw new TextEditException(TextEditException.Reason.Failed, null);

        _content = content;
        _stream = stream;
        _removed = removed;
        _first = first;
    }

    /// <summary>
    /// Writes generated content in the removed showings' place.
    ///
    /// With `spaceCode` and `stretches`, every space of a generated run is widened by that run's
    /// stretch; see <see cref="WidenSpaces"/>.
    ///
    /// Nothing between calls shares state, so repeated calls with identical inputs produce identical output.
    /// </summary>
    public byte[] Applying(byte[] generated, int generatedObjects,
        IReadOnlyList<double?>? stretches = null, ushort? spaceCode = null)
    {
        var insertion = new List<byte>();
        if (generatedObjects > 0) // with nothing generated, the showings are only removed
        {
            byte[] text = generated;
            if (spaceCode is { } code && stretches is not null
                && stretches.Any(s => s is not null))
                text = WidenSpaces(generated, stretches, code);

            var generatedStream = new ContentStream(text);

            if (new TextShowings(generatedStream).Showings.Count(s => s.CreatesObject) != generatedObjects
                || _first.Ctm.Inverted is not { } inverse)
                throw new TextEditException(TextEditException.Reason.Failed, null);

            var checkedBytes = text.ToList();
            // A leading q followed by cm is the generated content's own setup; that cm is dropped,
            // leaving only the inverse written below.
            if (generatedStream.Operations.Count > 1 && generatedStream.Operations[0].Name == "q" && generatedStream.Operations[1].Name == "cm")
            {
                Operation own = generatedStream.Operations[1];
                checkedBytes.RemoveRange(own.Start, own.End - own.Start);
            }

            var header = new StringBuilder("\n");
            // Generated content cannot run inside the open text object, so it is closed first and
            // reopened after.
            if (_first.TextObject is not null)
                header.Append("ET\n");
            header.Append("q\n");
            // The inverse undoes the removed showing's transformation, so generated coordinates
            // are read in the default space.
            if (!inverse.IsIdentity)
                header.Append(inverse.Pdf).Append(" cm\n");
            // Inert text state: nothing then depends on knowing the removed showing's.
            header.Append("0 Tc 0 Tw 100 Tz 0 Ts\n");

            insertion.AddRange(Encoding.ASCII.GetBytes(header.ToString()));
            insertion.AddRange(checkedBytes);
            insertion.AddRange("\nQ\n"u8.ToArray());

            // The text object is reopened at the removed showing's line matrix, so what follows starts
            // where it did.
            if (_first.TextObject is not null)
                insertion.AddRange(Encoding.ASCII.GetBytes("BT\n" + _first.LineMatrix.Pdf + " Tm\n"));
        }

        var edits = _removed
            .Select(showing =>
            {
                Operation operation = _stream.Operations[showing.Operation];
                // Every removal happens in one pass at absolute offsets; the insertion belongs with the
                // first showing.
                var text = showing.Operation == _first.Operation ? new List<byte>(insertion) : [];
                // The ' and " operators also move to the next line, so that move is kept with T*
                // after the removal.
                switch (showing.Name)
                {
                    case "'":
                        text.AddRange(" T*\n"u8.ToArray());
                        break;
                    case "\"":
                        // The operands of " are word spacing, character spacing, then the string, so
                        // Number(2) is the word spacing and Number(1) the character spacing.
                        string wordSpacing = ContentMatrix.Format(operation.Number(2));
                        string characterSpacing = ContentMatrix.Format(operation.Number(1));
                        // For example, 2 1 (x) " becomes 2 Tw 1 Tc T* once the showing is removed.
                        text.AddRange(Encoding.ASCII.GetBytes($" {wordSpacing} Tw {characterSpacing} Tc T*\n"));
                        break;
                }
                // Offsets are into the original content; the ascending order below lets a single
                // forward copy splice every edit.
                return (start: operation.Start, end: operation.End, insert: text);
            })
            .OrderBy(edit => edit.start)
            .ToList();

        var result = new List<byte>(_content.Length + insertion.Count + 64);
        int at = 0;
        foreach ((int start, int end, List<byte> insert) in edits)
        {
            result.AddRange(_content.AsSpan(at, start - at));
            // Spaces around each splice keep tokens on either side from running together.
            result.Add((byte)' ');
            result.AddRange(insert);
            result.Add((byte)' ');
            at = end;
        }
        result.AddRange(_content.AsSpan(at));
        return result.ToArray();
    }

    /// <summary>
    /// Rewrites each Tj or TJ showing of <paramref name="content"/> that has a stretch as a TJ in which
    /// every two-byte <paramref name="spaceCode"/> is followed by that stretch as a position adjustment.
    /// </summary>
    public static byte[] WidenSpaces(byte[] content, IReadOnlyList<double?> stretches, ushort spaceCode)
    {
        var show = new TextShowings(new ContentStream(content));
        var showings = show.Showings.Where(s => s.CreatesObject).ToList();

        var edited = content.ToList();
        // Edits are made from the last showing back, so offsets of earlier operations stay valid
        // after lengths change.
        for (int index = Math.Min(showings.Count, stretches.Count) - 1; index >= 0; index--)
        {
            if (stretches[index] is not { } stretch)
                continue;

            Operation operation = show.Operations[showings[index].Operation];
            // Only Tj with a string or TJ with an array is rewritten; any other shape is left as
            // written.
            if (operation.OperandFromEnd(0) is not { } operand
                || !((operand.Type == Operand.Kind.Array && operation.Name == "TJ") || (operand.Type == Operand.Kind.String && operation.Name == "Tj")))
                continue;
            var strings = operand.Type == Operand.Kind.Array ? operand.Items! : [operand];

            // Each string is split after every space code with the stretch following it, and everything
            // is written back as hex strings.
            var text = new StringBuilder("[");
            foreach (Operand item in strings)
            {
                // Strings of odd length cannot be read as two-byte codes, so they are copied
                // whole.
                if (item.Bytes is { } bytes && bytes.Length % 2 == 0)
                {
                    var part = new List<byte>();
                    for (int offset = 0; offset < bytes.Length; offset += 2)
                    {
                        part.Add(bytes[offset]);
                        part.Add(bytes[offset + 1]);
                        if ((bytes[offset] << 8 | bytes[offset + 1]) == spaceCode)
                        {
                            // With stretch -50, <00410020 0042> becomes <00410020> -50 <0042>.
                            text.Append(Hex(part)).Append(' ').Append(ContentMatrix.Format(stretch)).Append(' ');
                            part.Clear();
                        }
                    }
                    // Bytes after the last space code stay in one final string.
                    if (part.Count > 0) text.Append(Hex(part));
                }
                else if (item.Bytes is { } whole) text.Append(Hex(whole));
                else if (item.Number is { } number) text.Append(' ').Append(ContentMatrix.Format(number)).Append(' ');
            }
            text.Append("] TJ");

            edited.RemoveRange(operation.Start, operation.End - operation.Start);
            edited.InsertRange(operation.Start, Encoding.ASCII.GetBytes(text.ToString()));
        }
        return edited.ToArray();
    }

    private static string Hex(IEnumerable<byte> bytes) => "<" + Convert.ToHexString(bytes.ToArray()) + ">";
}
