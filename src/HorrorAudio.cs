/*
 * Supplies mono float sample buffers for the mod's sounds and wraps them as Unity AudioClips.
 * HorrorAudio decodes each embedded PCM resource on first request and caches it, so later calls
 * return the same shared array. Arrival derives a shortened, faded copy of the scream.
 * HorrorSynthesis builds two sounds procedurally from fixed seeds, so repeated calls give
 * identical samples, and Finish normalises them.
 */
using UnityEngine;
using System.IO;

namespace PeakStalker;
static class HorrorAudio
{
    static float[] ambience, monster, gate, rampage, bingBong;
    /// <summary>
    /// A read that throws leaves the field null, so the next call tries again.
    /// </summary>
    internal static float[] Ambience() => ambience ?? (ambience = Read("Heartbeat"));
    internal static float[] Scream() => monster ?? (monster = Read("Monster"));
    internal static float[] Gate() => gate ?? (gate = Read("Gate"));
    internal static float[] Rampage() => rampage ?? (rampage = Read("Rampage"));
    internal static float[] BingBong() => bingBong ?? (bingBong = Read("BingBong"));
    internal static float[] Arrival()
    {
        // Works on a copy because the cached Scream array is shared with every other caller.
        float[] source = Scream(); int length = System.Math.Min(source.Length, 110250);
        float[] o = new float[length]; System.Array.Copy(source, o, length);
        int fade = System.Math.Min(length, AudioSynthesis.SampleRate);
        // Linear fade-out over the last fade samples: with fade 4 the gains are 1, 2/3, 1/3 and 0,
        // so the copy ends silent.
        for (int i = 0; i < fade; i++) o[length - fade + i] *= 1f - (float)i / (fade - 1);
        return o;
    }
    static float[] Read(string name)
    {
        using var stream = typeof(HorrorAudio).Assembly.GetManifestResourceStream("PeakStalker." + name + ".pcm");
        if (stream == null) throw new System.Exception("Missing supplied audio: " + name);
        using var r = new BinaryReader(stream);
        // The header is little-endian Int32 values: a fixed tag, a sample rate that must equal
        // AudioSynthesis.SampleRate, a channel count of 1, then the sample count.
        if (r.ReadInt32() != 0x41534450 || r.ReadInt32() != AudioSynthesis.SampleRate || r.ReadInt32() != 1) throw new System.Exception("Invalid supplied audio header");
        int count = r.ReadInt32();
        if (count <= 0 || count > 13230000) throw new System.Exception("Invalid audio length");
        float[] samples = new float[count];
        // Dividing signed 16-bit values by 32768 gives -1 up to just under 1.
        for (int i = 0; i < count; i++) samples[i] = r.ReadInt16() / 32768f;
        return samples;
    }
    internal static AudioClip Clip(float[] samples, string name)
    {
        var clip = AudioClip.Create(name, samples.Length, 1, AudioSynthesis.SampleRate, false);
        var set = typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) });
        bool ok = (bool)set.Invoke(clip, new object[] { samples, 0 });
        // On a false result the new clip is destroyed before throwing, so it is not left behind.
        if (!ok) { Object.Destroy(clip); throw new System.Exception("Could not upload " + name); }
        return clip;
    }
}

static class HorrorSynthesis
{
    internal static float[] Ambience()
    {
        const int rate = 22050, n = rate * 12; float[] o = new float[n]; double brown = 0; System.Random rng = new System.Random(562);
        for (int i = 0; i < n; i++) {
            double t = i / (double)rate; brown = brown * .89 + (rng.NextDouble() * 2 - 1) * .11;
            double breath = .7 + .3 * System.Math.Sin(2 * System.Math.PI * t / 12), drone = System.Math.Sin(2 * System.Math.PI * 173 * t) * System.Math.Sin(2 * System.Math.PI * t * .25) + .45 * System.Math.Sin(2 * System.Math.PI * 347 * t) * System.Math.Sin(2 * System.Math.PI * t / 12);
            double heart = .34 * System.Math.Sin(2 * System.Math.PI * 47 * t) + .19 * System.Math.Sin(2 * System.Math.PI * 71 * t);
            o[i] = (float)(breath * (heart + drone * .15 + brown * .16));
        }
        Finish(o, .72, .16); return o;
    }
    internal static float[] Scream()
    {
        const int rate = 22050, n = rate * 24 / 10; float[] o = new float[n]; double p = 0; double env = 0; System.Random rng = new System.Random(563);
        for (int i = 0; i < n; i++) {
            // attack follows sin(πt/2.4)^0.6, rising from 0 to 1 at 1.2 s and back to 0 at the 2.4
            // s end.
            double t = i / (double)rate, attack = System.Math.Pow(System.Math.Sin(System.Math.PI * t / 2.4), .6);
            double freq = 115 + 75 * System.Math.Sin(System.Math.PI * t / 2.4) + 10 * System.Math.Sin(2 * System.Math.PI * 8 * t); p += 2 * System.Math.PI * freq / rate;
            env = .6 * env + .4 * (rng.NextDouble() * 2 - 1);
            double tone = System.Math.Tanh(2.5 * (System.Math.Sin(p) + .45 * System.Math.Sin(2 * p) + .22 * System.Math.Sin(5 * p)));
            double air = .22 * System.Math.Sin(2 * System.Math.PI * 730 * t) + .14 * System.Math.Sin(2 * System.Math.PI * 1260 * t);
            o[i] = (float)(attack * (.46 * tone + air + .3 * env));
        }
        Finish(o, .88, .05); return o;
    }
    static void Finish(float[] s, double limit, double edgeSeconds)
    {
        double peak = 0; foreach (float f in s) peak = System.Math.Max(peak, System.Math.Abs(f));
        for (int i = 0; i < s.Length; i++) {
            // Scales so the loudest sample reaches limit and ramps both ends over edgeSeconds:
            // with 0.16 s, sample 1764 gets half gain. The 0.001 floor avoids dividing by zero on
            // silence.
            double edge = System.Math.Min(1, i / 22050d / edgeSeconds) * System.Math.Min(1, (s.Length - i - 1) / 22050d / edgeSeconds);
            s[i] = (float)(s[i] * limit / System.Math.Max(peak, .001) * System.Math.Max(0, edge));
        }
    }
}
