/*
 * Clears selection and search sets in the active Navisworks document in the same order of steps as
 * the viewpoint command. It counts the sets, informs and exits when there are none, and asks for
 * confirmation. It then runs NavisworksCleanup.DeleteAllSets behind a loading window and
 * summarises the recounted difference plus any error messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Navisworks.Api;

namespace ZenteRix
{
    public class DeleteSelectionSetsCommand
    {
        public void Execute()
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            // The pre-deletion count drives both the early exit and the number shown in the
            // warning text.
            int beforeCount = NavisworksCleanup.CountSelectionSets(doc);

            if (beforeCount == 0)
            {
                DialogService.ShowInfo(
                    "No Selection Sets Found",
                    "There are no selection or search sets available to clear in this document.");
                return;
            }

            string message = $"You are about to clear {beforeCount} selection or search sets.\nThis action cannot be undone.";
            // Only an explicit confirm continues; a false return ends the command before anything
            // is deleted.
            if (!DialogService.ShowWarning("Clear Selection/Search Sets", message, "Clear Sets", "Cancel"))
            {
                return;
            }

            // Show loader
            DWGExporter.LoadingWindowHandle loaderRef = null;
            // Default tuple leaves errors null; it is only safe to read because any
            // exception from DeleteAllSets propagates past the summary.
            var result = default((int deletedViews, int deletedSets, List<string> errors));
            try
            {
                loaderRef = DWGExporter.LoadingWindowHandle.Show("Clearing sets...", "");
                result = NavisworksCleanup.DeleteAllSets();
            }
            finally
            {
                // The finally block makes sure the loading window does not stay open if
                // DeleteAllSets throws.
                loaderRef?.Close();
            }

            // Counting again from the document measures what actually disappeared. For example, 8
            // before and 0 after gives 8 removed.
            int afterCount = NavisworksCleanup.CountSelectionSets(doc);
            // Removed comes from recounting the document, not from result.deletedSets; Max clamps
            // it at zero if the count grew.
            int removed = Math.Max(0, beforeCount - afterCount);
            // When errors exist they are joined as a bulleted block under an "Errors:" heading.
            string summary = new StringBuilder()
                .AppendLine($"Selection/search sets removed: {removed}")
                .AppendLine()
                .AppendLine(result.errors.Any()
                    ? "Errors:\n - " + string.Join("\n - ", result.errors)
                    : "No errors reported.")
                .ToString();

            DialogService.ShowInfo("ZenteRix", summary);
        }
    }
}
