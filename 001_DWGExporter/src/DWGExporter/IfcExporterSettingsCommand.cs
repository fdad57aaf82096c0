/*
 * Opens the IFC settings dialog modally, but only after an entitlement check with cloud sync
 * passes and the F1 feature is enabled. Either failure shows a message titled IFC Settings and
 * stops there.
 */
using System.Windows.Forms;

namespace DWGExporter
{
    internal sealed class IfcExporterSettingsCommand
    {
        private const string UpgradeMessage =
            "IFC Exporter is part of the F1 license. Please contact DaldeLin if you need this feature enabled.";

        public void Execute()
        {
            EntitlementService.EntitlementResult result = EntitlementService.CheckEntitlement(attemptCloudSync: true);
            if (!result.IsEntitled)
            {
                // A blank failure message from the service is replaced by a generic prompt that
                // points to the entitlement settings.
                MessageDialog.Show(
                    string.IsNullOrWhiteSpace(result.FailureMessage)
                        ? "Your entitlement key could not be validated. Please open Settings > Entitlement to enter a valid key."
                        : result.FailureMessage,
                    "IFC Settings",
                    MessageBoxButtons.OK);
                return;
            }

            if (!result.IsFeature1Enabled)
            {
                MessageDialog.Show(UpgradeMessage, "IFC Settings", MessageBoxButtons.OK);
                return;
            }

            IfcExporterSettingsWindow window = new IfcExporterSettingsWindow();
            window.ShowDialog();
        }
    }
}
