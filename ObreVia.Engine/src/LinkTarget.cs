namespace ObreVia.Engine;

/// <summary>Where a link sends you.</summary>
public abstract record LinkTarget
{
    /// <param name="Index">Zero-based.</param>
    public sealed record ToPage(int Index) : LinkTarget;

    /// <summary>
    /// For links that leave the document instead of going to a page.
    /// </summary>
    public sealed record ToUrl(Uri Url) : LinkTarget;
}
