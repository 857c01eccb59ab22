/*
 * Spatial city sound built from a fixed pool of looping 3D voices (engines, sirens, construction
 * sites) that Assign hands out every 0.15 s to the nearest vehicles and active sites. Update then
 * fades each voice toward a volume made from the settings sliders, the listener's height above
 * ground, indoor damping and time of day. Two 2D loops, traffic roar and city murmur, scale with
 * the car count and the number of completed buildings. One shared 3D source plays horns and
 * footsteps. The horn check reads the vehicle list that the last Assign filled, so it works on
 * data up to 0.15 s old.
 */
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Core;
using QuaveLor.Player;
using QuaveLor.Traffic;
using QuaveLor.World;
using UnityEngine;

namespace QuaveLor.Audio
{
    /// <summary>
    /// Stadtgeräusche in drei Dimensionen. Statt jedem Fahrzeug eine eigene
    /// AudioSource zu geben, gibt es einen kleinen Vorrat an Stimmen, der
    /// regelmäßig neu unter die nächsten Fahrzeuge verteilt wird; die Tonhöhe
    /// folgt dem Tempo des Fahrzeugs.
    /// </summary>
    public class SoundSystem : MonoBehaviour
    {
        /// <summary>
        /// Caps how many cars can have an audible engine at once: only the nearest moving ones get
        /// a voice, the rest are covered by the roar loop.
        /// </summary>
        const int EngineVoices = 8;
        const int SirenVoices = 3;

        [SerializeField] TrafficSystem traffic;

        /// <summary>
        /// Target null means the voice is free and fades to silence. Volume is the base loudness
        /// from the look function, scaled further in Update.
        /// </summary>
        sealed class Voice
        {
            public AudioSource Source;
            public Transform Target;
            public float Volume;
        }

        readonly List<Voice> engines = new List<Voice>();
        readonly List<Voice> sirens = new List<Voice>();
        /// <summary>
        /// Reused buffer that Assign clears and refills, also read by the horn check in Update.
        /// </summary>
        readonly List<TrafficSystem.VehicleSound> vehicles = new List<TrafficSystem.VehicleSound>();
        readonly List<Voice> sites = new List<Voice>();
        const int ConstructionVoices = 3;
        AudioSource roar, city, oneShot3D;

        Transform listener;
        float nextAssign;
        /// <summary>
        /// First horn check happens no earlier than 8 s of unscaled time.
        /// </summary>
        float nextHorn = 8f;
        MayorController mayor;
        CharacterController mayorBody;
        /// <summary>
        /// Horizontal distance walked since the last step sound.
        /// </summary>
        float stride;
        int stepVariant;

        void Start()
        {
            if (traffic == null) traffic = Object.FindAnyObjectByType<TrafficSystem>();
            // Without any AudioListener in the scene no source would be heard, so one is added to
            // the main camera.
            if (Object.FindAnyObjectByType<AudioListener>() == null && Camera.main != null)
                Camera.main.gameObject.AddComponent<AudioListener>();

            for (int i = 0; i < EngineVoices; i++) engines.Add(MakeVoice("Motor", Synth.Engine, 6f, 90f));
            for (int i = 0; i < SirenVoices; i++) sirens.Add(MakeVoice("Martinshorn", Synth.Siren, 25f, 450f));
            for (int i = 0; i < ConstructionVoices; i++) sites.Add(MakeVoice("Baustelle", Synth.Construction, 10f, 160f));

            roar = Loop2D("Verkehrsrauschen", Synth.TrafficRoar);
            city = Loop2D("Stadt", Synth.CityMurmur);

            var horn = new GameObject("Einzelgeraeusche");   // Hupen und Schritte
            horn.transform.SetParent(transform, false);
            oneShot3D = horn.AddComponent<AudioSource>();
            Configure3D(oneShot3D, 8f, 160f);
        }

