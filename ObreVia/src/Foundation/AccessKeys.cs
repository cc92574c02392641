using System.Text.RegularExpressions;

namespace ObreVia.Foundation;

/// <summary>
/// Removes access-key markup from a label: a parenthesised "(_X)" alias and single
/// underscores, while "__" becomes a literal underscore.
/// </summary>
public static partial class AccessKeys
{
    public static string Remove(string text)
    {
        // This runs first so "Open (_O)" loses the whole alias and becomes "Open", leaving no
        // stray parentheses.
        text = Parenthesised().Replace(text, "");
        return Underscore().Replace(text, match => match.Value == "__" ? "_" : "");
    }

    [GeneratedRegex(@"\s?\(_[^)]\)")]
    private static partial Regex Parenthesised();

    /// <summary>
    /// "__" comes first in the alternation so a double underscore is matched as one pair, not as
    /// two singles.
    /// </summary>
    [GeneratedRegex("__|_")]
    private static partial Regex Underscore();
}
