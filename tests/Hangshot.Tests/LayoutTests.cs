using Hangshot;
using Xunit;

namespace Hangshot.Tests;

public class LayoutTests
{
    [Theory]
    [InlineData(1, 1920)]
    [InlineData(3, 1920)]
    [InlineData(14, 1920)]
    public void SlotsRunLeftToRightSymmetricAndInsideTheLine(int count, double width)
    {
        var xs = Enumerable.Range(0, count).Select(i => Layout.X(i, count, width)).ToList();

        for (int i = 1; i < count; i++) Assert.True(xs[i] > xs[i - 1]);
        for (int i = 0; i < count; i++) Assert.Equal(width, xs[i] + xs[count - 1 - i], 6);
        // A card is at most 196 wide, so its centre keeps half of that clear of each end.
        Assert.True(xs[0] - 98 >= 0 && xs[^1] + 98 <= width, $"{xs[0]}..{xs[^1]}");
    }

    [Fact]
    public void CardsCloseUpOnlyWhenMoreHangThanFit()
    {
        int fit = Layout.Fit(1920);
        double Gap(int count) => Layout.X(1, count, 1920) - Layout.X(0, count, 1920);

        Assert.Equal(8, fit);
        Assert.Equal(Gap(2), Gap(fit), 6);
        Assert.True(Gap(fit + 4) < Gap(fit));
        Assert.Equal(1, Layout.Fit(100));
    }

    [Fact]
    public void TheRopeSagsLowestInTheMiddle()
    {
        double end = Layout.RopeY(0, 1920), quarter = Layout.RopeY(480, 1920), middle = Layout.RopeY(960, 1920);

        Assert.Equal(end, Layout.RopeY(1920, 1920), 6);
        Assert.True(end < quarter && quarter < middle);
        Assert.Equal(quarter, Layout.RopeY(1440, 1920), 6);
        // The hint LineWindow centres 34 below the rope's middle, and the cards, stay in the 210-unit strip.
        Assert.True(middle + 34 < 210 && Layout.CardTop(960, 1920) + 124 < 210);
    }
}
