/*
 * Moves a lamp's light schedule (profile) between the editor and the lamps. It reads a profile
 * from one lamp or from a connected group's reference lamp, writes one to a single lamp or to
 * every lamp of a connected group, and copies a source lamp's profile and timer mode to the other
 * reachable group lamps, one connection at a time. Each path checks demo mode first; in demo mode
 * profiles sit in _demoProfiles under the normalized address instead of going over the command
 * port. Real transfers send text commands, wait for a closing line (STATE=READY, an OK
 * ..._COMPLETE line or an ERR line), then parse or check the reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using IxnoRen.Models;
using IxnoRen.Protocol;

namespace IxnoRen
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Checks a profile before it is saved locally and returns false with a German message at
        /// the first rule that fails. It also changes the profile it is given: ProfileId is forced
        /// to 2 and each checked point's TimeText is rewritten to its normalized form, even when a
        /// later rule then fails.
        /// </summary>
        private static bool TryValidateProfileForLocalFile(LampProfile profile, out string error)
        {
            // On success the error stays empty, so callers can show it only when the result is
            // false.
            error = string.Empty;
            // Set before any check, so a rejected profile also comes back with ProfileId 2.
            profile.ProfileId = 2;

            if (profile.Points.Count == 0)
            {
                error = "Der Zeitplan enthält keine Punkte.";
                return false;
            }

            // Upper bound of 48 points; exactly 48 still passes.
            if (profile.Points.Count > 48)
            {
                error = "Ein Zeitplan kann maximal 48 Punkte enthalten.";
                return false;
            }

            var times = new List<TimeSpan>();

            foreach (ProfilePoint point in profile.Points)
            {
                // Accepted forms per the message include 14:00, 1400 and 900. A bad point returns
                // at once, and points before it have already had their text rewritten.
                if (!TryParseProfileTimeInput(point.TimeText, out TimeSpan time, out string formattedTime))
                {
                    error = $"Ungültige Uhrzeit „{point.TimeText}“. Erlaubt sind z. B. 14:00, 1400 oder 900.";
                    return false;
                }

                // Writes the canonical text back, so after validation the editor shows e.g. "900"
                // in its normalized form.
                point.TimeText = formattedTime;

                // Inclusive range: 0 and 100 pass, -1 and 101 fail.
                if (point.Brightness is < 0 or > 100)
                {
                    error = $"Ungültige Helligkeit {point.Brightness}. Erlaubt sind 0 bis 100 %.";
                    return false;
                }

                // Times are collected in point order, so index i here matches profile.Points[i]
                // for the ordering check below.
                times.Add(time);
            }

            // Duplicates are checked before ordering, so [08:00, 08:00] gets the duplicate message
            // rather than the ordering one. GroupBy keeps first-appearance order, so the first
            // repeated time is reported.
            IGrouping<TimeSpan, TimeSpan>? duplicate = times
                .GroupBy(time => time)
                .FirstOrDefault(group => group.Count() > 1);

            if (duplicate != null)
            {
                // The escaped colon in hh\:mm prints the duplicate as two-digit hours and minutes,
                // e.g. 09:00.
                error = $"Die Uhrzeit {duplicate.Key:hh\\:mm} ist bereits vorhanden. " +
                        "Jede Uhrzeit darf nur einmal verwendet werden.";
                return false;
            }

            // Points are not sorted here; the list must already be strictly ascending. For example
            // [10:00, 09:00] fails even though both times are valid. Equal neighbours cannot reach
            // this loop because duplicates were rejected above.
            for (int index = 1; index < times.Count; index++)
            {
                if (times[index] <= times[index - 1])
                {
                    error = "Die Zeitpunkte müssen chronologisch aufsteigend sortiert sein.";
                    return false;
                }
            }

            // At least one point is guaranteed by the count check, so [0] and [^1] are in range.
            // With a single point both rules apply to the same point, which must then be 0 %.
            if (profile.Points[0].Brightness != 0)
            {
                error = "Der Zeitplan muss mit 0 % Helligkeit beginnen.";
                return false;
            }

            if (profile.Points[^1].Brightness != 0)
            {
                error = "Der Zeitplan muss mit 0 % Helligkeit enden.";
                return false;
            }

            return true;
        }


        /// <summary>
        /// Reads a profile into the editor. The order is: commit grid edits, ask about discarding
        /// unsaved changes, get the profile id, then route to the group, demo or single-lamp path.
        /// </summary>
        private async void ReadProfile_Click(object sender, RoutedEventArgs e)
        {
            // Commits first so edits still pending in the grid count as unsaved for the discard
            // prompt.
            CommitProfileEditsAndSort();

            if (!ConfirmDiscardUnsavedProfileChanges("Das Profil von der Lampe neu einlesen?"))
            {
                return;
            }

            if (!TryGetProfileId(out int profileId))
            {
                return;
            }

            // A connected multi-group target takes precedence; the profile then comes from the
            // group's reference lamp, not from _connectedLampAddress.
            if (IsSelectedConnectedMultiGroupTarget())
            {
                await ReadProfileFromSelectedGroupMasterAsync(profileId);
                return;
            }

            if (_demoMode)
            {
                // In demo mode with no connected lamp the click does nothing and shows no message.
                if (string.IsNullOrWhiteSpace(_connectedLampAddress))
                {
                    return;
                }

                string address = NormalizeAddress(_connectedLampAddress);
                // A stored demo profile is used only when its id matches the requested one, and it
                // is cloned so editing does not change the stored demo lamp. Otherwise a default
                // demo profile for that id is created.
                LampProfile profile = _demoProfiles.TryGetValue(address, out LampProfile storedProfile) &&
                                      storedProfile.ProfileId == profileId ? CloneProfile(storedProfile) : CreateDefaultDemoProfile(profileId);
                LoadProfile(profile);
                ScheduleNameTextBox.Text = "Zeitplan";
                AppendOutput($"DEMO: Profil {profile.ProfileId} aus {_connectedLampName} gelesen.");
                UpdateDemoWindow();
                return;
            }

            // Waits for a line that is exactly STATE=READY, for at most 10 s. Empty or whitespace
            // output ends the click here with no message from this method.
            string output = await ExecuteCommandUntil(
                $"PROFILE READ {profileId}",
                response => ContainsExactLine(response, "STATE=READY"),
                timeoutMilliseconds: 10000,
                progressMessage: $"Lese Profil {profileId} ...");

            if (string.IsNullOrWhiteSpace(output))
            {
                return;
            }

            // A null parse result leaves the editor unchanged, with no message from this method.
            LampProfile? parsedProfile = CommandParser.ParseProfile(output);

            if (parsedProfile == null)
            {
                return;
            }

            LoadProfile(parsedProfile);
            ScheduleNameTextBox.Text = "Zeitplan";
            AppendOutput("Zeitplan erfolgreich gelesen.");
        }

        /// <summary>
        /// Reads the reference lamp's profile through the dongle's multi-connect. The reference
        /// lamp is addressed by slot, which is its 1-based position in the group's deduplicated,
        /// normalized address list.
        /// </summary>
        private async Task ReadProfileFromSelectedGroupMasterAsync(int profileId)
        {
            if (GroupComboBox.SelectedItem is not LampGroup group)
            {
                return;
            }

            // Checked again here, so this method shows a message instead of sending a multi
            // command when the group is not connected.
            if (!IsSelectedConnectedMultiGroupTarget())
            {
                MessageBox.Show(
                    "Die Gruppe muss verbunden sein, damit der Zeitplan der Referenzlampe direkt gelesen werden kann.",
                    "Zeitplan lesen",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            string? masterAddress = GetMasterLampAddress(group);

            if (string.IsNullOrWhiteSpace(masterAddress))
            {
                MessageBox.Show(
                    $"Für die Gruppe „{group.Name}“ ist noch keine Referenzlampe festgelegt.",
                    "Referenzlampe fehlt",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            masterAddress = NormalizeAddress(masterAddress);
            // Normalizes and removes duplicates case-insensitively. Distinct keeps the first
            // occurrence, so positions follow the first appearance of each address. For example
            // three entries where two differ only in letter case give a two-element list.
            List<string> addresses = group.LampAddresses
                .Select(NormalizeAddress)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            int masterIndex = addresses.FindIndex(address =>
                string.Equals(address, masterAddress, StringComparison.OrdinalIgnoreCase));

            // A reference address that is no longer in the list has no slot, so the read stops
            // with a warning.
            if (masterIndex < 0)
            {
                MessageBox.Show(
                    "Die konfigurierte Referenzlampe gehört nicht mehr zu dieser Gruppe.",
                    "Referenzlampe",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Slots are 1-based: masterIndex 0 becomes slot 1, masterIndex 2 becomes slot 3.
            int slot = masterIndex + 1;
            string masterName = GetLampDisplayNameForAddress(masterAddress);

            if (_demoMode)
            {
                // Without a stored demo profile for the reference lamp, an empty profile with
                // ProfileId 2 is loaded.
                LampProfile demoProfile = _demoProfiles.TryGetValue(masterAddress, out LampProfile storedProfile)
                    ? CloneProfile(storedProfile)
                    : new LampProfile { ProfileId = 2 };

                LoadProfile(demoProfile);
                AppendOutput($"DEMO ZEITPLAN: aus Referenzlampe {masterName} gelesen ({demoProfile.Points.Count} Punkte).");
                UpdateDemoWindow();
                return;
            }

            BeginBusy("Lese Zeitplan von Referenzlampe " + masterName + " ...");

            try
            {
                // Waits up to 5 s for either the completion line or an ERR line. ERR is checked
                // first below, so a reply containing both counts as a failure.
                string response = await SendCommandUntilRawAsync(
                    $"MULTI PROFILE READ {slot} {profileId}",
                    text => ContainsLineStartingWith(text, "OK MULTI_PROFILE_READ_COMPLETE") ||
                            ContainsLineStartingWith(text, "ERR "),
                    5000);

                if (ContainsLineStartingWith(response, "ERR "))
                {
                    throw new InvalidOperationException(
                        "Der Dongle konnte den Zeitplan der Referenzlampe nicht lesen.\n\n" +
                        response.Trim());
                }

                // Reached when neither line arrived, e.g. after the wait ended with only part of
                // the reply.
                if (!ContainsLineStartingWith(response, "OK MULTI_PROFILE_READ_COMPLETE"))
                {
                    throw new InvalidOperationException(
                        "Die Profilantwort wurde nicht vollständig abgeschlossen.");
                }

                // Parsed only after the completion line is confirmed, so a partial reply is never
                // loaded into the editor.
                LampProfile? parsedProfile = CommandParser.ParseProfile(response);

                if (parsedProfile == null)
                {
                    throw new InvalidOperationException(
                        "Der Zeitplan konnte aus der Antwort der Referenzlampe nicht ausgewertet werden.");
                }

                LoadProfile(parsedProfile);
                // Unlike the single-lamp read, the name box shows the parsed profile id here, e.g.
                // "Profil 2".
                ScheduleNameTextBox.Text = $"Profil {parsedProfile.ProfileId}";
                ProfileStateTextBlock.Text = "Zeitplan – von Referenzlampe " + masterName + " gelesen";
                AppendOutput(
                    $"ZEITPLAN: direkt aus Multi-Slot {slot} / Referenzlampe {masterName} " +
                    $"gelesen ({parsedProfile.Points.Count} Punkte).");
            }
            catch (Exception exception)
            {
                // Every exception from the try block, including the ones built above, becomes an
                // output line and a warning box. If the failure comes before LoadProfile, the
                // editor keeps its previous profile.
                AppendOutput("ZEITPLAN DER REFERENZLAMPE LESEN FEHLER: " + exception.Message);
                MessageBox.Show(
                    exception.Message,
                    "Zeitplan lesen",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally
            {
                // Runs on success and on failure, so the busy state always ends and the tree,
                // details, controls and status reflect the outcome.
                EndBusy();
                RefreshHierarchyTree(force: true);
                UpdateLampDetails();
                UpdateLampControlState();
                UpdateStatusDisplay();
            }
        }

        /// <summary>
        /// Writes the editor's profile to a single lamp or, when a connected multi-group is
        /// selected, to every lamp of that group.
        /// </summary>
        private async void WriteProfile_Click(object sender, RoutedEventArgs e)
        {
            CommitProfileEditsAndSort();

            if (_currentProfile == null)
            {
                MessageBox.Show("Kein Profil geladen oder angelegt.", "Profil", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // ProfileId is forced to 2 and the points are sorted before the command is built. The
            // builder then sees points in chronological order, and its profileId out value names
            // the profile in the messages.
            _currentProfile.ProfileId = 2;
            SortProfilePointsAutomatically();

            if (!TryBuildProfileWriteCommand(_currentProfile, out string command, out int profileId, out string error))
            {
                MessageBox.Show(error, "Profil ungültig", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The group path skips the single-lamp confirmation below because it asks its own
            // question with the lamp count.
            if (IsSelectedConnectedMultiGroupTarget())
            {
                await WriteProfileToSelectedGroupAsync(command, profileId);
                return;
            }

            // The confirmation is shown before the demo check, so demo writes are confirmed too.
            MessageBoxResult result = MessageBox.Show(
                $"Zeitplan wirklich in {_connectedLampName} schreiben?",
                "Zeitplan schreiben",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            if (_demoMode)
            {
                if (string.IsNullOrWhiteSpace(_connectedLampAddress))
                {
                    return;
                }

                string address = NormalizeAddress(_connectedLampAddress);
                // Stores a clone so further editing does not change the demo lamp, then marks the
                // editor as saved.
                _demoProfiles[address] = CloneProfile(_currentProfile);
                _profileDirty = false;
                ProfileStateTextBlock.Text = $"Profil {profileId} – verifiziert (Demo)";
                AppendOutput($"DEMO: Profil {profileId} in {_connectedLampName} geschrieben – VERIFY=OK.");
                UpdateDemoWindow();
                return;
            }
            // Writes get 15 s compared with 10 s for reads. The reply is handed to
            // ShowVerificationResult, which reports the outcome; empty output returns silently.
            string output = await ExecuteCommandUntil(
                command,
                response => ContainsExactLine(response, "STATE=READY"),
                timeoutMilliseconds: 15000,
                progressMessage: $"Schreibe Profil {profileId} ...");

            if (string.IsNullOrWhiteSpace(output))
            {
                return;
            }

            ShowVerificationResult(profileId, output);
        }

        /// <summary>
        /// Sends one MULTI PROFILE WRITE through the dongle for the whole group. Success needs the
        /// completion line with the exact profile id and slot count, plus one VERIFY=OK line per
        /// distinct address.
        /// </summary>
        private async Task WriteProfileToSelectedGroupAsync(string command, int profileId)
        {
            if (GroupComboBox.SelectedItem is not LampGroup group)
            {
                return;
            }

            if (!IsSelectedConnectedMultiGroupTarget())
            {
                MessageBox.Show(
                    "Die Gruppe muss verbunden sein, damit das Profil direkt über Multi-Connect geschrieben werden kann.",
                    "Zeitplan in Gruppe schreiben",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            List<string> addresses = group.LampAddresses
                .Select(NormalizeAddress)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // A group with no addresses returns without a message.
            if (addresses.Count == 0)
            {
                return;
            }

            MessageBoxResult result = MessageBox.Show(
                $"Zeitplan wirklich in alle {addresses.Count} Lampen der Gruppe „{group.Name}“ schreiben?",
                "Zeitplan in Gruppe schreiben",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            if (_demoMode)
            {
                if (_currentProfile == null)
                {
                    return;
                }

                foreach (string address in addresses)
                {
                    string key = NormalizeAddress(address);
                    _demoProfiles[key] = CloneProfile(_currentProfile);
                    // In demo mode each lamp is also recorded as running profile 2, next to its
                    // cloned profile.
                    _knownActiveProfiles[key] = 2;
                }

                _profileDirty = false;

                AppendOutput(
                    $"DEMO ZEITPLAN OK: in {addresses.Count} Lampen der Gruppe „{group.Name}“ geschrieben.");

                UpdateDemoWindow();
                return;
            }

            // The prefix check ensures the Substring below removes exactly "PROFILE WRITE ", since
            // it cuts by that prefix's length.
            if (!command.StartsWith("PROFILE WRITE ", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(
                    "Der Profil-Schreibbefehl konnte nicht erzeugt werden.",
                    "Zeitplan in Gruppe schreiben",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // Keeps the arguments unchanged: "PROFILE WRITE <args>" becomes "MULTI PROFILE WRITE
            // <args>".
            string multiCommand = "MULTI PROFILE WRITE " + command.Substring("PROFILE WRITE ".Length);

            BeginBusy($"Schreibe Profil {profileId} in {addresses.Count} Gruppenlampen ...");

            try
            {
                // Waits up to 20 s for the completion line or an ERR line; any ERR line fails the
                // whole group write.
                string response = await SendCommandUntilRawAsync(
                    multiCommand,
                    text => ContainsLineStartingWith(text, "OK MULTI_PROFILE_WRITE_COMPLETE") ||
                            ContainsLineStartingWith(text, "ERR "),
                    20000);

                if (ContainsLineStartingWith(response, "ERR "))
                {
                    throw new InvalidOperationException(
                        "Das Gruppenprofil konnte nicht vollständig geschrieben werden.\n\n" +
                        response.Trim());
                }

                // The line is compared after trimming and ignoring case. For profile 2 and three
                // addresses the expected line is "OK MULTI_PROFILE_WRITE_COMPLETE PROFILE=2
                // SLOTS=3"; a different SLOTS value fails.
                string expectedCompletion =
                    $"OK MULTI_PROFILE_WRITE_COMPLETE PROFILE={profileId} SLOTS={addresses.Count}";

                bool completionLineFound = response
                    .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                    .Any(line => string.Equals(
                        line.Trim(),
                        expectedCompletion,
                        StringComparison.OrdinalIgnoreCase));

                // Counts reply lines that contain both the verify slot marker and VERIFY=OK, one
                // count per line.
                int verifyCount = response
                    .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                    .Count(line =>
                        line.Contains(
                            "MULTI_PROFILE_VERIFY SLOT=",
                            StringComparison.OrdinalIgnoreCase) &&
                        line.Contains(
                            "VERIFY=OK",
                            StringComparison.OrdinalIgnoreCase));

                // Both checks must pass. For example three addresses with two verify lines throw
                // with "(2/3)".
                if (!completionLineFound ||
                    verifyCount != addresses.Count)
                {
                    throw new InvalidOperationException(
                        $"Die Firmware meldete keine vollständige Verifikation aller Lampen " +
                        $"({verifyCount}/{addresses.Count}).");
                }

                // The profile is marked saved only after full verification of every lamp.
                _profileDirty = false;

                ProfileStateTextBlock.Text =
                    $"Profil {profileId} – in {addresses.Count} Gruppenlampen gespeichert und verifiziert";

                AppendOutput(
                    $"GRUPPENPROFIL OK: Profil {profileId} direkt über Multi-Connect in " +
                    $"{addresses.Count} Lampen geschrieben – alle VERIFY=OK.");

                MessageBox.Show(
                    $"Profil {profileId} wurde in alle {addresses.Count} Lampen der Gruppe „{group.Name}“ geschrieben und erfolgreich verifiziert.",
                    "Gruppenprofil",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception exception)
            {
                // Errors are shown with an error icon; _profileDirty stays unchanged, so the edits
                // still count as unsaved.
                AppendOutput("GRUPPENPROFIL SCHREIBEN FEHLER: " + exception.Message);

                MessageBox.Show(
                    exception.Message,
                    "Zeitplan in Gruppe schreiben",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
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
        /// Copies one source lamp's profile and timer mode to the other found lamps of the selected
        /// group. It runs one lamp at a time: disconnect any existing lamp, connect the source,
        /// read, set the timer, disconnect, then connect, write, verify, set the timer and
        /// disconnect for each target.
        /// </summary>
        private async void SyncAllLamps_Click(object sender, RoutedEventArgs e)
        {
            if (GroupComboBox.SelectedItem is not LampGroup selectedGroup)
            {
                MessageBox.Show("Bitte zuerst eine Gruppe auswählen.", "Gruppensynchronisation", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (LampListBox.SelectedItem is not Lamp sourceLamp)
            {
                MessageBox.Show("Bitte die Quelllampe auswählen.", "Gruppensynchronisation", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!IsLampInGroup(sourceLamp, selectedGroup))
            {
                MessageBox.Show($"Die ausgewählte Quelllampe „{sourceLamp.DisplayName}“ gehört nicht zur Gruppe „{selectedGroup.Name}“.", "Gruppensynchronisation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only lamps found in the last scan take part, and at least two are needed: the source
            // plus one target.
            List<Lamp> groupLamps = GetFoundLampsForGroup(selectedGroup);
            if (groupLamps.Count < 2)
            {
                MessageBox.Show("Von der Gruppe „" + selectedGroup.Name + "“ sind aktuell weniger als zwei Lampen erreichbar.\n\nBitte zuerst einen SCAN durchführen.", "Gruppensynchronisation", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            int configuredLampCount = selectedGroup.LampAddresses.Count;

            if (!TryGetProfileId(out int profileId))
            {
                return;
            }

            // The configured count only feeds this hint. For example 5 configured and 3 found
            // gives "2 Gruppenlampe(n)".
            string missingMemberHint = configuredLampCount > groupLamps.Count
                ? $"\n\nHinweis: {configuredLampCount - groupLamps.Count} Gruppenlampe(n) wurden beim letzten Scan nicht gefunden."
                : string.Empty;

            MessageBoxResult result = MessageBox.Show(
                $"Gruppe: {selectedGroup.Name}\n" +
                $"Quelle: {sourceLamp.DisplayName}\n" +
                $"Profil: {profileId}\n" +
                $"Gefundene Gruppenlampen: {groupLamps.Count}" +
                missingMemberHint +
                "\n\nProfil und Timerbetrieb jetzt synchronisieren?",
                "Gruppe synchronisieren",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            BeginBusy("Synchronisiere Gruppe " + selectedGroup.Name + " ...");

            int successfulLamps = 0;

            try
            {
                // An existing connection is dropped first because the sync connects lamps itself.
                // If it cannot be dropped within 5 s, the whole sync is aborted.
                if (!string.IsNullOrWhiteSpace(_connectedLampAddress))
                {
                    UpdateBusyMessage("Trenne bestehende Lampenverbindung ...");
                    if (!await DisconnectAndWaitAsync(5000))
                    {
                        throw new InvalidOperationException(
                            "Die bestehende Lampenverbindung konnte nicht vollständig getrennt werden.");
                    }

                    _connectedLampAddress = null;
                    _connectedLampName = null;
                    // Each disconnect in this method is followed by a 250 ms pause before the next
                    // connection attempt.
                    await Task.Delay(250);
                }

                UpdateBusyMessage("Verbinde Quelle " + sourceLamp.DisplayName + " ...");
                if (!await ConnectLampWithRetryAsync(sourceLamp, 3))
                {
                    throw new InvalidOperationException(
                        "Quelllampe „" + sourceLamp.DisplayName + "“ konnte nach 3 Versuchen nicht verbunden werden.");
                }

                UpdateBusyMessage("Lese Profil " + profileId + " von " + sourceLamp.DisplayName + " ...");
                // The reply is parsed whatever the wait ended with. A null profile aborts the
                // sync, because there is nothing to copy.
                string readOutput = await SendCommandUntilRawAsync(
                    $"PROFILE READ {profileId}",
                    response => ContainsExactLine(response, "STATE=READY"),
                    10000);

                LampProfile? sourceProfile = CommandParser.ParseProfile(readOutput);

                if (sourceProfile == null)
                {
                    throw new InvalidOperationException(
                        "Profil " + profileId + " konnte von „" + sourceLamp.DisplayName + "“ nicht gelesen werden.");
                }

                // Replaces the editor's profile with a clone of the source profile without a
                // discard prompt. This clone is the template for every target write below.
                _currentProfile = CloneProfile(sourceProfile);
                LoadProfile(_currentProfile);
                AppendOutput("GRUPPE: Quelle=" + sourceLamp.DisplayName + ", Profil=" + profileId + ", Punkte=" + _currentProfile.Points.Count);

                UpdateBusyMessage("Aktiviere Timerbetrieb von " + sourceLamp.DisplayName + " ...");
                // A missing timer confirmation on the source is only a warning, and the sync
                // continues. The source counts as successful only when its timer mode is
                // confirmed.
                if (await SetTimerModeAsync(sourceLamp, profileId))
                {
                    successfulLamps++;
                    AppendOutput("GRUPPE OK: " + sourceLamp.DisplayName + " – Timerbetrieb aktiviert.");
                }
                else
                {
                    AppendOutput("GRUPPE WARNUNG: " + sourceLamp.DisplayName + " – Timerbetrieb nicht bestätigt.");
                }

                if (!await DisconnectAndWaitAsync(5000))
                {
                    throw new InvalidOperationException(
                        "Quelllampe „" + sourceLamp.DisplayName + "“ wurde nicht vollständig getrennt.");
                }

                await Task.Delay(250);

                // The source is skipped by comparing normalized addresses case-insensitively.
                foreach (Lamp targetLamp in groupLamps)
                {
                    if (string.Equals(
                        NormalizeAddress(targetLamp.Address),
                        NormalizeAddress(sourceLamp.Address),
                        StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    UpdateBusyMessage("Verbinde " + targetLamp.DisplayName + " ...");
                    // A target that cannot be connected after 3 attempts is logged and skipped,
                    // and it counts as unsuccessful; the loop continues.
                    if (!await ConnectLampWithRetryAsync(targetLamp, 3))
                    {
                        AppendOutput("GRUPPE FEHLER: " + targetLamp.DisplayName + " konnte nach 3 Versuchen nicht verbunden werden.");
                        continue;
                    }

                    // The command is rebuilt for each target from the same profile. A build error
                    // aborts the entire sync through the catch block.
                    if (!TryBuildProfileWriteCommand(_currentProfile, out string writeCommand, out _, out string error))
                    {
                        throw new InvalidOperationException(error);
                    }

                    UpdateBusyMessage("Schreibe Profil " + profileId + " auf " + targetLamp.DisplayName + " ...");
                    string writeOutput = await SendCommandUntilRawAsync(
                        writeCommand,
                        response => ContainsExactLine(response, "STATE=READY"),
                        15000);

                    // A target counts as verified only if its write output has a line that is
                    // exactly VERIFY=OK.
                    bool verified = ContainsExactLine(writeOutput, "VERIFY=OK");

                    UpdateBusyMessage("Aktiviere Timerbetrieb von " + targetLamp.DisplayName + " ...");
                    // Timer mode is attempted even when verification failed, so the log can report
                    // each part separately.
                    bool timerModeConfirmed = await SetTimerModeAsync(targetLamp, profileId);

                    if (verified && timerModeConfirmed)
                    {
                        successfulLamps++;
                        AppendOutput(
                            $"GRUPPE OK: {targetLamp.DisplayName} – Profil {profileId} VERIFY=OK, Timerbetrieb aktiviert.");
                    }
                    else if (verified)
                    {
                        AppendOutput(
                            $"GRUPPE TEILERFOLG: {targetLamp.DisplayName} – " +
                            $"Profil {profileId} VERIFY=OK, " +
                            $"Timer={(timerModeConfirmed ? "OK" : "NICHT BESTÄTIGT")}.");
                    }
                    else
                    {
                        AppendOutput(
                            $"GRUPPE FEHLER: {targetLamp.DisplayName} – Profil {profileId} nicht verifiziert.");
                    }

                    // A target that will not disconnect aborts the remaining lamps through the
                    // catch block.
                    if (!await DisconnectAndWaitAsync(5000))
                    {
                        throw new InvalidOperationException(
                            "„" + targetLamp.DisplayName + "“ wurde nach der Synchronisation nicht vollständig getrennt.");
                    }

                    await Task.Delay(250);
                }

                _connectedLampAddress = null;
                _connectedLampName = null;

                // The total includes the source. For example 4 found lamps with a confirmed source
                // and 2 of 3 targets fully done give "3 von 4" and a warning icon.
                AppendOutput("GRUPPENSYNC ABGESCHLOSSEN: " + successfulLamps + " von " + groupLamps.Count + " Lampen vollständig synchronisiert.");
                MessageBox.Show(
                    successfulLamps + " von " + groupLamps.Count + " Lampen der Gruppe „" + selectedGroup.Name + "“ wurden vollständig synchronisiert.",
                    "Gruppensynchronisation",
                    MessageBoxButton.OK,
                    successfulLamps == groupLamps.Count ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception exception)
            {
                AppendOutput("GRUPPENSYNC ERROR: " + exception.Message);
                // Disconnects in a best-effort way, only if the port is open. Its own exceptions
                // are swallowed so the original error message is the one shown.
                try
                {
                    if (_commandPort.IsOpen)
                    {
                        await DisconnectAndWaitAsync(3000);
                    }
                }
                catch
                {
                }

                // The connection fields are cleared in both outcomes, so afterwards no lamp is
                // treated as connected.
                _connectedLampAddress = null;
                _connectedLampName = null;
                MessageBox.Show(exception.Message, "Gruppensynchronisation", MessageBoxButton.OK, MessageBoxImage.Error);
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
        /// Makes a copy with new ProfilePoint objects, so editing the clone does not change the
        /// source. Only ProfileId, TimeText and Brightness are carried over; any other property
        /// keeps its default in the clone.
        /// </summary>
        private static LampProfile CloneProfile(LampProfile source)
        {
            LampProfile clone = new()
            {
                ProfileId = source.ProfileId
            };

            foreach (ProfilePoint point in source.Points)
            {
                clone.Points.Add(new ProfilePoint
                {
                    TimeText = point.TimeText,
                    Brightness = point.Brightness
                });
            }

            return clone;
        }
    }
}
