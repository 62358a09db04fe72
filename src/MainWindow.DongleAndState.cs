using IxnoRen.Models;
using IxnoRen.Protocol;
using IxnoRen.Services;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace IxnoRen;

public partial class MainWindow : Window
{
    /// <summary>
    /// Kinds of node in the room, group and lamp tree; Unassigned holds lamps outside any group.
    /// </summary>
    private enum HierarchyNodeKind
    {
        Room,
        Group,
        Lamp,
        Unassigned
    }

    /// <summary>
    /// Held in each tree item's Tag: what the node stands for. RoomName is set for rooms and
    /// groups, Group for groups, LampAddress (normalized) for lamps.
    /// </summary>
    private sealed class HierarchyNodeInfo
    {
        public HierarchyNodeKind Kind { get; init; }
        public string? RoomName { get; init; }
        public LampGroup? Group { get; init; }
        public string? LampAddress { get; init; }
    }

    /// <summary>
    /// The per-lamp line of a MULTI STATUS reply, for example
    /// "MULTI_STATUS SLOT=1 ADDR=DA:00:00:00:00:01 MODE=TIMER BRIGHTNESS=20 PROFILE=2"; the
    /// brightness may be any value ("-" or "?" when unknown, or out of range), which
    /// ApplyMultiStatusFromResponse stores as unknown or clamps.
    /// </summary>
    private static readonly Regex MultiStatusRegex = new(
        @"^MULTI_STATUS\s+SLOT=(?<slot>\d+)\s+ADDR=(?<addr>[0-9A-Fa-f:]{17})\s+MODE=(?<mode>\S+)\s+BRIGHTNESS=(?<brightness>\S+)\s+PROFILE=(?<profile>\S+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches "LAMPINFO 1 TYPE=LED POWER=39 MANUFACTURER=0x5148"; the number is that of the LAMP
    /// line it belongs to.
    /// </summary>
    private static readonly Regex LampInfoRegex = new(
        @"^LAMPINFO\s+(?<number>\d+)\s+TYPE=(?<type>\S+)\s+POWER=(?<power>\d+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// (brightness %, total watts of three lamps); GetEstimatedWattsPerLamp interpolates between
    /// the pairs. Without measurements the table is a straight line up to three times the 39 W
    /// that the lamps report.
    /// </summary>
    private static readonly (double Brightness, double TotalWatts)[] PowerCalibration =
    {
        (0, 0),
        (100, 117)
    };

    private void AppendOutput(string text)
    {
        OutputTextBox.AppendText(text + Environment.NewLine);
        OutputTextBox.ScrollToEnd();
    }

    private void BeginBusy(string message)
    {
        _isBusy = true;
        _busyMessage = message;
        Cursor = Cursors.Wait;
        UpdateLampControlState();
        UpdateStatusDisplay();
    }

    private void UpdateBusyMessage(string message)
    {
        _busyMessage = message;
        UpdateStatusDisplay();
    }

    private void EndBusy()
    {
        _isBusy = false;
        _busyMessage = null;
        Cursor = null;
        UpdateLampControlState();
        UpdateStatusDisplay();
    }

    /// <summary>
    /// Fills the port list and selects the open port, else the detected command port, else the
    /// earlier selection. With autoScan a detected dongle is connected and scanned, unless the
    /// user disconnected it on purpose.
    /// </summary>
    private void RefreshPortList(bool autoScan)
    {
        var previousPort = PortComboBox.SelectedItem as string;

        _detectedDonglePorts = DonglePortDetector.Detect();

        PortComboBox.Items.Clear();
        foreach (var port in SerialCommandService.GetAvailablePorts())
        {
            PortComboBox.Items.Add(port);
        }

        var portToSelect = _commandPort.IsOpen
            ? _commandPort.PortName
            : _detectedDonglePorts.CommandPort ?? previousPort;

        if (portToSelect is not null && PortComboBox.Items.Contains(portToSelect))
        {
            PortComboBox.SelectedItem = portToSelect;
        }

        if (autoScan &&
            !_demoMode &&
            !_commandPort.IsOpen &&
            !_manualDongleDisconnect &&
            !string.IsNullOrWhiteSpace(_detectedDonglePorts.CommandPort))
        {
            _ = ConnectDetectedDongleAsync();
        }

        UpdateDongleUiState();
    }

    /// <summary>
    /// Opens the detected command port, then reads the firmware and scans, one after the other, so
    /// the port never carries two commands at once.
    /// </summary>
    private async Task ConnectDetectedDongleAsync()
    {
        var port = _detectedDonglePorts.CommandPort;

        if (string.IsNullOrWhiteSpace(port))
        {
            return;
        }

        try
        {
            _commandPort.Open(port);
            _lastKnownCommandPort = port;
            AppendOutput($"Dongle automatisch verbunden: {port}");
        }
        catch (Exception ex)
        {
            AppendOutput($"Dongle {port} konnte nicht geöffnet werden: {ex.Message}");
            UpdateDongleUiState();
            return;
        }

        UpdateDongleUiState();

        await RefreshFirmwareVersionAsync();
        await RunScanAsync(automatic: true);

        UpdateDongleUiState();
    }

    /// <summary>
    /// Detects the dongle again every few seconds: an unplugged dongle closes its port, and a
    /// plugged-in one is connected unless it was disconnected on purpose.
    /// </summary>
    private async void DongleMonitorTimer_Tick(object? sender, EventArgs e)
    {
        if (_donglePresenceCheckInProgress || _isBusy || _demoMode || _isShuttingDown)
        {
            return;
        }

        _donglePresenceCheckInProgress = true;

        try
        {
            // WMI can take a moment, so it is asked off the UI thread.
            _detectedDonglePorts = await Task.Run(DonglePortDetector.Detect);

            if (_isBusy || _demoMode || _isShuttingDown)
            {
                return;
            }

            if (_commandPort.IsOpen)
            {
                var openPort = _commandPort.PortName;

                if (!SerialCommandService.GetAvailablePorts().Contains(openPort, StringComparer.OrdinalIgnoreCase))
                {
                    _commandPort.Close();
                    _firmwareVersion = null;
                    ClearConnectedLamp();
                    AppendOutput($"Dongle getrennt (nicht mehr vorhanden): {openPort}");
                    RefreshPortList(autoScan: false);
                }

                return;
            }

            if (!_manualDongleDisconnect && !string.IsNullOrWhiteSpace(_detectedDonglePorts.CommandPort))
            {
                // Lists the new port and connects the dongle, as at the start.
                RefreshPortList(autoScan: true);
                return;
            }

            UpdateStatusDisplay();
        }
        catch (Exception ex)
        {
            AppendOutput("DONGLE-ÜBERWACHUNG FEHLER: " + ex.Message);
        }
        finally
        {
            _donglePresenceCheckInProgress = false;
        }
    }

    private void AppendCommandResponse(string response)
    {
        AppendOutput(string.IsNullOrWhiteSpace(response) ? "(keine Antwort)" : response);
        AppendOutput(string.Empty);
    }

    /// <summary>
    /// Sends a command with the busy display; failures are logged and shown, and give null.
    /// </summary>
    private Task<string?> ExecuteCommand(string command, string progressMessage, int timeoutMilliseconds)
    {
        return ExecuteWithBusyAsync(command, progressMessage, () => SendCommandRawAsync(command, timeoutMilliseconds));
    }

    /// <summary>
    /// As ExecuteCommand, but the reply is complete as soon as it meets the condition.
    /// </summary>
    private Task<string?> ExecuteCommandUntil(
        string command,
        Func<string, bool> condition,
        int timeoutMilliseconds,
        string progressMessage)
    {
        return ExecuteWithBusyAsync(
            command,
            progressMessage,
            () => SendCommandUntilRawAsync(command, condition, timeoutMilliseconds));
    }

    private async Task<string?> ExecuteWithBusyAsync(string command, string progressMessage, Func<Task<string>> send)
    {
        if (!_commandPort.IsOpen)
        {
            AppendOutput($"Der Command-Port ist nicht geöffnet – {command} wurde nicht gesendet.");
            return null;
        }

        BeginBusy(progressMessage);

        try
        {
            return await send();
        }
        catch (Exception ex)
        {
            AppendOutput($"FEHLER bei {command}: {ex.Message}");
            MessageBox.Show(ex.Message, "IxnoRen", MessageBoxButton.OK, MessageBoxImage.Error);
            return null;
        }
        finally
        {
            EndBusy();
        }
    }

    /// <summary>
    /// For flows that are already busy: no busy display and no message box; exceptions reach the
    /// caller.
    /// </summary>
    private async Task<string> SendCommandRawAsync(string command, int timeoutMilliseconds)
    {
        AppendOutput("> " + command);
        var response = await _commandPort.SendCommandAsync(command, timeoutMs: timeoutMilliseconds);
        AppendCommandResponse(response);
        return response;
    }

    private async Task<string> SendCommandUntilRawAsync(string command, Func<string, bool> condition, int timeoutMilliseconds)
    {
        AppendOutput("> " + command);
        var response = await _commandPort.SendCommandUntilAsync(command, condition, timeoutMilliseconds);
        AppendCommandResponse(response);
        return response;
    }

    /// <summary>
    /// Splits a reply into trimmed, non-blank lines; CRLF, CR and LF count alike.
    /// </summary>
    private static string[] GetResponseLines(string? text)
    {
        return (text ?? string.Empty)
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private static bool ContainsExactLine(string? text, string line)
    {
        return GetResponseLines(text).Any(l => string.Equals(l, line, StringComparison.OrdinalIgnoreCase));
    }

    private static bool ContainsLineStartingWith(string? text, string prefix)
    {
        return GetResponseLines(text).Any(l => l.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The rest of the first line that starts with prefix, e.g. "1.4" from "FIRMWARE_VERSION=1.4";
    /// null when no line does.
    /// </summary>
    private static string? GetResponseValue(string? response, string prefix)
    {
        var line = GetResponseLines(response)
            .FirstOrDefault(l => l.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

        return line?[prefix.Length..].Trim();
    }

    /// <summary>
    /// Takes the lamps of a scan reply, with type and power from their LAMPINFO lines and, outside
    /// demo mode, their saved names.
    /// </summary>
    private void LoadLampsFromResponse(string response)
    {
        var lamps = CommandParser.ParseLampList(response);

        foreach (var line in GetResponseLines(response))
        {
            var match = LampInfoRegex.Match(line);

            if (!match.Success)
            {
                continue;
            }

            var number = int.Parse(match.Groups["number"].Value, CultureInfo.InvariantCulture);
            var lamp = lamps.FirstOrDefault(l => l.ScanNumber == number);

            if (lamp is null)
            {
                continue;
            }

            var address = NormalizeAddress(lamp.Address);
            _detectedLampTypes[address] = match.Groups["type"].Value;
            _detectedLampPowerWatts[address] = int.Parse(match.Groups["power"].Value, CultureInfo.InvariantCulture);
        }

        if (!_demoMode)
        {
            foreach (var lamp in lamps)
            {
                if (_settings.LampAliases.TryGetValue(NormalizeAddress(lamp.Address), out var alias))
                {
                    lamp.Alias = alias;
                }
            }
        }

        _lamps = lamps;

        RefreshLampList();
        RefreshHierarchyTree(force: true);
        UpdateLampDetails();
        UpdateLampControlState();
        AppendOutput($"SCAN: {_lamps.Count} Lampe(n) gefunden.");
    }

    /// <summary>
    /// The list shows a copy of _lamps, so later changes to _lamps never leave it out of step; the
    /// selected lamp stays selected by address.
    /// </summary>
    private void RefreshLampList()
    {
        var selectedAddress = (LampListBox.SelectedItem as Lamp)?.Address;

        LampListBox.ItemsSource = _lamps.ToList();
        LampListBox.SelectedItem = FindOnlineLamp(selectedAddress);
    }

    private Lamp? FindOnlineLamp(string? address)
    {
        if (string.IsNullOrWhiteSpace(address))
        {
            return null;
        }

        var normalized = NormalizeAddress(address);

        return _lamps.FirstOrDefault(l => string.Equals(NormalizeAddress(l.Address), normalized, StringComparison.OrdinalIgnoreCase));
    }

    private string GetDetectedLampType(string address)
    {
        return _detectedLampTypes.TryGetValue(NormalizeAddress(address), out var type) && !string.IsNullOrWhiteSpace(type)
            ? type
            : "unbekannt";
    }

    private string GetDetectedLampPowerWatts(string address)
    {
        return _detectedLampPowerWatts.TryGetValue(NormalizeAddress(address), out var watts)
            ? $"{watts} W"
            : "unbekannt";
    }

    private void LampListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateLampDetails();
        UpdateLampControlState();
    }

    private void UpdateLampDetails()
    {
        if (LampListBox.SelectedItem is not Lamp lamp)
        {
            LampDetailsTextBlock.Text = "Keine Lampe ausgewählt.";
            LampAliasTextBox.Text = string.Empty;
            return;
        }

        var address = NormalizeAddress(lamp.Address);

        LampDetailsTextBlock.Text =
            $"Name: {lamp.DisplayName}\n" +
            $"Adresse: {lamp.Address} ({lamp.AddressType})\n" +
            $"RSSI: {lamp.Rssi} dBm\n" +
            $"Typ: {GetDetectedLampType(address)} · Leistung: {GetDetectedLampPowerWatts(address)}\n" +
            $"Gruppe: {FindGroupForLamp(address)?.Name ?? "keine Gruppe"}\n" +
            (IsLampCurrentlyConnected(address) ? "Verbunden" : "Nicht verbunden");

        LampAliasTextBox.Text = lamp.Alias;
    }

    /// <summary>
    /// Enables each control only when its handler can act: not busy, the dongle open or demo mode,
    /// and the lamp, group or connection that the handler needs.
    /// </summary>
    private void UpdateLampControlState()
    {
        var ready = !_isBusy && (_demoMode || _commandPort.IsOpen);
        var selectedLamp = LampListBox.SelectedItem as Lamp;
        var lampSelected = selectedLamp is not null;
        var groupSelected = GroupComboBox.SelectedItem is LampGroup;
        var lampConnected = !string.IsNullOrWhiteSpace(_connectedLampAddress);
        var singleTarget = IsSelectedConnectedSingleLampTarget();
        var groupTarget = IsSelectedConnectedMultiGroupTarget();

        LampConnectButton.IsEnabled = ready && lampSelected;
        LampDisconnectButton.IsEnabled = ready && lampConnected;
        // In demo mode Status reports the connected virtual lamp only.
        StatusButton.IsEnabled = ready && (_demoMode ? lampConnected : singleTarget || groupTarget);
        ScanButton.IsEnabled = ready;
        SaveLampAliasButton.IsEnabled = !_isBusy && lampSelected;

        CreateGroupButton.IsEnabled = !_isBusy;
        RenameGroupButton.IsEnabled = !_isBusy && groupSelected;
        AssignLampToGroupButton.IsEnabled = !_isBusy && lampSelected && groupSelected;
        RemoveLampFromGroupButton.IsEnabled = !_isBusy && selectedLamp is not null && FindGroupForLamp(selectedLamp.Address) is not null;
        // The group sync has no demo path; it talks to the lamps one by one over the dongle.
        SyncAllLampsButton.IsEnabled = !_isBusy && !_demoMode && _commandPort.IsOpen && groupSelected && lampSelected;

        BrightnessSlider.IsEnabled = ready && (singleTarget || groupTarget);
        BrightnessTextBox.IsEnabled = BrightnessSlider.IsEnabled;
        SendBrightnessButton.IsEnabled = BrightnessSlider.IsEnabled;
        TimerModeButton.IsEnabled = ready && (singleTarget || groupTarget);
        ManualModeButton.IsEnabled = ready && singleTarget;

        ReadProfileButton.IsEnabled = ready && (lampConnected || groupTarget);
        WriteProfileButton.IsEnabled = ready && (lampConnected || groupTarget) && _currentProfile is not null;

        UpdateProfileEditorButtons();
    }

    private void UpdateHierarchyDetails(HierarchyNodeInfo info)
    {
        var groupFull = false;
        string text;

        switch (info.Kind)
        {
            case HierarchyNodeKind.Room:
                var roomGroups = GetActiveGroups()
                    .Where(g => string.Equals(GetRoomForGroup(g), info.RoomName, StringComparison.OrdinalIgnoreCase))
                    .Select(g => g.Name)
                    .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();

                text = $"Raum: {info.RoomName}\n" +
                       $"Gruppen: {(roomGroups.Count == 0 ? "keine" : string.Join(", ", roomGroups))}";
                break;

            case HierarchyNodeKind.Group when info.Group is not null:
                var group = info.Group;
                var lampCount = group.LampAddresses
                    .Select(NormalizeAddress)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count();
                var masterAddress = GetMasterLampAddress(group);
                var groupConnected =
                    _multiConnectedLampAddresses.Count > 0 &&
                    string.Equals(_multiConnectedGroupName, group.Name, StringComparison.OrdinalIgnoreCase);

                groupFull = lampCount >= MaxGroupLamps;
                text = $"Gruppe: {group.Name}\n" +
                       $"Lampen: {lampCount}/{MaxGroupLamps}\n" +
                       $"Raum: {GetRoomForGroup(group)}\n" +
                       $"Referenzlampe: {(masterAddress is null ? "keine" : GetLampDisplayNameForAddress(masterAddress))}\n" +
                       (groupConnected ? "Verbunden" : "Nicht verbunden");
                break;

            case HierarchyNodeKind.Lamp when info.LampAddress is not null:
                var address = NormalizeAddress(info.LampAddress);

                text = $"Lampe: {GetLampDisplayNameForAddress(address)}\n" +
                       $"Adresse: {address}\n" +
                       (FindOnlineLamp(address) is null ? "Beim letzten Scan nicht gefunden" : "Beim letzten Scan gefunden") + "\n" +
                       (IsLampCurrentlyConnected(address) ? "Verbunden" : "Nicht verbunden") + "\n" +
                       GetOperatingModeToolTip(GetLampOperatingMode(address)) + "\n" +
                       $"Gruppe: {FindGroupForLamp(address)?.Name ?? "keine Gruppe"}";
                break;

            case HierarchyNodeKind.Unassigned:
                var unassignedCount = _lamps.Count(l => FindGroupForLamp(l.Address) is null);
                text = $"Nicht zugeordnet: {unassignedCount} Lampe(n)";
                break;

            default:
                text = string.Empty;
                break;
        }

        HierarchyDetailsTextBlock.Text = text;
        HierarchyGroupLimitTextBlock.Visibility = groupFull ? Visibility.Visible : Visibility.Collapsed;
        UpdateProfileEnergyEstimate();
    }

    /// <summary>
    /// Shows the mode of the selected connected lamp or group; a group whose lamps differ says so.
    /// </summary>
    private void UpdateOperatingModeDisplay()
    {
        if (IsSelectedConnectedMultiGroupTarget())
        {
            var modes = _multiConnectedLampAddresses
                .Select(GetLampOperatingMode)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            OperatingModeTextBlock.Text = modes.Count == 1
                ? GetOperatingModeToolTip(modes[0])
                : "Betriebsmodus: gemischt (Lampen der Gruppe unterscheiden sich)";
            return;
        }

        OperatingModeTextBlock.Text = IsSelectedConnectedSingleLampTarget()
            ? GetOperatingModeToolTip(GetLampOperatingMode(_connectedLampAddress!))
            : GetOperatingModeToolTip("Unbekannt");
    }

    /// <summary>
    /// Runs inside a busy section, so the raw sender is used. In demo mode only the known state
    /// changes.
    /// </summary>
    private async Task<bool> SetOperatingModeAsync(Lamp lamp, int profileId, bool timerEnabled)
    {
        if (!_demoMode)
        {
            var response = await SendCommandRawAsync(
                timerEnabled ? $"MODE TIMER {profileId}" : "MODE MANUAL",
                timeoutMilliseconds: 5000);

            if (!ContainsExactLine(response, timerEnabled ? "OK MODE_TIMER" : "OK MODE_MANUAL") ||
                ContainsLineStartingWith(response, "ERR"))
            {
                return false;
            }
        }

        var address = NormalizeAddress(lamp.Address);
        _knownOperatingModes[address] = timerEnabled ? "Timer" : "Manuell";
        _knownActiveProfiles[address] = profileId;

        if (timerEnabled)
        {
            // In timer mode the profile sets the brightness, so the last manual value is unknown.
            _knownBrightness[address] = null;
        }

        RefreshHierarchyTree(force: true);
        UpdateDemoWindow();
        AppendOutput(
            (_demoMode ? "DEMO: " : string.Empty) +
            $"BETRIEBSMODUS: {lamp.DisplayName} – {(timerEnabled ? $"Automatik mit Profil {profileId}" : "Manuell")}.");

        return true;
    }

    private Task<bool> SetTimerModeAsync(Lamp lamp, int profileId)
    {
        return SetOperatingModeAsync(lamp, profileId, true);
    }

    /// <summary>
    /// Reads the MODE=, BRIGHTNESS= and PROFILE= lines of a STATUS or CONNECT reply into the known
    /// state of that lamp; lines that are missing leave the known values as they were.
    /// </summary>
    private void ApplyOperatingModeFromResponse(string response, string address)
    {
        var normalized = NormalizeAddress(address);

        var mode = GetResponseValue(response, "MODE=");
        if (mode is not null)
        {
            _knownOperatingModes[normalized] = mode.ToUpperInvariant() switch
            {
                "TIMER" => "Timer",
                "MANUAL" => "Manuell",
                _ => "Unbekannt"
            };
        }

        var brightness = GetResponseValue(response, "BRIGHTNESS=");
        if (brightness is not null)
        {
            _knownBrightness[normalized] = int.TryParse(brightness, out var value) ? Math.Clamp(value, 0, 100) : null;
        }

        if (int.TryParse(GetResponseValue(response, "PROFILE="), out var profile))
        {
            _knownActiveProfiles[normalized] = profile;
        }
    }

    /// <summary>
    /// Sets the connected lamp's clock to the PC's local time; a failure is only logged.
    /// </summary>
    private async Task SynchronizeSingleLampTimeIfNeededAsync(Lamp lamp)
    {
        if (_demoMode || !_commandPort.IsOpen)
        {
            return;
        }

        await SetLampClockAsync("TIME SET", "OK TIME_SET", lamp.DisplayName);
    }

    /// <summary>
    /// Sets every lamp clock of the connected multi group at once; other groups are left alone.
    /// </summary>
    private async Task SynchronizeConnectedGroupTimeIfNeededAsync(LampGroup group)
    {
        if (_demoMode ||
            !_commandPort.IsOpen ||
            _multiConnectedLampAddresses.Count == 0 ||
            !string.Equals(_multiConnectedGroupName, group.Name, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        await SetLampClockAsync("MULTI TIME SET", "OK MULTI_TIME_SET", "Gruppe " + group.Name);
    }

    /// <summary>
    /// Sends the PC's local time as "HH:mm:ss" after the command; runs inside busy sections, so the
    /// raw sender is used, and a failure is only logged.
    /// </summary>
    private async Task SetLampClockAsync(string command, string confirmation, string targetName)
    {
        try
        {
            var time = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            var response = await SendCommandRawAsync($"{command} {time}", timeoutMilliseconds: 5000);

            AppendOutput(ContainsExactLine(response, confirmation) && !ContainsLineStartingWith(response, "ERR")
                ? $"UHRZEIT: {targetName} auf {time} gestellt."
                : $"UHRZEIT WARNUNG: {targetName} hat {command} nicht bestätigt.");
        }
        catch (Exception ex)
        {
            AppendOutput("UHRZEIT FEHLER: " + ex.Message);
        }
    }

    private void RememberLastConnectedLamp(string address)
    {
        _hierarchyState.LastConnectionKind = LastConnectionLamp;
        _hierarchyState.LastConnectionValue = NormalizeAddress(address);
        SaveHierarchyState();
    }

    private void RememberLastConnectedGroup(string name)
    {
        _hierarchyState.LastConnectionKind = LastConnectionGroup;
        _hierarchyState.LastConnectionValue = name;
        SaveHierarchyState();
    }

    private void ClearLastConnectionTarget()
    {
        _hierarchyState.LastConnectionKind = null;
        _hierarchyState.LastConnectionValue = null;
        SaveHierarchyState();
    }

    /// <summary>
    /// Forgets the single and the group connection alike; the dongle is not asked.
    /// </summary>
    private void ClearConnectedLamp()
    {
        _connectedLampAddress = null;
        _connectedLampName = null;
        _multiConnectedLampAddresses.Clear();
        _multiConnectedGroupName = null;

        UpdateLampDetails();
        UpdateLampControlState();
        UpdateStatusDisplay();
    }

    /// <summary>
    /// Remembers the tree node under the right click, for the context menu's items.
    /// </summary>
    private void HierarchyTreeView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var element = e.OriginalSource as DependencyObject;

        while (element is not null and not TreeViewItem)
        {
            element = element is Visual
                ? VisualTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element);
        }

        _contextHierarchyNode = (element as TreeViewItem)?.Tag as HierarchyNodeInfo;
    }

    private bool TryGetProfileId(out int profileId)
    {
        if (int.TryParse(ProfileIdTextBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out profileId) &&
            profileId > 0)
        {
            return true;
        }

        MessageBox.Show(
            "Bitte eine gültige Profilnummer (ganze Zahl größer 0) eingeben.",
            "Profil",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        return false;
    }

    /// <summary>
    /// Puts a profile into the editor as unedited; the callers set the schedule's name.
    /// </summary>
    private void LoadProfile(LampProfile profile)
    {
        _currentProfile = profile;
        ProfileIdTextBox.Text = profile.ProfileId.ToString(CultureInfo.InvariantCulture);

        SortProfilePointsAutomatically();

        _profileDirty = false;
        ProfileStateTextBlock.Text = $"Profil {profile.ProfileId} – {profile.Points.Count} Punkte";

        UpdateProfileEnergyEstimate();
        UpdateLampControlState();
    }

    /// <summary>
    /// Builds "PROFILE WRITE 2 06:00,0 08:00,40 …" with the points in order, in the form of the
    /// P1=HH:mm,b lines that PROFILE READ returns.
    /// </summary>
    private static bool TryBuildProfileWriteCommand(LampProfile profile, out string command, out int profileId, out string error)
    {
        command = string.Empty;
        profileId = 0;

        if (!TryValidateProfileForLocalFile(profile, out error))
        {
            return false;
        }

        profileId = profile.ProfileId;
        command = $"PROFILE WRITE {profileId} " +
                  string.Join(" ", profile.Points.Select(point =>
                      point.TimeText + "," + point.Brightness.ToString(CultureInfo.InvariantCulture)));
        return true;
    }

    private void ShowVerificationResult(int profileId, string output)
    {
        if (ContainsExactLine(output, "VERIFY=OK"))
        {
            _profileDirty = false;
            ProfileStateTextBlock.Text = $"Profil {profileId} – verifiziert";
            AppendOutput($"Profil {profileId} geschrieben – VERIFY=OK.");
            MessageBox.Show(
                $"Profil {profileId} wurde in {_connectedLampName} geschrieben und erfolgreich verifiziert.",
                "Zeitplan schreiben",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        AppendOutput($"Profil {profileId}: Verifikation fehlgeschlagen.");
        MessageBox.Show(
            $"Die Lampe hat Profil {profileId} nicht verifiziert.\n\n{output.Trim()}",
            "Zeitplan schreiben",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    private void DemoMode_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        if (_demoMode)
        {
            StopDemoMode();
            return;
        }

        // The real editor state and tree selection come back when the demo ends.
        _preDemoProfile = _currentProfile is null ? null : CloneProfile(_currentProfile);
        _preDemoProfileDirty = _profileDirty;
        _preDemoSelectedHierarchyKey = _selectedHierarchyKey;

        _demoMode = true;
        _brightnessAutoSendTimer.Stop();

        // Nothing is sent to the dongle in demo mode, so the real lamps and links are only
        // forgotten here.
        _lamps = new List<Lamp>();
        ClearConnectedLamp();
        _demoGroups.Clear();

        OpenDemoWindow();
        LoadDemoLamps();

        RefreshGroupList(null);
        RefreshHierarchyTree(force: true);
        UpdateDongleUiState();
        AppendOutput("DEMOMODUS GESTARTET: 6 virtuelle Lampen, es wird nichts an den Dongle gesendet.");
    }

    /// <summary>
    /// Ends demo mode and gives back the real configuration; the real lamps come back with the
    /// next scan.
    /// </summary>
    private void StopDemoMode()
    {
        _brightnessAutoSendTimer.Stop();
        _demoWindow?.Close();
        _demoWindow = null;

        _lamps = new List<Lamp>();
        ClearConnectedLamp();
        _demoGroups.Clear();
        _demoBrightness.Clear();
        _demoProfiles.Clear();
        _knownOperatingModes.Clear();
        _knownBrightness.Clear();
        _knownActiveProfiles.Clear();
        _detectedLampTypes.Clear();
        _detectedLampPowerWatts.Clear();

        _demoMode = false;

        if (_preDemoProfile is not null)
        {
            LoadProfile(_preDemoProfile);

            if (_preDemoProfileDirty)
            {
                MarkProfileEdited();
            }
        }
        else
        {
            _currentProfile = null;
            _profileDirty = false;
            RefreshProfileGrid();
            ProfileStateTextBlock.Text = "Kein Zeitplan geladen";
            UpdateProfileEnergyEstimate();
        }

        _preDemoProfile = null;

        // Demo groups may have added rooms and reference lamps in memory; the file holds the real
        // ones.
        ReloadHierarchyStateFromDisk();

        // The demo node is deselected first, so the rebuild selects the remembered node instead
        // of the demo one.
        if (HierarchyTreeView.SelectedItem is TreeViewItem demoItem)
        {
            demoItem.IsSelected = false;
        }

        _selectedHierarchyKey = _preDemoSelectedHierarchyKey;

        RefreshLampList();
        RefreshGroupList(null);
        RefreshHierarchyTree(force: true);
        UpdateLampDetails();
        UpdateDongleUiState();
        AppendOutput("DEMOMODUS BEENDET: Die reale Konfiguration ist wieder aktiv. Lampen erscheinen nach dem nächsten Scan.");
    }

    /// <summary>
    /// Runs the parser over sample replies held here, so it can be checked without a dongle.
    /// </summary>
    private void ParserTest_Click(object sender, RoutedEventArgs e)
    {
        const string scanSample = """
OK SCAN_STARTED
EVENT SCAN_DONE
LAMPS=2
LAMP 1 NAME=Test Lampe ADDR=aa:bb:cc:dd:ee:01 (public) RSSI=-48
LAMP 2 NAME=Arcadia1 ADDR=AA:BB:CC:DD:EE:02 (random) RSSI=-71
END
""";
        const string profileSample = """
PROFILE=2
P1=06:00,0
P2=08:00,40
P3=20:00,40
P4=22:00,0
STATE=READY
""";
        const string eventSample = "EVENT DISCONNECTED";
        const string stateSample = "STATE=READY";

        AppendOutput("PARSER-TEST: Scan-Liste");
        foreach (var lamp in CommandParser.ParseLampList(scanSample))
        {
            AppendOutput($"  LAMP {lamp.ScanNumber}: {lamp.BluetoothName} – {lamp.Address} ({lamp.AddressType}), RSSI {lamp.Rssi}");
        }

        var profile = CommandParser.ParseProfile(profileSample);
        AppendOutput(profile is null
            ? "PARSER-TEST: Profil nicht erkannt"
            : $"PARSER-TEST: Profil {profile.ProfileId} mit {profile.Points.Count} Punkten: " +
              string.Join(" ", profile.Points.Select(point => $"{point.TimeText},{point.Brightness}")));

        AppendOutput("PARSER-TEST: EVENT DISCONNECTED erkannt: " + (CommandParser.ContainsEvent(eventSample, "DISCONNECTED") ? "ja" : "nein"));
        AppendOutput("PARSER-TEST: STATE=READY erkannt: " + (CommandParser.ContainsState(stateSample, "READY") ? "ja" : "nein"));
    }
}
