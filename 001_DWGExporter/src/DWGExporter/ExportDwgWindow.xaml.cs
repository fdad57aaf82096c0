using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.Interop.ComApi;
using Microsoft.Win32;

namespace DWGExporter
{
    public partial class ExportDwgWindow : Window, IProgressReporter
    {
        private int? _previousResolution;
        private readonly SelectionCaptureStats _selectionStats;
        private readonly string _selectionSessionId;
        private int _selectionChangeVersion;
        private bool _isSelectionProcessing;
        private int _activeSelectionPasses;
        private bool _isExportProcessing;
        private bool _deferredCloseRequested;
        private bool _isPumpingMessages;
        private bool _isWindowClosed;
        private bool _isApplyingExpanderState;
        private HwndSource _hwndSource;
        private static readonly string UiStateLogPath = LocalDataPaths.UiStateLogFile;

        public ExportDwgWindow()
        {
            _selectionSessionId = ExportPipelineDiagnostics.StartSession("selection");
            _selectionStats = new SelectionCaptureStats
            {
                SessionId = _selectionSessionId
            };
            InitializeComponent();
            MatchIfcWindowSize();
            ClampWindowToWorkArea();
            Loaded += OnLoaded;
            Closed += OnClosed;
            SourceInitialized += OnSourceInitialized;
            PreviewKeyDown += OnWindowPreviewKeyDown;
            PreviewTextInput += OnWindowPreviewTextInput;
            outputFolderTextBox.Text = AppConfigManager.Config.DwgExportOutputFolder;
            fileNameTextBox.Text = string.IsNullOrWhiteSpace(AppConfigManager.Config.DwgExportFileName)
                ? "Export.dwg"
                : AppConfigManager.Config.DwgExportFileName;
            addToExistingDwgCheckBox.IsChecked = AppConfigManager.Config.AppendToExistingDwgIfSamePath;
            _isApplyingOutputSettings = false;

            addCenterPointsCheckbox.IsChecked = AppConfigManager.Config.AddPointsToPipe;

            selectionStatusText.Text = "Pick items in Navisworks to build the export list.";
            SetEmbeddedProgress("Ready to export.", "Choose items in Navisworks to begin.", 0, 100);
            RefreshList();
        }

        private readonly ObservableCollection<SelectedItem> _selected =
            new ObservableCollection<SelectedItem>();
        private readonly HashSet<string> _selectedKeys =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool _isApplyingOutputSettings = true;
        private string _pendingTypedText = string.Empty;

        private bool IsBusy => _isSelectionProcessing || _isExportProcessing;

        /// <summary>
        /// Called by the export pipeline. It blocks new selection processing and locks the output
        /// and option expanders until CompleteExportProgress runs.
        /// </summary>
        public void BeginExportProgress(string statusMessage, string detailMessage)
        {
            _isExportProcessing = true;
            ExportLocationExpander.IsEnabled = false;
            ExportOptionsExpander.IsEnabled = false;
            SetEmbeddedProgress(statusMessage, detailMessage, 0, 100);
            RefreshList();
        }

        public void CompleteExportProgress(string statusMessage, string detailMessage)
        {
            _isExportProcessing = false;
            ExportLocationExpander.IsEnabled = true;
            ExportOptionsExpander.IsEnabled = true;
            // The bar is left full only when the final status is a "Finishing" message. Any other
            // completion, such as a failure, resets it to zero.
            SetEmbeddedProgress(statusMessage, detailMessage, statusMessage.StartsWith("Finishing", StringComparison.OrdinalIgnoreCase) ? 100 : 0, 100);
            RefreshList();
            // A close that was requested while busy is carried out here, once both selection and
            // export have finished.
            TryCloseIfRequested();
        }

        /// <summary>
        /// The detail text falls back to the text already shown, so a status-only update keeps the
        /// previous detail line.
        /// </summary>
        public void UpdateStatus(string statusMessage, string detailMessage = null)
        {
            SetEmbeddedProgress(statusMessage, detailMessage ?? progressDetailText?.Text ?? string.Empty, null, null);
            PumpPendingWindowMessages();
        }

        public void UpdateProgress(string statusMessage, double? current, double? total, string detailMessage = null)
        {
            SetEmbeddedProgress(
                statusMessage,
                detailMessage ?? progressDetailText?.Text ?? string.Empty,
                current,
                total);
            PumpPendingWindowMessages();
        }

        private void SetEmbeddedProgress(string statusMessage, string detailMessage, double? current, double? total)
        {
            if (_isWindowClosed)
            {
                return;
            }

            var displayStatus = SanitizeProgressStatus(statusMessage);
            progressStatusText.Text = string.IsNullOrWhiteSpace(displayStatus) ? "Working..." : displayStatus;
            progressDetailText.Text = string.IsNullOrWhiteSpace(detailMessage) ? string.Empty : detailMessage.Trim();

            // If either value is missing or the total is zero or negative, the bar shows empty
            // rather than indeterminate.
            if (!current.HasValue || !total.HasValue || total.Value <= 0)
            {
                progressBar.IsIndeterminate = false;
                progressBar.Maximum = 100;
                progressBar.Value = 0;
                return;
            }

            // Current is clamped into [0, total]. For example, current 120 with total 100 shows
            // 100, and current -5 shows 0.
            var safeTotal = Math.Max(total.Value, 1);
            var safeCurrent = Math.Max(0, Math.Min(current.Value, safeTotal));
            progressBar.IsIndeterminate = false;
            progressBar.Maximum = safeTotal;
            progressBar.Value = safeCurrent;
        }

        /// <summary>
        /// Known status prefixes are rewritten to one fixed wording, keeping any counter after the
        /// "...". For example, "Reading selection now... 3/10" becomes "Reading selection... 3/10".
        /// Unknown text is returned trimmed.
        /// </summary>
        private static string SanitizeProgressStatus(string statusMessage)
        {
            if (string.IsNullOrWhiteSpace(statusMessage))
            {
                return "Working...";
            }

            var status = statusMessage.Trim();
            if (status.StartsWith("Reading selection", StringComparison.OrdinalIgnoreCase))
            {
                return PreserveProgressSuffix(status, "Reading selection...");
            }

            if (status.StartsWith("Finding selected", StringComparison.OrdinalIgnoreCase))
            {
                return PreserveProgressSuffix(status, "Finding selected parts...");
            }

            if (status.StartsWith("Preparing selected", StringComparison.OrdinalIgnoreCase))
            {
                return PreserveProgressSuffix(status, "Preparing selected items...");
            }

            if (status.StartsWith("Preparing geometry", StringComparison.OrdinalIgnoreCase))
            {
                return PreserveProgressSuffix(status, "Preparing geometry...");
            }

            if (status.StartsWith("Exporting DWG", StringComparison.OrdinalIgnoreCase))
            {
                return PreserveProgressSuffix(status, "Exporting DWG...");
            }

            if (status.StartsWith("Finishing", StringComparison.OrdinalIgnoreCase))
            {
                return PreserveProgressSuffix(status, "Finishing export...");
            }

            return status;
        }

        /// <summary>
        /// Everything after the first "..." is treated as the suffix. Without "...", or with only
        /// whitespace after it, just the base text is returned.
        /// </summary>
        private static string PreserveProgressSuffix(string status, string baseText)
        {
            var separator = status.IndexOf("...", StringComparison.Ordinal);
            if (separator < 0)
            {
                return baseText;
            }

            var suffix = status.Substring(separator + 3).Trim();
            return string.IsNullOrWhiteSpace(suffix) ? baseText : $"{baseText} {suffix}";
        }

