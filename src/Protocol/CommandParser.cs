/*
 * Turns the dongle's text replies into models: scan lines into Lamp objects and a PROFILE READ
 * reply into a LampProfile, and checks replies for whole EVENT and STATE lines. Each method first
 * splits the reply with SplitLines. CRLF, CR and LF endings are treated alike, and blank lines are
 * dropped. Each trimmed line is then examined on its own, and unrecognized lines are skipped
 * rather than reported.
 */
using IxnoRen.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace IxnoRen.Protocol;

public static class CommandParser
{
    /// <summary>
    /// Case-sensitive and anchored to the whole line. The lazy name stops at the first " ADDR=", so
    /// names may contain spaces, and RSSI may be negative.
    /// </summary>
    private static readonly Regex LampRegex = new(
        @"^LAMP\s+(?<number>\d+)\s+NAME=(?<name>.*?)\s+ADDR=(?<address>[0-9A-Fa-f:]{17})\s+\((?<type>[^)]+)\)\s+RSSI=(?<rssi>-?\d+)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Hour and minute must have exactly two digits. The P number is captured but not used, so
    /// points keep the order in which the reply lists them.
    /// </summary>
    private static readonly Regex ProfilePointRegex = new(
        @"^P(?<number>\d+)=(?<hour>\d{2}):(?<minute>\d{2}),(?<brightness>\d+)$",
        RegexOptions.Compiled);

    public static List<Lamp> ParseLampList(string response)
    {
        var lamps = new List<Lamp>();

        foreach (var rawLine in SplitLines(response))
        {
            var line = rawLine.Trim();

            var match = LampRegex.Match(line);

            if (!match.Success)
            {
                continue;
            }

            // For "LAMP 1 NAME=Test Lampe ADDR=aa:bb:cc:dd:ee:01 (public) RSSI=-48" this gives
            // scan number 1, name "Test Lampe", address "AA:BB:CC:DD:EE:01", type "public" and
            // RSSI -48.
            lamps.Add(new Lamp
            {
                ScanNumber = int.Parse(match.Groups["number"].Value, CultureInfo.InvariantCulture),
                BluetoothName = match.Groups["name"].Value.Trim(),
                Address = match.Groups["address"].Value.ToUpperInvariant(),
                AddressType = match.Groups["type"].Value.Trim(),
                Rssi = int.Parse(match.Groups["rssi"].Value, CultureInfo.InvariantCulture)
            });
        }

        return lamps;
    }

    public static LampProfile? ParseProfile(string response)
    {
        int? profileId = null;
        var points = new List<ProfilePoint>();

        foreach (var rawLine in SplitLines(response))
        {
            var line = rawLine.Trim();

            // A later valid PROFILE= line replaces an earlier one, and a value that is not an
            // integer is ignored.
            if (line.StartsWith("PROFILE=", StringComparison.OrdinalIgnoreCase))
            {
                var valueText = line.Substring("PROFILE=".Length);

                if (int.TryParse(valueText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedProfileId))
                {
                    profileId = parsedProfileId;
                }

                continue;
            }

            var match = ProfilePointRegex.Match(line);

            if (!match.Success)
            {
                continue;
            }

            var hour = int.Parse(match.Groups["hour"].Value, CultureInfo.InvariantCulture);
            var minute = int.Parse(match.Groups["minute"].Value, CultureInfo.InvariantCulture);
            var brightness = int.Parse(match.Groups["brightness"].Value, CultureInfo.InvariantCulture);

            // Out-of-range points are dropped one by one; for example "P2=25:00,40" is skipped
            // while the other points stay.
            if (hour is < 0 or > 23)
            {
                continue;
            }

            if (minute is < 0 or > 59)
            {
                continue;
            }

            if (brightness is < 0 or > 100)
            {
                continue;
            }

            points.Add(new ProfilePoint
            {
                Time = new TimeSpan(hour, minute, 0),
                Brightness = brightness
            });
        }

        // Without a valid PROFILE= line the reply counts as no profile, even when points were
        // read.
        if (profileId is null)
        {
            return null;
        }

        return new LampProfile
        {
            ProfileId = profileId.Value,
            Points = points
        };
    }

    public static bool ContainsEvent(string response, string eventName)
    {
        // The whole line must equal "EVENT " plus the name, ignoring case, so a line that only
        // starts with it does not count.
        var expected = "EVENT " + eventName;

        foreach (var line in SplitLines(response))
        {
            if (string.Equals(line.Trim(), expected, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public static bool ContainsState(string response, string state)
    {
        var expected = "STATE=" + state;

        foreach (var line in SplitLines(response))
        {
            if (string.Equals(line.Trim(), expected, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static IEnumerable<string> SplitLines(string text)
    {
        return text
            .Replace("\r\n", "\n")
            .Replace("\r", "\n")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
}