        Voice MakeVoice(string name, AudioClip clip, float min, float max)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var s = go.AddComponent<AudioSource>();
            s.clip = clip;
            s.loop = true;
            Configure3D(s, min, max);
            s.volume = 0f;
            s.time = Random.value * clip.length;   // nicht alle gleich laufend, Klang sonst mechanisch
            return new Voice { Source = s };
        }

        /// <summary>
        /// Linear rolloff: full volume inside min, silent beyond max.
        /// </summary>
        static void Configure3D(AudioSource s, float min, float max)
        {
            s.playOnAwake = false;
            s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = min;
            s.maxDistance = max;
            s.dopplerLevel = 0.3f;   // vorbeifahrende Autos klingen nicht "verzerrt"
        }

        AudioSource Loop2D(string name, AudioClip clip)
        {
            var s = gameObject.AddComponent<AudioSource>();
            s.clip = clip;
            s.loop = true;
            s.spatialBlend = 0f;     // Rauschen kommt von überall gleich
            s.volume = 0f;           // wird in Update eingeblendet
            s.playOnAwake = false;
            return s;
        }

        void Update()
        {
            var camera = Camera.main;
            if (camera == null) return;
            listener = camera.transform;
            var ear = listener.position;
            float ground = Roads.RoadCurve.Ground(ear);
            float height = Mathf.Max(0f, ear.y - ground);   // über dem Boden: man steht nicht mehr an der Straße

            // Je höher, desto mehr nur noch das Rauschen in der Ferne.
            float distance = 1f / (1f + height / 120f);

            float v = GameSettings.Volume("Verkehr");
            float amb = GameSettings.Volume("Umgebung");
            float sir = GameSettings.Volume("Sirenen");
            float eff = GameSettings.Volume("Effekte");
            float day = 1f - DayNightCycle.Night;
            // Im Laden oder im Haus des Bürgermeisters klingt draußen gedämpft weiter.
            float inside = (ShopVisit.Instance != null && ShopVisit.Instance.Inside)
                        || (MayorHome.Instance != null && MayorHome.Instance.Inside) ? 0.2f : 1f;

            // Sorting and matching are throttled to every 0.15 s; between runs the voices just
            // follow their targets each frame.
            if (Time.unscaledTime >= nextAssign)
            {
                nextAssign = Time.unscaledTime + 0.15f;
                Assign(ear, height);
            }

            // Example: height 120 above ground gives distance 0.5, so engines play at Lerp(0.35,
            // 1, 0.5) = 0.675 of their volume; inside a shop or the mayor's home a further factor
            // of 0.2 applies.
            foreach (var voice in engines)
            {
                float want = 0f;
                // A deactivated target keeps its voice until the next Assign but fades toward zero
                // meanwhile.
                if (voice.Target != null && voice.Target.gameObject.activeInHierarchy)
                {
                    voice.Source.transform.position = voice.Target.position;
                    want = voice.Volume * v * inside * Mathf.Lerp(0.35f, 1f, distance);
                }
                Fade(voice.Source, want, 2.5f);
            }
            foreach (var voice in sirens)
            {
                if (voice.Target != null && voice.Target.gameObject.activeInHierarchy)
                    voice.Source.transform.position = voice.Target.position;
                // Indoors sirens are only reduced to Lerp(0.5, 1, 0.2) = 0.6, so they stay clearly
                // audible.
                Fade(voice.Source, voice.Target != null ? 0.9f * sir * Mathf.Lerp(0.5f, 1f, inside) : 0f, 3f);
            }
            // Construction is multiplied by day, so it gets quieter as night rises, on top of the
            // working-hour filter in Assign.
            foreach (var voice in sites)
                Fade(voice.Source, voice.Target != null ? 0.55f * eff * inside * day : 0f, 1f);

            // Je mehr Autos unterwegs sind, desto voller das Rauschen - ab 60 Autos voll.
            float roarWant = Mathf.Clamp01((traffic != null ? traffic.CarCount : 0) / 60f)
                * v * 0.35f * Mathf.Lerp(0.6f, 1f, distance) * inside;
            // Example: 30 cars give 0.5 of the full roar before the volume, height and indoor
            // factors.
            Fade(roar, roarWant, 0.5f);

            // Stadtmurmeln wächst mit den fertigen Gebäuden und ist tagsüber lauter.
            float cityWant = Mathf.Clamp01(CityStats.Complete.Count / 120f)
                * amb * 0.3f * Mathf.Lerp(0.45f, 1f, day) * Mathf.Lerp(0.5f, 1f, distance) * inside;
            // Example: 60 completed buildings give half the murmur; 120 or more give the full
            // amount.
            Fade(city, cityWant, 0.4f);

            // Autos, die schon länger warten, hupen ab und zu.
            if (Time.unscaledTime >= nextHorn)
            {
                // The next check is scheduled even if no car honks. At most one car honks per
                // check: the first one, in nearest-first order, that has waited over 4 s within
                // 120 m.
                nextHorn = Time.unscaledTime + Random.Range(7f, 22f);
                foreach (var v2 in vehicles)
                {
                    if (v2.Waiting > 4f && Vector3.Distance(v2.Transform.position, ear) < 120f)
                    {
                        oneShot3D.transform.position = v2.Transform.position;
                        oneShot3D.PlayOneShot(Synth.Horn, 0.7f * v * inside);
                        break;
                    }
                }
            }

            Footsteps(eff);
        }

