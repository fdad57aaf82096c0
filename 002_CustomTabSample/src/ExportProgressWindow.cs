/*
 * Drives a small progress window for one export run. The exporter calls the UpdateStage,
 * UpdateProgress and Mark methods to set a title, a detail line and a bar. It also polls
 * IsCancellationRequested, which only the Cancel button sets. Each public updater first checks
 * dispatcher access. When called from another thread, it re-runs itself synchronously through
 * Dispatcher.Invoke, so the caller blocks until the controls have changed.
 */
using System;
using System.Windows;

namespace CustomTabSample
{
    public partial class ExportProgressWindow : Window
    {
        public ExportProgressWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Set only by the Cancel button and never reset, so a window reports at most one
        /// cancellation. The exporter reads it only at its own checkpoints, and work goes on until
        /// the next check.
        /// </summary>
        public bool IsCancellationRequested { get; private set; }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Disabling the button first stops repeated clicks from sending new requests. The
            // export itself stops only when it next reads IsCancellationRequested.
            CancelButton.IsEnabled = false;
            IsCancellationRequested = true;
            UpdateStageIndeterminate("Cancelling export...", "Stopping after the current safe point...");
        }

        public void UpdateStageIndeterminate(string title, string detail = null)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => UpdateStageIndeterminate(title, detail));
                return;
            }

            StageTitleText.Text = title ?? "";
            DetailText.Text = detail ?? "";
            MainProgressBar.IsIndeterminate = true;
        }

        public void UpdateProgress(string title, string detail, int current, int total)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => UpdateProgress(title, detail, current, total));
                return;
            }

            StageTitleText.Text = title ?? "";
            DetailText.Text = detail ?? "";
            MainProgressBar.IsIndeterminate = false;
            MainProgressBar.Minimum = 0;
            // The maximum is at least 1 and the value is clamped to 0..total. For example, total 0
            // with current 5 gives maximum 1 and value 0, and current 12 of total 10 shows a full
            // bar at 10.
            MainProgressBar.Maximum = Math.Max(1, total);
            MainProgressBar.Value = Math.Max(0, Math.Min(current, total));
        }

        /// <summary>
        /// Shows that the export was cancelled: the bar stops and Cancel is disabled, so the window
        /// only reports the end state until it is closed. Safe to call from any thread.
        /// </summary>
        public void MarkCancelled(string message)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => MarkCancelled(message));
                return;
            }

            StageTitleText.Text = "Export canceled";
            DetailText.Text = message ?? "";
            MainProgressBar.IsIndeterminate = false;
            CancelButton.IsEnabled = false;
        }

        /// <summary>
        /// Shows that the export failed, in the same way as <see cref="MarkCancelled"/>. Safe to
        /// call from any thread.
        /// </summary>
        public void MarkFailed(string message)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => MarkFailed(message));
                return;
            }

            StageTitleText.Text = "Export failed";
            DetailText.Text = message ?? "";
            MainProgressBar.IsIndeterminate = false;
            CancelButton.IsEnabled = false;
        }

        public void CloseWhenFinished()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => CloseWhenFinished());
                return;
            }

            // A minimized window is restored and activated before Close. The close happens in
            // either case.
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;

            Activate();

            Close();
        }
    }
}
