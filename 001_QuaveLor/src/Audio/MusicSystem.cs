using System.Threading.Tasks;
using QuaveLor.Core;
using QuaveLor.World;
using UnityEngine;

namespace QuaveLor.Audio
{
    /// <summary>
    /// Komponiert die Stadtmusik beim Start selbst: die Stücke werden im
    /// Hintergrund als PCM-Daten erzeugt. Jedes Stück klingt ruhig: lange
    /// Pad-Akkorde, ein tiefer Bass, ein locker gespielter Satz aus den
    /// Akkordtönen und Hall - für eine Stadt, kein Schlachtfeld.
    /// Tagsüber ein helleres Stück, abends ein ruhigeres, nachts ein weiches.
    /// Dazwischen Stille, damit es sich nicht wiederholt.
    /// </summary>
    public class MusicSystem : MonoBehaviour
    {
        /// <summary>
        /// Sample rate of every composed clip; Compose, AddNote, AddPad and the clip created in
        /// Update all rely on this one value, so changing it keeps them in step.
        /// </summary>
        const int Rate = 32000;

        /// <summary>
        /// One piece's recipe; Seed fixes the random choices, so the same piece sounds identical on
        /// every start.
        /// </summary>
        sealed class Piece
        {
            public string Name;
            public int Root;                  // Grundton (MIDI)
            /// <summary>
            /// Each chord needs at least one tone, since index 0 becomes the bass note.
            /// </summary>
            public int[][] Chords;            // Halbtonabstände ab dem Grundton
            public float Bpm;
            public float Density;             // wie oft eine Note spielt
            public int Seed;
        }

        // Völlig andere Stücke, nicht transponierte Abstufungen: andere
        // Tonart, anderes Tempo, andere Melodie.
        static readonly Piece[] Pieces =
        {
            new Piece { Name = "Tag", Root = 60, Bpm = 76, Density = 0.9f, Seed = 1,          // C-Dur
                Chords = new[] {
                    new[] {0, 4, 7, 11}, new[] {7, 11, 14, 17}, new[] {9, 12, 16, 19}, new[] {5, 9, 12, 16} } },
            new Piece { Name = "Abend", Root = 57, Bpm = 66, Density = 0.75f, Seed = 2,       // A-Moll
                Chords = new[] {
                    new[] {0, 3, 7, 10}, new[] {5, 8, 12, 15}, new[] {-2, 2, 5, 9}, new[] {3, 7, 10, 14} } },
            new Piece { Name = "Nacht", Root = 53, Bpm = 56, Density = 0.55f, Seed = 3,       // F-Dur
                Chords = new[] {
                    new[] {0, 4, 7, 11, 14}, new[] {2, 5, 9, 12}, new[] {-3, 0, 4, 7}, new[] {-5, -1, 2, 5} } }
        };

        /// <summary>
        /// Index p of clips and tasks always belongs to Pieces[p]; the time-of-day choice in Update
        /// reads indices 0, 1 and 2 directly.
        /// </summary>
        readonly AudioClip[] clips = new AudioClip[Pieces.Length];
        readonly Task<float[]>[] tasks = new Task<float[]>[Pieces.Length];
        AudioSource sourceA, sourceB;
        float nextStart = 6f;
        int current = -1;

        void Start()
        {
            sourceA = MakeSource();
            sourceB = MakeSource();
            for (int p = 0; p < Pieces.Length; p++)
            {
                var piece = Pieces[p];
                // The local copy gives each lambda its own piece instead of sharing the loop
                // variable.
                tasks[p] = Task.Run(() => Compose(piece));  // im Hintergrund komponieren
            }
        }

        AudioSource MakeSource()
        {
            var s = gameObject.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.spatialBlend = 0f;       // Musik ohne Raumposition
            s.volume = 0f;             // wird in Update eingeblendet
            s.loop = false;
            return s;
        }

