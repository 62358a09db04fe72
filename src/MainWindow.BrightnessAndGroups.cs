using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxnoRen.Models;
using IxnoRen.Protocol;

namespace IxnoRen {
    public partial class MainWindow {
        /// <summary>
        /// Returns true only when every lamp of the connected group holds a valid profile with this
        /// id. An empty group gives false without a dialog. One lamp that fails blocks automatic
        /// mode for the whole group.
        /// </summary>
        private async Task<bool> EnsureMultiTimerProfilesAvailableAsync(int profileId) {
            if (_multiConnectedLampAddresses.Count == 0) {
                return false;
            }

            List<string> missingOrInvalid = new List<string>();

            // In demo mode the stored demo profile must carry the same id and pass the same
            // validation used for local files. No busy indicator is shown.
            if (_demoMode) {
                foreach (string address in _multiConnectedLampAddresses) {
                    string normalized = NormalizeAddress(address);

                    if (!_demoProfiles.TryGetValue(normalized, out LampProfile? profile) ||
                        profile.ProfileId != profileId ||
                        !TryValidateProfileForLocalFile(CloneProfile(profile), out _)) {
                        missingOrInvalid.Add(GetLampDisplayNameForAddress(normalized));
                    }
                }
            }
            else {
                BeginBusy($"Prüfe Zeitpläne der Gruppe {_multiConnectedGroupName} ...");

                try {
                    // The slot is the 1-based position of the address in
                    // _multiConnectedLampAddresses, and the read command addresses lamps by that
                    // position. Reordering the list changes which lamp each read targets.
                    int slot = 1;

                    foreach (string address in _multiConnectedLampAddresses) {
                        string normalized = NormalizeAddress(address);
                        string lampName = GetLampDisplayNameForAddress(normalized);

                        UpdateBusyMessage($"Prüfe Zeitplan: {lampName} ...");

                        // Waits until either the completion line or any ERR line arrives, for at
                        // most 5 s per lamp.
                        string response = await SendCommandUntilRawAsync(
                            $"MULTI PROFILE READ {slot} {profileId}",
                            r =>
                                ContainsLineStartingWith(r, "OK MULTI_PROFILE_READ_COMPLETE") ||
                                ContainsLineStartingWith(r, "ERR "),
                            5000);

                        LampProfile? profile = null;

                        // An ERR line rejects the reply even when the completion line is also
                        // present.
                        if (!ContainsLineStartingWith(response, "ERR ") &&
                            ContainsLineStartingWith(response, "OK MULTI_PROFILE_READ_COMPLETE")) {
                            profile = CommandParser.ParseProfile(response);
                        }

                        // An unparsable reply counts the same as an invalid one. The loop never
                        // stops early, so the dialog lists every failing lamp.
                        if (profile == null ||
                            !TryValidateProfileForLocalFile(profile, out _)) {
                            missingOrInvalid.Add(lampName);
                        }

                        slot++;
                    }
                }
                catch (Exception ex) {
                    // Any exception, such as a timeout, discards the partial result and keeps
                    // automatic mode off.
                    AppendOutput($"AUTOMATIK-PRÜFUNG GRUPPE FEHLER: {ex.Message}");

                    MessageBox.Show(
                        $"Die Zeitpläne der verbundenen Gruppe konnten nicht vollständig geprüft werden.\n\nDer Automatikbetrieb wurde vorsichtshalber nicht aktiviert.\n\n{ex.Message}",
                        "Automatik nicht möglich",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return false;
                }
                finally {
                    // This runs on the early return from the catch block as well.
                    EndBusy();
                }
            }

            if (missingOrInvalid.Count == 0) {
                AppendOutput(
                    $"AUTOMATIK-PRÜFUNG OK: Gruppe {_multiConnectedGroupName} – " +
                    $"alle {_multiConnectedLampAddresses.Count} Lampen besitzen einen gültigen Zeitplan.");

                return true;
            }

            string message = string.Join(
                Environment.NewLine,
                missingOrInvalid.Select(name => "• " + name));

            AppendOutput(
                $"AUTOMATIK GESPERRT: Gruppe {_multiConnectedGroupName} – {missingOrInvalid.Count} Lampe(n) ohne gültigen Zeitplan.");

            MessageBox.Show(
                "Der Automatikbetrieb wurde nicht aktiviert, weil bei mindestens einer Lampe kein gültiger Zeitplan gespeichert ist:\n\n" +
                message +
                "\n\nBitte zuerst einen Zeitplan auf diese Lampe(n) übertragen.",
                "Automatik nicht möglich",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return false;
        }
        
        private async void ManualMode_Click(object sender, RoutedEventArgs e) {

            // Mode switching from this button applies only to a selected, connected single lamp,
            // never to a group.
            if (!IsSelectedConnectedSingleLampTarget()) {
                return;
            }

            await SetConnectedLampOperatingModeAsync(timerEnabled: false);
        }
        
        /// <summary>
        /// The lamp is looked up by normalized address, so formatting differences between the list
        /// and the connection do not matter. Only timer mode requires a stored profile; manual mode
        /// skips that check.
        /// </summary>
        private async Task SetConnectedLampOperatingModeAsync(bool timerEnabled) {

            if (string.IsNullOrWhiteSpace(_connectedLampAddress)) {
                return;
            }

            Lamp? connectedLamp = _lamps.FirstOrDefault(lamp =>
                string.Equals(NormalizeAddress(lamp.Address), NormalizeAddress(_connectedLampAddress), StringComparison.OrdinalIgnoreCase));

            if (connectedLamp == null) {
                MessageBox.Show(
                    "Die aktuell verbundene Lampe wurde in der Lampenliste nicht gefunden.",
                    "IxnoRen",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            if (!TryGetProfileId(out int profileId)) {
                return;
            }

            if (timerEnabled &&
                !await EnsureSingleTimerProfileAvailableAsync(connectedLamp, profileId)) {
                return;
            }

            string modeText = timerEnabled
                ? "Timerbetrieb"
                : "manuellen Betrieb";

            BeginBusy($"Aktiviere {modeText} für {connectedLamp.DisplayName} ...");

            try {
                bool ok = await SetOperatingModeAsync(
                    connectedLamp,
                    profileId,
                    timerEnabled);

                if (!ok) {
                    MessageBox.Show(
                        $"{modeText} wurde von der Lampe nicht bestätigt.",
                        "IxnoRen",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            catch (Exception ex) {
                AppendOutput($"BETRIEBSMODUS FEHLER: {ex.Message}");

                MessageBox.Show(
                    ex.Message,
                    "Betriebsmodus",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally {
                EndBusy();
                // The mode display is refreshed even when the lamp did not confirm or an exception
                // occurred.
                UpdateOperatingModeDisplay();
            }
        }
        
        private async void SendBrightness_Click(object sender, RoutedEventArgs e) {
            // A group target needs an open port or demo mode. A single-lamp target needs a
            // connected address and a matching selection.
            bool multiGroupTarget =
                (_demoMode || _commandPort.IsOpen) &&
                IsSelectedConnectedMultiGroupTarget();

            if ((string.IsNullOrWhiteSpace(_connectedLampAddress) ||
                 !IsSelectedConnectedSingleLampTarget()) &&
                !multiGroupTarget) {
                return;
            }

            // The accepted range is 0 to 100 inclusive. The same bounds are checked in the text
            // handler, the scheduler and the timer tick.
            if (!int.TryParse(BrightnessTextBox.Text, out int brightness) ||
                brightness < 0 ||
                brightness > 100) {
                MessageBox.Show("Bitte eine Helligkeit von 0 bis 100 eingeben.", "IxnoRen", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (multiGroupTarget) {
                BeginBusy($"Setze Gruppe {_multiConnectedGroupName} auf {brightness} % ...");

                try {
                    bool ok = await SendMultiBrightnessAsync(brightness);

                    if (!ok) {
                        MessageBox.Show(
                            "Die Gruppenhelligkeit wurde vom Dongle nicht bestätigt.",
                            "Gruppenhelligkeit",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }
                catch (Exception ex) {
                    AppendOutput($"GRUPPENHELLIGKEIT FEHLER: {ex.Message}");

                    MessageBox.Show(
                        ex.Message,
                        "Gruppenhelligkeit",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                finally {
                    EndBusy();
                    RefreshHierarchyTree(force: true);
                    UpdateLampDetails();
                    UpdateLampControlState();
                    UpdateStatusDisplay();
                }

                return;
            }

            if (_demoMode) {
                string normalized = NormalizeAddress(_connectedLampAddress!);

                _demoBrightness[normalized] = brightness;

                AppendOutput($"DEMO: Helligkeit von {_connectedLampName} auf {brightness} % gesetzt.");
                UpdateDemoWindow();
                return;
            }

            await ExecuteCommand(
                $"BRIGHTNESS {brightness}",
                $"Setze Helligkeit auf {brightness} % ...",
                timeoutMilliseconds: 4000);
        }
        
        private void BrightnessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            // The flag stops the slider and the text box from updating each other in a loop. The
            // text box can be null while the window is still being built.
            if (_updatingBrightnessControls || BrightnessTextBox == null) {
                return;
            }

            _updatingBrightnessControls = true;

            try {
                // Math.Round rounds halves to even: 42.5 becomes "42" and 43.5 becomes "44".
                BrightnessTextBox.Text = ((int)Math.Round(BrightnessSlider.Value)).ToString();
            }
            finally {
                _updatingBrightnessControls = false;
            }

            // This call comes after the flag is cleared, because ScheduleBrightnessAutoSend
            // returns early while the flag is set.
            ScheduleBrightnessAutoSend();
        }
        
        private void BrightnessTextBox_TextChanged(object sender, TextChangedEventArgs e) {
            if (_updatingBrightnessControls) {
                return;
            }

            // Unparsable or out-of-range text leaves the slider where it is and schedules nothing.
            if (!int.TryParse(BrightnessTextBox.Text, out int brightness)) {
                return;
            }

            if (brightness < 0 || brightness > 100) {
                return;
            }

            _updatingBrightnessControls = true;

            try {
                BrightnessSlider.Value = brightness;
            }
            finally {
                _updatingBrightnessControls = false;
            }

            ScheduleBrightnessAutoSend();
        }
        
        private void ScheduleBrightnessAutoSend() {
            // Nothing is sent while a busy operation runs or while the controls are being
            // synchronized.
            if (_updatingBrightnessControls || _isBusy) {
                return;
            }

            bool multiGroupTarget =
                IsSelectedConnectedMultiGroupTarget();

            if (!multiGroupTarget &&
                !IsSelectedConnectedSingleLampTarget()) {
                return;
            }

            if (!_demoMode && !_commandPort.IsOpen) {
                return;
            }

            if (!int.TryParse(BrightnessTextBox.Text, out int brightness) ||
                brightness < 0 ||
                brightness > 100) {
                return;
            }

            // Stop then Start restarts the interval, so while the value keeps changing only the
            // last one is sent once the timer elapses.
            _brightnessAutoSendTimer.Stop();
            _brightnessAutoSendTimer.Start();
        }
        
        private async void BrightnessAutoSendTimer_Tick(object? sender, EventArgs e) {
            // Stopping first makes each scheduling produce a single tick.
            _brightnessAutoSendTimer.Stop();

            if (!IsSelectedConnectedMultiGroupTarget() &&
                !IsSelectedConnectedSingleLampTarget()) {
                return;
            }

            // The text is read again at tick time, so the value sent is the current one rather
            // than the one at scheduling.
            if (!int.TryParse(BrightnessTextBox.Text, out int brightness) ||
                brightness < 0 ||
                brightness > 100) {
                return;
            }

            // Queued before flushing, so a flush already running picks it up.
            _pendingBrightnessValue = brightness;

            await FlushPendingBrightnessAsync();
        }
        
        /// <summary>
        /// At most one send runs at a time. A value that arrives during a send replaces any queued
        /// one, so intermediate values are dropped and only the latest is sent next.
        /// </summary>
        private async Task FlushPendingBrightnessAsync() {
            if (_brightnessSendInProgress) {
                return;
            }

            _brightnessSendInProgress = true;

            try {
                while (_pendingBrightnessValue.HasValue) {
                    int brightness = _pendingBrightnessValue.Value;
                    _pendingBrightnessValue = null;

                    await SendBrightnessWithoutBusyAsync(brightness);
                }
            }
            finally {
                // Cleared in finally so that a failed send does not block all later sends.
                _brightnessSendInProgress = false;
            }
        }
        
        /// <summary>
        /// Any brightness written here also records the lamp as "Manuell" in _knownOperatingModes.
        /// Failures stay silent apart from the log.
        /// </summary>
        private async Task SendBrightnessWithoutBusyAsync(int brightness) {
            bool multiGroupTarget =
                (_demoMode || _commandPort.IsOpen) &&
                IsSelectedConnectedMultiGroupTarget();

            bool singleLampTarget =
                !string.IsNullOrWhiteSpace(_connectedLampAddress) &&
                IsSelectedConnectedSingleLampTarget();

            if (!singleLampTarget && !multiGroupTarget) {
                return;
            }

            // The demo group path updates demo and known brightness together for every member.
            if (_demoMode && multiGroupTarget) {
                foreach (string address in _multiConnectedLampAddresses) {
                    string normalized = NormalizeAddress(address);

                    _demoBrightness[normalized] = brightness;
                    _knownBrightness[normalized] = brightness;
                    _knownOperatingModes[normalized] = "Manuell";
                }

                UpdateOperatingModeDisplay();
                UpdateDemoWindow();

                return;
            }

            if (_demoMode && singleLampTarget) {
                string normalized = NormalizeAddress(_connectedLampAddress!);

                _demoBrightness[normalized] = brightness;
                _knownOperatingModes[normalized] = "Manuell";

                UpdateOperatingModeDisplay();
                UpdateDemoWindow();

                return;
            }

            try {
                if (multiGroupTarget) {
                    string response = await SendCommandRawAsync(
                        $"MULTI BRIGHTNESS {brightness}",
                        5000);

                    // Success needs the exact confirmation line and no line starting with ERR. An
                    // unconfirmed send changes no known state.
                    bool ok =
                        ContainsExactLine(response, "OK MULTI_BRIGHTNESS_SET") &&
                        !ContainsLineStartingWith(response, "ERR");

                    if (!ok) {
                        return;
                    }

                    bool modeChanged = false;

                    foreach (string address in _multiConnectedLampAddresses) {
                        string normalized = NormalizeAddress(address);

                        // A lamp with no recorded mode counts as changed.
                        if (!_knownOperatingModes.TryGetValue(
                            normalized,
                            out string? currentMode) ||
                            !string.Equals(
                                currentMode,
                                "Manuell",
                                StringComparison.OrdinalIgnoreCase)) {
                            modeChanged = true;
                        }

                        _knownOperatingModes[normalized] = "Manuell";
                        _knownBrightness[normalized] = brightness;
                    }

                    UpdateOperatingModeDisplay();

                    // The tree is rebuilt only on a mode change, not on every slider step.
                    if (modeChanged) {
                        RefreshHierarchyTree(force: true);
                    }

                    return;
                }

                string singleResponse = await SendCommandRawAsync(
                    $"BRIGHTNESS {brightness}",
                    4000);

                bool singleOk =
                    ContainsExactLine(singleResponse, "OK BRIGHTNESS_SET") &&
                    !ContainsLineStartingWith(singleResponse, "ERR");

                // The address is checked again because it may have been cleared while the command
                // was awaited.
                if (!singleOk || string.IsNullOrWhiteSpace(_connectedLampAddress)) {
                    return;
                }

                string normalizedAddress = NormalizeAddress(_connectedLampAddress);

                bool singleModeChanged =
                    !_knownOperatingModes.TryGetValue(
                        normalizedAddress,
                        out string? knownMode) ||
                    !string.Equals(
                        knownMode,
                        "Manuell",
                        StringComparison.OrdinalIgnoreCase);

                _knownOperatingModes[normalizedAddress] = "Manuell";

                _knownBrightness[normalizedAddress] = brightness;

                UpdateOperatingModeDisplay();

                if (singleModeChanged) {
                    RefreshHierarchyTree(force: true);
                }
            }
            catch (Exception ex) {
                // Errors are only logged so that no dialog interrupts repeated slider changes.
                AppendOutput($"HELLIGKEIT AUTO FEHLER: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Aliases are keyed by normalized address. Blank input removes the entry, and settings are
        /// saved even in demo mode.
        /// </summary>
        private void SaveLampAlias_Click(object sender, RoutedEventArgs e) {
            if (LampListBox.SelectedItem is not Lamp lamp) {
                return;
            }

            string alias = LampAliasTextBox.Text.Trim();
            string key = NormalizeAddress(lamp.Address);

            if (string.IsNullOrWhiteSpace(alias)) {
                _settings.LampAliases.Remove(key);
                lamp.Alias = string.Empty;
                AppendOutput($"Lokaler Name entfernt: {lamp.Address}");
            }
            else {
                _settings.LampAliases[key] = alias;
                lamp.Alias = alias;
                AppendOutput($"Lokaler Name gespeichert: {lamp.Address} → {alias}");
            }

            SaveSettings();
            RefreshLampList();
            UpdateLampDetails();
            UpdateLampControlState();
        }
        
        private void CreateGroup_Click(object sender, RoutedEventArgs e) {
            string name = GroupNameTextBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(name)) {
                MessageBox.Show("Bitte einen Gruppennamen eingeben.", "IxnoRen", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            List<LampGroup> groups = GetActiveGroups();

            // Names are unique ignoring case, so "Küche" and "KÜCHE" collide.
            if (groups.Any(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase))) {
                MessageBox.Show("Eine Gruppe mit diesem Namen existiert bereits.", "IxnoRen", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            LampGroup group = new LampGroup { Name = name };
            groups.Add(group);

            // Demo groups live only in memory and are never written to settings.
            if (!_demoMode) {
                SaveSettings();
            }

            RefreshGroupList(name);
            AppendOutput(_demoMode ? $"DEMO: Gruppe angelegt: {name}" : $"Gruppe angelegt: {name}");
            UpdateDemoWindow();
        }
        
        private void RenameGroup_Click(object sender, RoutedEventArgs e) {
            if (GroupComboBox.SelectedItem is not LampGroup group) {
                return;
            }

            string newName = GroupNameTextBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(newName)) {
                MessageBox.Show("Bitte einen neuen Gruppennamen eingeben.", "IxnoRen", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The renamed group is excluded from the comparison, so a change of case alone, such
            // as "Küche" to "KÜCHE", is allowed.
            if (GetActiveGroups().Any(g => !ReferenceEquals(g, group) && string.Equals(g.Name, newName, StringComparison.OrdinalIgnoreCase))) {
                MessageBox.Show("Eine Gruppe mit diesem Namen existiert bereits.", "IxnoRen", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string old = group.Name;
            group.Name = newName;

            // The tree state, the last connection and a connected group hold the group by its name.
            if (_hierarchyState.GroupRooms.Remove(old, out string? room)) {
                _hierarchyState.GroupRooms[newName] = room;
            }

            if (_hierarchyState.MasterLampAddresses.Remove(old, out string? masterAddress)) {
                _hierarchyState.MasterLampAddresses[newName] = masterAddress;
            }

            if (string.Equals(_hierarchyState.LastConnectionKind, LastConnectionGroup, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(_hierarchyState.LastConnectionValue, old, StringComparison.OrdinalIgnoreCase)) {
                _hierarchyState.LastConnectionValue = newName;
            }

            if (string.Equals(_multiConnectedGroupName, old, StringComparison.OrdinalIgnoreCase)) {
                _multiConnectedGroupName = newName;
            }

            // The hierarchy state is saved in demo mode too, unlike the groups themselves.
            SaveHierarchyState();

            if (!_demoMode) {
                SaveSettings();
            }

            RefreshGroupList(newName);
            AppendOutput(_demoMode ? $"DEMO: Gruppe umbenannt: {old} → {newName}" : $"Gruppe umbenannt: {old} → {newName}");
            UpdateDemoWindow();
            UpdateLampDetails();
            UpdateLampControlState();
        }
        
        private void AssignLampToGroup_Click(object sender, RoutedEventArgs e) {
            if (LampListBox.SelectedItem is not Lamp lamp || GroupComboBox.SelectedItem is not LampGroup group) {
                return;
            }

            string address = NormalizeAddress(lamp.Address);

            // A lamp belongs to at most one group. It is removed from every group, including the
            // target, before being added again. Matching uses normalized addresses, so entries
            // written with different case or spacing are removed as well.
            foreach (LampGroup g in GetActiveGroups()) {
                g.LampAddresses.RemoveAll(a => string.Equals(NormalizeAddress(a), address, StringComparison.OrdinalIgnoreCase));
            }

            if (!group.LampAddresses.Any(a => string.Equals(NormalizeAddress(a), address, StringComparison.OrdinalIgnoreCase))) {
                group.LampAddresses.Add(address);
            }

            // Distinct normalized addresses are counted, so differently formatted duplicates count
            // once.
            int groupMemberCount = group.LampAddresses
                .Select(NormalizeAddress)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();

            // The first member of a group that has no reference lamp becomes its reference lamp.
            // This is saved to the hierarchy state even in demo mode.
            if (groupMemberCount == 1 && string.IsNullOrWhiteSpace(GetMasterLampAddress(group))) {
                _hierarchyState.MasterLampAddresses[group.Name] = address;
                SaveHierarchyState();
                AppendOutput($"REFERENZLAMPE AUTOMATISCH: {lamp.DisplayName} → Gruppe {group.Name}");
            }

            if (!_demoMode) {
                SaveSettings();
            }

            AppendOutput(_demoMode ? $"DEMO: {lamp.DisplayName} → Gruppe {group.Name}" : $"{lamp.DisplayName} → Gruppe {group.Name}");
            UpdateDemoWindow();
            UpdateLampDetails();
            UpdateLampControlState();
        }
        
        private void RemoveLampFromGroup_Click(object sender, RoutedEventArgs e) {
            if (LampListBox.SelectedItem is not Lamp lamp) {
                return;
            }

            string address = NormalizeAddress(lamp.Address);
            // Only the first group containing the lamp is edited.
            LampGroup? group = FindGroupForLamp(address);

            if (group == null) {
                return;
            }

            group.LampAddresses.RemoveAll(a => string.Equals(NormalizeAddress(a), address, StringComparison.OrdinalIgnoreCase));

            if (!_demoMode) {
                SaveSettings();
            }

            AppendOutput(_demoMode ? $"DEMO: {lamp.DisplayName} aus Gruppe {group.Name} entfernt." : $"{lamp.DisplayName} aus Gruppe {group.Name} entfernt.");
            UpdateDemoWindow();
            UpdateLampDetails();
            UpdateLampControlState();
        }
        
        private void GroupComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (GroupComboBox.SelectedItem is LampGroup group) {
                GroupNameTextBox.Text = group.Name;
            }

            UpdateLampControlState();
        }
        
        /// <summary>
        /// Demo mode edits a separate list, so settings groups stay untouched while demo mode is
        /// on.
        /// </summary>
        private List<LampGroup> GetActiveGroups() {
            return _demoMode ? _demoGroups : _settings.Groups;
        }
        
        private void RefreshGroupList(string? selectGroupName = null) {
            // An explicit name wins over the current selection. If neither matches, the first
            // group in sorted order is selected.
            string? currentName = selectGroupName ?? (GroupComboBox.SelectedItem as LampGroup)?.Name;
            List<LampGroup> groups = GetActiveGroups().OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

            GroupComboBox.ItemsSource = null;
            GroupComboBox.ItemsSource = groups;

            if (!string.IsNullOrWhiteSpace(currentName)) {
                LampGroup? group = groups.FirstOrDefault(g => string.Equals(g.Name, currentName, StringComparison.OrdinalIgnoreCase));

                if (group != null) {
                    GroupComboBox.SelectedItem = group;
                    return;
                }
            }

            if (groups.Count > 0) {
                GroupComboBox.SelectedIndex = 0;
            }
            else {
                GroupComboBox.SelectedItem = null;
                GroupNameTextBox.Text = string.Empty;
            }
        }
        
        private LampGroup? FindGroupForLamp(string address) {
            string normalized = NormalizeAddress(address);

            return GetActiveGroups().FirstOrDefault(group =>
                group.LampAddresses.Any(a => string.Equals(NormalizeAddress(a), normalized, StringComparison.OrdinalIgnoreCase)));
        }
        
        private List<Lamp> GetFoundLampsForGroup(LampGroup group) {
            return _lamps
                .Where(lamp => group.LampAddresses.Any(address => string.Equals(NormalizeAddress(address), NormalizeAddress(lamp.Address), StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }
        
        private bool IsLampInGroup(Lamp lamp, LampGroup group) {
            return group.LampAddresses.Any(address => string.Equals(NormalizeAddress(address), NormalizeAddress(lamp.Address), StringComparison.OrdinalIgnoreCase));
        }
        
        private void SaveSettings() {
            try {
                _settingsService.Save(_settings);
            }
            catch (Exception ex) {
                AppendOutput($"Einstellungen konnten nicht gespeichert werden: {ex.Message}");
                MessageBox.Show(ex.Message, "Einstellungen speichern", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// For example, " da:00:00:00:00:0a " becomes "DA:00:00:00:00:0A". A null address throws.
        /// </summary>
        private static string NormalizeAddress(string address) {
            return address.Trim().ToUpperInvariant();
        }
        
        private bool ConfirmDiscardUnsavedProfileChanges(string actionText) {
            // Returns true when there is nothing to lose, including when no profile is loaded.
            if (!_profileDirty || _currentProfile == null) {
                return true;
            }

            MessageBoxResult result = MessageBox.Show(
                $"Der aktuelle Zeitplan enthält nicht gespeicherte Änderungen.\n\n{actionText}\n\nÄnderungen verwerfen?",
                "Nicht gespeicherte Änderungen",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            return result == MessageBoxResult.Yes;
        }
        
        private void NewProfile_Click(object sender, RoutedEventArgs e) {
            // Pending grid edits are committed first so that they count toward the dirty flag
            // before the question is asked.
            CommitProfileEditsAndSort();

            if (!ConfirmDiscardUnsavedProfileChanges(
                "Einen neuen Zeitplan anlegen?")) {
                return;
            }

            _currentProfile = new LampProfile { ProfileId = 2 };
            ProfileIdTextBox.Text = "2";
            ScheduleNameTextBox.Text = "Zeitplan";

            RefreshProfileGrid();

            // A fresh profile starts clean, so switching away from it asks nothing.
            _profileDirty = false;
            ProfileStateTextBlock.Text = "Zeitplan – neu, 0 Punkte";
            UpdateProfileEnergyEstimate();

            AppendOutput("Neuer Zeitplan angelegt.");
            UpdateLampControlState();
        }
        
        private void AddProfilePoint_Click(object sender, RoutedEventArgs e) {
            CommitProfileEditsAndSort();

            if (_currentProfile == null) {
                if (!TryGetProfileId(out int profileId)) {
                    return;
                }

                _currentProfile = new LampProfile {
                    ProfileId = profileId
                };

                ScheduleNameTextBox.Text = $"Profil {profileId}";
            }

            // A profile holds at most 48 points.
            if (_currentProfile.Points.Count >= 48) {
                MessageBox.Show("maximal 48 Profilpunkte möglich", "Profil", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            TimeSpan newTime = new TimeSpan(12, 0, 0);
            int newBrightness = 0;

            if (ProfileDataGrid.SelectedItem is ProfilePoint selected) {
                if (TryParseProfileTimeInput(
                    selected.TimeText,
                    out TimeSpan selectedTime,
                    out _)) {
                    // The new point comes 30 minutes after the selected one and wraps past
                    // midnight: 23:45 becomes 00:15. A single subtraction suffices while the
                    // parsed time is below 24 h.
                    newTime = selectedTime.Add(TimeSpan.FromMinutes(30));

                    if (newTime.TotalHours >= 24) {
                        newTime -= TimeSpan.FromHours(24);
                    }
                }

                // The brightness is copied and clamped to 0–100.
                newBrightness = Math.Clamp(selected.Brightness, 0, 100);
            }
            else if (_currentProfile.Points.Count > 0) {
                // With nothing selected, the last point in list order is used, not the latest time
                // of day.
                ProfilePoint last = _currentProfile.Points[^1];

                if (TryParseProfileTimeInput(
                    last.TimeText,
                    out TimeSpan lastTime,
                    out _)) {
                    newTime = lastTime.Add(TimeSpan.FromMinutes(30));

                    if (newTime.TotalHours >= 24) {
                        newTime -= TimeSpan.FromHours(24);
                    }
                }

                newBrightness = Math.Clamp(last.Brightness, 0, 100);
            }

            // Points whose time does not parse are left out and never block a slot.
            HashSet<TimeSpan> existing = _currentProfile.Points
                .Select(point =>
                    TryParseProfileTimeInput(
                        point.TimeText,
                        out TimeSpan time,
                        out _)
                        ? (TimeSpan?)time
                        : null)
                .Where(value => value.HasValue)
                .Select(value => value!.Value)
                .ToHashSet();

            // 48 steps of 30 minutes cover the full 24 hours, so every half-hour slot aligned with
            // the start is tried once. Times on other minute offsets never collide.
            for (int i = 0; existing.Contains(newTime) && i < 48; i++) {
                newTime = newTime.Add(TimeSpan.FromMinutes(30));

                if (newTime.TotalHours >= 24) {
                    newTime -= TimeSpan.FromHours(24);
                }
            }

            if (existing.Contains(newTime)) {
                MessageBox.Show("Es konnte kein freier Zeitpunkt gefunden werden.", "Punkt hinzufügen", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            ProfilePoint point = new ProfilePoint {
                TimeText = $"{newTime:hh\\:mm}",
                Brightness = newBrightness
            };

            _currentProfile.Points.Add(point);
            RefreshProfileGrid(point);
            MarkProfileEdited();
        }
    }
}
