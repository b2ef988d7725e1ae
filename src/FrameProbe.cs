using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Media;

namespace Hangshot;

/// <summary>
/// Frame timing for the --perf run: every frame the compositor starts between Start and Stop,
/// split by the phase the run has marked, and the time each frame loop's step took. Stop writes
/// the report to the log. Outside a run Mark, Work and Stop do nothing; Start begins one, and
/// DisplayRefreshRate answers at any time.
/// </summary>
internal static class FrameProbe
{
    public static bool Running { get; private set; }

    private sealed class Stat
    {
        public int Count, Slow;
        public double Total, Worst;

        public void Add(double ms, double slowOver)
        {
            Count++;
            Total += ms;
            Worst = Math.Max(Worst, ms);
            if (ms > slowOver) Slow++;
        }

        public string Describe(string unit) =>
            $"{Count} {unit}, average {(Count > 0 ? Total / Count : 0):0.00} ms, worst {Worst:0.00} ms";
    }

    private static Stat frames = new();
    private static Dictionary<string, Stat> phases = new(), work = new();
    private static Dictionary<string, double> phaseSeconds = new();
    private static readonly Stopwatch clock = new();
    private static string phase = "start";
    private static double phaseStart;
    private static TimeSpan? last;
    private static int hz = 60;
    private static double slowOver;

    /// <summary>
    /// The primary display's refresh rate in hertz, or 60 when Windows reports none (0 and 1 both
    /// mean "the hardware's default").
    /// </summary>
    public static int DisplayRefreshRate()
    {
        var mode = new DEVMODE { dmSize = (short)Marshal.SizeOf<DEVMODE>() };
        return EnumDisplaySettings(null, ENUM_CURRENT_SETTINGS, ref mode) && mode.dmDisplayFrequency > 1
            ? mode.dmDisplayFrequency
            : 60;
    }

    public static void Start()
    {
        if (Running) return;
        frames = new();
        phases = new();
        work = new();
        phaseSeconds = new();
        phase = "start";
        phaseStart = 0;
        last = null;
        hz = DisplayRefreshRate();
        // A frame counts as slow past one and a half of the display's intervals, i.e. when at
        // least one was missed: at 60 Hz, 16.7 × 1.5 = 25 ms, the line FrameLoop draws too.
        slowOver = 1500.0 / hz;
        clock.Restart();
        Running = true;
        CompositionTarget.Rendering += OnRendering;
    }

    /// <summary>Starts a new phase of the run; the frames from here on count towards it.</summary>
    public static void Mark(string name)
    {
        if (!Running) return;
        EndPhase();
        phase = name;
    }

    /// <summary>Adds the milliseconds one piece of per-frame work took.</summary>
    public static void Work(string name, double ms)
    {
        if (!Running) return;
        if (!work.TryGetValue(name, out var stat)) work[name] = stat = new();
        stat.Add(ms, slowOver);
    }

    public static void Stop(string label)
    {
        if (!Running) return;
        CompositionTarget.Rendering -= OnRendering;
        Running = false;
        EndPhase();
        clock.Stop();
        double seconds = clock.Elapsed.TotalSeconds;
        Log.Write($"[perf] {label}: {seconds:0.0} s, {frames.Describe("frames")}, {frames.Slow} over {slowOver:0.0} ms " +
            $"({(seconds > 0 ? frames.Count / seconds : 0):0.0} fps on a {hz} Hz display)");
        foreach (var (name, stat) in phases)
            Log.Write($"[perf]   {name} ({phaseSeconds[name]:0.0} s): {stat.Describe("frames")}, {stat.Slow} over {slowOver:0.0} ms");
        // The costliest work first, since that is what a slow frame is looked for in.
        foreach (var (name, stat) in work.OrderByDescending(w => w.Value.Total))
            Log.Write($"[perf]   work {name}: {stat.Describe("steps")}, {stat.Total:0} ms in all");
    }

    private static void EndPhase()
    {
        double now = clock.Elapsed.TotalSeconds;
        phaseSeconds[phase] = phaseSeconds.GetValueOrDefault(phase) + now - phaseStart;
        if (!phases.ContainsKey(phase)) phases[phase] = new();
        phaseStart = now;
    }

    private static void OnRendering(object? sender, EventArgs e)
    {
        var time = ((RenderingEventArgs)e).RenderingTime;
        // The event can come twice for one frame; only a new frame time is a frame. The first one
        // only starts the clock, having no frame before it.
        if (time == last) return;
        if (last is { } previous)
        {
            double ms = (time - previous).TotalMilliseconds;
            frames.Add(ms, slowOver);
            if (!phases.TryGetValue(phase, out var stat)) phases[phase] = stat = new();
            stat.Add(ms, slowOver);
        }
        last = time;
    }

    private const int ENUM_CURRENT_SETTINGS = -1;

    /// <summary>The display form of DEVMODEW (220 bytes); only the size and the frequency are read.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2,
            dmPanningWidth, dmPanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool EnumDisplaySettings(string? device, int mode, ref DEVMODE devMode);
}