        /// <summary>
        /// Runs a nested dispatcher frame until queued Background-priority work has run. This lets
        /// the window repaint during long synchronous export steps. The flag blocks re-entry, and
        /// calls from other threads are ignored.
        /// </summary>
        private void PumpPendingWindowMessages()
        {
            if (_isPumpingMessages || !Dispatcher.CheckAccess())
            {
                return;
            }

            try
            {
                _isPumpingMessages = true;
                var frame = new System.Windows.Threading.DispatcherFrame();
                Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Background,
                    new Action(() => frame.Continue = false));
                System.Windows.Threading.Dispatcher.PushFrame(frame);
            }
            catch
            {
            }
            finally
            {
                _isPumpingMessages = false;
            }
        }

        private void TryCloseIfRequested()
        {
            if (_deferredCloseRequested && !IsBusy)
            {
                Close();
            }
        }

        /// <summary>
        /// The saved width and height are used only when window placement is remembered and each
        /// value is at least the minimum size. Smaller saved values keep the XAML defaults.
        /// </summary>
        private void MatchIfcWindowSize()
        {
            var settings = IfcExporterSettingsManager.Load();
            if (!settings.RememberWindowPlacement)
            {
                return;
            }

            if (settings.ExporterWindowWidth.HasValue && settings.ExporterWindowWidth.Value >= MinWidth)
            {
                Width = settings.ExporterWindowWidth.Value;
            }

            if (settings.ExporterWindowHeight.HasValue && settings.ExporterWindowHeight.Value >= MinHeight)
            {
                Height = settings.ExporterWindowHeight.Value;
            }
        }

        /// <summary>
        /// The window is kept 80 px smaller than the work area and placed centred, then clamped to
        /// a 20 px margin on each edge. For example, a 1920x1040 work area with a 520x560 window
        /// gives Left=700 and Top=240.
        /// </summary>
        private void ClampWindowToWorkArea()
        {
            var workArea = SystemParameters.WorkArea;
            MaxWidth = Math.Max(MinWidth, workArea.Width - 80);
            MaxHeight = Math.Max(MinHeight, workArea.Height - 80);

            if (Width > MaxWidth)
            {
                Width = MaxWidth;
            }

            if (Height > MaxHeight)
            {
                Height = MaxHeight;
            }

            // Width or Height may be NaN when sized to content. In that case the actual size is
            // used, and if the window has not been laid out yet, the minimum size.
            var width = !double.IsNaN(Width) ? Width : ActualWidth > 0 ? ActualWidth : MinWidth;
            var height = !double.IsNaN(Height) ? Height : ActualHeight > 0 ? ActualHeight : MinHeight;
            var centeredLeft = workArea.Left + (workArea.Width - width) / 2;
            var centeredTop = workArea.Top + (workArea.Height - height) / 2;
            var minimumLeft = workArea.Left + 20;
            var minimumTop = workArea.Top + 20;
            var maximumLeft = Math.Max(minimumLeft, workArea.Right - width - 20);
            var maximumTop = Math.Max(minimumTop, workArea.Bottom - height - 20);
            Left = Math.Min(Math.Max(centeredLeft, minimumLeft), maximumLeft);
            Top = Math.Min(Math.Max(centeredTop, minimumTop), maximumTop);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            ClampWindowToWorkArea();
            // The user's current selection resolution is saved before it is forced to 5 for as
            // long as the window is open, so OnClosed can restore it.
            _previousResolution = SelectionResolutionHelper.GetSelectionResolution();
            SelectionResolutionHelper.SetSelectionResolution(5);
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc is not null)
            {
                doc.CurrentSelection.Changed += OnSelectionChanged;
                // If items are already selected when the window opens, they are processed once the
                // application is idle. The Changed event would not fire for a selection that
                // already exists.
                if (doc.CurrentSelection.SelectedItems.Count > 0)
                {
                    Dispatcher.BeginInvoke(new Action(() => OnSelectionChanged(this, EventArgs.Empty)),
                        System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                }
            }
            LogUiState("DWGExporter", $"OPEN stateFile={UiStateManager.StateFilePath}");
            // Expander states are applied now and again at ApplicationIdle, so the restored state
            // wins over any layout that runs after Loaded. Registering twice is harmless because
            // the handlers are removed before being added.
            RegisterAllExpanderStates();
            Dispatcher.BeginInvoke(new Action(RegisterAllExpanderStates),
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
        private void OnClosed(object sender, EventArgs e)
        {
            CaptureExportOptions();
            SaveAllExpanderStates();
            // This flag is set before unsubscribing and restoring state. Progress and list updates
            // from work still in flight then turn into no-ops.
            _isWindowClosed = true;
            _deferredCloseRequested = false;
            // The selection version is bumped so that any selection pass still awaiting stops at
            // its next check instead of touching closed controls.
            Interlocked.Increment(ref _selectionChangeVersion);
            _isSelectionProcessing = false;
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc is not null)
            {
                doc.CurrentSelection.Changed -= OnSelectionChanged;
            }

            // The selection resolution that was changed in OnLoaded is put back, but only when the
            // previous value was actually read.
            if (_previousResolution.HasValue)
            {
                SelectionResolutionHelper.SetSelectionResolution(_previousResolution.Value);
            }
        }

        private async void OnSelectionChanged(object sender, EventArgs e)
        {
            if (_isExportProcessing || _isWindowClosed)
            {
                return;
            }

            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc is null)
            {
                return;
            }

            var liveSelection = doc.CurrentSelection;
            var roots = liveSelection.SelectedItems.ToList();
            // An empty selection does not clear the export list. It only resets the progress text,
            // so clearing the selection ourselves at the step below does not wipe what was
            // collected.
            if (roots.Count == 0)
            {
                liveSelection.Clear();
                ExportPipelineDiagnostics.Log(_selectionSessionId, "selection.change", "Selection cleared.");
                SetEmbeddedProgress("Ready to export.", "Choose items in Navisworks to begin.", 0, 100);
                return;
            }

            // Each selection change takes a new version number. Until the live selection is
            // cleared, every await point compares against it and abandons the run if a newer
            // change or the window closing has bumped the counter, so a replaced selection adds no
            // stale items. Once cleared, newer picks are additions, so only closing stops the run.
            var changeVersion = Interlocked.Increment(ref _selectionChangeVersion);
            _activeSelectionPasses++;
            _isSelectionProcessing = true;
            RefreshList();
            var progressDialog = ShowSelectionProgressDialog($"Reading selection... {roots.Count} item(s) selected");
            await UpdateSelectionProgressAsync(progressDialog, $"Reading selection... 0/{roots.Count:n0}", $"Selected roots: {roots.Count:n0}.", 0, 100, true);

            try
            {
                var rootContexts = await CaptureRootSelectionContextsAsync(roots, changeVersion, progressDialog);
                // The version is checked again right after the await. A newer selection event that
                // started while roots were being read must win before the live selection is
                // cleared.
                if (changeVersion != _selectionChangeVersion)
                {
                    return;
                }
                // The live Navisworks selection is cleared only after the roots have been copied.
                // This lets the user pick more items, which are then added to the export list
                // rather than replacing it. The Changed event this raises returns early because
                // the selection is empty.
                liveSelection.Clear();
                _selectionStats.RawSelectedRoots += roots.Count;

                var expansion = await ExpandSelectionCandidatesAsync(rootContexts, progressDialog);
                if (_isWindowClosed)
                {
                    return;
                }

                _selectionStats.ExpandedDescendants += expansion.ExpandedDescendants;
                _selectionStats.GeometryBearingDescendants += expansion.GeometryBearingDescendants;
                _selectionStats.UniqueExportCandidates += expansion.Candidates.Count;
                _selectionStats.ZeroGeometryRoots += expansion.ZeroGeometryRoots;
                _selectionStats.DuplicateCandidatesCollapsed += expansion.DuplicateCandidates;
                _selectionStats.CandidatesWithRootContext += expansion.Candidates.Count(c => c.RootContext.Paths.Count > 0);
                _selectionStats.CandidatesWithoutRootContext += expansion.Candidates.Count(c => c.RootContext.Paths.Count == 0);

                if (expansion.Candidates.Count == 0)
                {
                    await UpdateSelectionProgressAsync(progressDialog, "No exportable items were found.", $"Checked {expansion.ExpandedDescendants:n0} items across {roots.Count:n0} selected root item(s).", 100, 100, true);
                    ExportPipelineDiagnostics.LogCounters(
                        _selectionSessionId,
                        "selection.change",
                        Pair("rawRoots", roots.Count),
                        Pair("expandedDescendants", expansion.ExpandedDescendants),
                        Pair("geometryBearingDescendants", expansion.GeometryBearingDescendants),
                        Pair("uniqueCandidates", 0),
                        Pair("zeroGeometryRoots", expansion.ZeroGeometryRoots));
                    return;
                }

                var processed = 0;
                var added = 0;
                var progressThrottle = Stopwatch.StartNew();
                await UpdateSelectionProgressAsync(
                    progressDialog,
                    $"Preparing selected items... 0/{expansion.Candidates.Count:n0}",
                    $"Preparing {expansion.Candidates.Count:n0} selected item(s) for export.",
                    75,
                    100,
                    true);
                foreach (var candidate in expansion.Candidates)
                {
                    if (_isWindowClosed)
                    {
                        return;
                    }

                    processed++;
                    added += TryAddSelectedItem(candidate);
                    // The UI is updated for the first and last candidate, and otherwise at most
                    // every 100 ms, so large selections do not spend their time repainting.
                    if (processed == 1 || processed == expansion.Candidates.Count || progressThrottle.ElapsedMilliseconds >= 100)
                    {
                        // This stage fills the last quarter of the bar. For example, 50 of 200
                        // candidates gives 75 + 25 * 0.25 = 81.25.
                        var sortingProgress = 75 + (25.0 * processed / Math.Max(expansion.Candidates.Count, 1));
                        await UpdateSelectionProgressAsync(
                            progressDialog,
                            $"Preparing selected items... {processed:n0}/{expansion.Candidates.Count:n0}",
                            $"Prepared {processed:n0} of {expansion.Candidates.Count:n0} selected item(s).",
                            sortingProgress,
                            100,
                            processed == expansion.Candidates.Count);
                        progressThrottle.Restart();
                    }
                }

                selectionStatusText.Text = added > 0
                    ? $"Ready to export {added:n0} item(s)."
                    : $"No new items added. Total selected: {_selected.Count:n0}.";
                    ExportPipelineDiagnostics.LogCounters(
                        _selectionSessionId,
                        "selection.change",
                        Pair("rawRoots", roots.Count),
                        Pair("expandedDescendants", expansion.ExpandedDescendants),
                        Pair("geometryBearingDescendants", expansion.GeometryBearingDescendants),
                        Pair("uniqueCandidates", expansion.Candidates.Count),
                        Pair("pathsDiscovered", _selectionStats.PathsDiscovered),
                        Pair("addedInstances", _selectionStats.AddedInstances),
                        Pair("duplicateInstances", _selectionStats.DuplicateInstances),
                        Pair("missingPaths", _selectionStats.ItemsWithoutComPath),
                        Pair("totalSelected", _selected.Count));
                RefreshList();
            }
            finally
            {
                // Runs even when the pass exits early because of a newer version. Once no other
                // pass is still running it re-enables Export and resets the idle text unless an
                // export started meanwhile, and it honours a deferred close.
                _isSelectionProcessing = --_activeSelectionPasses > 0;
                RefreshList();
                progressDialog?.Close();
                if (!IsBusy)
                {
                    SetEmbeddedProgress(
                        "Ready to export.",
                        _selected.Count > 0 ? "Review the selection and choose Export when you are ready." : "Choose items in Navisworks to begin.",
                        0,
                        100);
                }
                TryCloseIfRequested();
            }
        }