        // Die Autos, die der Hörposition am nächsten sind, bekommen eine Stimme.
        void Assign(Vector3 ear, float height)
        {
            vehicles.Clear();
            // Search radius grows with height, e.g. 200 at 40 above ground.
            if (traffic != null) traffic.CollectSounds(ear, 160f + height, vehicles);
            vehicles.Sort((x, y) => (x.Transform.position - ear).sqrMagnitude.CompareTo((y.Transform.position - ear).sqrMagnitude));

            var wanted = new List<TrafficSystem.VehicleSound>();
            // Emergency vehicles and cars at 0.5 or slower get no engine voice; because the list
            // is sorted, these are the nearest qualifying cars.
            foreach (var x in vehicles) if (!x.Emergency && x.Speed > 0.5f && wanted.Count < EngineVoices) wanted.Add(x);
            // Example: a car at 8 gets pitch 0.85 + 0.5 × 0.75 = 1.225 and volume 0.6; a truck at
            // 16 or faster gets pitch 1.35 and volume 1.
            AssignVoices(engines, wanted, v => ((v.Truck ? 0.6f : 0.85f) + Mathf.Clamp01(v.Speed / 16f) * 0.75f,
                v.Truck ? 1f : 0.6f));

            var wantedSirens = new List<TrafficSystem.VehicleSound>();
            foreach (var x in vehicles) if (x.Emergency && wantedSirens.Count < SirenVoices) wantedSirens.Add(x);
            AssignVoices(sirens, wantedSirens, v => (1f, 1f));

            // Baustellenlärm nur zur Arbeitszeit und nur in der Nähe.
            float day = GameClock.Instance != null ? GameClock.Instance.TimeOfDay : 12f;
            var here = new List<ConstructionSite>();
            // Only between 7 and 19 o'clock; without a GameClock the hour defaults to 12, so sites
            // are then always heard.
            if (day >= 7f && day < 19f)
                foreach (var cs in ConstructionSite.Active)
                    if (cs != null && (cs.transform.position - ear).sqrMagnitude < 200f * 200f) here.Add(cs);
            here.Sort((x, y) => (x.transform.position - ear).sqrMagnitude.CompareTo((y.transform.position - ear).sqrMagnitude));
            // Voice i follows the i-th closest site, so sites can swap voices when their order
            // changes; extra voices get null and fade out.
            for (int i = 0; i < sites.Count; i++)
            {
                var voice = sites[i];
                voice.Target = i < here.Count ? here[i].transform : null;
                if (voice.Target != null) voice.Source.transform.position = voice.Target.position;
            }
        }

