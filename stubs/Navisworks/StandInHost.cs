// Stand-in for the Navisworks host API: what the host program itself does around the API (open a
// scene as the active document, close it, change the selection). Not part of the real API.
using System;
using System.Collections.Generic;

namespace Autodesk.Navisworks.Api
{
    /// <summary>
    /// Host-side entry points for programs and tests that play the part of Navisworks.
    /// </summary>
    public static class StandInHost
    {
        /// <summary>
        /// Reads a scene file (format in the scene loader) and makes it
        /// <see cref="Application.ActiveDocument"/>.
        /// </summary>
        public static Document OpenScene(string path)
        {
            Document document = SceneLoader.Load(path);
            Application.ActiveDocument = document;
            return document;
        }

        /// <summary>Closes the active document; ActiveDocument becomes null.</summary>
        public static void CloseDocument()
        {
            Application.ActiveDocument = null;
        }

        /// <summary>
        /// Replaces the active document's selection with the given items and raises its Changed
        /// event, as a pick in the host does.
        /// </summary>
        public static void Select(IEnumerable<ModelItem> items)
        {
            if (items == null)
            {
                throw new ArgumentNullException(nameof(items));
            }

            Document document = Application.ActiveDocument ?? throw new InvalidOperationException("No document is open.");
            document.CurrentSelection.Replace(items);
        }
    }
}
