/*
 * Opens the IFC exporter window after an entitlement check and wires up its export flow. Only one
 * window is tracked, in a static field, so a second Execute brings the visible window to the front
 * instead of opening another. When the window confirms an export, an IfcExportService built from
 * the window's current settings runs it, shows a summary, can open the output folder, and closes
 * the window. On failure it shows the error and resets the window's export state. After the window
 * loads, the Select Box tool is activated through the COM bridge where possible.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.ComApi;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Windows.Threading;

namespace DWGExporter
{
    internal sealed class IfcExporterCommand
    {
        // Holds the IfcExporterWindow; typed dynamic so that MainClass.ExecuteCommand, which
        // names this class, still compiles to code where WPF is absent (under Mono).
        private static dynamic _window;
        private const string UpgradeMessage =
            "IFC Exporter is part of the F1 license. Please contact DaldeLin if you need this feature enabled.";

        public void Execute()
        {
            if (!EnsureEntitlement()) return;

            // _window is cleared on Closed, so a null value leads to a new window. A tracked
            // window that is not visible is replaced by a new one.
            if (_window != null && _window.IsVisible)
            {
                _window.Activate();
                return;
            }

            IfcExporterWindow window = new IfcExporterWindow();
            NavisWindowOwnerHelper.AttachToNavisWindow(window);
            _window = window;
            window.Closed += delegate { _window = null; };
            window.Loaded += delegate(object _, System.Windows.RoutedEventArgs __)
            {
                QueueActivateSelectTool(window.Dispatcher);
            };

            window.ExportConfirmed += delegate(object _, IfcExportConfirmedEventArgs args)
            {
                IfcExportService exportService = new IfcExportService(window.CurrentSettings);
                // completed is set only after Export returns. The finally block therefore calls
                // FinishExportState only when the export itself threw, not when a later step such
                // as the dialog fails.
                bool completed = false;
                try
                {
                    IfcExportResult result = exportService.Export(args.Items, args.OutputPath, window);
                    completed = true;
                    window.RememberSuccessfulExport(result.OutputPath);
                    // AppendedToExistingFile picks the verb of the message. The count uses group
                    // separators, so 1234 shows as 1,234 under a culture that uses commas.
                    string actionText = result.AppendedToExistingFile ? "Added to existing IFC" : "Exported";
                    MessageDialog.Show(
                        $"{actionText} {result.GeometryObjectCount:n0} IFC object(s).\n\n" +
                        $"File: {result.OutputPath}\n" +
                        $"Schema: {result.Schema}\n" +
                        $"Units: {result.Units}\n" +
                        $"Log: {result.LogPath}",
                        "IFC Exporter",
                        MessageBoxButtons.OK,
                        window);

                    if (window.CurrentSettings.OpenExportFolderAfterCompletion)
                    {
                        // Opening the folder is done only if possible: a null directory becomes an
                        // empty string, and any failure is ignored so the window still closes.
                        try { Process.Start(new ProcessStartInfo(Path.GetDirectoryName(result.OutputPath) ?? string.Empty) { UseShellExecute = true }); }
                        catch { }
                    }

                    window.Close();
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(string.IsNullOrWhiteSpace(ex.Message) ? "The IFC export failed." : ex.Message, "IFC Exporter", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    if (!completed) window.FinishExportState();
                }
            };

            window.Show();
        }

        private static bool EnsureEntitlement()
        {
            // Cloud sync is attempted before deciding. A valid entitlement and the F1 feature flag
            // are separate gates, and each shows its own message.
            EntitlementService.EntitlementResult result = EntitlementService.CheckEntitlement(attemptCloudSync: true);
            if (!result.IsEntitled)
            {
                MessageDialog.Show(
                    string.IsNullOrWhiteSpace(result.FailureMessage)
                        ? "Your entitlement key could not be validated. Please open Settings > Entitlement to enter a valid key."
                        : result.FailureMessage,
                    "IFC Exporter",
                    MessageBoxButtons.OK);
                return false;
            }

            if (!result.IsFeature1Enabled)
            {
                MessageDialog.Show(UpgradeMessage, "IFC Exporter", MessageBoxButtons.OK);
                return false;
            }

            return true;
        }

        private static void ActivateSelectTool()
        {
            try
            {
                dynamic state = ComApiBridge.State;

                // Without COM state no tool can be set, so the method returns quietly.
                if (state == null) return;

                // Override these if your Select Box tool has a different internal name.
                string[] candidates =
                {
                    "RoamerGUI_MODE_SELECT_BOX",
                    "SelectBox",
                    "SelectBoxTool",
                    "SelectionBox",
                    "SelectionBoxTool",
                    "SelectWindow",
                    "SelectWindowTool",
                    "Select Box"
                };

                // Names are tried in order, and the first SetCurrentTool call that does not throw
                // ends the loop. If every call throws, the current tool is left unchanged.
                foreach (string toolName in candidates)
                {
                    try
                    {
                        state.SetCurrentTool(toolName);
                        return;
                    }
                    catch
                    {
                        // Try the next likely Navisworks COM/API tool name.
                    }
                }
            }
            catch
            {
                // If the active tool cannot be changed, the IFC export can still proceed from selection.
            }
        }

        private static void QueueActivateSelectTool(Dispatcher dispatcher)
        {
            void ActivateOnTargetDispatcher()
            {
                ActivateSelectTool();
            }

            if (dispatcher == null) return;

            try
            {
                // The same activation is queued three times at falling priorities (Loaded, then
                // Input, then ApplicationIdle), so the tool is set again after pending layout and
                // input work has run.
                dispatcher.BeginInvoke((Delegate)(Action)ActivateOnTargetDispatcher, DispatcherPriority.Loaded);
                dispatcher.BeginInvoke((Delegate)(Action)ActivateOnTargetDispatcher, DispatcherPriority.Input);
                dispatcher.BeginInvoke((Delegate)(Action)ActivateOnTargetDispatcher, DispatcherPriority.ApplicationIdle);
            }
            catch
            {
                // The command can continue even if the select tool could not be activated.
            }
        }
    }
}