        // Vorhandene Stimmen behalten, wenn das Auto noch da ist, bekommen aber neue
        // Werte - so springt der Motorton nicht bei jeder Zuordnung zurück auf Anfang.
        static void AssignVoices(List<Voice> voices, List<TrafficSystem.VehicleSound> wanted, System.Func<TrafficSystem.VehicleSound, (float pitch, float volume)> look)
        {
            var free = new List<Voice>();
            foreach (var voice in voices)
            {
                // Matched by Transform; matched entries are removed from wanted, so only newly
                // needed vehicles remain for the free voices.
                int found = wanted.FindIndex(w => w.Transform == voice.Target);
                if (found >= 0)
                {
                    var (pitch, volume) = look(wanted[found]);
                    // Kept voices move only 30 % toward the new pitch per assignment to avoid
                    // jumps; newly assigned voices take the pitch directly.
                    voice.Source.pitch = Mathf.Lerp(voice.Source.pitch, pitch, 0.3f);
                    voice.Volume = volume;
                    wanted.RemoveAt(found);
                }
                else free.Add(voice);
            }
            foreach (var voice in free)
            {
                // More voices than vehicles: the leftover voice is released and fades out in
                // Update.
                if (wanted.Count == 0) { voice.Target = null; continue; }
                var next = wanted[0];
                wanted.RemoveAt(0);
                voice.Target = next.Transform;
                var (pitch, volume) = look(next);
                voice.Source.pitch = pitch;
                voice.Volume = volume;
                voice.Source.transform.position = next.Transform.position;
            }
        }

        /// <summary>
        /// Volume moves at speed per second, e.g. speed 2.5 goes from 0 to 1 in 0.4 s. A source
        /// starts playing once above 0.001 and is paused at or below it, so muted pool voices do
        /// not keep running; pausing keeps the loop position.
        /// </summary>
        static void Fade(AudioSource s, float target, float speed)
        {
            if (s == null) return;
            s.volume = Mathf.MoveTowards(s.volume, target, Time.unscaledDeltaTime * speed);
            if (s.volume > 0.001f && !s.isPlaying) s.Play();
            else if (s.volume <= 0.001f && s.isPlaying) s.Pause(); // stumme Quellen pausieren
        }

        void Footsteps(float effects)
        {
            // Schritte nur, wenn der Bürgermeister geht.
            if (mayor == null)
            {
                // The lookup repeats every frame while no MayorController exists.
                mayor = Object.FindAnyObjectByType<MayorController>();
                if (mayor != null) mayorBody = mayor.GetComponent<CharacterController>();
                if (mayor == null) return;
            }
            if (mayorBody == null || !mayorBody.enabled || !mayorBody.isGrounded || !mayor.gameObject.activeInHierarchy)
                return;
            var velocity = mayorBody.velocity;
            velocity.y = 0f;
            float speed = velocity.magnitude;
            // Standing still resets stride, so the first step after starting needs a full stride.
            if (speed < 0.4f) { stride = 0f; return; }
            stride += speed * Time.deltaTime;
            // Example: walking at 2 uses a stride of 0.78, so a step sounds about every 0.39 s;
            // above 3.5 the stride is 1.25 and the step is louder.
            float step = speed > 3.5f ? 1.25f : 0.78f;
            if (stride < step) return;
            stride = 0f;
            // Advances by 1 or 2 within 0..3, so the same footstep sample never plays twice in a
            // row.
            stepVariant = (stepVariant + 1 + Random.Range(0, 2)) % 4;
            oneShot3D.transform.position = mayor.transform.position;
            // Each step gets a random pitch of up to ±8 %, and the pitch is set back to 1 right
            // after the call.
            oneShot3D.pitch = Random.Range(0.92f, 1.08f);
            oneShot3D.PlayOneShot(Synth.Footstep(stepVariant), (speed > 3.5f ? 0.8f : 0.55f) * effects);
            oneShot3D.pitch = 1f;
        }
    }
}
