/*
 * Holds one mesh together with its identifier, name, tree path, nested string properties and
 * color. The color channels default to 1.0 and transparency defaults to 0.
 */
using g4;
using System.Collections.Generic;

namespace DWGExporter
{
    /// <summary>
    /// Enhanced Submesh class that includes Navisworks properties and TreePath.
    /// </summary>
    public class SubmeshWithProperties
    {
        public DMesh3 Mesh { get; set; }
        public string ItemGuid { get; set; }
        /// <summary>
        /// A two-level map of string keys to string values. It stays null until it is assigned,
        /// because no constructor sets it.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> NavisProperties { get; set; }
        public string TreePath { get; set; }
        public string ItemName { get; set; }
        public float ColorR { get; set; } = 1.0f;
        public float ColorG { get; set; } = 1.0f;
        public float ColorB { get; set; } = 1.0f;
        public float Transparency { get; set; } = 0f;

        public SubmeshWithProperties() { }
    }
}
