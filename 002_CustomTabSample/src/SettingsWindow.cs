/*
 * Settings dialog that edits export settings through a view model and remembers which of its four
 * expander panels are open. Saved panel states are applied when the window loads and again at idle
 * priority. After that, each user toggle is written at once, and all states are written again on
 * close. Toggles also refit the window height to its content within the work area. UI-state events
 * go to a log, and any error while writing that log is ignored.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Forms;

namespace CustomTabSample
{
    /// <summary>
    /// Settings dialog of the Selection Export add-in. The controls bind to a
    /// <see cref="SettingsViewModel"/>, which edits AppConfigManager.Config and the shared export
    /// options directly; Run saves them and closes the dialog with a true result.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Set only by OnRun, and read by the caller together with the dialog result.
        /// </summary>
        public bool RunRequested { get; private set; } = false;

        /// <summary>
        /// True while a saved state is being applied, so the Expanded and Collapsed events this
        /// raises are not written back as user changes.
        /// </summary>
        private bool _isApplyingExpanderState;

        private readonly SettingsViewModel viewModel = new SettingsViewModel();

        private static readonly string UiStateLogPath = LocalDataPaths.UiStateLogFile;

        /// <summary>
        /// Builds the window, fits it to the work area, loads the saved settings into the view
        /// model and binds the controls to it. Panel states are restored once the window has
        /// loaded.
        /// </summary>
        public SettingsWindow()
        {
            InitializeComponent();
            // Clamped first using the XAML size; OnLoaded clamps again once the window is shown.
            ClampWindowToWorkArea();
            Loaded += OnLoaded;
            this.Closed += OnClosed;
            viewModel.Load();
            this.DataContext = viewModel;
        }

        void OnLoaded(object sender, RoutedEventArgs e)
        {
            ClampWindowToWorkArea();
            LogUiState(
                "SectionExporter",
                $"OPEN stateFile={UiStateManager.StateFilePath}");
            RegisterAllExpanderStates();
            // States are applied again at ApplicationIdle, after layout has settled, and the
            // height is then fitted to the content.
            Dispatcher.BeginInvoke(new Action(() =>
                {
                    RegisterAllExpanderStates();
                    AdjustWindowHeightToContent();
                }),
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Limits the size to the work area minus 80 pixels, but never below 560 by 460, then
        /// centres the window. Example: a 1920 by 1040 work area gives limits of 1840 by 960.
        /// </summary>
        void ClampWindowToWorkArea()
        {
            var workArea = SystemParameters.WorkArea;
            MaxWidth = Math.Max(560, workArea.Width - 80);
            MaxHeight = Math.Max(460, workArea.Height - 80);

            if (Width > MaxWidth) Width = MaxWidth;
            if (Height > MaxHeight) Height = MaxHeight;

            Left = workArea.Left + Math.Max(0, (workArea.Width - Width) / 2);
            Top = workArea.Top + Math.Max(0, (workArea.Height - Height) / 2);
        }

        void OnRun(object sender, RoutedEventArgs e)
        {
            // Settings are saved before RunRequested is set, and OnClosed sees the flag and skips
            // reloading them.
            viewModel.Save();
            RunRequested = true;
            DialogResult = true;
            Close();
        }

        void OnHeaderMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Double clicks are ignored, and DragMove is called only while the left button is
            // down.
            if (e.ClickCount == 2) return;
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        void OnMinimizeWindow(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        void OnCloseWindow(object sender, RoutedEventArgs e)
        {
            Close();
        }

        void OnClosed(object sender, EventArgs e)
        {
            // Writes every panel state on close, covering changes missed while the apply guard was
            // set. Any close other than Run reloads the saved settings, dropping unsaved edits.
            SaveAllExpanderStates();
            if (!RunRequested)
                viewModel.Load();
        }

        void RegisterAllExpanderStates()
        {
            RegisterExpanderState(ExportLocationExpander, "SectionExporter.ExportLocation", true);
            RegisterExpanderState(ExportNameExpander, "SectionExporter.ExportName", true);
            RegisterExpanderState(OutputFormatsExpander, "SectionExporter.OutputFormats", true);
            RegisterExpanderState(ExportDataExpander, "SectionExporter.ExportData", true);
        }

        /// <summary>
        /// Applies the saved state under the guard, then stores the key in Tag. It removes both
        /// handlers before adding them again, so registering twice, as OnLoaded does, leaves one
        /// handler of each.
        /// </summary>
        void RegisterExpanderState(System.Windows.Controls.Expander expander, string key, bool defaultExpanded)
        {
            if (expander == null)
            {
                return;
            }

            _isApplyingExpanderState = true;
            try
            {
                bool expanded = UiStateManager.GetExpanderState(key, defaultExpanded);
                expander.IsExpanded = expanded;
                LogUiState(
                    "SectionExporter",
                    $"APPLY {key}={expanded}; stateFile={UiStateManager.StateFilePath}");
            }
            finally
            {
                _isApplyingExpanderState = false;
            }

            expander.Expanded -= OnTrackedExpanderStateChanged;
            expander.Collapsed -= OnTrackedExpanderStateChanged;
            expander.Tag = key;
            expander.Expanded += OnTrackedExpanderStateChanged;
            expander.Collapsed += OnTrackedExpanderStateChanged;
        }

        /// <summary>
        /// Ignored while a state is being applied. Otherwise the new state is saved under the key
        /// held in Tag, and the height is refitted.
        /// </summary>
        void OnTrackedExpanderStateChanged(object sender, RoutedEventArgs e)
        {
            if (_isApplyingExpanderState)
            {
                return;
            }

            if (sender is System.Windows.Controls.Expander expander
                && expander.Tag is string key)
            {
                UiStateManager.SetExpanderState(key, expander.IsExpanded);
                LogUiState(
                    "SectionExporter",
                    $"SAVE {key}={expander.IsExpanded}; stateFile={UiStateManager.StateFilePath}");
                AdjustWindowHeightToContent();
            }
        }

        void SaveAllExpanderStates()
        {
            LogUiState("SectionExporter", "CLOSE SAVE ALL");
            SaveExpanderState(ExportLocationExpander, "SectionExporter.ExportLocation");
            SaveExpanderState(ExportNameExpander, "SectionExporter.ExportName");
            SaveExpanderState(OutputFormatsExpander, "SectionExporter.OutputFormats");
            SaveExpanderState(ExportDataExpander, "SectionExporter.ExportData");
        }

        void SaveExpanderState(System.Windows.Controls.Expander expander, string key)
        {
            if (expander == null)
            {
                return;
            }

            UiStateManager.SetExpanderState(key, expander.IsExpanded);
            LogUiState(
                "SectionExporter",
                $"SAVE {key}={expander.IsExpanded}; stateFile={UiStateManager.StateFilePath}");
        }

        /// <summary>
        /// Runs only on a loaded window in the normal state. The content is measured at the current
        /// width with unlimited height. The height is set between MinHeight and the work area minus
        /// 80. The window is then moved back inside the work area if it sticks out at the top,
        /// bottom, left or right. Any exception is ignored.
        /// </summary>
        void AdjustWindowHeightToContent()
        {
            if (!IsLoaded || WindowState != WindowState.Normal)
            {
                return;
            }

            try
            {
                UpdateLayout();

                var workArea = SystemParameters.WorkArea;
                double maxHeight = Math.Max(MinHeight, workArea.Height - 80.0);
                MaxHeight = maxHeight;

                if (Content is FrameworkElement rootContent)
                {
                    double measureWidth = Math.Max(
                        MinWidth,
                        ActualWidth > 0 ? ActualWidth : Width);
                    rootContent.Measure(new System.Windows.Size(
                        measureWidth,
                        double.PositiveInfinity));

                    // Example: a desired height of 1234.2 rounds up to 1235, and on a 1040-pixel
                    // work area it is capped at 960.
                    double desiredHeight = Math.Ceiling(rootContent.DesiredSize.Height);
                    double targetHeight = Math.Max(
                        MinHeight,
                        Math.Min(maxHeight, desiredHeight));

                    Height = targetHeight;
                }

                if (Height > maxHeight)
                {
                    Height = maxHeight;
                }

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
            }
        }

        /// <summary>
        /// Appends a timestamped line to the UI state log, creating its folder first. Any error is
        /// ignored.
        /// </summary>
        static void LogUiState(string windowName, string message)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(UiStateLogPath)!);
                File.AppendAllText(
                    UiStateLogPath,
                    $"{DateTime.Now:yyyy-MM-ddTHH:mm:ss.fff} {windowName} {message}{Environment.NewLine}");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Wraps a WPF window's native handle as a WinForms owner.
        /// </summary>
        private sealed class Win32WindowOwner : System.Windows.Forms.IWin32Window
        {
            public Win32WindowOwner(Window window)
            {
                Handle = new WindowInteropHelper(window).Handle;
            }

            public IntPtr Handle { get; }
        }
    }
}
