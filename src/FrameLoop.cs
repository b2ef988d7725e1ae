using System;
using System.Diagnostics;
using System.Windows.Media;

namespace Hangshot;

/// <summary>
/// Drives per-frame animation from the compositor clock
/// (<see cref="CompositionTarget.Rendering"/>): vsynced, and running at the
/// display's own refresh rate. Called with the seconds since the last frame,
/// which lets sub-stepped animations stay frame-rate independent. While
/// stopped, nothing runs at all.
/// </summary>
internal sealed class FrameLoop
{
    private readonly Func<double, bool> step;
    private TimeSpan last;
    private bool first;
    private readonly string name;
    /// <summary>
    /// Static, so the 30-second report limit is shared by every loop, not kept per loop.
    /// </summary>
    private static DateTime lastReport = DateTime.MinValue;

    public bool Running { get; private set; }

    public FrameLoop(Func<double, bool> step, string name = "")
    {
        this.step = step;
        this.name = name;
    }

    public void Start()
    {
        if (Running) return;
        Running = true;
        first = true;
        // Counters restart on each Start, so a report covers one run from Start to Stop.
        frames = slow = 0;
        worst = 0;
        CompositionTarget.Rendering += OnRendering;
    }

    public void Stop()
    {
        if (!Running) return;
        Running = false;
        CompositionTarget.Rendering -= OnRendering;
        Report();
    }

    private void Report()
    {
        // Rate-limited, and only when at least a tenth of ten or more frames
        // took longer than 25 ms.
        if (frames < 10 || slow * 10 < frames) return;
        if ((DateTime.UtcNow - lastReport).TotalSeconds < 30) return;
        lastReport = DateTime.UtcNow;
        var screen = Screen.UnderPointer();
        Log.Write($"[motion] {name}: {slow} of {frames} frames over 25 ms, worst {worst:0} ms. " +
            $"Screen {screen.Bounds.Width}x{screen.Bounds.Height} at {screen.Scale:0.##}x, " +
            $"{Screen.All().Count} screen(s), GPU tier {RenderCapability.Tier >> 16}");
    }

    // Tail-latency diagnostics: a run of slow frames is worth more than the average.
    private int frames, slow;
    private double worst;

    private void OnRendering(object? sender, EventArgs e)
    {
        var time = ((RenderingEventArgs)e).RenderingTime;

        // First frame establishes the clock; later duplicate timestamps (the event can
        // fire once per composition pass) are skipped rather than read as a zero frame.
        if (!first && time == last) return;
        var dt = first ? 0 : (time - last).TotalSeconds;
        // The step is capped at 100 ms so a stall does not throw springs far forward in one jump,
        // while the slow-frame statistics still use the real dt.
        var step = Math.Min(dt, 0.1);
        if (!first)
        {
            frames++;
            if (dt > 0.025) slow++;
            worst = Math.Max(worst, dt * 1000);
        }
        // The first frame steps with zero seconds and is left out of the statistics, since it has
        // no previous frame to measure from.
        first = false;
        last = time;
        // The work timer only runs while the frame probe is running.
        var workStart = FrameProbe.Running ? Stopwatch.GetTimestamp() : 0;
        // The loop stops itself as soon as the step reports that nothing is moving, so idle
        // animations cost no frames.
        if (!this.step(step)) Stop();
        if (workStart != 0)
            FrameProbe.Work(name, Stopwatch.GetElapsedTime(workStart).TotalMilliseconds);
    }
}
