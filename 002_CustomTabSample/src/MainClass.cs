/*
 * Exports the visible geometry inside the active section box of the Navisworks document.
 * ExecuteCommand sends both ribbon commands to RunExportWithProgress, which opens a progress
 * window and runs ExportSelectionToIfc on the same thread. That method reads the section box,
 * converts it to millimetres and walks the model tree for the deepest visible geometry items. It
 * then either streams clipped meshes with metadata through a chunked IFC/NWC/NWD writer or, when
 * IFC is off, hands per-fragment instances to a native NWC writer. Long loops call PumpUi or
 * TryYieldUi so the window repaints and Cancel is polled, and cancellation travels as
 * OperationCanceledException. Every step logs through TryLogLoad, whose static log paths share one
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Forms;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Automation;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.Interop.ComApi;
using Autodesk.Navisworks.Api.Plugins;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CMN = Xbim.Common;
using MeshEditor = DWGExporter.MeshEditor;

namespace CustomTabSample
{
    /// <summary>
    /// The attributes register the plugin, its ribbon layout and tab, and the two command ids.
    /// ExecuteCommand matches these ids with an exact, case-sensitive comparison.
    /// </summary>
    [Plugin("SlicerToolRibbon", "EVNOVIA", DisplayName = "Selection Export")]
    [RibbonLayout("CustomTabSample.xaml")]
    [RibbonTab("SlicerToolTab", DisplayName = "Selection Export")]
    [Command("SettingsCommand", Icon = "3_16.png")]
    [Command("RunExportCommand", Icon = "1_16.png")]

    public class MainClass : CommandHandlerPlugin
    {
        /// <summary>
        /// Serializes every log append and the swap of the session path, so lines written from
        /// different threads are not interleaved within one file.
        /// </summary>
        private static readonly object LogSync = new object();
        /// <summary>
        /// Shared by every TryYieldUi call in every loop and export. It measures the time since the
        /// last pump anywhere, not since a given loop started.
        /// </summary>
        private static readonly Stopwatch UiYieldStopwatch = Stopwatch.StartNew();
        /// <summary>
        /// Set on the first logging failure where nothing could be written, and never cleared, so
        /// the warning box appears at most once while the plugin is loaded.
        /// </summary>
        private static bool logFailureNotified = false;
        /// <summary>
        /// The current export's trace file. Once set, every later log line from any command is also
        /// copied there, until the next export starts a new session.
        /// </summary>
        private static string activeSessionTracePath = null;
        private static string lastSessionTracePath = null;
        /// <summary>
        /// Both paths are fixed when the type initializes. The fallback file in the logs folder is
        /// written only when the append to the primary file fails.
        /// </summary>
        private static readonly string LoadLogPath = LocalDataPaths.PluginLogFile;
        private static readonly string FallbackLogPath = Path.Combine(
            LocalDataPaths.LogsDir, "SelectionExporter_Fallback.log");

        /// <summary>
        /// Type initialization runs before the first use of the class, so these two lines show in
        /// the load log whether the host reached this assembly at all.
        /// </summary>
        static MainClass()
        {
            TryLogLoad("Static constructor entered. Assembly/plugin type load reached.");
            TryLogLoad("Static constructor exited.");
        }

        /// <summary>
        /// The registration lines are plain text only; the commands themselves are registered
        /// through the class attributes.
        /// </summary>
        public MainClass()
        {
            TryLogLoad("Plugin class constructor entered.");
            TryLogLoad("Command registered: SettingsCommand");
            TryLogLoad("Command registered: RunExportCommand");
            TryLogLoad("Plugin class constructor exited.");
        }

        /// <summary>
        /// Builds one line as timestamp, thread, calling member (supplied by CallerMemberName),
        /// message, class and assembly. The fallback file is written only when the primary fails.
        /// The active session file, if any, gets a copy in every case. The user is warned only when
        /// none of the writes succeeded. An exception while building or writing the line also leads
        /// to the one-time warning instead of propagating into export code.
        /// </summary>
        private static void TryLogLoad(string message, [CallerMemberName] string memberName = "")
        {
            try
            {
                string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                int thread = Thread.CurrentThread.ManagedThreadId;
                string line = $"{now} | T{thread} | {memberName} | {message} | {nameof(MainClass)} | {typeof(MainClass).Assembly.FullName}{Environment.NewLine}";

                // The lock also covers the read of activeSessionTracePath, so a new session cannot
                // start between the three writes.
                lock (LogSync)
                {
                    bool primaryOk = TryAppendLog(LoadLogPath, line);
                    bool fallbackOk = primaryOk ? true : TryAppendLog(FallbackLogPath, line);
                    bool sessionOk = false;
                    if (!String.IsNullOrWhiteSpace(activeSessionTracePath))
                    {
                        sessionOk = TryAppendLog(activeSessionTracePath, line);
                    }

                    if (!primaryOk && !fallbackOk && !sessionOk)
                    {
                        NotifyLoggingFailure();
                    }
                }
            }
            catch
            {
                NotifyLoggingFailure();
            }
        }

        /// <summary>
        /// Shows a WPF warning box listing all three paths, preferring the active session and then
        /// the last one. A failure to show the box is swallowed.
        /// </summary>
        private static void NotifyLoggingFailure()
        {
            if (logFailureNotified) return;
            logFailureNotified = true;
            try
            {
                System.Windows.MessageBox.Show(
                    "Selection Export logging failed.\n\n" +
                    $"Primary: {LoadLogPath}\n" +
                    $"Fallback: {FallbackLogPath}\n" +
                    $"Session: {activeSessionTracePath ?? lastSessionTracePath ?? "(not initialized)"}",
                    "Selection Export Logging",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            catch
            {
                // No-op: logging must never break plugin execution.
            }
        }

        /// <summary>
        /// Names the trace file after the local start time to the millisecond. Under the log lock,
        /// it makes that file both the active and the last session and writes a header line with a
        /// round-trip timestamp. The caller uses the returned path only for logging.
        /// </summary>
        private static string StartNewExportTraceSession()
        {
            string sessionPath = Path.Combine(
                LocalDataPaths.LogsDir,
                string.Format("SelectionExport_ExportTrace_{0:yyyyMMdd_HHmmss_fff}.log", DateTime.Now));

            lock (LogSync)
            {
                activeSessionTracePath = sessionPath;
                lastSessionTracePath = sessionPath;
                TryAppendLog(
                    sessionPath,
                    string.Format("=== Selection Export Trace Session Start {0:O} ==={1}", DateTime.Now, Environment.NewLine));
            }

            return sessionPath;
        }

        /// <summary>
        /// Used in error dialogs. The session entry prefers the active path, then the last one,
        /// then (none).
        /// </summary>
        private static string GetLogPathSummary()
        {
            return $"Primary: {LoadLogPath}\nFallback: {FallbackLogPath}\nSession: {activeSessionTracePath ?? lastSessionTracePath ?? "(none)"}";
        }

        /// <summary>
        /// Returns a new unique path in the Internal working directory, creating the directory
        /// first. A blank base name becomes NavisExport, invalid file-name characters become
        /// underscores, and a missing leading dot is added to the extension. For example, base A:B
        /// with extension ifc gives A_B_, then 32 hex digits of a new GUID, then .ifc. The
        /// single-element export uses it for an IFC that is deleted after conversion.
        /// </summary>
        private static string GetInternalDependencyTempPath(string baseName, string extension)
        {
            string safeBase = String.IsNullOrWhiteSpace(baseName) ? "NavisExport" : baseName;
            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                safeBase = safeBase.Replace(invalid, '_');
            }

            string ext = extension.StartsWith(".", StringComparison.Ordinal) ? extension : "." + extension;
            string directory = LocalDataPaths.GetWorkingDirectory("Internal");
            Directory.CreateDirectory(directory);
            return Path.Combine(directory, $"{safeBase}_{Guid.NewGuid():N}{ext}");
        }

        /// <summary>
        /// Creates the parent folder when the path has one, then appends. Any I/O or permission
        /// error is turned into false, so callers can move on to the next target.
        /// </summary>
        private static bool TryAppendLog(string path, string payload)
        {
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!String.IsNullOrWhiteSpace(dir))
                    Directory.CreateDirectory(dir);
                File.AppendAllText(path, payload);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Expression-bodied, so UnitUtils is queried on every read. The same factor scales the
        /// section bounds, item and fragment boxes, placements and vertices, so all comparisons
        /// happen in millimetres.
        /// </summary>
        private double DocToMm => UnitUtils.GetLinearToMillimeterFactor();
        /// <summary>
        /// Returns 0 when a known command finished, or when the settings dialog closed without Run.
        /// Returns -1 for an unknown id or for any exception that escapes the workflow. Such
        /// exceptions are logged in full and shown with the log path summary. An
        /// OperationCanceledException from the export is already handled inside
        /// RunExportWithProgress.
        /// </summary>
        public override int ExecuteCommand(string name, params string[] parameters)
        {
            // Every invocation is logged before its name is checked, so unknown ids also leave a
            // trace.
            TryLogLoad("ExecuteCommand invoked: " + name);
            try
            {
                if (string.Equals(name, "SettingsCommand", StringComparison.Ordinal))
                {
                    TryLogLoad("SettingsCommand: opening settings UI.");
                    // SettingsCommand runs the export only when the dialog was accepted with Run.
                    // RunExportCommand skips the dialog and uses whatever settings were saved
                    // last.
                    bool runRequested = ShowSettingsAndConfirm();
                    if (!runRequested)
                    {
                        TryLogLoad("SettingsCommand: settings window closed without Run request.");
                        return 0;
                    }

                    TryLogLoad("SettingsCommand: Run requested from settings window. Starting export workflow.");
                    RunExportWithProgress();
                    TryLogLoad("SettingsCommand: export workflow completed.");
                    return 0;
                }

                if (string.Equals(name, "RunExportCommand", StringComparison.Ordinal))
                {
                    TryLogLoad("RunExportCommand: starting settings-driven export workflow.");
                    RunExportWithProgress();
                    TryLogLoad("RunExportCommand: settings-driven export workflow completed.");
                    return 0;
                }

                TryLogLoad("Unknown command id: " + name);
                return -1;
            }
            catch (Exception ex)
            {
                TryLogLoad($"ExecuteCommand exception for '{name}': {ex}");
                MessageDialog.Show(
                    "Selection Export command failed.\n\n" +
                    ex.GetType().FullName + ": " + ex.Message +
                    "\n\nSee logs:\n" + GetLogPathSummary(),
                    "Selection Export");
                return -1;
            }
        }

        /// <summary>
        /// Owns the progress window for one run. It starts a trace session, shows the window, logs
        /// a snapshot of the settings and runs ExportSelectionToIfc on this same thread.
        /// Cancellation marks the window and is swallowed. Any other exception marks the window
        /// failed and is rethrown for ExecuteCommand to report. The short sleeps after each PumpUi
        /// keep the last painted state on screen for a moment while the thread is blocked. The
        /// finally block closes the window if it is still visible.
        /// </summary>
        private void RunExportWithProgress()
        {
            // The session starts first, so every line of this run, including the settings
            // snapshot, lands in its file.
            string sessionPath = StartNewExportTraceSession();
            TryLogLoad("RunExportCommand: new session export trace created: " + sessionPath);
            var progress = new ExportProgressWindow();
            progress.Show();
            progress.UpdateStageIndeterminate("Loading settings", "Preparing export...");
            TryLogLoad("RunExportCommand: progress window created and shown.");
            TryLogLoad(
                "RunExportCommand: settings loaded. " +
                $"DefaultExportPath='{AppConfigManager.Config.DefaultExportPath}', " +
                $"EnableDefaultExportPath={AppConfigManager.Config.EnableDefaultExportPath}, " +
                $"DefaultExportName='{AppConfigManager.Config.DefaultExportName}', " +
                $"EnableDefaultExportName={AppConfigManager.Config.EnableDefaultExportName}, " +
                $"ExportIfc={AppConfigManager.Config.ExportIfc}, " +
                $"ExportNwc={AppConfigManager.Config.ExportNwc}, " +
                $"ExportNwd={AppConfigManager.Config.ExportNwd}, " +
                $"Options(Properties={ExportSettings.SlicerToolOptions.ExportProperties}, " +
                $"Colors={ExportSettings.SlicerToolOptions.ExportColors}, " +
                $"Transparency={ExportSettings.SlicerToolOptions.ExportTransparency})");
            TryLogLoad("RunExportCommand: export strategy selected = SectionBox clip -> IFC intermediate -> NWC -> optional NWD from loaded NWC.");
            // Lets the newly shown window render before the long synchronous work begins.
            PumpUi();
            try
            {
                // The window is passed down so that every stage can update it and check Cancel.
                ExportSelectionToIfc(progress);
                progress.UpdateStageIndeterminate("Completed", null);
                PumpUi();
                Thread.Sleep(250);
            }
            catch (OperationCanceledException ex)
            {
                TryLogLoad("RunExportCommand: export canceled by user. " + ex.Message);
                progress.MarkCancelled("Export canceled.");
                PumpUi();
                Thread.Sleep(150);
            }
            catch
            {
                progress.MarkFailed("Failed. See PluginLoad.log for details.");
                PumpUi();
                Thread.Sleep(300);
                throw;
            }
            finally
            {
                // Runs after success, cancellation and failure alike. The close is skipped when
                // the window is no longer visible.
                if (progress.IsVisible)
                    progress.CloseWhenFinished();
            }
        }

        /// <summary>
        /// Runs a nested dispatcher loop on the current thread until a Background-priority callback
        /// ends it. Queued work at higher priority, such as input, layout, rendering and a Cancel
        /// click, is handled first. It pumps the calling thread's dispatcher, so it only serves the
        /// progress window because RunExportWithProgress creates the window and runs the export on
        /// the same thread.
        /// </summary>
        private static void PumpUi()
        {
            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(
                DispatcherPriority.Background,
                new DispatcherOperationCallback(_ => { frame.Continue = false; return null; }),
                null);
            Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Pumps and checks Cancel at most once per minIntervalMs, timed by the shared stopwatch.
        /// For example, with the default 20, a call made 15 ms after the last pump returns at once
        /// without checking Cancel. The check is cheap, so tight loops can call it per item,
        /// fragment or batch of vertices.
        /// </summary>
        private static void TryYieldUi(
            int minIntervalMs = 20,
            ExportProgressWindow progress = null,
            string cancellationContext = null)
        {
            if (UiYieldStopwatch.ElapsedMilliseconds >= minIntervalMs)
            {
                UiYieldStopwatch.Restart();
                PumpUi();
                ThrowIfCancellationRequested(progress, cancellationContext);
            }
        }

        /// <summary>
        /// A null window or an unset flag returns quietly. Otherwise the message names the
        /// interrupted stage, defaulting to selection export. The exception unwinds through the
        /// per-path catch blocks, which rethrow it, up to RunExportWithProgress.
        /// </summary>
        private static void ThrowIfCancellationRequested(
            ExportProgressWindow progress,
            string cancellationContext)
        {
            if (progress?.IsCancellationRequested != true) return;
            string context = string.IsNullOrWhiteSpace(cancellationContext)
                ? "selection export"
                : cancellationContext;
            throw new OperationCanceledException("Selection export canceled during " + context + ".");
        }

        /// <summary>
        /// Checks that a requested output exists and has at least minBytes. Detail always receives
        /// a one-line description for the result lists. Only the label NWD, compared
        /// case-insensitively, adds a settle check: the size is re-read every 350 ms for up to 3 s.
        /// Each re-read must stay at or above minBytes, and two re-reads in a row must match the
        /// previous size.
        /// </summary>
        private static bool ValidateRequestedOutput(string path, string label, long minBytes, out string detail)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                detail = label + ": missing (" + path + ")";
                return false;
            }

            long size = new FileInfo(path).Length;
            if (size < minBytes)
            {
                detail = $"{label}: invalid size {size} bytes (< {minBytes}) ({path})";
                return false;
            }

            if (string.Equals(label, "NWD", StringComparison.OrdinalIgnoreCase))
            {
                // Example: an initial 9,000 bytes followed by re-reads of 9,500, 9,500 and 9,500
                // resets the baseline at the first re-read and passes on the third, about 1.05 s
                // in. A file that keeps changing through the roughly nine re-reads fails as
                // unstable.
                long firstSize = size;
                int stableObservations = 0;
                int observationCount = 0;
                DateTime started = DateTime.UtcNow;
                while ((DateTime.UtcNow - started).TotalMilliseconds < 3000.0)
                {
                    observationCount++;
                    Thread.Sleep(350);
                    if (!File.Exists(path))
                    {
                        detail = label + ": disappeared during durable validation (" + path + ")";
                        return false;
                    }

                    long observedSize = new FileInfo(path).Length;
                    if (observedSize < minBytes)
                    {
                        detail = $"{label}: invalid size during durable validation {observedSize} bytes (< {minBytes}) ({path})";
                        return false;
                    }

                    if (observedSize == firstSize)
                        stableObservations++;
                    else
                    {
                        firstSize = observedSize;
                        stableObservations = 0;
                    }

                    if (stableObservations >= 2)
                    {
                        detail = $"{label}: durable valid {observedSize} bytes ({path})";
                        return true;
                    }
                }

                detail = label + ": unstable size during durable validation (" + path + ")";
                return false;
            }

            detail = $"{label}: valid {size} bytes ({path})";
            return true;
        }

        /// <summary>
        /// Clamps at zero, so a scan time longer than the measured total cannot give a negative
        /// processing time.
        /// </summary>
        private static TimeSpan SubtractDuration(TimeSpan total, TimeSpan portion)
        {
            return total > portion ? total - portion : TimeSpan.Zero;
        }

        /// <summary>
        /// Main export pipeline, run on the calling thread. It stops early when there is no
        /// document, no geometry in the box, no format enabled, or the save dialog is cancelled. If
        /// IFC is not requested, it hands the rest to ExportSelectionToNativeNwc. Otherwise each
        /// leaf item is extracted path by path and clipped to the box unless it is already inside.
        /// It is then joined with its metadata and appended to the chunked exporter. The outputs
        /// are validated before the report or failure dialog is shown.
        /// </summary>
        private void ExportSelectionToIfc(ExportProgressWindow progress)
        {
            var exportStopwatch = Stopwatch.StartNew();
            Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null)
            {
                TryLogLoad("RunExportCommand: active document not found.");
                MessageDialog.Show("No open document.", "Selection Export");
                return;
            }

            TryLogLoad($"RunExportCommand: active document detected. Units={doc.Units}, Models={doc.Models.Count}");
            TryLogLoad($"RunExportCommand: active view type='{doc.ActiveView?.GetType().FullName ?? "(null)"}'");
            progress?.UpdateStageIndeterminate("Reading active section box", "Inspecting active view...");
            TryLogLoad("RunExportCommand: progress stage => Reading active view / section box");
            PumpUi();
            // Cancel is checked only after PumpUi has run, so a click queued before this point is
            // seen here.
            ThrowIfCancellationRequested(progress, "reading the active section box");

            if (!ReadSectionBox(doc,
                out double minX, out double minY, out double minZ,
                out double maxX, out double maxY, out double maxZ))
            {
                // With no section box, the bounds become plus or minus one million document units
                // and are scaled below like real bounds. With a factor of 1000 that is plus or
                // minus 1e9 mm, so nearly all geometry counts as inside.
                minX = minY = minZ = -1e6;
                maxX = maxY = maxZ = 1e6;
                TryLogLoad("RunExportCommand: no active section box found; using wide fallback bounds.");
            }
            else
            {
                TryLogLoad($"RunExportCommand: active section box detected (doc units) min=({minX},{minY},{minZ}) max=({maxX},{maxY},{maxZ}).");
            }

            TryLogLoad($"RunExportCommand: linear unit factor DocToMm = {DocToMm}");

            // From here on every bound is in millimetres, matching the bounding boxes and
            // vertices, which are scaled by the same DocToMm.
            minX *= DocToMm; maxX *= DocToMm;
            minY *= DocToMm; maxY *= DocToMm;
            minZ *= DocToMm; maxZ *= DocToMm;
            TryLogLoad($"RunExportCommand: section box used for clipping (mm) min=({minX},{minY},{minZ}) max=({maxX},{maxY},{maxZ})");

            progress?.UpdateStageIndeterminate(
                "Scanning section-box geometry...",
                "Pruning model branches outside the section box...");
            TryLogLoad("RunExportCommand: progress stage => Traversing section-box bounds");
            PumpUi();
            ThrowIfCancellationRequested(progress, "scanning section-box geometry");
            var scanStopwatch = Stopwatch.StartNew();
            // scanStopwatch times only this traversal. Its time is reported separately and
            // subtracted from the total for the processing time.
            List<ModelItem> uniqueItems = CollectSectionIntersectingLeafGeometryItems(
                doc, minX, maxX, minY, maxY, minZ, maxZ, progress, out SectionTraversalStats traversal);
            scanStopwatch.Stop();
            TryLogLoad(
                $"RunExportCommand: root items = {traversal.RootItems}; " +
                $"descendants visited = {traversal.VisitedItems}; " +
                $"branches pruned by section box = {traversal.PrunedBranches}; " +
                $"hidden branches excluded = {traversal.HiddenBranches}; " +
                $"geometry-bearing candidates = {traversal.GeometryCandidates}; " +
                $"intersecting leaf geometry items = {traversal.LeafGeometryItems}; " +
                $"bbox errors/fail-open = {traversal.BoundsErrors}");

            // An empty scan ends the run with a message before any format or output path is asked
            // for.
            if (uniqueItems.Count == 0)
            {
                MessageDialog.Show("No geometry intersects the active section box.", "Selection Export");
                return;
            }

            TryLogLoad($"RunExportCommand: geometry leaf count entering extraction = {uniqueItems.Count}.");

            // The format flags are read once here. They drive the output names, the choice between
            // the native and chunked paths, and which outputs are validated.
            bool expIfc = AppConfigManager.Config.ExportIfc;
            bool expNwc = AppConfigManager.Config.ExportNwc;
            bool expNwd = AppConfigManager.Config.ExportNwd;

            // Checked after the scan, so a run with no format enabled still pays for the
            // traversal.
            if (!expIfc && !expNwc && !expNwd)
            {
                TryLogLoad("RunExportCommand: no output format selected in settings.");
                MessageDialog.Show(
                    "No export format selected. Enable IFC, NWC, or NWD in Settings.",
                    "Selection Export");
                return;
            }

            // The suggested extension follows NWD, then NWC, then IFC, and only sets the save
            // dialog's filter. Each output path below is rebuilt from the chosen folder and base
            // name. For example, picking Site.nwc with IFC and NWC enabled writes Site.ifc and
            // Site.nwc in that folder.
            string defaultFileName = expNwd ? "NavisExport.nwd" : (expNwc ? "NavisExport.nwc" : "NavisExport.ifc");
            string finalTargetPath = GetExportFilePath(defaultFileName, progress);
            // A null or empty path means the dialog was cancelled. The run ends without a message,
            // and RunExportWithProgress then shows Completed and closes the window.
            if (string.IsNullOrEmpty(finalTargetPath))
            {
                return;
            }

            TryLogLoad("RunExportCommand: target base path = " + finalTargetPath);

            string targetDir = Path.GetDirectoryName(finalTargetPath);
            string baseName = Path.GetFileNameWithoutExtension(finalTargetPath);
            // A disabled format gets a null path, and that null is what the chunked or native
            // exporter receives for it.
            string ifcOutputPath = expIfc ? Path.Combine(targetDir, baseName + ".ifc") : null;
            string nwcOutputPath = expNwc ? Path.Combine(targetDir, baseName + ".nwc") : null;
            string nwdPath = expNwd ? Path.Combine(targetDir, baseName + ".nwd") : null;

            TryLogLoad($"RunExportCommand: selected outputs => IFC={expIfc}, NWC={expNwc}, NWD={expNwd}");
            TryLogLoad(
                "RunExportCommand: chunked output paths => " +
                $"IFC='{ifcOutputPath ?? "(chunked temporary)"}', " +
                $"NWC='{nwcOutputPath ?? "(chunked temporary)"}', " +
                $"NWD='{nwdPath ?? "(disabled)"}'.");

            // NWC-only and NWC+NWD exports skip the IFC intermediate and use the
            // native NWC writer. Any requested IFC output stays on the chunked IFC path.
            if (!expIfc && (expNwc || expNwd))
            {
                TryLogLoad("RunExportCommand: using the native NWCreate fast path for NWC/NWD output.");
                ExportSelectionToNativeNwc(
                    doc, uniqueItems,
                    minX, maxX, minY, maxY, minZ, maxZ,
                    baseName, nwcOutputPath, nwdPath, expNwc, expNwd, exportStopwatch, scanStopwatch.Elapsed, progress);
                return;
            }

            // Chosen here with the same NWD, NWC, IFC priority. It is shown once the chunked
            // exporter has completed.
            string progressStageTitle = expNwd ? "Finalizing NWD..." : (expNwc ? "Finalizing NWC..." : (expIfc ? "Finalizing IFC..." : "Finalizing..."));

            // Traverse and clip
            progress?.UpdateStageIndeterminate("Extracting geometry...", "Preparing geometry extraction...");
            TryLogLoad("RunExportCommand: progress stage => Traversing model items");
            PumpUi();
            ThrowIfCancellationRequested(progress, "preparing geometry extraction");

            TryLogLoad($"RunExportCommand: traversing model items count = {uniqueItems.Count}.");

            // One properties dumper and one options object serve every item of this run.
            var navisDumper = new NavisPropertiesDumper();
            var slicerToolOptions = ExportSettings.SlicerToolOptions;
            // Disposed when this method exits, including on cancellation or an early return. It
            // logs through TryLogLoad. Its stage callback updates and pumps the window but does
            // not check Cancel.
            using var ifcExporter = new ChunkedSelectionExport(
                new NavisToIFCExporter(), slicerToolOptions, baseName,
                ifcOutputPath, nwcOutputPath, nwdPath,
                message => TryLogLoad("RunExportCommand: " + message),
                (stage, detail) =>
                {
                    progress?.UpdateStageIndeterminate(stage, detail);
                    PumpUi();
                });

            // Report counters. Fragment and filtered-fragment counts come from
            // BuildSubmeshFromPath, raw triangles count everything extracted, and contained or
            // clipped counts include only items that kept triangles after clipping.
            int itemIndex = 0;
            int exportedCount = 0;
            int failCount = 0;
            int fragmentCount = 0;
            int meshesBuiltCount = 0;
            int rawTriangles = 0;
            int trianglesExported = 0;
            int fullyContainedCount = 0;
            int clippedItemCount = 0;
            long triangleFragmentsFiltered = 0;
            var itemStopwatch = Stopwatch.StartNew();
            var metadataProgressStopwatch = Stopwatch.StartNew();
            var ifcWriteProgressStopwatch = Stopwatch.StartNew();

            // The bar switches from indeterminate to 0 of N before the first item.
            progress?.UpdateProgress(
                "Clipping geometry...",
                $"Extracting geometry 0/{uniqueItems.Count:N0}...", 0, uniqueItems.Count);
            PumpUi();
            ThrowIfCancellationRequested(progress, "starting geometry extraction");

            foreach (ModelItem item in uniqueItems)
            {
                itemIndex++;
                var itemTrace = Stopwatch.StartNew();
                // Only items 20,000 through 22,000 get per-stage timing lines. Other items are
                // logged only when clipping, metadata or IFC writing takes 2 s or more.
                bool traceThisItem = itemIndex >= 20000 && itemIndex <= 22000;
                if (traceThisItem)
                {
                    TryLogLoad(
                        $"RunExportCommand: diagnostics item {itemIndex}/{uniqueItems.Count} geometry extraction started; " +
                        $"name='{item.DisplayName}'.");
                }
                // This throttled yield lets Cancel be seen between items even when the explicit
                // refresh below is skipped.
                TryYieldUi(20, progress, "extracting geometry");
                // The bar shows items finished so far, itemIndex - 1. It refreshes on the first
                // and last item, every fifth item, or after 200 ms. The stage log line is written
                // only on the first, last and every 250th item.
                if (itemIndex == 1 || itemIndex == uniqueItems.Count ||
                    itemIndex % 5 == 0 || itemStopwatch.ElapsedMilliseconds >= 200)
                {
                    progress?.UpdateProgress(
                        "Clipping geometry...",
                        $"Extracting geometry {itemIndex - 1:N0}/{uniqueItems.Count:N0}...",
                        itemIndex - 1, uniqueItems.Count);
                    if (itemIndex == 1 || itemIndex % 250 == 0 || itemIndex == uniqueItems.Count)
                    {
                        TryLogLoad($"RunExportCommand: progress stage => Extracting + clipping geometry ({itemIndex}/{uniqueItems.Count})");
                    }
                    PumpUi();
                    ThrowIfCancellationRequested(progress, "extracting geometry");
                    itemStopwatch.Restart();
                }

                // One mesh per item collects the triangles of every occurrence path that
                // GetExactComPaths returns. Fragments whose world box misses the section box are
                // skipped inside BuildSubmeshFromPath.
                var itemMesh = new g4.DMesh3(true, false, false, false);
                foreach (var path in GetExactComPaths(item))
                {
                    TryYieldUi(20, progress, "extracting geometry paths");
                    // A failure on one path is counted and logged, and the item keeps its other
                    // paths. A cancellation is rethrown, so it is never counted as a geometry
                    // failure.
                    try
                    {
                        var pathMesh = BuildSubmeshFromPath(path, progress, out int frags, minX, maxX, minY, maxY, minZ, maxZ, out int filteredFragments);
                        fragmentCount += frags;
                        triangleFragmentsFiltered += filteredFragments;
                        if (pathMesh.TriangleCount > 0)
                        {
                            meshesBuiltCount++;
                            rawTriangles += pathMesh.TriangleCount;
                            MeshEditor.AppendMesh(itemMesh, pathMesh);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        failCount++;
                        TryLogLoad($"RunExportCommand: skipping path for '{item.DisplayName}' due to geometry extraction error: {ex}");
                    }
                }

                if (traceThisItem)
                {
                    TryLogLoad(
                        $"RunExportCommand: diagnostics item {itemIndex}/{uniqueItems.Count} geometry extraction finished; " +
                        $"raw triangles={itemMesh.TriangleCount}; elapsed={itemTrace.Elapsed.TotalSeconds:F2}s.");
                }

                if (itemMesh.TriangleCount == 0)
                    continue;

                TryYieldUi(20, progress, "clipping extracted geometry");
                // Items entirely inside the box skip clipping. All other items go through the
                // clipper, which may remove every triangle.
                bool containedWithoutClipping = MeshClipperManual.IsFullyContainedInAabb(itemMesh, minX, maxX, minY, maxY, minZ, maxZ);
                if (traceThisItem)
                {
                    TryLogLoad(
                        $"RunExportCommand: diagnostics item {itemIndex}/{uniqueItems.Count} clipping started; " +
                        $"raw triangles={itemMesh.TriangleCount}; fully inside section box={containedWithoutClipping}; " +
                        $"elapsed={itemTrace.Elapsed.TotalSeconds:F2}s.");
                }

                var clippingStopwatch = Stopwatch.StartNew();
                // When no clipping is needed, the same mesh object is passed on, not a copy.
                var clipped = containedWithoutClipping
                    ? itemMesh
                    : MeshClipperManual.ClipMeshToAABB_Debug(itemMesh, minX, maxX, minY, maxY, minZ, maxZ);
                clippingStopwatch.Stop();
                if (traceThisItem || clippingStopwatch.ElapsedMilliseconds >= 2000)
                {
                    TryLogLoad(
                        $"RunExportCommand: {(traceThisItem ? "diagnostics" : "slow")} clipping item {itemIndex}/{uniqueItems.Count}; " +
                        $"raw triangles={itemMesh.TriangleCount}; clipped triangles={clipped.TriangleCount}; fully inside section box={containedWithoutClipping}; " +
                        $"clip elapsed={clippingStopwatch.Elapsed.TotalSeconds:F2}s; name='{item.DisplayName}'.");
                }
                // Items clipped to nothing are dropped before any metadata is read. They are
                // counted neither as contained nor as clipped.
                if (clipped.TriangleCount == 0)
                    continue;
                if (containedWithoutClipping) fullyContainedCount++;
                else clippedItemCount++;

                trianglesExported += clipped.TriangleCount;

                // The metadata stage gets its own progress text only when properties or
                // transparency must be read, and at most every 200 ms.
                if ((slicerToolOptions.ExportProperties || slicerToolOptions.ExportTransparency) &&
                    metadataProgressStopwatch.ElapsedMilliseconds >= 200)
                {
                    progress?.UpdateProgress(
                        "Reading metadata...",
                        $"Reading metadata for item {itemIndex:N0}/{uniqueItems.Count:N0}...",
                        itemIndex - 1, uniqueItems.Count);
                    PumpUi();
                    ThrowIfCancellationRequested(progress, "reading export metadata");
                    metadataProgressStopwatch.Restart();
                }

                if (traceThisItem)
                {
                    TryLogLoad(
                        $"RunExportCommand: diagnostics item {itemIndex}/{uniqueItems.Count} metadata started; " +
                        $"elapsed={itemTrace.Elapsed.TotalSeconds:F2}s.");
                }

                var metadataTrace = Stopwatch.StartNew();
                // Pairs the clipped mesh with colour, properties, transparency and names. The
                // checkpoint handed to the property dumper yields the UI and checks Cancel, at
                // most every 20 ms, whenever it is invoked.
                var submesh = BuildExportSubmesh(
                    item,
                    clipped,
                    navisDumper,
                    slicerToolOptions,
                    treePath: GetFullItemPath(item),
                    itemName: GetItemDisplayName(item),
                    progress: progress,
                    metadataCheckpoint: () => TryYieldUi(20, progress, "reading export metadata"));
                metadataTrace.Stop();
                // Slow metadata reads are logged with the item's full tree path, which helps
                // locate the element.
                if (metadataTrace.ElapsedMilliseconds >= 2000)
                {
                    TryLogLoad(
                        $"RunExportCommand: slow metadata item ({metadataTrace.Elapsed.TotalSeconds:F1}s) " +
                        $"at {itemIndex}/{uniqueItems.Count}; name='{item.DisplayName}', path='{GetFullItemPath(item)}'.");
                }

                if (traceThisItem)
                {
                    TryLogLoad(
                        $"RunExportCommand: diagnostics item {itemIndex}/{uniqueItems.Count} metadata finished; " +
                        $"elapsed={metadataTrace.Elapsed.TotalSeconds:F2}s; " +
                        $"total elapsed={itemTrace.Elapsed.TotalSeconds:F2}s.");
                }

                // The write stage also refreshes at most every 200 ms, still showing itemIndex - 1
                // as finished.
                if (ifcWriteProgressStopwatch.ElapsedMilliseconds >= 200)
                {
                    progress?.UpdateProgress(
                        "Writing IFC data...",
                        $"Writing item {itemIndex:N0}/{uniqueItems.Count:N0}...",
                        itemIndex - 1, uniqueItems.Count);
                    PumpUi();
                    ThrowIfCancellationRequested(progress, "writing IFC data");
                    ifcWriteProgressStopwatch.Restart();
                }

                if (traceThisItem)
                {
                    TryLogLoad(
                        $"RunExportCommand: diagnostics item {itemIndex}/{uniqueItems.Count} IFC write started; " +
                        $"clipped triangles={clipped.TriangleCount}; elapsed={itemTrace.Elapsed.TotalSeconds:F2}s.");
                }

                var ifcWriteTrace = Stopwatch.StartNew();
                // Append streams the item into the current chunk. exportedCount is then taken from
                // the exporter's own count rather than counted by this loop.
                ifcExporter.Append(submesh);
                ifcWriteTrace.Stop();
                exportedCount = ifcExporter.ExportedItemCount;
                if (traceThisItem || ifcWriteTrace.ElapsedMilliseconds >= 2000)
                {
                    TryLogLoad(
                        $"RunExportCommand: {(traceThisItem ? "diagnostics" : "slow")} IFC write item {itemIndex}/{uniqueItems.Count}; " +
                        $"clipped triangles={clipped.TriangleCount}; write elapsed={ifcWriteTrace.Elapsed.TotalSeconds:F2}s; " +
                        $"total elapsed={itemTrace.Elapsed.TotalSeconds:F2}s; name='{item.DisplayName}'.");
                }

                // Here the bar advances to itemIndex, since the item is finished. It refreshes on
                // the last item or after 200 ms.
                if (itemIndex == uniqueItems.Count || itemStopwatch.ElapsedMilliseconds >= 200)
                {
                    progress?.UpdateProgress(
                        "Clipping geometry...",
                        $"Extracting geometry {itemIndex:N0}/{uniqueItems.Count:N0}...",
                        itemIndex, uniqueItems.Count);
                    PumpUi();
                    ThrowIfCancellationRequested(progress, "extracting geometry");
                    itemStopwatch.Restart();
                }
            }

            // Zero means no appended item was counted by the exporter. Complete is then never
            // called and nothing is validated.
            if (exportedCount == 0)
            {
                TryLogLoad("RunExportCommand: zero clipped submeshes survived clipping.");
                MessageDialog.Show("No geometry left after clipping.", "Selection Export");
                return;
            }

            TryLogLoad(
                $"RunExportCommand: fragment count = {fragmentCount}; meshes built = {meshesBuiltCount}; raw triangles = {rawTriangles}; clipped triangles = {trianglesExported}; COM extraction failures = {failCount}.");
            TryLogLoad($"RunExportCommand: streamed IFC item count = {exportedCount}.");

            TryLogLoad("RunExportCommand: clipping path used = MeshClipperManual.ClipMeshToAABB_Debug.");

            // These two stages only change the window text and check Cancel. The data was already
            // built and streamed per item in the loop above.
            progress?.UpdateStageIndeterminate("Building export data", "Preparing clipped model data...");
            TryLogLoad("RunExportCommand: progress stage => Building export data");
            PumpUi();
            ThrowIfCancellationRequested(progress, "building export data");

            progress?.UpdateStageIndeterminate("Preserving metadata/colors", "Applying settings to export payload...");
            TryLogLoad("RunExportCommand: progress stage => Preserving metadata/colors");
            PumpUi();
            ThrowIfCancellationRequested(progress, "preserving metadata and colors");

            progress?.UpdateStageIndeterminate("Finalizing export chunks...", "Finalizing the remaining IFC/NWC chunk...");
            TryLogLoad("RunExportCommand: progress stage => Finalizing chunked export.");
            PumpUi();
            ThrowIfCancellationRequested(progress, "finalizing chunked export");
            // Complete finishes the remaining chunk. The chunk count, item count and path lists
            // are read only after it for logging and validation.
            ifcExporter.Complete();
            exportedCount = ifcExporter.ExportedItemCount;
            progress?.UpdateStageIndeterminate(progressStageTitle, null);
            TryLogLoad($"RunExportCommand: finalized {ifcExporter.ChunkCount:N0} export chunks containing {exportedCount:N0} items.");
            PumpUi();
            ThrowIfCancellationRequested(progress, "saving final files");

            // Chunk sizes are logged only for files that exist on disk.
            foreach (var ifcPath in ifcExporter.IfcChunkPaths)
            {
                if (File.Exists(ifcPath))
                    TryLogLoad($"RunExportCommand: final IFC chunk size = {new FileInfo(ifcPath).Length} bytes; path = {ifcPath}");
            }
            foreach (var nwcPath in ifcExporter.NwcChunkPaths)
            {
                if (File.Exists(nwcPath))
                    TryLogLoad($"RunExportCommand: final NWC chunk size = {new FileInfo(nwcPath).Length} bytes; path = {nwcPath}");
            }
            // An NWD under 16 KiB is only logged as suspicious here. The validation below fails it
            // only under 8,192 bytes or when its size will not settle.
            if (!string.IsNullOrWhiteSpace(nwdPath) && File.Exists(nwdPath))
            {
                long nwdSize = new FileInfo(nwdPath).Length;
                TryLogLoad($"RunExportCommand: final NWD size = {nwdSize} bytes; path = {nwdPath}");
                if (nwdSize < 16 * 1024)
                    TryLogLoad("RunExportCommand: NWD file is unexpectedly small; export may be invalid.");
            }

            // Lists existing files for the log and the report. Validation below works from the
            // exporter's full path lists, so a missing chunk becomes an issue instead of silently
            // dropping out.
            var exportedFiles = new List<string>();
            exportedFiles.AddRange(ifcExporter.IfcChunkPaths.Where(File.Exists));
            exportedFiles.AddRange(ifcExporter.NwcChunkPaths.Where(File.Exists));
            if (!string.IsNullOrWhiteSpace(nwdPath) && File.Exists(nwdPath)) exportedFiles.Add(nwdPath);
            TryLogLoad("RunExportCommand: export outputs => " + string.Join(" | ", exportedFiles));
            var validatedOutputs = new List<string>();
            var outputIssues = new List<string>();
            // Each requested format must have produced at least one chunk, and each chunk must
            // meet its minimum size: 512 bytes per IFC chunk, 4,096 per NWC chunk, and 8,192 plus
            // the settle check for the NWD.
            if (expIfc)
            {
                if (ifcExporter.IfcChunkPaths.Count == 0)
                    outputIssues.Add("IFC: no completed chunks were produced.");
                else
                    foreach (string ifcPath in ifcExporter.IfcChunkPaths)
                    {
                        if (ValidateRequestedOutput(ifcPath, "IFC chunk", 512, out string ifcDetail)) validatedOutputs.Add(ifcDetail);
                        else outputIssues.Add(ifcDetail);
                    }
            }

            if (expNwc)
            {
                if (ifcExporter.NwcChunkPaths.Count == 0)
                    outputIssues.Add("NWC: no completed chunks were produced.");
                else
                    foreach (string nwcPath in ifcExporter.NwcChunkPaths)
                    {
                        if (ValidateRequestedOutput(nwcPath, "NWC chunk", 4096, out string nwcDetail)) validatedOutputs.Add(nwcDetail);
                        else outputIssues.Add(nwcDetail);
                    }
            }

            if (expNwd && !string.IsNullOrWhiteSpace(nwdPath))
            {
                if (ValidateRequestedOutput(nwdPath, "NWD", 8192, out string nwdDetail)) validatedOutputs.Add(nwdDetail);
                else outputIssues.Add(nwdDetail);
            }

            // Any one missing or undersized output fails the whole run. fatalFailures is the same
            // issue count, used for the log.
            bool exportSucceeded = outputIssues.Count == 0;
            int fatalFailures = outputIssues.Count;
            TryLogLoad(
                $"RunExportCommand: final result classification => requested(IFC={expIfc},NWC={expNwc},NWD={expNwd}), " +
                $"validated=[{string.Join("; ", validatedOutputs)}], missingOrInvalid=[{string.Join("; ", outputIssues)}], " +
                $"fatalFailures={fatalFailures}");
            if (exportSucceeded)
            {
                TryLogLoad("RunExportCommand: Final export result = SUCCESS (requested outputs validated).");
            }
            else
            {
                TryLogLoad(
                    $"RunExportCommand: Final export result = FAILURE (requested outputs missing/invalid: " +
                    $"{string.Join("; ", outputIssues)}).");
            }

            progress?.UpdateStageIndeterminate("Completed", null);
            PumpUi();
            // A Cancel seen here still aborts the run after the files were written and validated,
            // and no report dialog is shown.
            ThrowIfCancellationRequested(progress, "finishing export");

            if (!exportSucceeded)
            {
                // Returning normally after the failure dialog means RunExportWithProgress then
                // shows Completed and closes the window without marking it failed.
                ShowStyledCompletionDialog(
                    progress,
                    "Export Failed",
                    "Export failed because one or more requested outputs were missing or invalid:\n" +
                    string.Join("\n", outputIssues) +
                    "\n\nSee logs:\n" + GetLogPathSummary(),
                    isError: true);
                return;
            }

            exportStopwatch.Stop();
            // ProcessingDuration is everything after the scan, including the time the user spent
            // in the save dialog, because exportStopwatch runs from the start of this method.
            var report = new ExportReport
            {
                TotalDuration = exportStopwatch.Elapsed,
                ScanDuration = scanStopwatch.Elapsed,
                ProcessingDuration = SubtractDuration(exportStopwatch.Elapsed, scanStopwatch.Elapsed),
                PiecesFound = uniqueItems.Count,
                PiecesExported = exportedCount,
                FullyContainedPieces = fullyContainedCount,
                ClippedPieces = clippedItemCount,
                FragmentsChecked = fragmentCount,
                FragmentsFiltered = triangleFragmentsFiltered,
                TrianglesExported = trianglesExported,
                GeometryFailures = failCount,
                OutputPaths = exportedFiles.ToArray()
            };
            TryLogLoad("RunExportCommand: completion report => " + report.ToLogSummary());
            ShowStyledCompletionDialog(
                progress,
                "Selection Export Report",
                "The selection export completed successfully.",
                isError: false,
                report: report);
        }

        /// <summary>
        /// Native path, used when IFC is off. For each leaf item, BuildNativeMeshInstancesFromItem
        /// returns per-fragment instances that can share source geometry. If any kept fragment
        /// crosses the box, the whole item is extracted and clipped into one world-space instance
        /// instead. Metadata is built per item, with an empty mesh for contained items, so their
        /// geometry travels only in the instances. Outputs are validated like the chunked path,
        /// with a 1,024-byte minimum per NWC model.
        /// </summary>
        private void ExportSelectionToNativeNwc(
            Document doc,
            IReadOnlyList<ModelItem> uniqueItems,
            double minX, double maxX,
            double minY, double maxY,
            double minZ, double maxZ,
            string baseName,
            string nwcOutputPath,
            string nwdPath,
            bool expNwc,
            bool expNwd,
            Stopwatch exportStopwatch,
            TimeSpan scanDuration,
            ExportProgressWindow progress)
        {
            var navisDumper = new NavisPropertiesDumper();
            var slicerToolOptions = ExportSettings.SlicerToolOptions;
            int itemIndex = 0;
            int containedCount = 0;
            int clippedCount = 0;
            int fragmentCount = 0;
            int failCount = 0;
            long fragmentsFiltered = 0;
            long rawTriangles = 0;
            long exportedTriangles = 0;
            long sourceReuseCount = 0;
            long sourceExtractionCount = 0;
            // Shared by all items. It maps a source geometry key to its triangle count, with 0
            // marking geometry known to be empty. Later fragments with the same key refer to the
            // stored geometry instead of extracting it again.
            var sourceGeometryTriangleCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            var progressSw = Stopwatch.StartNew();

            // Up and front are read once from the document and passed to the native exporter.
            GetDocumentOrientation(doc, out double[] worldUp, out double[] worldFront);
            progress?.UpdateProgress(
                "Writing native Navisworks geometry...",
                $"Exporting item 0/{uniqueItems.Count:N0}...", 0, uniqueItems.Count);
            PumpUi();
            ThrowIfCancellationRequested(progress, "starting native NWC geometry export");

            // Disposed on any exit from this method. Its stage callback updates and pumps the
            // window without checking Cancel.
            using var nativeExporter = new NativeNwcSelectionExport(
                slicerToolOptions,
                baseName,
                nwcOutputPath,
                nwdPath,
                worldUp,
                worldFront,
                message => TryLogLoad("RunExportCommand: " + message),
                (stage, detail) =>
                {
                    progress?.UpdateStageIndeterminate(stage, detail);
                    PumpUi();
                });

            foreach (var item in uniqueItems)
            {
                itemIndex++;
                var itemStopwatch = Stopwatch.StartNew();
                TryYieldUi(20, progress, "exporting native NWC geometry");
                // Refreshes on the first and last item or after 150 ms, showing items finished so
                // far.
                if (itemIndex == 1 || itemIndex == uniqueItems.Count || progressSw.ElapsedMilliseconds >= 150)
                {
                    progress?.UpdateProgress(
                        "Writing native Navisworks geometry...",
                        $"Exporting item {itemIndex - 1:N0}/{uniqueItems.Count:N0}...",
                        itemIndex - 1, uniqueItems.Count);
                    PumpUi();
                    ThrowIfCancellationRequested(progress, "exporting native NWC geometry");
                    progressSw.Restart();
                }

                // Returns instances for a fully contained item, or an empty list with
                // requiresClipping set when the item crosses the box. Its per-item counts are
                // added to this method's totals.
                var nativeMeshInstances = BuildNativeMeshInstancesFromItem(
                    item,
                    progress,
                    minX, maxX, minY, maxY, minZ, maxZ,
                    out int itemFragments,
                    out int itemTriangles,
                    out int itemFailures,
                    out int itemFiltered,
                    out bool requiresClipping,
                    out string nativeGeometryKey,
                    out double[] nativeItemPlacementTransform,
                    out bool nativeItemPlacementReverses,
                    sourceGeometryTriangleCounts,
                    out int itemSourceReuses,
                    out int itemSourceExtractions);

                fragmentCount += itemFragments;
                failCount += itemFailures;
                fragmentsFiltered += itemFiltered;
                // requiresClipping means at least one kept fragment's world box crossed the
                // section box, and the returned instance list is empty.
                bool fullyContained = !requiresClipping;

                g4.DMesh3 exportMesh;
                if (fullyContained)
                {
                    containedCount++;
                    // For contained items the raw and exported triangle counts are the same, and
                    // both include triangles of reused geometry.
                    rawTriangles += itemTriangles;
                    exportedTriangles += itemTriangles;
                    sourceReuseCount += itemSourceReuses;
                    sourceExtractionCount += itemSourceExtractions;

                    // Contained items get an empty mesh. BuildExportSubmesh only pairs it with the
                    // metadata, while the geometry goes through nativeMeshInstances.
                    exportMesh = new g4.DMesh3(true, false, false, false);
                }
                else
                {
                    var itemMesh = new g4.DMesh3(true, false, false, false);
                    // The reuse key and item placement are cleared, because the clipped mesh is
                    // built in world millimetres.
                    nativeGeometryKey = null;
                    nativeItemPlacementTransform = null;
                    nativeItemPlacementReverses = false;

                    foreach (var path in GetExactComPaths(item))
                    {
                        TryYieldUi(20, progress, "extracting section-boundary geometry");
                        try
                        {
                            // The fragment and filter counts are discarded because
                            // BuildNativeMeshInstancesFromItem has already counted the same
                            // fragments. rawTriangles here counts the unclipped triangles of
                            // fragments that touch the box.
                            var pathMesh = BuildSubmeshFromPath(path, progress, out _, minX, maxX, minY, maxY, minZ, maxZ, out _);
                            rawTriangles += pathMesh.TriangleCount;
                            if (pathMesh.TriangleCount > 0)
                                MeshEditor.AppendMesh(itemMesh, pathMesh);
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            failCount++;
                            TryLogLoad($"Native NWC boundary extraction skipped a path for '{item.DisplayName}': {ex}");
                        }
                    }

                    if (itemMesh.TriangleCount == 0) continue;

                    // Always clipped, with no containment shortcut, since this branch is reached
                    // only when some fragment's box crosses the section box.
                    var clipped = MeshClipperManual.ClipMeshToAABB_Debug(itemMesh, minX, maxX, minY, maxY, minZ, maxZ);
                    if (clipped.TriangleCount == 0) continue;
                    clippedCount++;
                    exportedTriangles += clipped.TriangleCount;
                    // FromWorldMesh wraps the clipped mesh as the item's only instance, replacing
                    // the empty list.
                    nativeMeshInstances = new List<NativeNwcMeshInstance>
                    {
                        NativeNwcMeshInstance.FromWorldMesh(clipped)
                    };
                    exportMesh = clipped;
                }

                // Reached with no instances when every fragment of a contained item was empty or
                // failed. The item is then skipped before its metadata is read.
                if (nativeMeshInstances.Count == 0) continue;

                var submesh = BuildExportSubmesh(
                    item,
                    exportMesh,
                    navisDumper,
                    slicerToolOptions,
                    treePath: GetFullItemPath(item),
                    itemName: GetItemDisplayName(item),
                    progress: progress,
                    metadataCheckpoint: () => TryYieldUi(20, progress, "reading native NWC metadata"));

                // For contained items, Append receives the assembly key and the item placement
                // computed from the first fragment. For clipped items these are null, null and
                // false.
                nativeExporter.Append(
                    submesh,
                    nativeMeshInstances,
                    nativeGeometryKey,
                    nativeItemPlacementTransform,
                    nativeItemPlacementReverses);

                // Items that take 5 s or more are logged with their instance count, triangle total
                // and reuse figures.
                if (itemStopwatch.ElapsedMilliseconds >= 5000)
                {
                    TryLogLoad(
                        $"Native NWC slow item {itemIndex:N0}/{uniqueItems.Count:N0}: " +
                        $"elapsed={itemStopwatch.Elapsed.TotalSeconds:F1}s, contained={fullyContained}, " +
                        $"instances={nativeMeshInstances.Count:N0}, " +
                        $"triangles={nativeMeshInstances.Sum(instance => instance.TriangleCount):N0}, " +
                        $"source reuses={itemSourceReuses:N0}, source extractions={itemSourceExtractions:N0}, " +
                        $"name='{item.DisplayName}'.");
                }
            }

            // Zero exported items means Complete is never called and no files are validated.
            if (nativeExporter.ExportedItemCount == 0)
            {
                MessageDialog.Show("No geometry left after clipping.", "Selection Export");
                return;
            }

            progress?.UpdateStageIndeterminate(
                "Finalizing native export...",
                "Saving the single native NWC model tree...");
            PumpUi();
            ThrowIfCancellationRequested(progress, "finalizing the native NWC model");
            nativeExporter.Complete();

            TryLogLoad(
                $"Native NWC export completed: items={nativeExporter.ExportedItemCount:N0}, scenes={nativeExporter.SceneCount:N0}, " +
                $"fully contained items={containedCount:N0}, clipped boundary items={clippedCount:N0}, " +
                $"fragments checked={fragmentCount:N0}, fragments outside section box={fragmentsFiltered:N0}, " +
                $"raw triangles={rawTriangles:N0}, exported triangles={exportedTriangles:N0}, " +
                $"source geometry extractions={sourceExtractionCount:N0}, source geometry reuses={sourceReuseCount:N0}, " +
                $"geometry failures={failCount:N0}.");

            var nativeOutputFiles = new List<string>();
            var nativeOutputIssues = new List<string>();
            if (expNwc)
            {
                // Every NWC path is validated. An empty path list is reported separately just
                // below.
                foreach (string nativeNwcPath in nativeExporter.NwcChunkPaths)
                {
                    if (ValidateRequestedOutput(nativeNwcPath, "NWC model", 1024, out string detail))
                        nativeOutputFiles.Add(nativeNwcPath);
                    else nativeOutputIssues.Add(detail);
                }

                if (nativeExporter.NwcChunkPaths.Count == 0)
                    nativeOutputIssues.Add("NWC: no completed native model was produced.");
            }

            if (expNwd && !string.IsNullOrWhiteSpace(nwdPath))
            {
                if (ValidateRequestedOutput(nwdPath, "NWD", 8192, out string nwdDetail))
                    nativeOutputFiles.Add(nwdPath);
                else nativeOutputIssues.Add(nwdDetail);
            }

            progress?.UpdateStageIndeterminate("Completed", null);
            PumpUi();

            // As in the chunked path, a failure returns without a report, and
            // RunExportWithProgress then closes the window normally.
            if (nativeOutputIssues.Count > 0)
            {
                ShowStyledCompletionDialog(
                    progress,
                    "Export Failed",
                    "Export failed because one or more requested outputs were missing or invalid:\n" +
                    string.Join("\n", nativeOutputIssues) +
                    "\n\nSee logs:\n" + GetLogPathSummary(),
                    isError: true);
                return;
            }

            exportStopwatch.Stop();
            // The scan time is passed in because the scan ran in the caller before this method
            // started.
            var report = new ExportReport
            {
                TotalDuration = exportStopwatch.Elapsed,
                ScanDuration = scanDuration,
                ProcessingDuration = SubtractDuration(exportStopwatch.Elapsed, scanDuration),
                PiecesFound = uniqueItems.Count,
                PiecesExported = nativeExporter.ExportedItemCount,
                FullyContainedPieces = containedCount,
                ClippedPieces = clippedCount,
                FragmentsChecked = fragmentCount,
                FragmentsFiltered = fragmentsFiltered,
                TrianglesExported = exportedTriangles,
                GeometryFailures = failCount,
                OutputPaths = nativeOutputFiles.ToArray()
            };
            TryLogLoad("RunExportCommand: completion report => " + report.ToLogSummary());
            ShowStyledCompletionDialog(
                progress,
                "Selection Export Report",
                "The selection export completed successfully.",
                isError: false,
                report: report);
        }

        // The first fragment's transform becomes the item placement; every fragment
        // is then expressed relative to it, so a reusable mesh node can be placed
        // many times below an item-local node instead of specializing its geometry.
        private List<NativeNwcMeshInstance> BuildNativeMeshInstancesFromItem(
            ModelItem item,
            ExportProgressWindow progress,
            double minX,
            double maxX,
            double minY,
            double maxY,
            double minZ,
            double maxZ,
            out int fragmentCount,
            out int triangleCount,
            out int failureCount,
            out int filteredFragmentCount,
            out bool requiresClipping,
            out string assemblyKey,
            out double[] itemPlacementTransform,
            out bool itemPlacementReverses,
            IDictionary<string, int> sourceGeometryTriangleCounts,
            out int sourceGeometryReuseCount,
            out int sourceGeometryExtractionCount)
        {
            fragmentCount = 0;
            triangleCount = 0;
            failureCount = 0;
            filteredFragmentCount = 0;
            requiresClipping = false;
            itemPlacementTransform = null;
            itemPlacementReverses = false;
            sourceGeometryReuseCount = 0;
            sourceGeometryExtractionCount = 0;
            var meshInstances = new List<NativeNwcMeshInstance>();
            var assemblyKeyBuilder = new NativeNwcAssemblyKeyBuilder();
            var relevantFragments = new List<InwOaFragment3>();
            double[] nativeItemInverseTransform = null;
            bool nativeItemPlacementCalculated = false;
            // The first pass only classifies fragments. Fragments whose world box misses the
            // section are counted as filtered, and any kept fragment not fully inside sets
            // requiresClipping. A fragment without usable bounds is kept and never reports full
            // containment, so it always forces clipping.
            foreach (var path in GetExactComPaths(item))
            {
                foreach (InwOaFragment3 fragment in path.Fragments())
                {
                    fragmentCount++;
                    if (!FragmentIntersectsSectionBounds(
                            fragment, minX, maxX, minY, maxY, minZ, maxZ, out bool fullyContained))
                    {
                        filteredFragmentCount++;
                        continue;
                    }

                    relevantFragments.Add(fragment);
                    if (!fullyContained) requiresClipping = true;
                }
            }

            // The native path requires full containment for every relevant
            // fragment. Once any fragment requires clipping, the caller falls
            // back to one clipped consolidated mesh node.
            if (requiresClipping)
            {
                assemblyKey = null;
                return meshInstances;
            }

            // Second pass, reached only when every kept fragment lies fully inside the box.
            foreach (var fragment in relevantFragments)
            {
                TryYieldUi(20, progress, "extracting native geometry fragments");
                try
                {
                    double[] fragmentWorld = BuildMatrixFromInwLTransform3f(fragment.GetLocalToWorldMatrix());
                    bool fragmentReverses = Convert.ToBoolean(fragment.IsTransformReverses);

                    // Only the first fragment that gets this far is tried as the placement, even
                    // if its inversion fails. After such a failure every fragment keeps its full
                    // world transform and itemPlacementTransform stays null.
                    if (!nativeItemPlacementCalculated)
                    {
                        nativeItemPlacementCalculated = true;
                        if (TryInvertMatrix4x4(fragmentWorld,
                            out double[] invertedItemPlacement))
                        {
                            nativeItemInverseTransform = invertedItemPlacement;
                            // The placement keeps its 3x3 part and has its translation scaled to
                            // millimetres. Example: a first fragment translated by (10, 0, 0)
                            // document units with DocToMm 1000 gives a placement translation of
                            // (10000, 0, 0). A second fragment at (12, 0, 0) becomes a relative
                            // translation of (2, 0, 0) in document units, and DocToMm is passed
                            // along with each instance.
                            itemPlacementTransform = ScaleTransformTranslation(fragmentWorld, DocToMm);
                            itemPlacementReverses = fragmentReverses;
                        }
                        else
                        {
                            TryLogLoad(
                                "Native NWC item placement could not be inverted for '" + item.DisplayName +
                                "'; using full fragment transforms.");
                        }
                    }

                    // With a placement, each fragment is expressed relative to it, so the first
                    // fragment's relative transform is the identity. Without one, the full world
                    // transform is used.
                    double[] worldTransform = nativeItemInverseTransform != null
                        ? MultiplyMatrix4x4(fragmentWorld, nativeItemInverseTransform)
                        : fragmentWorld;
                    // Mirroring is taken relative to the placement. A fragment mirrored like the
                    // first one becomes non-reversing, and the first fragment is always
                    // non-reversing relative to itself.
                    bool reverses = nativeItemInverseTransform != null
                        ? fragmentReverses ^ itemPlacementReverses
                        : fragmentReverses;
                    string sourceGeometryKey = TryGetNativeSourceGeometryKey(fragment);
                    // Every fragment that gets this far, reused or newly extracted, is added to
                    // the assembly key with its relative transform and reversal flag.
                    assemblyKeyBuilder.Add(sourceGeometryKey, worldTransform, reverses);

                    // A key already in the shared dictionary counts as a reuse. A positive count
                    // adds an instance that refers to the stored geometry, while 0 means
                    // known-empty geometry and adds nothing.
                    if (!string.IsNullOrWhiteSpace(sourceGeometryKey) &&
                        sourceGeometryTriangleCounts.TryGetValue(sourceGeometryKey, out int reusedTriangleCount))
                    {
                        sourceGeometryReuseCount++;
                        if (reusedTriangleCount > 0)
                        {
                            meshInstances.Add(NativeNwcMeshInstance.FromExistingGeometry(
                                sourceGeometryKey,
                                reusedTriangleCount,
                                worldTransform,
                                reverses,
                                DocToMm));
                            triangleCount += reusedTriangleCount;
                        }
                        continue;
                    }

                    var collector = new PrimitiveCollector();
                    fragment.GenerateSimplePrimitives(nwEVertexProperty.eCOLOR, collector);
                    // Fewer than three indices or no vertices means no triangle. The key is
                    // recorded with 0, so later fragments with it are skipped without another
                    // extraction.
                    if (collector.Indices.Count < 3 || collector.Vertices.Count == 0)
                    {
                        if (!string.IsNullOrWhiteSpace(sourceGeometryKey))
                            sourceGeometryTriangleCounts[sourceGeometryKey] = 0;
                        continue;
                    }

                    // Do not pre-scale or re-center the local mesh.
                    var instance = NativeNwcMeshInstance.FromLocalGeometry(
                        collector.Vertices,
                        collector.Indices,
                        worldTransform,
                        reverses,
                        DocToMm,
                        sourceGeometryKey);
                    meshInstances.Add(instance);
                    triangleCount += instance.TriangleCount;
                    sourceGeometryExtractionCount++;
                    // Storing the new count sends the next fragment with this key down the reuse
                    // branch.
                    if (!string.IsNullOrWhiteSpace(sourceGeometryKey))
                        sourceGeometryTriangleCounts[sourceGeometryKey] = instance.TriangleCount;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // A failed fragment is counted, logged and skipped, and Invalidate is called
                    // on the key builder before Complete produces the key.
                    failureCount++;
                    assemblyKeyBuilder.Invalidate();
                    TryLogLoad($"Native NWC fragment extraction failed for '{item.DisplayName}': {ex}");
                }
            }

            // The key is completed after all fragments, including when some failed or were reused.
            assemblyKey = assemblyKeyBuilder.Complete();
            return meshInstances;
        }

        /// <summary>
        /// Copies the 16 values and scales only elements 12 to 14, the translation row in the
        /// row-vector layout that TransformPoint uses. The rotation and scale part is unchanged.
        /// </summary>
        private static double[] ScaleTransformTranslation(
            IReadOnlyList<double> transform, double coordinateScale)
        {
            var scaled = transform.ToArray();
            scaled[12] *= coordinateScale;
            scaled[13] *= coordinateScale;
            scaled[14] *= coordinateScale;
            return scaled;
        }

        /// <summary>
        /// Row-major 4x4 product of left times right. With row vectors, a point transformed by the
        /// result is transformed by left first and then by right.
        /// </summary>
        private static double[] MultiplyMatrix4x4(IReadOnlyList<double> left, IReadOnlyList<double> right)
        {
            var result = new double[16];
            for (int row = 0; row < 4; row++)
            {
                for (int column = 0; column < 4; column++)
                {
                    double value = 0.0;
                    for (int index = 0; index < 4; index++)
                        value += left[(row * 4) + index] * right[(index * 4) + column];
                    result[(row * 4) + column] = value;
                }
            }
            return result;
        }

        /// <summary>
        /// Gauss-Jordan elimination on the matrix augmented with the identity, picking the largest
        /// remaining entry in each column as the pivot. A pivot below 1e-12, or one that is NaN or
        /// infinite, counts as singular and returns false with an empty array. Otherwise the right
        /// half of the reduced array is the inverse.
        /// </summary>
        private static bool TryInvertMatrix4x4(
            IReadOnlyList<double> matrix, out double[] inverse)
        {
            // Columns 0 to 3 hold the matrix and columns 4 to 7 start as the identity.
            var a = new double[4, 8];
            for (int row = 0; row < 4; row++)
            {
                for (int column = 0; column < 4; column++)
                    a[row, column] = matrix[(row * 4) + column];
                a[row, row + 4] = 1.0;
            }

            for (int column = 0; column < 4; column++)
            {
                int pivot = column;
                double pivotAbs = Math.Abs(a[pivot, column]);
                for (int row = column + 1; row < 4; row++)
                {
                    double candidate = Math.Abs(a[row, column]);
                    if (candidate > pivotAbs)
                    {
                        pivot = row;
                        pivotAbs = candidate;
                    }
                }
                if (pivotAbs < 1e-12 || double.IsNaN(pivotAbs) || double.IsInfinity(pivotAbs))
                {
                    inverse = Array.Empty<double>();
                    return false;
                }

                // Rows are swapped across all eight columns, so the identity half follows every
                // row operation.
                if (pivot != column)
                {
                    for (int k = 0; k < 8; k++)
                    {
                        double tmp = a[column, k];
                        a[column, k] = a[pivot, k];
                        a[pivot, k] = tmp;
                    }
                }

                double scale = a[column, column];
                for (int k = 0; k < 8; k++)
                    a[column, k] /= scale;

                for (int row = 0; row < 4; row++)
                {
                    if (row == column) continue;
                    double factor = a[row, column];
                    // Rows whose entry in the pivot column is already below 1e-20 are left
                    // unchanged.
                    if (Math.Abs(factor) < 1e-20) continue;
                    for (int k = 0; k < 8; k++)
                        a[row, k] -= factor * a[column, k];
                }
            }

            inverse = new double[16];
            for (int row = 0; row < 4; row++)
                for (int column = 0; column < 4; column++)
                    inverse[(row * 4) + column] = a[row, column + 4];
            return true;
        }

        // Returns a fingerprint built from the COM handles of the fragment's
        // geometry and of the fragment itself, or null when they are unavailable.
        private static string TryGetNativeSourceGeometryKey(InwOaFragment3 fragment)
        {
            try
            {
                var geometry = fragment?.Geometry as InwBase;
                if (geometry == null) return null;
                int geometryProcess = geometry.nwProcess;
                int geometryId = geometry.nwID;
                int geometryHandle = geometry.nwHandle;
                int fragmentProcess = fragment.nwProcess;
                int fragmentId = fragment.nwID;
                int fragmentHandle = fragment.nwHandle;
                // A geometry or fragment whose id and handle are both zero gives no key. Such
                // fragments are always extracted and never stored for reuse.
                if ((geometryId == 0 && geometryHandle == 0) || (fragmentId == 0 && fragmentHandle == 0))
                    return null;
                // Each of the six values is printed as 8 hex digits. Because the fragment's own
                // values are part of the key, only a fragment that yields all six identical values
                // reuses a stored count.
                return $"source:{geometryProcess:X8}:{geometryId:X8}:{geometryHandle:X8}:" +
                       $"{fragmentProcess:X8}:{fragmentId:X8}:{fragmentHandle:X8}";
            }
            catch
            {
                // The caller retains the current one-fragment-one-mesh behavior.
                return null;
            }
        }

        // Prefer the exact occurrence already selected in the Navisworks tree;
        // converting a model item back to an object-model selection can expand a
        // geometry leaf to sibling instances that share identical geometry. A
        // filtered selection conversion is only a fallback for unavailable
        // occurrence paths, and mismatches are rejected rather than exported.
        private List<InwOaPath3> GetExactComPaths(ModelItem item)
        {
            var paths = new List<InwOaPath3>();

            try
            {
                // When the exact path lookup succeeds, no other paths are tried.
                if (ComApiBridge.ToInwOaPath(item) is InwOaPath3 exactPath)
                {
                    paths.Add(exactPath);
                    return paths;
                }
            }
            catch (Exception ex)
            {
                TryLogLoad(
                    "Exact COM path lookup failed for '" + (item?.DisplayName ?? "(unknown)") +
                    "'; trying a filtered selection conversion. " + ex.Message);
            }

            try
            {
                var selectedItem = new ModelItemCollection();
                selectedItem.Add(item);
                var selection = ComApiBridge.ToInwOpSelection(selectedItem);
                // Only candidates that map back to an item equal to this one are kept.
                foreach (InwOaPath3 candidate in selection.Paths())
                {
                    ModelItem candidateItem = ComApiBridge.ToModelItem(candidate);
                    if (candidateItem != null && candidateItem.Equals(item))
                        paths.Add(candidate);
                }
            }
            catch (Exception ex)
            {
                TryLogLoad(
                    "Filtered COM path lookup failed for '" + (item?.DisplayName ?? "(unknown)") +
                    "': " + ex.Message);
            }

            // An empty list makes every caller skip the item, because all of their geometry loops
            // run over these paths.
            if (paths.Count == 0)
            {
                TryLogLoad(
                    "No exact COM occurrence path was found for '" + (item?.DisplayName ?? "(unknown)") +
                    "'; item skipped to prevent duplicate-instance expansion.");
            }

            return paths;
        }

        /// <summary>
        /// Tests the fragment's world box, scaled to millimetres, against the section bounds,
        /// counting touching faces as intersecting. Min and max are taken per axis, so corners
        /// given in either order work. Example: a fragment spanning X 0 to 100 mm against a box
        /// from 50 to 200 mm intersects but is not fully contained. A null or empty box returns
        /// true with fullyContained false.
        /// </summary>
        private bool FragmentIntersectsSectionBounds(
            InwOaFragment3 fragment,
            double minX,
            double maxX,
            double minY,
            double maxY,
            double minZ,
            double maxZ,
            out bool fullyContained)
        {
            fullyContained = false;
            try
            {
                var box = fragment.GetWorldBox();
                if (box == null || box.IsEmpty) return true;

                double fragMinX = Math.Min(box.min_pos.data1, box.max_pos.data1) * DocToMm;
                double fragMinY = Math.Min(box.min_pos.data2, box.max_pos.data2) * DocToMm;
                double fragMinZ = Math.Min(box.min_pos.data3, box.max_pos.data3) * DocToMm;
                double fragMaxX = Math.Max(box.min_pos.data1, box.max_pos.data1) * DocToMm;
                double fragMaxY = Math.Max(box.min_pos.data2, box.max_pos.data2) * DocToMm;
                double fragMaxZ = Math.Max(box.min_pos.data3, box.max_pos.data3) * DocToMm;

                bool intersects = fragMaxX >= minX && fragMinX <= maxX &&
                                  fragMaxY >= minY && fragMinY <= maxY &&
                                  fragMaxZ >= minZ && fragMinZ <= maxZ;
                fullyContained = intersects &&
                                 fragMinX >= minX && fragMaxX <= maxX &&
                                 fragMinY >= minY && fragMaxY <= maxY &&
                                 fragMinZ >= minZ && fragMaxZ <= maxZ;
                return intersects;
            }
            catch
            {
                // Preserve the exporter's existing fail-open behavior when a
                // fragment cannot provide reliable world bounds.
                return true;
            }
        }

        /// <summary>
        /// Up defaults to +Z, and front defaults to a vector perpendicular to up, when the
        /// document's vectors are missing, zero or not finite. If front ends up within about 2.6
        /// degrees of up, an absolute dot product above 0.999, it is rebuilt perpendicular.
        /// Otherwise it is passed on as normalized, without being made exactly perpendicular.
        /// </summary>
        private void GetDocumentOrientation(
            Document doc,
            out double[] worldUp,
            out double[] worldFront)
        {
            worldUp = NormalizeDirection(doc.UpVector, new[] { 0.0, 0.0, 1.0 });
            worldFront = NormalizeDirection(
                doc.FrontVector,
                BuildPerpendicularFront(worldUp));

            double dot = worldUp[0] * worldFront[0] +
                         worldUp[1] * worldFront[1] +
                         worldUp[2] * worldFront[2];
            if (Math.Abs(dot) > .999)
                worldFront = BuildPerpendicularFront(worldUp);

            TryLogLoad(
                $"Native NWC source orientation: " +
                $"up=({worldUp[0]:G17},{worldUp[1]:G17},{worldUp[2]:G17}), " +
                $"front=({worldFront[0]:G17},{worldFront[1]:G17},{worldFront[2]:G17}).");
        }

        /// <summary>
        /// Returns a clone of the fallback, so the caller's default array is never shared. Lengths
        /// below 1e-12, or ones that are not finite, also fall back.
        /// </summary>
        private static double[] NormalizeDirection(
            Vector3D direction,
            double[] fallback)
        {
            if (direction == null || direction.IsZero)
                return (double[])fallback.Clone();
            double length = Math.Sqrt(
                (direction.X * direction.X) +
                (direction.Y * direction.Y) +
                (direction.Z * direction.Z));
            if (double.IsNaN(length) || double.IsInfinity(length) || length < 1e-12)
                return (double[])fallback.Clone();
            return new[]
            {
                direction.X / length,
                direction.Y / length,
                direction.Z / length
            };
        }

        /// <summary>
        /// Removes up's component from a seed direction and normalizes the rest. The seed is +Y
        /// when up is mostly along Z, otherwise -Z. For up (0, 0, 1) the result is (0, 1, 0), and
        /// for up (0, 1, 0) it is (0, 0, -1). It expects a unit-length up, as NormalizeDirection
        /// provides.
        /// </summary>
        private static double[] BuildPerpendicularFront(IReadOnlyList<double> up)
        {
            var seed = Math.Abs(up[2]) > 0.9
                ? new[] { 0.0, 1.0, 0.0 }
                : new[] { 0.0, 0.0, -1.0 };
            double dot = seed[0] * up[0] + seed[1] * up[1] + seed[2] * up[2];
            double x = seed[0] - dot * up[0];
            double y = seed[1] - dot * up[1];
            double z = seed[2] - dot * up[2];
            double length = Math.Sqrt((x * x) + (y * y) + (z * z));
            return new[] { x / length, y / length, z / length };
        }
        /// <summary>
        /// Exports one selected element. It gathers the element's deepest visible geometry items,
        /// clips them to the section box or the wide fallback, and writes one IFC with the
        /// single-element options. NWC or NWD files are then converted from that IFC. When IFC
        /// itself is not requested, the IFC goes to a unique internal path and is deleted
        /// afterwards. This path has no progress window or cancellation.
        /// </summary>
        private void ExportSingleElementParent()
        {
            Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null) { MessageDialog.Show("No open document.", "Selection Export"); return; }

            var sel = doc.CurrentSelection.SelectedItems;
            if (sel.Count != 1) { MessageDialog.Show("Select exactly one element.", "Selection Export"); return; }

            ModelItem selectedElement = sel.First;

            if (!ReadSectionBox(doc,
                out double minX, out double minY, out double minZ,
                out double maxX, out double maxY, out double maxZ))
            {
                minX = minY = minZ = -1e6;
                maxX = maxY = maxZ = 1e6;
            }

            minX *= DocToMm; maxX *= DocToMm;
            minY *= DocToMm; maxY *= DocToMm;
            minZ *= DocToMm; maxZ *= DocToMm;

            // Leaves are gathered without the bounding-box pruning of the main scan. The fragment
            // filter and the clipping below do the bounding.
            List<ModelItem> uniqueItems = CollectLeafGeometryItemsWithinSelection(selectedElement);
            if (uniqueItems.Count == 0)
            {
                MessageDialog.Show("No geometry found in element.", "Selection Export");
                return;
            }

            // ── Clip all geometry, collect clipped submeshes ──────────────
            var navisDumper = new NavisPropertiesDumper();
            var slicerToolOptions = ExportSettings.SingleElementOptions;
            var clippedSubmeshes = new List<SubmeshWithProperties>();

            foreach (ModelItem item in uniqueItems)
            {
                var itemMesh = new g4.DMesh3(true, false, false, false);

                foreach (var path in GetExactComPaths(item))
                {
                    // Fragments whose box misses the section are already skipped here, so the
                    // clipper only trims the remaining triangles.
                    var pathMesh = BuildSubmeshFromPath(path, null, out _, minX, maxX, minY, maxY, minZ, maxZ, out _);
                    MeshEditor.AppendMesh(itemMesh, pathMesh);
                }

                var clipped = MeshClipperManual.ClipMeshToAABB_Debug(
                    itemMesh, minX, maxX, minY, maxY, minZ, maxZ);

                if (clipped.TriangleCount == 0) continue;

                clippedSubmeshes.Add(BuildExportSubmesh(
                    item,
                    clipped,
                    navisDumper,
                    slicerToolOptions,
                    treePath: GetFullItemPath(item),
                    itemName: GetItemDisplayName(item),
                    progress: null));
            }

            if (clippedSubmeshes.Count == 0)
            { MessageDialog.Show("No geometry left after clipping.", "Selection Export"); return; }

            // ── Resolve selected outputs and optional filename ────────────
            bool expIfc = AppConfigManager.Config.ExportIfc;
            bool expNwc = AppConfigManager.Config.ExportNwc;
            bool expNwd = AppConfigManager.Config.ExportNwd;

            if (!expIfc && !expNwc && !expNwd)
            {
                MessageDialog.Show("No export format selected.", "Selection Export");
                return;
            }

            // The first name candidate, with invalid file-name characters replaced, suggests the
            // file name. The .ifc extension sets the dialog filter, and the NWC and NWD names
            // reuse the same base name.
            string defaultFileName = MakeSafeFileName(GetFirstNameCandidate(selectedElement)) + ".ifc";
            string finalTargetPath = GetExportFilePath(defaultFileName);
            if (string.IsNullOrEmpty(finalTargetPath)) return;

            string targetDir = Path.GetDirectoryName(finalTargetPath);
            string baseName = Path.GetFileNameWithoutExtension(finalTargetPath);
            string intermediateIfcPath = expIfc
                ? Path.Combine(targetDir, baseName + ".ifc")
                : GetInternalDependencyTempPath(baseName, ".ifc");
            bool ifcWasTemporary = !expIfc;

            // ── Write IFC ─────────────────────────────────────────────────
            var translate = new g4.Vector3d(minX, minY, minZ);
            // translate holds the section minimum and span the section maximum, both in
            // millimetres.
            var span = new g4.Vector3d(maxX, maxY, maxZ);
            var exporter = new NavisToIFCExporter();
            exporter.ExportAndTrimIFCWithProperties(
                clippedSubmeshes, translate, span,
                0, 0, 0,
                intermediateIfcPath,
                ExportSettings.SingleElementOptions);

            try
            {
                string nwcOutputPath = expNwc ? Path.Combine(targetDir, baseName + ".nwc") : null;
                string nwdPath = expNwd ? Path.Combine(targetDir, baseName + ".nwd") : null;
                // If conversion fails, a requested IFC is still kept. Clearing the NWC and NWD
                // flags keeps them out of the list of exported files.
                IfcBatchConverter.Convert(
                    intermediateIfcPath, nwcOutputPath, nwdPath, null, ifcWasTemporary);
            }
            catch (Exception conversionEx)
            {
                TryLogLoad($"Single-element NWC/NWD conversion failed for '{intermediateIfcPath}': {conversionEx}");
                MessageDialog.Show(
                    "IFC export succeeded, but NWC/NWD conversion failed.\n\n" +
                    conversionEx.GetType().FullName + ": " + conversionEx.Message +
                    "\n\nSee PluginLoad.log for details.",
                    "Selection Export");
                expNwc = expNwd = false;
            }

            // A temporary IFC is deleted whether the conversion succeeded or not.
            if (ifcWasTemporary && File.Exists(intermediateIfcPath))
                File.Delete(intermediateIfcPath);

            var exportedFiles = new List<string>();
            if (expIfc) exportedFiles.Add(intermediateIfcPath);
            if (expNwc) exportedFiles.Add(Path.Combine(targetDir, baseName + ".nwc"));
            if (expNwd) exportedFiles.Add(Path.Combine(targetDir, baseName + ".nwd"));

            if (exportedFiles.Count > 0)
                MessageDialog.Show("Exported:\n" + string.Join("\n", exportedFiles), "Selection Export");

        }

        /// <summary>
        /// Looks at every property whose key contains transp or opacity, except fade, and returns
        /// the largest value strictly between 0 and 1, or 0 when none qualifies. Text after a colon
        /// is taken as the number, and a trailing % divides by 100. So Transparency: 40% gives 0.4,
        /// 0.25 stays 0.25, and 0 or 100% are ignored. Opacity values are read the same way,
        /// without inversion. Parsing uses the current culture's decimal separator.
        /// </summary>
        private float ExtractMaterialTransparency(
            Dictionary<string, Dictionary<string, string>> navisProps)
        {
            var values = new List<float>();
            foreach (var attrs in navisProps.Values)
            {
                foreach (var kv in attrs)
                {
                    // Keys are lowercased so that Transparency and OPACITY both match.
                    string key = kv.Key.ToLowerInvariant();
                    if (!key.Contains("transp") && !key.Contains("opacity")) continue;
                    if (key.Contains("fade")) continue; // "Fade Transparency" is not a material

                    string raw = (kv.Value ?? "").Trim();
                    string number = raw.Contains(":") ? raw.Substring(raw.IndexOf(':') + 1).Trim() : raw;
                    bool percent = number.EndsWith("%");
                    if (float.TryParse(number.TrimEnd('%').Trim(), out float val))
                    {
                        if (percent) val /= 100f;
                        if (val > 0f && val < 1f) values.Add(val); // ignore fully transparent/opaque
                    }
                }
            }
            return values.Any() ? values.Max() : 0f;
        }

        /// <summary>
        /// Diagnostic listing for the current selection. For each selected item and each descendant
        /// with geometry, it shows the first geometry's active colour, the transparency from
        /// ExtractMaterialTransparency (N/A when 0) and the fragment count. Descendants are visited
        /// once per selected root, so a selected parent and child list the child twice.
        /// </summary>
        private void ShowFindFirstGeometry()
        {
            Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null) return;

            var navDumper = new NavisPropertiesDumper();
            var lines = new List<string> { "=== Geometry + Material Transparency ===" };

            foreach (ModelItem root in doc.CurrentSelection.SelectedItems)
            {
                foreach (ModelItem item in root.DescendantsAndSelf)
                {
                    var geom = item.FindFirstGeometry();
                    if (geom == null) continue;

                    double r = geom.ActiveColor.R;
                    double g = geom.ActiveColor.G;
                    double b = geom.ActiveColor.B;

                    var navisProps = navDumper.CollectAllPropertiesDict(item, null)
                                     ?? new Dictionary<string, Dictionary<string, string>>();
                    float transparency = ExtractMaterialTransparency(navisProps);

                    string transpStr = transparency > 0f
                        ? (transparency * 100f).ToString("F1") + "%"
                        : "N/A";

                    lines.Add($"'{item.DisplayName}' → " +
                              $"Color=({r:F2},{g:F2},{b:F2}), " +
                              $"MaterialTransparency={transpStr}, " +
                              $"Frags={geom.FragmentCount}");
                }
            }

            MessageDialog.Show(string.Join(Environment.NewLine, lines), "Material Transparency");
        }

        /// <summary>
        /// Collects names for the first selected item. It takes the values of any property whose
        /// display name contains name, in category order, then the display names of the item and
        /// each ancestor up to the root. Blank entries are dropped, duplicates are removed keeping
        /// the first occurrence, and at most 10 are shown, numbered from 1.
        /// </summary>
        private void ShowNameCandidatesDialog()
        {
            Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null) { MessageDialog.Show("No open document.", "Selection Export"); return; }

            var sel = doc.CurrentSelection.SelectedItems;
            if (sel.Count == 0) { MessageDialog.Show("Select an element first.", "Selection Export"); return; }

            ModelItem item = sel.First;

            var candidates = new List<string>();

            if (item.PropertyCategories != null)
            {
                foreach (PropertyCategory cat in item.PropertyCategories)
                {
                    foreach (DataProperty prop in cat.Properties)
                    {
                        if (prop.DisplayName.ToLowerInvariant().Contains("name"))
                        {
                            string val = prop.Value?.ToDisplayString();
                            if (!string.IsNullOrWhiteSpace(val))
                                candidates.Add(val.Trim());
                        }
                    }
                }
            }

            for (ModelItem ancestor = item; ancestor != null; ancestor = ancestor.Parent)
            {
                if (!string.IsNullOrWhiteSpace(ancestor.DisplayName))
                    candidates.Add(ancestor.DisplayName.Trim());
            }

            var finalCandidates = candidates
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct()
                .Take(10)
                .ToList();

            if (finalCandidates.Count == 0)
            {
                MessageDialog.Show("No name candidates found.", "Selection Export");
                return;
            }

            IEnumerable<string> numberedlist = finalCandidates.Select((n, i) => $"{i + 1}. {n}");
            MessageDialog.Show(string.Join(Environment.NewLine, numberedlist), "Name Options");
        }

        /// <summary>
        /// Uses the same candidate order as ShowNameCandidatesDialog. Distinct keeps the first
        /// occurrence, so the result is simply the first non-blank candidate, with
        /// GetItemDisplayName as the fallback when there is none.
        /// </summary>
        private string GetFirstNameCandidate(ModelItem item)
        {
            var candidates = new List<string>();

            if (item != null && item.PropertyCategories != null)
            {
                foreach (PropertyCategory cat in item.PropertyCategories)
                {
                    foreach (DataProperty prop in cat.Properties)
                    {
                        if (prop.DisplayName.ToLowerInvariant().Contains("name"))
                        {
                            string val = prop.Value?.ToDisplayString();
                            if (!string.IsNullOrWhiteSpace(val))
                                candidates.Add(val.Trim());
                        }
                    }
                }
            }

            for (ModelItem ancestor = item; ancestor != null; ancestor = ancestor.Parent)
            {
                if (!string.IsNullOrWhiteSpace(ancestor.DisplayName))
                    candidates.Add(ancestor.DisplayName.Trim());
            }

            string first = candidates
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct()
                .FirstOrDefault();

            return !string.IsNullOrWhiteSpace(first)
                ? first
                : GetItemDisplayName(item);
        }

        /// <summary>
        /// Walks from the item up to the root and reverses the list, so the result reads root
        /// first, for example Root/Level 1/Wall. A blank display name stays as an empty segment.
        /// </summary>
        private string GetFullItemPath(ModelItem item)
        {
            var parts = new List<string>();
            for (ModelItem current = item; current != null; current = current.Parent)
                parts.Add(current.DisplayName);
            parts.Reverse();
            return string.Join("/", parts);
        }

        /// <summary>
        /// Same walk, but each segment is the item's hash code as 8 hex digits followed by its
        /// instance GUID without dashes. This separates items that share a name.
        /// </summary>
        private string GetFullItemIdentityPath(ModelItem item)
        {
            var parts = new List<string>();
            for (ModelItem current = item; current != null; current = current.Parent)
                parts.Add(current.GetHashCode().ToString("X8") + ":" + current.InstanceGuid.ToString("N"));
            parts.Reverse();
            return string.Join("/", parts);
        }

        /// <summary>
        /// Tries in order: the Name property of a category named Item, both compared
        /// case-insensitively; then any property whose display name contains name; then the
        /// property dumper's dictionary, first Item/Name and then any key containing name; then the
        /// item's DisplayName; and finally (unnamed). Values are trimmed, and blank ones are
        /// skipped at each step.
        /// </summary>
        private string GetItemDisplayName(ModelItem item)
        {
            if (item != null && item.PropertyCategories != null)
            {
                foreach (PropertyCategory category in item.PropertyCategories)
                {
                    if (!category.DisplayName.Equals("Item", StringComparison.OrdinalIgnoreCase))
                        continue;

                    foreach (DataProperty dataProperty in category.Properties)
                    {
                        if (!dataProperty.DisplayName.Equals("Name", StringComparison.OrdinalIgnoreCase))
                            continue;

                        string itemName = dataProperty.Value?.ToDisplayString();
                        if (!string.IsNullOrWhiteSpace(itemName))
                            return itemName.Trim();
                    }
                }
            }

            if (item != null && item.PropertyCategories != null)
            {
                foreach (PropertyCategory category in item.PropertyCategories)
                {
                    foreach (DataProperty dataProperty in category.Properties)
                    {
                        if (dataProperty.DisplayName.ToLowerInvariant().Contains("name"))
                        {
                            string propertyValue = dataProperty.Value?.ToDisplayString();
                            if (!string.IsNullOrWhiteSpace(propertyValue))
                                return propertyValue.Trim();
                        }
                    }
                }
            }

            var navDumper = new NavisPropertiesDumper();
            var allProps = navDumper.CollectAllPropertiesDict(item, null);

            if (allProps != null)
            {
                if (allProps.TryGetValue("Item", out var itemCat) &&
                    itemCat.TryGetValue("Name", out var navisName) &&
                    !string.IsNullOrWhiteSpace(navisName))
                {
                    return navisName.Trim();
                }

                foreach (var cat in allProps.Values)
                {
                    foreach (var kv in cat)
                    {
                        if (kv.Key.ToLowerInvariant().Contains("name") &&
                            !string.IsNullOrWhiteSpace(kv.Value))
                        {
                            return kv.Value.Trim();
                        }
                    }
                }
            }

            string finalName = item.DisplayName;
            return string.IsNullOrWhiteSpace(finalName) ? "(unnamed)" : finalName;
        }

        /// <summary>
        /// Blank input becomes Export, and each invalid file-name character becomes an underscore,
        /// so A:B?C gives A_B_C.
        /// </summary>
        private string MakeSafeFileName(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                raw = "Export";

            foreach (char c in Path.GetInvalidFileNameChars())
                raw = raw.Replace(c, '_');

            return raw;
        }

        /// <summary>
        /// Parses the active view's clipping JSON. When OrientedBox.Box holds exactly two entries,
        /// the first is taken as the min corner and the second as the max corner, in document
        /// units. Only these corners are read, so every later bounds test treats them as an
        /// axis-aligned box. A missing token, a wrong shape or a parse error is logged and returns
        /// false, with all six outputs set to 0.
        /// </summary>
        private bool ReadSectionBox(Document doc,
            out double minX, out double minY, out double minZ,
            out double maxX, out double maxY, out double maxZ)
        {
            minX = minY = minZ = maxX = maxY = maxZ = 0;

            try
            {
                string json = doc.ActiveView.GetClippingPlanes();
                TryLogLoad("ReadSectionBox: clipping JSON raw => " + (json ?? "(null)"));

                if (!string.IsNullOrEmpty(json))
                {
                    var root = Newtonsoft.Json.Linq.JToken.Parse(json);
                    var box = root["OrientedBox"]?["Box"];

                    // Count() counts the children of the Box token. Any other number of entries is
                    // treated as no section box.
                    if (box != null && box.Count() == 2)
                    {
                        minX = box[0][0].Value<double>();
                        minY = box[0][1].Value<double>();
                        minZ = box[0][2].Value<double>();

                        maxX = box[1][0].Value<double>();
                        maxY = box[1][1].Value<double>();
                        maxZ = box[1][2].Value<double>();

                        TryLogLoad($"ReadSectionBox: parsed oriented box min=({minX},{minY},{minZ}) max=({maxX},{maxY},{maxZ})");
                        return true;
                    }

                    TryLogLoad("ReadSectionBox: oriented box token missing/invalid.");
                }
                else
                {
                    TryLogLoad("ReadSectionBox: clipping JSON is empty/null.");
                }
            }
            catch (Exception ex)
            {
                TryLogLoad($"ReadSectionBox: exception while parsing clipping JSON: {ex}");
            }

            return false;
        }

        /// <summary>
        /// Counters filled by the section scan and logged by the caller. A hidden child is counted
        /// when its parent examines it, and a hidden root when it is popped.
        /// </summary>
        private sealed class SectionTraversalStats
        {
            public int RootItems;
            public int VisitedItems;
            public int PrunedBranches;
            public int HiddenBranches;
            public int GeometryCandidates;
            public int LeafGeometryItems;
            public int BoundsErrors;
        }

        /// <summary>
        /// Depth-first walk from every model root using an explicit stack. Hidden items are skipped
        /// with their subtrees, and visible items whose bounding box misses the section are pruned
        /// with theirs. Of the rest, only items with geometry and no geometry-bearing child are
        /// kept. Example: a parent with geometry whose child also has geometry is not kept, while
        /// the child is kept when popped, if it is visible and inside the box.
        /// </summary>
        private List<ModelItem> CollectSectionIntersectingLeafGeometryItems(
            Document doc,
            double minX, double maxX,
            double minY, double maxY,
            double minZ, double maxZ,
            ExportProgressWindow progress,
            out SectionTraversalStats stats)
        {
            stats = new SectionTraversalStats();
            var results = new List<ModelItem>();
            // Keeps each item at most once in the result, even if it is reached more than once.
            var seen = new HashSet<ModelItem>();
            var stack = new Stack<ModelItem>();

            foreach (Model model in doc.Models)
            {
                ModelItem root = model?.RootItem;
                if (root == null) continue;
                stats.RootItems++;
                stack.Push(root);
            }

            while (stack.Count > 0)
            {
                ModelItem item = stack.Pop();
                stats.VisitedItems++;

                // Navisworks hidden state is an inherited display flag. A
                // hidden branch therefore contains hidden descendants, so do
                // not traverse or export it. This is independent of section-box
                // pruning, and visibly shown sibling branches remain eligible.
                if (item.IsHidden)
                {
                    stats.HiddenBranches++;
                    continue;
                }

                // Do not descend a visible branch whose bounds are wholly
                // outside the active section box.
                bool intersects = IntersectsSectionBounds(item, minX, maxX, minY, maxY, minZ, maxZ,
                    out bool boundsUnavailable);
                // A bounds error still counts as intersecting, so the branch is walked and its
                // items can be kept.
                if (boundsUnavailable) stats.BoundsErrors++;
                if (!intersects)
                {
                    stats.PrunedBranches++;
                    continue;
                }

                bool hasGeometry = item.FindFirstGeometry() != null;
                if (hasGeometry) stats.GeometryCandidates++;

                bool hasGeometryBearingChild = false;
                var children = item.Children.Cast<ModelItem>().ToList();
                // Children are pushed last to first, so they are popped in their original order.
                for (int i = children.Count - 1; i >= 0; i--)
                {
                    ModelItem child = children[i];
                    if (child == null) continue;
                    // A child counts as geometry-bearing even if it is hidden or later pruned by
                    // the box. Its parent is then not exported, so the parent never carries that
                    // geometry into the output.
                    if (child.FindFirstGeometry() != null)
                        hasGeometryBearingChild = true;
                    if (child.IsHidden)
                    {
                        stats.HiddenBranches++;
                        continue;
                    }

                    stack.Push(child);
                }

                // Export only the deepest geometry-bearing items; items with
                // geometry-bearing children are resolved through those children.
                if (hasGeometry && !hasGeometryBearingChild && seen.Add(item))
                {
                    results.Add(item);
                    stats.LeafGeometryItems++;
                }

                // The status text and a throttled yield with a Cancel check happen on the first
                // visit and on every 250th.
                if (stats.VisitedItems == 1 || stats.VisitedItems % 250 == 0)
                {
                    progress?.UpdateStageIndeterminate(
                        "Scanning section-box geometry...",
                        $"Visited {stats.VisitedItems:N0} items, excluded {stats.HiddenBranches:N0} hidden branches, pruned {stats.PrunedBranches:N0}, kept {results.Count:N0}...");
                    TryYieldUi(20, progress, "scanning section-box geometry");
                }
            }

            // Once the stack is empty, a final status line, an unthrottled pump and a Cancel check
            // run.
            progress?.UpdateStageIndeterminate(
                "Scanning section-box geometry...",
                $"Visited {stats.VisitedItems:N0} items, excluded {stats.HiddenBranches:N0} hidden branches, pruned {stats.PrunedBranches:N0}, kept {results.Count:N0}.");
            PumpUi();
            ThrowIfCancellationRequested(progress, "scanning section-box geometry");

            return results;
        }

        /// <summary>
        /// Applies the same leaf rule as the section scan, starting from one item, with no bounds
        /// tests or statistics. A hidden start item gives an empty list.
        /// </summary>
        private List<ModelItem> CollectLeafGeometryItemsWithinSelection(ModelItem selectionRoot)
        {
            var results = new List<ModelItem>();
            var seen = new HashSet<ModelItem>();
            var stack = new Stack<ModelItem>();
            stack.Push(selectionRoot);

            while (stack.Count > 0)
            {
                ModelItem item = stack.Pop();
                if (item.IsHidden) continue;

                bool hasGeometry = item.FindFirstGeometry() != null;
                bool hasGeometryBearingChild = false;
                var children = item.Children.Cast<ModelItem>().ToList();

                for (int i = children.Count - 1; i >= 0; i--)
                {
                    ModelItem child = children[i];
                    if (child == null) continue;
                    if (child.FindFirstGeometry() != null)
                        hasGeometryBearingChild = true;
                    if (child.IsHidden) continue;
                    stack.Push(child);
                }

                if (hasGeometry && !hasGeometryBearingChild && seen.Add(item))
                    results.Add(item);
            }

            return results;
        }


        /// <summary>
        /// Compares the item's bounding box, scaled to millimetres, with the section bounds,
        /// counting touching faces as intersecting. A null box also returns true but, unlike an
        /// exception, is not counted as a bounds error.
        /// </summary>
        private bool IntersectsSectionBounds(
            ModelItem item,
            double minX, double maxX,
            double minY, double maxY,
            double minZ, double maxZ,
            out bool boundsUnavailable)
        {
            boundsUnavailable = false;
            try
            {
                var bbox = item.BoundingBox();
                if (bbox == null) return true;

                double bMinX = bbox.Min.X * DocToMm;
                double bMinY = bbox.Min.Y * DocToMm;
                double bMinZ = bbox.Min.Z * DocToMm;

                double bMaxX = bbox.Max.X * DocToMm;
                double bMaxY = bbox.Max.Y * DocToMm;
                double bMaxZ = bbox.Max.Z * DocToMm;

                return bMaxX >= minX && bMinX <= maxX &&
                       bMaxY >= minY && bMinY <= maxY &&
                       bMaxZ >= minZ && bMinZ <= maxZ;
            }
            catch (Exception ex)
            {
                // A broken bbox must not silently erase geometry. Fail open.
                boundsUnavailable = true;
                TryLogLoad($"IntersectsSectionBounds: failed for '{item?.DisplayName ?? "(unknown)"}', fail-open include. {ex}");
                return true;
            }
        }

        /// <summary>
        /// Pairs the clipped mesh with the item's colour, properties, transparency, GUID, name and
        /// both tree paths. The colour comes from the first geometry's active colour. With colours
        /// on and no geometry found, properties are read anyway to look for RGB values. Example:
        /// colours on, properties and transparency off, no geometry: the properties are read,
        /// scanned for a colour, then replaced by an empty dictionary. The colour stays 0, 0, 0
        /// when nothing is found.
        /// </summary>
        private SubmeshWithProperties BuildExportSubmesh(
            ModelItem item,
            g4.DMesh3 clippedMesh,
            NavisPropertiesDumper propDumper,
            ExportOptions exportOptions,
            string treePath,
            string itemName,
            ExportProgressWindow progress,
            Action metadataCheckpoint = null)
        {
            var nProps = new Dictionary<string, Dictionary<string, string>>();
            bool wantProperties = exportOptions.ExportProperties;
            bool wantTransparency = exportOptions.ExportTransparency;
            float r = 0f, g = 0f, b = 0f;
            ModelGeometry geom = null;

            if (exportOptions.ExportColors)
            {
                geom = item.FindFirstGeometry();
                if (geom != null)
                {
                    r = (float)geom.ActiveColor.R;
                    g = (float)geom.ActiveColor.G;
                    b = (float)geom.ActiveColor.B;
                }
                else
                {
                    wantTransparency = true;
                }
            }

            if (wantProperties || wantTransparency)
            {
                TryYieldUi(20, progress, "reading export metadata");
                nProps = propDumper.CollectAllPropertiesDict(item, metadataCheckpoint)
                         ?? new Dictionary<string, Dictionary<string, string>>();
            }

            if (exportOptions.ExportColors && geom == null &&
                NavisColorScanner.TryFindRGBInNavisProps(nProps, out float pr, out float pg, out float pb))
            {
                r = pr;
                g = pg;
                b = pb;
            }

            float transparency = exportOptions.ExportTransparency
                ? ExtractMaterialTransparency(nProps)
                : 0f;

            // Properties may have been read only for colour or transparency. They are dropped here
            // unless their export was requested.
            if (!exportOptions.ExportProperties)
                nProps = new Dictionary<string, Dictionary<string, string>>();

            return new SubmeshWithProperties
            {
                Mesh = clippedMesh,
                ItemGuid = item.InstanceGuid.ToString(),
                NavisProperties = nProps,
                ColorR = r,
                ColorG = g,
                ColorB = b,
                TreePath = treePath,
                TreeIdentityPath = GetFullItemIdentityPath(item),
                ItemName = itemName,
                Transparency = transparency
            };
        }

        /// <summary>
        /// Infinite bounds make every fragment pass the box test, so the whole path is extracted,
        /// and the filtered count is discarded.
        /// </summary>
        private g4.DMesh3 BuildSubmeshFromPath(InwOaPath3 path, ExportProgressWindow progress, out int fragmentCount)
        {
            return BuildSubmeshFromPath(
                path, progress, out fragmentCount,
                double.NegativeInfinity, double.PositiveInfinity,
                double.NegativeInfinity, double.PositiveInfinity,
                double.NegativeInfinity, double.PositiveInfinity,
                out _);
        }

        /// <summary>
        /// Extracts each fragment of one occurrence path whose world box touches the bounds into a
        /// mesh in world millimetres. Fragments are not clipped here. A failed fragment is logged
        /// and skipped, so the result may be partial or empty, while cancellation passes through.
        /// </summary>
        private g4.DMesh3 BuildSubmeshFromPath(
            InwOaPath3 path,
            ExportProgressWindow progress,
            out int fragmentCount,
            double minX,
            double maxX,
            double minY,
            double maxY,
            double minZ,
            double maxZ,
            out int filteredFragmentCount)
        {
            fragmentCount = 0;
            filteredFragmentCount = 0;
            var combined = new g4.DMesh3(true, false, false, false);

            foreach (InwOaFragment3 frag in path.Fragments())
            {
                fragmentCount++;

                // The containment flag is discarded, since the caller later clips or checks the
                // item's mesh as a whole.
                if (!FragmentIntersectsSectionBounds(
                        frag, minX, maxX, minY, maxY, minZ, maxZ, out _))
                {
                    filteredFragmentCount++;
                    continue;
                }

                TryYieldUi(20, progress, "extracting geometry fragments");
                try
                {
                    var prim = new PrimitiveCollector();
                    frag.GenerateSimplePrimitives(nwEVertexProperty.eCOLOR, prim);

                    var sub = CreateSubMesh(prim, frag, progress);
                    MeshEditor.AppendMesh(combined, sub);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    TryLogLoad($"BuildSubmeshFromPath: fragment extraction failed: {ex}");
                }
            }

            return combined;
        }

        /// <summary>
        /// Transforms each vertex by the fragment's local-to-world matrix, scales it to millimetres
        /// and appends each index triple as a triangle. startIndex is 0 for the new mesh, so
        /// indices are used as given.
        /// </summary>
        private g4.DMesh3 CreateSubMesh(PrimitiveCollector collector, InwOaFragment3 frag, ExportProgressWindow progress)
        {
            var subMesh = new g4.DMesh3(true, false, false, false);
            int startIndex = subMesh.VertexCount;

            InwLTransform3f xf = frag.GetLocalToWorldMatrix();
            double[] m = BuildMatrixFromInwLTransform3f(xf);
            int verticesProcessed = 0;

            foreach (var v in collector.Vertices)
            {
                verticesProcessed++;
                // Yields every 2,048 vertices, when the low 11 bits of the count are zero.
                if ((verticesProcessed & 2047) == 0)
                    TryYieldUi(20, progress, "building clipped mesh vertices");

                var p = TransformPoint(m, v[0], v[1], v[2]);
                subMesh.AppendVertex(new g4.Vector3d(p[0] * DocToMm, p[1] * DocToMm, p[2] * DocToMm));
            }

            for (int i = 0; i < collector.Indices.Count; i += 3)
            {
                // i steps by 3, so it is a multiple of 8,192 only every 24,576 index positions.
                // That is one yield check every 8,192 triangles.
                if ((i & 8191) == 0)
                    TryYieldUi(20, progress, "building clipped mesh triangles");
                subMesh.AppendTriangle(
                    startIndex + collector.Indices[i],
                    startIndex + collector.Indices[i + 1],
                    startIndex + collector.Indices[i + 2]);
            }

            return subMesh;
        }

        /// <summary>
        /// Multiplies the row vector (x, y, z, 1) by the row-major matrix, so elements 12 to 14 act
        /// as the translation. w is dropped without division. Example: with an identity rotation
        /// and m[12] = 5, the point (1, 2, 3) maps to (6, 2, 3).
        /// </summary>
        private double[] TransformPoint(double[] m, float x, float y, float z)
        {
            double[] v = new double[] { x, y, z, 1 };
            double[] res = new double[4];
            for (int c = 0; c < 4; c++)
                for (int r = 0; r < 4; r++)
                    res[c] += m[r * 4 + c] * v[r];

            return new double[] { res[0], res[1], res[2] };
        }

        /// <summary>
        /// Reads elements 1 to 16 of the COM matrix array, treating it as starting at index 1. A
        /// null transform gives the identity.
        /// </summary>
        private double[] BuildMatrixFromInwLTransform3f(InwLTransform3f xf)
        {
            if (xf == null) return Identity4();
            var arr = (Array)xf.Matrix;
            double[] m = new double[16];
            for (int i = 0; i < 16; i++)
                m[i] = Convert.ToDouble(arr.GetValue(i + 1));
            return m;
        }

        private double[] Identity4() =>
            new double[] { 1, 0, 0, 0,
                           0, 1, 0, 0,
                           0, 0, 1, 0,
                           0, 0, 0, 1 };
        

        /// <summary>
        /// Returns the target path, or null when the user cancels. With both a default folder and a
        /// default name enabled, it skips the dialog and creates the folder. Otherwise a save
        /// dialog opens, prefilled with the name only when the default name is on, and starting in
        /// the default folder when that is set and exists. The filter follows fileName's extension:
        /// .nwd, .nwc, or IFC for anything else.
        /// </summary>
        private string GetExportFilePath(string fileName, System.Windows.Window ownerWindow = null)
        {
            TryLogLoad("GetExportFilePath: resolving path for '" + fileName + "'.");

            string resolvedFileName = ResolveConfiguredFileName(fileName, out bool usingDefaultName);
            TryLogLoad($"GetExportFilePath: default export name enabled = {usingDefaultName}; resolved file name = '{resolvedFileName}'");

            bool usingDefaultPath = AppConfigManager.Config.EnableDefaultExportPath &&
                                    !string.IsNullOrWhiteSpace(AppConfigManager.Config.DefaultExportPath);
            TryLogLoad($"GetExportFilePath: default export path enabled = {usingDefaultPath}; path = '{AppConfigManager.Config.DefaultExportPath}'");

            if (usingDefaultPath && usingDefaultName)
            {
                TryLogLoad("GetExportFilePath: default export path enabled => '" + AppConfigManager.Config.DefaultExportPath + "'");
                Directory.CreateDirectory(AppConfigManager.Config.DefaultExportPath);
                bool dirExists = Directory.Exists(AppConfigManager.Config.DefaultExportPath);
                TryLogLoad($"GetExportFilePath: default export directory exists after create = {dirExists}");

                string resolved = Path.Combine(AppConfigManager.Config.DefaultExportPath, resolvedFileName);
                TryLogLoad("GetExportFilePath: resolved default export file path => '" + resolved + "'");
                return resolved;
            }

            string ext = Path.GetExtension(resolvedFileName).ToLowerInvariant();
            string filter;
            switch (ext)
            {
                case ".nwd":
                    filter = "NWD Files|*.nwd";
                    break;
                case ".nwc":
                    filter = "NWC Files|*.nwc";
                    break;
                default:
                    filter = "IFC Files|*.ifc";
                    break;
            }

            // AddExtension with DefaultExt appends the expected extension when the user types a
            // name without one.
            var dlg = new System.Windows.Forms.SaveFileDialog
            {
                FileName = usingDefaultName ? resolvedFileName : string.Empty,
                Filter = filter,
                AddExtension = true,
                DefaultExt = ext.TrimStart('.')
            };
            try
            {
                if (usingDefaultPath && Directory.Exists(AppConfigManager.Config.DefaultExportPath))
                    dlg.InitialDirectory = AppConfigManager.Config.DefaultExportPath;

                // The owner is the given window, else a visible progress window, else the active
                // WPF window. Its Topmost flag is cleared while the dialog is open and restored in
                // the inner finally, even if the dialog throws.
                System.Windows.Window owner = ownerWindow ??
                    System.Windows.Application.Current?.Windows.OfType<System.Windows.Window>()
                        .FirstOrDefault(w => w is ExportProgressWindow && w.IsVisible) ??
                    System.Windows.Application.Current?.Windows.OfType<System.Windows.Window>()
                        .FirstOrDefault(w => w.IsActive);

                bool restoreOwnerTopmost = false;
                bool originalOwnerTopmost = false;
                if (owner != null)
                {
                    originalOwnerTopmost = owner.Topmost;
                    if (originalOwnerTopmost)
                    {
                        owner.Topmost = false;
                        restoreOwnerTopmost = true;
                    }
                }

                try
                {
                    // With a usable handle, the WinForms dialog is parented to that WPF window
                    // through DialogOwnerHandle. Otherwise it opens without an owner.
                    IntPtr ownerHandle = owner != null
                        ? new System.Windows.Interop.WindowInteropHelper(owner).Handle
                        : IntPtr.Zero;
                    string resolvedPath = ownerHandle != IntPtr.Zero
                        ? (dlg.ShowDialog(new DialogOwnerHandle(ownerHandle))
                            == System.Windows.Forms.DialogResult.OK
                            ? dlg.FileName : null)
                        : (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK
                            ? dlg.FileName : null);
                    TryLogLoad("GetExportFilePath: SaveFileDialog result => '" + (resolvedPath ?? "(cancelled)") + "'");
                    return resolvedPath;
                }
                finally
                {
                    if (owner != null && restoreOwnerTopmost)
                        owner.Topmost = originalOwnerTopmost;
                }
            }
            finally
            {
                dlg?.Dispose();
            }
        }


        /// <summary>
        /// Keeps fileName unless a non-blank default name is enabled. In that case the trimmed
        /// default name, with invalid file-name characters replaced by underscores, takes
        /// fileName's extension. Example: a default name of Site:A with NavisExport.nwd gives
        /// Site_A.nwd, and usingDefaultName stays true.
        /// </summary>
        private static string ResolveConfiguredFileName(string fileName, out bool usingDefaultName)
        {
            usingDefaultName =
                AppConfigManager.Config.EnableDefaultExportName &&
                !string.IsNullOrWhiteSpace(AppConfigManager.Config.DefaultExportName);

            if (!usingDefaultName) return fileName;

            string extension = Path.GetExtension(fileName);
            string rawBase = AppConfigManager.Config.DefaultExportName.Trim();

            foreach (char c in Path.GetInvalidFileNameChars())
                rawBase = rawBase.Replace(c, '_');

            if (string.IsNullOrWhiteSpace(rawBase))
            {
                usingDefaultName = false;
                return fileName;
            }

            return rawBase + extension;
        }
        /// <summary>
        /// Opens the settings dialog modally. Returns true only when it closed with a true result
        /// and Run was pressed. The logged values are read after the dialog has closed.
        /// </summary>
        private bool ShowSettingsAndConfirm()
        {
            TryLogLoad("SettingsCommand: settings window creation start.");
            var win = new SettingsWindow();
            TryLogLoad("SettingsCommand: settings window created; showing dialog.");
            // A null dialog result counts as not accepted.
            bool accepted = win.ShowDialog() ?? false;
            bool runRequested = accepted && win.RunRequested;
            TryLogLoad(
                $"SettingsCommand: settings window closed. DialogAccepted={accepted}, RunRequested={runRequested}. " +
                $"DefaultExportPath='{AppConfigManager.Config.DefaultExportPath}', " +
                $"EnableDefaultExportPath={AppConfigManager.Config.EnableDefaultExportPath}, " +
                $"DefaultExportName='{AppConfigManager.Config.DefaultExportName}', " +
                $"EnableDefaultExportName={AppConfigManager.Config.EnableDefaultExportName}, " +
                $"ExportIfc={AppConfigManager.Config.ExportIfc}, ExportNwc={AppConfigManager.Config.ExportNwc}, " +
                $"ExportNwd={AppConfigManager.Config.ExportNwd}, " +
                $"Options(Properties={ExportSettings.SlicerToolOptions.ExportProperties}, " +
                $"Colors={ExportSettings.SlicerToolOptions.ExportColors}, " +
                $"Transparency={ExportSettings.SlicerToolOptions.ExportTransparency})");
            return runRequested;
        }

        /// <summary>
        /// Shows the modal result window over the owner or the active window, centred on it when
        /// there is one, otherwise on the screen. The owner's Topmost flag is cleared while the
        /// dialog is open and restored afterwards. The dialog itself is Topmost and activates and
        /// takes focus once it has loaded.
        /// </summary>
        private void ShowStyledCompletionDialog(
            System.Windows.Window owner,
            string title,
            string message,
            bool isError,
            ExportReport report = null)
        {
            System.Windows.Window dialogOwner = owner ??
                System.Windows.Application.Current?.Windows.OfType<System.Windows.Window>()
                    .FirstOrDefault(w => w.IsActive);

            bool restoreOwnerTopmost = false;
            bool originalOwnerTopmost = false;
            if (dialogOwner != null)
            {
                originalOwnerTopmost = dialogOwner.Topmost;
                if (originalOwnerTopmost)
                {
                    dialogOwner.Topmost = false;
                    restoreOwnerTopmost = true;
                }
            }

            try
            {
                var dialog = new ExportCompletionWindow(title, message, isError, report)
                {
                    Owner = dialogOwner,
                    WindowStartupLocation = dialogOwner != null
                        ? System.Windows.WindowStartupLocation.CenterOwner
                        : System.Windows.WindowStartupLocation.CenterScreen,
                    Topmost = true
                };
                dialog.Loaded += (_, __) =>
                {
                    dialog.Activate();
                    dialog.Focus();
                };
                dialog.ShowDialog();
            }
            finally
            {
                if (dialogOwner != null && restoreOwnerTopmost)
                    dialogOwner.Topmost = originalOwnerTopmost;
            }
        }

        /// <summary>
        /// Wraps a raw window handle as the WinForms owner that SaveFileDialog.ShowDialog accepts.
        /// </summary>
        private sealed class DialogOwnerHandle : System.Windows.Forms.IWin32Window
        {
            public DialogOwnerHandle(IntPtr handle) => Handle = handle;
            public IntPtr Handle { get; }
        }
    }
}
