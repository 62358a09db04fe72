/*
 * Edits a lamp's daily brightness schedule in a WPF DataGrid, keeps its points ordered by time,
 * estimates daily and yearly energy and cost, stores the electricity price, and saves and loads
 * schedules as JSON files. When a time cell is edited, the new value is validated and written to
 * the point, and the point is recorded in _pendingProfileSortPoint instead of being sorted during
 * the edit. That sort runs later, when another row is selected, when that point's brightness cell
 * is edited, or when CommitProfileEditsAndSort runs before delete, save and load.
 * RefreshProfileGrid raises _refreshingProfileGrid while it rebinds the grid, so the slider and
 * selection handlers ignore the events it causes. MarkProfileEdited sets the dirty flag and
 * recomputes the energy estimate, which samples the cyclic profile once per minute.
 */
using IxnoRen.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

namespace IxnoRen
{
    public partial class MainWindow
    {
        /// <summary>
        /// Handles Insert and Delete only when no modifier key is held. Insert adds a point. Delete
        /// removes the selected point unless a text box inside the grid has focus, so Delete inside
        /// an open cell still deletes characters.
        /// </summary>
        private void ProfileDataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // With Ctrl, Shift or Alt held, the key goes to the grid unchanged.
            if (Keyboard.Modifiers != ModifierKeys.None)
            {
                return;
            }

            if (e.Key == Key.Insert)
            {
                AddProfilePoint_Click(sender, new RoutedEventArgs());
                e.Handled = true;
                return;
            }

            if (e.Key != Key.Delete)
            {
                return;
            }

            if (ProfileDataGrid.SelectedItem is not ProfilePoint)
            {
                return;
            }

            // Lets the grid handle the key while a cell editor is active.
            if (e.OriginalSource is TextBox editedTextBox && editedTextBox.IsKeyboardFocusWithin)
            {
                return;
            }

            DeleteProfilePoint_Click(sender, new RoutedEventArgs());
            e.Handled = true;
        }

        /// <summary>
        /// Commits and sorts first, so the index refers to the final order. After removal, the
        /// selection moves to the point that took the deleted slot, or to the new last point.
        /// Example: removing index 3 of 4 points gives Math.Min(3, 2) = 2, the new last point.
        /// Removing index 1 selects the former third point.
        /// </summary>
        private void DeleteProfilePoint_Click(object sender, RoutedEventArgs e)
        {
            CommitProfileEditsAndSort();

            if (_currentProfile is null || ProfileDataGrid.SelectedItem is not ProfilePoint selectedPoint)
            {
                return;
            }

            var deletedIndex = _currentProfile.Points.IndexOf(selectedPoint);
            // A selected item that is not in the model list leaves the profile unchanged.
            if (deletedIndex < 0)
            {
                return;
            }

            _currentProfile.Points.RemoveAt(deletedIndex);

            ProfilePoint? pointToSelectAfterRefresh = null;
            // When the last point has been removed, nothing is selected after the refresh.
            if (_currentProfile.Points.Count > 0)
            {
                var selectedIndex = Math.Min(deletedIndex, _currentProfile.Points.Count - 1);
                pointToSelectAfterRefresh = _currentProfile.Points[selectedIndex];
            }

            RefreshProfileGrid(pointToSelectAfterRefresh);
            MarkProfileEdited();
        }

