/*
 * Connects the main window to a serial BLE dongle and to lamps, and offers a demo mode that
 * simulates six lamps without any port traffic. Connect_Click opens or closes the command port and
 * starts a background firmware read. RunScanAsync sends SCAN; if the dongle still holds a BLE
 * link, it disconnects through DisconnectAnyBleForScanCompleteAsync and scans once more before
 * loading lamps and reconnecting the last target. LampConnect_Click drops any current lamp before
 * ConnectLampWithRetryAsync connects the new one. The handlers share
 * _connectedLampAddress/_connectedLampName and per-lamp dictionaries keyed by normalized address,
 * then refresh the UI through UpdateLampDetails, UpdateLampControlState and UpdateStatusDisplay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using IxnoRen.Models;
using IxnoRen.Protocol;

namespace IxnoRen;

public partial class MainWindow : Window
{
    /// <summary>
    /// Lädt sechs virtuelle Lampen für einen kompletten UI-Test ohne Dongle.
    /// </summary>
    private void LoadDemoLamps()
    {
        // The text copies the dongle's scan output (OK line, events, LAMP/LAMPINFO pairs, END), so
        // the real parser reads demo lamps the same way as a hardware scan; the six addresses
        // differ only in their last byte.
        string demoScanResponse = """
OK SCAN_STARTED
EVENT SCAN_DONE
LAMPS=6
LAMP 1 NAME=Arcadia1 ADDR=DA:00:00:00:00:01 (public) RSSI=-46
LAMPINFO 1 TYPE=LED POWER=39 MANUFACTURER=0x5148
LAMP 2 NAME=Arcadia1 ADDR=DA:00:00:00:00:02 (public) RSSI=-52
LAMPINFO 2 TYPE=LED POWER=39 MANUFACTURER=0x5148
LAMP 3 NAME=Arcadia1 ADDR=DA:00:00:00:00:03 (public) RSSI=-58
LAMPINFO 3 TYPE=LED POWER=39 MANUFACTURER=0x5148
LAMP 4 NAME=Arcadia1 ADDR=DA:00:00:00:00:04 (public) RSSI=-64
LAMPINFO 4 TYPE=LED POWER=39 MANUFACTURER=0x5148
LAMP 5 NAME=Arcadia1 ADDR=DA:00:00:00:00:05 (public) RSSI=-70
LAMPINFO 5 TYPE=LED POWER=39 MANUFACTURER=0x5148
LAMP 6 NAME=Arcadia1 ADDR=DA:00:00:00:00:06 (public) RSSI=-76
LAMPINFO 6 TYPE=LED POWER=39 MANUFACTURER=0x5148
END
""";

        // The alias loop below indexes _lamps, so this parse must run first and fill the list.
        LoadLampsFromResponse(demoScanResponse);

        string[] demoAliases =
        {
            "Demo Lampe 1",
            "Demo Lampe 2",
            "Demo Lampe 3",
            "Demo Lampe 4",
            "Demo Lampe 5",
            "Demo Lampe 6"
        };

        // The loop stops at whichever count is smaller; if parsing gave fewer than six lamps, only
        // those get aliases and the extra aliases go unused.
        for (int i = 0; i < _lamps.Count && i < demoAliases.Length; i++)
        {
            Lamp lamp = _lamps[i];
            lamp.Alias = demoAliases[i];

            // Every per-lamp dictionary uses the normalized address as its key, the same key that
            // UpdateDemoWindow and Status_Click read with. Indexer assignment overwrites earlier
            // values, so a repeated demo scan resets each lamp to brightness 0, manual mode and
            // profile 2.
            string normalized = NormalizeAddress(lamp.Address);
            _demoBrightness[normalized] = 0;
            _demoProfiles[normalized] = new LampProfile { ProfileId = 2 };
            _knownOperatingModes[normalized] = "Manuell";
            _knownBrightness[normalized] = 0;
            _knownActiveProfiles[normalized] = 2;
            _detectedLampTypes[normalized] = "LED";
            _detectedLampPowerWatts[normalized] = 39;
        }

        RefreshLampList();

        // Selects the first lamp only when parsing produced at least one, because an index of 0 on
        // an empty list is not valid.
        if (_lamps.Count > 0)
            LampListBox.SelectedIndex = 0;

        RefreshHierarchyTree(force: true);

        // Pushes the fresh demo state to the demo window; the call does nothing if that window is
        // not open.
        UpdateDemoWindow();
    }

    /// <summary>
    /// Öffnet das visuelle Demofenster und hält es mit den simulierten Lampenwerten synchron.
    /// </summary>
    private void OpenDemoWindow()
    {
        // Keeps a single demo window: an existing one is shown again if hidden and brought to the
        // front instead of creating a second one.
        if (_demoWindow != null)
        {
            if (!_demoWindow.IsVisible)
                _demoWindow.Show();

            _demoWindow.Activate();
            return;
        }

        _demoWindow = new DemoWindow
        {
            Owner = this
        };

        // Clearing the field on Closed makes the next call build a new window, since a closed WPF
        // window cannot be shown again.
        _demoWindow.Closed += (_, _) => _demoWindow = null;
        _demoWindow.Show();
    }

    /// <summary>
    /// Überträgt den aktuellen Demo-Zustand in die separate Demomodus-Anzeige.
    /// </summary>
    private void UpdateDemoWindow()
    {
        // Only acts when demo mode is on and the window exists; otherwise there is no display to
        // update.
        if (!_demoMode || _demoWindow == null)
            return;

        List<DemoLampSnapshot> snapshots = [];

        foreach (Lamp lamp in _lamps)
        {
            string normalized = NormalizeAddress(lamp.Address);

            // The fallbacks (brightness 0, mode "Unbekannt", profile 2) apply to lamps with no
            // stored demo values, such as lamps added outside LoadDemoLamps.
            int brightness = _demoBrightness.TryGetValue(normalized, out int storedBrightness)
                ? storedBrightness
                : 0;

            string mode = _knownOperatingModes.TryGetValue(normalized, out string? storedMode)
                ? storedMode
                : "Unbekannt";

            int activeProfile = _demoProfiles.TryGetValue(normalized, out LampProfile? storedProfile)
                ? storedProfile.ProfileId
                : 2;

            // A lamp counts as connected if its address matches the single connection
            // (case-insensitive, after normalizing both sides) or if its normalized address is in
            // the multi-connection collection, so group members show as connected too.
            bool connected = (!string.IsNullOrWhiteSpace(_connectedLampAddress) &&
                              string.Equals(NormalizeAddress(_connectedLampAddress), normalized, StringComparison.OrdinalIgnoreCase)) ||
                             _multiConnectedLampAddresses.Contains(normalized);

            // FindGroupForLamp can return null for a lamp outside any group; the null-conditional
            // plus fallback turns that into "keine Gruppe".
            string groupName = FindGroupForLamp(normalized)?.Name ?? "keine Gruppe";

            snapshots.Add(new DemoLampSnapshot(
                lamp.DisplayName,
                normalized,
                brightness,
                mode,
                activeProfile,
                connected,
                groupName));
        }

        // The window gets the whole snapshot list in one call instead of one update per lamp.
        _demoWindow.UpdateLamps(snapshots);
    }

    /// <summary>
    /// Builds a profile with eight time points that ramp from 0 at 09:00 to 20 by 10:00, hold 20
    /// until 20:00, and fall back to 0 at 21:00; times are stored as text in HH:mm form.
    /// </summary>
    private static LampProfile CreateDefaultDemoProfile(int profileId)
    {
        LampProfile profile = new()
        {
            ProfileId = profileId
        };

        (string Time, int Brightness)[] points =
        [
            ("09:00", 0),
            ("09:25", 10),
            ("10:00", 20),
            ("10:30", 20),
            ("19:30", 20),
            ("20:00", 20),
            ("20:30", 10),
            ("21:00", 0)
        ];

        foreach ((string Time, int Brightness) point in points)
            profile.Points.Add(new ProfilePoint
            {
                TimeText = point.Time,
                Brightness = point.Brightness
            });

        return profile;
    }

    /// <summary>
    /// Simulates a lamp connection by setting the shared connection fields directly, with no dongle
    /// command and no retry.
    /// </summary>
    private void ConnectDemoLamp(Lamp lamp)
    {
        _connectedLampAddress = lamp.Address;
        _connectedLampName = lamp.DisplayName;

        string normalized = NormalizeAddress(lamp.Address);

        // If no demo brightness is stored for this lamp, the slider and text box keep their
        // current values.
        if (_demoBrightness.TryGetValue(normalized, out int brightness))
        {
            // The flag is raised around the programmatic control update and reset in finally, so
            // it cannot stay set if one of the assignments throws.
            _updatingBrightnessControls = true;
            try
            {
                BrightnessSlider.Value = brightness;
                BrightnessTextBox.Text = brightness.ToString();
            }
            finally
            {
                _updatingBrightnessControls = false;
            }
        }

        AppendOutput($"DEMO: Lampe verbunden: {lamp.DisplayName} ({lamp.Address})");
        UpdateDemoWindow();
        UpdateLampDetails();
        UpdateLampControlState();
        UpdateStatusDisplay();
    }

    /// <summary>
    /// Clears only the local connection fields; the name is captured first so the log line can
    /// still name the lamp, falling back to "Lampe".
    /// </summary>
    private void DisconnectDemoLamp()
    {
        string oldName = _connectedLampName ?? "Lampe";

        _connectedLampAddress = null;
        _connectedLampName = null;

        AppendOutput($"DEMO: {oldName} getrennt.");
        UpdateDemoWindow();
        UpdateLampDetails();
        UpdateLampControlState();
        UpdateStatusDisplay();
    }

    /// <summary>
    /// Ignored while an operation is busy; otherwise it clears the manual-disconnect flag that
    /// Connect_Click sets, then rebuilds the port list with autoScan enabled.
    /// </summary>
    private void RefreshPorts_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
            return;

        _manualDongleDisconnect = false;
        RefreshPortList(autoScan: true);
    }

    /// <summary>
    /// Acts as a toggle: an open port is closed and its state reset, and a closed port is opened on
    /// the selected COM port.
    /// </summary>
    private void Connect_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
            return;

        try
        {
            if (_commandPort.IsOpen)
            {
                // The port name is read before Close so the log message can still show which port
                // was released.
                string oldPort = _commandPort.PortName ?? "unbekannt";
                _commandPort.Close();
                // Closing marks a manual disconnect and forgets the last port and firmware, so the
                // status indicator no longer shows the old firmware version.
                _manualDongleDisconnect = true;
                _lastKnownCommandPort = null;
                _firmwareVersion = null;
                ClearConnectedLamp();
                ConnectButton.Content = "Manuell verbinden";
                AppendOutput($"Dongle manuell getrennt: {oldPort}");
                UpdateLampControlState();
                UpdateStatusDisplay();
                return;
            }

            // The pattern cast yields null when nothing is selected or the item is not a string,
            // and both cases get the same prompt.
            string? selectedPort = PortComboBox.SelectedItem as string;

            if (selectedPort == null)
            {
                MessageBox.Show(
                    "Bitte einen COM-Port auswählen.",
                    "IxnoRen",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Open can throw; the catch then shows the error, and the flags below are only updated
            // after a successful open.
            _commandPort.Open(selectedPort);
            _manualDongleDisconnect = false;
            _lastKnownCommandPort = selectedPort;
            AppendOutput($"Dongle manuell geöffnet: {selectedPort}");

            UpdateDongleUiState();
            UpdateStatusDisplay();
            // Runs the firmware read without awaiting it, so the click returns at once; that
            // method catches its own errors and refreshes the indicator when it finishes.
            _ = RefreshFirmwareVersionAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                "Fehler beim Öffnen des COM-Ports",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            UpdateStatusDisplay();
        }
    }

    /// <summary>
    /// Demo mode takes precedence over the real port state when choosing button captions.
    /// </summary>
    private void UpdateDongleUiState()
    {
        if (_demoMode)
        {
            ConnectButton.Content = "Manuell verbinden";
            DemoModeButton.Content = "Demo beenden";
        }
        else if (_commandPort.IsOpen)
        {
            ConnectButton.Content = "Dongle trennen";
            // Keeps the combo box in step with the port that is really open, for example after an
            // automatic connect.
            PortComboBox.SelectedItem = _commandPort.PortName;
            DemoModeButton.Content = "Demomodus";
        }
        else
        {
            ConnectButton.Content = "Manuell verbinden";
            DemoModeButton.Content = "Demomodus";
        }

        UpdateLampControlState();
        UpdateStatusDisplay();
    }

    /// <summary>
    /// A busy message overrides everything else. Otherwise the order is: demo, port closed, group
    /// connection, single lamp, dongle only. Example: with the port open, group "A" holding 3
    /// addresses and a lamp name also set, the group text wins.
    /// </summary>
    private void UpdateStatusDisplay()
    {
        UpdateDongleStatusIndicator();

        if (_isBusy)
        {
            string busyStatus = string.IsNullOrWhiteSpace(_busyMessage)
                ? "Bitte warten ..."
                : _busyMessage;

            StatusTextBlock.Text = busyStatus;
            // Returns before LogStatusChange, so busy texts are shown but never written to the
            // log.
            return;
        }

        string status;

        if (_demoMode)
        {
            status = !string.IsNullOrWhiteSpace(_connectedLampName)
                ? $"Demomodus: Lampe verbunden: {_connectedLampName}"
                : "Demomodus aktiv";
        }
        else if (!_commandPort.IsOpen)
        {
            status = string.IsNullOrWhiteSpace(_detectedDonglePorts.CommandPort)
                ? "Dongle nicht verbunden"
                : "Dongle erkannt, aber nicht verbunden";
        }
        else if (!string.IsNullOrWhiteSpace(_multiConnectedGroupName) &&
                 _multiConnectedLampAddresses.Count > 0)
        {
            status = $"Gruppe verbunden: {_multiConnectedGroupName} ({_multiConnectedLampAddresses.Count} Lampen)";
        }
        else if (!string.IsNullOrWhiteSpace(_connectedLampName))
        {
            status = $"Lampe verbunden: {_connectedLampName}";
        }
        else
        {
            status = $"Dongle verbunden: {_commandPort.PortName}";
        }

        StatusTextBlock.Text = status;
        LogStatusChange(status);
    }

    /// <summary>
    /// Writes a status line to the log only when the text differs (ordinal comparison) from the
    /// last one logged, so repeated refreshes with the same status produce a single entry.
    /// </summary>
    private void LogStatusChange(string newStatus)
    {
        if (string.Equals(_lastLoggedStatus, newStatus, StringComparison.Ordinal))
            return;

        _lastLoggedStatus = newStatus;
        AppendOutput($"STATUS: {newStatus}");
    }

    /// <summary>
    /// Colour by state: steel blue for demo, green for an open port, orange for a detected but
    /// closed dongle, red when no dongle is detected.
    /// </summary>
    private void UpdateDongleStatusIndicator()
    {
        if (_demoMode)
        {
            DongleStatusDot.Fill = System.Windows.Media.Brushes.SteelBlue;
            DongleStatusTextBlock.Text = "Demomodus";
            return;
        }

        if (_commandPort.IsOpen)
        {
            DongleStatusDot.Fill = System.Windows.Media.Brushes.SeaGreen;
            // Shows a "reading firmware" text until RefreshFirmwareVersionAsync stores a version
            // or clears it.
            DongleStatusTextBlock.Text = string.IsNullOrWhiteSpace(_firmwareVersion)
                ? $"Dongle: {_commandPort.PortName} · Firmware wird gelesen …"
                : $"Dongle: {_commandPort.PortName} · FW {_firmwareVersion}";
            return;
        }

        if (!string.IsNullOrWhiteSpace(_detectedDonglePorts.CommandPort))
        {
            DongleStatusDot.Fill = System.Windows.Media.Brushes.DarkOrange;
            DongleStatusTextBlock.Text = "Dongle erkannt · nicht verbunden";
            return;
        }

        DongleStatusDot.Fill = System.Windows.Media.Brushes.IndianRed;
        DongleStatusTextBlock.Text = "Kein Dongle";
    }

    private async Task RefreshFirmwareVersionAsync()
    {
        if (!_commandPort.IsOpen)
            return;

        try
        {
            // Waits 100 ms after the port check before sending VERSION.
            await Task.Delay(100);

            const int timeoutMs = 1500;
            const int quietMs = 250;

            // Passes 250 ms as the quiet value and 1500 ms as the timeout to SendCommandAsync.
            string response = await _commandPort.SendCommandAsync("VERSION", quietMs, timeoutMs);
            // Takes the text after the FIRMWARE_VERSION= prefix; a missing or blank value is
            // treated the same as a failed read and clears the stored version.
            string? version = GetResponseValue(response, "FIRMWARE_VERSION=");

            if (string.IsNullOrWhiteSpace(version))
            {
                _firmwareVersion = null;
                AppendOutput("Dongle-Firmware: Version konnte nicht gelesen werden.");
            }
            else
            {
                _firmwareVersion = version;
                AppendOutput("Dongle-Firmware erkannt: Version " + version);
            }
        }
        catch (Exception ex)
        {
            _firmwareVersion = null;
            AppendOutput("Dongle-Firmware konnte nicht gelesen werden: " + ex.Message);
        }

        // Runs after both the success path and the catch, so the indicator always leaves its
        // "reading" state.
        UpdateDongleStatusIndicator();
    }

    private async void Help_Click(object sender, RoutedEventArgs e)
    {
        // Sends HELP with a 3000 ms timeout; the response is only shown through ExecuteCommand.
        await ExecuteCommand("HELP", "Lese Dongle-Befehle ...", 3000);
    }

    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        await RunScanAsync(automatic: false);
    }

    /// <summary>
    /// Checks run in this order: shutdown, demo mode (which loads the six demo lamps and skips the
    /// port), then closed port. The last two exit silently.
    /// </summary>
    private async Task RunScanAsync(bool automatic)
    {
        if (_isShuttingDown)
            return;

        if (_demoMode)
        {
            LoadDemoLamps();
            AppendOutput("DEMO SCAN: 6 virtuelle Lampen erkannt.");
            return;
        }

        if (!_commandPort.IsOpen)
            return;

        if (automatic)
            AppendOutput("AUTO-SCAN: Suche nach Lampen ...");

        // Erste Suche. Falls noch eine alte Einzelverbindung aktiv ist,
        // meldet der Dongle ERR BLE_CONNECTED. In diesem Fall wird die
        // bestehende Verbindung automatisch getrennt und die Suche wiederholt.
        string? firstResponse = await ExecuteCommandUntil(
            "SCAN",
            responseText => ContainsExactLine(responseText, "END") ||
                            ContainsExactLine(responseText, "ERR BLE_CONNECTED"),
            10000,
            "Scanne nach Lampen ...");

        // A null or blank response, or a shutdown that started while waiting, ends the scan
        // without changing the lamp list.
        if (_isShuttingDown || string.IsNullOrWhiteSpace(firstResponse))
            return;

        if (ContainsExactLine(firstResponse, "ERR BLE_CONNECTED"))
        {
            AppendOutput("SCAN: Alte BLE-Verbindung erkannt.");
            AppendOutput("SCAN: Trenne vorhandene BLE-Verbindungen automatisch ...");

            // BeginBusy is paired with EndBusy in finally, so the busy state is cleared even if
            // the disconnect throws.
            BeginBusy("Trenne vorhandene BLE-Verbindungen ...");
            bool disconnected;

            try
            {
                disconnected = await DisconnectAnyBleForScanCompleteAsync();
            }
            finally
            {
                EndBusy();
            }

            if (!disconnected)
            {
                AppendOutput("SCAN FEHLER: Vorhandene BLE-Verbindung konnte nicht getrennt werden.");
                return;
            }

            // The dongle-side link is gone, so the locally remembered lamp is cleared too before
            // scanning again.
            ClearConnectedLamp();

            // Pauses 500 ms between the disconnect and the repeated SCAN.
            await Task.Delay(500);

            AppendOutput("SCAN: Wiederhole Suche automatisch.");

            string? secondResponse = await ExecuteCommandUntil(
                "SCAN",
                responseText => ContainsExactLine(responseText, "END") ||
                                ContainsExactLine(responseText, "ERR BLE_CONNECTED"),
                10000,
                "Scanne nach Lampen ...");

            if (_isShuttingDown || string.IsNullOrWhiteSpace(secondResponse))
                return;

            // A second BLE_CONNECTED ends the scan with a warning; there is no third attempt.
            if (ContainsExactLine(secondResponse, "ERR BLE_CONNECTED"))
            {
                AppendOutput("SCAN FEHLER: Dongle meldet weiterhin BLE_CONNECTED.");

                MessageBox.Show(
                    "Der Dongle meldet trotz automatischer Trennung weiterhin eine bestehende BLE-Verbindung.",
                    "IxnoRen",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            LoadLampsFromResponse(secondResponse);

            // After loading lamps it waits 250 ms and then tries to reconnect the last target; the
            // first-scan path below uses the same delay and call.
            await Task.Delay(250);
            await ReconnectLastTargetAfterScanAsync();

            return;
        }

        LoadLampsFromResponse(firstResponse);

        await Task.Delay(250);
        await ReconnectLastTargetAfterScanAsync();
    }

    /// <summary>
    /// In demo mode the status comes from the demo dictionaries, using the same fallbacks as
    /// UpdateDemoWindow except that the unknown mode is spelled in lower case.
    /// </summary>
    private async void Status_Click(object sender, RoutedEventArgs e)
    {
        if (_demoMode)
        {
            if (string.IsNullOrWhiteSpace(_connectedLampAddress))
            {
                AppendOutput("DEMO STATUS: Keine virtuelle Lampe verbunden.");
                return;
            }

            string key = NormalizeAddress(_connectedLampAddress);
            string mode = _knownOperatingModes.TryGetValue(key, out string? storedMode)
                ? storedMode
                : "unbekannt";
            int brightness = _demoBrightness.TryGetValue(key, out int storedBrightness)
                ? storedBrightness
                : 0;
            int activeProfile = _demoProfiles.TryGetValue(key, out LampProfile? profile)
                ? profile.ProfileId
                : 2;

            AppendOutput($"DEMO STATUS: {_connectedLampName}, Modus={mode}, Profil={activeProfile}, Helligkeit={brightness} %");
            UpdateOperatingModeDisplay();
            return;
        }

        // A selected, connected group takes the group path; UI refresh runs in finally, so it
        // happens after both success and failure.
        if (IsSelectedConnectedMultiGroupTarget())
        {
            BeginBusy("Lese Status der Gruppe " + _multiConnectedGroupName + " ...");

            try
            {
                await RefreshMultiStatusAsync();
                AppendOutput($"GRUPPENSTATUS AKTUALISIERT: {_multiConnectedGroupName} – {_multiConnectedLampAddresses.Count} Lampen.");
            }
            catch (Exception ex)
            {
                AppendOutput("GRUPPENSTATUS FEHLER: " + ex.Message);
                MessageBox.Show(
                    ex.Message,
                    "Status aktualisieren",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally
            {
                EndBusy();
                RefreshHierarchyTree(force: true);
                UpdateLampDetails();
                UpdateLampControlState();
                UpdateStatusDisplay();
            }

            return;
        }

        if (!IsSelectedConnectedSingleLampTarget())
            return;

        string? response = await ExecuteCommand("STATUS", "Lese Status ...", 3000);

        // _connectedLampAddress is checked again after the await, because the lamp may have been
        // disconnected while STATUS was running.
        if (string.IsNullOrWhiteSpace(response) || string.IsNullOrWhiteSpace(_connectedLampAddress))
            return;

        ApplyOperatingModeFromResponse(response, _connectedLampAddress);
        UpdateOperatingModeDisplay();
    }

    private async void LampConnect_Click(object sender, RoutedEventArgs e)
    {
        if (LampListBox.SelectedItem is not Lamp lamp)
        {
            MessageBox.Show(
                "Bitte zuerst eine Lampe auswählen.",
                "IxnoRen",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Selecting the lamp that is already connected does nothing; addresses are compared after
        // normalization and without regard to case.
        if (!string.IsNullOrWhiteSpace(_connectedLampAddress) &&
            string.Equals(
                NormalizeAddress(_connectedLampAddress),
                NormalizeAddress(lamp.Address),
                StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The demo path returns before BeginBusy, so demo connections never show the busy state.
        if (_demoMode)
        {
            ConnectDemoLamp(lamp);
            return;
        }

        BeginBusy($"Verbinde {lamp.DisplayName} ...");

        try
        {
            // Falls aktuell schon eine Lampe verbunden ist, zuerst sauber trennen.
            if (!string.IsNullOrWhiteSpace(_connectedLampAddress))
            {
                string oldLampName = _connectedLampName ?? "bisherige Lampe";

                AppendOutput($"Wechsle Verbindung: {oldLampName} → {lamp.DisplayName}");
                UpdateBusyMessage($"Trenne {oldLampName} ...");

                // The old lamp must confirm the disconnect within 5000 ms; otherwise the exception
                // below goes to the catch, which clears both connection fields.
                bool oldLampDisconnected = await DisconnectAndWaitAsync(5000);

                if (!oldLampDisconnected)
                {
                    throw new InvalidOperationException(
                        $"Die bestehende Verbindung zu „{oldLampName}“ wurde nicht vollständig getrennt.");
                }

                // The fields are cleared and the details refreshed before the new connection, so
                // the old lamp is not shown while the new one connects.
                _connectedLampAddress = null;
                _connectedLampName = null;
                UpdateLampDetails();

                // Kurze Pause, damit Dongle/Lampe den Statuswechsel sicher verarbeiten.
                await Task.Delay(250);
            }

            UpdateBusyMessage($"Verbinde {lamp.DisplayName} ...");

            // maxAttempts 3 matches the count in the error message below; changing one requires
            // changing the other.
            bool connected = await ConnectLampWithRetryAsync(
                lamp,
                maxAttempts: 3);

            if (!connected)
            {
                throw new InvalidOperationException(
                    $"„{lamp.DisplayName}“ konnte nach 3 Versuchen nicht vollständig verbunden werden.");
            }

            _connectedLampAddress = lamp.Address;
            _connectedLampName = lamp.DisplayName;
            // Only a confirmed connection is stored through RememberLastConnectedLamp.
            RememberLastConnectedLamp(lamp.Address);

            AppendOutput($"Lampe verbunden: {lamp.DisplayName} ({lamp.Address})");
        }
        catch (Exception ex)
        {
            // Any failure, including one halfway through a switch, leaves no lamp connected
            // locally.
            AppendOutput("VERBINDUNG FEHLER: " + ex.Message);
            _connectedLampAddress = null;
            _connectedLampName = null;

            MessageBox.Show(
                ex.Message,
                "Lampenverbindung",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            EndBusy();
            UpdateLampDetails();
            UpdateLampControlState();
            UpdateStatusDisplay();
        }
    }

    private async void LampDisconnect_Click(object sender, RoutedEventArgs e)
    {
        if (_demoMode)
        {
            DisconnectDemoLamp();
            return;
        }

        // With the port closed, the click is ignored without a message.
        if (!_commandPort.IsOpen)
            return;

        BeginBusy("Trenne Lampe ...");

        try
        {
            string oldName = _connectedLampName ?? "Lampe";

            bool disconnected = await DisconnectAndWaitAsync(5000);

            // On an unconfirmed disconnect it returns early, and the connection fields stay set;
            // the finally block still ends busy and refreshes the UI.
            if (!disconnected)
            {
                MessageBox.Show(
                    "Die Lampe hat EVENT DISCONNECTED nicht bestätigt.",
                    "IxnoRen",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            _connectedLampAddress = null;
            _connectedLampName = null;
            // Only a confirmed disconnect also forgets the last connection target.
            ClearLastConnectionTarget();

            AppendOutput($"{oldName} getrennt.");
        }
        catch (Exception ex)
        {
            AppendOutput("TRENNEN FEHLER: " + ex.Message);

            MessageBox.Show(
                ex.Message,
                "IxnoRen",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            EndBusy();
            UpdateLampDetails();
            UpdateLampControlState();
            UpdateStatusDisplay();
        }
    }

    /// <summary>
    /// Trennt eine im Dongle noch aktive Einzel- oder Multiverbindung vor einem neuen Scan.
    /// </summary>
    private async Task<bool> DisconnectAnyBleForScanCompleteAsync()
    {
        // A closed port counts as failure, and RunScanAsync then aborts the scan.
        if (!_commandPort.IsOpen)
            return false;

        // Zuerst wird die Multiverbindung getrennt.
        // Ist keine Multiverbindung aktiv, kommt ERR MULTI_NOT_CONNECTED zurück.
        // Dann wird zusätzlich die normale BLE-Einzelverbindung getrennt.
        AppendOutput("SCAN: Versuche zuerst MULTI DISCONNECT ALL ...");
        AppendOutput("> MULTI DISCONNECT ALL");

        // Waits up to 10000 ms for either the completion event or the "not connected" error.
        string multiResponse = await _commandPort.SendCommandUntilAsync(
            "MULTI DISCONNECT ALL",
            responseText =>
                ContainsExactLine(responseText, "EVENT MULTI_DISCONNECT_ALL_COMPLETE") ||
                ContainsExactLine(responseText, "ERR MULTI_NOT_CONNECTED"),
            10000);

        AppendOutput(string.IsNullOrWhiteSpace(multiResponse) ? "(keine Antwort)" : multiResponse);
        AppendOutput(string.Empty);

        // A completed multi disconnect returns true without also sending the single DISCONNECT.
        if (ContainsExactLine(multiResponse, "EVENT MULTI_DISCONNECT_ALL_COMPLETE"))
        {
            AppendOutput("SCAN: Multi-Verbindungen vollständig getrennt.");
            return true;
        }

        // Neither expected line (for example a timeout) is reported as failure instead of falling
        // through to the single disconnect.
        if (!ContainsExactLine(multiResponse, "ERR MULTI_NOT_CONNECTED"))
        {
            AppendOutput("SCAN: MULTI DISCONNECT ALL wurde nicht vollständig bestätigt.");
            return false;
        }

        AppendOutput("SCAN: Keine Multi-Verbindung aktiv – versuche Einzelverbindung ...");

        // The single-link disconnect runs only when the dongle reported that no multi connection
        // exists.
        bool singleDisconnected = await DisconnectAndWaitAsync(5000);

        if (singleDisconnected)
            AppendOutput("SCAN: Einzelverbindung getrennt.");

        return singleDisconnected;
    }

    /// <summary>
    /// Sendet DISCONNECT und wartet auf EVENT DISCONNECTED.
    /// </summary>
    private async Task<bool> DisconnectAndWaitAsync(int timeoutMs)
    {
        if (!_commandPort.IsOpen)
            return false;

        AppendOutput("> DISCONNECT");

        // Stops waiting at EVENT DISCONNECTED or ERR NOT_CONNECTED, or when timeoutMs runs out.
        string response = await _commandPort.SendCommandUntilAsync(
            "DISCONNECT",
            responseText => ContainsExactLine(responseText, "EVENT DISCONNECTED") ||
                            ContainsExactLine(responseText, "ERR NOT_CONNECTED"),
            timeoutMs);

        AppendOutput(string.IsNullOrWhiteSpace(response) ? "(keine Antwort)" : response);
        AppendOutput(string.Empty);

        // ERR NOT_CONNECTED counts as success because there is no link left to drop.
        if (ContainsExactLine(response, "ERR NOT_CONNECTED"))
            return true;

        // Otherwise success needs the EVENT DISCONNECTED line; a timeout with neither line gives
        // false.
        return ContainsExactLine(response, "EVENT DISCONNECTED");
    }

    /// <summary>
    /// Verbindet eine Lampe und kompensiert den bekannten MTU-Handshake-Fehler
    /// automatisch mit einem erneuten Verbindungsversuch.
    /// </summary>
    private async Task<bool> ConnectLampWithRetryAsync(
        Lamp lamp,
        int maxAttempts)
    {
        // The counter is 1-based, so maxAttempts 3 allows up to three CONNECT commands.
        var attempt = 1;
        while (attempt <= maxAttempts)
        {
            if (attempt > 1)
            {
                UpdateBusyMessage($"Verbinde {lamp.DisplayName} – Versuch {attempt} von {maxAttempts} ...");
                AppendOutput($"Verbindungsversuch {attempt} von {maxAttempts}: {lamp.DisplayName}");
            }

            // Waits up to 15000 ms per attempt for READY, ALREADY_CONNECTED or EVENT DISCONNECTED.
            var response = await SendCommandUntilRawAsync(
                "CONNECT ADDR " + lamp.Address,
                r => ContainsExactLine(r, "STATE=READY") ||
                     ContainsExactLine(r, "ERR ALREADY_CONNECTED") ||
                     ContainsExactLine(r, "EVENT DISCONNECTED"),
                15000);

            // On success it applies the operating mode from the same response and syncs the lamp
            // time before returning true.
            if (ContainsExactLine(response, "STATE=READY"))
            {
                ApplyOperatingModeFromResponse(response, lamp.Address);
                await SynchronizeSingleLampTimeIfNeededAsync(lamp);
                return true;
            }

            var isRetryable = ContainsExactLine(response, "ERR MTU_EXCHANGE_FAILED");
            var hasStaleConnection = ContainsExactLine(response, "ERR ALREADY_CONNECTED");
            // Only an MTU failure or a stale connection leads to a retry; any other outcome, such
            // as a timeout or a plain disconnect event, fails at once.
            if (!isRetryable && !hasStaleConnection)
                return false;

            // Example with maxAttempts 3 and an MTU error every time: attempts 1 and 2 wait 700 ms
            // and loop, and attempt 3 returns false here.
            if (attempt >= maxAttempts)
                return false;

            if (isRetryable)
            {
                AppendOutput("MTU-Aushandlung fehlgeschlagen. Neuer Versuch folgt automatisch.");
            }
            else
            {
                AppendOutput("Dongle meldet noch eine bestehende BLE-Verbindung. Trenne vollständig.");

                // Errors or a missing confirmation during this cleanup are only logged, and the
                // retry still goes ahead.
                try
                {
                    var disconnected = await DisconnectAndWaitAsync(5000);

                    if (!disconnected)
                    {
                        AppendOutput("WARNUNG: EVENT DISCONNECTED wurde vor dem Wiederholungsversuch nicht bestätigt.");
                    }
                }
                catch (Exception ex)
                {
                    AppendOutput("WARNUNG beim Trennen vor Wiederholungsversuch: " + ex.Message);
                }
            }

            // Pauses 700 ms before the next CONNECT attempt, on both retry paths.
            await Task.Delay(700);
            attempt++;
        }

        return false;
    }

    private async void TimerMode_Click(object sender, RoutedEventArgs e)
    {
        // The group path needs demo mode or an open port plus a selected, connected group; profile
        // 2 is fixed for both the check and the mode change.
        if ((_demoMode || _commandPort.IsOpen) && IsSelectedConnectedMultiGroupTarget())
        {
            // The profile check runs before BeginBusy; if it fails, the handler returns without
            // changing the mode.
            if (!await EnsureMultiTimerProfilesAvailableAsync(2))
                return;

            BeginBusy("Aktiviere Timerbetrieb für Gruppe " + _multiConnectedGroupName + " ...");

            try
            {
                if (!await SetMultiTimerModeAsync(2))
                {
                    MessageBox.Show(
                        "Der Timerbetrieb wurde für die Gruppe nicht bestätigt.",
                        "Gruppenmodus",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                AppendOutput("GRUPPENMODUS FEHLER: " + ex.Message);
                MessageBox.Show(
                    ex.Message,
                    "Gruppenmodus",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally
            {
                EndBusy();
                RefreshHierarchyTree(force: true);

                UpdateOperatingModeDisplay();
                UpdateLampControlState();
                UpdateStatusDisplay();
            }

            return;
        }

        // Otherwise it passes true to SetConnectedLampOperatingModeAsync, but only when a
        // connected single lamp is selected.
        if (IsSelectedConnectedSingleLampTarget())
            await SetConnectedLampOperatingModeAsync(true);
    }

    /// <summary>
    /// Prüft vor dem Timerbetrieb, ob für die ausgewählte Lampe tatsächlich ein
    /// echter Zeitplan vorhanden ist. Leere Profile dürfen niemals zu Automatik führen.
    /// </summary>
    private async Task<bool> EnsureSingleTimerProfileAvailableAsync(
        Lamp lamp,
        int profileId)
    {
        LampProfile? visibleProfile = null;

        // In demo mode only a stored profile whose id matches is used, and it is cloned so
        // validation works on a copy.
        if (_demoMode)
        {
            string demoAddress = NormalizeAddress(lamp.Address);

            if (_demoProfiles.TryGetValue(demoAddress, out LampProfile? loadedProfile) &&
                loadedProfile.ProfileId == profileId)
            {
                visibleProfile = CloneProfile(loadedProfile);
            }
        }
        else
        {
            // Reads the profile from the lamp and waits up to 10000 ms for STATE=READY; an empty
            // response leaves visibleProfile null.
            string? profileResponse = await ExecuteCommandUntil(
                $"PROFILE READ {profileId}",
                responseText => ContainsExactLine(responseText, "STATE=READY"),
                10000,
                "Prüfe Zeitplan von " + lamp.DisplayName + " ...");

            if (!string.IsNullOrWhiteSpace(profileResponse))
                visibleProfile = CommandParser.ParseProfile(profileResponse);
        }

        // The profile must exist and pass TryValidateProfileForLocalFile; the validation message
        // is discarded, and any failure leads to the blocking notice below.
        if (visibleProfile != null &&
            TryValidateProfileForLocalFile(visibleProfile, out _))
        {
            AppendOutput(
                $"AUTOMATIK-PRÜFUNG OK: {lamp.DisplayName} – " +
                $"Profil {profileId} mit {visibleProfile.Points.Count} Punkten vorhanden.");
            return true;
        }

        AppendOutput(
            $"AUTOMATIK GESPERRT: {lamp.DisplayName} – " +
            $"kein gültiger Zeitplan in Profil {profileId} vorhanden.");

        MessageBox.Show(
            "Für „" + lamp.DisplayName + "“ ist kein gültiger Zeitplan auf der Lampe gespeichert.\n\n" +
            "Der Automatikbetrieb wurde deshalb nicht aktiviert.\n\n" +
            "Bitte zuerst einen Zeitplan erstellen oder laden und auf die Lampe übertragen.",
            "Automatik nicht möglich",
            MessageBoxButton.OK,
            MessageBoxImage.Information);

        return false;
    }
}
