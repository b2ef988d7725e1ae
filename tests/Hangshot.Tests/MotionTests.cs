using Hangshot;
using Xunit;

namespace Hangshot.Tests;

public class MotionTests
{
    [Fact]
    public void TweenLandsExactlyOnItsTargetAndStops()
    {
        var anim = new Anim(-222);
        anim.Tween(0, 0.3, Ease.InOut);
        int frames = 0;
        while (anim.Step(1 / 60.0)) frames++;

        // The check has no tolerance, so the last step must land exactly on the target.
        Assert.Equal(0, anim.Value);
        Assert.Equal(0, anim.Velocity);
        Assert.False(anim.Active);
        // 0.3 s at 60 frames a second is 18 frames, the last of which reports that it stopped.
        Assert.InRange(frames, 16, 18);
    }

    [Fact]
    public void SpringSettlesOnItsTargetAndStops()
    {
        var anim = new Anim(-222);
        anim.Spring(0, 0.42, 0.82);
        double lowest = double.MaxValue, highest = double.MinValue;
        int frames = 0;
        // The 600-frame cap stops a spring that never settles from hanging the test, and the frame
        // check below then fails.
        while (anim.Step(1 / 60.0) && frames < 600) { frames++; lowest = Math.Min(lowest, anim.Value); highest = Math.Max(highest, anim.Value); }

        Assert.Equal(0, anim.Value);
        Assert.False(anim.Active);
        // Under-damped, it overshoots a little, and settles well within ten seconds.
        Assert.True(highest > 0 && highest < 30, $"overshoot {highest}");
        Assert.True(frames < 600);
    }

    [Fact]
    public void PushFromRestSwingsAndComesBackToWhereItWas()
    {
        var anim = new Anim(5);
        anim.Push(40, 200, 12);
        // Straight after the push it is still running and has moved up from its rest value.
        Assert.True(anim.Step(0.05));
        Assert.True(anim.Value > 5);
        for (int i = 0; i < 600 && anim.Step(1 / 60.0); i++) { }
        // It must return exactly to 5, not just near it.
        Assert.Equal(5, anim.Value);
    }

    [Fact]
    public void EasingsStartAtZeroAndEndAtOne()
    {
        foreach (var ease in new Func<double, double>[] { Ease.In, Ease.Out, Ease.InOut, Ease.Linear, Ease.InOutCubic })
        {
            // Checked to nine places, so each easing must hit both ends almost exactly.
            Assert.Equal(0, ease(0), 9);
            Assert.Equal(1, ease(1), 9);
        }
        // Ease-in starts slow, ease-out starts fast, and both are halfway at the middle of in-out.
        Assert.True(Ease.In(0.25) < 0.25 && Ease.Out(0.25) > 0.25);
        Assert.Equal(0.5, Ease.InOut(0.5), 3);
    }

    [Fact]
    public void SmoothClampsOutsideItsRangeAndIsHalfwayInTheMiddle()
    {
        Assert.Equal(0, Ease.Smooth(-3, 2, 4));
        Assert.Equal(1, Ease.Smooth(9, 2, 4));
        Assert.Equal(0.5, Ease.Smooth(3, 2, 4));
        // A quarter of the way in, t = 0.25, and 3t² − 2t³ gives 0.1875 − 0.03125 = 0.15625.
        Assert.Equal(0.15625, Ease.Smooth(2.5, 2, 4));
    }
}
