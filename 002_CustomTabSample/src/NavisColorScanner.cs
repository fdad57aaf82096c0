using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace CustomTabSample
{
    /// <summary>
    /// Looser than TryExtractColor: it matches any key holding the colour word.
    /// </summary>
    public static class NavisColorScanner
    {
        /// <summary>
        /// Scans a flattened dictionary of { categoryName => { propName => rawVal } }
        /// for the properties of one category holding the word "red", "green", or "blue" in their
        /// names. Returns true only if all three were found.
        /// </summary>
        public static bool TryFindRGBInNavisProps(
            Dictionary<string, Dictionary<string, string>> navisProps,
            out float foundR,
            out float foundG,
            out float foundB)
        {
            foundR = 0f;
            foundG = 0f;
            foundB = 0f;

            bool gotR = false, gotG = false, gotB = false;

            foreach (var cat in navisProps)
            {
                var propsDict = cat.Value;
                // All three channels must come from the same category
                gotR = gotG = gotB = false;

                foreach (var prop in propsDict)
                {
                    string k = prop.Key;
                    string v = prop.Value;

                    string kLower = k.ToLowerInvariant();

                    // ---- CHECK IF PROPERTY NAME HOLDS THE WORD "red" (so "Hundred" is not red) ----
                    if (!gotR && Regex.IsMatch(kLower, "(?<![a-z])red(?![a-z])"))
                    {
                        if (TryParseFloat(v, out float fr))
                        {
                            foundR = fr;
                            gotR = true;
                        }
                    }
                    // ---- CHECK IF PROPERTY NAME HOLDS THE WORD "green" ----
                    else if (!gotG && Regex.IsMatch(kLower, "(?<![a-z])green(?![a-z])"))
                    {
                        if (TryParseFloat(v, out float fg))
                        {
                            foundG = fg;
                            gotG = true;
                        }
                    }
                    // ---- CHECK IF PROPERTY NAME HOLDS THE WORD "blue" ----
                    else if (!gotB && Regex.IsMatch(kLower, "(?<![a-z])blue(?![a-z])"))
                    {
                        if (TryParseFloat(v, out float fb))
                        {
                            foundB = fb;
                            gotB = true;
                        }
                    }

                    // If we've secured all three, we can early-exit.
                    if (gotR && gotG && gotB)
                    {
                        // Returning as soon as all three channels are found means later, possibly
                        // better matches are never examined.
                        return true;  // final success
                    }
                }
            }

            // Partial results are not accepted.
            return (gotR && gotG && gotB);
        }

        /// <summary>
        /// Attempts to parse a float from raw property text, e.g. “DOUBLE: 0.22352941...”
        /// Also handles plain “0.2235” if the UI doesn’t prefix with “DOUBLE: ”.
        /// </summary>
        private static bool TryParseFloat(string rawVal, out float fval)
        {
            fval = 0f;
            if (string.IsNullOrWhiteSpace(rawVal)) return false;

            // e.g. "DOUBLE: 0.22352941715717316" => there's a colon. Let’s see if there's a second part after the colon:
            int colonPos = rawVal.IndexOf(':');
            // Unlike the helper's parser, a colon as the last character is left in place, so the
            // parse fails on it.
            if (colonPos >= 0 && colonPos + 1 < rawVal.Length)
            {
                rawVal = rawVal.Substring(colonPos + 1).Trim();
            }

            // Dot decimals first, then the current culture's own form (as the dumper writes it)
            return float.TryParse(rawVal, NumberStyles.Float, CultureInfo.InvariantCulture, out fval) ||
                   float.TryParse(rawVal, out fval);
        }
    }
}