        private async Task<List<RootSelectionContext>> CaptureRootSelectionContextsAsync(
            IReadOnlyList<ModelItem> roots,
            int changeVersion,
            LoadingWindowHandle progressDialog)
        {
            var contexts = new List<RootSelectionContext>(roots.Count);
            var progressThrottle = Stopwatch.StartNew();
            for (var rootIndex = 0; rootIndex < roots.Count; rootIndex++)
            {
                if (changeVersion != _selectionChangeVersion)
                {
                    break;
                }

                var root = roots[rootIndex];
                if (root is null)
                {
                    continue;
                }

                var context = new RootSelectionContext
                {
                    RootItem = root,
                    RootIdentity = GetModelItemIdentity(root),
                    RootFullPath = GetFullTreePath(root),
                };
                context.Paths.AddRange(GetPathContexts(root));
                contexts.Add(context);

                if (rootIndex == 0 || rootIndex == roots.Count - 1 || progressThrottle.ElapsedMilliseconds >= 80)
                {
                    // Reading roots fills the first 15% of the bar. For example, root 3 of 10
                    // gives 4.5.
                    var currentProgress = 15.0 * (rootIndex + 1) / Math.Max(roots.Count, 1);
                    await UpdateSelectionProgressAsync(
                        progressDialog,
                        $"Reading selection... {rootIndex + 1:n0}/{roots.Count:n0}",
                        $"Selected roots: {rootIndex + 1:n0} of {roots.Count:n0}. Current item: {GetPreferredName(root)}",
                        currentProgress,
                        100,
                        rootIndex == roots.Count - 1);
                    progressThrottle.Restart();
                }
            }

            return contexts;
        }

