/*
 * Mutable holder for one Navisworks COM path and the facts gathered about it: fragment count,
 * ordinal, identity and fragment-signature strings, how it was resolved and matched, and node and
 * array token lists. Strings default to empty and lists to empty arrays.
 */
using System;
using System.Collections.Generic;
using ComApi = Autodesk.Navisworks.Api.Interop.ComApi;

namespace DWGExporter
{
    internal sealed class IfcPathContext
    {
        public ComApi.InwOaPath3 Path { get; set; }

        public int FragmentCount { get; set; }

        public int PathOrdinal { get; set; }

        public string PathIdentity { get; set; } = string.Empty;

        public string FragmentSignature { get; set; } = string.Empty;

        public string ResolutionSource { get; set; } = string.Empty;

        public string MatchReason { get; set; } = string.Empty;

        public IReadOnlyList<string> NodeTokens { get; set; } = Array.Empty<string>();

        public IReadOnlyList<string> ArrayTokens { get; set; } = Array.Empty<string>();
    }
}
