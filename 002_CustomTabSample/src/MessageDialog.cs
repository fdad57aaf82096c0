/*
 * Shows a WPF message box whose title defaults to "Selection Export".
 */
using System.Windows;


namespace CustomTabSample
{
    public static class MessageDialog
    {
        public static void Show(string message, string title = "Selection Export")
        {
            System.Windows.MessageBox.Show(message, title);
        }
    }
}
