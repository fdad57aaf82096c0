/*
 * Code-behind for the settings dialog. It loads the config and binds SettingsViewModel as the
 * DataContext, keeps the window inside the screen work area, and restores and tracks three
 * expanders through UiStateManager under string keys. Each expander change resizes the window to
 * fit its content. UI state events are appended to a log file. OK saves the config, and any other
 * close reloads it, which discards unsaved edits.
 */
using System;
using System.IO;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shell;
using System.Diagnostics;
using System.Windows.Navigation;

namespace DWGExporter
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : System.Windows.Window
    {
        private readonly SettingsViewModel viewModel = new SettingsViewModel();
        private static readonly string UiStateLogPath = LocalDataPaths.UiStateLogFile;
        /// <summary>
        /// Set while code assigns IsExpanded, so the Expanded and Collapsed handlers don't write
        /// restored values back as user changes.
        /// </summary>
        private bool _isApplyingExpanderState;

        public SettingsWindow()
        {
            InitializeComponent();
            // Example: a 1920×1040 work area gives MaxWidth 1840 and MaxHeight 960. The floors of
            // 560 and 460 still apply on a smaller area, even when they exceed it.
            ClampWindowToWorkArea();
            this.Loaded += OnLoaded;
            this.Closed += OnClosed;
            // Load runs before the DataContext is set, so the first binding pass reads freshly
            // loaded config.
            this.viewModel.Load();
            this.DataContext = this.viewModel;
        }

        private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            ClampWindowToWorkArea();
            LogUiState("Settings", "OPEN stateFile=" + UiStateManager.StateFilePath);
            RegisterAllExpanderStates();

            // A second pass runs once the dispatcher is idle. Expanders are registered again,
            // which is harmless because handlers are removed before being added, and the height is
            // fitted once layout has settled.
            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    RegisterAllExpanderStates();
                    AdjustWindowHeightToContent();
                }),
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        private void ClampWindowToWorkArea()
        {
            System.Windows.Rect workArea = System.Windows.SystemParameters.WorkArea;
            this.MaxWidth = Math.Max(560, workArea.Width - 80);
            this.MaxHeight = Math.Max(460, workArea.Height - 80);
            if (this.Width > this.MaxWidth) this.Width = this.MaxWidth;
            if (this.Height > this.MaxHeight) this.Height = this.MaxHeight;
        }

        private void OnOK(object sender, System.Windows.RoutedEventArgs e)
        {
            viewModel.Save();
            // DialogResult true is what tells OnClosed to keep the saved config instead of
            // reloading it.
            this.DialogResult = true;
            this.Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Double-clicks return before DragMove, which only starts while the left button is
            // still pressed.
            if (e.ClickCount == 2)
            {
                return;
            }
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        private void OnCloseWindow(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Close();
        }

        private void OnClosed(object sender, EventArgs e)
        {
            // Saves on every close path (OK, X or otherwise), even though the config itself is
            // saved only by OK. Any other close reloads the saved config, dropping unsaved edits.
            SaveAllExpanderStates();
            if (this.DialogResult != true)
            {
                this.viewModel.Load();
            }
        }

        private void enableDefaultPathCheckBox_Checked(object sender, System.Windows.RoutedEventArgs e)
        {

        }

        private void OnPrivacyPolicy(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                var psi = new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true };
                Process.Start(psi);
            }
            catch (Exception)
            {
                // ignore
            }
            // Marking the event handled stops the Hyperlink from running its own navigation after
            // the shell launch, whether the launch worked or failed.
            e.Handled = true;
        }

        private void OnOpenStripePricingTable(object sender, System.Windows.RoutedEventArgs e)
        {
            // Any exception from starting the process is swallowed, so the dialog stays as it was.
            try
            {
                var psi = new ProcessStartInfo(
                    "https://www.vendor.example/dwg-exporter-stripe")
                {
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// These keys must match the ones in SaveAllExpanderStates; a section with no stored state
        /// opens expanded.
        /// </summary>
        private void RegisterAllExpanderStates()
        {
            RegisterExpanderState(
                ExportLocationExpander,
                "Settings.ExportLocation",
                defaultExpanded: true);
            RegisterExpanderState(
                ExportNameExpander,
                "Settings.ExportName",
                defaultExpanded: true);
            RegisterExpanderState(
                DwgExportSettingsExpander,
                "Settings.DwgExportSettings",
                defaultExpanded: true);
        }

        private void RegisterExpanderState(Expander expander, string key, bool defaultExpanded)
        {
            if (expander == null)
            {
                return;
            }

            // The flag is reset in finally so that a throwing state read cannot leave change
            // tracking switched off.
            _isApplyingExpanderState = true;
            try
            {
                bool expanded = UiStateManager.GetExpanderState(key, defaultExpanded);
                expander.IsExpanded = expanded;
                LogUiState("Settings", string.Format(
                    "APPLY {0}={1}; stateFile={2}",
                    key,
                    expanded,
                    UiStateManager.StateFilePath));
            }
            finally
            {
                _isApplyingExpanderState = false;
            }

            // Removing before adding leaves exactly one subscription even though OnLoaded
            // registers twice; Tag carries the key for the shared handler.
            expander.Expanded -= OnTrackedExpanderStateChanged;
            expander.Collapsed -= OnTrackedExpanderStateChanged;
            expander.Tag = key;
            expander.Expanded += OnTrackedExpanderStateChanged;
            expander.Collapsed += OnTrackedExpanderStateChanged;
        }

        private void OnTrackedExpanderStateChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            // Changes caused by restoring state are ignored; only user toggles are saved.
            if (_isApplyingExpanderState)
            {
                return;
            }

            var expander = sender as Expander;
            if (expander == null)
            {
                return;
            }

            // An expander never registered has no string Tag and is ignored.
            var key = expander.Tag as string;
            if (key == null)
            {
                return;
            }

            UiStateManager.SetExpanderState(key, expander.IsExpanded);
            LogUiState("Settings", string.Format(
                "SAVE {0}={1}; stateFile={2}",
                key,
                expander.IsExpanded,
                UiStateManager.StateFilePath));
            // Each user toggle changes the content height, so the window is refitted right away.
            AdjustWindowHeightToContent();
        }

        /// <summary>
        /// Every close writes the current state of all three expanders, even if none changed.
        /// </summary>
        private void SaveAllExpanderStates()
        {
            LogUiState("Settings", "CLOSE SAVE ALL");
            SaveExpanderState(ExportLocationExpander, "Settings.ExportLocation");
            SaveExpanderState(ExportNameExpander, "Settings.ExportName");
            SaveExpanderState(DwgExportSettingsExpander, "Settings.DwgExportSettings");
        }

        private void SaveExpanderState(Expander expander, string key)
        {
            if (expander == null)
            {
                return;
            }

            UiStateManager.SetExpanderState(key, expander.IsExpanded);
            LogUiState("Settings", string.Format(
                "SAVE {0}={1}; stateFile={2}",
                key,
                expander.IsExpanded,
                UiStateManager.StateFilePath));
        }

        private void AdjustWindowHeightToContent()
        {
            // A maximized or minimized window, or one not yet loaded, keeps its size.
            if (!IsLoaded || WindowState != System.Windows.WindowState.Normal)
            {
                return;
            }

            try
            {
                // UpdateLayout first, so that ActualWidth reflects the current layout before
                // measuring.
                UpdateLayout();

                System.Windows.Rect workArea = System.Windows.SystemParameters.WorkArea;
                // Unlike ClampWindowToWorkArea, this uses MinHeight as the floor instead of 460.
                double maxHeight = Math.Max(MinHeight, workArea.Height - 80);
                MaxHeight = maxHeight;

                if (Content is System.Windows.FrameworkElement rootElement)
                {
                    double width = Math.Max(MinWidth, ActualWidth > 0 ? ActualWidth : Width);
                    // The content is measured at the current width with unlimited height to get
                    // its natural height. Example: a desired height of 712.3 becomes 713, which is
                    // then kept between MinHeight and maxHeight (960 on a 1040 work area).
                    rootElement.Measure(new System.Windows.Size(width, double.PositiveInfinity));
                    double desiredRootHeight = Math.Ceiling(rootElement.DesiredSize.Height);
                    double desiredTargetHeight = Math.Max(MinHeight, Math.Min(maxHeight, desiredRootHeight));

                    Height = desiredTargetHeight;
                }

                if (Height > maxHeight)
                {
                    Height = maxHeight;
                }

                // The window is moved back into the work area, top edge first. Example: Top 500,
                // Height 713 and Bottom 1040 give Top = max(0, 327) = 327.
                if (Top < workArea.Top)
                {
                    Top = workArea.Top;
                }
                else if (Top + Height > workArea.Bottom)
                {
                    Top = Math.Max(workArea.Top, workArea.Bottom - Height);
                }

                if (Left < workArea.Left)
                {
                    Left = workArea.Left;
                }
                else if (Left + Width > workArea.Right)
                {
                    Left = Math.Max(workArea.Left, workArea.Right - Width);
                }
            }
            catch
            {
                // Best-effort resize; ignore layout errors
            }
        }

        /// <summary>
        /// The directory is created on every call, and each line is stamped with local time to the
        /// millisecond. Failures are swallowed, so logging cannot interrupt the dialog.
        /// </summary>
        private static void LogUiState(string windowName, string message)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(UiStateLogPath));
                File.AppendAllText(UiStateLogPath, string.Format(
                    "{0:yyyy-MM-ddTHH:mm:ss.fff} {1} {2}{3}",
                    DateTime.Now,
                    windowName,
                    message,
                    Environment.NewLine));
            }
            catch
            {
                // Logging must never affect add-in behavior.
            }
        }
    }
}
