/*
 * Shows an about dialog filled from three caller-supplied strings, with a close button and a mail
 * link that is opened through the system shell.
 */
using System.Diagnostics;
using System.Windows;

namespace IxnoRen
{
    public partial class AboutWindow : Window
    {
        public AboutWindow(string appVersion, string dongleStatus, string firmwareVersion)
        {
            InitializeComponent();

            VersionTextBlock.Text = $"Version {appVersion}";
            // A null, empty or whitespace-only status falls back to a fixed placeholder instead of
            // leaving the field blank, and the firmware line below does the same.
            DongleStatusValueTextBlock.Text = string.IsNullOrWhiteSpace(dongleStatus)
                ? "Kein Dongle"
                : dongleStatus;
            FirmwareValueTextBlock.Text = string.IsNullOrWhiteSpace(firmwareVersion)
                ? "nicht erkannt"
                : firmwareVersion;
        }

        private void EmailHyperlink_Click(object sender, RoutedEventArgs e)
        {
            OpenUri("mailto:kontakt@support.example");
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private static void OpenUri(string uri)
        {
            try
            {
                // UseShellExecute lets the operating system pick the handler registered for the
                // mailto scheme; any failure is shown as a warning box instead of being thrown.
                Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Der Link konnte nicht geöffnet werden.\n\n{ex.Message}",
                    "Luximator",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
    }
}
