/*
 * Synthesizes short sound effects as float sample arrays. The first time a sound is needed, it
 * writes the samples to a 16-bit mono WAV file under the local application data folder, then plays
 * that file through a MediaPlayer. Each public method passes a name, a base volume and a generator
 * to Play. Play returns early when settings turn sound off, builds the file only if it is missing,
 * and scales the volume by the user's setting. Players sit in a static set until they end or fail,
 * so an unreferenced player isn't collected mid-sound.
 */
using System.IO;
using System.Windows.Media;

namespace Hangshot;

/// <summary>Short synthesized sounds, rendered once to a wav file and played from there.</summary>
internal static class Sounds
{
    private static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Hangshot", "Sounds");
    private static readonly HashSet<MediaPlayer> Playing = [];
    /// <summary>
    /// Samples per second, shared by every generator and the WAV header.
    /// </summary>
    private const int Rate = 44100;

    /// <summary>Notification pop: a tight, soft pluck.</summary>
    public static void Tink() => Play("tink", 0.35, MakeTink);

    /// <summary>A soft pop.</summary>
    public static void Pop() => Play("pop", 0.25, MakePop);

    /// <summary>Paper crumpled tight, then a few loose bits settling.</summary>
    public static void Trash() => Play("trash", 0.6, MakeTrash);

    /// <summary>A camera shutter for a screenshot.</summary>
    public static void Shutter() => Play("shutter", 0.4, MakeShutter);

