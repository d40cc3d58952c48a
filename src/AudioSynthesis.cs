/*
 * Builds mono sample buffers at 22050 Hz for two sounds: a 3.5 s arrival swell or a 0.5 s double
 * heartbeat. Each sound uses a fixed-seed Random, so the same argument always yields identical
 * samples. Samples mix sines with smoothed noise, then are centred, normalised and given short
 * edge fades.
 */
using System;

namespace PeakStalker
{
    // Procedural sounds: a long arrival swell or a short double heartbeat.
    internal static class AudioSynthesis
    {
        internal const int SampleRate = 22050;

        internal static float[] Generate(bool arrival)
        {
            double duration = arrival ? 3.5 : 0.5;
            float[] samples = new float[(int)(duration * SampleRate)];
            // Fixed seeds make the output repeatable between calls and between clients.
            Random random = new Random(arrival ? 4041 : 414);
            double noise = 0d;
            for (int i = 0; i < samples.Length; i++)
            {
                double t = i / (double)SampleRate;
                // One-pole low-pass of white noise: each step keeps 65% of the previous value,
                // softening the hiss.
                noise = 0.65 * noise + 0.35 * (2d * random.NextDouble() - 1d);
                double value;
                if (arrival)
                {
                    // Linear fade in over 18 ms and out over the last 0.4 s.
                    double envelope = Math.Min(1d, t / 0.018) * Math.Min(1d, (duration - t) / 0.4);
                    double hit = Math.Exp(-t / 0.34) * (1d - Math.Exp(-t / 0.008));
                    double swell = Math.Pow(Math.Sin(Math.PI * t / duration), 0.8);
                    // A phase of 154t − 8t² gives a pitch falling from 154 Hz by 16 Hz per second;
                    // the overtone is an octave above, and the drone falls from 69 Hz by 4 Hz per
                    // second.
                    double tone = Math.Sin(2d * Math.PI * (154d * t - 8d * t * t));
                    double overtone = Math.Sin(2d * Math.PI * (308d * t - 16d * t * t));
                    double drone = Math.Sin(2d * Math.PI * (69d * t - 2d * t * t));
                    value = envelope * (hit * (0.75 * noise + 0.45 * Math.Sin(2d * Math.PI * 210d * t))
                        + swell * (0.34 * tone + 0.18 * overtone + 0.25 * drone + 0.12 * noise) * (0.85 + 0.15 * Math.Sin(2d * Math.PI * 3.3 * t)));
                }
                else
                {
                    // Two beats 0.2 s apart, the second at 76% strength.
                    value = Pulse(t - 0.025, 1d, noise) + Pulse(t - 0.225, 0.76, noise);
                    value *= Math.Min(1d, t / 0.004) * Math.Min(1d, (duration - t) / 0.035);
                }
                samples[i] = (float)value;
            }

            // Remove DC offset, normalise to 0.92 peak and fade both ends.
            double mean = 0d;
            foreach (float sample in samples)
            {
                mean += sample;
            }
            mean /= samples.Length;
            double peak = 0d;
            for (int i = 0; i < samples.Length; i++)
            {
                peak = Math.Max(peak, Math.Abs(samples[i] - mean));
            }
            // A constant buffer has peak deviation 0 and is left as is, avoiding a division by
            // zero.
            if (peak > 0d)
            {
                for (int i = 0; i < samples.Length; i++)
                {
                    double t = i / (double)SampleRate;
                    // The extra one-sample step makes the last sample's edge exactly 0, since the
                    // length is exactly duration × 22050.
                    double edge = Math.Min(1d, t / 0.003) * Math.Min(1d, (duration - t - 1d / SampleRate) / 0.012);
                    samples[i] = (float)((samples[i] - mean) * (0.92 / peak) * Math.Max(0d, edge));
                }
            }
            return samples;
        }

        private static double Pulse(double t, double gain, double noise)
        {
            if (t < 0d)
            {
                return 0d;
            }
            // The attack rises with a 4 ms time constant and decays with a 52 ms one; the body
            // stacks harmonics of 72 Hz.
            double envelope = (1d - Math.Exp(-t / 0.004)) * Math.Exp(-t / 0.052);
            double body = 0.48 * Math.Sin(2d * Math.PI * 72d * t) + 0.36 * Math.Sin(2d * Math.PI * 144d * t) + 0.24 * Math.Sin(2d * Math.PI * 216d * t);
            double click = 0.14 * noise * Math.Exp(-t / 0.018);
            return gain * (envelope * body + click);
        }
    }
}