        void Update()
        {
            for (int t = 0; t < tasks.Length; t++)
            {
                // A finished task is set to null after it is handled, so each clip is built only
                // once and a faulted task is dropped without a clip.
                if (tasks[t] == null || !tasks[t].IsCompleted) continue;
                if (tasks[t].Status == TaskStatus.RanToCompletion)
                {
                    var data = tasks[t].Result;
                    // AudioClip.Create and SetData must run on the main thread, so the background
                    // task only returns raw samples.
                    var clip = AudioClip.Create($"Musik {Pieces[t].Name}", data.Length, 1, Rate, false);
                    clip.SetData(data, 0);
                    clips[t] = clip;
                }
                tasks[t] = null;
            }

            float musicVolume = GameSettings.Volume("Musik") * 0.55f;
            // Only sourceA is ever started below, so sourceB stays silent and cur is in practice
            // sourceA or null.
            var cur = sourceA.isPlaying ? sourceA : (sourceB.isPlaying ? sourceB : null);
            if (cur != null)
            {
                // Gegen Ende ausklingen.
                float left = cur.clip.length - cur.time;
                // Fades in at 0.25 per second toward the music volume and fades out once fewer
                // than 4 seconds remain; with a target of 0.55 the fade-in takes about 2.2
                // seconds.
                cur.volume = Mathf.MoveTowards(cur.volume, left < 4f ? 0f : musicVolume, Time.unscaledDeltaTime * 0.25f);
                // No new piece starts while one is still playing, so pieces never overlap.
                return;
            }
            // The first piece waits 6 seconds; later waits are set when a piece starts.
            if (Time.unscaledTime < nextStart) return;

            // Die Tageszeit wählt das Stück: Tag, Abend oder Nacht.
            float night = DayNightCycle.Night;
            // Night above 0.7 picks the night piece, above 0.25 the evening piece, and otherwise
            // the day piece.
            int want = night > 0.7f ? 2 : night > 0.25f ? 1 : 0;
            // Repeating the same piece gives a 40 percent chance of moving to the next piece, but
            // only if that clip is already built.
            if (want == current && clips[(want + 1) % clips.Length] != null && Random.value < 0.4f)
                want = (want + 1) % clips.Length;   // manchmal ein ganz anderes, nicht nur das Tageszeitbild

            // Until the chosen clip is composed, nothing plays and the check runs again next
            // frame.
            if (clips[want] == null) return;
            current = want;
            var s = sourceA;
            s.clip = clips[want];
            s.volume = 0f;
            s.Play();
            // The pause of 20 to 60 seconds counts from the start, so the gap after the piece ends
            // is just that random part.
            nextStart = Time.unscaledTime + clips[want].length + Random.Range(20f, 60f);
        }

        // ---------------------------------------------------------------------
        // Komponist.
        // ---------------------------------------------------------------------

        static float MidiToHz(int note) => 440f * Mathf.Pow(2f, (note - 69) / 12f);

        static float[] Compose(Piece p)
        {
            var rnd = new System.Random(p.Seed);
            float beat = 60f / p.Bpm;
            int bars = 16;
            // Sixteen bars of four beats plus 4 seconds for the tails; at 76 BPM that is about
            // 54.5 seconds, roughly 1.74 million samples.
            float[] s = new float[(int)((bars * 4 * beat + 4f) * Rate)];

            for (int chord = 0; chord < bars; chord++)
            {
                var ch = p.Chords[chord % p.Chords.Length];
                float t0 = chord * 4 * beat;
                // Bass two octaves below the root plus the chord's first interval, so a chord with
                // a negative first interval also lowers the bass.
                AddNote(s, MidiToHz(p.Root + ch[0] - 24), t0, beat * 3.8f, 0.32f, 1.6f);
                foreach (int tone in ch) AddPad(s, MidiToHz(p.Root + tone - 12), t0, beat * 4f, 0.035f);

                // Locker gespielter Satz aus den Akkordtönen: erster Schlag wandert
                // durch die Stimmen, manchmal kommt die obere Oktave dazu; jede
                // zweite Achtel leiser - das Ticken entsteht daraus, ohne ein
                // einziger Schlagzeugton zu sein.
                int slots = 8;   // Achtel im Takt
                for (int i = 0; i < slots; i++)
                {
                    if (rnd.NextDouble() > p.Density) continue;
                    // The first four eighths climb through the voices and the last four go back
                    // down; the modulo keeps the index valid for four- and five-note chords.
                    int idx = i < 4 ? i % ch.Length : (7 - i) % ch.Length;
                    int up = i >= 4 && rnd.NextDouble() < 0.5 ? 12 : 0;
                    // Up to 12 ms of random delay, so the notes do not land exactly on the grid.
                    float at = t0 + i * beat * 0.5f + (float)(rnd.NextDouble() * 0.012);
                    float vel = 0.16f + (float)rnd.NextDouble() * 0.06f - (i % 2 == 1 ? 0.03f : 0f);
                    AddNote(s, MidiToHz(p.Root + ch[idx] + up), at, beat * 2.5f, vel, 1f);
                }

                // Hin und wieder eine höhere Antwort aus den Akkordtönen.
                if (chord % 2 == 1 && rnd.NextDouble() < 0.7)
                    AddNote(s, MidiToHz(p.Root + ch[rnd.Next(ch.Length)] + 12), t0 + beat * 2f, beat * 3f, 0.14f, 1f);
            }

            return Reverb(s);
        }

