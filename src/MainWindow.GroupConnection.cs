/*
 * Manages lamp connections over the serial command port: it connects or disconnects a whole group
 * with the MULTI commands, reconnects the last target after a scan, sends group brightness and
 * timer mode, reads group status, and keeps the tree view's room layout in a JSON file. Single and
 * group connections share state. `_connectedLampAddress` and `_connectedLampName` describe a
 * single lamp. `_multiConnectedLampAddresses` and `_multiConnectedGroupName` describe a group, and
 * a successful connect of either kind clears the other. Replies from the port fill the per-address
 * caches `_knownOperatingModes`, `_knownBrightness` and `_knownActiveProfiles`. In demo mode the
 * same state is changed locally, and the state file is neither read nor written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using IxnoRen.Models;

namespace IxnoRen;

public partial class MainWindow
{
    /// <summary>
    /// Replays the target stored in `_hierarchyState.LastConnectionKind` and `LastConnectionValue`
    /// after a scan. The kind is compared case-insensitively with the group and lamp constants. If
    /// the kind matches neither, or either value is blank, nothing is sent.
    /// </summary>
    private async Task ReconnectLastTargetAfterScanAsync()
    {
        if (_demoMode || !_commandPort.IsOpen)
        {
            return;
        }

        var kind = _hierarchyState.LastConnectionKind;
        var value = _hierarchyState.LastConnectionValue;

        if (string.IsNullOrWhiteSpace(kind) || string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        if (kind.Equals(LastConnectionGroup, StringComparison.OrdinalIgnoreCase))
        {
            // A stored group name is matched without regard to case, so a group renamed only in
            // letter case is still found.
            var group = GetActiveGroups()
                .FirstOrDefault(g => string.Equals(g.Name, value, StringComparison.OrdinalIgnoreCase));

            if (group is null)
            {
                AppendOutput($"AUTO-RECONNECT: Zuletzt verbundene Gruppe „{value}“ existiert nicht mehr.");
                return;
            }

            // Despite its name, this list holds the members that are absent from `_lamps`, the
            // result of the last scan. With one of three members missing, the count is 1 and the
            // reconnect is skipped.
            var groupAddresses = group.LampAddresses
                .Select(NormalizeAddress)
                .Where(address => !_lamps.Any(l => string.Equals(NormalizeAddress(l.Address), address, StringComparison.OrdinalIgnoreCase)))
                .ToList();

            if (groupAddresses.Count > 0)
            {
                AppendOutput($"AUTO-RECONNECT: Gruppe {group.Name} wird nicht verbunden – {groupAddresses.Count} Lampe(n) beim Scan nicht gefunden.");
                return;
            }

            AppendOutput($"AUTO-RECONNECT: Verbinde zuletzt verwendete Gruppe {group.Name} ...");
            // The tree's connect routine repeats its own checks and may still show a message box
            // if it fails.
            await ConnectGroupFromTreeAsync(group);
            return;
        }

        if (kind.Equals(LastConnectionLamp, StringComparison.OrdinalIgnoreCase))
        {
            var normalized = NormalizeAddress(value);
            // The stored address is normalized first, so the lookup matches however the address
            // was saved.
            var lamp = FindOnlineLamp(normalized);

            if (lamp is null)
            {
                AppendOutput($"AUTO-RECONNECT: Zuletzt verbundene Lampe {GetLampDisplayNameForAddress(normalized)} wurde beim Scan nicht gefunden.");
                return;
            }

            AppendOutput($"AUTO-RECONNECT: Verbinde zuletzt verwendete Lampe {lamp.DisplayName} ...");
            await ConnectSingleLampAfterScanAsync(lamp);
        }
    }

    /// <summary>
    /// Asks `ConnectLampWithRetryAsync` for up to 3 attempts. A false result is turned into an
    /// exception so that the catch block is the single failure path. That path clears only the
    /// single-lamp fields. The finally block always ends the busy state and redraws the tree and
    /// controls.
    /// </summary>
    private async Task ConnectSingleLampAfterScanAsync(Lamp lamp)
    {
        BeginBusy($"Verbinde {lamp.DisplayName} ...");

        try
        {
            var connected = await ConnectLampWithRetryAsync(lamp, 3);
            if (!connected)
            {
                throw new InvalidOperationException($"„{lamp.DisplayName}“ konnte nach 3 Versuchen nicht vollständig verbunden werden.");
            }

            // Clearing the group fields keeps single and group connections mutually exclusive.
            _multiConnectedLampAddresses.Clear();
            _multiConnectedGroupName = null;

            _connectedLampAddress = lamp.Address;
            _connectedLampName = lamp.DisplayName;
            RememberLastConnectedLamp(lamp.Address);

            // Selecting the lamp makes the details and control panels refreshed in finally show
            // this lamp.
            LampListBox.SelectedItem = lamp;
            AppendOutput($"AUTO-RECONNECT: Lampe verbunden: {lamp.DisplayName} ({lamp.Address})");
        }
        catch (Exception ex)
        {
            _connectedLampAddress = null;
            _connectedLampName = null;
            AppendOutput($"AUTO-RECONNECT FEHLER: {ex.Message}");
        }
        finally
        {
            EndBusy();
            RefreshHierarchyTree(force: true);
            UpdateLampDetails();
            UpdateLampControlState();
            UpdateStatusDisplay();
        }
    }

    /// <summary>
    /// Connects a tree group. The checks run in this order: demo mode, then an open port, then a
    /// non-empty group, then every member present in the last scan, then the one-member shortcut,
    /// then the size limit. Only after all of them pass does it drop any existing connection and
    /// send `MULTI CONNECT ADDR`. Each early return happens before `BeginBusy`, so none of them
    /// needs `EndBusy`.
    /// </summary>
    private async Task ConnectGroupFromTreeAsync(LampGroup group)
    {
        if (_demoMode)
        {
            // Addresses are normalized and then deduplicated case-insensitively, so one lamp
            // listed twice in different case counts once.
            var demoAddresses = group.LampAddresses
                .Select(NormalizeAddress)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (demoAddresses.Count == 0)
            {
                MessageBox.Show("Diese Gruppe enthält keine Lampen.", "Gruppe verbinden", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var missingDemoLamps = demoAddresses
                .Where(address => FindOnlineLamp(address) is null)
                .ToList();

            if (missingDemoLamps.Count > 0)
            {
                MessageBox.Show("Nicht alle Demo-Lampen der Gruppe sind verfügbar.", "Gruppe verbinden", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A one-lamp demo group goes through the single demo connection, so no group state is
            // set.
            if (demoAddresses.Count == 1)
            {
                var demoLamp = FindOnlineLamp(demoAddresses[0]);
                if (demoLamp is not null)
                {
                    ConnectDemoLamp(demoLamp);
                }
                return;
            }

            // The single-lamp fields are cleared first, so the demo group connection never
            // coexists with a single one.
            _connectedLampAddress = null;
            _connectedLampName = null;
            _multiConnectedLampAddresses.Clear();
            foreach (var address in demoAddresses)
            {
                _multiConnectedLampAddresses.Add(address);
            }
            _multiConnectedGroupName = group.Name;

            AppendOutput($"DEMO GRUPPE VERBUNDEN: {group.Name} – {demoAddresses.Count} Lampen.");
            RefreshHierarchyTree(force: true);
            UpdateDemoWindow();
            UpdateLampDetails();
            UpdateLampControlState();
            UpdateStatusDisplay();
            return;
        }

        if (!_commandPort.IsOpen)
        {
            MessageBox.Show("Der Luximator-Dongle ist nicht verbunden.", "Gruppe verbinden", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Uses the same normalize and deduplicate step as the demo path, so the count below is the
        // number of distinct lamps.
        var groupAddresses = group.LampAddresses
            .Select(NormalizeAddress)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (groupAddresses.Count == 0)
        {
            MessageBox.Show("Diese Gruppe enthält keine Lampen.", "Gruppe verbinden", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Anders als der frühere Zustand registriert der aktuelle Dongle-Stand Gruppenverbindungen nicht mehr im
        // globalen BLE-Zustand. Deshalb wird hier bewusst kein ``MULTI STATUS`` als Voraussetzung für die
        // Gruppenfunktion verwendet. Statt dessen zählt der zuletzt ausgeführte Scan: Alle Mitglieder der
        // Gruppe müssen in ``_lamps`` enthalten sein, damit ``MULTI CONNECT ADDR`` deren BLE-Adressen erhält.
        var foundAddresses = _lamps
            .Select(lamp => NormalizeAddress(lamp.Address))
            .ToList();

        // The membership test ignores case. Both sides are already normalized.
        var missingMembers = groupAddresses
            .Where(address => !foundAddresses.Contains(address, StringComparer.OrdinalIgnoreCase))
            .ToList();

        if (missingMembers.Count > 0)
        {
            // Missing members are listed by display name, comma-separated, so the user knows which
            // lamps to rescan for.
            var names = string.Join(", ", missingMembers.Select(GetLampDisplayNameForAddress));
            MessageBox.Show(
                $"Nicht alle Lampen der Gruppe wurden beim letzten Scan gefunden.\n\nNicht gefunden: {names}\n\nBitte zuerst erneut scannen.",
                "Gruppe verbinden",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // A one-member group is connected as a single lamp. It selects the lamp and calls the
        // single-connect click handler directly, so `MaxGroupLamps` is never checked for it and no
        // group state is recorded.
        if (groupAddresses.Count == 1)
        {
            var lamp = FindOnlineLamp(groupAddresses[0]);
            if (lamp is not null)
            {
                LampListBox.SelectedItem = lamp;
                LampConnect_Click(this, new RoutedEventArgs());
            }
            return;
        }

        // The limit applies to distinct addresses. A group with `MaxGroupLamps` + 1 distinct
        // members is rejected before anything is sent.
        if (groupAddresses.Count > MaxGroupLamps)
        {
            MessageBox.Show(
                $"Eine Luximator-Gruppe kann derzeit maximal {MaxGroupLamps} Lampen gleichzeitig verbinden.",
                "Gruppe verbinden",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        BeginBusy($"Verbinde Gruppe {group.Name} ...");

        try
        {
            // Eine bereits aktive Single-Verbindung wurde im Header nicht als Gruppe markiert. Deshalb muss sie
            // unabhängig vom aktuellen Multi-Zustand getrennt werden, bevor ``MULTI CONNECT ADDR`` ausgeführt wird.
            if (!string.IsNullOrWhiteSpace(_connectedLampAddress))
            {
                UpdateBusyMessage("Trenne bestehende Einzelverbindung ...");
                // Waits up to 5000 ms for the disconnect. On failure the exception reaches the
                // catch below, and no MULTI command is sent.
                var singleDisconnected = await DisconnectAndWaitAsync(5000);
                if (!singleDisconnected)
                {
                    throw new InvalidOperationException("Die bestehende Einzelverbindung konnte nicht sauber getrennt werden.");
                }

                _connectedLampAddress = null;
                _connectedLampName = null;
                await Task.Delay(250);
            }

            // Bekannte Gruppenmitgliedschaft ebenfalls beenden, bevor neu verbunden wird.
            if (_multiConnectedLampAddresses.Count > 0)
            {
                UpdateBusyMessage("Trenne bestehende Gruppenverbindung ...");
                // This throws for any ERR reply other than MULTI_NOT_CONNECTED, which aborts the
                // connect through the catch block.
                await DisconnectMultiGroupAsync();
                await Task.Delay(250);
            }

            // Addresses are joined with single spaces. Two members A and B give "MULTI CONNECT
            // ADDR A B".
            var command = "MULTI CONNECT ADDR " + string.Join(" ", groupAddresses);
            UpdateBusyMessage($"Verbinde {groupAddresses.Count} Lampen der Gruppe {group.Name} ...");

            // Reads for up to 30000 ms. The predicate stops as soon as an exact EVENT MULTI_READY
            // line or any line starting with ERR appears.
            var response = await SendCommandUntilRawAsync(command, r =>
                ContainsExactLine(r, "EVENT MULTI_READY") ||
                ContainsLineStartingWith(r, "ERR"), timeoutMilliseconds: 30000);

            // Any collected reply without the ready line, such as one ending in ERR, counts as
            // failure.
            if (!ContainsExactLine(response, "EVENT MULTI_READY"))
            {
                throw new InvalidOperationException("Die Gruppenverbindung hat EVENT MULTI_READY nicht erreicht.");
            }

            // Group state is written only after the ready line, so a failed attempt never leaves a
            // partial member set.
            _multiConnectedLampAddresses.Clear();
            foreach (var address in groupAddresses)
            {
                _multiConnectedLampAddresses.Add(address);
            }

            _multiConnectedGroupName = group.Name;
            _connectedLampAddress = null;
            _connectedLampName = null;
            // Records the group name as the last connection target.
            RememberLastConnectedGroup(group.Name);

            // The connect reply is also parsed for per-lamp status lines, so the caches may be
            // filled without a separate MULTI STATUS.
            ApplyMultiStatusFromResponse(response);

            await SynchronizeConnectedGroupTimeIfNeededAsync(group);

            AppendOutput($"GRUPPE VERBUNDEN: {group.Name} – {_multiConnectedLampAddresses.Count} Lampen – MULTI_READY.");
        }
        catch (Exception ex)
        {
            // On any failure the group fields are emptied. Single fields are left as they were at
            // the point of failure.
            _multiConnectedLampAddresses.Clear();
            _multiConnectedGroupName = null;
            AppendOutput($"GRUPPENVERBINDUNG FEHLER: {ex.Message}");
            MessageBox.Show(ex.Message, "Gruppe verbinden", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            EndBusy();
            RefreshHierarchyTree(force: true);
            UpdateLampDetails();
            UpdateLampControlState();
            UpdateStatusDisplay();
        }
    }

    /// <summary>
    /// Beendet vor einem frischen Scan sowohl eine Multi-Gruppe als auch eventuell still weiterlaufende
    /// Einzelverbindungen. Ein normaler Scan darf nicht starten, solange der vorherige Dongle-Zustand aktiv ist.
    /// </summary>
    private async Task<bool> DisconnectAnyBleForScanAsync()
    {
        // A closed port returns false, which tells the caller that no disconnect was confirmed.
        if (!_commandPort.IsOpen)
        {
            return false;
        }

        AppendOutput("SCAN: Versuche zuerst MULTI DISCONNECT ALL ...");

        // Any reply without a line starting with ERR counts as success. All four connection fields
        // are cleared only after an 800 ms wait.
        var multiResponse = await SendCommandRawAsync("MULTI DISCONNECT ALL", timeoutMilliseconds: 4000);
        if (!ContainsLineStartingWith(multiResponse, "ERR"))
        {
            await Task.Delay(800);
            _multiConnectedLampAddresses.Clear();
            _multiConnectedGroupName = null;
            _connectedLampAddress = null;
            _connectedLampName = null;
            AppendOutput("SCAN: Multi-Verbindungen getrennt.");
            return true;
        }

        // Ältere Firmware-Builds nutzen bei nicht vorhandener Multi-Verbindung möglicherweise noch
        // ERR MULTI_NOT_CONNECTED. In diesem Fall probiert die GUI anschließend die bekannte Einzelverbindung.
        if (!ContainsExactLine(multiResponse, "ERR MULTI_NOT_CONNECTED"))
        {
            return false;
        }

        AppendOutput("SCAN: Keine Multi-Verbindung aktiv – versuche Einzel-DISCONNECT ...");

        // Waits up to 5000 ms. Only a confirmed single disconnect clears the single-lamp fields
        // and returns true.
        var singleDisconnected = await DisconnectAndWaitAsync(5000);
        if (singleDisconnected)
        {
            _connectedLampAddress = null;
            _connectedLampName = null;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Ends the current group connection. In demo mode it clears all four connection fields
    /// locally. With the port closed it clears only the group fields. Otherwise it sends `MULTI
    /// DISCONNECT ALL` and waits up to 4000 ms for the reply.
    /// </summary>
    private async Task DisconnectMultiGroupAsync()
    {
        if (_demoMode)
        {
            _multiConnectedLampAddresses.Clear();
            _multiConnectedGroupName = null;
            _connectedLampAddress = null;
            _connectedLampName = null;
            UpdateDemoWindow();
            return;
        }

        if (!_commandPort.IsOpen)
        {
            _multiConnectedLampAddresses.Clear();
            _multiConnectedGroupName = null;
            return;
        }

        var response = await SendCommandRawAsync("MULTI DISCONNECT ALL", timeoutMilliseconds: 4000);

        // The dongle reporting no active group is treated as already disconnected, so it does not
        // throw.
        if (ContainsExactLine(response, "ERR MULTI_NOT_CONNECTED"))
        {
            AppendOutput("MULTI: Dongle meldet keine aktive Gruppenverbindung – Zustand gilt bereits als getrennt.");
            _multiConnectedLampAddresses.Clear();
            _multiConnectedGroupName = null;
            _connectedLampAddress = null;
            _connectedLampName = null;
            return;
        }

        // This runs after the exact-line test because MULTI_NOT_CONNECTED also starts with ERR.
        // Any other error throws and leaves all fields unchanged.
        if (ContainsLineStartingWith(response, "ERR"))
        {
            throw new InvalidOperationException("Der Dongle hat MULTI DISCONNECT ALL nicht bestätigt.");
        }

        _multiConnectedLampAddresses.Clear();
        _multiConnectedGroupName = null;
        _connectedLampAddress = null;
        _connectedLampName = null;
    }

    /// <summary>
    /// Parses every status line in a reply into the per-address caches. Lines that do not match
    /// `MultiStatusRegex` are skipped, so OK and EVENT lines in the same reply do no harm. The
    /// regex's named groups addr, mode, brightness and profile are read after a match.
    /// </summary>
    private void ApplyMultiStatusFromResponse(string response)
    {
        // Turns CRLF and lone CR into LF, so "a\r\nb\rc" splits into three lines. Empty entries
        // are dropped and each line is trimmed before matching.
        var normalized = response.Replace("\r\n", "\n").Replace('\r', '\n');
        foreach (var line in normalized.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var match = MultiStatusRegex.Match(line.Trim());
            if (!match.Success)
            {
                continue;
            }

            var address = NormalizeAddress(match.Groups["addr"].Value);
            var mode = match.Groups["mode"].Value.ToUpperInvariant();
            var brightness = match.Groups["brightness"].Value;

            // Mode is compared in upper case, so "timer" and "TIMER" both map to "Timer". Any
            // other value becomes "Unbekannt".
            _knownOperatingModes[address] = mode switch
            {
                "TIMER" => "Timer",
                "MANUAL" => "Manuell",
                _ => "Unbekannt"
            };

            // Brightness is clamped to 0..100, so "150" is stored as 100 and "-5" as 0. A value
            // that is not a number stores null, which replaces any earlier value.
            _knownBrightness[address] = int.TryParse(brightness, out var value) ? Math.Clamp(value, 0, 100) : null;

            // Profile is stored only when it parses. Otherwise the earlier cached profile stays.
            if (int.TryParse(match.Groups["profile"].Value, out var profile))
            {
                _knownActiveProfiles[address] = profile;
            }
        }
    }

    /// <summary>
    /// Sets one brightness for every member of the connected group and returns whether it was
    /// applied. With no group it returns false. The value is passed on as given, without a range
    /// check here.
    /// </summary>
    private async Task<bool> SendMultiBrightnessAsync(int brightness)
    {
        if (_demoMode)
        {
            if (_multiConnectedLampAddresses.Count == 0 || string.IsNullOrWhiteSpace(_multiConnectedGroupName))
            {
                return false;
            }

            // In demo mode each member gets the brightness in the demo and known caches and is
            // marked "Manuell", since setting a brightness implies manual mode.
            foreach (var address in _multiConnectedLampAddresses)
            {
                var normalized = NormalizeAddress(address);
                _demoBrightness[normalized] = brightness;
                _knownBrightness[normalized] = brightness;
                _knownOperatingModes[normalized] = "Manuell";
            }

            AppendOutput($"DEMO GRUPPENHELLIGKEIT: {_multiConnectedGroupName} – {_multiConnectedLampAddresses.Count} Lampen auf {brightness} % gesetzt.");
            RefreshHierarchyTree(force: true);
            UpdateDemoWindow();
            await Task.Delay(80);
            return true;
        }

        if (!_commandPort.IsOpen || _multiConnectedLampAddresses.Count == 0 || string.IsNullOrWhiteSpace(_multiConnectedGroupName))
        {
            return false;
        }

        var response = await SendCommandRawAsync($"MULTI BRIGHTNESS {brightness}", timeoutMilliseconds: 5000);
        // Success needs the exact confirmation line and no ERR line. Otherwise the caches stay
        // unchanged and false is returned.
        if (!ContainsExactLine(response, "OK MULTI_BRIGHTNESS_SET") || ContainsLineStartingWith(response, "ERR"))
        {
            return false;
        }

        // The caches are updated only after confirmation, and every member is switched to manual
        // mode.
        foreach (var address in _multiConnectedLampAddresses)
        {
            _knownOperatingModes[address] = "Manuell";
            _knownBrightness[address] = brightness;
        }

        AppendOutput($"GRUPPENHELLIGKEIT: {_multiConnectedGroupName} – {_multiConnectedLampAddresses.Count} Lampen auf {brightness} % gesetzt.");
        RefreshHierarchyTree(force: true);
        return true;
    }

    /// <summary>
    /// Puts every group member into timer mode with the given profile id. It returns false when no
    /// group is connected or the confirmation line is missing.
    /// </summary>
    private async Task<bool> SetMultiTimerModeAsync(int profileId)
    {
        if (_demoMode)
        {
            if (_multiConnectedLampAddresses.Count == 0 || string.IsNullOrWhiteSpace(_multiConnectedGroupName))
            {
                return false;
            }

            foreach (var address in _multiConnectedLampAddresses)
            {
                var normalized = NormalizeAddress(address);
                _knownOperatingModes[normalized] = "Timer";
                // Brightness is set to null because it is unknown in timer mode. The status report
                // shows it as "unbekannt".
                _knownBrightness[normalized] = null;
                _knownActiveProfiles[normalized] = profileId;
            }

            AppendOutput($"DEMO GRUPPENMODUS: {_multiConnectedGroupName} – {_multiConnectedLampAddresses.Count} Lampen auf Automatik gesetzt.");
            RefreshHierarchyTree(force: true);
            UpdateDemoWindow();
            await Task.Delay(80);
            return true;
        }

        if (!_commandPort.IsOpen || _multiConnectedLampAddresses.Count == 0 || string.IsNullOrWhiteSpace(_multiConnectedGroupName))
        {
            return false;
        }

        // The profile id is sent as given. Success needs the exact line OK MULTI_MODE_TIMER and no
        // ERR line.
        var response = await SendCommandRawAsync($"MULTI MODE TIMER {profileId}", timeoutMilliseconds: 5000);
        if (!ContainsExactLine(response, "OK MULTI_MODE_TIMER") || ContainsLineStartingWith(response, "ERR"))
        {
            return false;
        }

        foreach (var address in _multiConnectedLampAddresses)
        {
            _knownOperatingModes[address] = "Timer";
            _knownBrightness[address] = null;
            _knownActiveProfiles[address] = profileId;
        }

        AppendOutput($"GRUPPENMODUS: {_multiConnectedGroupName} – {_multiConnectedLampAddresses.Count} Lampen auf Automatik gesetzt.");
        RefreshHierarchyTree(force: true);
        return true;
    }

    /// <summary>
    /// Reads live status for the connected group. It does nothing when the port is closed or no
    /// group is connected. It throws if the completion line is missing, which the caller turns into
    /// a message.
    /// </summary>
    private async Task RefreshMultiStatusAsync()
    {
        if (!_commandPort.IsOpen || _multiConnectedLampAddresses.Count == 0)
        {
            return;
        }

        // Reads for up to 10000 ms and stops on the completion line or the first ERR line.
        var response = await SendCommandUntilRawAsync("MULTI STATUS", r =>
                ContainsExactLine(r, "OK MULTI_STATUS_COMPLETE") ||
                ContainsLineStartingWith(r, "ERR"),
            timeoutMilliseconds: 10000);

        if (!ContainsExactLine(response, "OK MULTI_STATUS_COMPLETE"))
        {
            throw new InvalidOperationException("MULTI STATUS wurde nicht vollständig abgeschlossen.");
        }

        ApplyMultiStatusFromResponse(response);

        RefreshHierarchyTree(force: true);

        // Members are listed sorted by display name, ignoring case under the current culture, with
        // one output line each.
        foreach (var address in _multiConnectedLampAddresses.OrderBy(GetLampDisplayNameForAddress, StringComparer.CurrentCultureIgnoreCase))
        {
            var displayName = GetLampDisplayNameForAddress(address);
            // Members with no cached value show "Unbekannt" or "unbekannt" instead of failing the
            // lookup.
            var mode = _knownOperatingModes.TryGetValue(address, out var knownMode) ? knownMode : "Unbekannt";
            var brightness = _knownBrightness.TryGetValue(address, out var knownBrightness) && knownBrightness.HasValue
                ? $"{knownBrightness.Value} %"
                : "unbekannt";
            var profile = _knownActiveProfiles.TryGetValue(address, out var knownProfile)
                ? knownProfile.ToString()
                : "unbekannt";

            AppendOutput($"STATUS {displayName}: Modus={mode}, Helligkeit={brightness}, Profil={profile}");
        }
    }

    /// <summary>
    /// Context-menu handler for a group node. Status is read only when this node's group, compared
    /// by name ignoring case, is the currently connected group. Being async void, it catches every
    /// exception itself and ends the busy state in finally.
    /// </summary>
    private async void TreeRefreshStatus_Click(object sender, RoutedEventArgs e)
    {
        var node = _contextHierarchyNode;
        if (node is not { Kind: HierarchyNodeKind.Group, Group: not null })
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_multiConnectedGroupName) ||
            !string.Equals(_multiConnectedGroupName, node.Group.Name, StringComparison.OrdinalIgnoreCase) ||
            _multiConnectedLampAddresses.Count == 0)
        {
            MessageBox.Show("Diese Gruppe ist derzeit nicht als Multi-Gruppe verbunden.", "Status aktualisieren", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        BeginBusy($"Lese Status der Gruppe {node.Group.Name} ...");

        try
        {
            await RefreshMultiStatusAsync();
            AppendOutput($"GRUPPENSTATUS AKTUALISIERT: {node.Group.Name} – {_multiConnectedLampAddresses.Count} Lampen.");
        }
        catch (Exception ex)
        {
            AppendOutput($"GRUPPENSTATUS FEHLER: {ex.Message}");
            MessageBox.Show(ex.Message, "Status aktualisieren", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            EndBusy();
            RefreshHierarchyTree(force: true);
            UpdateLampDetails();
            UpdateLampControlState();
            UpdateStatusDisplay();
        }
    }

    /// <summary>
    /// Places treeview.json in the folder of the settings file. If that path has no folder part,
    /// for example a bare "settings.json", it falls back to AppContext.BaseDirectory.
    /// </summary>
    private string HierarchyStateFile
    {
        get
        {
            var directory = Path.GetDirectoryName(_settingsService.SettingsFile);
            if (string.IsNullOrWhiteSpace(directory))
            {
                directory = AppContext.BaseDirectory;
            }

            return Path.Combine(directory, "treeview.json");
        }
    }

    /// <summary>
    /// Loads and repairs the tree state, then draws the tree. The null check means a repeated
    /// Loaded event never starts a second timer. Every 500 ms the timer calls
    /// `RefreshHierarchyTree` without force.
    /// </summary>
    private void HierarchyTreeView_Loaded(object sender, RoutedEventArgs e)
    {
        LoadHierarchyState();
        EnsureHierarchyState();
        RefreshHierarchyTree(force: true);

        if (_hierarchyRefreshTimer is null)
        {
            _hierarchyRefreshTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };

            _hierarchyRefreshTimer.Tick += (_, _) => RefreshHierarchyTree(false);
            _hierarchyRefreshTimer.Start();
        }
    }

    /// <summary>
    /// Replaces the in-memory tree state with the file's contents. It skips demo mode and a missing
    /// or null file. Any read or parse error is only logged.
    /// </summary>
    private void LoadHierarchyState()
    {
        if (_demoMode)
        {
            return;
        }

        try
        {
            if (!File.Exists(HierarchyStateFile))
            {
                return;
            }

            var loaded = JsonSerializer.Deserialize<HierarchyState>(File.ReadAllText(HierarchyStateFile));
            if (loaded is null)
            {
                return;
            }

            _hierarchyState.Rooms.Clear();
            // Blank room names are dropped, the rest are trimmed and deduplicated ignoring case,
            // and at most `MaxRooms` are kept. With [" A", "a", "", "B"] the result is ["A", "B"].
            _hierarchyState.Rooms.AddRange(loaded.Rooms
                .Where(r => !string.IsNullOrWhiteSpace(r))
                .Select(r => r.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(MaxRooms));

            _hierarchyState.GroupRooms.Clear();
            // A missing dictionary counts as empty. Pairs with a blank key or value are skipped.
            foreach (var (key, value) in loaded.GroupRooms ?? new Dictionary<string, string>())
            {
                if (!string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(value))
                {
                    _hierarchyState.GroupRooms[key] = value;
                }
            }

            _hierarchyState.MasterLampAddresses.Clear();
            foreach (var (key, value) in loaded.MasterLampAddresses ?? new Dictionary<string, string>())
            {
                if (!string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(value))
                {
                    // Master addresses are normalized on load, so later comparisons with group
                    // members match.
                    _hierarchyState.MasterLampAddresses[key] = NormalizeAddress(value);
                }
            }

            // Blank values become null, so the reconnect logic sees no stored target.
            _hierarchyState.LastConnectionKind = string.IsNullOrWhiteSpace(loaded.LastConnectionKind)
                ? null
                : loaded.LastConnectionKind.Trim();

            _hierarchyState.LastConnectionValue = string.IsNullOrWhiteSpace(loaded.LastConnectionValue)
                ? null
                : loaded.LastConnectionValue.Trim();
        }
        catch (Exception ex)
        {
            AppendOutput($"TreeView-Konfiguration konnte nicht geladen werden: {ex.Message}");
        }
    }

    /// <summary>
    /// Writes the whole `_hierarchyState` as indented JSON, creating the folder if needed. It is
    /// skipped in demo mode, and errors are logged, not thrown.
    /// </summary>
    private void SaveHierarchyState()
    {
        if (_demoMode)
        {
            return;
        }

        try
        {
            var directory = Path.GetDirectoryName(HierarchyStateFile);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var json = JsonSerializer.Serialize(_hierarchyState, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            File.WriteAllText(HierarchyStateFile, json);
        }
        catch (Exception ex)
        {
            AppendOutput($"TreeView-Konfiguration konnte nicht gespeichert werden: {ex.Message}");
        }
    }

    /// <summary>
    /// Brings the stored tree state in line with the active groups. It creates a default room if
    /// there are groups but no rooms, assigns rooms to groups that lack a valid one, removes
    /// entries for groups that no longer exist, and removes master lamps that are no longer group
    /// members. It changes memory only and writes no file.
    /// </summary>
    private void EnsureHierarchyState()
    {
        var groups = GetActiveGroups();

        if (_hierarchyState.Rooms.Count == 0 && groups.Count > 0)
        {
            _hierarchyState.Rooms.Add("Terrarium");
        }

        if (_hierarchyState.Rooms.Count > 0)
        {
            var defaultRoom = _hierarchyState.Rooms[0];
            foreach (var group in groups)
            {
                // A group is reassigned to `Rooms[0]` when it has no room, or when its room is no
                // longer in `Rooms` (compared ignoring case). A group mapped to a deleted room
                // lands in the first room.
                if (!_hierarchyState.GroupRooms.TryGetValue(group.Name, out var currentRoom) ||
                    !_hierarchyState.Rooms.Contains(currentRoom, StringComparer.OrdinalIgnoreCase))
                {
                    _hierarchyState.GroupRooms[group.Name] = defaultRoom;
                }
            }
        }

        // `ToArray` takes a snapshot of the keys, because removing entries while enumerating the
        // dictionary's live Keys would throw.
        var obsoleteGroupNames = _hierarchyState.GroupRooms.Keys
            .Where(name => !groups.Any(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase)))
            .ToArray();

        // In demo mode, entries for groups missing from the demo set are kept, so real settings
        // are not trimmed.
        if (!_demoMode)
        {
            foreach (var obsoleteName in obsoleteGroupNames)
            {
                _hierarchyState.GroupRooms.Remove(obsoleteName);
                _hierarchyState.MasterLampAddresses.Remove(obsoleteName);
            }
        }

        foreach (var group in groups)
        {
            if (_hierarchyState.MasterLampAddresses.TryGetValue(group.Name, out var configuredMaster))
            {
                var normalizedMaster = NormalizeAddress(configuredMaster);

                // A master address survives only if it equals, after normalizing and ignoring
                // case, one of the group's own lamp addresses.
                if (!group.LampAddresses.Any(a => string.Equals(NormalizeAddress(a), normalizedMaster, StringComparison.OrdinalIgnoreCase)))
                {
                    _hierarchyState.MasterLampAddresses.Remove(group.Name);
                }
            }
        }
    }
}
