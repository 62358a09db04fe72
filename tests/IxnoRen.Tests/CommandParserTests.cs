/*
 * Checks how CommandParser reads raw dongle replies: which scan lines become lamps, which profile
 * points survive, and how event and state lines are matched. Each reply mixes echoes, banners and
 * noise with the wanted lines, so only well-formed lines may count.
 */
using IxnoRen.Protocol;
using Xunit;

namespace IxnoRen.Tests;

public class CommandParserTests
{
    [Fact]
    public void ParseLampList_ReadsLampLinesAndSkipsEverythingElse()
    {
        // Line ends mix CRLF, LF and a lone CR. The LAMPINFO line and the LAMP line with number x
        // and address zz must both be dropped, which leaves two lamps.
        const string reply = "IxnoRen Dongle v1\r\n> SCAN\r\nOK SCAN_STARTED\r\n" +
                             "LAMP 1 NAME=Wohnzimmer Links ADDR=da:00:00:00:00:0a (public) RSSI=-46\r\n" +
                             "LAMPINFO 1 TYPE=LED POWER=39 MANUFACTURER=0x5148\n" +
                             "LAMP 2 NAME=Arcadia1 ADDR=DA:00:00:00:00:02 (random) RSSI=-70\r" +
                             "LAMP x NAME=kaputt ADDR=zz RSSI=1\nEND";

        var lamps = CommandParser.ParseLampList(reply);

        Assert.Equal(2, lamps.Count);
        Assert.Equal(1, lamps[0].ScanNumber);
        Assert.Equal("Wohnzimmer Links", lamps[0].BluetoothName);
        // The lowercase address in the reply comes back uppercased.
        Assert.Equal("DA:00:00:00:00:0A", lamps[0].Address);
        Assert.Equal("public", lamps[0].AddressType);
        Assert.Equal(-46, lamps[0].Rssi);
        Assert.Equal("random", lamps[1].AddressType);
    }

    [Fact]
    public void ParseProfile_KeepsValidPointsInReplyOrder()
    {
        // P3 has hour 24, P4 minute 60 and P5 brightness 101, so each is dropped; the rest keep
        // reply order, 20:00 before 06:00.
        const string reply = "> PROFILE READ 2\nPROFILE=2\nP1=20:00,40\nP2=06:00,0\n" +
                             "P3=24:00,10\nP4=07:60,10\nP5=08:00,101\nP6=22:00,0\nSTATE=READY";

        var profile = CommandParser.ParseProfile(reply);

        Assert.NotNull(profile);
        Assert.Equal(2, profile.ProfileId);
        Assert.Equal(new[] { "20:00,40", "06:00,0", "22:00,0" },
            profile.Points.Select(point => $"{point.TimeText},{point.Brightness}"));
    }

    [Fact]
    public void ParseProfile_WithoutProfileLine_GivesNull()
    {
        // PROFILE=x carries no number, so the result is null even though P1 is valid.
        Assert.Null(CommandParser.ParseProfile("P1=06:00,0\nPROFILE=x\nSTATE=READY"));
    }

    [Fact]
    public void ContainsEventAndState_MatchWholeLinesOnly()
    {
        // Matching ignores case and surrounding spaces, but extra words (DISCONNECTED 2) or a
        // longer value (READYING) do not match.
        const string reply = "EVENT DISCONNECTED 2\r\n  event done  \r\nSTATE=READYING\nstate=ready";

        Assert.True(CommandParser.ContainsEvent(reply, "DONE"));
        Assert.False(CommandParser.ContainsEvent(reply, "DISCONNECTED"));
        Assert.True(CommandParser.ContainsState(reply, "READY"));
        Assert.False(CommandParser.ContainsState("STATE=READYING", "READY"));
    }
}
