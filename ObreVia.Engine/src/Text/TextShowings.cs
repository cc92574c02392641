/*
 * Walks a content stream's operations once, in order, keeping a stack of graphics states that q
 * pushes and Q pops, and records a Showing for every Tj, TJ, ' and " operation. Each state carries
 * the CTM, line matrix, leading, render mode, whether a font was set, and a clip box taken from
 * the bounding box of each path that W or W* turns into a clip. Runs start at BT and at each line
 * move, and a text object shown in render modes 4 to 7 marks later showings as text-clipped.
 */
namespace ObreVia.Engine.Text;

/// <summary>The text paint operations marked on a content-stream token list, each with the run it belongs to and its text matrix.</summary>
public sealed class TextShowings
{
    /// <summary>
    /// One stack entry; as a struct it is copied on q and on each read, so every change must be
    /// written back to stack[top] to take effect.
    /// </summary>
    private struct State
    {
        public bool HasFont;
        public double Leading;
        public int RenderMode;
        public PdfRect? Clip;
        /// <summary>
        /// Set at ET when that text object used render mode 4 or above; it lasts until a Q pops
        /// this entry.
        /// </summary>
        public bool ClippedByText;

        public ContentMatrix Ctm;
        public ContentMatrix Line;
        /// <summary>
        /// Index of the operation that began the current run: BT, Td, TD, Tm, T*, ' or ".
        /// </summary>
        public int Run;
    }

    public IReadOnlyList<Showing> Showings { get; }

    /// <summary>The stream's operations, which <see cref="Showing.Operation"/> indexes.</summary>
    public IReadOnlyList<Operation> Operations { get; }

