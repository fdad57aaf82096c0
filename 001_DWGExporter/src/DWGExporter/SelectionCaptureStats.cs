namespace DWGExporter
{
    /// <summary>
    /// Counters gathered while the DWG export window turns Navisworks selections into export items,
    /// for the diagnostics log and the export summary. SessionId ties them to the selection session.
    /// </summary>
    public sealed class SelectionCaptureStats
    {
        public string SessionId { get; set; } = string.Empty;

        /// <summary>
        /// Items picked directly in Navisworks, summed over every selection change.
        /// </summary>
        public int RawSelectedRoots { get; set; }

        public int ExpandedDescendants { get; set; }
        public int GeometryBearingDescendants { get; set; }
        public int UniqueExportCandidates { get; set; }
        public int ZeroGeometryRoots { get; set; }
        public int DuplicateCandidatesCollapsed { get; set; }
        public int CandidatesWithRootContext { get; set; }
        public int CandidatesWithoutRootContext { get; set; }
        public int PathsDiscovered { get; set; }

        /// <summary>
        /// Path instances added to the export list; DuplicateInstances counts those already there.
        /// </summary>
        public int AddedInstances { get; set; }

        public int DuplicateInstances { get; set; }
        public int ItemsWithoutComPath { get; set; }

        /// <summary>
        /// A copy that later selection changes do not alter.
        /// </summary>
        public SelectionCaptureStats Clone()
        {
            return (SelectionCaptureStats)MemberwiseClone();
        }
    }
}