        /// <summary>
        /// Turns user input into a time of day and a normalized "HH:mm" text. Input with no colon
        /// is only reshaped when it has three or four digits. Anything else, such as "12345", goes
        /// to the exact parser as typed and fails there. Both outputs stay at their zero or empty
        /// defaults on failure.
        /// </summary>
        private static bool TryParseProfileTimeInput(string? text, out TimeSpan time, out string normalized)
        {
            time = TimeSpan.Zero;
            normalized = string.Empty;

            string trimmed = (text ?? string.Empty).Trim();

            // Akzeptiert bewusst nicht nur wissenschaftliche/formale Zeitformate, sondern auch übliche Alltagseingaben.
            // Beispiel: 900 = 09:00, 1400 = 14:00.
            if (!trimmed.Contains(':'))
            {
                if (trimmed.Length == 3 && trimmed.All(char.IsDigit))
                {
                    // A leading zero makes three digits the same case as four.
                    trimmed = $"0{trimmed}";
                }

                if (trimmed.Length == 4 && trimmed.All(char.IsDigit))
                {
                    trimmed = $"{trimmed.Substring(0, 2)}:{trimmed[2..]}";
                }
            }

            if (!TimeSpan.TryParseExact(trimmed, @"hh\:mm", CultureInfo.InvariantCulture, out time))
            {
                return false;
            }

            // 24:00 ist absichtlich ungültig. Der letzte Profilpunkt wird als Wraparound bis
            // zum Folgetag 00:00 interpretiert, darf selbst aber nicht als "24:00" gespeichert werden.
            if (time < TimeSpan.Zero || time >= TimeSpan.FromHours(24))
            {
                return false;
            }

            // The normalized text always has two-digit hours and minutes, so "900" is stored as
            // "09:00".
            normalized = $"{time.Hours:00}:{time.Minutes:00}";
            return true;
        }

        /// <summary>
        /// Sorts only when a time edit has left a pending point. The focus point is, in order, the
        /// argument, the current grid selection, or the pending point itself. The flag is cleared
        /// before sorting, so any handler reached during the sort finds nothing pending.
        /// </summary>
        private void FlushPendingProfileSort(ProfilePoint? selectedPoint = null)
        {
            // With no profile, a leftover pending point is dropped.
            if (_currentProfile is null)
            {
                _pendingProfileSortPoint = null;
                return;
            }

            if (_pendingProfileSortPoint is null)
            {
                return;
            }

            var focusPoint = selectedPoint
                ?? ProfileDataGrid.SelectedItem as ProfilePoint
                ?? _pendingProfileSortPoint;

            _pendingProfileSortPoint = null;
            SortProfilePointsAutomatically(focusPoint);
        }

        private void CommitProfileEditsAndSort(ProfilePoint? selectedPoint = null)
        {
            // Beim direkten Umklicken muss die offene DataGrid-Zelle erst in das Modell übernommen werden.
            // Manche WPF-Zellen schließen sonst erst nach dem nächsten Klick, wodurch die Liste scheinbar
            // erst verzögert umsortiert wird.
            ProfileDataGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            // The row commit after the cell commit writes the whole row edit into the bound
            // ProfilePoint.
            ProfileDataGrid.CommitEdit(DataGridEditingUnit.Row, true);

            FlushPendingProfileSort(selectedPoint);
            // This sort runs even when nothing was pending, so callers always read normalized,
            // time-ordered points.
            SortProfilePointsAutomatically(selectedPoint ?? ProfileDataGrid.SelectedItem as ProfilePoint);
        }

        /// <summary>
        /// Parses every point's TimeText. If any text fails, the order is left untouched and only
        /// the grid is refreshed. Otherwise each text is rewritten in normalized form and the
        /// points are reordered by time. Example: "1400", "900", "07:30" become "07:30", "09:00",
        /// "14:00". OrderBy is stable, so equal times keep their current order.
        /// </summary>
        private void SortProfilePointsAutomatically(ProfilePoint? selectedPoint = null)
        {
            if (_currentProfile is null)
            {
                return;
            }

            if (_currentProfile.Points.Count == 0)
            {
                RefreshProfileGrid(selectedPoint);
                return;
            }

            var parsedPoints = new List<(ProfilePoint Point, TimeSpan Time)>();

            foreach (var point in _currentProfile.Points)
            {
                if (!TryParseProfileTimeInput(point.TimeText, out var time, out var normalized))
                {
                    RefreshProfileGrid(selectedPoint);
                    return;
                }

                point.TimeText = normalized;
                parsedPoints.Add((point, time));
            }

            var orderedPoints = parsedPoints
                .OrderBy(item => item.Time)
                .Select(item => item.Point)
                .ToList();

            // Refills the same list instance, so every holder of _currentProfile.Points sees the
            // new order.
            _currentProfile.Points.Clear();
            _currentProfile.Points.AddRange(orderedPoints);
            RefreshProfileGrid(selectedPoint);
        }