        private async Task<SelectionExpansionResult> ExpandSelectionCandidatesAsync(
            IReadOnlyCollection<RootSelectionContext> rootContexts,
            LoadingWindowHandle progressDialog)
        {
            var result = new SelectionExpansionResult();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var rootIndex = 0;
            var processedDescendants = 0;
            // Used only for the progress text. Each root's tree is enumerated once here and again
            // below. Overlapping roots are counted once per root, and the value is floored at 1 so
            // the counter never shows "/0".
            var totalDescendants = Math.Max(rootContexts.Sum(ctx => ctx.RootItem.DescendantsAndSelf.ToList().Count), 1);
            var progressThrottle = Stopwatch.StartNew();

            foreach (var rootContext in rootContexts)
            {
                rootIndex++;
                var rootAdded = false;
                var fallbackLeaves = new List<ModelItem>();
                var descendants = rootContext.RootItem.DescendantsAndSelf.ToList();
                var descendantTotal = Math.Max(descendants.Count, 1);
                for (var descendantIndex = 0; descendantIndex < descendants.Count; descendantIndex++)
                {
                    if (_isWindowClosed)
                    {
                        return result;
                    }

                    var item = descendants[descendantIndex];
                    result.ExpandedDescendants++;
                    processedDescendants++;
                    var hasOwnedGeometry = HasOwnedGeometry(item);
                    // The result tells whether some geometry exists at or below this item even
                    // when the item owns none itself.
                    var firstGeometry = item.FindFirstGeometry();
                    if (!hasOwnedGeometry && firstGeometry is null)
                    {
                        continue;
                    }

                    result.GeometryBearingDescendants++;
                    // Items that own geometry become candidates directly. The key is root identity
                    // plus item identity, so the same item reached from two different selected
                    // roots is kept once per root.
                    if (hasOwnedGeometry)
                    {
                        var itemIdentity = GetModelItemIdentity(item);
                        var candidateKey = $"{rootContext.RootIdentity}|{itemIdentity}";
                        if (!seen.Add(candidateKey))
                        {
                            result.DuplicateCandidates++;
                        }
                        else
                        {
                            result.Candidates.Add(new SelectionCandidate
                            {
                                RootContext = rootContext,
                                Item = item,
                                ItemIdentity = itemIdentity,
                                FullPath = GetFullTreePath(item),
                            });
                            rootAdded = true;
                        }
                    }
                    else if (firstGeometry is not null)
                    {
                        // Items without their own geometry are kept as fallbacks only when no
                        // child leads to geometry. This avoids listing a parent group when its
                        // geometry-bearing children are found anyway.
                        var hasGeometryBranch = item.Children.Any(ch => ch.FindFirstGeometry() is not null || HasOwnedGeometry(ch));
                        if (!hasGeometryBranch)
                        {
                            fallbackLeaves.Add(item);
                        }
                    }

                    if (descendantIndex == 0 || descendantIndex == descendants.Count - 1 || progressThrottle.ElapsedMilliseconds >= 90)
                    {
                        var currentDescendant = (double)(descendantIndex + 1) / descendantTotal;
                        // Scanning maps to 15–75% of the bar. The fraction done is the number of
                        // completed roots plus the fraction of the current root, divided by the
                        // root count. For example, halfway through root 2 of 4 gives 15 + 60 * 1.5
                        // / 4 = 37.5.
                        var currentRoot = (rootIndex - 1 + currentDescendant) / Math.Max(rootContexts.Count, 1);
                        var scanProgress = 15.0 + 60.0 * currentRoot;
                        await UpdateSelectionProgressAsync(
                            progressDialog,
                            $"Finding selected parts... {processedDescendants:n0}/{totalDescendants:n0}",
                            $"Processed {processedDescendants:n0} of {totalDescendants:n0} items across {rootContexts.Count:n0} selected root(s).",
                            scanProgress,
                            100,
                            descendantIndex == descendants.Count - 1);
                        progressThrottle.Restart();
                    }
                }

                // Fallback leaves are used only for a root that produced no owned-geometry
                // candidate. A root yielding neither is counted as a zero-geometry root.
                if (!rootAdded)
                {
                    foreach (var leaf in fallbackLeaves)
                    {
                        var leafIdentity = GetModelItemIdentity(leaf);
                        var candidateKey = $"{rootContext.RootIdentity}|{leafIdentity}";
                        if (!seen.Add(candidateKey))
                        {
                            result.DuplicateCandidates++;
                            continue;
                        }

                        result.Candidates.Add(new SelectionCandidate
                        {
                            RootContext = rootContext,
                            Item = leaf,
                            ItemIdentity = leafIdentity,
                            FullPath = GetFullTreePath(leaf),
                        });
                        rootAdded = true;
                    }
                }

                if (!rootAdded)
                {
                    result.ZeroGeometryRoots++;
                }
            }

            return result;
        }

