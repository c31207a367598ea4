/*
 * Synthesises every clip as mono float samples at one shared rate. Tone and Chord build pitched
 * sounds with an attack, an exponential decay and a short closing fade, then soften them through a
 * one-pole low-pass. Noise runs seeded white noise through two filter stages with a sweeping
 * cutoff, and Hum sums sines fitted to whole cycles. Make wraps each finished array in an
 * AudioClip.
 */
using System;
using UnityEngine;

namespace WelraRel.LightsStudio.Demo
{
    /// <summary>
    /// The demo's sounds, synthesised in code. Nothing ships as a wav: a few sines and some smoothed noise.
    /// </summary>
    public static class LabSounds
    {
        const int Rate = 44100;

        /// <summary>A sine-ish tone bending over its life: <paramref name="hz"/> is asked for every sample (t in seconds).</summary>
        public static AudioClip Tone(string name, float seconds, Func<float, float> hz, float decay,
            float triangle = 0f, float attack = 0.006f, float volume = 1f)
        {
            var count = Mathf.CeilToInt(seconds * Rate);
            var data = new float[count];
            // Phase is accumulated per sample, so a bending pitch keeps the waveform continuous.
            double phase = 0;
            for (var i = 0; i < count; i++)
            {
                var t = i / (float) Rate;
                phase += hz(t) / Rate;
                var cycle = (float) (phase - System.Math.Floor(phase));
                var sine = Mathf.Sin(cycle * Mathf.PI * 2f);
                // Triangle from the cycle position: -1 at 0 and 1, +1 at 0.5.
                var tri = 1f - 4f * Mathf.Abs(cycle - 0.5f);
                var wave = Mathf.Lerp(sine, tri, triangle);
                // Rises over attack seconds, falls exponentially, then ramps to zero over the last
                // 10 ms so the clip stops without a click.
                var env = Mathf.Clamp01(t / attack) * Mathf.Exp(-t * decay) * Mathf.Clamp01((seconds - t) / 0.01f);
                data[i] = wave * env * 0.55f * volume;
            }
            return Make(name, LowPass(data, 2500f));
        }

        /// <summary>Several tones at once, each starting a little after the last.</summary>
        public static AudioClip Chord(string name, float seconds, float decay, float stagger, params float[] hz)
        {
            var count = Mathf.CeilToInt(seconds * Rate);
            var data = new float[count];
            for (var note = 0; note < hz.Length; note++)
            {
                var offset = note * stagger;
                for (var i = 0; i < count; i++)
                {
                    var t = i / (float) Rate - offset;
                    if (t < 0f) continue;
                    // Since t already has offset removed, this is the time left in the clip, so
                    // every note fades over the same last 20 ms.
                    var env = Mathf.Clamp01(t / 0.01f) * Mathf.Exp(-t * decay) * Mathf.Clamp01((seconds - offset - t) / 0.02f);
                    // Each note is scaled by one over the square root of the note count: four
                    // notes play at 0.2 each.
                    data[i] += Mathf.Sin(Mathf.PI * 2f * hz[note] * t) * env * 0.4f / Mathf.Sqrt(hz.Length);
                }
            }
            return Make(name, LowPass(data, 2500f));
        }

        /// <summary>Soft noise: low-passed white noise with an envelope over its life, optionally looped.</summary>
        public static AudioClip Noise(string name, float seconds, float fromHz, float toHz,
            Func<float, float> envelope, bool loop = false, int seed = 7)
        {
            var count = Mathf.CeilToInt(seconds * Rate);
            var data = new float[count];
            var rng = new System.Random(seed);
            float lowA = 0, lowB = 0;
            for (var i = 0; i < count; i++)
            {
                var t = i / (float) Rate;
                var cut = Mathf.Lerp(fromHz, toHz, t / seconds);
                var a = 1f - Mathf.Exp(-Mathf.PI * 2f * cut / Rate);
                var white = (float) rng.NextDouble() * 2f - 1f;
                lowA += (white - lowA) * a;
                lowB += (lowA - lowB) * a;
                data[i] = lowB * envelope(t / seconds) * 2.2f;
            }
            // Looping overlaps a quarter second, so the clip comes out that much shorter.
            return Make(name, loop ? Crossfade(data, Rate / 4) : data);
        }

        /// <summary>A steady mains hum: tones locked to whole cycles over the clip, so the loop joins seamlessly.</summary>
        public static AudioClip Hum(string name, float seconds, float level, params float[] hz)
        {
            var count = Mathf.CeilToInt(seconds * Rate);
            var data = new float[count];
            for (var i = 0; i < count; i++)
            {
                var t = i / (float) Rate;
                float sum = 0;
                foreach (var hertz in hz)
                {
                    // Rounded to whole cycles over the clip: 60.2 Hz over 2 s becomes 120 cycles,
                    // or 60 Hz, so the end meets the start.
                    var exact = Mathf.Round(hertz * seconds) / seconds;
                    sum += Mathf.Sin(Mathf.PI * 2f * exact * t);
                }
                data[i] = sum / hz.Length * level;
            }
            return Make(name, data);
        }

        static float[] LowPass(float[] data, float hz)
        {
            // At 2500 Hz, a is about 0.30. The filter runs in place and returns the same array.
            var a = 1f - Mathf.Exp(-Mathf.PI * 2f * hz / Rate);
            float low = 0;
            for (var i = 0; i < data.Length; i++)
            {
                low += (data[i] - low) * a;
                data[i] = low;
            }
            return data;
        }

        /// <summary>Overlaps the start of the clip into its end so the loop point joins smoothly.</summary>
        static float[] Crossfade(float[] data, int overlap)
        {
            // The clip must hold at least overlap samples, or this length goes negative.
            var length = data.Length - overlap;
            var loop = new float[length];
            for (var i = 0; i < length; i++)
            {
                var t = i < overlap ? i / (float) overlap : 1f;
                // The head fades in over the dropped tail, so loop[0] is exactly data[length], the
                // sample after the loop's end.
                loop[i] = i < overlap ? data[i] * t + data[length + i] * (1f - t) : data[i];
            }
            return loop;
        }

        static AudioClip Make(string name, float[] data)
        {
            var clip = AudioClip.Create(name, data.Length, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
