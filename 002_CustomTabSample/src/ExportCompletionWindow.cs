/*
 * Builds the closing dialog entirely from its constructor arguments: the title and message are set
 * first, an error recolours the title bar, and Populate then fills or hides the report sections.
 * Populate turns each report figure into a two-column row built in code, styled with the window's
 * TextSecondary and TextPrimary resources. Output paths that exist on disk become hyperlinks whose
 * Tag carries the path to OnLinkClick, which opens Explorer on it. The remaining handlers let the
 * custom title bar drag the window and the OK button close it.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace CustomTabSample
{
    /// <summary>
    /// Closing dialog of a selection export: the message, and for a finished export the figures
    /// of its <see cref="ExportReport"/> and links to the written files. The caller sets Owner,
    /// placement and Topmost and shows it with ShowDialog.
    /// </summary>
    public partial class ExportCompletionWindow : Window
    {
        /// <summary>
        /// Fills the dialog. An error shows the message alone under a red title bar; a null report
        /// leaves out the item count, the summary and the file list.
        /// </summary>
        public ExportCompletionWindow(string title, string message, bool isError, ExportReport? report = null)
        {
            InitializeComponent();

            // TitleBlock copies the resolved Title, so the custom title bar shows the same text as
            // the window caption, including the fallback when title is null.
            Title = title ?? "Selection Export";
            TitleBlock.Text = Title;
            MessageText.Text = message ?? string.Empty;
            if (isError)
            {
                // Only an error changes the bar; otherwise it keeps the background it already has.
                TitleBar.Background = new SolidColorBrush(Color.FromRgb(0x9B, 0x1C, 0x1C));
            }

            Populate(report);
        }

        private void Populate(ExportReport? report)
        {
            // Clearing first keeps rows and links from piling up if Populate runs on a window that
            // is already filled.
            SummaryPanel.Children.Clear();
            OutputsPanel.Children.Clear();

            if (report == null)
            {
                HeroCard.Visibility = Visibility.Collapsed;
                SummarySection.Visibility = Visibility.Collapsed;
                OutputsSection.Visibility = Visibility.Collapsed;
                return;
            }

            // "N0" groups thousands with no decimals in the user's culture, so 12345 shows as
            // "12,345" under en-US.
            HeroValue.Text = report.PiecesExported.ToString("N0", CultureInfo.CurrentCulture);

            AddSummaryRow("Items found", report.PiecesFound.ToString("N0", CultureInfo.CurrentCulture));
            AddSummaryRow("Fully inside section box", report.FullyContainedPieces.ToString("N0", CultureInfo.CurrentCulture));
            AddSummaryRow("Clipped at section box", report.ClippedPieces.ToString("N0", CultureInfo.CurrentCulture));
            AddSummaryRow("Fragments checked", report.FragmentsChecked.ToString("N0", CultureInfo.CurrentCulture));
            AddSummaryRow("Fragments outside box", report.FragmentsFiltered.ToString("N0", CultureInfo.CurrentCulture));
            AddSummaryRow("Triangles exported", report.TrianglesExported.ToString("N0", CultureInfo.CurrentCulture));
            AddSummaryRow("Geometry failures", report.GeometryFailures.ToString("N0", CultureInfo.CurrentCulture));
            // The three durations go through FormatDuration, so each picks its own unit from its
            // own length.
            AddSummaryRow("Scan time", FormatDuration(report.ScanDuration));
            AddSummaryRow("Processing time", FormatDuration(report.ProcessingDuration));
            AddSummaryRow("Total time", FormatDuration(report.TotalDuration));

            // OutputPaths defaults to an empty array but can be set to null, so the fallback keeps
            // the loop from throwing.
            string[] paths = report.OutputPaths ?? Array.Empty<string>();
            foreach (string path in paths)
            {
                // Blank entries add no block, so a list of only blanks also ends with the section
                // hidden below.
                if (!string.IsNullOrWhiteSpace(path))
                {
                    OutputsPanel.Children.Add(BuildPathBlock(path));
                }
            }

            // An empty file list would leave only a heading, so the section is hidden instead.
            if (OutputsPanel.Children.Count == 0)
            {
                OutputsSection.Visibility = Visibility.Collapsed;
            }
        }

        private void AddSummaryRow(string label, string value)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            // A fixed 180-unit label column lines the values up across all rows; the star column
            // takes the rest of the width.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var labelBlock = new TextBlock
            {
                Text = label,
                Foreground = (Brush)FindResource("TextSecondary"),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(labelBlock, 0);
            grid.Children.Add(labelBlock);

            var valueBlock = new TextBlock
            {
                Text = value,
                Foreground = (Brush)FindResource("TextPrimary"),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(valueBlock, 1);
            grid.Children.Add(valueBlock);

            SummaryPanel.Children.Add(grid);
        }

        /// <summary>
        /// A file that exists becomes a link that shows it in Explorer; any other text stays plain.
        /// </summary>
        private TextBlock BuildPathBlock(string path)
        {
            var block = new TextBlock
            {
                Foreground = (Brush)FindResource("TextPrimary"),
                Margin = new Thickness(0, 0, 0, 8),
                TextWrapping = TextWrapping.Wrap
            };

            // Both checks are needed because an output may be a file or a folder; a path that
            // exists as neither, such as one deleted since the export, stays plain text.
            if (!File.Exists(path) && !Directory.Exists(path))
            {
                block.Text = path;
                return block;
            }

            // The Tag holds the path for OnLinkClick, and clearing TextDecorations removes the
            // usual hyperlink underline.
            var hyperlink = new Hyperlink(new Run(path))
            {
                Tag = path,
                Foreground = (Brush)FindResource("TextPrimary"),
                TextDecorations = null
            };
            hyperlink.Click += OnLinkClick;
            block.Inlines.Add(hyperlink);
            return block;
        }

        private static string FormatDuration(TimeSpan duration)
        {
            // "850 ms" below a second, "12.3 s" below a minute, then "4 min 05 s".
            if (duration < TimeSpan.FromSeconds(1))
            {
                return Math.Max(0, duration.TotalMilliseconds).ToString("F0", CultureInfo.CurrentCulture) + " ms";
            }

            if (duration < TimeSpan.FromMinutes(1))
            {
                // F1 keeps one decimal, e.g. 12.34 seconds gives "12.3 s".
                return duration.TotalSeconds.ToString("F1", CultureInfo.CurrentCulture) + " s";
            }

            // For 90.5 seconds, TotalMinutes is about 1.51 and the cast truncates it to 1, while
            // Seconds is 30, giving "1 min 30 s".
            return ((long)duration.TotalMinutes).ToString(CultureInfo.CurrentCulture) + " min " +
                   duration.Seconds.ToString("00", CultureInfo.CurrentCulture) + " s";
        }

        private void OnLinkClick(object sender, RoutedEventArgs e)
        {
            if (sender is Hyperlink hyperlink && hyperlink.Tag is string path)
            {
                // The click is marked handled before Explorer is started, so it does not bubble
                // further even when Process.Start throws.
                e.Handled = true;
                try
                {
                    // A file is opened with /select so that Explorer highlights it in its folder,
                    // while a folder opens itself; the quotes keep a path with spaces as one
                    // argument.
                    if (File.Exists(path))
                        Process.Start("explorer.exe", "/select,\"" + path + "\"");
                    else if (Directory.Exists(path))
                        Process.Start("explorer.exe", "\"" + path + "\"");
                }
                catch
                {
                    // ignore open failures
                }
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // WPF's DragMove throws unless the left button is down, hence the check.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void OnOK(object sender, RoutedEventArgs e)
        {
            // Close rather than DialogResult, so the window also closes cleanly when it was shown
            // without ShowDialog.
            Close();
        }
    }
}
