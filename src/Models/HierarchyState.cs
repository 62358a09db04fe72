using System.Collections.Generic;

namespace IxnoRen.Models;

/// <summary>
/// What treeview.json holds: rooms, the room of each group, each group's reference lamp and the
/// last connected target.
/// </summary>
public sealed class HierarchyState
{
    public List<string> Rooms { get; set; } = new();

    /// <summary>
    /// Keys are group names, values room names.
    /// </summary>
    public Dictionary<string, string> GroupRooms { get; set; } = new();

    /// <summary>
    /// Keys are group names, values the reference lamp's address.
    /// </summary>
    public Dictionary<string, string> MasterLampAddresses { get; set; } = new();

    /// <summary>
    /// "LAMP" or "GROUP"; null when nothing is to be reconnected.
    /// </summary>
    public string? LastConnectionKind { get; set; }

    /// <summary>
    /// The lamp address or the group name, matching LastConnectionKind.
    /// </summary>
    public string? LastConnectionValue { get; set; }
}
