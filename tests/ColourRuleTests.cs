using System.Collections.Generic;
using DWGExporter;
using Xunit;

namespace Tests
{
    public class ColourRuleTests
    {
        [Fact]
        public void RgbIsReadFromPropertyTextAfterTheColon()
        {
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

        [Fact]
        public void MissingChannelIsNoColour()
        {
            var props = new Dictionary<string, Dictionary<string, string>>
            {
                ["Material"] = new Dictionary<string, string> { ["Red"] = "1", ["Green"] = "2", ["Blue"] = "Blue:" },
            };

            Assert.False(NavisColorScanner.TryFindRGBInNavisProps(props, out _, out _, out _));
        }
    }
}
