using Common;
using Xunit;

public class CommonTests
{
    [Fact]
    public void RgbaColourStringRoundTrips()
    {
        var c = ColorUtil.RGBAHexToColor("#11223380");
        Assert.Equal(0x80, c.A);
        Assert.Equal(0x11, c.R);
        Assert.Equal("#11223380", ColorUtil.ColorToRGBAHex(c));
    }

    [Fact]
    public void CompareDateTimeOrdersStampsAndTreatsEmptyAsEarliest()
    {
        Assert.True(Utils.CompareDateTime("2024-01-02 10:05:00", "2024-01-02 10:00:00") > 0);
        Assert.Equal(0, Utils.CompareDateTime("2024-01-02 10:00:00", "2024-01-02 10:00:00"));
        Assert.True(Utils.CompareDateTime("", "2024-01-02 10:00:00") < 0);
    }
}
