using System;
using System.Windows;
using System.Diagnostics;
using System.Windows.Input;

namespace DWGExporter
{
    public partial class AboutWindow : Window
    {
        private readonly SettingsViewModel _viewModel = new SettingsViewModel();

        public AboutWindow()
        {
            InitializeComponent();
            // Clamped once here and again on load, so the window never starts taller or wider than
            // the work area less an 80 px margin, but never below its 560 px design size.
            ClampWindowToWorkArea();
            Loaded += OnLoaded;
            Closed += OnClosed;
            _viewModel.Load();
            DataContext = _viewModel;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            ClampWindowToWorkArea();
        }

        private void OnClosed(object sender, EventArgs e)
        {
            // Closing always writes the view model back, including via the custom X button.
            _viewModel.Save();
        }

        private void ClampWindowToWorkArea()
        {
            var workArea = SystemParameters.WorkArea;
            // Example: a 1366x728 work area gives MaxWidth 1286 and MaxHeight 648; a 600 px tall
            // work area still yields 560.
            MaxWidth = Math.Max(560, workArea.Width - 80);
            MaxHeight = Math.Max(560, workArea.Height - 80);
            if (Width > MaxWidth)
            {
                Width = MaxWidth;
            }

            if (Height > MaxHeight)
            {
                Height = MaxHeight;
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double-click on the title bar is ignored; there is no maximise behaviour for this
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

        private void OnCloseWindow(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnMinimizeWindow(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void OnOpenSupport(object sender, RoutedEventArgs e)
        {
            OpenUrl("https://www.vendor.example/");
        }

        private void OnOpenStripePricingTable(object sender, RoutedEventArgs e)
        {
            OpenUrl("https://www.vendor.example/dwg-exporter-stripe");
        }

        private static void OpenUrl(string url)
        {
            try
            {
                // UseShellExecute must be true so the URL opens in the default browser; with it
                // false, Process.Start tries to run the URL as an executable.
                Process.Start(new ProcessStartInfo(url)
                {
                    UseShellExecute = true
                });
            }
            catch
            {
                // Best effort only.
            }
        }
    }
}
