/*
 * Checks how NavisColorScanner.TryFindRGBInNavisProps reads red, green and blue from a map of
 * property category to property name and text. Each test builds that map by hand, then asserts
 * either the three float channels it returns or that it reports no colour.
 */
using System.Collections.Generic;
using System.Globalization;
using DWGExporter;
using Xunit;

namespace Tests
{
    public class ColourRuleTests
    {
        [Fact]
        public void RgbIsReadFromPropertyTextAfterTheColon()
        {
            // Red and Blue carry a label and a colon before the number while Green is bare, so
            // both forms must yield the number.
            var props = new Dictionary<string, Dictionary<string, string>>
            {
                ["Material"] = new Dictionary<string, string>
                {
                    ["Interior Color [Red]"] = "Red: 140",
                    ["Interior Color [Green]"] = "20",
                    ["Interior Color [Blue]"] = "Blue: 7",
                },
            };

            Assert.True(NavisColorScanner.TryFindRGBInNavisProps(props, out float r, out float g, out float b));
            Assert.Equal((140f, 20f, 7f), (r, g, b));
        }

        /// <summary>
        /// Channels are whole words ("Measured" is not red) and come from one category.
        /// </summary>
        [Fact]
        public void RgbIsTakenFromOneCategoryByWholeChannelNames()
        {
            // Paint has only a red channel, so a scanner mixing categories could report 10. A
            // substring match on "red" could also take 2500 from Measured Length.
            var props = new Dictionary<string, Dictionary<string, string>>
            {
                ["Paint"] = new Dictionary<string, string> { ["Red"] = "10" },
                ["Material"] = new Dictionary<string, string>
                {
                    ["Measured Length"] = "2500",
                    ["Red"] = "140",
                    ["Green"] = "20",
                    ["Blue"] = "7",
                },
            };

            Assert.True(NavisColorScanner.TryFindRGBInNavisProps(props, out float r, out float g, out float b));
            Assert.Equal((140f, 20f, 7f), (r, g, b));
        }

        [Fact]
        public void DotDecimalsAreReadUnderACommaDecimalCulture()
        {
            var props = new Dictionary<string, Dictionary<string, string>>
            {
                ["Material"] = new Dictionary<string, string> { ["Red"] = "0.5", ["Green"] = "0.25", ["Blue"] = "1" },
            };
            // The current culture is saved and restored in finally, so the German culture, which
            // uses a comma as decimal separator, does not stay set for later tests on this thread.
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                Assert.True(NavisColorScanner.TryFindRGBInNavisProps(props, out float r, out float g, out float b));
                Assert.Equal((0.5f, 0.25f, 1f), (r, g, b));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void MissingChannelIsNoColour()
        {
            var props = new Dictionary<string, Dictionary<string, string>>
            {
                ["Material"] = new Dictionary<string, string> { ["Red"] = "1", ["Green"] = "2", ["Blue"] = "Blue:" },
            };

            // Blue's text has its label and colon but no number after it, so one channel is
            // missing and the whole lookup fails.
            Assert.False(NavisColorScanner.TryFindRGBInNavisProps(props, out _, out _, out _));
        }
    }
}
