using System;

namespace Hangshot;

/// <summary>
/// A single animated value. It either springs towards <see cref="Target"/> or
/// travels there on a fixed tween, and a tween can be handed to a spring without a
/// jolt.
///
/// Frame rate: the animation is advanced with the real elapsed time of each frame,
/// whatever that is; springs are integrated in fixed sub-steps so they settle in the
/// same real time at any refresh rate.
/// </summary>
internal sealed class Anim
{
    public double Value;
    public double Velocity;
    public double Target;

    private enum Mode
    {
        Idle,
        Spring,
        Tween
    }

    private Mode mode;
    private double stiffness;
    private double damping;

    private double from;
    private double duration;
    private double elapsed;
    private Func<double, double> ease = Ease.Linear;

    public Anim(double value = 0) { Value = Target = value; }

    /// <summary>Whether the value is still springing or tweening.</summary>
    public bool Active => mode != Mode.Idle;

    /// <summary>Jump straight to a value, with nothing in motion.</summary>
    public void Set(double value)
    {
        Value = Target = value;
        Velocity = 0;
        mode = Mode.Idle;
    }

    /// <summary>
    /// Spring towards a target: a natural spring with the given
    /// response (seconds) and damping fraction (1 = no overshoot).
    /// </summary>
    public void Spring(double target, double response, double dampingFraction)
    {
        // Worked example: response 0.5 s gives stiffness (4π)² ≈ 158 and, at damping fraction 1,
        // damping 8π ≈ 25.1, which is critical damping (2·√stiffness). A response of zero divides
        // by zero.
        var stiffness = Math.Pow(2 * Math.PI / response, 2);
        var damping = 4 * Math.PI * dampingFraction / response;
        SpringKC(target, stiffness, damping);
    }

    /// <summary>
    /// Spring with explicit stiffness and damping constants.
    /// </summary>
    public void SpringKC(double target, double stiffness, double damping)
    {
        Target = target;
        this.stiffness = stiffness;
        this.damping = damping;
        mode = Mode.Spring;
    }

    /// <summary>
    /// Hand a moving value over to a spring without a jolt: give it a velocity and head for its target.
    /// </summary>
    public void Push(double velocity, double stiffness, double damping)
    {
        // The target is whatever the animation is heading for. Only a tween points
        // anywhere special; everything else just takes an impulse and settles.
        if (mode != Mode.Spring) Target = mode == Mode.Tween ? Target : Value;
        // The impulse adds to the current velocity, so pushes made between steps accumulate
        // instead of replacing each other.
        Velocity += velocity;
        SpringKC(Target, stiffness, damping);
    }

    /// <summary>
    /// Travel towards a target on a fixed tween, ignoring anything in motion.
    /// </summary>
    public void Tween(double target, double duration, Func<double, double> ease)
    {
        Target = target;
        // A retarget mid-flight starts from the current value, and any velocity is overwritten on
        // the next step, so the tween takes over without a jump in position.
        from = Value;
        // The floor keeps a zero or negative duration from dividing by zero; such a tween finishes
        // on its next step.
        this.duration = Math.Max(0.001, duration);
        this.ease = ease;
        elapsed = 0;
        mode = Mode.Tween;
    }

    /// <summary>
    /// Advance by <paramref name="dt"/> seconds. Returns whether anything is
    /// still moving — so the frame loop need not render a settled value.
    /// </summary>
    public bool Step(double dt)
    {
        switch (mode)
        {
            case Mode.Spring:
            {
                // Integrate in fixed sub-steps so the settling time is the same
                // seconds regardless of how many frames were drawn inside them.
                const double step = 1.0 / 480;
                // At 60 Hz a 1/60 s frame makes eight sub-steps; the last one is shortened so the
                // total equals dt exactly. A dt of zero runs none.
                for (double left = 0; left < dt; left += step)
                {
                    var h = Math.Min(step, dt - left);
                    // Semi-implicit Euler: velocity is updated first and the new velocity moves
                    // the value, which keeps a stiff spring stable at this step size.
                    var accel = -stiffness * (Value - Target) - damping * Velocity;
                    Velocity += accel * h;
                    Value += Velocity * h;
                }
                // Both checks are needed; a spring passing through its target at speed is near it
                // but not settled.
                if (Math.Abs(Velocity) < 0.002 && Math.Abs(Value - Target) < 0.0005)
                {
                    Value = Target;
                    Velocity = 0;
                    mode = Mode.Idle;
                }
                break;
            }
            case Mode.Tween:
            {
                var before = Value;
                elapsed += dt;
                var t = Math.Min(1, elapsed / duration);
                Value = from + (Target - from) * ease(t);
                // The tween reports a velocity so that Push can continue from it without a jolt.
                Velocity = dt > 0 ? (Value - before) / dt : 0;
                if (t >= 1)
                {
                    Value = Target;
                    Velocity = 0;
                    mode = Mode.Idle;
                }
                break;
            }
        }
        return mode != Mode.Idle;
    }
}
