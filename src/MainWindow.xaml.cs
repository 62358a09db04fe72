/*
 * Runs the main window's lifetime, its main menu and a bridge for the diagnostics window. The
 * constructor loads the settings before the view is built and sets up two timers; Loaded then
 * fills the lists, scans the ports and starts the dongle monitor, and Closing stops the timers and
 * closes the serial port. The configuration lives in three JSON files: the settings, the hierarchy
 * state and the energy settings. Export bundles their text into one file, import writes the parts
 * back and reloads them through ReloadConfigurationFromDisk, and reset overwrites them with empty
 * defaults. The internal Diagnostic members let the diagnostics window read controls and fire the
 * same click handlers a user would.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using IxnoRen.Models;
using IxnoRen.Services;
using Microsoft.Win32;

namespace IxnoRen
{
    public partial class MainWindow : Window
    {
        private const string CurrentUiLanguage = "de-DE";

        /// <summary>
        /// The one open diagnostics window, or null; the Closed handler set in Diagnostics_Click
        /// clears it so the next click creates a new window.
        /// </summary>
        private DiagnosticsWindow? _diagnosticsWindow;

        private const string FirmwareManifestUrl = "https://updates.example/firmware/latest.json";
        private bool _automaticFirmwareCheckCompleted;
        /// <summary>
        /// Name of the group whose lamps are in _multiConnectedLampAddresses; cleared together with
        /// that list on import and reset.
        /// </summary>
        private string? _multiConnectedGroupName;
        private const string LastConnectionGroup = "GROUP";
        private const string LastConnectionLamp = "LAMP";
        private const int MaxGroupLamps = 5;
        private const int MaxRooms = 2;
        private DispatcherTimer? _hierarchyRefreshTimer;
        private Point _hierarchyDragStartPoint;
        private string? _draggedLampAddress;
        private HierarchyNodeInfo? _contextHierarchyNode;
        private string? _selectedHierarchyKey;
        private bool _restoringHierarchySelection;
        private bool _automaticSelectionConnectionInProgress;
        /// <summary>
        /// Fires every 3 seconds once MainWindow_Loaded starts it, and is stopped when the window
        /// closes.
        /// </summary>
        private readonly DispatcherTimer _dongleMonitorTimer;
        private readonly DispatcherTimer _brightnessAutoSendTimer;
        private bool _isBusy;
        /// <summary>
        /// Address of the single connected lamp; import and reset test it together with the multi
        /// list to decide whether a disconnect must be sent.
        /// </summary>
        private string? _connectedLampAddress;
        private string? _connectedLampName;
        private bool _updatingBrightnessControls;
        private bool _brightnessSendInProgress;
        private int? _pendingBrightnessValue;
        private bool _manualDongleDisconnect;
        private string? _lastKnownCommandPort;
        private string? _firmwareVersion;
        private string? _lastLoggedStatus;
        private LampProfile? _currentProfile;
        private bool _refreshingProfileGrid;
        private bool _profileDirty;
        private ProfilePoint? _pendingProfileSortPoint;
        /// <summary>
        /// Set only while SettingsMenuItem_Click writes the price text box itself, so that write
        /// can be told apart from typing.
        /// </summary>
        private bool _updatingElectricityPriceText;
        /// <summary>
        /// While true, export and import are refused and the menu offers to end demo mode instead
        /// of starting it.
        /// </summary>
        private bool _demoMode;
        private DemoWindow? _demoWindow;
        private LampProfile? _preDemoProfile;
        private bool _preDemoProfileDirty;
        private string? _preDemoSelectedHierarchyKey;
        private bool _closeInProgress;
        private bool _allowClose;
        /// <summary>
        /// Set first in MainWindow_Closing and never cleared, because the window is closing.
        /// </summary>
        private bool _isShuttingDown;
        private bool _resumeRecoveryInProgress;
        private bool _donglePresenceCheckInProgress;
        /// <summary>
        /// The serial connection to the dongle; import and reset send a disconnect only while
        /// IsOpen is true.
        /// </summary>
        private readonly SerialCommandService _commandPort = new();
        private readonly AppSettingsService _settingsService = new();
        private AppSettings _settings;
        private List<Lamp> _lamps = new();
        private readonly HierarchyState _hierarchyState = new();
        private readonly List<LampGroup> _demoGroups = new();
        /// <summary>
        /// The per-lamp lookups below are keyed by address and compare keys ignoring case, so the
        /// same address in another letter case finds the same entry.
        /// </summary>
        private readonly Dictionary<string, int> _demoBrightness = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, LampProfile> _demoProfiles = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _knownOperatingModes = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int?> _knownBrightness = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _knownActiveProfiles = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _detectedLampTypes = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _detectedLampPowerWatts = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Normalized addresses of the connected group; the order gives the dongle's multi slot
        /// numbers, starting at 1.
        /// </summary>
        private readonly List<string> _multiConnectedLampAddresses = new();
        private readonly HashSet<string> _expandedHierarchyKeys = new(StringComparer.OrdinalIgnoreCase);
        private string? _lastHierarchySignature;
        private string? _busyMessage;
        private DonglePorts _detectedDonglePorts = new();
        /// <summary>
        /// The default price and currency; ResetConfigurationMenuItem_Click restores these same two
        /// values.
        /// </summary>
        private double _electricityPricePerKwh = 0.35;
        private string _electricityCurrencyCode = "EUR";

        public MainWindow()
        {
            // Loaded before the view is built, since handlers raised while it is built may read
            // the groups.
            _settings = _settingsService.Load();

            InitializeComponent();

            // A short pause after the last slider or text change, so dragging the slider sends
            // one brightness command instead of dozens.
            _brightnessAutoSendTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(300)
            };
            _brightnessAutoSendTimer.Tick += BrightnessAutoSendTimer_Tick;

            // Not started here; MainWindow_Loaded starts it once the lists and the port scan are
            // ready.
            _dongleMonitorTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3)
            };
            _dongleMonitorTimer.Tick += DongleMonitorTimer_Tick;

            // Wired last, so both timers exist before Loaded or Closing can use them.
            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs first, so the price and currency controls already hold the saved values when
            // the lists load.
            LoadEnergySettings();
            RefreshGroupList();
            RefreshLampList();
            // Fills the port list and scans for the dongle; UpdateDongleUiState then shows the
            // result of that scan.
            RefreshPortList(autoScan: true);
            UpdateDongleUiState();
            // Started last, so no monitor tick runs before the port list has been filled.
            _dongleMonitorTimer.Start();
        }

        private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Set first, so a scan still running stops at its next step instead of loading lamps
            // into a closing window.
            _isShuttingDown = true;
            // The timers stop before the port closes, so no tick can send to a port that is
            // already closed.
            _dongleMonitorTimer.Stop();
            _brightnessAutoSendTimer.Stop();
            _hierarchyRefreshTimer?.Stop();
            _commandPort.Close();
        }

        private void AboutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Falls back to "Kein Dongle" when the status text block or its text is null.
            var dongleStatus = DongleStatusTextBlock?.Text?.Trim() ?? "Kein Dongle";
            var firmwareText = string.IsNullOrWhiteSpace(_firmwareVersion) ? "nicht erkannt" : _firmwareVersion;
            var aboutWindow = new AboutWindow("0.21", dongleStatus, firmwareText)
            {
                Owner = this
            };

            // The dialog is modal and its result is ignored; it only shows information.
            _ = aboutWindow.ShowDialog();
        }

        private void MainMenuButton_Click(object sender, RoutedEventArgs e)
        {
            if (MainMenuButton.ContextMenu == null)
            {
                return;
            }

            // The header follows the current mode, and the entry is disabled while a busy
            // operation runs so the mode cannot switch mid-task.
            DemoMenuItem.Header = _demoMode ? "Demomodus beenden" : "Demomodus";

            DemoMenuItem.IsEnabled = !_isBusy;
            // German is the only UI language, so the entry is checked every time the menu opens.
            GermanLanguageMenuItem.IsChecked = true;

            MainMenuButton.ContextMenu.PlacementTarget = MainMenuButton;
            MainMenuButton.ContextMenu.IsOpen = true;
        }

        private void SettingsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var window = new SettingsWindow(_electricityPricePerKwh, _electricityCurrencyCode)
            {
                Owner = this
            };
            // Closing or cancelling the dialog leaves the price, the currency and the file
            // unchanged.
            if (window.ShowDialog() != true)
            {
                return;
            }

            // The flag frames the programmatic write; with the current culture a price of 0.35
            // appears as "0,35" under German settings.
            _updatingElectricityPriceText = true;
            ElectricityPriceTextBox.Text = window.ElectricityPricePerKwh
                .ToString("0.00", CultureInfo.CurrentCulture);
            _updatingElectricityPriceText = false;

            _electricityPricePerKwh = window.ElectricityPricePerKwh;
            // Normalized before it is stored, so the saved file and the unit label use the same
            // code.
            _electricityCurrencyCode = NormalizeCurrencyCode(window.CurrencyCode);

            if (ElectricityCurrencyUnitTextBlock != null)
            {
                // The unit label is the currency symbol followed by "/kWh", so it changes at once
                // with the chosen currency.
                ElectricityCurrencyUnitTextBlock.Text =
                    GetCurrencySymbol(_electricityCurrencyCode) + "/kWh";
            }

            // Saved before the estimate is recomputed; a failed save is only logged, and the new
            // price still takes effect for this session.
            SaveEnergySettings();
            UpdateProfileEnergyEstimate();
        }

        private void GermanLanguageMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Currently German is the only active UI language.
            // The menu entry remains checked and no further action is required.
            GermanLanguageMenuItem.IsChecked = true;
        }

        private void DemoMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same handler as the demo button, then updates the lamp controls and the
            // status line for the new mode.
            DemoMode_Click(sender, e);
            UpdateLampControlState();
            UpdateStatusDisplay();
        }

        private void ExportConfigurationMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Refused in demo mode, because the in-memory data then describes demo lamps and
            // groups and not the real configuration.
            if (_demoMode)
            {
                MessageBox.Show(
                    "Die reale Luximator-Konfiguration kann im Demomodus nicht exportiert werden.",
                    "Konfiguration exportieren",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            try
            {
                // All three parts are saved first, so the files read below match what is in memory
                // right now.
                SaveSettings();
                SaveHierarchyState();
                SaveEnergySettings();

                var exportBundle = new LuximatorConfigurationBundle
                {
                    SettingsJson = ReadConfigurationFileOrDefault(
                        _settingsService.SettingsFile,
                        JsonSerializer.Serialize(_settings, new JsonSerializerOptions { WriteIndented = true })),
                    HierarchyJson = ReadConfigurationFileOrDefault(
                        HierarchyStateFile,
                        JsonSerializer.Serialize(_hierarchyState, new JsonSerializerOptions { WriteIndented = true })),
                    EnergySettingsJson = ReadConfigurationFileOrDefault(
                        GetEnergySettingsFilePath(),
                        JsonSerializer.Serialize(new EnergySettings
                        {
                            ElectricityPricePerKwh = _electricityPricePerKwh,
                            CurrencyCode = _electricityCurrencyCode
                        }, new JsonSerializerOptions { WriteIndented = true }))
                };

                var sfd = new SaveFileDialog
                {
                    Title = "Luximator-Konfiguration exportieren",
                    Filter = "Luximator-Konfiguration (*.luxconfig)|*.luxconfig|JSON-Datei (*.json)|*.json",
                    DefaultExt = ".luxconfig",
                    AddExtension = true,
                    FileName = $"Luximator-Konfiguration-{DateTime.Now:yyyy-MM-dd}.luxconfig"
                };

                // Cancelling the dialog returns here, but the three saves above have already run.
                if (sfd.ShowDialog(this) != true)
                {
                    return;
                }

                var json = JsonSerializer.Serialize(exportBundle, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(sfd.FileName, json);

                AppendOutput("KONFIG EXPORT: " + sfd.FileName);
                MessageBox.Show(
                    "Die komplette Luximator-Konfiguration wurde exportiert.",
                    "Konfiguration exportieren",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Errors from saving, reading or writing all end here; they are logged and shown,
                // and no export file is reported.
                AppendOutput("KONFIG EXPORT FEHLER: " + ex.Message);
                MessageBox.Show(
                    ex.Message,
                    "Konfiguration exportieren",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private async void ImportConfigurationMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (_demoMode)
            {
                MessageBox.Show(
                    "Bitte den Demomodus zuerst beenden.",
                    "Konfiguration importieren",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var dialog = new OpenFileDialog
            {
                Title = "Luximator-Konfiguration importieren",
                Filter = "Luximator-Konfiguration (*.luxconfig;*.json)|*.luxconfig;*.json|Alle Dateien (*.*)|*.*"
            };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            try
            {
                var json = File.ReadAllText(dialog.FileName);
                var bundle = JsonSerializer.Deserialize<LuximatorConfigurationBundle>(json);
                // A file is accepted only if it has format version 1 and its product name matches,
                // ignoring case; anything else throws and is reported by the catch below.
                if (bundle == null || bundle.FormatVersion != 1 || !string.Equals(bundle.Product, "Luximator", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Die Datei ist keine unterstützte Luximator-Konfiguration.");
                }

                // The user confirms only after the file has been read and checked, and before
                // anything on disk changes.
                var result = MessageBox.Show(
                    "Die aktuelle Konfiguration wird vollständig durch die importierte Konfiguration ersetzt.\n\nFortfahren?",
                    "Konfiguration importieren",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                if (result != MessageBoxResult.Yes)
                {
                    return;
                }

                // Disconnects only when a lamp or group is connected and the port is open; errors
                // from the disconnect are ignored so the import still goes on.
                if ((!string.IsNullOrWhiteSpace(_connectedLampAddress) || _multiConnectedLampAddresses.Count > 0) && _commandPort.IsOpen)
                {
                    try { await DisconnectAnyBleForScanAsync(); } catch { }
                    _connectedLampAddress = null;
                    _connectedLampName = null;
                    _multiConnectedLampAddresses.Clear();
                    _multiConnectedGroupName = null;
                }

                // Written in this order; if one write throws, the parts written before it keep
                // their new content and the reload is skipped.
                WriteConfigurationFile(_settingsService.SettingsFile, bundle.SettingsJson);
                WriteConfigurationFile(HierarchyStateFile, bundle.HierarchyJson);
                WriteConfigurationFile(GetEnergySettingsFilePath(), bundle.EnergySettingsJson);

                // Loads the new files into memory and redraws the lists, tree and controls.
                ReloadConfigurationFromDisk();

                AppendOutput("KONFIG IMPORT: " + dialog.FileName);
                MessageBox.Show(
                    "Die Luximator-Konfiguration wurde importiert.",
                    "Konfiguration importieren",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AppendOutput("KONFIG IMPORT FEHLER: " + ex.Message);
                MessageBox.Show(
                    ex.Message,
                    "Konfiguration importieren",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private async void ResetConfigurationMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var confirmation = MessageBox.Show(
                "Luximator wirklich auf eine leere Konfiguration zurücksetzen?\n\n" +
                "Dabei werden lokale Lampennamen, Gruppen, Räume, Referenzlampen-Zuordnungen, " +
                "die zuletzt verwendete Verbindung und die übrigen Programmeinstellungen gelöscht.\n\n" +
                "Dieser Vorgang kann nicht rückgängig gemacht werden.",
                "Konfiguration zurücksetzen",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirmation != MessageBoxResult.Yes)
            {
                return;
            }

            // Busy state for the whole reset; the finally block ends it even if a step throws.
            BeginBusy("Setze Konfiguration zurück ...");

            try
            {
                // Demo mode is ended first, so the reset clears the real configuration and not the
                // demo data.
                if (_demoMode)
                {
                    StopDemoMode();
                }

                if ((!string.IsNullOrWhiteSpace(_connectedLampAddress) || _multiConnectedLampAddresses.Count > 0)
                    && _commandPort.IsOpen)
                {
                    // A failed disconnect is ignored; the connection fields are cleared below in
                    // every case.
                    try { await DisconnectAnyBleForScanAsync(); } catch { }
                }

                // A fresh AppSettings replaces aliases, groups and the other program settings, and
                // is written to disk at once.
                _settings = new AppSettings();
                SaveSettings();

                // Rooms, group-to-room links, reference lamps and the last connection are cleared
                // and then saved, so a later load finds the empty hierarchy.
                _hierarchyState.Rooms.Clear();
                _hierarchyState.GroupRooms.Clear();
                _hierarchyState.MasterLampAddresses.Clear();
                _hierarchyState.LastConnectionKind = null;
                _hierarchyState.LastConnectionValue = null;
                SaveHierarchyState();

                _electricityPricePerKwh = 0.35;
                _electricityCurrencyCode = "EUR";
                // The result decides below whether the reset is reported as complete or as done
                // without the price.
                var energySettingsSaved = SaveEnergySettings();

                // The in-memory lamp list and the per-address caches are cleared, so no lamp from
                // before the reset stays visible.
                _lamps.Clear();
                _detectedLampTypes.Clear();
                _detectedLampPowerWatts.Clear();
                _knownOperatingModes.Clear();
                _connectedLampAddress = null;
                _connectedLampName = null;
                _multiConnectedLampAddresses.Clear();
                _multiConnectedGroupName = null;
                _currentProfile = null;
                _profileDirty = false;
                _selectedHierarchyKey = null;

                RefreshLampList();
                RefreshGroupList(null);
                RefreshHierarchyTree(force: true);
                RefreshProfileGrid();
                ProfileStateTextBlock.Text = "Kein Zeitplan geladen";

                // The tree's selection handler is detached while the list and group selections are
                // cleared, so clearing them raises no hierarchy selection work; finally attaches
                // it again even if a step throws.
                HierarchyTreeView.SelectedItemChanged -= HierarchyTreeView_SelectedItemChanged;
                try
                {
                    LampListBox.SelectedItem = null;
                    GroupComboBox.SelectedItem = null;
                }
                finally
                {
                    HierarchyTreeView.SelectedItemChanged += HierarchyTreeView_SelectedItemChanged;
                }

                HierarchyDetailsTextBlock.Text = "Leere Konfiguration. Rechtsklick im Baum: Neuer Raum.";
                HierarchyGroupLimitTextBlock.Visibility = Visibility.Collapsed;

                // Reloading from the file that was just saved syncs the price and currency
                // controls with the reset values. If the save failed, the old price comes back
                // from the file and the reset is reported as incomplete below.
                LoadEnergySettings();
                UpdateLampDetails();
                UpdateLampControlState();
                UpdateStatusDisplay();

                AppendOutput(energySettingsSaved
                    ? "KONFIG RESET: Luximator-Konfiguration wurde vollständig zurückgesetzt."
                    : "KONFIG RESET: Luximator-Konfiguration wurde zurückgesetzt, der Strompreis nicht.");
                MessageBox.Show(
                    energySettingsSaved
                        ? "Luximator wurde auf eine leere Konfiguration zurückgesetzt."
                        : "Luximator wurde zurückgesetzt, der Strompreis konnte aber nicht gespeichert werden.",
                    "Konfiguration zurücksetzen",
                    MessageBoxButton.OK,
                    energySettingsSaved ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            finally
            {
                EndBusy();
            }
        }

        private static string ReadConfigurationFileOrDefault(string path, string fallback)
        {
            // Returns the file text as it stands, without checking it; the fallback is used only
            // when the file does not exist.
            return File.Exists(path) ? File.ReadAllText(path) : fallback;
        }

        private static void WriteConfigurationFile(string path, string? content)
        {
            var directory = Path.GetDirectoryName(path);
            // Creates the folder when the path has one, so an import can write into a settings
            // folder that does not exist yet.
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Empty or blank content is written as "{}", so a later load reads an empty JSON
            // object rather than an empty file.
            File.WriteAllText(path, string.IsNullOrWhiteSpace(content) ? "{}" : content);
        }

        private void ReloadConfigurationFromDisk()
        {
            // Settings, hierarchy and energy settings are reloaded before the lamps are touched,
            // because the loop below reads aliases from the new settings.
            _settings = _settingsService.Load();

            ReloadHierarchyStateFromDisk();

            LoadEnergySettings();

            // Each lamp already in the list gets its alias from the new settings, looked up by
            // normalized address; a lamp with no alias there gets an empty string, so an old name
            // does not survive the import.
            foreach (var lamp in _lamps)
            {
                var normalizedAddress = NormalizeAddress(lamp.Address);
                lamp.Alias = _settings.LampAliases.TryGetValue(normalizedAddress, out var alias)
                    ? alias
                    : string.Empty;
            }

            RefreshLampList();
            RefreshGroupList(null);
            RefreshHierarchyTree(true);
            UpdateLampDetails();
            UpdateLampControlState();
            UpdateStatusDisplay();
        }

        private void ReloadHierarchyStateFromDisk()
        {
            // The state object is cleared first, so LoadHierarchyState fills it from the file
            // alone and keeps nothing from before; EnsureHierarchyState then runs on the loaded
            // result.
            _hierarchyState.Rooms.Clear();
            _hierarchyState.GroupRooms.Clear();
            _hierarchyState.MasterLampAddresses.Clear();
            _hierarchyState.LastConnectionKind = null;
            _hierarchyState.LastConnectionValue = null;
            LoadHierarchyState();
            EnsureHierarchyState();
        }

        /// <summary>
        /// A failure here is only logged and returned as false, never thrown, so a read-only
        /// settings location cannot break the settings dialog or the reset.
        /// </summary>
        private bool SaveEnergySettings()
        {
            try
            {
                var settings = new EnergySettings
                {
                    ElectricityPricePerKwh = _electricityPricePerKwh,
                    CurrencyCode = _electricityCurrencyCode
                };
                // The whole file is overwritten with the current price and currency on each save.
                var path = GetEnergySettingsFilePath();
                var options = new JsonSerializerOptions { WriteIndented = true };
                File.WriteAllText(path, JsonSerializer.Serialize(settings, options));
                return true;
            }
            catch (Exception ex)
            {
                AppendOutput("Strompreis konnte nicht gespeichert werden: " + ex.Message);
                return false;
            }
        }

        private void Diagnostics_Click(object sender, RoutedEventArgs e)
        {
            // Only one diagnostics window exists at a time; a hidden one is shown again, and
            // Activate brings it to the front.
            if (_diagnosticsWindow != null)
            {
                if (!_diagnosticsWindow.IsVisible)
                {
                    _diagnosticsWindow.Show();
                }

                _diagnosticsWindow.Activate();
                return;
            }

            _diagnosticsWindow = new DiagnosticsWindow(this)
            {
                Owner = this
            };

            _diagnosticsWindow.Closed += (_, _) =>
            {
                _diagnosticsWindow = null;
            };

            _diagnosticsWindow.Show();
        }

        internal string[] DiagnosticGetPorts()
        {
            // Turns the port list items into text and drops null or blank entries.
            return PortComboBox.Items
                .Cast<object?>()
                .Select(item => item?.ToString() ?? string.Empty)
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .ToArray();
        }

        /// <summary>
        /// Null when nothing is selected or the selection is not a string.
        /// </summary>
        internal string? DiagnosticSelectedPort =>
            PortComboBox.SelectedItem as string;

        internal void DiagnosticSelectPort(string port)
        {
            // Ports that are not in the list are ignored, so diagnostics can select only a port
            // the list already offers.
            if (!string.IsNullOrWhiteSpace(port) && PortComboBox.Items.Contains(port))
            {
                PortComboBox.SelectedItem = port;
            }
        }

        internal string DiagnosticConnectButtonText =>
            ConnectButton.Content?.ToString() ?? "Verbinden";

        internal string DiagnosticDemoButtonText =>
            DemoModeButton.Content?.ToString() ?? "Demomodus";

        internal string DiagnosticDongleStatusText =>
            DongleStatusTextBlock.Text ?? string.Empty;

        /// <summary>
        /// Reports whether the serial port is open, not whether a lamp is connected.
        /// </summary>
        internal bool DiagnosticDongleConnected => _commandPort.IsOpen;

        internal bool DiagnosticDemoModeActive => _demoMode;

        internal string DiagnosticLogText => OutputTextBox.Text ?? string.Empty;

        internal void DiagnosticClearLog()
        {
            OutputTextBox.Clear();
        }

        internal void DiagnosticRefreshPorts()
        {
            // The Diagnostic actions below call the same click handlers as the buttons, so a
            // diagnostic run takes the same path as a user click.
            RefreshPorts_Click(this, new RoutedEventArgs());
        }

        internal void DiagnosticToggleDongle()
        {
            Connect_Click(this, new RoutedEventArgs());
        }

        internal void DiagnosticToggleDemoMode()
        {
            DemoMode_Click(this, new RoutedEventArgs());
        }

        internal void DiagnosticHelp()
        {
            Help_Click(this, new RoutedEventArgs());
        }

        internal void DiagnosticScan()
        {
            Scan_Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Being async void, it returns to the diagnostics window at the first await; errors while
        /// reading the group are logged here instead of being thrown.
        /// </summary>
        internal async void DiagnosticStatus()
        {
            // In einer aktiven Gruppe soll auch ein Status-Test alle Gruppenmitglieder prüfen.
            // Im Einzelmodus bleibt der bisherige Status-Qualitätstest erhalten.
            if (_multiConnectedLampAddresses.Count > 0)
            {
                BeginBusy("Lese Gruppenstatus ...");
                try
                {
                    await RefreshMultiStatusAsync();
                }
                catch (Exception ex)
                {
                    AppendOutput("DIAGNOSE STATUS FEHLER: " + ex.Message);
                }
                finally
                {
                    // Runs whether the group read succeeded or failed, so the window never stays
                    // busy.
                    EndBusy();
                }

                return;
            }

            Status_Click(this, new RoutedEventArgs());
        }

        internal void DiagnosticParserTest()
        {
            // Starts the same parser test the button runs, with this window as the sender.
            ParserTest_Click(this, new RoutedEventArgs());
        }
    }
}
