/*
 * Exposes the exporter settings for WPF binding by reading and writing straight through
 * AppConfigManager.Config. Every edit changes the shared configuration at once and reaches disk on
 * the next Save or at process exit. Setters raise PropertyChanged only when the value actually
 * differs. BrowseCommand opens a folder picker and sends the chosen path through the
 * AlwaysExportTo setter, so bindings are told of the change.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Forms;

namespace CustomTabSample
{
    public class SettingsViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// These return the two shared static option objects from ExportSettings, so bound edits
        /// change what every user of ExportSettings sees.
        /// </summary>
        public ExportOptions SlicerToolOptions => ExportSettings.SlicerToolOptions;
        public ExportOptions SingleElementOptions => ExportSettings.SingleElementOptions;


        public string AlwaysExportTo
        {
            get => AppConfigManager.Config.DefaultExportPath;
            set
            {
                // Because the value is compared first, assigning the current value again raises no
                // PropertyChanged.
                if (AppConfigManager.Config.DefaultExportPath != value)
                {
                    AppConfigManager.Config.DefaultExportPath = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool EnableDefaultExportPath
        {
            get => AppConfigManager.Config.EnableDefaultExportPath;
            set
            {
                if (AppConfigManager.Config.EnableDefaultExportPath != value)
                {
                    AppConfigManager.Config.EnableDefaultExportPath = value;
                    OnPropertyChanged();
                }
            }
        }

        public string DefaultExportName
        {
            get => AppConfigManager.Config.DefaultExportName;
            set
            {
                // Any string is stored here, even an empty one. AppConfigManager puts back
                // "NavisExport" for a blank name when it next saves or loads.
                if (AppConfigManager.Config.DefaultExportName != value)
                {
                    AppConfigManager.Config.DefaultExportName = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool EnableDefaultExportName
        {
            get => AppConfigManager.Config.EnableDefaultExportName;
            set
            {
                if (AppConfigManager.Config.EnableDefaultExportName != value)
                {
                    AppConfigManager.Config.EnableDefaultExportName = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool ExportIfc
        {
            get => AppConfigManager.Config.ExportIfc;
            set
            {
                if (AppConfigManager.Config.ExportIfc != value)
                {
                    AppConfigManager.Config.ExportIfc = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool ExportNwc
        {
            get => AppConfigManager.Config.ExportNwc;
            set
            {
                if (AppConfigManager.Config.ExportNwc != value)
                {
                    AppConfigManager.Config.ExportNwc = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool ExportNwd
        {
            get => AppConfigManager.Config.ExportNwd;
            set
            {
                // Turning all three formats off is allowed here. AppConfigManager turns NWD back
                // on when it next saves or loads.
                if (AppConfigManager.Config.ExportNwd != value)
                {
                    AppConfigManager.Config.ExportNwd = value;
                    OnPropertyChanged();
                }
            }
        }

        public SettingsViewModel()
        {
            BrowseCommand = new RelayCommand(_ => BrowseFolder());
        }

        public ICommand BrowseCommand { get; }

        private void BrowseFolder()
        {
            using var dialog = new FolderBrowserDialog();
            // Only an OK result changes the path; cancelling leaves it as it was. The dialog is
            // disposed when the method exits.
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                AlwaysExportTo = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// Load replaces the shared Config object with a new one. The getters above read it again
        /// on each call, but no PropertyChanged is raised here.
        /// </summary>
        public void Load() => AppConfigManager.Load();
        public void Save() => AppConfigManager.Save();

        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
