/*
 * Shows a progress window whose status line, detail line and progress bar are updated by callers
 * through SetStatus, SetDetail and SetProgress. The constructor fills in default texts and an
 * indeterminate bar. The title-bar handlers let the user drag or minimize the window.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace DWGExporter
{
    public partial class LoadingWindow : Window
    {
        public LoadingWindow()
        {
            InitializeComponent();

            SetStatus("Preparing export...");
            SetDetail("Getting everything ready...");
            // Passing nulls puts the bar into indeterminate mode until a caller supplies real
            // numbers.
            SetProgress(null, null);
        }

        /// <summary>
        /// The chained constructor sets the defaults first, so a blank message leaves "Preparing
        /// export..." on screen.
        /// </summary>
        public LoadingWindow(string statusMessage)
            : this()
        {
            if (!string.IsNullOrWhiteSpace(statusMessage))
            {
                SetStatus(statusMessage);
            }
        }

        /// <summary>
        /// Null or blank input is ignored and the previous status stays, whereas SetDetail clears
        /// its text instead.
        /// </summary>
        public void SetStatus(string statusMessage)
        {
            if (!string.IsNullOrWhiteSpace(statusMessage))
            {
                StatusText.Text = statusMessage;
            }
        }

        public void SetDetail(string detailMessage)
        {
            DetailText.Text = string.IsNullOrWhiteSpace(detailMessage) ? string.Empty : detailMessage;
        }

        public void SetProgress(double? current, double? total)
        {
            // A missing value or a total of zero or less switches to an indeterminate bar rather
            // than dividing against a bad maximum.
            if (!current.HasValue || !total.HasValue || total.Value <= 0d)
            {
                MainProgressBar.IsIndeterminate = true;
                MainProgressBar.Value = 0d;
                return;
            }

            // The total is raised to at least 1 and current is clamped into 0..total, so current
            // 12 with total 10 shows a full bar at 10, and total 0.5 becomes 1.
            var safeTotal = Math.Max(total.Value, 1d);
            var safeCurrent = Math.Max(0d, Math.Min(current.Value, safeTotal));
            MainProgressBar.IsIndeterminate = false;
            MainProgressBar.Maximum = safeTotal;
            MainProgressBar.Value = safeCurrent;
        }

        private void OnTitleBarMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Double-clicks are ignored so they do not start a drag.
            if (e.ClickCount == 2)
            {
                return;
            }

            // DragMove only works while the left button is held down, so the check avoids calling
            // it otherwise.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void OnMinimizeWindow(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }
    }
}