        /// <summary>
        /// Counts slider moves as edits, except the values sliders receive while RefreshProfileGrid
        /// builds rows.
        /// </summary>
        private void ProfileBrightnessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_refreshingProfileGrid || _currentProfile is null)
            {
                return;
            }

            MarkProfileEdited();
        }

        /// <summary>
        /// The buttons are always updated. A pending sort is only queued when the user moves to a
        /// different row than the edited one, so that row can still be edited further.
        /// </summary>
        private void ProfileDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateProfileEditorButtons();

            if (_refreshingProfileGrid || _pendingProfileSortPoint is null)
            {
                return;
            }

            var selectedPoint = ProfileDataGrid.SelectedItem as ProfilePoint;
            if (selectedPoint is null || ReferenceEquals(selectedPoint, _pendingProfileSortPoint))
            {
                return;
            }

            // Background priority lets the grid finish its own commit and selection work before
            // the list is reordered underneath it.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // A refresh that started in the meantime has already placed the points, so this
                // sort is skipped.
                if (_refreshingProfileGrid)
                {
                    return;
                }

                FlushPendingProfileSort(selectedPoint);
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Columns are recognized by header text: exactly "Zeit" for time, or a header starting
        /// with "Helligkeit" for brightness. Renaming headers changes this behavior. An invalid or
        /// duplicate time cancels the edit, which keeps the cell open, and shows a message.
        /// </summary>
        private void ProfileDataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            var editedPoint = e.Row.Item as ProfilePoint;
            var editedColumn = e.Column.Header?.ToString() ?? string.Empty;
            var isTimeColumn = string.Equals(editedColumn, "Zeit", StringComparison.OrdinalIgnoreCase);
            var isBrightnessColumn = editedColumn.StartsWith("Helligkeit", StringComparison.OrdinalIgnoreCase);

            if (isTimeColumn && editedPoint is not null && e.EditingElement is TextBox editedTextBox)
            {
                if (!TryParseProfileTimeInput(editedTextBox.Text, out var newTime, out var normalized))
                {
                    e.Cancel = true;
                    MessageBox.Show(
                        "Bitte eine gültige Uhrzeit eingeben.\n" +
                        "Erlaubt sind z. B. 14:00, 1400 oder 900.",
                        "Zeitpunkt ungültig",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // Times are compared after parsing, so "900" clashes with an existing "09:00". The
                // == true turns the null result, when no profile is loaded, into false.
                var hasDuplicateTime = _currentProfile?.Points
                    .Where(point => !ReferenceEquals(point, editedPoint))
                    .Any(point => TryParseProfileTimeInput(point.TimeText, out var otherTime, out _) && otherTime == newTime) == true;

                if (hasDuplicateTime)
                {
                    e.Cancel = true;
                    MessageBox.Show(
                        $"Die Uhrzeit {normalized} ist bereits vorhanden.\nJede Uhrzeit darf nur einmal verwendet werden.",
                        "Doppelte Uhrzeit",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // Nicht während der laufenden DataGrid-Bearbeitung neu sortieren.
                // Wir aktualisieren nur einen bereits vorhandenen Modell-Punkt und sortieren erst danach.
                editedTextBox.Text = normalized;
                editedPoint.TimeText = normalized;
                _pendingProfileSortPoint = editedPoint;
                // Queued so the dirty state and estimate update after the grid has finished the
                // edit.
                Dispatcher.BeginInvoke(new Action(MarkProfileEdited), DispatcherPriority.Background);
                return;
            }

            // For other columns, the edit is marked once the commit has finished. Editing the
            // brightness of the pending point also performs its pending sort.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_currentProfile is null)
                {
                    return;
                }

                MarkProfileEdited();

                if (isBrightnessColumn && editedPoint is not null && ReferenceEquals(editedPoint, _pendingProfileSortPoint))
                {
                    FlushPendingProfileSort(editedPoint);
                }
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Rebinds the grid to the current points while _refreshingProfileGrid is raised. The
        /// finally block lowers the flag even when an exception is thrown.
        /// </summary>
        private void RefreshProfileGrid(ProfilePoint? selectedPoint = null)
        {
            _refreshingProfileGrid = true;

            try
            {
                if (_currentProfile is null)
                {
                    ProfileDataGrid.ItemsSource = null;
                    UpdateProfileEditorButtons();
                    return;
                }

                // Clearing ItemsSource first forces the rows to be rebuilt, because assigning the
                // same list instance again would not.
                ProfileDataGrid.ItemsSource = null;
                ProfileDataGrid.ItemsSource = _currentProfile.Points;
                // The rows and their brightness sliders are built here, while the flag is still
                // raised; built later, each slider's first value would count as an edit.
                ProfileDataGrid.UpdateLayout();

                // The selection is set while the flag is still up, so SelectionChanged does not
                // queue a sort for it.
                if (selectedPoint is not null)
                {
                    ProfileDataGrid.SelectedItem = selectedPoint;
                    ProfileDataGrid.ScrollIntoView(selectedPoint);
                }

                UpdateProfileEditorButtons();
            }
            finally
            {
                _refreshingProfileGrid = false;
            }
        }

        /// <summary>
        /// Empty, null or unknown codes fall back to "EUR". Example: " usd " becomes "USD".
        /// </summary>
        private static string NormalizeCurrencyCode(string? code)
        {
            return (code ?? string.Empty).Trim().ToUpperInvariant() switch
            {
                "USD" => "USD",
                "GBP" => "GBP",
                "CHF" => "CHF",
                _ => "EUR"
            };
        }

        /// <summary>
        /// CHF has no separate symbol here, so its code is shown.
        /// </summary>
        private static string GetCurrencySymbol(string? code)
        {
            return NormalizeCurrencyCode(code) switch
            {
                "USD" => "$",
                "GBP" => "£",
                "CHF" => "CHF",
                _ => "€"
            };
        }

        /// <summary>
        /// Returns early when either text block is null. The daily Wh for one lamp is multiplied by
        /// the lamp count, then by 365 / 1000 for kWh per year, then by the price. Example: 120 Wh
        /// per lamp and 4 lamps give 480 Wh per day, 175.2 kWh per year, and 61.32 per year at
        /// 0.35.
        /// </summary>
        private void UpdateProfileEnergyEstimate()
        {
            if (ProfileEnergyTextBlock is null || AnnualEnergyCostTextBlock is null)
            {
                return;
            }

            if (_currentProfile is null || _currentProfile.Points.Count == 0)
            {
                ProfileEnergyTextBlock.Text = "Kein Profil geladen";
                AnnualEnergyCostTextBlock.Text = "–";
                return;
            }

            if (!TryCalculateProfileEnergyWhPerLamp(_currentProfile, out var wattHoursPerLamp))
            {
                ProfileEnergyTextBlock.Text = "nicht berechenbar – Zeitpunkte prüfen";
                AnnualEnergyCostTextBlock.Text = "–";
                return;
            }

            var targetLampCount = GetSelectedProfileEnergyLampCount();
            var wattHoursTotal = wattHoursPerLamp * targetLampCount;
            var kwhPerYear = wattHoursTotal * 365.0 / 1000.0;
            var costPerYear = kwhPerYear * _electricityPricePerKwh;
            var perLampText = FormatEnergy(wattHoursPerLamp);
            var totalText = FormatEnergy(wattHoursTotal);

            if (targetLampCount > 1)
            {
                ProfileEnergyTextBlock.Text =
                    $"≈ {perLampText}/Lampe · ≈ {totalText} Gruppe / 24 h · ≈ {kwhPerYear:0.0} kWh/Jahr";
            }
            else
            {
                ProfileEnergyTextBlock.Text = $"≈ {perLampText} / 24 h · ≈ {kwhPerYear:0.0} kWh/Jahr";
            }

            AnnualEnergyCostTextBlock.Text = $"≈ {costPerYear:0.00} {GetCurrencySymbol(_electricityCurrencyCode)}/Jahr";
        }

        /// <summary>
        /// A selected group counts its distinct addresses after NormalizeAddress, ignoring case. A
        /// group with no addresses, or any other selection, counts as one lamp.
        /// </summary>
        private int GetSelectedProfileEnergyLampCount()
        {
            var hierarchyInfo = GetSelectedHierarchyNodeInfo();
            if (hierarchyInfo is not null
                && hierarchyInfo.Kind == HierarchyNodeKind.Group
                && hierarchyInfo.Group is not null)
            {
                var uniqueCount = hierarchyInfo.Group.LampAddresses
                    .Select(NormalizeAddress)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count();

                if (uniqueCount > 0)
                {
                    return uniqueCount;
                }
            }

            return 1;
        }

        /// <summary>
        /// The folder is created on every call, so the returned path can be written directly.
        /// </summary>
        private static string GetEnergySettingsFilePath()
        {
            var appDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Luximator");

            Directory.CreateDirectory(appDataFolder);
            return Path.Combine(appDataFolder, "energy-settings.json");
        }

        /// <summary>
        /// A negative stored price is ignored, and the current price is kept. Any read or JSON
        /// error resets the price to 0.35 and the currency to EUR.
        /// </summary>
        private void LoadEnergySettings()
        {
            try
            {
                var settingsFile = GetEnergySettingsFilePath();
                if (File.Exists(settingsFile))
                {
                    var settings = JsonSerializer.Deserialize<EnergySettings>(
                        File.ReadAllText(settingsFile));

                    if (settings is not null)
                    {
                        if (settings.ElectricityPricePerKwh >= 0)
                        {
                            _electricityPricePerKwh = settings.ElectricityPricePerKwh;
                        }

                        _electricityCurrencyCode = NormalizeCurrencyCode(settings.CurrencyCode);
                    }
                }
            }
            catch
            {
                _electricityPricePerKwh = 0.35;
                _electricityCurrencyCode = "EUR";
            }

            if (ElectricityPriceTextBox is not null)
            {
                // The guard stops ElectricityPriceTextBox_TextChanged from parsing this text and
                // writing the file back.
                _updatingElectricityPriceText = true;
                ElectricityPriceTextBox.Text = _electricityPricePerKwh.ToString("0.00", CultureInfo.CurrentCulture);
                _updatingElectricityPriceText = false;
            }

            if (ElectricityCurrencyUnitTextBlock is not null)
            {
                ElectricityCurrencyUnitTextBlock.Text = $"{GetCurrencySymbol(_electricityCurrencyCode)}/kWh";
            }

            UpdateProfileEnergyEstimate();
        }

        /// <summary>
        /// Every accepted change is saved to the settings file at once. Unparsable text, and prices
        /// below 0 or above 10, are ignored, and the last valid price stays in use.
        /// </summary>
        private void ElectricityPriceTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_updatingElectricityPriceText || ElectricityPriceTextBox is null)
            {
                return;
            }

            var text = ElectricityPriceTextBox.Text.Trim();

            // Float does not allow group separators, so a text that fails in the current culture
            // is retried with commas turned into points. "0,35" and "0.35" are then accepted under
            // either culture.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var price))
            {
                if (!double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out price))
                {
                    return;
                }
            }

            if (price is < 0 or > 10)
            {
                return;
            }

            _electricityPricePerKwh = price;

            try
            {
                var settings = new EnergySettings
                {
                    ElectricityPricePerKwh = _electricityPricePerKwh,
                    CurrencyCode = _electricityCurrencyCode
                };

                File.WriteAllText(
                    GetEnergySettingsFilePath(),
                    JsonSerializer.Serialize(
                        settings,
                        new JsonSerializerOptions { WriteIndented = true }));
            }
            catch
            {
                // Strompreis bleibt für diese Sitzung trotzdem nutzbar.
            }

            UpdateProfileEnergyEstimate();
        }

        /// <summary>
        /// Parses each TimeText strictly as hh:mm, so shorthand such as "900" makes the whole
        /// estimate fail. Brightness is clamped to 0..100. When two points share a minute, the
        /// later one in list order wins. The day is split into 1440 one-minute slots, and each
        /// slot's watts are sampled at its midpoint and divided by 60. Example: a constant W watts
        /// gives 1440 × W / 60 = 24 × W Wh.
        /// </summary>
        private static bool TryCalculateProfileEnergyWhPerLamp(LampProfile profile, out double energyWh)
        {
            energyWh = 0.0;

            var rawPoints = new List<(double Minute, double Brightness)>();
            foreach (var point in profile.Points)
            {
                if (!TimeSpan.TryParseExact(point.TimeText, @"hh\:mm", CultureInfo.InvariantCulture, out var time))
                {
                    return false;
                }

                rawPoints.Add((time.TotalMinutes, Math.Clamp(point.Brightness, 0, 100)));
            }

            if (rawPoints.Count == 0)
            {
                return false;
            }

            // Das echte Profil ist zyklisch. Ein letzter Punkt bleibt bis zum Folgetag 00:00 aktiv.
            var points = rawPoints
                .GroupBy(point => point.Minute)
                .Select(group => group.Last())
                .OrderBy(point => point.Minute)
                .ToList();

            const int minuteSlots = 24 * 60;
            for (var minuteSlot = 0; minuteSlot < minuteSlots; minuteSlot++)
            {
                var minuteCenter = minuteSlot + 0.5;
                var brightness = GetCyclicProfileBrightness(points, minuteCenter);
                var wattsAtSlot = GetEstimatedWattsPerLamp(brightness);

                // Leistung (W) * 1 min / 60 = Wh.
                energyWh += wattsAtSlot / 60.0;
            }

            return true;
        }

        /// <summary>
        /// Interpolates linearly between consecutive points, with minute values expected in
        /// 0..1440. The last segment runs from the last point to the first point plus 1440 minutes.
        /// Example: points 360 → 0 and 1320 → 80. Minute 100 is shifted to 1540 in the wrapping
        /// segment 1320..1800, so the fraction is 220 / 480 and the brightness is about 43.3. A
        /// single point gives a constant value.
        /// </summary>
        private static double GetCyclicProfileBrightness(
            IReadOnlyList<(double Minute, double Brightness)> points,
            double minute)
        {
            if (points.Count == 1)
            {
                return points[0].Brightness;
            }

            for (var i = 0; i < points.Count; i++)
            {
                var start = points[i];
                var end = points[(i + 1) % points.Count];
                var endMinute = end.Minute;
                var wrapsToNextDay = i == points.Count - 1;

                if (wrapsToNextDay)
                {
                    endMinute += 1440;
                }

                var normalized = minute;
                // Minutes before the last point's start belong to the wrapping segment only after
                // a day is added.
                if (wrapsToNextDay && normalized < start.Minute)
                {
                    normalized += 1440;
                }

                if (normalized >= start.Minute && normalized < endMinute)
                {
                    var segmentMinutes = endMinute - start.Minute;
                    if (segmentMinutes <= 0)
                    {
                        return end.Brightness;
                    }

                    var fraction = (normalized - start.Minute) / segmentMinutes;
                    return start.Brightness + (end.Brightness - start.Brightness) * fraction;
                }
            }

            return points[0].Brightness;
        }

        /// <summary>
        /// Walks PowerCalibration as pairs of brightness and total watts in array order. It
        /// interpolates in the first segment whose end brightness is at least the input, then
        /// divides the result by 3.0. An input below the first entry extrapolates from the first
        /// segment. Above the last entry, that entry's watts are used.
        /// </summary>
        private static double GetEstimatedWattsPerLamp(double brightness)
        {
            var normalized = Math.Clamp(brightness, 0.0, 100.0);

            for (var i = 0; i < PowerCalibration.Length - 1; i++)
            {
                var (brightnessStart, totalWattsStart) = PowerCalibration[i];
                var (brightnessEnd, totalWattsEnd) = PowerCalibration[i + 1];

                if (normalized <= brightnessEnd)
                {
                    var segmentBrightness = brightnessEnd - brightnessStart;
                    // A zero-width segment uses its start watts.
                    var fraction = segmentBrightness <= 0 ? 0.0 : (normalized - brightnessStart) / segmentBrightness;
                    var totalWatts = totalWattsStart + (totalWattsEnd - totalWattsStart) * fraction;
                    return totalWatts / 3.0;
                }
            }

            return PowerCalibration[^1].TotalWatts / 3.0;
        }

        /// <summary>
        /// 1000 Wh and more are shown as kWh with three decimals, using the current culture's
        /// separator, so 1234 Wh becomes 1.234 kWh. Smaller values are rounded to whole Wh, so
        /// 999.6 is shown as "1000 Wh".
        /// </summary>
        private static string FormatEnergy(double wattHours)
        {
            if (wattHours >= 1000)
            {
                return $"{wattHours / 1000.0:0.000} kWh";
            }

            return $"{wattHours:0} Wh";
        }

        /// <summary>
        /// Does nothing without a profile. Otherwise it sets the dirty flag, rewrites the status
        /// text with the point count, and refreshes the estimate and lamp controls.
        /// </summary>
        private void MarkProfileEdited()
        {
            if (_currentProfile is null)
            {
                return;
            }

            _profileDirty = true;
            ProfileStateTextBlock.Text =
                $"Profil {_currentProfile.ProfileId} – {_currentProfile.Points.Count} Punkte – bearbeitet";

            UpdateProfileEnergyEstimate();
            UpdateLampControlState();
        }

        /// <summary>
        /// While busy, all five buttons are disabled. Adding a point and creating or loading a
        /// schedule do not require a loaded profile.
        /// </summary>
        private void UpdateProfileEditorButtons()
        {
            var hasProfile = _currentProfile is not null;

            AddProfilePointButton.IsEnabled = !_isBusy;
            DeleteProfilePointButton.IsEnabled = !_isBusy && hasProfile && ProfileDataGrid.SelectedItem is ProfilePoint;
            SaveProfileToPcButton.IsEnabled = !_isBusy && hasProfile;
            LoadProfileFromPcButton.IsEnabled = !_isBusy;
            NewProfileButton.IsEnabled = !_isBusy;
        }

        /// <summary>
        /// Creates the schedule folder under the user's Documents folder if it is missing.
        /// </summary>
        private static string GetScheduleFolder()
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "IxnoRen",
                "Zeitpläne");

            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Replaces each invalid file-name character with '_' and drops trailing dots and spaces.
        /// Example: "Abend: Wohnzimmer." becomes "Abend_ Wohnzimmer". A blank result becomes
        /// "Zeitplan".
        /// </summary>
        private static string MakeSafeFileName(string name)
        {
            var safe = name.Trim();
            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                safe = safe.Replace(invalid, '_');
            }

            safe = safe.Trim().TrimEnd('.');
            return string.IsNullOrWhiteSpace(safe) ? "Zeitplan" : safe;
        }

        /// <summary>
        /// Commits pending edits, sets the profile ID to 2, re-sorts and validates before showing
        /// the dialog. The ID change remains even when the dialog is cancelled. The name is fixed,
        /// and the name text box is overwritten with it.
        /// </summary>
        private void SaveProfileToPc_Click(object sender, RoutedEventArgs e)
        {
            CommitProfileEditsAndSort();

            if (_currentProfile is null)
            {
                MessageBox.Show("Kein Profil geladen oder angelegt.", "Zeitplan speichern", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            _currentProfile.ProfileId = 2;
            SortProfilePointsAutomatically();

            if (!TryValidateProfileForLocalFile(_currentProfile, out var validationError))
            {
                MessageBox.Show(validationError, "Zeitplan ungültig", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            ScheduleNameTextBox.Text = "Luximator-Zeitplan";

            var name = "Luximator-Zeitplan";
            var profileFile = new SavedProfileFile
            {
                FormatVersion = 1,
                Name = name,
                ProfileId = _currentProfile.ProfileId,
                Points = _currentProfile.Points
                    .Select(point => new SavedProfilePoint
                    {
                        Time = point.TimeText,
                        Brightness = point.Brightness
                    })
                    .ToList()
            };

            var folder = GetScheduleFolder();
            var defaultFileName = MakeSafeFileName(name) + ".ixnoren.json";

            var dialog = new SaveFileDialog
            {
                Title = "IxnoRen-Zeitplan speichern",
                Filter = "IxnoRen-Zeitplan (*.ixnoren.json)|*.ixnoren.json|JSON-Datei (*.json)|*.json|Alle Dateien (*.*)|*.*",
                DefaultExt = ".ixnoren.json",
                AddExtension = true,
                InitialDirectory = folder,
                FileName = defaultFileName
            };

            // On cancel, nothing is written and the dirty flag is unchanged.
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            try
            {
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true
                };

                var json = JsonSerializer.Serialize(profileFile, options);
                File.WriteAllText(dialog.FileName, json);

                // The dirty flag is only cleared after the write succeeds. A failed write leaves
                // it set.
                _profileDirty = false;
                AppendOutput("Zeitplan gespeichert: " + dialog.FileName);
                ProfileStateTextBlock.Text = $"Zeitplan – {_currentProfile.Points.Count} Punkte – auf PC gespeichert";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Zeitplan konnte nicht gespeichert werden", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Commits a half-finished cell edit into the model before the discard prompt. Reading,
        /// JSON parsing and validation all report failures through the single catch, and the loaded
        /// profile is only replaced after validation passes.
        /// </summary>
        private void LoadProfileFromPc_Click(object sender, RoutedEventArgs e)
        {
            CommitProfileEditsAndSort();
            var folder = GetScheduleFolder();

            var dialog = new OpenFileDialog
            {
                Title = "IxnoRen-Zeitplan laden",
                Filter = "IxnoRen-Zeitplan (*.ixnoren.json)|*.ixnoren.json|JSON-Datei (*.json)|*.json|Alle Dateien (*.*)|*.*",
                InitialDirectory = folder,
                CheckFileExists = true,
                Multiselect = false
            };

            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            if (!ConfirmDiscardUnsavedProfileChanges("Den ausgewählten Zeitplan vom PC laden?"))
            {
                return;
            }

            try
            {
                var json = File.ReadAllText(dialog.FileName);
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };

                var profileFile = JsonSerializer.Deserialize<SavedProfileFile>(json, options);
                if (profileFile is null)
                {
                    throw new InvalidDataException("Die Datei enthält keinen gültigen IxnoRen-Zeitplan.");
                }

                if (profileFile.FormatVersion != 1)
                {
                    throw new InvalidDataException($"Nicht unterstützte Zeitplan-Dateiversion: {profileFile.FormatVersion}.");
                }

                // The profile is created with ID 2 whatever ID the file holds. Point texts are
                // copied as written and checked afterward.
                var profile = new LampProfile { ProfileId = 2 };
                foreach (var point in profileFile.Points)
                {
                    profile.Points.Add(new ProfilePoint
                    {
                        TimeText = point.Time,
                        Brightness = point.Brightness
                    });
                }

                if (!TryValidateProfileForLocalFile(profile, out var validationError))
                {
                    throw new InvalidDataException(validationError);
                }

                LoadProfile(profile);

                // A name stored in the file takes precedence over the file name.
                var name = profileFile.Name?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(name))
                {
                    name = Path.GetFileNameWithoutExtension(dialog.FileName);

                    // GetFileNameWithoutExtension removes only .json, so the .ixnoren part of the
                    // double extension is cut off here.
                    if (name.EndsWith(".ixnoren", StringComparison.OrdinalIgnoreCase))
                    {
                        name = name[..^".ixnoren".Length];
                    }
                }

                ScheduleNameTextBox.Text = name;
                ProfileStateTextBlock.Text = $"Zeitplan – {profile.Points.Count} Punkte – vom PC geladen";
                AppendOutput("Zeitplan geladen: " + dialog.FileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Zeitplan konnte nicht geladen werden", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
