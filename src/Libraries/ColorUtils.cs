/*
 * Static colour helpers that make a colour fully transparent, compare colours in three ways
 * (exactly, approximately per channel, or as a squared four-channel distance), compare colour
 * arrays element by element, and turn comma-separated text into a list of colours. Each method
 * stands alone and keeps no state, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Libraries
{
    public static class ColorUtils
    {
        /// <summary>The same colour with zero alpha (what a hidden sector fades to).</summary>
        public static Color FadeOut(Color color)
        {
            return new Color(color.r, color.g, color.b, 0f);
        }

        /// <summary>Squared distance between two colours over r, g, b and a.</summary>
        public static float Difference(Color a, Color b)
        {
            float dr = a.r - b.r;
            float dg = a.g - b.g;
            float db = a.b - b.b;
            float da = a.a - b.a;
            return dr * dr + dg * dg + db * db + da * da;
        }

        /// <summary>
        /// True only when each of r, g, b and a passes Mathf.Approximately, so a tiny difference in
        /// alpha alone makes the colours unequal.
        /// </summary>
        public static bool Approximately(Color a, Color b)
        {
            return Mathf.Approximately(a.r, b.r)
                && Mathf.Approximately(a.g, b.g)
                && Mathf.Approximately(a.b, b.b)
                && Mathf.Approximately(a.a, b.a);
        }

        public static bool ArraysEqual(Color[] a, Color[] b)
        {
            // Arrays of different lengths are unequal before any element is looked at; a null
            // array throws on the Length access.
            if (a.Length != b.Length)
            {
                return false;
            }

            for (int i = 0; i < a.Length; i++)
            {
                // Uses exact Color.Equals, not Approximately, so colours that differ only by
                // rounding count as different.
                if (!a[i].Equals(b[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>Parses a comma-separated list of HTML colours ("#RRGGBB", "red", ...), skipping bad tokens.</summary>
        public static List<Color> ParseListFromStr(string raw)
        {
            var list = new List<Color>();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return list;
            }

            // Empty pieces from doubled commas are dropped and each remaining piece is trimmed, so
            // " red, ,#00FF00" gives two colours; unparsable pieces are skipped without any error.
            var parts = raw.Split(',', StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                if (ColorUtility.TryParseHtmlString(part.Trim(), out var color))
                {
                    list.Add(color);
                }
            }

            return list;
        }
    }
}
