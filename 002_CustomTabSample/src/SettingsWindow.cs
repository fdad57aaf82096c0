using System;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Forms;

namespace CustomTabSample
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Lets the caller tell a Run press apart from a plain close.
        /// </summary>
        public bool RunRequested { get; private set; } = false;

        public SettingsWindow()
        {
            InitializeComponent();

            ExportPathTextBox.Text = AppConfigManager.Config.DefaultExportPath;
            ExportPathCheckBox.IsChecked = AppConfigManager.Config.EnableDefaultExportPath;
            DefaultNameTextBox.Text = AppConfigManager.Config.DefaultExportName;
            DefaultNameCheckBox.IsChecked = AppConfigManager.Config.EnableDefaultExportName;
            ExportIfcCheckBox.IsChecked = AppConfigManager.Config.ExportIfc;
            ExportNwcCheckBox.IsChecked = AppConfigManager.Config.ExportNwc;
            ExportNwdCheckBox.IsChecked = AppConfigManager.Config.ExportNwd;
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Select Default Export Path";
                dialog.ShowNewFolderButton = true;
                // Opens the folder picker at the current text when that folder exists, otherwise
                // at Documents.
                dialog.SelectedPath = Directory.Exists(ExportPathTextBox.Text)
                    ? ExportPathTextBox.Text
                    : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

                var owner = new Win32WindowOwner(this);
                if (dialog.ShowDialog(owner) == System.Windows.Forms.DialogResult.OK)
                {
                    ExportPathTextBox.Text = dialog.SelectedPath;
                }
            }
        }

        private void RunExportButton_Click(object sender, RoutedEventArgs e)
        {
            // The values are stored in the shared config before validation, so the export reads
            // them straight from AppConfigManager.
            AppConfigManager.Config.DefaultExportPath = ExportPathTextBox.Text;
            AppConfigManager.Config.EnableDefaultExportPath = ExportPathCheckBox.IsChecked == true;
            AppConfigManager.Config.DefaultExportName = DefaultNameTextBox.Text;
            AppConfigManager.Config.EnableDefaultExportName = DefaultNameCheckBox.IsChecked == true;
            AppConfigManager.Config.ExportIfc = ExportIfcCheckBox.IsChecked == true;
            AppConfigManager.Config.ExportNwc = ExportNwcCheckBox.IsChecked == true;
            AppConfigManager.Config.ExportNwd = ExportNwdCheckBox.IsChecked == true;

            // An empty format choice is corrected to IFC, so a saved config always requests at
            // least one output.
            if (!AppConfigManager.Config.ExportIfc &&
                !AppConfigManager.Config.ExportNwc &&
                !AppConfigManager.Config.ExportNwd)
            {
                AppConfigManager.Config.ExportIfc = true;
                ExportIfcCheckBox.IsChecked = true;
                System.Windows.MessageBox.Show(
                    "At least one export format must be selected. IFC has been enabled.",
                    "Selection Export",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            // Properties, colours, transparency and hierarchy metadata are always on for both
            // option sets, whatever was saved before.
            ExportSettings.SlicerToolOptions.ExportProperties    = true;
            ExportSettings.SlicerToolOptions.ExportColors        = true;
            ExportSettings.SlicerToolOptions.ExportTransparency  = true;
            ExportSettings.SlicerToolOptions.IncludeHierarchyMetadata = true;

            AppConfigManager.Config.ExportProperties    = true;
            AppConfigManager.Config.ExportColors        = true;
            AppConfigManager.Config.ExportTransparency  = true;
            AppConfigManager.Config.IncludeHierarchyMetadata = true;

            // Preserve the retired toggles' earlier enabled defaults.
            ExportSettings.SingleElementOptions.ExportProperties    = true;
            ExportSettings.SingleElementOptions.ExportColors        = true;
            ExportSettings.SingleElementOptions.ExportTransparency  = true;
            ExportSettings.SingleElementOptions.IncludeHierarchyMetadata = true;

            // Saved before closing, so the export started next reads the persisted values.
            AppConfigManager.Save();
            RunRequested = true;
            Close();
        }

        private sealed class Win32WindowOwner : System.Windows.Forms.IWin32Window
        {
            public Win32WindowOwner(Window window)
            {
                // The handle is taken when the folder dialog is opened, while the window is
                // already shown, so it is non-zero.
                Handle = new WindowInteropHelper(window).Handle;
            }

            public IntPtr Handle { get; }
        }
    }
}
