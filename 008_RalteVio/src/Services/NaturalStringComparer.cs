/*
 * Orders strings naturally. Each string is split into digit runs (with an optional comma or point
 * fraction) and non-digit runs, and the runs are compared pair by pair.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace RalteVio.Services
{
    internal sealed class NaturalStringComparer : IComparer<string>
    {
        public static readonly NaturalStringComparer Instance = new NaturalStringComparer();
        private static readonly Regex Parts = new Regex(@"\d+(?:[.,]\d+)?|\D+", RegexOptions.Compiled);
        public int Compare(string? left, string? right)
        {
            // The same reference, including two nulls, is equal, and null sorts before any string.
            if (ReferenceEquals(left, right)) return 0;
            if (left is null) return -1;
            if (right is null) return 1;

            var a = Parts.Matches(left);
            var b = Parts.Matches(right);
            var count = Math.Min(a.Count, b.Count);
            for (var i = 0; i < count; i++)
            {
                var av = a[i].Value;
                var bv = b[i].Value;
                int cmp;
                // Both runs must parse for a numeric comparison. A comma becomes a point, so "1,5"
                // equals "1.5", and "file2" precedes "file10" because 2 < 10. Other runs compare
                // by current-culture text, ignoring case.
                if (decimal.TryParse(av.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var ad)
                    && decimal.TryParse(bv.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var bd))
                    cmp = ad.CompareTo(bd);
                else
                    cmp = StringComparer.CurrentCultureIgnoreCase.Compare(av, bv);
                if (cmp != 0) return cmp;
            }
            // When all shared runs are equal, fewer runs sorts first, so "a" precedes "a1".
            return a.Count.CompareTo(b.Count);
        }
    }
}
