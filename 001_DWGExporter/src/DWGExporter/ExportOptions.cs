/*
 * Holds three export toggles, all on by default, and two shared static instances: one for the
 * slicer tool and one for single-element exports.
 */
namespace DWGExporter
{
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
