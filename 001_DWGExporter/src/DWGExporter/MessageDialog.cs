/*
 * Shows modal message windows over a given owner or, without one, through NavisWindowOwnerHelper.
 * ShowError uses a styled window from the ZenteRix library. Show opens MessageWindow, which reads
 * the message line by line. Lines of the form "Label: value" become summary rows, the first
 * "Exported items" line becomes a highlighted card, and other lines become detail text. Text that
 * names an existing file or folder is rendered as a link that opens Windows Explorer there.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Documents;
using System.Diagnostics;
using System.IO;

namespace DWGExporter
{
    public static class MessageDialog
    {
        public static void ShowError(
            string message,
            string title = "DaldeLin · DWG Export Error",
            Window owner = null)
        {
            var window = new ZenteRix.MaterialMessageWindow(
                title,
                message,
                "OK",
                null,
                true)
            {
                Title  = title,
                Width  = 560,
                MinHeight = 260,
                SizeToContent = SizeToContent.Height,
            };

            // With an owner the dialog is centered on it; without one it is attached through
            // NavisWindowOwnerHelper.AttachToNavisWindow.
            if (owner != null)
            {
                window.Owner = owner;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                NavisWindowOwnerHelper.AttachToNavisWindow(window);
            }

            // Blocks until the user closes the window.
            window.ShowDialog();
        }

        public static void Show(string message, string title = "DWG Exporter", System.Windows.Forms.MessageBoxButtons buttons = System.Windows.Forms.MessageBoxButtons.OK, Window owner = null)
        {
            var window = new MessageWindow(message, title);
            if (owner != null)
            {
                window.Owner = owner;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            // Unlike ShowError, a missing owner here leaves the window unattached to any host
            // window.
            window.ShowDialog();
        }
    }

    public partial class MessageWindow : Window
    {
        public string TitleText { get; }

        public MessageWindow(string message, string title)
        {
            // Creates the named XAML elements used below, so it has to run before any of them is
            // touched.
            InitializeComponent();
            TitleText = title;
            // Makes TitleText reachable by data bindings on this window.
            DataContext = this;

            TitleBlock.Text = title;
            SubtitleBlock.Text = string.Empty;
            SubtitleBlock.Visibility = Visibility.Collapsed;

            Populate(message);
        }

        private void Populate(string message)
        {
            // Panels are cleared and the card hidden so what is shown depends only on this
            // message.
            SummaryPanel.Children.Clear();
            DetailsPanel.Children.Clear();
            HeroCard.Visibility = Visibility.Collapsed;

            // Both CRLF and LF endings are split and empty lines dropped; lines holding only
            // whitespace are skipped after Trim below.
            var lines = message.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            bool heroAssigned = false;

            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                string label;
                string value;
                if (TrySplitSummaryLine(line, out label, out value))
                {
                    // Only the first "Exported items" line, in any letter case, feeds the card; a
                    // second one falls through to a normal summary row.
                    if (!heroAssigned && string.Equals(label, "Exported items", StringComparison.OrdinalIgnoreCase))
                    {
                        HeroLabel.Text = "DWG Items Exported";
                        HeroValue.Text = value;
                        HeroCard.Visibility = Visibility.Visible;
                        heroAssigned = true;
                    }
                    else
                    {
                        SummaryPanel.Children.Add(BuildSummaryRow(label, value));
                    }
                    continue;
                }

                // Lines without a usable label/value split end up here, including URLs and
                // drive-rooted paths.
                DetailsPanel.Children.Add(BuildDetailBlock(line));
            }

            // Placeholders keep either panel from looking empty; FindResource throws if the
            // TextSecondary or TextPrimary brush is not found in the window or application
            // resources.
            if (SummaryPanel.Children.Count == 0)
            {
                SummaryPanel.Children.Add(new TextBlock
                {
                    Text = "No additional summary details were provided.",
                    Foreground = (Brush)FindResource("TextSecondary"),
                    TextWrapping = TextWrapping.Wrap
                });
            }

            if (DetailsPanel.Children.Count == 0)
            {
                DetailsPanel.Children.Add(new TextBlock
                {
                    Text = "The export finished without any extra notes.",
                    Foreground = (Brush)FindResource("TextSecondary"),
                    TextWrapping = TextWrapping.Wrap
                });
            }
        }

        private FrameworkElement BuildSummaryRow(string label, string value)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            // The label column is fixed at 160 pixels and the value takes all remaining width.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var labelBlock = new TextBlock
            {
                Text = label,
                Foreground = (Brush)FindResource("TextSecondary"),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetColumn(labelBlock, 0);
            grid.Children.Add(labelBlock);

            FrameworkElement valueElement;
            // A value that exists on disk, such as the folder in "Output folder: C:\out", is shown
            // as a link instead of plain text.
            if (IsPath(value))
            {
                // Compact drops the link's bottom margin because the row grid already has a
                // 12-pixel one.
                valueElement = BuildHyperlinkBlock(value, compact: true);
            }
            else
            {
                valueElement = new TextBlock
                {
                    Text = value,
                    Foreground = (Brush)FindResource("TextPrimary"),
                    FontSize = 15,
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap
                };
            }

            Grid.SetColumn(valueElement, 1);
            grid.Children.Add(valueElement);
            return grid;
        }

        private FrameworkElement BuildDetailBlock(string line)
        {
            if (IsPath(line))
                return BuildHyperlinkBlock(line, compact: false);

            return new TextBlock
            {
                Text = line,
                Foreground = (Brush)FindResource("TextPrimary"),
                Margin = new Thickness(0, 0, 0, 10),
                TextWrapping = TextWrapping.Wrap
            };
        }

        private TextBlock BuildHyperlinkBlock(string path, bool compact)
        {
            var block = new TextBlock
            {
                Foreground = (Brush)FindResource("TextPrimary"),
                Margin = new Thickness(0, 0, 0, compact ? 0 : 10),
                TextWrapping = TextWrapping.Wrap
            };

            // Callers pass only paths that IsPath has already found on disk. They may be relative,
            // so the full path is used because new Uri throws on text that is not absolute.
            var hyperlink = new Hyperlink(new Run(path))
            {
                NavigateUri = new Uri(Path.GetFullPath(path))
            };
            hyperlink.Foreground = (Brush)FindResource("TextPrimary");
            // Clearing the decorations removes the hyperlink's default underline.
            hyperlink.TextDecorations = null;
            // NavigateUri only carries the full path for OnLinkClick to read back.
            hyperlink.Click += OnLinkClick;

            block.Inlines.Add(hyperlink);
            return block;
        }

        private static bool TrySplitSummaryLine(string line, out string label, out string value)
        {
            label = string.Empty;
            value = string.Empty;

            int separatorIndex = line.IndexOf(':');
            // Rejects lines with no colon, a leading colon or a trailing colon; passing this also
            // ensures line[2] exists for the drive check below.
            if (separatorIndex <= 0 || separatorIndex >= line.Length - 1)
                return false;

            // Lines holding a URL or starting with a drive such as "C:\out" are left whole, since
            // their scheme or drive colon would split them wrongly.
            if (line.Contains("://") || (separatorIndex == 1 && (line[2] == '\\' || line[2] == '/')))
                return false;

            // "Output folder: C:\out" splits at its first colon into "Output folder" and "C:\out".
            label = line.Substring(0, separatorIndex).Trim();
            value = line.Substring(separatorIndex + 1).Trim();
            // Also false when trimming leaves an empty label, as with "  : x".
            return !string.IsNullOrWhiteSpace(label) && !string.IsNullOrWhiteSpace(value);
        }

        private static bool IsPath(string text)
        {
            // Checks the disk on each call, and relative text is resolved against the process's
            // current directory.
            return File.Exists(text) || Directory.Exists(text);
        }

        private void OnLinkClick(object sender, RoutedEventArgs e)
        {
            var hyperlink = sender as Hyperlink;
            if (hyperlink != null)
            {
                // LocalPath turns the file URI back into a Windows path.
                var path = hyperlink.NavigateUri.LocalPath;
                // Marked handled before opening, so the click goes no further even if opening
                // fails.
                e.Handled = true;
                try
                {
                    // A file opens Explorer with /select so its folder shows with the file
                    // highlighted. A directory is opened directly. A path removed since the dialog
                    // was built does nothing.
                    if (File.Exists(path))
                        Process.Start("explorer.exe", "/select,\"" + path + "\"");
                    else if (Directory.Exists(path))
                        Process.Start("explorer.exe", path);
                }
                catch
                {
                    // ignore open failures
                }
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so it is called only while the
            // button is pressed.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void OnOK(object sender, RoutedEventArgs e)
        {
            // ShowDialog returns true to the caller after this.
            DialogResult = true;
            Close();
        }
    }

}
