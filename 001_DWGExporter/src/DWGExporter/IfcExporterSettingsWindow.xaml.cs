/*
 * Code-behind for the IFC settings dialog. On load it takes the cached settings, copies five of
 * them into controls, restores saved placement and applies remembered expander states, then fits
 * the height to its content at idle. Save reads the controls back into that same settings object,
 * records the window bounds, and persists it through IfcExporterSettingsManager. Cancel and the
 * close button leave the file as it was. Expander states are stored separately through
 * UiStateManager, both on each toggle and again on close.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Forms;

namespace DWGExporter
{
    public partial class IfcExporterSettingsWindow : System.Windows.Window
    {
        private bool _isApplyingExpanderState;
        /// <summary>
        /// OnLoaded replaces this with the manager's copy. Because that copy holds every field,
        /// Save keeps the values this window has no control for.
        /// </summary>
        private IfcExporterSettings _settings = new IfcExporterSettings();

        public IfcExporterSettingsWindow()
        {
            InitializeComponent();
            ClampWindowToWorkArea();
            this.Loaded += OnLoaded;
            Closed += OnClosed;
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the window's working settings.
        /// </summary>
        internal IfcExporterSettings CurrentSettings => IfcExporterSettingsManager.Clone(_settings);

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _settings = IfcExporterSettingsManager.Load();
            ApplySettingsToControls();
            RestoreWindowPlacement(isExporterWindow: false);
            // Expander states are applied now and again at idle, after templates and layout have
            // settled, and the idle pass also refits the height.
            RegisterAllExpanderStates();
            Dispatcher.BeginInvoke((Action)(() =>
            {
                RegisterAllExpanderStates();
                AdjustWindowHeightToContent();
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        private void OnClosed(object sender, EventArgs e)
        {
            SaveAllExpanderStates();
        }

        private void ApplySettingsToControls()
        {
            DefaultExportPathTextBox.Text = _settings.DefaultExportPath;
            StandardFilenameTextBox.Text = _settings.StandardFilename;
            ExportPropertiesCheckBox.IsChecked = _settings.ExportProperties;
            ExportColorsCheckBox.IsChecked = _settings.ExportColors;
            PreserveCoordinatesCheckBox.IsChecked = _settings.PreserveModelCoordinates;
        }

        private void CaptureSettingsFromControls()
        {
            _settings.DefaultExportPath = DefaultExportPathTextBox.Text.Trim();
            _settings.StandardFilename = StandardFilenameTextBox.Text.Trim();
            // If the path or filename is empty after trimming, the matching Enable or Use flag is
            // turned off, so clearing a box disables that option.
            _settings.EnableDefaultExportPath = _settings.DefaultExportPath.Length > 0;
            _settings.UseStandardFilename = _settings.StandardFilename.Length > 0;
            // IsChecked is a nullable bool and only an explicit false counts as off, so an
            // indeterminate (null) box saves as true.
            _settings.ExportProperties = ExportPropertiesCheckBox.IsChecked != false;
            _settings.ExportColors = ExportColorsCheckBox.IsChecked != false;
            _settings.PreserveModelCoordinates = PreserveCoordinatesCheckBox.IsChecked != false;
            // Bounds go into the settings-window fields, which RestoreWindowPlacement reads back
            // when isExporterWindow is false.
            _settings.SettingsWindowLeft = Left;
            _settings.SettingsWindowTop = Top;
            _settings.SettingsWindowWidth = Width;
            _settings.SettingsWindowHeight = Height;
        }

        private void OnBrowseDefaultPath(object sender, RoutedEventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                // Only a folder that exists is used as the dialog's starting point.
                if (!string.IsNullOrWhiteSpace(DefaultExportPathTextBox.Text) && System.IO.Directory.Exists(DefaultExportPathTextBox.Text))
                {
                    dialog.SelectedPath = DefaultExportPathTextBox.Text;
                }

                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    DefaultExportPathTextBox.Text = dialog.SelectedPath;
                }
            }
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            CaptureSettingsFromControls();
            IfcExporterSettingsManager.Save(_settings);
            DialogResult = true;
            Close();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void OnCloseWindow(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double click returns early and does not start a drag.
            if (e.ClickCount == 2) return;
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }

        private void ClampWindowToWorkArea()
        {
            Rect workArea = SystemParameters.WorkArea;
            // Caps the size at the work area minus 80 per axis, but never below 620 by 480. A 1920
            // by 1040 work area gives 1840 by 960, while an area 500 high still allows a height of
            // 480.
            MaxWidth = Math.Max(620, workArea.Width - 80);
            MaxHeight = Math.Max(480, workArea.Height - 80);
            if (Width > MaxWidth) Width = MaxWidth;
            if (Height > MaxHeight) Height = MaxHeight;
        }

        private void RestoreWindowPlacement(bool isExporterWindow)
        {
            ClampWindowToWorkArea();
            // Placement is applied only when RememberWindowPlacement is on; the clamping above
            // runs in every case.
            if (!_settings.RememberWindowPlacement) return;

            double? left = isExporterWindow ? _settings.ExporterWindowLeft : _settings.SettingsWindowLeft;
            double? top = isExporterWindow ? _settings.ExporterWindowTop : _settings.SettingsWindowTop;
            double? width = isExporterWindow ? _settings.ExporterWindowWidth : _settings.SettingsWindowWidth;
            double? height = isExporterWindow ? _settings.ExporterWindowHeight : _settings.SettingsWindowHeight;

            // A saved size below the minimum is ignored, and one above the maximum is cut to it,
            // so a saved width of 5000 becomes MaxWidth. Left and Top are applied as saved.
            if (width.HasValue && width.Value >= MinWidth) Width = Math.Min(width.Value, MaxWidth);
            if (height.HasValue && height.Value >= MinHeight) Height = Math.Min(height.Value, MaxHeight);
            if (left.HasValue) Left = left.Value;
            if (top.HasValue) Top = top.Value;
        }

        private void RegisterAllExpanderStates()
        {
            RegisterExpanderState(GeneralExpander, "IfcSettings.General", defaultExpanded: true);
            RegisterExpanderState(ContentExpander, "IfcSettings.Content", defaultExpanded: true);
        }

        private void RegisterExpanderState(Expander expander, string key, bool defaultExpanded)
        {
            // The flag keeps OnTrackedExpanderStateChanged from writing a state back while it is
            // being restored.
            _isApplyingExpanderState = true;
            try { expander.IsExpanded = UiStateManager.GetExpanderState(key, defaultExpanded); }
            finally { _isApplyingExpanderState = false; }

            expander.Tag = key;
            // Removing the handlers before adding them keeps one subscription per expander,
            // because this method runs twice during load.
            expander.Expanded -= OnTrackedExpanderStateChanged;
            expander.Collapsed -= OnTrackedExpanderStateChanged;
            expander.Expanded += OnTrackedExpanderStateChanged;
            expander.Collapsed += OnTrackedExpanderStateChanged;
        }

        private void OnTrackedExpanderStateChanged(object sender, RoutedEventArgs e)
        {
            if (_isApplyingExpanderState) return;
            if (sender is Expander expander && expander.Tag is string key)
            {
                UiStateManager.SetExpanderState(key, expander.IsExpanded);
                // A user toggle is saved at once, and the window height is refitted to the new
                // content.
                AdjustWindowHeightToContent();
            }
        }

        private void SaveAllExpanderStates()
        {
            SaveExpanderState(GeneralExpander, "IfcSettings.General");
            SaveExpanderState(ContentExpander, "IfcSettings.Content");
        }

        private static void SaveExpanderState(Expander expander, string key)
        {
            UiStateManager.SetExpanderState(key, expander.IsExpanded);
        }

        private void AdjustWindowHeightToContent()
        {
            // Resizing happens only for a loaded window in the normal state.
            if (!IsLoaded || WindowState != WindowState.Normal) return;
            try
            {
                UpdateLayout();
                Rect workArea = SystemParameters.WorkArea;
                double maxReasonableHeight = Math.Max(MinHeight, workArea.Height - 80);
                MaxHeight = maxReasonableHeight;

                if (Content is FrameworkElement content)
                {
                    // Content is measured at the current width with unlimited height, rounded up,
                    // then clamped between MinHeight and the work area minus 80. A desired 812.3
                    // becomes 813; with a work area 700 high and a smaller MinHeight it becomes
                    // 620.
                    double width = Math.Max(MinWidth, ActualWidth > 0 ? ActualWidth : Width);
                    content.Measure(new Size(width, double.PositiveInfinity));
                    double desiredHeight = Math.Ceiling(content.DesiredSize.Height);
                    Height = Math.Max(MinHeight, Math.Min(maxReasonableHeight, desiredHeight));
                }
            }
            catch { }
        }
    }
}
