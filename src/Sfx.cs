/*
 * Synthesises three short mono clips at 44.1 kHz on first use and caches them. The zip is made of
 * jittered noise bursts, the thump of a falling sine plus filtered noise, and the clank of a low
 * impact plus four delayed ringing partials. Fixed random seeds make each clip identical every
 * time it is generated. Play sends one-shot sounds through a player's audio source when the Sounds
 * setting is on, and Normalise scales each clip to its peak.
 */
using System;
using HarmonyLib;
using UnityEngine;
using GameNetcodeStuff;

namespace Backpack
{
    internal static class Sfx
    {
        private static AudioClip _zip, _thump, _clank;
        private const int Rate = 44100;

        /// <summary>
        /// Built lazily. Unity's != null also treats a destroyed clip as missing, so it is
        /// regenerated.
        /// </summary>
        internal static AudioClip Zip => _zip != null ? _zip : _zip = MakeZip();
        internal static AudioClip Thump => _thump != null ? _thump : _thump = MakeThump(0.18f, 95f, 0.55f, "Backpack.Thump");
        internal static AudioClip Clank => _clank != null ? _clank : _clank = MakeClank();

        // The player's item audio source, or the movement audio when that is missing.
        internal static void Play(GameNetcodeStuff.PlayerControllerB pl, AudioClip clip, float volume = 1f)
        {
            if (pl == null || clip == null || !Plugin.Sounds.Value)
                return;

            AudioSource a = pl.itemAudio != null ? pl.itemAudio : pl.movementAudio;
            if (a == null)
                return;

            // PlayOneShot lets overlapping sounds, such as the zip followed by the thump, play
            // together on one source.
            a.PlayOneShot(clip, volume);
        }

        internal static void ZipStart(GameNetcodeStuff.PlayerControllerB pl)
        {
            Play(pl, Zip, 0.8f);
        }

        internal static void Stowed(GameNetcodeStuff.PlayerControllerB pl, bool zip)
        {
            if (zip)
                Play(pl, Zip, 0.8f);

            Play(pl, Thump, 0.7f);
        }

        internal static void Spill(GameNetcodeStuff.PlayerControllerB pl)
        {
            Play(pl, Clank, 1f);
        }

        private static AudioClip Clip(string name, float[] data)
        {
            AudioClip c = AudioClip.Create(name, data.Length, 1, Rate, false);
            c.SetData(data, 0);
            return c;
        }

        private static AudioClip MakeZip()
        {
            const float len = 0.42f;
            // 0.42 s gives 18522 samples.
            int n = (int)(len * Rate);
            float[] d = new float[n];
            var rnd = new System.Random(11);

            float t = 0.01f;
            while (t < len - 0.01f)
            {
                float u = t / len;
                float gap = Mathf.Lerp(0.016f, 0.008f, Mathf.Sin(u * Mathf.PI)); // shuffling quickens
                int s = (int)(t * Rate);
                // Each burst is 264 samples (about 6 ms). The shortest gap, 8 ms times 0.85 = 6.8
                // ms, is longer than a burst, so bursts never overlap.
                int q = (int)(0.006f * Rate);
                // The sine part rises and falls over the clip and reaches 0 from u of about 0.87
                // onward, leaving only the 0.15 floor.
                float env = 0.55f * Mathf.Sin(Mathf.Clamp01(u * 1.15f) * Mathf.PI) + 0.15f;

                float prev = 0f;
                for (int i = 0; i < q && s + i < n; i++)
                {
                    float white = (float)(rnd.NextDouble() * 2d - 1d);
                    // Subtracting 0.85 of the previous sample tilts the noise toward high
                    // frequencies. Each burst decays with a time constant of q/4, 66 samples.
                    float crackle = white - prev * 0.85f;
                    prev = white;
                    d[s + i] += crackle * env * Mathf.Exp(-i / (q * 0.25f));
                }

                t += gap * (0.85f + 0.3f * (float)rnd.NextDouble());
            }

            return Clip("Backpack.Zip", Normalise(d, 0.7f));
        }

        private static AudioClip MakeThump(float len, float freq, float peak, string name)
        {
            int n = (int)(len * Rate);
            float[] d = new float[n];
            var rnd = new System.Random(5);
            float brown = 0;

            for (int i = 0; i < n; i++)
            {
                float u = i / (float)Rate;
                // The attack ramps up over 2.5 ms (u * 400 reaches 1 at 1/400 s), then decays as
                // exp(-28u).
                float env = Mathf.Exp(-u * 28f) * Mathf.Clamp01(u * 400f);
                float white = (float)(rnd.NextDouble() * 2d - 1d);
                // A one-pole low-pass on white noise gives a low rumbling layer.
                brown += (white - brown) * 0.08f;
                // The phase freq * u * (1 - 1.5u) makes the pitch fall: the instantaneous
                // frequency is freq * (1 - 3u), so 95 Hz drops to about 44 Hz at 0.18 s.
                float body = Mathf.Sin(2 * Mathf.PI * freq * u * (1f - u * 1.5f));
                d[i] = (body * 0.8f + brown * 1.6f) * env;
            }

            return Clip(name, Normalise(d, peak));
        }

        private static AudioClip MakeClank()
        {
            const float len = 0.6f;
            int n = (int)(len * Rate);
            float[] d = new float[n];
            var rnd = new System.Random(3);
            float[] fr = { 640, 1130, 1720, 2390 };
            // Onset time in seconds for each partial in fr; before its onset, a partial adds
            // nothing.
            float[] at = { 0f, 0.040f, 0.090f, 0.160f };
            float brown = 0;

            for (int i = 0; i < n; i++)
            {
                float u = i / (float)Rate;
                float white = (float)(rnd.NextDouble() * 2d - 1d);
                brown += (white - brown) * 0.05f;

                // A 70 Hz sine plus low-passed noise, decaying as exp(-14u).
                float impact = (Mathf.Sin(2 * Mathf.PI * 70f * u) * 0.9f + brown * 2f) * Mathf.Exp(-u * 14f);

                for (int k = 0; k < fr.Length; k++)
                {
                    float t = u - at[k];
                    if (t < 0)
                        continue;
                    impact += (Mathf.Sin(2 * Mathf.PI * fr[k] * t) * 0.22f) * Mathf.Exp(-t * 18f);
                }

                d[i] = impact;
            }

            return Clip("Backpack.Clank", Normalise(d, 0.9f));
        }

        /// <summary>
        /// Scales in place so the largest absolute sample equals peak, and returns the same array.
        /// An all-silent array is left as it is, which avoids dividing by zero.
        /// </summary>
        private static float[] Normalise(float[] d, float peak)
        {
            float m = 0;
            foreach (float v in d)
                m = Mathf.Max(m, Mathf.Abs(v));
            if (m > 0)
                for (int i = 0; i < d.Length; i++)
                    d[i] *= peak / m;
            return d;
        }


    }
}
