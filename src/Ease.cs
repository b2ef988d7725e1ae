using System;

namespace Hangshot;

/// <summary>Easing functions: each maps progress in [0, 1] to an output in [0, 1].</summary>
internal static class Ease
{
    /// <summary>cubic-bezier(.42, 0, 1, 1) — ease-in.</summary>
    public static readonly Func<double, double> In = Bezier(0.42, 0, 1, 1);

    /// <summary>cubic-bezier(0, 0, .58, 1) — ease-out.</summary>
    public static readonly Func<double, double> Out = Bezier(0, 0, 0.58, 1);

    /// <summary>cubic-bezier(.42, 0, .58, 1) — ease-in-out.</summary>
    public static readonly Func<double, double> InOut = Bezier(0.42, 0, 0.58, 1);

    public static double Linear(double x) => x;

    /// <summary>
    /// Cubic ease-in-out: accelerates through the first half, decelerates through the second.
    /// </summary>
    public static double InOutCubic(double x) => x < 0.5 ? 4 * x * x * x : 1 - Math.Pow(-2 * x + 2, 3) / 2;

    /// <summary>
    /// Hermite smoothstep from <paramref name="a"/> (0) to <paramref name="b"/> (1).
    /// </summary>
    public static double Smooth(double x, double a, double b)
    {
        // Equal a and b divide by zero; the resulting NaN is not removed by the clamp.
        var t = Math.Clamp((x - a) / (b - a), 0, 1);
        return t * t * (3 - 2 * t);
    }

    /// <summary>A cubic-bezier easing, one axis at a time.</summary>
    public static Func<double, double> Bezier(double x1, double y1, double x2, double y2)
        => x =>
        {
            // The endpoints are returned exactly, so a tween lands on 0 and 1 without rounding
            // error.
            if (x <= 0) return 0;
            if (x >= 1) return 1;

            // Newton's method: find the curve parameter whose x is the input progress.
            var t = x;
            for (var i = 0; i < 8; i++)
            {
                var dx = SlopeXY(t, x1, x2);
                // Near a flat slope a Newton step would overshoot badly; the current t is kept
                // instead.
                if (Math.Abs(dx) < 1e-6) break;
                t -= (BasisXY(t, x1, x2) - x) / dx;
                // The clamp keeps t on the curve segment when a Newton step jumps outside [0, 1].
                t = Math.Clamp(t, 0.0, 1.0);
            }
            return BasisXY(t, y1, y2);
        };

    /// <summary>
    /// Bernstein form with P0 = 0 and P3 = 1, so only the two control points vary per axis.
    /// </summary>
    internal static double BasisXY(double t, double p1, double p2)
    {
        return 3 * (1 - t) * (1 - t) * t * p1
               + 3 * (1 - t) * t * t * p2
               + t * t * t;
    }

    /// <summary>
    /// Derivative of BasisXY with respect to t, used as the Newton slope.
    /// </summary>
    internal static double SlopeXY(double t, double p1, double p2)
    {
        return 3 * (1 - t) * (1 - t) * p1
               + 6 * (1 - t) * t * (p2 - p1)
               + 3 * t * t * (1 - p2);
    }
}
