namespace ObreVia.Engine.Text;

/// <summary>
/// One operation of a content stream.
///
/// Taken from a content stream exactly as written.
/// </summary>
public sealed class Operation
{
    /// <summary>Where the operator sits in the content stream, so that it can be changed in place.</summary>
    public int Start { get; }

    /// <summary>
    /// The end offset is exclusive, so End minus Start is the operation's length in bytes.
    /// </summary>
    public int End { get; }

    public string Name { get; }

    public Operand[] Operands { get; }

    public Operation(string name, Operand[] operands, int start, int end)
    {
        Name = name;
        Operands = operands;
        Start = start;
        End = end;
    }

    /// <summary>
    /// Operands are counted from the end, since the operator's fixed operands come last; null when
    /// there are too few.
    /// </summary>
    public Operand? OperandFromEnd(int n) => Operands.Length > n ? Operands[^(n + 1)] : null;

    /// <summary>
    /// A missing or non-numeric operand reads as 0.
    /// </summary>
    public double Number(int fromEnd) => OperandFromEnd(fromEnd)?.Number ?? 0;
}