    private static void Play(string name, double volume, Func<float[]> make)
    {
        if (Settings.Current.SoundOff) return;
        try
        {
            // An existing file is reused as is, so an edited generator only takes effect under a
            // new file name.
            string path = Path.Combine(Dir, name + "-v1.wav");   // v1: regenerate when the sound changes
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Dir);
                WriteWav(path, make());
            }
            // Tink's 0.35 with a user volume of 0.8 gives 0.28; settings outside 0–1 are clamped
            // first.
            var player = new MediaPlayer { Volume = volume * Math.Clamp(Settings.Current.Volume, 0, 1) };
            Playing.Add(player);   //  keep it alive; Close at the end
            player.MediaEnded += (_, _) => { player.Close(); Playing.Remove(player); };
            player.MediaFailed += (_, _) => { player.Close(); Playing.Remove(player); };
            player.Open(new Uri(path));
            player.Play();
        }
        catch (Exception ex)
        {
            Log.Write("Sound failed: " + ex.Message);
        }
    }

    private static float[] MakeTink()
    {
        // 44100 × 220 / 1000 = 9702 samples.
        int n = Rate * 220 / 1000;
        var samples = new float[n];
        for (int i = 0; i < n; i++)
        {
            double t = i / (double)Rate;
            double envelope = Math.Min(1, t / 0.0015) * Math.Exp(-t / 0.035);   // ~1.5 ms attack, 35 ms decay
            double fundamental = Math.Sin(2 * Math.PI * 2960 * t);
            double partner = Math.Sin(2 * Math.PI * 4510 * t);
            // Decays with a 12 ms constant, faster than the main envelope, so the high partial
            // brightens only the onset.
            double overtone = 0.15 * Math.Sin(2 * Math.PI * 6870 * t) * Math.Exp(-t / 0.012);
            // Partial weights sum to 1 plus up to 0.15 of overtone, so peaks can slightly exceed
            // 1; WriteWav clamps them.
            samples[i] = (float)(envelope * (0.7 * fundamental + 0.3 * partner + overtone));
        }
        return samples;
    }

    /// <summary>Pitch falling from 1000 toward 280 Hz over 120 ms, soft attack, quick decay.</summary>
    private static float[] MakePop()
    {
        const int n = Rate * 120 / 1000;
        var samples = new float[n];
        double phase = 0;
        for (int i = 0; i < n; i++)
        {
            double t = i / (double)Rate;
            // Starts at 280 + 720 = 1000 Hz and falls to about 545 Hz after 18 ms.
            double frequency = 280 + 720 * Math.Exp(-t / 0.018);
            // Accumulates phase per sample because the frequency changes; sin(2π·f(t)·t) would
            // distort the sweep.
            phase += 2 * Math.PI * frequency / Rate;
            double envelope = Math.Min(1, t / 0.002) * Math.Exp(-t / 0.028);
            samples[i] = (float)(envelope * Math.Sin(phase));
        }
        return samples;
    }

    /// <summary>Filtered noise in bursts, quietest between them, each fading: paper crumpling tight and dying.</summary>
    private static float[] MakeTrash()
    {
        const int n = Rate * 420 / 1000;
        var samples = new float[n];
        // A fixed seed makes the noise, and so the written file, the same on every run.
        var rng = new Random(7);
        double smooth = 0, previous = 0, bandpass = 0;
        // Burst starts in seconds. Each adds a 22 ms decay weighted 1 − start × 1.6, so the burst
        // at 0.05 weighs 0.92 and the one at 0.30 weighs 0.52.
        double[] bursts = [0.0, 0.05, 0.11, 0.16, 0.24, 0.30];
        for (int i = 0; i < n; i++)
        {
            double t = i / (double)Rate;
            double gate = 0;
            foreach (double start in bursts) if (t >= start) gate += Math.Exp(-(t - start) / 0.022) * (1 - start * 1.6);
            double noise = rng.NextDouble() * 2 - 1;
            // Smooth moves 35% toward each new noise value, a lowpass; the next line differences
            // it with a 0.92 leak, a highpass, so together they pass a band.
            smooth += 0.35 * (noise - smooth);
            bandpass = 0.92 * (bandpass + smooth - previous);   //  bright, dry crackle
            previous = smooth;
            // The gate is capped at 1.2 where bursts overlap, and a 250 ms fade shapes the whole
            // sound.
            samples[i] = (float)(Math.Clamp(gate, 0, 1.2) * bandpass * 1.6 * Math.Exp(-t / 0.25));
        }
        return samples;
    }

    /// <summary>A click, then a second click 70 ms later, 160 ms in all.</summary>
    private static float[] MakeShutter()
    {
        const int n = Rate * 160 / 1000;
        var samples = new float[n];
        var rng = new Random(3);
        double hiss = 0;
        for (int i = 0; i < n; i++)
        {
            double t = i / (double)Rate;
            // The first click decays with 8 ms from the start; the second begins at 70 ms at 0.7
            // strength and decays with 10 ms.
            double envelope = Math.Exp(-t / 0.008) + 0.7 * (t > 0.070 ? Math.Exp(-(t - 0.070) / 0.010) : 0);
            // Lowpassed noise: hiss moves halfway toward each new random value.
            hiss += 0.5 * ((rng.NextDouble() * 2 - 1) - hiss);
            // A quiet 1800 Hz tone under the hiss gives the clicks a pitch.
            samples[i] = (float)(envelope * (hiss * 0.9 + 0.3 * Math.Sin(2 * Math.PI * 1800 * t)));
        }
        return samples;
    }

    private static void WriteWav(string path, float[] samples)
    {
        using var writer = new BinaryWriter(File.Create(path));
        int dataSize = samples.Length * 2;
        // The RIFF size counts everything after its own 8 bytes: 36 header bytes plus data, so
        // Tink's 19404 data bytes give 19440.
        writer.Write("RIFF"u8.ToArray()); writer.Write(36 + dataSize);
        writer.Write("WAVE"u8.ToArray()); writer.Write("fmt "u8.ToArray()); writer.Write(16);
        writer.Write((short)1); writer.Write((short)1);                  // PCM, mono
        // Mono 16-bit uses 2 bytes per sample, so byte rate is Rate × 2 and block align is 2.
        writer.Write(Rate); writer.Write(Rate * 2); writer.Write((short)2); writer.Write((short)16);
        writer.Write("data"u8.ToArray()); writer.Write(dataSize);
        // Scaling by 32000 leaves headroom below 32767; values beyond about ±1.02 are clamped to
        // the short range.
        foreach (float sample in samples) writer.Write((short)Math.Clamp(sample * 32000f, short.MinValue, short.MaxValue));
    }
}
