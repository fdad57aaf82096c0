/*
 * Drives a WPF window that collects Navisworks model items into an IFC export list. It keeps the
 * output folder, file name and option check boxes in a persisted settings object, and passes the
 * list to subscribers of ExportConfirmed when the user confirms. Picks in the Navisworks document
 * flow through OnSelectionChanged, which turns each picked path into a de-duplicated list entry
 * and then clears the document selection. The _isSelectionProcessing and _isExportProcessing flags
 * gate both selection handling and the OK button, and FinishExportState ends export state. The
 * window also reports progress through IProgressReporter, remembers its placement and expander
 * states, and fits its height to its content inside the screen work area.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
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
    /// <summary>
    /// IfcExporterWindow.xaml 的交互逻辑
    /// </summary>
    public partial class IfcExporterWindow : Window, IProgressReporter
    {
        /// <summary>
        /// Export list in pick order. OnSelectionChanged only ever adds entries here, and OnOK
        /// passes a copy of it to the event.
        /// </summary>
        private readonly ObservableCollection<IfcSelectionItem> _selected = new ObservableCollection<IfcSelectionItem>();
        /// <summary>
        /// Keys of every entry already in _selected, compared without regard to case. A false
        /// return from Add is the duplicate test, so a path picked again is skipped.
        /// </summary>
        private readonly HashSet<string> _selectionKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds defaults until OnLoaded replaces it with the loaded settings, which is why
        /// _settingsLoaded guards the saves on close and on check-box changes.
        /// </summary>
        private IfcExporterSettings _settings = new IfcExporterSettings();
        /// <summary>
        /// Set first in OnClosed so that late selection events and progress reports stop touching
        /// the controls of a closed window.
        /// </summary>
        private bool _isWindowClosed;
        /// <summary>
        /// True while ApplySettingsToControls writes the check boxes, so the change events this
        /// raises do not save half-applied settings.
        /// </summary>
        private bool _isApplyingSettings;
        /// <summary>
        /// Suppresses OnTrackedExpanderStateChanged while a stored expander state is being
        /// restored.
        /// </summary>
        private bool _isApplyingExpanderState;
        /// <summary>
        /// Keeps AdjustWindowHeightToContent from running again while it is already resizing the
        /// window.
        /// </summary>
        private bool _isAdjustingWindowLayout;
        /// <summary>
        /// True while OnSelectionChanged resolves a batch. Further Changed events are dropped and
        /// OK is disabled until the batch ends.
        /// </summary>
        private bool _isSelectionProcessing;
        /// <summary>
        /// Set when OnOK raises ExportConfirmed and cleared only by FinishExportState. While it is
        /// set, new picks are ignored and OK stays disabled.
        /// </summary>
        private bool _isExportProcessing;
        /// <summary>
        /// Becomes true only after the loaded settings have been applied to the controls. OnClosed
        /// and OnQuickSettingChanged skip saving before that, so controls not yet filled from
        /// stored settings are not written back.
        /// </summary>
        private bool _settingsLoaded;
        /// <summary>
        /// Selection resolution that was in effect before OnLoaded changed it. It stays null if
        /// OnLoaded never ran, and then OnClosed leaves the resolution alone.
        /// </summary>
        private int? _previousResolution;
        /// <summary>
        /// Kept so that OnClosed can remove the WndProc hook from the same source it was added to.
        /// </summary>
        private HwndSource _hwndSource;

        /// <summary>
        /// Raised by OnOK with a copy of the list and the combined output path. The window stays in
        /// export state until FinishExportState is called.
        /// </summary>
        internal event EventHandler<IfcExportConfirmedEventArgs> ExportConfirmed;

        /// <summary>
        /// Clamps the size before showing and wires the lifecycle, key and message-hook handlers.
        /// It also puts the status texts and progress bar into their idle state; settings are
        /// loaded later, in OnLoaded.
        /// </summary>
        public IfcExporterWindow()
        {
            InitializeComponent();
            ClampWindowToWorkArea();
            Loaded += OnLoaded;
            Closed += OnClosed;
            SourceInitialized += OnSourceInitialized;
            PreviewKeyDown += OnWindowPreviewKeyDown;
            selectionStatusText.Text = "Pick whole model items in Navisworks to build the IFC export list.";
            SetEmbeddedProgress("Ready to export.", "Pick items in Navisworks to start the export list.", 0, 100);
            RefreshList();
        }

        /// <summary>
        /// Hands out the result of IfcExporterSettingsManager.Clone rather than the field itself.
        /// </summary>
        internal IfcExporterSettings CurrentSettings => IfcExporterSettingsManager.Clone(_settings);

        /// <summary>
        /// Stores the folder and file name of a finished export as the new defaults, turns both on,
        /// mirrors them into the text boxes and saves at once. For example, out\a.ifc sets the
        /// folder to out and the name to a.ifc, and each part is skipped when it is blank.
        /// </summary>
        internal void RememberSuccessfulExport(string outputPath)
        {
            // A blank path changes nothing and saves nothing.
            if (string.IsNullOrWhiteSpace(outputPath))
                return;

            string folderPath = Path.GetDirectoryName(outputPath);
            string fileName = Path.GetFileName(outputPath);

            if (!string.IsNullOrWhiteSpace(folderPath))
            {
                _settings.DefaultExportPath = folderPath;
                _settings.EnableDefaultExportPath = true;
                outputFolderTextBox.Text = folderPath;
            }

            if (!string.IsNullOrWhiteSpace(fileName))
            {
                _settings.StandardFilename = fileName;
                _settings.UseStandardFilename = true;
                fileNameTextBox.Text = fileName;
            }

            IfcExporterSettingsManager.Save(_settings);
        }

        /// <summary>
        /// Keeps the current detail text when none is given. Because no counts are passed,
        /// SetEmbeddedProgress resets the bar to 0 of 100. The window then gets a chance to
        /// repaint.
        /// </summary>
        public void UpdateStatus(string statusMessage, string detailMessage = null)
        {
            SetEmbeddedProgress(statusMessage, detailMessage ?? progressDetailText.Text, null, null);
            PumpPendingWindowMessages();
        }

        /// <summary>
        /// With counts, the bar shows current out of total. For example, current 30 and total 120
        /// set Maximum to 120 and Value to 30.
        /// </summary>
        public void UpdateProgress(string statusMessage, double? current, double? total, string detailMessage = null)
        {
            SetEmbeddedProgress(statusMessage, detailMessage ?? progressDetailText.Text, current, total);
            PumpPendingWindowMessages();
        }

        /// <summary>
        /// Loads settings before any control is filled, restores placement, then fills the
        /// controls. Only after that is the window marked as loaded, so the check-box events raised
        /// while filling cause no save.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _settings = IfcExporterSettingsManager.Load();
            RestoreWindowPlacement();
            ApplySettingsToControls();
            _settingsLoaded = true;
            // Expander states are applied now and again at idle priority, together with the height
            // fit, once layout has settled.
            RegisterAllExpanderStates();

            // Saves the current resolution so that OnClosed can restore it, then sets a fixed
            // value for as long as the window is open.
            _previousResolution = SelectionResolutionHelper.GetSelectionResolution();
            SelectionResolutionHelper.SetSelectionResolution(5);

            Document document = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (document != null)
            {
                // Picks made in the document that is active at load time feed the list from here
                // on.
                document.CurrentSelection.Changed += OnSelectionChanged;

                // Items already selected when the window opens are processed once the dispatcher
                // is idle, after the window has rendered.
                if (document.CurrentSelection.SelectedItems.Count > 0)
                    Dispatcher.BeginInvoke(new Action(() => OnSelectionChanged(this, EventArgs.Empty)), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }

            // Runs at idle priority so that the expanders and content are laid out before the
            // height is measured.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                RegisterAllExpanderStates();
                AdjustWindowHeightToContent();
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// A window handle exists only from SourceInitialized on, so the message hook is attached
        /// here rather than in the constructor.
        /// </summary>
        private void OnSourceInitialized(object sender, EventArgs e)
        {
            _hwndSource = PresentationSource.FromVisual(this) as HwndSource;
            _hwndSource?.AddHook(WndProc);
        }

        /// <summary>
        /// The order matters. The closed flag first stops further UI updates, then the hook and
        /// selection handler are detached and the earlier selection resolution is restored.
        /// Settings are captured and saved last, and only when they were loaded.
        /// </summary>
        private void OnClosed(object sender, EventArgs e)
        {
            _isWindowClosed = true;
            SaveAllExpanderStates();

            if (_hwndSource != null)
            {
                _hwndSource.RemoveHook(WndProc);
                _hwndSource = null;
            }

            Document document = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (document != null)
                document.CurrentSelection.Changed -= OnSelectionChanged;

            if (_previousResolution.HasValue)
                SelectionResolutionHelper.SetSelectionResolution(_previousResolution.Value);

            if (!_settingsLoaded)
                return;

            CaptureCurrentSettings();

            // Placement is written only when remembering is on; otherwise the stored values keep
            // whatever they held.
            if (_settings.RememberWindowPlacement)
            {
                _settings.ExporterWindowLeft = Left;
                _settings.ExporterWindowTop = Top;
                _settings.ExporterWindowWidth = Width;
                _settings.ExporterWindowHeight = Height;
            }

            IfcExporterSettingsManager.Save(_settings);
        }

        /// <summary>
        /// Fills the controls from settings with _isApplyingSettings set, so OnQuickSettingChanged
        /// ignores the check-box events this raises. The flag is cleared in finally even if a write
        /// throws.
        /// </summary>
        private void ApplySettingsToControls()
        {
            _isApplyingSettings = true;

            try
            {
                exportPropertiesCheckBox.IsChecked = _settings.ExportProperties;
                exportColorsCheckBox.IsChecked = _settings.ExportColors;
                preserveCoordinatesCheckBox.IsChecked = _settings.PreserveModelCoordinates;
                addToExistingIfcCheckBox.IsChecked = _settings.AppendToExistingIfcIfSamePath;

                // The folder box is left unchanged unless a default path is turned on and is not
                // blank.
                if (_settings.EnableDefaultExportPath && !string.IsNullOrWhiteSpace(_settings.DefaultExportPath))
                    outputFolderTextBox.Text = _settings.DefaultExportPath;

                // The name falls back to Default.ifc when the standard name is off or blank.
                // Otherwise .ifc is added if it is missing, so Plan becomes Plan.ifc.
                string sanitizedFileName = _settings.UseStandardFilename
                    ? EnsureIfcExtension(_settings.StandardFilename)
                    : string.Empty;

                fileNameTextBox.Text = string.IsNullOrWhiteSpace(sanitizedFileName)
                    ? "Default.ifc"
                    : sanitizedFileName;
            }
            finally
            {
                _isApplyingSettings = false;
            }
        }

        /// <summary>
        /// An indeterminate (null) check box counts as checked for the first three options, which
        /// use != false, but as unchecked for appending, which uses == true.
        /// </summary>
        private void CaptureQuickSettings()
        {
            _settings.ExportProperties = exportPropertiesCheckBox.IsChecked != false;
            _settings.ExportColors = exportColorsCheckBox.IsChecked != false;
            _settings.PreserveModelCoordinates = preserveCoordinatesCheckBox.IsChecked != false;
            _settings.AppendToExistingIfcIfSamePath = addToExistingIfcCheckBox.IsChecked == true;
        }

        /// <summary>
        /// Writes all control values into _settings without saving; callers save afterwards. Each
        /// enable flag follows whether its trimmed text is non-empty, so clearing a box turns that
        /// default off.
        /// </summary>
        private void CaptureCurrentSettings()
        {
            CaptureQuickSettings();

            string folderPath = outputFolderTextBox.Text.Trim();
            _settings.DefaultExportPath = folderPath;
            _settings.EnableDefaultExportPath = folderPath.Length > 0;

            string sanitizedFileName = EnsureIfcExtension(fileNameTextBox.Text.Trim());
            _settings.StandardFilename = sanitizedFileName;
            _settings.UseStandardFilename = sanitizedFileName.Length > 0;
        }

        /// <summary>
        /// Contains no await, so it runs to completion on the calling thread.
        /// _isSelectionProcessing drops any Changed event that arrives while a batch is being
        /// resolved.
        /// </summary>
        private async void OnSelectionChanged(object sender, EventArgs e)
        {
            // Ignored after the window closes, during an export, or while an earlier batch is
            // still being resolved.
            if (_isWindowClosed || _isExportProcessing || _isSelectionProcessing)
                return;

            Document document = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (document == null)
                return;

            var selectedItems = document.CurrentSelection.SelectedItems;
            var selectedRoots = selectedItems.ToList();
            // An empty selection only refreshes the count, the status text and the OK state.
            if (selectedRoots.Count == 0)
            {
                RefreshList();
                return;
            }

            _isSelectionProcessing = true;

            try
            {
                selectionStatusText.Text = $"Reading {selectedRoots.Count:n0} selected item(s)...";
                SetEmbeddedProgress("Resolving selected items...", $"Preparing {selectedRoots.Count:n0} selected root item(s).", 5, 100);

                int added = 0;
                // The selected roots are copied into a ModelItemCollection for the path-context
                // lookup.
                var pathResolutionRoots = new ModelItemCollection();
                foreach (ModelItem root in selectedItems)
                    pathResolutionRoots.Add(root);

                // The first strategy makes one list entry per path context found for the
                // selection. When no contexts come back, the else branch makes one entry per
                // selected root instead.
                var exactPathContexts = IfcSelectionUtilities.GetPathContexts(pathResolutionRoots);
                if (exactPathContexts.Count > 0)
                {
                    int pathOrdinal = 0;

                    foreach (IfcPathContext pathContext in exactPathContexts)
                    {
                        // Ordinals count every returned context, including the ones skipped below,
                        // so the kept entries can have gaps such as 1, 3, 4.
                        pathOrdinal++;
                        pathContext.PathOrdinal = pathOrdinal;

                        ModelItem modelItem = ComApiBridge.ToModelItem(pathContext.Path);
                        // Paths that do not map back to a model item, or that have no geometry
                        // beneath them, are skipped.
                        if (modelItem == null || !IfcSelectionUtilities.HasGeometryBelow(modelItem))
                            continue;

                        string modelItemIdentity = IfcSelectionUtilities.GetModelItemIdentity(modelItem);
                        string fullTreePath = IfcSelectionUtilities.GetFullTreePath(modelItem);
                        // The key joins only the non-blank parts with "|", so a missing part
                        // shifts the rest left rather than leaving an empty slot. For example,
                        // identity "A", a blank path identity, bbox "B" and a blank fragment give
                        // "A|B". The ordinal is left out, so the same path picked again at a
                        // different position keeps its key.
                        string selectionKey = string.Join(
                            "|",
                            new[]
                            {
                                modelItemIdentity,
                                pathContext.PathIdentity,
                                IfcSelectionUtilities.GetBoundingBoxSignature(modelItem),
                                pathContext.FragmentSignature
                            }.Where(part => !string.IsNullOrWhiteSpace(part)));

                        // Add returns false for a key already present from any earlier pick, so
                        // re-picking the same path adds nothing.
                        if (!_selectionKeys.Add(selectionKey))
                            continue;

                        _selected.Add(new IfcSelectionItem(
                            modelItem,
                            modelItemIdentity,
                            fullTreePath,
                            IfcSelectionUtilities.GetPreferredName(modelItem),
                            IfcSelectionUtilities.GetSourceModelName(modelItem),
                            new[] { pathContext },
                            selectionKey));
                        added++;
                    }
                }
                else
                {
                    // The fallback keys on the item identity alone, so each root gives one entry
                    // holding all of its exact path contexts, numbered from 1.
                    foreach (ModelItem root in selectedRoots)
                    {
                        if (!IfcSelectionUtilities.HasGeometryBelow(root))
                            continue;

                        var modelItemIdentity = IfcSelectionUtilities.GetModelItemIdentity(root);
                        var fullTreePath = IfcSelectionUtilities.GetFullTreePath(root);
                        var selectionKey = modelItemIdentity;
                        if (!_selectionKeys.Add(selectionKey))
                            continue;

                        var pathContexts = IfcSelectionUtilities.GetExactPathContexts(root);
                        for (int i = 0; i < pathContexts.Count; i++)
                            pathContexts[i].PathOrdinal = i + 1;

                        _selected.Add(new IfcSelectionItem(
                            root,
                            modelItemIdentity,
                            fullTreePath,
                            IfcSelectionUtilities.GetPreferredName(root),
                            IfcSelectionUtilities.GetSourceModelName(root),
                            pathContexts,
                            selectionKey));
                        added++;
                    }
                }

                // The picked items now live in the list, so the document selection is cleared and
                // the next pick holds only new items.
                document.CurrentSelection.Clear();

                selectionStatusText.Text = added > 0
                    ? $"Added {added:n0} item(s)."
                    : $"No new exportable items were added. Total selected: {_selected.Count:n0}.";
                SetEmbeddedProgress(
                    "Selected items resolved.",
                    _selected.Count > 0
                        ? "Review the list, adjust the output path, and export when you are ready."
                        : "Pick whole items in Navisworks to populate the export list.",
                    100,
                    100);
                RefreshList();
            }
            finally
            {
                // RefreshList runs again after the flag is cleared. This restores the idle status
                // text and re-enables OK, which the earlier call could not do while the flag was
                // still set.
                _isSelectionProcessing = false;
                RefreshList();
            }
        }

        /// <summary>
        /// Starts the folder browser in the current folder only when that folder exists; cancelling
        /// leaves the box unchanged.
        /// </summary>
        private void OnBrowseOutputFolder(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (!string.IsNullOrWhiteSpace(outputFolderTextBox.Text) && Directory.Exists(outputFolderTextBox.Text))
                    dialog.SelectedPath = outputFolderTextBox.Text;

                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    outputFolderTextBox.Text = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// With append on, an existing file must be chosen. Otherwise a save dialog picks a name
        /// with its overwrite prompt off, and OnOK handles the existing-file case.
        /// </summary>
        private void OnBrowseIfcFile(object sender, RoutedEventArgs e)
        {
            string initialFolder = outputFolderTextBox.Text.Trim();
            string initialFileName = EnsureIfcExtension(fileNameTextBox.Text.Trim());

            if (addToExistingIfcCheckBox.IsChecked == true)
            {
                var openDialog = new OpenFileDialog
                {
                    Title = "Select Existing IFC",
                    Filter = "IFC Files (*.ifc)|*.ifc|All Files (*.*)|*.*",
                    CheckFileExists = true,
                    Multiselect = false,
                    FileName = initialFileName
                };

                if (!string.IsNullOrWhiteSpace(initialFolder) && Directory.Exists(initialFolder))
                    openDialog.InitialDirectory = initialFolder;

                if (openDialog.ShowDialog(this) == true)
                {
                    // Either dialog splits the chosen path back into the folder and name boxes.
                    outputFolderTextBox.Text = Path.GetDirectoryName(openDialog.FileName) ?? initialFolder;
                    fileNameTextBox.Text = Path.GetFileName(openDialog.FileName);
                }

                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "Choose IFC File Name",
                Filter = "IFC Files (*.ifc)|*.ifc|All Files (*.*)|*.*",
                AddExtension = true,
                DefaultExt = ".ifc",
                OverwritePrompt = false,
                FileName = string.IsNullOrWhiteSpace(initialFileName) ? "Default.ifc" : initialFileName
            };

            if (!string.IsNullOrWhiteSpace(initialFolder) && Directory.Exists(initialFolder))
                dialog.InitialDirectory = initialFolder;

            if (dialog.ShowDialog(this) == true)
            {
                outputFolderTextBox.Text = Path.GetDirectoryName(dialog.FileName) ?? initialFolder;
                fileNameTextBox.Text = Path.GetFileName(dialog.FileName);
            }
        }

        /// <summary>
        /// Each option check box saves at once, but not while settings are being applied or before
        /// they are loaded.
        /// </summary>
        private void OnQuickSettingChanged(object sender, RoutedEventArgs e)
        {
            if (_isApplyingSettings || !_settingsLoaded)
                return;

            CaptureQuickSettings();
            IfcExporterSettingsManager.Save(_settings);
        }

        /// <summary>
        /// Validates in this order: a non-empty list, a folder, a valid .ifc name, and a folder
        /// that can be created. Each failure shows a message and stops.
        /// </summary>
        private void OnOK(object sender, RoutedEventArgs e)
        {
            if (_selected.Count == 0)
            {
                MessageDialog.Show(
                    "Select at least one whole model item before exporting IFC.",
                    "IFC Exporter",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    this);
                return;
            }

            string outputFolder = outputFolderTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(outputFolder))
            {
                MessageDialog.Show(
                    "Choose an export folder before starting the IFC export.",
                    "IFC Exporter",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    this);
                return;
            }

            string fileName = EnsureIfcExtension(fileNameTextBox.Text.Trim());
            // EnsureIfcExtension runs first, so the name that is checked is the one used. Any
            // invalid file-name character, such as a slash, rejects it.
            if (string.IsNullOrWhiteSpace(fileName) || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                MessageDialog.Show(
                    "Enter a valid IFC filename.",
                    "IFC Exporter",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    this);
                return;
            }

            try
            {
                // CreateDirectory does nothing for an existing folder and throws for an unusable
                // one, which the catch reports.
                Directory.CreateDirectory(outputFolder);
            }
            catch (Exception ex)
            {
                MessageDialog.Show(
                    "Unable to use this IFC export folder:\n" + ex.Message,
                    "IFC Exporter",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    this);
                return;
            }

            string outputPath = Path.Combine(outputFolder, fileName);

            bool appendToExistingIfc = addToExistingIfcCheckBox.IsChecked == true;
            // Asks before overwriting only when the file exists, append is off and the setting
            // requires confirmation. With that setting off, the export goes ahead without asking.
            if (File.Exists(outputPath) && !appendToExistingIfc && _settings.OverwriteExistingIfcAfterConfirmation)
            {
                MessageBoxResult overwriteChoice = MessageBox.Show(
                    this,
                    $"Overwrite the existing IFC?\n\n{outputPath}",
                    "IFC Exporter",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (overwriteChoice != MessageBoxResult.Yes)
                    return;
            }

            // Settings are captured and saved before the event is raised, so the chosen path is
            // stored whatever the export then does.
            CaptureCurrentSettings();
            IfcExporterSettingsManager.Save(_settings);

            // Export state disables OK and blocks new picks until FinishExportState. The event
            // receives a copy of the list, so later additions to _selected do not reach it.
            _isExportProcessing = true;
            RefreshList();
            ExportConfirmed?.Invoke(this, new IfcExportConfirmedEventArgs(_selected.ToList(), outputPath));
        }

        /// <summary>
        /// Leaves export state and re-enables OK when the list is not empty.
        /// </summary>
        public void FinishExportState()
        {
            _isExportProcessing = false;
            RefreshList();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnMinimizeWindow(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Double clicks are ignored, so DragMove is called only for a single press with the left
        /// button still down.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
                return;

            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        /// <summary>
        /// Null or blank input gives an empty string. Otherwise .ifc is appended unless the name
        /// already ends with it in any case, so Model.IFC stays as it is and Model.ifc.bak becomes
        /// Model.ifc.bak.ifc.
        /// </summary>
        private static string EnsureIfcExtension(string fileName)
        {
            string safeFileName = fileName ?? string.Empty;
            if (string.IsNullOrWhiteSpace(safeFileName))
                return string.Empty;

            if (!safeFileName.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase))
                safeFileName += ".ifc";

            return safeFileName;
        }

        /// <summary>
        /// Updates the count text, the status text when idle, and the OK state. With the n0 format
        /// in an English culture, 1 gives "1 item" and 1500 gives "1,500 items".
        /// </summary>
        private void RefreshList()
        {
            selectedCountText.Text = _selected.Count == 1
                ? "1 item"
                : $"{_selected.Count:n0} items";

            if (!_isExportProcessing && !_isSelectionProcessing)
            {
                selectionStatusText.Text = _selected.Count > 0
                    ? "Selections update live as you pick in Navisworks."
                    : "Pick items in Navisworks to build the export list.";
            }

            okButton.IsEnabled = !_isExportProcessing && !_isSelectionProcessing && _selected.Count > 0;
        }

        /// <summary>
        /// Does nothing after the window closes. A blank status shows "Working..." and a blank
        /// detail clears the detail text. Without a positive total the bar resets to 0 of 100.
        /// </summary>
        private void SetEmbeddedProgress(string statusMessage, string detailMessage, double? current, double? total)
        {
            if (_isWindowClosed)
                return;

            progressStatusText.Text = string.IsNullOrWhiteSpace(statusMessage)
                ? "Working..."
                : statusMessage.Trim();

            progressDetailText.Text = string.IsNullOrWhiteSpace(detailMessage)
                ? string.Empty
                : detailMessage.Trim();

            if (current == null || total == null || total.Value <= 0)
            {
                progressBar.Maximum = 100;
                progressBar.Value = 0;
                return;
            }

            // The value is clamped into range, so current 150 of total 100 shows a full bar and -5
            // shows an empty one. A total of 0.5 becomes a Maximum of 1.
            progressBar.Maximum = Math.Max(total.Value, 1);
            progressBar.Value = Math.Max(0, Math.Min(current.Value, progressBar.Maximum));
        }

        /// <summary>
        /// Runs a nested dispatcher loop that a Background-priority callback ends, so queued work
        /// of higher priority, such as rendering and input, runs first. Calls from other threads
        /// return at once, because PushFrame needs the dispatcher thread.
        /// </summary>
        private void PumpPendingWindowMessages()
        {
            if (!Dispatcher.CheckAccess())
                return;

            try
            {
                var frame = new System.Windows.Threading.DispatcherFrame();
                Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Background,
                    new Action(() => frame.Continue = false));
                System.Windows.Threading.Dispatcher.PushFrame(frame);
            }
            catch
            {
                // Best effort only.
            }
        }

        /// <summary>
        /// Caps the size at the work area less 80 on each axis, but never below 540 by 460. On a
        /// 1280 by 720 work area the caps are 1200 by 640.
        /// </summary>
        private void ClampWindowToWorkArea()
        {
            Rect workArea = SystemParameters.WorkArea;
            MaxWidth = Math.Max(540, workArea.Width - 80);
            MaxHeight = Math.Max(460, workArea.Height - 80);

            if (Width > MaxWidth)
                Width = MaxWidth;

            if (Height > MaxHeight)
                Height = MaxHeight;
        }

        /// <summary>
        /// A saved width or height below the minimum is ignored, and larger values are capped by
        /// the clamp. Left and top are applied as stored, and AdjustWindowHeightToContent later
        /// moves the window back inside the work area.
        /// </summary>
        private void RestoreWindowPlacement()
        {
            ClampWindowToWorkArea();

            if (!_settings.RememberWindowPlacement)
                return;

            if (_settings.ExporterWindowWidth.HasValue &&
                _settings.ExporterWindowWidth.Value >= MinWidth)
            {
                Width = Math.Min(_settings.ExporterWindowWidth.Value, MaxWidth);
            }

            if (_settings.ExporterWindowHeight.HasValue &&
                _settings.ExporterWindowHeight.Value >= MinHeight)
            {
                Height = Math.Min(_settings.ExporterWindowHeight.Value, MaxHeight);
            }

            if (_settings.ExporterWindowLeft.HasValue)
                Left = _settings.ExporterWindowLeft.Value;

            if (_settings.ExporterWindowTop.HasValue)
                Top = _settings.ExporterWindowTop.Value;
        }

        private void RegisterAllExpanderStates()
        {
            RegisterExpanderState(ExportLocationExpander, "IfcExporter.ExportLocation", defaultExpanded: true);
            RegisterExpanderState(ExportOptionsExpander, "IfcExporter.ExportOptions", defaultExpanded: false);
        }

        /// <summary>
        /// Restores the stored state with the guard flag set, so the change events raised by
        /// setting IsExpanded are not saved back. The key goes into Tag for the handler.
        /// </summary>
        private void RegisterExpanderState(Expander expander, string key, bool defaultExpanded)
        {
            _isApplyingExpanderState = true;
            try
            {
                expander.IsExpanded = UiStateManager.GetExpanderState(key, defaultExpanded);
            }
            finally
            {
                _isApplyingExpanderState = false;
            }

            expander.Tag = key;
            // Handlers are removed before being added, so registering twice, as OnLoaded does,
            // leaves a single subscription per event.
            expander.Expanded -= OnTrackedExpanderStateChanged;
            expander.Collapsed -= OnTrackedExpanderStateChanged;
            expander.Expanded += OnTrackedExpanderStateChanged;
            expander.Collapsed += OnTrackedExpanderStateChanged;
        }

        /// <summary>
        /// Saves the new state under the key held in Tag, then refits the window height at Loaded
        /// priority, after layout has run.
        /// </summary>
        private void OnTrackedExpanderStateChanged(object sender, RoutedEventArgs e)
        {
            if (_isApplyingExpanderState)
                return;

            if (sender is Expander expander && expander.Tag is string key)
            {
                UiStateManager.SetExpanderState(key, expander.IsExpanded);
                Dispatcher.BeginInvoke(
                    new Action(AdjustWindowHeightToContent),
                    System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }

        /// <summary>
        /// Saves both states on close under the same keys used at registration.
        /// </summary>
        private void SaveAllExpanderStates()
        {
            UiStateManager.SetExpanderState("IfcExporter.ExportLocation", ExportLocationExpander.IsExpanded);
            UiStateManager.SetExpanderState("IfcExporter.ExportOptions", ExportOptionsExpander.IsExpanded);
        }

        /// <summary>
        /// Fits the window height to its content within the work area. It is skipped before load,
        /// while minimized or maximized, or when already running, and any exception is swallowed.
        /// </summary>
        private void AdjustWindowHeightToContent()
        {
            if (_isAdjustingWindowLayout || !IsLoaded || WindowState != WindowState.Normal)
                return;

            try
            {
                _isAdjustingWindowLayout = true;

                UpdateLayout();

                Rect workArea = SystemParameters.WorkArea;
                MaxWidth = Math.Max(MinWidth, workArea.Width - 80);
                // Unlike ClampWindowToWorkArea, the floor here is the window's own minimum size
                // rather than 540 by 460.
                MaxHeight = Math.Max(MinHeight, workArea.Height - 80);

                double titleHeight = titleBarBorder.ActualHeight > 0 ? titleBarBorder.ActualHeight : titleBarBorder.MinHeight;
                double footerHeight = footerBorder.ActualHeight > 0 ? footerBorder.ActualHeight : footerBorder.MinHeight;
                double verticalMargins = contentScrollViewer.Margin.Top + contentScrollViewer.Margin.Bottom;
                // The chrome is title, footer and scroll margins plus 40, and the scroll viewer
                // gets the rest but at least 120. For example, MaxHeight 640 with title 32, footer
                // 48 and margins 16 leaves 640 - 136 = 504.
                double outerChrome = titleHeight + footerHeight + verticalMargins + 40;
                contentScrollViewer.MaxHeight = Math.Max(120, MaxHeight - outerChrome);

                double availableWidth = Math.Max(MinWidth, ActualWidth > 0 ? ActualWidth : Width);
                double targetHeight;

                if (contentStackPanel != null)
                {
                    double viewportWidth = contentScrollViewer.ViewportWidth;
                    // Before the first layout the viewport width can be zero, infinite or not a
                    // number. In that case it is estimated from the window width less the side
                    // margins and 24.
                    if (double.IsNaN(viewportWidth) || double.IsInfinity(viewportWidth) || viewportWidth <= 0)
                        viewportWidth = Math.Max(0, availableWidth - contentScrollViewer.Margin.Left - contentScrollViewer.Margin.Right - 24);

                    contentStackPanel.Measure(new Size(viewportWidth, double.PositiveInfinity));

                    // The measured height is rounded up and capped at the viewer limit, so content
                    // taller than that scrolls instead of growing the window.
                    double contentHeight = Math.Min(
                        Math.Ceiling(contentStackPanel.DesiredSize.Height),
                        contentScrollViewer.MaxHeight);

                    // For example, title 32, footer 48, margins 16 and content 300 give 436, which
                    // is then bounded by MinHeight and MaxHeight.
                    targetHeight = Math.Max(
                        MinHeight,
                        Math.Min(MaxHeight, titleHeight + footerHeight + verticalMargins + contentHeight + 40));
                }
                else if (Content is FrameworkElement root)
                {
                    root.Measure(new Size(availableWidth, double.PositiveInfinity));
                    double desiredHeight = Math.Ceiling(root.DesiredSize.Height);
                    targetHeight = Math.Max(MinHeight, Math.Min(MaxHeight, desiredHeight));
                }
                else
                {
                    targetHeight = Height;
                }

                Height = targetHeight;

                // After resizing, the window is moved back inside the work area. A window larger
                // than the area keeps its top-left corner at the area's corner.
                if (Top < workArea.Top)
                    Top = workArea.Top;
                else if (Top + Height > workArea.Bottom)
                    Top = Math.Max(workArea.Top, workArea.Bottom - Height);

                if (Left < workArea.Left)
                    Left = workArea.Left;
                else if (Left + Width > workArea.Right)
                    Left = Math.Max(workArea.Left, workArea.Right - Width);
            }
            catch
            {
                // Best effort only.
            }
            finally
            {
                _isAdjustingWindowLayout = false;
            }
        }

        /// <summary>
        /// For printable keys typed into an editable text box, inserts the character in place of
        /// the selection and marks the event handled, so no further handling of that key runs.
        /// </summary>
        private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Handled)
                return;

            if (!TryGetFocusedEditableTextBox(out TextBox textBox))
                return;

            if (!TryGetTypedCharacter(e, out string typedText))
                return;

            // The caret index is read before the insert, because replacing SelectedText moves it.
            // For example, typing x with one character selected at index 2 leaves the caret at 3.
            int caretIndex = textBox.SelectionStart;
            textBox.SelectedText = typedText;
            textBox.CaretIndex = caretIndex + typedText.Length;

            e.Handled = true;
        }

        private bool TryGetFocusedEditableTextBox(out TextBox textBox)
        {
            // Checks keyboard focus first and falls back to the window's logical focus.
            textBox = Keyboard.FocusedElement as TextBox ?? FocusManager.GetFocusedElement(this) as TextBox;
            return textBox != null && textBox.IsEnabled && !textBox.IsReadOnly;
        }

        /// <summary>
        /// Maps a key to a character with a fixed table that does not read the active keyboard
        /// layout, and uses only Shift, never Caps Lock. Alt, Control or Windows held down means no
        /// character, and any unlisted key gives false.
        /// </summary>
        private static bool TryGetTypedCharacter(KeyEventArgs e, out string text)
        {
            text = string.Empty;

            ModifierKeys modifiers = Keyboard.Modifiers;
            bool shift = (modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
            bool blockedByShortcutModifier =
                (modifiers & (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Windows)) != 0;
            if (blockedByShortcutModifier)
                return false;

            // For system keys the real key is reported in SystemKey.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;

            if (key >= Key.A && key <= Key.Z)
            {
                // Key values from A to Z are consecutive, so the offset from Key.A gives the
                // letter. Key.C is 2 past A and yields c, or C with Shift.
                char letter = (char)('A' + (key - Key.A));
                text = shift ? letter.ToString() : char.ToLowerInvariant(letter).ToString();
                return true;
            }

            if (key >= Key.D0 && key <= Key.D9)
            {
                const string digitRow = "0123456789";
                const string shiftedDigitRow = ")!@#$%^&*(";
                // Shifted digits come from the string by index, so Shift with D2 gives @.
                int digitIndex = key - Key.D0;
                text = shift ? shiftedDigitRow[digitIndex].ToString() : digitRow[digitIndex].ToString();
                return true;
            }

            if (key >= Key.NumPad0 && key <= Key.NumPad9)
            {
                // Number-pad digits ignore Shift.
                text = ((char)('0' + (key - Key.NumPad0))).ToString();
                return true;
            }

            switch (key)
            {
                case Key.Space:
                    text = " ";
                    return true;
                case Key.Subtract:
                case Key.OemMinus:
                    // Shift gives an underscore only on the main-row minus key; the number-pad
                    // minus always gives -.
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
                case Key.Oem2:
                    text = shift ? "?" : "/";
                    return true;
                case Key.Oem1:
                    text = shift ? ":" : ";";
                    return true;
                case Key.Oem7:
                    text = shift ? "\"" : "'";
                    return true;
                case Key.Oem4:
                    text = shift ? "{" : "[";
                    return true;
                case Key.Oem6:
                    text = shift ? "}" : "]";
                    return true;
                case Key.Oem5:
                    text = shift ? "|" : "\\";
                    return true;
                case Key.Oem3:
                    text = shift ? "~" : "`";
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// While an editable text box has focus, answers WM_GETDLGCODE itself with a fixed flag
        /// value and marks the message handled. Other messages, or any other focus, pass through
        /// with zero and handled left untouched.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            const int WM_GETDLGCODE = 0x0087;
            const int DialogCodeFlags = 0x008B;

            if (msg == WM_GETDLGCODE &&
                TryGetFocusedEditableTextBox(out _))
            {
                handled = true;
                return new IntPtr(DialogCodeFlags);
            }

            return IntPtr.Zero;
        }
    }
}
