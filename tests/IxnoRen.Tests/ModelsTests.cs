/*
 * Checks how ProfilePoint converts between its HH:mm text and a TimeSpan, including text it
 * rejects.
 */
using IxnoRen.Models;
using Xunit;

namespace IxnoRen.Tests;

public class ProfilePointTests
{
    [Theory]
    [InlineData("9:00")]
    [InlineData("24:00")]
    [InlineData("abc")]
    public void Time_ReadsTextThatIsNotHhMmAsMidnight(string text)
    {
        Assert.Equal(TimeSpan.Zero, new ProfilePoint { TimeText = text }.Time);
    }

    [Fact]
    public void Time_DropsDaysAndSeconds()
    {
        // 25:30 wraps past the day to 01:30 in both the text and the TimeSpan.
        var point = new ProfilePoint { Time = new TimeSpan(25, 30, 0) };

        Assert.Equal("01:30", point.TimeText);
        Assert.Equal(new TimeSpan(1, 30, 0), point.Time);
    }
}
