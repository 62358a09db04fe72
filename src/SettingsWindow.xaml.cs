/*
 * Dialog for the electricity price per kWh and the currency. The constructor fills the price box
 * and selects the currency item whose Tag matches. Ok_Click checks the input. Only when the input
 * is valid does it set the two properties and close with DialogResult true, so callers should read
 * them only after ShowDialog returns true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace IxnoRen;

public partial class SettingsWindow : Window
{
    public double ElectricityPricePerKwh { get; private set; }
    public string CurrencyCode { get; private set; } = "EUR";

    public SettingsWindow(double electricityPricePerKwh, string currencyCode)
    {
        InitializeComponent();

        ElectricityPricePerKwh = electricityPricePerKwh;
        CurrencyCode = NormalizeCurrencyCode(currencyCode);

        // Shown with two decimals in the user's culture, for example "0,35" on a German system.
        ElectricityPriceTextBox.Text = electricityPricePerKwh.ToString("0.00", CultureInfo.CurrentCulture);

        foreach (var item in CurrencyComboBox.Items)
        {
            if (item is ComboBoxItem comboItem &&
                string.Equals(comboItem.Tag?.ToString(), CurrencyCode, StringComparison.OrdinalIgnoreCase))
            {
                CurrencyComboBox.SelectedItem = comboItem;
                break;
            }
        }

        // If no item's Tag matches the code, the first item is selected.
        if (CurrencyComboBox.SelectedItem is null && CurrencyComboBox.Items.Count > 0)
        {
            CurrencyComboBox.SelectedIndex = 0;
        }

        ElectricityPriceTextBox.SelectAll();
        ElectricityPriceTextBox.Focus();
    }

    private static string NormalizeCurrencyCode(string? code)
    {
        // Only USD, GBP and CHF are kept, and anything else, null included, becomes EUR.
        return (code ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "USD" => "USD",
            "GBP" => "GBP",
            "CHF" => "CHF",
            _ => "EUR"
        };
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var text = ElectricityPriceTextBox.Text.Trim();

        // Tries the current culture first, then the invariant culture with commas read as points,
        // so "0,35" and "0.35" both give 0.35 on German and English systems.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var parsed)
            && !double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
        {
            MessageBox.Show("Bitte einen gültigen Strompreis zwischen 0 und 10 €/kWh eingeben.", "Einstellungen", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (parsed < 0 || parsed > 10)
        {
            MessageBox.Show("Bitte einen gültigen Strompreis zwischen 0 und 10 €/kWh eingeben.", "Einstellungen", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        ElectricityPricePerKwh = parsed;
        CurrencyCode = NormalizeCurrencyCode((CurrencyComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString());

        DialogResult = true;
    }
}
