/*
 * Holds plain data for export: a g4 DMesh3 with one item's name, id, colour, transparency,
 * property tables and tree paths. ExportOptions holds per-tool flags that default to exporting
 * properties, colours and transparency, and ExportSettings keeps one shared set for each of two
 * tools.
 */
using System.Collections.Generic;
using g4;

namespace CustomTabSample
{
    public class SubmeshWithProperties
    {
        public DMesh3 Mesh { get; set; }
        public string ItemName { get; set; }

        public string ItemGuid { get; set; }
        public float ColorR { get; set; } = 1.0f; // default white
        public float ColorG { get; set; } = 1.0f;
        public float ColorB { get; set; } = 1.0f;
        public float Transparency { get; set; } = 0.0f; // 0 = opaque

        /// <summary>
        /// A two-level lookup that ends in string values. These types never fill it, so it stays
        /// null unless a caller sets it.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> NavisProperties { get; set; }

        public string TreePath { get; set; }
        public string TreeIdentityPath { get; set; }
    }

    public class ExportOptions
    {
        public bool ExportProperties { get; set; } = true;
        public bool ExportColors { get; set; } = true;
        public bool ExportTransparency { get; set; } = true;
    }

    public static class ExportSettings
    {
        public static ExportOptions SlicerToolOptions { get; } = new ExportOptions();
        public static ExportOptions SingleElementOptions { get; } = new ExportOptions();
    }

}
