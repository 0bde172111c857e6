using System;
using System.Collections.Generic;

namespace CyreNia;

/// <summary>
/// Orders text the way a number among it is read, so "2" comes before "10". Plain string
/// comparison puts the tenth part after the first and before the second, which is exactly
/// what a user scanning a model's contents does not expect.
/// </summary>
public sealed class NaturalOrder : IComparer<string>
{
    public static readonly NaturalOrder Instance = new();

    public int Compare(string a, string b)
    {
        // Same reference, or both null, is equal; null sorts before any string.
        if (ReferenceEquals(a, b)) return 0;
        if (a == null) return -1;
        if (b == null) return 1;

        var i = 0;
        var j = 0;
        while (i < a.Length && j < b.Length)
        {
            // A run of digits on both sides is compared as one number.
            if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
            {
                var start = i;
                var s = j;
                while (i < a.Length && char.IsDigit(a[i])) i++;
                while (j < b.Length && char.IsDigit(b[j])) j++;

                // Leading zeros are set aside before the numbers are measured, so "007"
                // and "7" compare equal.
                var x = a.Substring(start, i - start).TrimStart('0');
                var y = b.Substring(s, j - s).TrimStart('0');

                // With zeros trimmed, the longer run is the larger number, with no parsing and so
                // no overflow. For example, "123" beats "45".
                if (x.Length != y.Length) return x.Length.CompareTo(y.Length);
                // At equal length, ordinal order of the digits is numeric order.
                var byValue = string.CompareOrdinal(x, y);
                if (byValue != 0) return byValue;
            }
            else
            {
                // Letters are compared ignoring case.
                var c = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                if (c != 0) return c;
                i++;
                j++;
            }
        }

        // Whatever is left decides, so "a" comes before "a1".
        return (a.Length - i).CompareTo(b.Length - j);
    }
}