        private async Task UpdateSelectionProgressAsync(
            LoadingWindowHandle progressDialog,
            string status,
            string detail,
            double current,
            double total,
            bool forceYield)
        {
            if (!_isWindowClosed && selectionStatusText is not null)
            {
                selectionStatusText.Text = status;
            }

            SetEmbeddedProgress(status, detail, current, total);
            progressDialog?.UpdateProgress(status, current, total, detail);
            // A yield is forced only at stage boundaries and the last step, so the dispatcher can
            // render the updated text. Throttled intermediate updates run without yielding.
            if (forceYield && !_isWindowClosed)
            {
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Geometry counts are preferred over HasGeometry. If reading Geometry throws, or it is
        /// null, the HasGeometry flag is used instead.
        /// </summary>
        private static bool HasOwnedGeometry(ModelItem item)
        {
            try
            {
                if (item.Geometry is not null)
                {
                    return item.Geometry.FragmentCount > 0 || item.Geometry.PrimitiveCount > 0;
                }
            }
            catch
            {
            }

            return item.HasGeometry;
        }

        private int TryAddSelectedItem(SelectionCandidate candidate)
        {
            // The centre is the midpoint of the bounding box for the whole item, shared by every
            // path instance added below.
            var bb = candidate.Item.BoundingBox(true);
            var centerPoint = new Point3D(
                (bb.Min.X + bb.Max.X) / 2,
                (bb.Min.Y + bb.Max.Y) / 2,
                (bb.Min.Z + bb.Max.Z) / 2);

            var candidatePaths = GetPathContexts(candidate.Item);
            if (candidatePaths.Count == 0)
            {
                _selectionStats.ItemsWithoutComPath++;
                ExportPipelineDiagnostics.Log(
                    _selectionSessionId,
                    "selection.skip",
                    $"No COM path for item='{candidate.FullPath}', root='{candidate.RootContext.RootFullPath}', itemHash={candidate.Item.InstanceHashCode}");
                return 0;
            }

            // Only paths lying under one of the root's own selection paths are kept, so that a
            // multiply-instanced item adds only the instance under the picked root.
            var selectedPaths = FilterPathContextsToRoot(candidate.RootContext, candidatePaths);
            if (selectedPaths.Count == 0)
            {
                // Keep export progress moving even if path-context filtering misses.
                selectedPaths = candidatePaths;
                ExportPipelineDiagnostics.Log(
                    _selectionSessionId,
                    "selection.rootfilter.miss",
                    $"No path matched selected root context. root='{candidate.RootContext.RootFullPath}', item='{candidate.FullPath}', rootPaths={candidate.RootContext.Paths.Count}, candidatePaths={candidatePaths.Count}");
            }

            _selectionStats.PathsDiscovered += selectedPaths.Count;

            var itemName = GetPreferredName(candidate.Item);
            // Tokens are the distinct preferred names of all geometry-bearing parts under the
            // candidate, compared case-insensitively.
            var tokens = candidate.Item.DescendantsAndSelf
                .Where(mi => mi.FindFirstGeometry() is not null || HasOwnedGeometry(mi))
                .Select(GetPreferredName).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            var addedForCandidate = 0;
            var pathOrdinal = 0;
            var logicalKeyPrefix = string.Join("|", new[] { candidate.RootContext.RootIdentity, candidate.ItemIdentity }
                .Where(part => !string.IsNullOrWhiteSpace(part)));

            foreach (var pathContext in selectedPaths)
            {
                pathOrdinal++;
                var selectionKey = BuildSelectionKey(candidate, pathContext, pathOrdinal);
                // A key that is already present means this exact path instance was added by an
                // earlier selection, so it is counted as a duplicate and skipped.
                if (!_selectedKeys.Add(selectionKey))
                {
                    _selectionStats.DuplicateInstances++;
                    continue;
                }

                var entry = new SelectedItem(
                    candidate.RootContext.RootItem,
                    candidate.Item,
                    pathContext.Path,
                    pathOrdinal,
                    centerPoint,
                    candidate.RootContext.RootFullPath,
                    candidate.FullPath,
                    itemName,
                    tokens,
                    null,
                    selectionKey,
                    logicalKeyPrefix,
                    pathContext.PathIdentity,
                    pathContext.FragmentSignature,
                    pathContext.FragmentCount);
                _selected.Add(entry);
                addedForCandidate++;
                _selectionStats.AddedInstances++;
                ExportPipelineDiagnostics.Log(
                    _selectionSessionId,
                    "selection.candidate",
                    $"root='{candidate.RootContext.RootFullPath}', item='{candidate.FullPath}', name='{candidate.Item.DisplayName}', guid={candidate.Item.InstanceGuid}, hash={candidate.Item.InstanceHashCode}, path='{pathContext.PathIdentity}', fragments={pathContext.FragmentCount}, selectionKey='{selectionKey}'");
            }

            return addedForCandidate;
        }

        private List<PathContext> FilterPathContextsToRoot(
            RootSelectionContext rootContext,
            List<PathContext> candidatePaths)
        {
            if (rootContext.Paths.Count == 0)
            {
                return candidatePaths;
            }

            return candidatePaths
                .Where(candidatePath => rootContext.Paths.Any(rootPath => StartsWithTokens(candidatePath.NodeTokens, rootPath.NodeTokens)))
                .ToList();
        }

        /// <summary>
        /// An empty prefix never matches. Otherwise each token must equal the one at the same
        /// position, ignoring case. For example, [a,b,c] starts with [A,b].
        /// </summary>
        private static bool StartsWithTokens(IReadOnlyList<string> candidateTokens, IReadOnlyList<string> prefixTokens)
        {
            if (prefixTokens.Count == 0 || candidateTokens.Count < prefixTokens.Count)
            {
                return false;
            }

            for (var i = 0; i < prefixTokens.Count; i++)
            {
                if (!string.Equals(candidateTokens[i], prefixTokens[i], StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }

        private List<PathContext> GetPathContexts(ModelItem item)
        {
            var contexts = new List<PathContext>();

            try
            {
                // HitPaths is tried first, and Paths is used if it throws. Any failure here yields
                // an empty list, which TryAddSelectedItem then counts as missing paths.
                dynamic opSel = ComApiBridge.ToInwOpSelection(new ModelItemCollection { item });
                IEnumerable paths;
                try
                {
                    paths = (IEnumerable)opSel.HitPaths();
                }
                catch
                {
                    paths = (IEnumerable)opSel.Paths();
                }

                foreach (object p in paths)
                {
                    if (p is not InwOaPath3 path)
                    {
                        continue;
                    }

                    contexts.Add(CreatePathContext(path));
                }
            }
            catch
            {
            }

            return contexts;
        }

        private PathContext CreatePathContext(InwOaPath3 path)
        {
            var tokens = new List<string>();
            try
            {
                foreach (object n in path.Nodes())
                {
                    if (n is not InwOaNode node)
                    {
                        continue;
                    }

                    // Each node token is "name:nwID:nwHandle". EscapeKeyPart removes ':' and '|'
                    // from names so they do not break the token or key separators.
                    tokens.Add($"{EscapeKeyPart(node.ObjectName)}:{FormatComValue(TryGetMember(node, "nwID"))}:{FormatComValue(TryGetMember(node, "nwHandle"))}");
                }
            }
            catch
            {
            }

            var fragmentSignature = BuildFragmentSignature(path, out var fragmentCount);
            return new PathContext
            {
                Path = path,
                PathIdentity = BuildPathIdentity(path),
                FragmentSignature = fragmentSignature,
                FragmentCount = fragmentCount,
                NodeTokens = tokens
            };
        }

        private string BuildSelectionKey(SelectionCandidate candidate, PathContext pathContext, int ordinal)
        {
            var preferredParts = new[]
            {
                candidate.RootContext.RootIdentity,
                candidate.ItemIdentity,
                pathContext.PathIdentity,
                pathContext.FragmentSignature
            }
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .ToArray();

            // Joins whichever identity parts are non-blank. The ordinal fallback is reached only
            // when all four are blank, and then yields just the ordinal with the separators.
            if (preferredParts.Length > 0)
            {
                return string.Join("|", preferredParts);
            }

            return $"{candidate.RootContext.RootIdentity}|{candidate.ItemIdentity}|pathOrdinal={ordinal.ToString(CultureInfo.InvariantCulture)}";
        }

        private LoadingWindowHandle ShowSelectionProgressDialog(string initialStatus)
        {
            return null;
        }

        private string BuildPathIdentity(InwOaPath3 path)
        {
            var parts = new List<string>();
            try
            {
                foreach (object n in path.Nodes())
                {
                    if (n is not InwOaNode node)
                    {
                        continue;
                    }

                    parts.Add($"node:{EscapeKeyPart(node.ObjectName)}:{FormatComValue(TryGetMember(node, "nwID"))}:{FormatComValue(TryGetMember(node, "nwHandle"))}");
                }
            }
            catch
            {
            }

            var pathId = FormatComValue(TryGetMember(path, "nwID"));
            var pathHandle = FormatComValue(TryGetMember(path, "nwHandle"));
            var arrayData = FormatComValue(TryGetMember(path, "ArrayData"));
            if (!string.IsNullOrWhiteSpace(pathId)) parts.Add($"pathId:{pathId}");
            if (!string.IsNullOrWhiteSpace(pathHandle)) parts.Add($"pathHandle:{pathHandle}");
            if (!string.IsNullOrWhiteSpace(arrayData)) parts.Add($"array:{arrayData}");

            return string.Join("|", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
        }

        private string BuildFragmentSignature(InwOaPath3 path, out int fragmentCount)
        {
            var parts = new List<string>();
            fragmentCount = 0;

            try
            {
                foreach (object f in (IEnumerable)path.Fragments())
                {
                    if (f is not InwOaFragment3 fragment)
                    {
                        continue;
                    }

                    fragmentCount++;
                    parts.Add($"frag:{FormatComValue(TryGetMember(fragment, "nwID"))}:{FormatComValue(TryGetMember(fragment, "nwHandle"))}");
                }
            }
            catch
            {
            }

            return string.Join("|", parts);
        }

        private string GetModelItemIdentity(ModelItem item)
        {
            var fullPath = GetFullTreePath(item);
            // The identity combines GUID (or "guid:none"), instance hash and tree path. Items
            // without a GUID are therefore still told apart by hash and path.
            var id = item.InstanceGuid != Guid.Empty
                ? item.InstanceGuid.ToString("D")
                : "guid:none";
            return string.Format(CultureInfo.InvariantCulture, "{0}|hash:{1}|path:{2}", id, item.InstanceHashCode, fullPath);
        }

        /// <summary>
        /// COM members are read late-bound, and null is returned when a member does not exist or
        /// throws. Callers treat null as an empty string.
        /// </summary>
        private static object TryGetMember(object instance, string memberName)
        {
            try
            {
                return instance.GetType().InvokeMember(
                    memberName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty,
                    null,
                    instance,
                    null,
                    CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Arrays and other sequences are flattened recursively into comma-joined non-blank parts.
        /// Scalars use invariant culture, so keys do not vary with locale.
        /// </summary>
        private static string FormatComValue(object value)
        {
            if (value is null)
            {
                return string.Empty;
            }

            if (value is string s)
            {
                return s.Trim();
            }

            if (value is Array arr)
            {
                var items = arr.Cast<object>().Select(FormatComValue).Where(part => !string.IsNullOrWhiteSpace(part));
                return string.Join(",", items);
            }

            if (value is IEnumerable enumerable)
            {
                var parts = new List<string>();
                foreach (var item in enumerable)
                {
                    var part = FormatComValue(item);
                    if (!string.IsNullOrWhiteSpace(part))
                    {
                        parts.Add(part);
                    }
                }

                return string.Join(",", parts);
            }

            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        private static string EscapeKeyPart(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "(blank)";
            }

            return value.Trim().Replace("|", "_").Replace(":", "_");
        }

        private void OnAddCenterPointsChanged(object sender, RoutedEventArgs e)
        {
            AppConfigManager.Config.AddPointsToPipe = addCenterPointsCheckbox?.IsChecked == true;
            AppConfigManager.Save();
        }

        private async void OnOK(object sender, RoutedEventArgs e)
        {
            await StartExportAsync();
        }

        private async Task StartExportAsync()
        {
            if (_isExportProcessing || _isWindowClosed)
            {
                return;
            }

            if (_selected.Count == 0)
            {
                MessageDialog.Show("Select at least one item.", "DWG Exporter", System.Windows.Forms.MessageBoxButtons.OK, this);
                return;
            }

            // Reached only if Export is clicked while the button is still enabled. A partial
            // selection list is never exported.
            if (_isSelectionProcessing)
            {
                selectionStatusText.Text = "Selection is still processing. Choose Export DWG when it finishes.";
                return;
            }

            var savePath = GetExportFilePath();
            if (string.IsNullOrWhiteSpace(savePath))
            {
                return;
            }
            var appendToExisting = addToExistingDwgCheckBox.IsChecked == true;
            CaptureExportOptions();

            CustomName = Path.GetFileNameWithoutExtension(savePath);
            ExportPipelineDiagnostics.LogCounters(
                _selectionSessionId,
                "selection.confirmed",
                Pair("rawRoots", _selectionStats.RawSelectedRoots),
                Pair("expandedDescendants", _selectionStats.ExpandedDescendants),
                Pair("geometryBearingDescendants", _selectionStats.GeometryBearingDescendants),
                Pair("uniqueCandidates", _selectionStats.UniqueExportCandidates),
                Pair("pathsDiscovered", _selectionStats.PathsDiscovered),
                Pair("addedInstances", _selectionStats.AddedInstances),
                Pair("duplicateInstances", _selectionStats.DuplicateInstances),
                Pair("missingPaths", _selectionStats.ItemsWithoutComPath),
                Pair("confirmedItems", _selected.Count),
                Pair("savePath", savePath),
                Pair("appendToExisting", appendToExisting));
            selectionStatusText.Text = "Starting export: " + Path.GetFileName(savePath);
            BeginExportProgress("Preparing geometry...", "Saving to " + Path.GetFileName(savePath));
            // A yield lets the busy state paint before the handler does its synchronous work.
            // Closing during the yield cancels the handoff.
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
            if (_isWindowClosed)
            {
                return;
            }
            // The list is copied and the stats cloned, so later selection changes do not alter
            // what the handler receives.
            ExportConfirmed?.Invoke(
                this,
                new ExportDwgConfirmedEventArgs(_selected.ToList(), CustomName, _selectionStats.Clone(), savePath, false, appendToExisting));
        }

        public string CustomName { get; private set; }
        public IReadOnlyList<SelectedItem> SelectedItems => _selected;

        public event EventHandler<ExportDwgConfirmedEventArgs> ExportConfirmed;

        private void OnTitleBarMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Double-clicks are ignored so the title bar does not maximize or restore the
            // borderless window.
            if (e.ClickCount == 2)
            {
                return;
            }

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void OnMinimizeWindow(object sender, RoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void RegisterAllExpanderStates()
        {
            RegisterExpanderState(ExportLocationExpander, "DwgExporter.ExportLocation", true);
            RegisterExpanderState(ExportOptionsExpander, "DwgExporter.ExportOptions", false);
        }

        private void RegisterExpanderState(System.Windows.Controls.Expander expander, string key, bool defaultExpanded)
        {
            if (expander is null)
            {
                return;
            }

            // This flag suppresses saving while stored states are being applied, so setting
            // IsExpanded here does not write the same value back.
            _isApplyingExpanderState = true;
            try
            {
                var isExpanded = UiStateManager.GetExpanderState(key, defaultExpanded);
                expander.IsExpanded = isExpanded;
                LogUiState("DWGExporter", $"APPLY {key}={isExpanded}; stateFile={UiStateManager.StateFilePath}");
            }
            finally
            {
                _isApplyingExpanderState = false;
            }
            // Handlers are removed before being added because this method runs twice per load.
            // Without this, each change would be saved twice.
            expander.Expanded -= OnTrackedExpanderStateChanged;
            expander.Collapsed -= OnTrackedExpanderStateChanged;
            expander.Tag = key;
            expander.Expanded += OnTrackedExpanderStateChanged;
            expander.Collapsed += OnTrackedExpanderStateChanged;
        }

        private void OnTrackedExpanderStateChanged(object sender, RoutedEventArgs e)
        {
            if (_isApplyingExpanderState)
            {
                return;
            }

            if (sender is System.Windows.Controls.Expander expander && expander.Tag is string key)
            {
                UiStateManager.SetExpanderState(key, expander.IsExpanded);
                LogUiState("DWGExporter", $"SAVE {key}={expander.IsExpanded}; stateFile={UiStateManager.StateFilePath}");
            }
        }

        private void SaveAllExpanderStates()
        {
            LogUiState("DWGExporter", "CLOSE SAVE ALL");
            SaveExpanderState(ExportLocationExpander, "DwgExporter.ExportLocation");
            SaveExpanderState(ExportOptionsExpander, "DwgExporter.ExportOptions");
        }

        private void SaveExpanderState(System.Windows.Controls.Expander expander, string key)
        {
            if (expander is null)
            {
                return;
            }

            UiStateManager.SetExpanderState(key, expander.IsExpanded);
            LogUiState("DWGExporter", $"SAVE {key}={expander.IsExpanded}; stateFile={UiStateManager.StateFilePath}");
        }

        private static void LogUiState(string windowName, string message)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(UiStateLogPath));
                File.AppendAllText(
                    UiStateLogPath,
                    $"{DateTime.Now:yyyy-MM-ddTHH:mm:ss.fff} {windowName} {message}{Environment.NewLine}");
            }
            catch
            {
            }
        }

        private static KeyValuePair<string, object> Pair(string key, object value)
        {
            return new KeyValuePair<string, object>(key, value);
        }

        private string GetFullTreePath(ModelItem mi)
        {
            // Walks up to the model root, then reverses. For example, "Model / Level 1 / Pipe".
            var parts = new List<string>();
            while (mi is not null)
            {
                parts.Add(mi.DisplayName);
                mi = mi.Parent;
            }

            parts.Reverse();
            return string.Join(" / ", parts);
        }

        private sealed class PathContext
        {
            public InwOaPath3 Path { get; set; }
            public string PathIdentity { get; set; } = string.Empty;
            public string FragmentSignature { get; set; } = string.Empty;
            public int FragmentCount { get; set; }
            public IReadOnlyList<string> NodeTokens { get; set; } = Array.Empty<string>();
        }

        private sealed class RootSelectionContext
        {
            public ModelItem RootItem { get; set; }
            public string RootIdentity { get; set; } = string.Empty;
            public string RootFullPath { get; set; } = string.Empty;
            public List<PathContext> Paths { get; } = new List<PathContext>();
        }

        private sealed class SelectionCandidate
        {
            public RootSelectionContext RootContext { get; set; }
            public ModelItem Item { get; set; }
            public string ItemIdentity { get; set; } = string.Empty;
            public string FullPath { get; set; } = string.Empty;
        }

        private sealed class SelectionExpansionResult
        {
            public List<SelectionCandidate> Candidates { get; } = new List<SelectionCandidate>();
            public int ExpandedDescendants { get; set; }
            public int GeometryBearingDescendants { get; set; }
            public int ZeroGeometryRoots { get; set; }
            public int DuplicateCandidates { get; set; }
        }

        /// <summary>
        /// The "Item" category "Name" property is checked first. Next comes any property whose name
        /// contains "name", skipping material categories and properties. The DisplayName is the
        /// last fallback, or "(unnamed)" when it is blank.
        /// </summary>
        private string GetItemDisplayName(ModelItem item)
        {
            if (item.PropertyCategories is not null)
            {
                foreach (var cat in item.PropertyCategories)
                {
                    if (cat.DisplayName.Equals("Item", StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (var p in cat.Properties)
                        {
                            if (p.DisplayName.Equals("Name", StringComparison.OrdinalIgnoreCase))
                            {
                                var value = p.Value?.ToDisplayString()?.Trim();
                                if (!string.IsNullOrWhiteSpace(value))
                                {
                                    return value;
                                }
                            }
                        }
                    }
                }

                // fallback (ignore Material.Name values)
                foreach (var cat in item.PropertyCategories)
                {
                    if (cat.DisplayName.IndexOf("material", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        continue;
                    }

                    foreach (var p in cat.Properties)
                    {
                        if (p.DisplayName.IndexOf("material", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            continue;
                        }

                        if (p.DisplayName.IndexOf("name", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            var value = p.Value?.ToDisplayString()?.Trim();
                            if (!string.IsNullOrWhiteSpace(value))
                            {
                                return value;
                            }
                        }
                    }
                }
            }

            return string.IsNullOrWhiteSpace(item.DisplayName) ? "(unnamed)" : item.DisplayName;
        }

        /// <summary>
        /// A generic or unnamed leaf takes its parent's name, looking only one level up.
        /// </summary>
        private string GetPreferredName(ModelItem leaf)
        {
            var displayName = GetItemDisplayName(leaf);
            if (IsGenericGeometryName(displayName) || displayName == "(unnamed)")
            {
                if (leaf.Parent is not null)
                {
                    return GetItemDisplayName(leaf.Parent);
                }
            }

            return displayName;
        }

        private static bool IsGenericGeometryName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return true;
            }

            var val = name.Trim();
            return val.Equals("mesh", StringComparison.OrdinalIgnoreCase) ||
                   val.Equals("solid", StringComparison.OrdinalIgnoreCase) ||
                   val.Equals("geometry", StringComparison.OrdinalIgnoreCase) ||
                   val.Equals("body", StringComparison.OrdinalIgnoreCase) ||
                   val.IndexOf("material", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   val.IndexOf("color", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void RefreshList()
        {
            if (_isWindowClosed)
            {
                return;
            }

            var uniqueSelectedCount = GetDisplayedSelectedCount();
            if (selectedCountText is not null)
                selectedCountText.Text = uniqueSelectedCount == 1
                    ? "1 item"
                    : $"{uniqueSelectedCount:n0} items";
            if (okButton is not null)
                okButton.IsEnabled = _selected.Count > 0 && !IsBusy;
        }

        /// <summary>
        /// Counts logical items rather than path instances. Several instances sharing a root and
        /// item key show as one.
        /// </summary>
        private int GetDisplayedSelectedCount()
        {
            if (_selected.Count == 0)
            {
                return 0;
            }

            return _selected
                .Select(item => string.IsNullOrWhiteSpace(item.LogicalSelectionKey)
                    ? item.SelectionKey
                    : item.LogicalSelectionKey)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
        }

        internal void RememberSuccessfulExport(string outputPath)
        {
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                return;
            }

            var folder = Path.GetDirectoryName(outputPath) ?? string.Empty;
            var fileName = Path.GetFileName(outputPath);
            AppConfigManager.Config.DwgExportOutputFolder = folder;
            AppConfigManager.Config.DwgExportFileName = fileName;
            AppConfigManager.Save();
            outputFolderTextBox.Text = folder;
            fileNameTextBox.Text = fileName;
        }

        /// <summary>
        /// Ignored until the constructor has applied saved settings. Setting IsChecked there raises
        /// Checked, which would otherwise save the value back immediately.
        /// </summary>
        private void CaptureExportOptions()
        {
            if (_isApplyingOutputSettings)
            {
                return;
            }

            AppConfigManager.Config.AppendToExistingDwgIfSamePath =
                addToExistingDwgCheckBox.IsChecked == true;
            AppConfigManager.Save();
        }

        private void OnDwgAppendChanged(object sender, RoutedEventArgs e)
        {
            CaptureExportOptions();
        }

        private void OnBrowseOutputFolder(object sender, RoutedEventArgs e)
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog();
            if (Directory.Exists(outputFolderTextBox.Text))
            {
                dialog.SelectedPath = outputFolderTextBox.Text;
            }

            // Topmost is turned off while a system dialog is open so the dialog is not hidden
            // behind this window. It is then restored, and the window reactivated.
            var topmost = Topmost;
            try
            {
                Topmost = false;
                // The WPF window handle is wrapped as a Forms owner so the folder dialog is modal
                // to this window. The handle is released afterwards, not destroyed.
                var owner = new System.Windows.Forms.NativeWindow();
                owner.AssignHandle(new WindowInteropHelper(this).EnsureHandle());
                try
                {
                    if (dialog.ShowDialog(owner) == System.Windows.Forms.DialogResult.OK)
                    {
                        outputFolderTextBox.Text = dialog.SelectedPath;
                    }
                }
                finally
                {
                    owner.ReleaseHandle();
                }
            }
            finally
            {
                Topmost = topmost;
                Activate();
            }
        }

        private void OnBrowseDwgFile(object sender, RoutedEventArgs e)
        {
            // In append mode the user must pick an existing file. Otherwise a save dialog with no
            // overwrite prompt is shown, because overwrite is confirmed later in
            // GetExportFilePath.
            FileDialog dialog = addToExistingDwgCheckBox.IsChecked == true
                ? new OpenFileDialog
                {
                    Title = "Select Existing DWG",
                    CheckFileExists = true,
                    Multiselect = false
                }
                : new SaveFileDialog
                {
                    Title = "Choose DWG File Name",
                    AddExtension = true,
                    DefaultExt = ".dwg",
                    OverwritePrompt = false
                };

            dialog.Filter = "DWG Files (*.dwg)|*.dwg";
            dialog.FileName = fileNameTextBox.Text.Trim();
            if (Directory.Exists(outputFolderTextBox.Text.Trim()))
            {
                dialog.InitialDirectory = outputFolderTextBox.Text.Trim();
            }

            var topmost = Topmost;
            try
            {
                Topmost = false;
                new WindowInteropHelper(this).EnsureHandle();
                if (dialog.ShowDialog(this) == true)
                {
                    outputFolderTextBox.Text = Path.GetDirectoryName(dialog.FileName) ?? string.Empty;
                    fileNameTextBox.Text = Path.GetFileName(dialog.FileName);
                }
            }
            finally
            {
                Topmost = topmost;
                Activate();
            }
        }

        private string GetExportFilePath()
        {
            // An empty folder opens the file picker first. Cancelling it aborts the export.
            if (string.IsNullOrWhiteSpace(outputFolderTextBox.Text))
            {
                OnBrowseDwgFile(this, new RoutedEventArgs());
                if (string.IsNullOrWhiteSpace(outputFolderTextBox.Text))
                {
                    return null;
                }
            }

            try
            {
                var folder = outputFolderTextBox.Text.Trim();
                var fileName = fileNameTextBox.Text.Trim();
                if (string.IsNullOrWhiteSpace(fileName) ||
                    fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    MessageDialog.Show(
                        "Enter a valid DWG filename.",
                        "DWG Exporter",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        this);
                    return null;
                }

                if (!fileName.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase))
                {
                    fileName += ".dwg";
                }

                // Relative folders are rejected and reported through the catch block below, so
                // output is never written relative to the host's working directory.
                if (!Path.IsPathRooted(folder))
                {
                    throw new ArgumentException("Choose a full output folder path.");
                }

                var fullPath = Path.GetFullPath(Path.Combine(folder, fileName));
                // An existing file is confirmed before overwrite, but only when append is off. In
                // append mode it is expected to exist.
                if (File.Exists(fullPath) && addToExistingDwgCheckBox.IsChecked != true)
                {
                    var overwrite = MessageBox.Show(
                        this,
                        $"Overwrite the existing DWG?\n\n{fullPath}",
                        "DWG Exporter",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);
                    if (overwrite != MessageBoxResult.Yes)
                    {
                        return null;
                    }
                }

                // The folder is created before returning, and the normalised name with ".dwg" is
                // shown back to the user.
                Directory.CreateDirectory(folder);
                fileNameTextBox.Text = fileName;
                return fullPath;
            }
            catch (Exception ex)
            {
                MessageDialog.Show(
                    "Unable to use this DWG destination:\n" + ex.Message,
                    "DWG Exporter",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    this);
                return null;
            }
        }

        private void OnSourceInitialized(object sender, EventArgs e)
        {
            _hwndSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            _hwndSource?.AddHook(WndProc);
        }

        private void OnWindowPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // A PreviewTextInput that repeats the character just inserted by
            // OnWindowPreviewKeyDown is dropped. Any other text passes through. The pending value
            // is cleared either way, so only the first following input event can be matched.
            if (!string.IsNullOrEmpty(_pendingTypedText) && e.Text == _pendingTypedText)
            {
                e.Handled = true;
            }

            _pendingTypedText = string.Empty;
        }

        private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The pending text is reset on every key down. A key that is not mapped to a character
            // therefore never leaves a stale value that could suppress later real input.
            _pendingTypedText = string.Empty;
            if (e.Handled || !TryGetFocusedEditableTextBox(out var textBox))
            {
                return;
            }

            if (!TryGetTypedCharacter(e, out var text))
            {
                return;
            }

            // Typed text is inserted by hand at the caret, replacing any selected text, and the
            // key is marked handled. The same string is kept in _pendingTypedText so that the
            // TextInput event WPF may still raise for this key is swallowed, and the character is
            // not inserted twice.
            var caretIndex = textBox.SelectionStart;
            textBox.SelectedText = text;
            textBox.CaretIndex = caretIndex + text.Length;
            _pendingTypedText = text;
            e.Handled = true;
        }

        private bool TryGetFocusedEditableTextBox(out System.Windows.Controls.TextBox textBox)
        {
            textBox = Keyboard.FocusedElement as System.Windows.Controls.TextBox
                ?? FocusManager.GetFocusedElement(this) as System.Windows.Controls.TextBox;
            // Manual key handling applies only to the folder and file-name boxes, and only while
            // no export is running and the box is enabled and writable. Any other focused control
            // keeps default input.
            return !_isExportProcessing
                && (ReferenceEquals(textBox, fileNameTextBox) || ReferenceEquals(textBox, outputFolderTextBox))
                && textBox.IsEnabled
                && !textBox.IsReadOnly;
        }

        private static bool TryGetTypedCharacter(KeyEventArgs e, out string text)
        {
            text = string.Empty;
            var modifiers = Keyboard.Modifiers;
            var shift = (modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
            // Alt, Ctrl and Windows chords are left to normal handling, so shortcuts such as
            // Ctrl+C or Ctrl+V still work in the text boxes.
            if ((modifiers & (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Windows)) != ModifierKeys.None)
            {
                return false;
            }

            // When Alt or F10 is involved WPF reports Key.System and puts the real key in
            // SystemKey. Key.System is read through to that real key.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key >= Key.A && key <= Key.Z)
            {
                var letter = (char)('A' + ((int)key - (int)Key.A));
                // Shift and Caps Lock cancel each other out. For example, Shift+A with Caps Lock
                // on gives "a", and A alone with Caps Lock on gives "A".
                var capitalized = shift ^ Keyboard.IsKeyToggled(Key.CapsLock);
                text = capitalized ? letter.ToString() : char.ToLowerInvariant(letter).ToString();
                return true;
            }

            if (key >= Key.D0 && key <= Key.D9)
            {
                const string numbers = "0123456789";
                // Symbols are indexed by digit key, assuming the shifted number row of a US
                // layout. D0 maps to ")", D1 to "!", and so on up to D9, which maps to "(".
                const string symbols = ")!@#$%^&*(";
                var index = (int)key - (int)Key.D0;
                text = shift ? symbols[index].ToString() : numbers[index].ToString();
                return true;
            }

            if (key >= Key.NumPad0 && key <= Key.NumPad9)
            {
                text = ((char)('0' + ((int)key - (int)Key.NumPad0))).ToString();
                return true;
            }

            switch (key)
            {
                case Key.Space:
                    text = " ";
                    return true;
                case Key.Subtract:
                case Key.OemMinus:
                    // Only the main-row minus key gives "_" with Shift. The numeric keypad
                    // Subtract key always gives "-".
                    text = shift && key == Key.OemMinus ? "_" : "-";
                    return true;
                case Key.OemPlus:
                    text = shift ? "+" : "=";
                    return true;
                case Key.Add:
                    text = "+";
                    return true;
                case Key.Decimal:
                case Key.OemPeriod:
                    text = ".";
                    return true;
                case Key.OemComma:
                    text = shift ? "<" : ",";
                    return true;
                case Key.OemQuestion:
                    text = shift ? "?" : "/";
                    return true;
                case Key.OemSemicolon:
                    text = shift ? ":" : ";";
                    return true;
                case Key.OemQuotes:
                    text = shift ? "\"" : "'";
                    return true;
                case Key.OemOpenBrackets:
                    text = shift ? "{" : "[";
                    return true;
                case Key.OemCloseBrackets:
                    text = shift ? "}" : "]";
                    return true;
                case Key.OemPipe:
                    text = shift ? "|" : "\\";
                    return true;
                case Key.OemTilde:
                    text = shift ? "~" : "`";
                    return true;
                default:
                    return false;
            }
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Message 0x0087 is WM_GETDLGCODE; returning 0x8F (DLGC_WANTARROWS | DLGC_WANTTAB |
            // DLGC_WANTALLKEYS | DLGC_HASSETSEL | DLGC_WANTCHARS) asks the host to pass every key
            // to this window while one of the two path boxes has focus. Without it the hosting
            // application can take the keystrokes before WPF sees them.
            if (msg == 0x0087 && TryGetFocusedEditableTextBox(out _))
            {
                handled = true;
                return new IntPtr(0x8F);
            }

            return IntPtr.Zero;
        }
    }
}
