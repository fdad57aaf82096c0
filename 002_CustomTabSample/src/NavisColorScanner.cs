using System;
using System.Collections.Generic;

namespace CustomTabSample
{
    /// <summary>
    /// Looser than TryExtractColor: it matches any key containing the colour word, so names like
    /// "Hundred" or "Centred" also count as red.
    /// </summary>
    public static class NavisColorScanner
    {
        /// <summary>
        /// Scans a flattened dictionary of { categoryName => { propName => rawVal } }
        /// for any property containing "red", "green", or "blue" in its name.
        /// Returns true only if all three were found.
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

                foreach (var prop in propsDict)
                {
                    string k = prop.Key;
                    string v = prop.Value;

                    string kLower = k.ToLowerInvariant();

                    // ---- CHECK IF PROPERTY NAME CONTAINS "red" ----
                    if (!gotR && kLower.Contains("red"))
                    {
                        if (TryParseFloat(v, out float fr))
                        {
                            foundR = fr;
                            gotR = true;
                        }
                    }
                    // ---- CHECK IF PROPERTY NAME CONTAINS "green" ----
                    else if (!gotG && kLower.Contains("green"))
                    {
                        if (TryParseFloat(v, out float fg))
                        {
                            foundG = fg;
                            gotG = true;
                        }
                    }
                    // ---- CHECK IF PROPERTY NAME CONTAINS "blue" ----
                    else if (!gotB && kLower.Contains("blue"))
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

            return float.TryParse(rawVal, out fval);
        }
    }
}