        // Ein Sinus mit leicht abklingenden Obertönen und weichem Anriss und
        // Ausklingen - sanfte Glocke oder sanft gezupft, kein einzelner Klang,
        // der als Welle aus dem Lautsprecher kommt.
        static void AddNote(float[] s, float freq, float start, float duration, float velocity, float decayScale)
        {
            int from = (int)(start * Rate);
            // Each note gets 1.5 seconds of extra tail and is cut off at the end of the buffer
            // rather than written past it.
            int n = Mathf.Min((int)((duration + 1.5f) * Rate), s.Length - from);
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float val = 0f;
                for (int k = 1; k <= 6; k++)
                {
                    float kf = freq * k * (1f + 0.0005f * k * k);   // leicht gedehnte Obertöne wie bei einer Saite
                    val += Mathf.Sin(2f * Mathf.PI * kf * t)
                           * Mathf.Exp(-t * (1.1f + k * 0.7f) / decayScale)
                           / Mathf.Pow(k, 1.4f);
                }
                float attack = Mathf.Min(1f, t * 250f);     // ~4ms Anstieg
                // After the held length the note fades with e^-6 per second, so it is almost
                // silent by the end of the 1.5-second tail.
                float release = t > duration ? Mathf.Exp(-(t - duration) * 6f) : 1f;
                s[from + i] += val * velocity * attack * release;
            }
        }

        // Ein einzelner weicher Ton, in den der Akkord hineingleitet - kein
        // Rechteck, kein Sägezahn, ein leicht verstimmtes Paar.
        static void AddPad(float[] s, float freq, float start, float duration, float amp)
        {
            int from = (int)(start * Rate);
            // The pad has no tail: its sine envelope already reaches zero at the end of its
            // duration.
            int n = Mathf.Min((int)(duration * Rate), s.Length - from);
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float env = Mathf.Sin(Mathf.PI * t / duration);   // langsam an, langsam aus
                float val = Mathf.Sin(2f * Mathf.PI * freq * t)
                          + 0.3f * Mathf.Sin(2f * Mathf.PI * freq * 2.003f * t);
                s[from + i] += val * env * amp;
            }
        }

        // Vier Kammfilter-Schleifen und zwei Allpass-Stufen - klingt nach
        // Zimmer, nicht nach Echokammer.
        static float[] Reverb(float[] dry)
        {
            // The comb lengths differ so their echoes do not line up; in samples at 32 kHz, 1557
            // is about 49 ms.
            int[] combs = { 1557, 1617, 1491, 1422 };
            int[] allpass = { 225, 556 };
            float[] wet = new float[dry.Length];
            foreach (int len in combs)
            {
                var buf = new float[len];
                int idx = 0;
                float prev = 0f;
                for (int i = 0; i < dry.Length; i++)
                {
                    float outp = buf[idx];
                    // One-pole low-pass inside the feedback loop, so higher frequencies die away
                    // sooner.
                    prev = outp * 0.7f + prev * 0.3f;   // sanfteres Ausklingen
                    // Total loop gain stays below 1 (0.78 feedback), so the echoes keep fading and
                    // never build up.
                    buf[idx] = dry[i] + prev * 0.78f;
                    idx = (idx + 1) % len;
                    wet[i] += outp * 0.25f;
                }
            }
            foreach (int len in allpass)
            {
                var buf = new float[len];
                int idx = 0;
                for (int i = 0; i < wet.Length; i++)
                {
                    float inp = wet[i];
                    float outp = buf[idx] - inp * 0.5f;
                    buf[idx] = inp + buf[idx] * 0.5f;
                    idx = (idx + 1) % len;
                    wet[i] = outp;
                }
            }
            var mix = new float[dry.Length];
            // The small starting peak keeps the gain finite when the buffer is silent.
            float peak = 0.001f;
            for (int i = 0; i < mix.Length; i++)
            {
                mix[i] = dry[i] * 0.75f + wet[i] * 0.35f;
                peak = Mathf.Max(peak, Mathf.Abs(mix[i]));
            }
            // Normalises so the loudest sample reaches 0.8, whatever the piece's raw level.
            float gain = 0.8f / peak;   // nie an die Decke
            for (int i = 0; i < mix.Length; i++) mix[i] *= gain;
            return mix;
        }
    }
}
