/*
 * Settings saved as JSON: user-given lamp names keyed by address, and named groups that each hold
 * a list of lamp addresses.
 */
using System.Collections.Generic;

namespace IxnoRen.Models;

public sealed class AppSettings
{
    public Dictionary<string, string> LampAliases { get; set; } = new();

    public List<LampGroup> Groups { get; set; } = new();
}

public sealed class LampGroup
{
    public string Name { get; set; } = string.Empty;

    public List<string> LampAddresses { get; set; } = new();

    public override string ToString()
    {
        return Name;
    }
}
