using System.Collections.Generic;

namespace IxnoRen.Models;

/// <summary>
/// A schedule saved on the PC (*.ixnoren.json).
/// </summary>
public sealed class SavedProfileFile
{
    public int FormatVersion { get; set; }

    public string? Name { get; set; }

    public int ProfileId { get; set; }

    public List<SavedProfilePoint> Points { get; set; } = new();
}

public sealed class SavedProfilePoint
{
    /// <summary>
    /// "HH:mm", as ProfilePoint.TimeText.
    /// </summary>
    public string Time { get; set; } = "00:00";

    public int Brightness { get; set; }
}
