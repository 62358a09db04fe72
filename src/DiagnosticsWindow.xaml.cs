/*
 * Provides a diagnostics view that mirrors and drives state owned by the main window. On load it
 * fills the ports, state and log once, then a 250 ms dispatcher timer polls the state and log
 * until the window closes. Button handlers forward to the main window's Diagnostic members and
 * refresh locally where needed. The _refreshingPorts flag marks combo box changes made by code so
 * they are not passed back as user choices.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace IxnoRen
{
    public partial class DiagnosticsWindow : Window
    {
        private readonly MainWindow _mainWindow;
        private readonly DispatcherTimer _refreshTimer;
        /// <summary>
        /// Set while code changes the combo box so that SelectionChanged ignores those changes.
        /// </summary>
        private bool _refreshingPorts;
        /// <summary>
        /// Holds the text last written to the log box, which lets ticks skip rewriting an unchanged
        /// log.
        /// </summary>
        private string _lastLogText = string.Empty;

        public DiagnosticsWindow(MainWindow mainWindow)
        {
            InitializeComponent();

            _mainWindow = mainWindow;
            _refreshTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };
            _refreshTimer.Tick += RefreshTimer_Tick;

            Loaded += DiagnosticsWindow_Loaded;
            Closed += DiagnosticsWindow_Closed;
        }

        private void DiagnosticsWindow_Loaded(object? sender, RoutedEventArgs e)
        {
            RefreshAll();
            _refreshTimer.Start();
        }

        private void DiagnosticsWindow_Closed(object? sender, EventArgs e)
        {
            // Stops polling the main window once this window is gone.
            _refreshTimer.Stop();
        }

        private void RefreshTimer_Tick(object? sender, EventArgs e)
        {
            RefreshState();
            RefreshLog();
        }

        private void RefreshAll()
        {
            RefreshPorts();
            RefreshState();
            // The log is forced because the cache starts empty: an empty log would otherwise be
            // skipped and the box would not scroll.
            RefreshLog(force: true);
        }

        private void RefreshPorts()
        {
            _refreshingPorts = true;
            try
            {
                // The selection is read before ItemsSource is replaced, so it can be restored on
                // the new list; it is restored only if the main window has a port.
                var selectedPort = _mainWindow.DiagnosticSelectedPort;
                PortComboBox.ItemsSource = _mainWindow.DiagnosticGetPorts();

                if (!string.IsNullOrWhiteSpace(selectedPort))
                    PortComboBox.SelectedItem = selectedPort;
            }
            finally
            {
                _refreshingPorts = false;
            }
        }

        private void RefreshState()
        {
            ConnectButton.Content = _mainWindow.DiagnosticConnectButtonText;
            DemoModeButton.Content = _mainWindow.DiagnosticDemoButtonText;
            StatusTextBlock.Text = _mainWindow.DiagnosticDongleStatusText;

            // Demo mode takes precedence over the connection flag: blue for demo, green when
            // connected, red otherwise.
            if (_mainWindow.DiagnosticDemoModeActive)
                StatusDot.Fill = System.Windows.Media.Brushes.SteelBlue;
            else if (_mainWindow.DiagnosticDongleConnected)
                StatusDot.Fill = System.Windows.Media.Brushes.SeaGreen;
            else
                StatusDot.Fill = System.Windows.Media.Brushes.IndianRed;

            var selectedPort = _mainWindow.DiagnosticSelectedPort;
            // The port is re-selected only when it differs, ignoring case, so ticks do not keep
            // resetting the box; a blank main-window port leaves the box unchanged.
            if (!string.IsNullOrWhiteSpace(selectedPort) &&
                !string.Equals(PortComboBox.SelectedItem as string, selectedPort, StringComparison.OrdinalIgnoreCase))
            {
                _refreshingPorts = true;
                try
                {
                    PortComboBox.SelectedItem = selectedPort;
                }
                finally
                {
                    _refreshingPorts = false;
                }
            }
        }

        private void RefreshLog(bool force = false)
        {
            var logText = _mainWindow.DiagnosticLogText;
            if (!force && string.Equals(logText, _lastLogText, StringComparison.Ordinal))
                return;

            // This is measured before the text is replaced. Being within 30 units of the bottom
            // counts as at the bottom, so new lines scroll into view unless the user has scrolled
            // up.
            var wasAtBottom = LogTextBox.VerticalOffset >= (LogTextBox.ExtentHeight - LogTextBox.ViewportHeight - 30);
            _lastLogText = logText;
            LogTextBox.Text = logText;

            if (force || wasAtBottom)
                LogTextBox.ScrollToEnd();
        }

        private void PortComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (_refreshingPorts)
                return;

            _mainWindow.DiagnosticSelectPort(PortComboBox.SelectedItem as string);
        }

        private void RefreshPorts_Click(object? sender, RoutedEventArgs e)
        {
            _mainWindow.DiagnosticRefreshPorts();
            RefreshPorts();
            RefreshState();
        }

        private void Connect_Click(object? sender, RoutedEventArgs e)
        {
            // The displayed port is pushed first so the toggle acts on it even if a selection
            // event was suppressed.
            _mainWindow.DiagnosticSelectPort(PortComboBox.SelectedItem as string);
            _mainWindow.DiagnosticToggleDongle();
        }

        private void DemoMode_Click(object? sender, RoutedEventArgs e)
        {
            _mainWindow.DiagnosticToggleDemoMode();
            // Refreshing right away updates the button text and status dot without waiting for the
            // next tick.
            RefreshState();
        }

        private void Help_Click(object? sender, RoutedEventArgs e)
        {
            _mainWindow.DiagnosticHelp();
        }

        private void Scan_Click(object? sender, RoutedEventArgs e)
        {
            _mainWindow.DiagnosticScan();
        }

        private void Status_Click(object? sender, RoutedEventArgs e)
        {
            _mainWindow.DiagnosticStatus();
        }

        private void ParserTest_Click(object? sender, RoutedEventArgs e)
        {
            _mainWindow.DiagnosticParserTest();
        }

        private void ClearLog_Click(object? sender, RoutedEventArgs e)
        {
            _mainWindow.DiagnosticClearLog();
            // The log is forced so the box is rewritten and scrolled at once instead of on the
            // next tick.
            RefreshLog(force: true);
        }

        private void Close_Click(object? sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
