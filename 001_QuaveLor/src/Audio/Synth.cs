/*
 * Generates each sound effect procedurally as mono 44.1 kHz float samples and turns it into an
 * AudioClip on first access. Every public property or method passes a name and a generator to Get.
 * Get returns the cached clip for that name, or builds, stores and returns a new one. The
 * generators share helpers: Shot samples a time function for one-off sounds and fades out the end,
 * and Envelope shapes amplitude. NoiseLoop runs a stateful noise filter, normalizes the result and
 * uses Crossfade to make a seamless loop. Fixed random seeds make each clip come out the same
 * every time it is built.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuaveLor.Audio
{
    /// <summary>Prozedural erzeugte Klangeffekte. Jeder Clip wird beim ersten Zugriff berechnet und danach
    /// aus dem Zwischenspeicher geliefert.</summary>
    public static class Synth
    {
        /// <summary>
        /// Sample rate in Hz, used both to create clips and to convert sample indices to seconds;
        /// one second is 44100 samples.
        /// </summary>
        public const int Rate = 44100;
        /// <summary>
        /// Maps clip names to generated clips; a distinct sound needs a distinct name, which is why
        /// Footstep appends its variant to the key.
        /// </summary>
        static readonly Dictionary<string, AudioClip> cache = new();

        static AudioClip Get(string name, Func<float[]> make)
        {
            // Unity's overloaded null check also treats a destroyed clip as null, so a clip
            // destroyed elsewhere is regenerated instead of returned.
            if (cache.TryGetValue(name, out var c) && c != null) return c;
            var d = make();
            c = AudioClip.Create(name, d.Length, 1, Rate, false);
            c.SetData(d, 0);
            cache[name] = c;
            return c;
        }

        /// <summary>Motorgrundton (Obertoene + Rauschen).</summary>
        public static AudioClip Engine => Get("Motor", () =>
        {
            // Two seconds, 88200 samples; 40 Hz and its harmonics complete whole cycles in that
            // time, so the tonal part lines up when the clip wraps.
            int n = Rate * 2; var d = new float[n];
            var rng = new System.Random(3); float lp = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float s = 0;
                // Eight harmonics of 40 Hz, each with its own phase offset k·0.7 and amplitude
                // 1/(0.9k), so harmonic 1 weighs about 1.11 and harmonic 8 about 0.14.
                for (int k = 1; k <= 8; k++) s += Mathf.Sin(2 * Mathf.PI * 40 * k * t + k * 0.7f) / (k * 0.9f);
                // Amplitude wobble at 80 Hz between 0.4 and 1.0.
                float lfo = 0.7f + 0.3f * Mathf.Sin(2 * Mathf.PI * 80 * t);
                // One-pole low-pass over white noise: lp moves 8 percent of the way toward each
                // new random value, leaving a soft rumble.
                lp += 0.08f * ((float)rng.NextDouble() * 2 - 1 - lp);
                d[i] = (s * 0.22f * lfo + lp * 0.5f) * 0.8f;
            }
            return d;
        });

        /// <summary>Verkehrsrauschen, endlos schleifbar.</summary>
        public static AudioClip TrafficRoar => Get("Verkehrsrauschen", () => NoiseLoop(6f, 11,
            (rng, s) => { s[0] += 0.02f * ((float)rng.NextDouble() * 2 - 1 - s[0]); s[1] += 0.12f * ((float)rng.NextDouble() * 2 - 1 - s[1]); return s[0] * 2.2f + s[1] * 0.35f; }));

        /// <summary>Stadtmurmeln (weiter entfernt, ruhig).</summary>
        public static AudioClip CityMurmur => Get("Stadt", () => NoiseLoop(8f, 21,
            (rng, s) =>
            {
                // s[0] is a fast low-pass of white noise, s[1] a much slower low-pass of s[0] and
                // s[2] elapsed time in seconds; s[0] minus s[1] keeps a middle band of
                // frequencies.
                float w = (float)rng.NextDouble() * 2 - 1;
                s[0] += 0.25f * (w - s[0]); s[1] += 0.03f * (s[0] - s[1]);
                // Time also advances during NoiseLoop's 2000 warm-up calls, so the first kept
                // sample sits at about 0.045 s.
                s[2] += 1f / Rate;
                // Slow swell between 0.5 and 1.0 from the product of two sines at unrelated rates.
                float g = 0.75f + 0.25f * Mathf.Sin(s[2] * 0.9f) * Mathf.Sin(s[2] * 2.3f);
                return ((s[0] - s[1]) * 1.4f + Mathf.Sin(s[2] * 2 * Mathf.PI * 120) * 0.015f) * g;
            }));

        /// <summary>Martinshorn (DIN-Wechselklang 440/585 Hz: beide Toene werden mit Obertoenen erzeugt).</summary>
        public static AudioClip Siren => Get("Martinshorn", () =>
        {
            // 2.48 s is four tone segments of 0.62 s (low, high, low, high), giving 109368
            // samples.
            int period = (int)(Rate * 2.48f); // zwei vollstaendige Wechselklaenge
            // 2205 extra samples (50 ms) are generated past the period for Crossfade to blend into
            // the start.
            int overlap = Rate / 20;
            var d = new float[period + overlap];
            float ph = 0;
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                // An odd segment index selects the high tone, so t = 0.7 s (index 1) is high. The
                // overlap samples after 2.48 s fall in segment 4, which is low and matches the
                // clip's start.
                bool high = (int)(t / 0.62f) % 2 == 1;
                float f = (high ? 585f : 440f) * (1f + 0.004f * Mathf.Sin(t * 2 * Mathf.PI * 5)); // leichtes Sirenen-Vibrato
                // Accumulating phase instead of computing f·t keeps the waveform continuous when
                // the frequency switches or wobbles.
                ph += 2 * Mathf.PI * f / Rate;
                // Blaeser: viele Obertoene, gerade etwas leiser
                float s = 0;
                // Harmonic k is weighted 1/k, and even harmonics are scaled by a further 0.6.
                for (int k = 1; k <= 6; k++) s += Mathf.Sin(ph * k) / k * (k % 2 == 0 ? 0.6f : 1f);
                d[i] = Mathf.Clamp(s * 0.55f, -0.9f, 0.9f);
            }
            return Crossfade(d, period, overlap); // Naht: das Ende wird in den Anfang geblendet
        });

        /// <summary>Baustellenlaerm: Hammerschlaege plus Nagler-Rattern.</summary>
        public static AudioClip Construction => Get("Baustelle", () =>
        {
            // Four seconds of samples; every event below adds into this buffer, so overlapping
            // events sum.
            int n = Rate * 4; var d = new float[n];
            var rng = new System.Random(5);
            float[] hits = { 0.2f, 0.75f, 1.3f, 1.85f, 2.9f, 3.4f };
            foreach (var h in hits)
            {
                int start = (int)(h * Rate);
                float lp = 0;
                // Each hit lasts at most Rate/6 samples (about 0.17 s); the check on start+i keeps
                // a late hit from writing past the buffer.
                for (int i = 0; i < Rate / 6 && start + i < n; i++)
                {
                    float t = i / (float)Rate;
                    lp += 0.4f * ((float)rng.NextDouble() * 2 - 1 - lp);
                    // A noise burst decaying at rate 60 plus a 1150 Hz ring decaying at rate 30,
                    // both at full level at the strike.
                    d[start + i] += (lp * Mathf.Exp(-t * 60f) + Mathf.Sin(2 * Mathf.PI * 1150 * t) * Mathf.Exp(-t * 30f) * 0.5f) * 0.7f;   // Hammer auf Metall
                }
            }
            // Nagler: kurze Schussfolge
            for (int i = (int)(2.1f * Rate); i < (int)(2.7f * Rate); i++)
            {
                float t = i / (float)Rate;
                // A 24 Hz gate switching between full and 0.2 level produces the rattling bursts.
                float gate = Mathf.Sin(2 * Mathf.PI * 24 * t) > 0 ? 1f : 0.2f;
                // The two Min factors ramp the noise in over 50 ms after 2.1 s and out over 50 ms
                // before 2.7 s; at t = 2.12 the ramp is 0.4.
                d[i] += ((float)rng.NextDouble() * 2 - 1) * 0.25f * gate * Mathf.Min(1f, (t - 2.1f) * 20) * Mathf.Min(1f, (2.7f - t) * 20);
            }
            return d;
        });

        /// <summary>PKW-Hupe.</summary>
        public static AudioClip Horn => Get("Hupe", () => Shot(0.45f, t =>
        {
            float s = 0;
            // Two base tones of 420 and 525 Hz, each built from odd harmonics 1, 3, 5 and 7
            // weighted 1/k, which gives a roughly square timbre.
            foreach (float f in new[] { 420f, 525f })
                for (int k = 1; k <= 7; k += 2) s += Mathf.Sin(2 * Mathf.PI * f * k * t) / k;    // ungerade Obertoene
            // Rises over 10 ms and falls to zero over the last 50 ms before 0.45 s.
            return s * 0.35f * Envelope(t, 0.01f, 0.45f, 0.05f);
        }));

        /// <summary>Schiffshorn – tief und lang.</summary>
        public static AudioClip ShipHorn => Get("Schiffshorn", () => Shot(2.2f, t =>
        {
            float s = 0;
            // Harmonics 1 to 6 of 98 and 123 Hz fall off with 1/(0.6k²), so upper partials drop
            // quickly and the tone stays dark.
            foreach (float f in new[] { 98f, 123f })
                for (int k = 1; k <= 6; k++) s += Mathf.Sin(2 * Mathf.PI * f * k * t) / (k * k * 0.6f);
            return s * 0.3f * Envelope(t, 0.15f, 2.2f, 0.5f);
        }));

        /// <summary>Schritt auf Asphalt (mehrere kaum unterscheidbare Varianten verhindert Looping-Muster).</summary>
        public static AudioClip Footstep(int variant) => Get("Schritt" + variant, () =>
        {
            // Seed and pitch depend on the variant, so each variant is reproducible but slightly
            // different; variant 2 thumps at 87 Hz (75 × 1.16).
            var rng = new System.Random(40 + variant); float lp = 0;
            float pitch = 1f + variant * 0.08f;
            return Shot(0.12f, t =>
            {
                // lp lives in the enclosing generator and changes on each call, which relies on
                // Shot calling the function once per sample in order.
                lp += 0.35f * ((float)rng.NextDouble() * 2 - 1 - lp);
                return lp * Mathf.Exp(-t * 55f) * 0.7f + Mathf.Sin(2 * Mathf.PI * 75 * pitch * t) * Mathf.Exp(-t * 40f) * 0.45f;
            });
        });

        /// <summary>UI-Klick.</summary>
        public static AudioClip Click => Get("Klick", () => Shot(0.05f, t => Mathf.Sin(2 * Mathf.PI * 1800 * t) * Mathf.Exp(-t * 120f) * 0.5f));
        /// <summary>UI-Hover.</summary>
        public static AudioClip Hover => Get("Hover", () => Shot(0.03f, t => Mathf.Sin(2 * Mathf.PI * 2600 * t) * Mathf.Exp(-t * 200f) * 0.18f));
        /// <summary>UI-Bestätigung (zweitoniges Hoch).</summary>
        public static AudioClip Confirm => Get("Bestaetigen", () => Shot(0.22f, t =>
        {
            bool second = t >= 0.08f;
            // l restarts the decay at 80 ms so the second tone begins at full level, while its
            // sine phase still uses absolute t.
            float f = second ? 990f : 660f, l = second ? t - 0.08f : t;
            return Mathf.Sin(2 * Mathf.PI * f * t) * Mathf.Exp(-l * 25f) * 0.35f;
        }));
        /// <summary>UI-Fehler (tiefer Rechteckton).</summary>
        public static AudioClip Error => Get("Fehler", () => Shot(0.18f, t => Mathf.Sign(Mathf.Sin(2 * Mathf.PI * 170 * t)) * 0.18f * Envelope(t, 0.005f, 0.18f, 0.05f)));
        /// <summary>Gebäude gebaut (dumpfer Schlag).</summary>
        public static AudioClip Build => Get("Bauen", () =>
        {
            var rng = new System.Random(8); float lp = 0;
            return Shot(0.3f, t => { lp += 0.15f * ((float)rng.NextDouble() * 2 - 1 - lp); return Mathf.Sin(2 * Mathf.PI * 85 * t) * Mathf.Exp(-t * 18f) * 0.7f + lp * Mathf.Exp(-t * 25f) * 0.8f; });
        });
        /// <summary>Gebäude abgerissen (abfallend, staubig).</summary>
        public static AudioClip Demolish => Get("Abriss", () =>
        {
            // Noise decays slowly over 0.7 s, while the product of two sines makes it flutter
            // between half and full level.
            var rng = new System.Random(9); float lp = 0;
            return Shot(0.7f, t => { lp += 0.2f * ((float)rng.NextDouble() * 2 - 1 - lp); return lp * Mathf.Exp(-t * 4f) * (0.5f + 0.5f * Mathf.Abs(Mathf.Sin(t * 37) * Mathf.Sin(t * 13))) * 1.2f; });
        });
        /// <summary>Meldung / Glockenton.</summary>
        public static AudioClip Chime => Get("Meldung", () => Shot(0.8f, t =>
            (Mathf.Sin(2 * Mathf.PI * 880 * t) + 0.5f * Mathf.Sin(2 * Mathf.PI * 2428.8f * t) * Mathf.Exp(-t * 8f) + 0.3f * Mathf.Sin(2 * Mathf.PI * 4752 * t) * Mathf.Exp(-t * 14f)) * Mathf.Exp(-t * 5f) * 0.22f * Mathf.Min(1f, t * 400f)));
        /// <summary>Fanfare (Meilenstein – aufsteigende Dreiklangsfolge).</summary>
        public static AudioClip Fanfare => Get("Fanfare", () => Shot(2.2f, t =>
        {
            float[] notes = { 523.25f, 659.25f, 783.99f, 1046.5f };
            float s = 0;
            for (int k = 0; k < notes.Length; k++)
            {
                // Notes start 0.13 s apart; because each later note starts later, the loop can
                // stop at the first note that has not begun.
                float start = k * 0.13f; if (t < start) break;
                float lt = t - start; float f = notes[k];
                float tone = Mathf.Sin(2 * Mathf.PI * f * lt) + 0.35f * Mathf.Sin(2 * Mathf.PI * f * 2 * lt) * Mathf.Exp(-lt * 6f) + 0.15f * Mathf.Sin(2 * Mathf.PI * f * 3.01f * lt) * Mathf.Exp(-lt * 10f);
                // The last note decays at rate 1.6 instead of 2.6 so it rings on; Min(1, lt·300)
                // fades each note in over about 3 ms to avoid a click.
                s += tone * Mathf.Exp(-lt * (k == notes.Length - 1 ? 1.6f : 2.6f)) * Mathf.Min(1f, lt * 300f);
            }
            return s * 0.13f;
        }));

        // ---- Bausteine ----------------------------------------------------

        static float[] Shot(float seconds, Func<float, float> f)
        {
            // The length truncates: 0.45 s gives 19845 samples.
            int n = (int)(seconds * Rate); var d = new float[n];
            for (int i = 0; i < n; i++) d[i] = f(i / (float)Rate);
            int tail = Mathf.Min(n, 220);
            // Sample n-1-i is scaled by i/tail, so the last sample becomes exactly 0 and the fade
            // covers 220 samples (about 5 ms), or the whole clip if it is shorter.
            for (int i = 0; i < tail; i++) d[n - 1 - i] *= i / (float)tail;    // Null-Durchgang vorm Ende
            return d;
        }

        /// <summary>
        /// A linear rise to 1 over attack seconds, times a linear fall that reaches 0 at length;
        /// Envelope(0.42, 0.01, 0.45, 0.05) = 1 × 0.6.
        /// </summary>
        static float Envelope(float t, float attack, float length, float release) => Mathf.Clamp01(t / attack) * Mathf.Clamp01((length - t) / release);

        static float[] NoiseLoop(float seconds, int seed, Func<System.Random, float[], float> sample)
        {
            int n = (int)(seconds * Rate);
            int overlap = Rate / 2;   // halbe Sekunde blendet das Ende in den Anfang – kein Klick an der Schleifenstelle
            // Generates overlap more samples than the loop length, so Crossfade has material to
            // blend into the start.
            var d = new float[n + overlap];
            var rng = new System.Random(seed);
            // Four-float state shared by every sample call; each generator decides what its slots
            // hold.
            var state = new float[4];
            // einschwingen lassen, dann auf eine leise Stufe normieren
            for (int i = 0; i < 2000; i++) sample(rng, state);
            for (int i = 0; i < d.Length; i++) d[i] = sample(rng, state);
            // Scales the clip so its loudest sample is 0.7, however loud the filters came out.
            Normalize(d, 0.7f);
            return Crossfade(d, n, overlap);
        }

        /// <summary>Überblendet linear das Ende (<paramref name="n"/>+overlap) in den Anfang und kappt auf n.</summary>
        private static float[] Crossfade(float[] d, int n, int overlap)
        {
            var outD = new float[n];
            Array.Copy(d, outD, n);
            for (int i = 0; i < overlap; i++)
            {
                float a = i / (float)overlap;
                // At i = 0 the start takes d[n], the sample after d[n-1], so playback wrapping
                // from the end back to the start stays continuous. By i = overlap the start is
                // purely d[i], which requires d to hold at least n + overlap samples.
                outD[i] = d[i] * a + d[n + i] * (1f - a);
            }
            return outD;
        }

        static void Normalize(float[] d, float peak)
        {
            // The small floor keeps the division finite for silent input.
            float m = 0.0001f;
            foreach (var v in d) m = Mathf.Max(m, Mathf.Abs(v));
            // The gain brings the largest absolute value to peak: a maximum of 0.35 with peak 0.7
            // gives gain 2.
            float g = peak / m;
            for (int i = 0; i < d.Length; i++) d[i] *= g;
        }
    }
}
