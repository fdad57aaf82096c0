// Stand-in for the Navisworks host API: the application, its active document and the document's
// view (clipping).
using System;
using System.Collections.Generic;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.DocumentParts;
using Autodesk.Navisworks.Api.Interop;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Autodesk.Navisworks.Api
{
    /// <summary>
    /// The running host. Its active document is the scene opened through
    /// <see cref="StandInHost.OpenScene"/>.
    /// </summary>
    public static class Application
    {
        /// <summary>The open document, or null when none is open.</summary>
        public static Document ActiveDocument { get; internal set; }

        /// <summary>Version text of the host, here the stand-in assembly's version.</summary>
        public static string Version => typeof(Application).Assembly.GetName().Version + " (stand-in host)";
    }

    /// <summary>
    /// An open document: its models, selection, saved items, units and view.
    /// </summary>
    public class Document
    {
        private ComApiState _comState;

        internal Document(
            Units units,
            List<Model> models,
            FolderItem selectionSetsRoot,
            FolderItem savedViewpointsRoot,
            string clippingPlanes,
            Vector3D upVector,
            Vector3D frontVector,
            Units displayUnits,
            LcOaUnitLinearDisplayFormat displayFormat)
        {
            Units = units;
            Models = new DocumentModels(models);
            SelectionSets = new DocumentSelectionSets(selectionSetsRoot);
            SavedViewpoints = new DocumentSavedViewpoints(savedViewpointsRoot);
            CurrentSelection = new DocumentCurrentSelection();
            ActiveView = new View(clippingPlanes);
            UpVector = upVector;
            FrontVector = frontVector;
            DisplayUnits = displayUnits;
            DisplayFormat = displayFormat;
        }

        /// <summary>The current selection.</summary>
        public DocumentCurrentSelection CurrentSelection { get; }

        /// <summary>The view the document is shown in.</summary>
        public View ActiveView { get; }

        /// <summary>Linear units of the document; all coordinates are in these units.</summary>
        public Units Units { get; }

        /// <summary>Saved selection and search sets.</summary>
        public DocumentSelectionSets SelectionSets { get; }

        /// <summary>Saved viewpoints.</summary>
        public DocumentSavedViewpoints SavedViewpoints { get; }

        /// <summary>Loaded models.</summary>
        public DocumentModels Models { get; }

        /// <summary>World up direction; a zero vector when the scene sets none.</summary>
        public Vector3D UpVector { get; }

        /// <summary>World front direction; a zero vector when the scene sets none.</summary>
        public Vector3D FrontVector { get; }

        /// <summary>Linear display unit preference (scene setting, else the document units).</summary>
        internal Units DisplayUnits { get; }

        /// <summary>Linear display format preference.</summary>
        internal LcOaUnitLinearDisplayFormat DisplayFormat { get; }

        /// <summary>The document's one COM state object, made on first use.</summary>
        internal ComApiState ComState => _comState ??= new ComApiState(this);
    }

    /// <summary>
    /// The document's view. It keeps the clipping (section box) as the JSON text the host
    /// exchanges: {"Enabled":true,"OrientedBox":{"Box":[[minX,minY,minZ],[maxX,maxY,maxZ]]}}, in
    /// document units, or "" when nothing clips.
    /// </summary>
    public class View
    {
        private string _clippingPlanes;

        internal View(string clippingPlanes)
        {
            _clippingPlanes = clippingPlanes ?? string.Empty;
        }

        /// <summary>The current clipping JSON, or "" when nothing clips.</summary>
        public string GetClippingPlanes()
        {
            return _clippingPlanes;
        }

        /// <summary>
        /// Sets the clipping from JSON ("" or blank clears it); false, changing nothing, when the
        /// text is not a JSON object.
        /// </summary>
        public bool TrySetClippingPlanes(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                _clippingPlanes = string.Empty;
                return true;
            }

            try
            {
                if (!(JToken.Parse(json) is JObject))
                {
                    return false;
                }
            }
            catch (JsonException)
            {
                return false;
            }

            _clippingPlanes = json;
            return true;
        }

        /// <summary>
        /// Sets the clipping from JSON ("" or blank clears it); throws when the text is not a JSON
        /// object.
        /// </summary>
        public void SetClippingPlanes(string json)
        {
            if (!TrySetClippingPlanes(json))
            {
                throw new ArgumentException("Clipping planes must be a JSON object.", nameof(json));
            }
        }
    }
}
