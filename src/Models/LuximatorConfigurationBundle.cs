namespace IxnoRen.Models;

/// <summary>
/// One exported file holding the three configuration files as JSON text; the import accepts only
/// format version 1 of product "Luximator".
/// </summary>
public sealed class LuximatorConfigurationBundle
{
    public int FormatVersion { get; set; } = 1;

    public string Product { get; set; } = "Luximator";

    public string? SettingsJson { get; set; }

    public string? HierarchyJson { get; set; }

    public string? EnergySettingsJson { get; set; }
}
