namespace IxnoRen.Models;

/// <summary>
/// What energy-settings.json holds; the defaults are those of a fresh install.
/// </summary>
public sealed class EnergySettings
{
    public double ElectricityPricePerKwh { get; set; } = 0.35;

    public string CurrencyCode { get; set; } = "EUR";
}
