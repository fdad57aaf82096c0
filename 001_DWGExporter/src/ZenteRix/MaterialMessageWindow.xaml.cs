/*
 * Code-behind for a modal message dialog. The constructor fills in the title, the message, the
 * header glyph and the buttons, and picks styles from resources found at run time. Button clicks
 * set DialogResult, so ShowDialog returns true for the primary button and false for the secondary
 * one.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ZenteRix
{
    public partial class MaterialMessageWindow : Window
    {
        public MaterialMessageWindow(string title, string message, string primaryButtonText = "OK", string secondaryButtonText = null, bool isWarning = false)
        {
            InitializeComponent();

            TitleBlock.Text = title;
            MessageBlock.Text = message;

            // The pattern match only succeeds for a Color resource, so a missing or differently
            // typed resource leaves warnBrush null.
            var warnBrush = TryFindResource("MaterialDesignValidationErrorColor") is Color warnColor ? new SolidColorBrush(warnColor) : null;
            // Falls back to white if the warning color resource cannot be found.
            HeaderIcon.Foreground = isWarning && warnBrush != null ? warnBrush : Brushes.White;
            HeaderIcon.Text = isWarning ? "!" : "i";
            PrimaryButton.Content = primaryButtonText;
            // Warnings get an outlined primary button and info dialogs a contained one.
            SetButtonStyle(PrimaryButton, isWarning ? "MaterialDesignOutlinedButton" : "MaterialDesignContainedButton");

            // With null or blank text the secondary button is left as the XAML defines it, which
            // gives the one-button dialog ShowInfo uses.
            if (!string.IsNullOrWhiteSpace(secondaryButtonText))
            {
                SecondaryButton.Content = secondaryButtonText;
                SecondaryButton.Visibility = Visibility.Visible;
                SetButtonStyle(SecondaryButton, "MaterialDesignOutlinedButton");
            }
        }

        private void OnPrimaryClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult is what makes ShowDialog return true to
            // DialogService.ShowWarning.
            DialogResult = true;
            Close();
        }

        private void OnSecondaryClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void SetButtonStyle(System.Windows.Controls.Button button, string resourceKey)
        {
            // If the style key is not found, the button keeps its current style instead of
            // failing.
            if (TryFindResource(resourceKey) is Style style)
            {
                button.Style = style;
            }
        }

        private void OnDragWindow(object sender, MouseButtonEventArgs e)
        {
            // DragMove requires the left button to be down, so the check keeps other mouse buttons
            // from starting a drag.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
    }
}
