using System;
using System.Globalization;

namespace CustomTabSample
{
    /// <summary>
    /// Figures of one successful selection export: how long it took, how many items and
    /// triangles went out, and the files written. The export fills it once at the end; the log
    /// gets <see cref="ToLogSummary"/> and the completion window shows the same values.
    /// </summary>
    public class ExportReport
    {
        /// <summary>
        /// Wall time of the whole export, from the start of the pipeline to the final validation.
        /// </summary>
        public TimeSpan TotalDuration { get; set; }

        /// <summary>
        /// Time spent collecting the visible leaf items that intersect the section box.
        /// </summary>
        public TimeSpan ScanDuration { get; set; }

        /// <summary>
        /// Time spent after the scan: extraction, clipping, writing and validation.
        /// </summary>
        public TimeSpan ProcessingDuration { get; set; }

        /// <summary>
        /// Leaf items found inside or across the section box.
        /// </summary>
        public int PiecesFound { get; set; }

        /// <summary>
        /// Items written to the output, after items with nothing left inside the box were dropped.
        /// </summary>
        public int PiecesExported { get; set; }

        /// <summary>
        /// Exported items that lay wholly inside the section box and needed no clipping.
        /// </summary>
        public int FullyContainedPieces { get; set; }

        /// <summary>
        /// Exported items that crossed the section box and were clipped to it.
        /// </summary>
        public int ClippedPieces { get; set; }

        /// <summary>
        /// Geometry fragments read from the model.
        /// </summary>
        public int FragmentsChecked { get; set; }

        /// <summary>
        /// Fragments skipped because their bounds lay outside the section box.
        /// </summary>
        public long FragmentsFiltered { get; set; }

        /// <summary>
        /// Triangles in the exported geometry, after clipping.
        /// </summary>
        public long TrianglesExported { get; set; }

        /// <summary>
        /// Geometry paths that failed to extract and were skipped.
        /// </summary>
        public int GeometryFailures { get; set; }

        /// <summary>
        /// Files the export wrote and validated; never null.
        /// </summary>
        public string[] OutputPaths { get; set; } = Array.Empty<string>();

        /// <summary>
        /// One log line with every figure, e.g. "total=12.3s; scan=1.0s; processing=11.3s;
        /// pieces found=10; ...; outputs=[a.ifc | a.nwc]". Numbers use the invariant culture.
        /// </summary>
        public string ToLogSummary()
        {
            string outputs = OutputPaths == null || OutputPaths.Length == 0
                ? "(none)"
                : string.Join(" | ", OutputPaths);
            return string.Format(
                CultureInfo.InvariantCulture,
                "total={0:F1}s; scan={1:F1}s; processing={2:F1}s; pieces found={3}; pieces exported={4}; " +
                "fully contained={5}; clipped={6}; fragments checked={7}; fragments filtered={8}; " +
                "triangles exported={9}; geometry failures={10}; outputs=[{11}]",
                TotalDuration.TotalSeconds,
                ScanDuration.TotalSeconds,
                ProcessingDuration.TotalSeconds,
                PiecesFound,
                PiecesExported,
                FullyContainedPieces,
                ClippedPieces,
                FragmentsChecked,
                FragmentsFiltered,
                TrianglesExported,
                GeometryFailures,
                outputs);
        }
    }
}
