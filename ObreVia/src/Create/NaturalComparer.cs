using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ObreVia.Create;

/// <summary>
/// Orders names as people count: IMG_2 before IMG_10, Page 9 before
/// Page 10 — by the numbers, and not letter by letter.
/// </summary>
public sealed class NaturalComparer : IComparer<string>
{
    /// <summary>
    /// A shared instance; the comparer holds no state.
    /// </summary>
    public static readonly NaturalComparer Instance = new();

    public int Compare(string x, string y)
    {
        // Only file names are compared, so folders do not affect the order; null counts as an
        // empty name.
        string a = Path.GetFileName(x ?? ""), b = Path.GetFileName(y ?? "");
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
            {
                int ei = i, ej = j;
                while (ei < a.Length && char.IsDigit(a[ei])) ei++;
                while (ej < b.Length && char.IsDigit(b[ej])) ej++;
                // Leading zeros are dropped, so "007" and "7" compare equal here and the
                // comparison moves on past them.
                string na = a[i..ei].TrimStart('0'), nb = b[j..ej].TrimStart('0');
                int byLength = na.Length.CompareTo(nb.Length);
                if (byLength != 0) return byLength; // 9 before 10, without padding
                int byDigits = string.CompareOrdinal(na, nb);
                if (byDigits != 0) return byDigits;
                i = ei; j = ej;
            }
            else
            {
                // Other characters compare one at a time, ignoring case under the current culture.
                int byChar = string.Compare(a[i].ToString(), b[j].ToString(),
                    CultureInfo.CurrentCulture, CompareOptions.IgnoreCase);
                if (byChar != 0) return byChar;
                i++; j++;
            }
        }
        // When one name runs out first, the shorter remainder sorts first, so "Page" comes before
        // "Page 2".
        return (a.Length - i).CompareTo(b.Length - j); // a prefix before the longer name
    }
}
