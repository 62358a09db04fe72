/*
 * A numbered lighting schedule: a profile ID and its list of time points.
 */
using System.Collections.Generic;

namespace IxnoRen.Models;

public sealed class LampProfile
{
    public int ProfileId { get; set; }

    public List<ProfilePoint> Points { get; set; } = new();
}
