using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Forms; // For FolderBrowserDialog
using System.Windows;        // For MessageBox

namespace DWGExporter
{
    /// <summary>
    /// ViewModel class for the Settings window.
    /// </summary>
    public class SettingsViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Settings per export setting
        /// </summary>
        public ExportOptions SlicerToolOptions => ExportSettings.SlicerToolOptions;
        public ExportOptions SingleElementOptions => ExportSettings.SingleElementOptions;

        /// <summary>
        /// Gets or sets the default export path.
        /// </summary>
        public string AlwaysExportTo
        {
            // Every property reads and writes the shared config directly. Changes are held in
            // memory until Save is called, and only actual changes raise PropertyChanged.
            get => AppConfigManager.Config.DefaultExportPath;
            set
            {
                if (AppConfigManager.Config.DefaultExportPath != value)
                {
                    AppConfigManager.Config.DefaultExportPath = value;
                    OnPropertyChanged(nameof(AlwaysExportTo));
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the app should always export to the default export path
        /// </summary>
        public bool EnableDefaultExportPath
        {
            get => AppConfigManager.Config.EnableDefaultExportPath;
            set
            {
                if (AppConfigManager.Config.EnableDefaultExportPath != value)
                {
                    AppConfigManager.Config.EnableDefaultExportPath = value;
                    OnPropertyChanged(nameof(EnableDefaultExportPath));
                }
            }
        }


        /// <summary>
        /// Gets or sets a value indicating whether the app should export to ifc format
        /// </summary>
        public bool ExportIfc
        {
            get => AppConfigManager.Config.ExportIfc;
            set
            {
                if (AppConfigManager.Config.ExportIfc != value)
                {
                    AppConfigManager.Config.ExportIfc = value;
                    OnPropertyChanged(nameof(ExportIfc));
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the app should export to nwc format
        /// </summary>
        public bool ExportNwc
        {
            get => AppConfigManager.Config.ExportNwc;
            set
            {
                if (AppConfigManager.Config.ExportNwc != value)
                {
                    AppConfigManager.Config.ExportNwc = value;
                    OnPropertyChanged(nameof(ExportNwc));
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the app should export to nwd format
        /// </summary>
        public bool ExportNwd
        {
            get => AppConfigManager.Config.ExportNwd;
            set
            {
                if (AppConfigManager.Config.ExportNwd != value)
                {
                    AppConfigManager.Config.ExportNwd = value;
                    OnPropertyChanged(nameof(ExportNwd));
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the app should export to dwg format
        /// </summary>
        public bool ExportDwg
        {
            get => AppConfigManager.Config.ExportDwg;
            set
            {
                if (AppConfigManager.Config.ExportDwg != value)
                {
                    AppConfigManager.Config.ExportDwg = value;
                    OnPropertyChanged(nameof(ExportDwg));
                }
            }
        }



        /// <summary>
        /// Gets or sets whether to add mid-point guide to the pipe
        /// </summary>
        public bool AddPointsToPipe
        {
            get => AppConfigManager.Config.AddPointsToPipe;
            set
            {
                if (AppConfigManager.Config.AddPointsToPipe != value)
                {
                    AppConfigManager.Config.AddPointsToPipe = value;
                    OnPropertyChanged(nameof(AddPointsToPipe));
                }
            }
        }


        /// <summary>
        /// Gets or sets a value indicating whether the app should use standard name for export
        /// </summary>
        public bool UseStandardName
        {
            get => AppConfigManager.Config.UseStandardName;
            set
            {
                if (AppConfigManager.Config.UseStandardName != value)
                {
                    AppConfigManager.Config.UseStandardName = value;
                    OnPropertyChanged(nameof(UseStandardName));
                }
            }
        }


        /// <summary>
        /// Gets or sets the standard name used for export
        /// </summary>
        public string StandardName
        {
            get => AppConfigManager.Config.StandardName;
            set
            {
                if (AppConfigManager.Config.StandardName != value)
                {
                    AppConfigManager.Config.StandardName = value;
                    OnPropertyChanged(nameof(StandardName));
                }
            }
        }

        /// <summary>
        /// Gets or sets the license key used for entitlement checks.
        /// </summary>
        public string EntitlementKey
        {
            get => AppConfigManager.Config.EntitlementKey;
            set
            {
                if (AppConfigManager.Config.EntitlementKey != value)
                {
                    AppConfigManager.Config.EntitlementKey = value;
                    // A new key makes the cached entitlement result stale, so the cache is
                    // cleared. The key is saved at once, without waiting for OK.
                    EntitlementService.ResetCache();
                    AppConfigManager.Save();
                    OnPropertyChanged(nameof(EntitlementKey));
                    // Both derived properties depend on the key, so both are notified.
                    OnPropertyChanged(nameof(EntitlementStatusMessage));
                    OnPropertyChanged(nameof(IsEntitled));
                }
            }
        }

        /// <summary>
        /// Gets a brief human-readable status message about entitlement.
        /// </summary>
        public string EntitlementStatusMessage
        {
            get
            {
                // A null check result counts as not entitled.
                string message = AppConfigManager.Config.LastEntitlementCheckResult == true ? "Entitled" : "Not entitled";
                DateTime? expiry = AppConfigManager.Config.LastEntitlementExpiryUtc;
                // An expiry marks a trial, and it is reported even when the check failed.
                if (expiry.HasValue)
                {
                    TimeSpan remaining = expiry.Value - DateTime.UtcNow;
                    if (remaining > TimeSpan.Zero)
                    {
                        message += " - Trial ends in " + FormatDuration(remaining);
                    }
                    else
                    {
                        message += " - Trial expired";
                    }
                }
                return message;
            }
        }

        /// <summary>
        /// Gets whether the last entitlement check passed.
        /// </summary>
        public bool IsEntitled
        {
            get
            {
                if (AppConfigManager.Config.LastEntitlementCheckResult != true) return false;
                DateTime? expiry = AppConfigManager.Config.LastEntitlementExpiryUtc;
                // A passed check with no expiry counts as entitled with no time limit. With an
                // expiry, it counts only until that instant in UTC.
                return !expiry.HasValue || expiry.Value > DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Gets the last entitlement check timestamp (local time, for display).
        /// </summary>
        public string LastEntitlementCheckDisplay
        {
            get
            {
                DateTime? last = AppConfigManager.Config.LastEntitlementCheckUtc;
                return last.HasValue ? last.Value.ToLocalTime().ToString("g") : "Never";
            }
        }

        /// <summary>
        /// Command to browse for the default export folder.
        /// </summary>
        public ICommand BrowseCommand { get; }

        /// <summary>
        /// Command to validate entitlement and update status.
        /// </summary>
        public ICommand ValidateEntitlementCommand { get; }

        /// <summary>
        /// Initializes a new instance of the SettingsViewModel class.
        /// </summary>
        public SettingsViewModel()
        {
            // Neither command has a predicate, so both are always enabled.
            BrowseCommand = new RelayCommand(_ => BrowseFolder());
            ValidateEntitlementCommand = new RelayCommand(_ => ValidateEntitlement());
        }

        /// <summary>
        /// Opens a folder browser dialog to select the default export directory.
        /// </summary>
        private void BrowseFolder()
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    AlwaysExportTo = dialog.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Loads configuration settings from the AppConfigManager.
        /// </summary>
        public void Load()
        {
            AppConfigManager.Load();
        }


        /// <summary>
        /// Saves configuration settings via the AppConfigManager.
        /// </summary>
        public void Save()
        {
            AppConfigManager.Save();
        }

        // Implementation of INotifyPropertyChanged interface

        /// <summary>
        /// Event handler for property changed notifications.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the PropertyChanged event for a specified property.
        /// </summary>
        /// <param name="name">The name of the property that changed.</param>
        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Validates entitlement with a visible verification attempt and updates bound status for the user.
        /// </summary>
        private void ValidateEntitlement()
        {
            // Forces a fresh verification instead of a cached answer, then saves so the stored
            // result and timestamps persist.
            EntitlementService.EntitlementResult result = EntitlementService.CheckEntitlement(forceVerifyAttempt: true);
            AppConfigManager.Save();
            OnPropertyChanged(nameof(EntitlementStatusMessage));
            OnPropertyChanged(nameof(LastEntitlementCheckDisplay));
            OnPropertyChanged(nameof(IsEntitled));
            // A warning is shown only for a failure that carries a message; a silent failure only
            // updates the bound status.
            if (!result.IsEntitled && !string.IsNullOrWhiteSpace(result.FailureMessage))
            {
                System.Windows.MessageBox.Show(
                    result.FailureMessage,
                    "Entitlement",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Rounds up to the largest whole unit. For example, 36 hours gives "2 days" and 90 minutes
        /// gives "2 hours", and the result is never below "1 minute".
        /// </summary>
        private static string FormatDuration(TimeSpan remaining)
        {
            if (remaining.TotalDays >= 1)
            {
                int days = (int)Math.Ceiling(remaining.TotalDays);
                return days == 1 ? "1 day" : $"{days} days";
            }
            if (remaining.TotalHours >= 1)
            {
                int hours = (int)Math.Ceiling(remaining.TotalHours);
                return hours == 1 ? "1 hour" : $"{hours} hours";
            }
            int minutes = Math.Max((int)Math.Ceiling(remaining.TotalMinutes), 1);
            return minutes == 1 ? "1 minute" : $"{minutes} minutes";
        }
    }
}
