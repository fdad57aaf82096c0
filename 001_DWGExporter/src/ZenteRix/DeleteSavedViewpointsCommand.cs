/*
 * Clears saved viewpoints in the active Navisworks document after the user confirms. It counts the
 * viewpoints and stops with an info dialog when there are none. Otherwise it asks for confirmation
 * through DialogService, shows a loading window while NavisworksCleanup deletes them, then
 * recounts and reports the difference along with any errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Navisworks.Api;

namespace ZenteRix
{
    public class DeleteSavedViewpointsCommand
    {
        public void Execute()
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            // This count is taken before any change and is the baseline for the removed figure.
            int beforeCount = NavisworksCleanup.CountSavedViewpoints(doc);

            if (beforeCount == 0)
            {
                DialogService.ShowInfo(
                    "No Saved Viewpoints Found",
                    "There are no saved viewpoints available to clear in this document.");
                return;
            }

            string message = $"You are about to clear {beforeCount} saved viewpoints.\nThis action cannot be undone.";
            // ShowWarning returns true only for the confirm button, so Cancel or closing the
            // dialog leaves the document untouched.
            if (!DialogService.ShowWarning("Clear Saved Viewpoints", message, "Clear Viewpoints", "Cancel"))
            {
                return;
            }

            // Show loader
            DWGExporter.LoadingWindowHandle loaderRef = null;
            // Default tuple leaves errors null; reading it below relies on any exception
            // from deletion propagating first.
            var result = default((int deletedViews, int deletedSets, List<string> errors));
            try
            {
                loaderRef = DWGExporter.LoadingWindowHandle.Show("Clearing viewpoints...", "");
                result = NavisworksCleanup.DeleteSavedViewpoints();
            }
            finally
            {
                // The loader is closed even when deletion throws. That exception then leaves
                // Execute, and no summary is shown.
                loaderRef?.Close();
            }

            // The recount runs after the loader has closed. For example, 12 before and 2 after
            // reports 10 removed.
            int afterCount = NavisworksCleanup.CountSavedViewpoints(doc);
            // Removed comes from recounting the document, not from result.deletedViews; Max clamps
            // it at zero.
            int removed = Math.Max(0, beforeCount - afterCount);
            // Each error string goes on its own line prefixed with " - ". An empty list prints a
            // single no-errors line instead.
            string summary = new StringBuilder()
                .AppendLine($"Saved viewpoints removed: {removed}")
                .AppendLine()
                .AppendLine(result.errors.Any()
                    ? "Errors:\n - " + string.Join("\n - ", result.errors)
                    : "No errors reported.")
                .ToString();

            DialogService.ShowInfo("ZenteRix", summary);
        }
    }
}
