/*
 * Shows message dialogs. Each method first tries the styled MaterialMessageWindow, and if creating
 * or showing it throws, it falls back to a standard WPF MessageBox with the same title and text.
 */
using System.Windows;

namespace ZenteRix
{
    public static class DialogService
    {
        public static void ShowInfo(string title, string message)
        {
            try
            {
                var dialog = new MaterialMessageWindow(title, message);
                dialog.ShowDialog();
            }
            catch
            {
                MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        public static bool ShowWarning(string title, string message, string confirmText, string cancelText)
        {
            try
            {
                var dialog = new MaterialMessageWindow(title, message, confirmText, cancelText, isWarning: true);
                bool? result = dialog.ShowDialog();
                // ShowDialog returns a nullable bool, so closing the window without pressing a
                // button yields false here.
                return result == true;
            }
            catch
            {
                // The default result is Cancel, and only OK maps to true.
                return MessageBox.Show(
                           message,
                           title,
                           MessageBoxButton.OKCancel,
                           MessageBoxImage.Warning,
                           MessageBoxResult.Cancel) == MessageBoxResult.OK;
            }
        }
    }
}
