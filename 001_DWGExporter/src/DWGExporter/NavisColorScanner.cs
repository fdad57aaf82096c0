using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace DWGExporter
{
    public static class NavisColorScanner
    {
        /// <summary>
        /// Tries to find a distinct RGB triple among the properties of one category in navisProps
        /// whose key holds the word "Red", "Green", or "Blue".
        /// </summary>
        public static bool TryFindRGBInNavisProps(
            Dictionary<string, Dictionary<string, string>> navisProps,
            out float foundR,
            out float foundG,
            out float foundB)
        {
            // Default
            foundR = foundG = foundB = 0f;

            bool gotR = false, gotG = false, gotB = false;

            foreach (var kvp in navisProps)
            {
                var dict = kvp.Value;
                // All three channels must come from the same category
                gotR = gotG = gotB = false;

                foreach (var pair in dict)
                {
                    string propName = pair.Key;   // e.g. "Interior Color [Red]"
                    string rawVal = pair.Value; // e.g. "140" or "Red: 140"

                    string propLower = propName.ToLowerInvariant();
                    // The channel name must stand alone (no letter either side), so "Measured
                    // Length" is not red

                    // Try parse R
                    if (!gotR && Regex.IsMatch(propLower, "(?<![a-z])red(?![a-z])"))
                    {
                        if (TryParseFloat(rawVal, out float rVal))
                        {
                            foundR = rVal;
                            gotR = true;
                        }
                    }
                    // Try parse G
                    else if (!gotG && Regex.IsMatch(propLower, "(?<![a-z])green(?![a-z])"))
                    {
                        if (TryParseFloat(rawVal, out float gVal))
                        {
                            foundG = gVal;
                            gotG = true;
                        }
                    }
                    // Try parse B
                    else if (!gotB && Regex.IsMatch(propLower, "(?<![a-z])blue(?![a-z])"))
                    {
                        if (TryParseFloat(rawVal, out float bVal))
                        {
                            foundB = bVal;
                            gotB = true;
                        }
                    }

                    // If we’ve got all three, stop early
                    if (gotR && gotG && gotB)
                        return true;
                }
            }

            // Did we find all 3?
            return (gotR && gotG && gotB);
        }

        /// <summary>
        /// Parses dot-decimal text, as the property dumper writes numbers, whatever the user's
        /// locale.
        /// </summary>
        private static bool TryParseFloat(string rawVal, out float fval)
        {
            fval = 0f;
            if (string.IsNullOrWhiteSpace(rawVal))
                return false;

            // e.g. "Red: 140" → parse after colon
            int colonIdx = rawVal.IndexOf(':');
            // A trailing colon with nothing after it leaves the text unchanged, so the parse
            // fails.
            if (colonIdx >= 0 && colonIdx + 1 < rawVal.Length)
            {
                rawVal = rawVal.Substring(colonIdx + 1).Trim();
            }

            return float.TryParse(rawVal, NumberStyles.Float, CultureInfo.InvariantCulture, out fval);
        }
    }
}
