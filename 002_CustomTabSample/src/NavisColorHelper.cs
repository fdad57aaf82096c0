/*
 * Works out an RGBA colour for a Navisworks model item, with each channel as a float. The public
 * entry point uses the colour of the item's first geometry when there is one. Otherwise it passes
 * the flattened property dictionary (category name to property name to text value) to
 * TryExtractColor. That method scans every property for several text formats and hands each value
 * to a private parser. The parsers strip a "TYPE:" prefix, divide 0..255 integers by 255, or look
 * an index up in a static 256-entry palette built once when the class is first used. Every Try
 * method reports success through its return value and leaves defined values in its out parameters
 * either way.
 */
using Autodesk.Navisworks.Api;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CustomTabSample
{
    public static class NavisColorHelper
    {
        /// <summary>
        /// Returns true if we can find an RGB color, first from the geometry, then from the properties.
        /// If we see “Transparent” >0 => alpha=(1 - transparent).
        /// </summary>
        public static bool TryFindActiveColorNoFallback(
            ModelItem item,
            Dictionary<string, Dictionary<string, string>> props,
            out float R, out float G, out float B, out float A
        )
        {
            // Callers get zero in all four channels on failure, because TryExtractColor's white
            // defaults land in local variables and are discarded when it returns false.
            R = G = B = A = 0f;

            // 1) Real geometry color
            var geomItem = item?.FindFirstGeometry();
            // A null item also reaches the property search, because the null-conditional call
            // yields null.
            if (geomItem != null)
            {
                var realColor = geomItem.ActiveColor;
                R = (float)realColor.R;
                G = (float)realColor.G;
                B = (float)realColor.B;
                // Geometry colours are always reported as opaque. On this path no transparency
                // property is consulted and the property dictionary is never read.
                A = 1f;
                return true;
            }

            // 2) Attempt parse from user properties
            if (TryExtractColor(props, out var r2, out var g2, out var b2, out var a2))
            {
                R = r2; G = g2; B = b2; A = a2;
                return true;
            }

            return false;
        }



        /// <summary>
        /// Searches keys ending in 'diffuse.red','diffuse.green','diffuse.blue' or matching 'color','patterncolor','fp color','generic_diffuse'
        /// and parses as 0..1 floats, 0..255, "R:..G:..B:..", or an AutoCAD color index.
        /// If "Transparent" found => A=1-Transparent.
        /// </summary>
        public static bool TryExtractColor(
            Dictionary<string, Dictionary<string, string>> props,
            out float R, out float G, out float B, out float A)
        {
            // Default is 1,1,1 (white, fully opaque).
            R = G = B = 1f;
            // These white, opaque defaults remain in the out parameters whenever false is
            // returned.
            A = 1f;

            float? redVal = null, greenVal = null, blueVal = null;
            float? transparency = null;

            // Check "transparent" first, so a colour found before it still gets its alpha
            foreach (var innerDic in props.Values)
            {
                foreach (var kvp in innerDic)
                {
                    // Only the first value that parses is kept. Any key containing the text
                    // qualifies, whatever its case. The alpha is later computed as 1 - t, so a
                    // value of 0.25 gives A = 0.75.
                    if (!transparency.HasValue && kvp.Key.ToLowerInvariant().Contains("transparent"))
                    {
                        if (TryParseFloat(kvp.Value, out float t))
                            transparency = t;
                    }
                }
            }

            // Second pass: the first key, in dictionary enumeration order, that yields a complete
            // colour in one of the direct formats returns at once. The separate diffuse channels
            // are therefore used only when no direct format matched anywhere.
            foreach (var innerDic in props.Values)
            {
                foreach (var kvp in innerDic)
                {
                    string k = kvp.Key.ToLowerInvariant();
                    string v = kvp.Value;

                    // "diffuse.red", "diffuse.green", "diffuse.blue"
                    if (k.EndsWith("diffuse.red"))
                    {
                        // A later parsable diffuse value overwrites an earlier one, while an
                        // unparsable value keeps the previous one.
                        redVal = TryParseFloat(v, out float rr) ? rr : redVal;
                    }
                    else if (k.EndsWith("diffuse.green"))
                    {
                        greenVal = TryParseFloat(v, out float rg) ? rg : greenVal;
                    }
                    else if (k.EndsWith("diffuse.blue"))
                    {
                        blueVal = TryParseFloat(v, out float rb) ? rb : blueVal;
                    }

                    // “Color” or “Pattern Color”
                    if (k == "color" || k.Contains("patterncolor"))
                    {
                        if (TryParseCommaTriple(v, out float fR, out float fG, out float fB))
                        {
                            R = fR; G = fG; B = fB;
                            A = 1f - (transparency ?? 0f);
                            return true;
                        }
                    }

                    // “fp color” JSON
                    if (k == "fp color")
                    {
                        if (TryParseJsonArgb(v, out float fpR, out float fpG, out float fpB, out float fpA))
                        {
                            R = fpR; G = fpG; B = fpB; A = fpA;
                            A = 1f - (transparency ?? 0f);
                            return true;
                        }
                    }

                    // “generic_diffuse” text
                    if (k.Contains("generic_diffuse"))
                    {
                        if (TryParseGeneric(v, out float gd_r, out float gd_g, out float gd_b, out float gd_a))
                        {
                            R = gd_r; G = gd_g; B = gd_b; A = gd_a;
                            A = 1f - (transparency ?? 0f);
                            return true;
                        }
                    }

                    // "autocad color index"
                    if (v.ToLowerInvariant().Contains("autocad color index"))
                    {
                        if (TryParseAci(v, out float aciR, out float aciG, out float aciB))
                        {
                            R = aciR; G = aciG; B = aciB;
                            A = 1f - (transparency ?? 0f);
                            return true;
                        }
                    }
                }
            }

            // If we found diffuse.red/green/blue, combine them:
            if (redVal.HasValue && greenVal.HasValue && blueVal.HasValue)
            {
                R = redVal.Value;
                G = greenVal.Value;
                B = blueVal.Value;
                A = 1f - (transparency ?? 0f);
                return true;
            }

            // Otherwise: no color found.
            return false;
        }


        // -----------------------------------------------------------------
        // HELPER PARSERS
        // -----------------------------------------------------------------
        private static bool TryParseFloat(string raw, out float f)
        {
            f = 0f;
            if (string.IsNullOrWhiteSpace(raw)) return false;

            // e.g. "DOUBLE: 0.8803921467810465" => remove prefix
            int colon = raw.IndexOf(':');
            if (colon >= 0)
            {
                raw = raw.Substring(colon + 1).Trim();
            }
            // Dot decimals first, then the current culture's own form (as the dumper writes it)
            return float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out f) ||
                   float.TryParse(raw, out f);
        }

        /// <summary>
        /// Parses three comma-separated integers and divides each by 255: "TEXT: 0,46,181" gives 0,
        /// 46/255 ≈ 0.180 and 181/255 ≈ 0.710. Exactly three parts are required, so "0,46" fails,
        /// as does any text with a fourth component.
        /// </summary>
        private static bool TryParseCommaTriple(string raw, out float r, out float g, out float b)
        {
            r = g = b = 1f;
            if (string.IsNullOrWhiteSpace(raw)) return false;

            // e.g. "0,46,181"
            int colon = raw.IndexOf(':');
            if (colon >= 0)
            {
                raw = raw.Substring(colon + 1).Trim();
            }

            var parts = raw.Split(',');
            if (parts.Length != 3) return false;

            if (int.TryParse(parts[0].Trim(), out int ir) &&
                int.TryParse(parts[1].Trim(), out int ig) &&
                int.TryParse(parts[2].Trim(), out int ib))
            {
                r = ir / 255f;
                g = ig / 255f;
                b = ib / 255f;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads integer R, G and B fields, plus an optional A field, from JSON-like text and
        /// divides each by 255. A missing A gives 1.
        /// </summary>
        private static bool TryParseJsonArgb(string raw, out float r, out float g, out float b, out float a)
        {
            r = g = b = a = 1f;
            if (string.IsNullOrWhiteSpace(raw)) return false;

            // e.g. TEXT: { "R": 0, "G": 46, "B": 181, "A": 255, "value": "Argb", "type": "color" }
            // Only a prefix before the brace is cut; without one the first colon follows "R".
            int colon = raw.IndexOf(':');
            // When the text has no brace, IndexOf returns -1, the comparison fails and nothing is
            // cut.
            if (colon >= 0 && colon < raw.IndexOf('{'))
            {
                raw = raw.Substring(colon + 1).Trim();
            }

            // The fields must appear in the order R, G, B, A. The lazy gaps, with Singleline, let
            // them span line breaks and other fields, and the A group is optional.
            var rxMatch = System.Text.RegularExpressions.Regex.Match(
                raw, 
                @"""R"":\s*(?<R>\d+).*?""G"":\s*(?<G>\d+).*?""B"":\s*(?<B>\d+)(.*?""A"":\s*(?<A>\d+))?",
                System.Text.RegularExpressions.RegexOptions.Singleline);
            if (!rxMatch.Success) return false;

            int iR = int.Parse(rxMatch.Groups["R"].Value);
            int iG = int.Parse(rxMatch.Groups["G"].Value);
            int iB = int.Parse(rxMatch.Groups["B"].Value);

            r = iR / 255f;
            g = iG / 255f;
            b = iB / 255f;

            if (rxMatch.Groups["A"].Success)
            {
                int iA = int.Parse(rxMatch.Groups["A"].Value);
                a = iA / 255f;
            }
            else
            {
                a = 1f;
            }
            return true;
        }

        /// <summary>
        /// Reads the numbers after R:, G:, B: and A:, in that order and ignoring case. All four
        /// must be present, and they are used as parsed, without dividing by 255.
        /// </summary>
        private static bool TryParseGeneric(string raw, out float r, out float g, out float b, out float a)
        {
            r = g = b = a = 1f;
            if (string.IsNullOrWhiteSpace(raw)) return false;

            int colon = raw.IndexOf(':');
            if (colon >= 0)
            {
                raw = raw.Substring(colon + 1).Trim();
            }

            var rxMatch = System.Text.RegularExpressions.Regex.Match(
                raw,
                @"R:(?<r>[\d\.]+).*?G:(?<g>[\d\.]+).*?B:(?<b>[\d\.]+).*?A:(?<a>[\d\.]+)",
                System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!rxMatch.Success) return false;

            // "[\d\.]+" can capture text such as "1.2.3", which makes float.Parse throw.
            r = float.Parse(rxMatch.Groups["r"].Value, CultureInfo.InvariantCulture);
            g = float.Parse(rxMatch.Groups["g"].Value, CultureInfo.InvariantCulture);
            b = float.Parse(rxMatch.Groups["b"].Value, CultureInfo.InvariantCulture);
            a = float.Parse(rxMatch.Groups["a"].Value, CultureInfo.InvariantCulture);
            return true;
        }
        /// <summary>
        /// Holds one palette entry whose channels are already divided by 255, so lookups need no
        /// further scaling.
        /// </summary>
        private struct AciColor
        {
            public float R, G, B;
            public AciColor(byte rr, byte gg, byte bb)
            {
                R = rr / 255f;
                G = gg / 255f;
                B = bb / 255f;
            }
        }

        // Approximate AutoCAD Color Index table: exact values for ACI 0..9,
        // generated shades for 10..249 and grays for 250..255.
        private static readonly AciColor[] _palette = BuildPalette();

        /// <summary>
        /// Builds the approximate 256-entry ACI table.
        /// </summary>
        private static AciColor[] BuildPalette()
        {
            // The ten listed entries fill indexes 0..9, so a list position always equals its
            // colour index.
            var list = new List<AciColor>
            {
                new AciColor(0,   0,   0),   // 0
                new AciColor(255, 0,   0),   // 1
                new AciColor(255, 255, 0),   // 2
                new AciColor(0,   255, 0),   // 3
                new AciColor(0,   255, 255), // 4
                new AciColor(0,   0,   255), // 5
                new AciColor(255, 0,   255), // 6
                new AciColor(255, 255, 255), // 7
                new AciColor(128, 128, 128), // 8
                new AciColor(192, 192, 192), // 9
            };

            // Indexes 10..249 get generated shades
            for (int i = 10; i <= 249; i++)
            {
                int val = i - 10;
                // For example, i = 28 gives val = 18, so rr = 1 * 51 = 51, gg = (8 % 6) * 51 = 102
                // and bb = 0.
                byte rr = (byte)((val / 10) % 6 * 51);
                byte gg = (byte)(val % 10 % 6 * 51);
                // bb changes only every 60 indexes. For example, i = 75 gives val = 65, so rr = (6
                // % 6) * 51 = 0, gg = 5 * 51 = 255 and bb = 1 * 51 = 51. Every channel is a
                // multiple of 51 from 0 to 255, so the byte casts never overflow.
                byte bb = (byte)(((val / 60) % 6) * 51);
                list.Add(new AciColor(rr, gg, bb));
            }

            // Color indexes 250..255 are grayscale
            list.AddRange(new[] {
                new AciColor(0,   0,   0),   // 250
                new AciColor(50,  50,  50),  // 251
                new AciColor(100, 100, 100), // 252
                new AciColor(150, 150, 150), // 253
                new AciColor(200, 200, 200), // 254
                new AciColor(255, 255, 255)  // 255
            });

            // The 10 listed, 240 generated and 6 gray entries give 256, matching the 0..255 bound
            // that TryParseAci checks before indexing.
            return list.ToArray();
        }

        private static bool TryParseAci(string raw, out float r, out float g, out float b)
        {
            r = g = b = 1f;

            // e.g. "TEXT: AutoCAD Color Index (ACI): 28"

            // Find trailing digits
            var match = System.Text.RegularExpressions.Regex.Match(raw, @"(\d+)\s*$");
            if (!match.Success) return false;
            // match.Value includes any trailing whitespace, which int.TryParse's default style
            // accepts. For example, "TEXT: AutoCAD Color Index (ACI): 28" gives 28, palette entry
            // (51, 102, 0), returned as 0.2, 0.4 and 0.
            if (!int.TryParse(match.Value, out int aciIndex)) return false;
            // Indexes above 255, such as 300, return false before the array is read.
            if (aciIndex < 0 || aciIndex > 255) return false;

            // Now map from the array
            var c = _palette[aciIndex];
            r = c.R;
            g = c.G;
            b = c.B;
            return true;
        }
    }

}