    public TextShowings(ContentStream stream)
    {
        // The base entry is never popped, so stack[top] exists even when Q outnumbers q.
        List<State> stack = [new State { Ctm = ContentMatrix.Identity, Line = ContentMatrix.Identity }];
        int? textObjectStart = null;
        bool hasGlyphClip = false;
        // Path bounding box, as a union of every segment's endpoints and control points.
        PdfRect path = PdfRect.Null;
        bool hasClip = false;
        var showings = new List<Showing>();
        Operations = stream.Operations;

        for (int index = 0; index < stream.Operations.Count; index++)
        {
            Operation operation = stream.Operations[index];
            int top = stack.Count - 1;
            State state = stack[top];
            // Maps a point through the CTM in force now and grows the path box by it; with CTM [2
            // 0 0 2 10 0], the point (5, 0) lands at (20, 0).
            void add(double x, double y)
            {
                ContentMatrix ctm = stack[top].Ctm;
                path = path.Union(new PdfRect(ctm.A * x + ctm.C * y + ctm.E, ctm.B * x + ctm.D * y + ctm.F, 0, 0));
            }

            switch (operation.Name)
            {
                // graphics state
                case "q":
                    stack.Add(state);
                    break;
                case "Q":
                    if (stack.Count > 1) stack.RemoveAt(top);
                    break;
                case "cm":
                    ContentMatrix concat = ContentMatrix.Of(operation);
                    state.Ctm = concat.Then(state.Ctm);
                    stack[top] = state;
                    break;

                // path building; a curve's endpoints and control points all lie in the path's bounding box
                case "m":
                case "l":
                    // x is Number(1) and y is Number(0), the last operand; for 10 20 m the point
                    // is (10, 20).
                    add(operation.Number(1), operation.Number(0));
                    break;
                case "v":
                case "y":
                case "c":
                    // c carries three point pairs, v and y two; all are added because a Bézier
                    // curve lies within the hull of its points.
                    int pairs = operation.Name == "c" ? 3 : 2;
                    for (int j = 0; j < pairs; j++) add(operation.Number(j * 2 + 1), operation.Number(j * 2));
                    break;
                case "re":
                    double x = operation.Number(3), y = operation.Number(2),
                        width = operation.Number(1), height = operation.Number(0);
                    // All four corners are added, so a negative width or height, or a rotated CTM,
                    // still gives the whole box.
                    add(x, y); add(x + width, y); add(x, y + height); add(x + width, y + height);
                    break;

                // clipping and path painting
                case "W":
                case "W*":
                    hasClip = true;
                    break;
                case "S": case "s":
                case "f": case "F": case "f*":
                case "B": case "B*": case "b": case "b*":
                case "n":
                    // The clip takes effect at the painting operator that ends the path and is
                    // intersected with any clip already on this entry, so a Q restores the wider
                    // one.
                    if (hasClip && !path.IsNull)
                    {
                        stack[top] = state with { Clip = state.Clip is { } previous ? previous.Intersection(path) : path };
                    }
                    path = PdfRect.Null;
                    hasClip = false;
                    break;

                // text objects
                case "BT":
                    textObjectStart = index;
                    // A new text object resets the line matrix and starts a run at BT.
                    stack[top] = state with { Line = ContentMatrix.Identity, Run = index };
                    hasGlyphClip = false;
                    break;
                case "ET":
                    textObjectStart = null;
                    // The flag goes onto the current entry, so it affects showings after this ET,
                    // not those inside it.
                    if (hasGlyphClip) stack[top] = state with { ClippedByText = true };
                    break;

                case "Tf":
                    stack[top] = state with { HasFont = true };
                    break;
                case "TL":
                    stack[top] = state with { Leading = operation.Number(0) };
                    break;
                case "Tr":
                {
                    double mode = operation.Number(0);
                    // Only values in (-1, 8) are taken, truncated toward zero to 0 through 7; 7.5
                    // gives 7, while 9 leaves the old mode.
                    if (mode > -1 && mode < 8) stack[top] = state with { RenderMode = (int)mode };
                    break;
                }
                case "Td":
                case "TD":
                    // TD also sets leading to minus ty; after 0 -14 TD the leading is 14, so a
                    // later T* moves down 14.
                    if (operation.Name == "TD") state.Leading = -operation.Number(0);
                    state.Line = ContentMatrix.Translation(operation.Number(1), operation.Number(0)).Then(state.Line);
                    stack[top] = state with { Run = index };
                    break;
                case "Tm":
                    stack[top] = state with { Line = ContentMatrix.Of(operation), Run = index };
                    break;
                case "T*":
                    state.Line = ContentMatrix.Translation(0, -state.Leading).Then(state.Line);
                    stack[top] = state with { Run = index };
                    break;

                case "Tj": case "TJ": case "'": case "\"":
                    ContentMatrix showingMatrix = state.Line;
                    if (operation.Name == "'" || operation.Name == "\"")
                    {
                        state.Line = ContentMatrix.Translation(0, -state.Leading).Then(state.Line);
                        state.Run = index;
                        stack[top] = state;
                    }
                    Operand? showing = operation.OperandFromEnd(0);
                    // Tj, ' and " need a non-empty string as last operand; TJ needs an array with
                    // at least one item whose bytes are non-empty.
                    bool showsGlyphs = showing?.Type == Operand.Kind.String
                        ? operation.Name != "TJ" && showing.Value.Bytes.Length != 0
                        : showing?.Type == Operand.Kind.Array
                          && operation.Name == "TJ"
                          && showing.Value.Items.Any(item => item.Bytes is { Length: > 0 });
                    // In PDF, render modes 4 to 7 add glyphs to the clipping path; the flag is
                    // read at ET.
                    if (state.RenderMode >= 4) hasGlyphClip = true;
                    // CreatesObject needs both glyph bytes and an earlier Tf in this state.
                    showings.Add(new() { Operation = index, Name = operation.Name, CreatesObject = showsGlyphs && state.HasFont, Run = state.Run, TextObject = textObjectStart, LineMatrix = showingMatrix, Ctm = state.Ctm, RenderMode = state.RenderMode, Clip = state.Clip, ClippedByText = state.ClippedByText });
                    break;
            }
        }

        Showings = showings;
    }

    /// <summary>
    /// Run and TextObject are operation indexes like Operation; TextObject is null outside BT and
    /// ET, and Clip is null when no clip path was set.
    /// </summary>
    public sealed record Showing
    {
        public required int Operation { get; init; }
        public required string Name { get; init; }
        public required bool CreatesObject { get; init; }
        public required int Run { get; init; }
        public int? TextObject { get; init; }
        public required ContentMatrix LineMatrix { get; init; }
        public required ContentMatrix Ctm { get; init; }
        public required int RenderMode { get; init; }
        public PdfRect? Clip { get; init; }
        public required bool ClippedByText { get; init; }
    }
}
