/*
 * One schedule point: a time of day and a brightness, with the time kept as "HH:mm" text.
 */
using System;
using System.Globalization;

namespace IxnoRen.Models;

public sealed class ProfilePoint
{
    private string _timeText = "00:00";

    public TimeSpan Time
    {
        get
        {
            // Text that is not in the exact two-digit "hh:mm" form reads as TimeSpan.Zero.
            if (TimeSpan.TryParseExact(_timeText, @"hh\:mm", CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }

            return TimeSpan.Zero;
        }
        set
        {
            // Days and seconds are dropped, so 1.02:30:15 is stored as "02:30".
            _timeText = $"{value.Hours:00}:{value.Minutes:00}";
        }
    }

    public string TimeText
    {
        get => _timeText;
        set => _timeText = value;
    }

    public int Brightness { get; set; }
}
