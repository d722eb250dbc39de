/*
 * Parses a comma-separated list of numbers using invariant culture, silently skipping empty and
 * unparseable entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Libraries
{
    public static class StringUtils
    {
        public static List<float> ParseFloatList(string raw)
        {
            var list = new List<float>();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return list;
            }

            var parts = raw.Split(',', StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                // Example: "1.5, x,,2" gives [1.5, 2]; the space before x is allowed by
                // NumberStyles.Float, but x itself fails to parse.
                if (float.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                {
                    list.Add(value);
                }
            }

            return list;
        }
    }
}
