/*
 * Every half second the component walks the city's finished buildings and sorts each into pub,
 * disco, red-light venue or none from its definition's tags and role. It then compares the game
 * clock's hour with that venue's opening window. A venue that opens gets a child object holding a
 * point light, a neon sign and, for red-light venues, lit shop windows. A venue that closes, or
 * whose building is gone, loses that object. The parties dictionary links the refresh step to the
 * per-frame animation, which tints and pulses the light of each open venue.
 */
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Core;
using QuaveLor.Politics;
using UnityEngine;

namespace QuaveLor.World
{
    /// Das Nachtleben: Kneipen, Diskotheken und Rotlicht öffnen bei Dunkelheit,
    /// am Wochenende länger. Ist die Sperrstunde (Politik) aktiv, schließen alle
    /// Betriebe um 1 Uhr. Geöffnete Betriebe bekommen Licht und Leuchtschild;
    /// beim Schließen oder Abriss verschwinden sie wieder.
    public class NightlifeSystem : MonoBehaviour
    {
        /// <summary>
        /// Without a clock, Update returns at once, so no venue ever opens or animates.
        /// </summary>
        [SerializeField] private GameClock clock;
        /// <summary>
        /// Sign materials by venue: pink for discos, red for red-light and warm for pubs;
        /// shopWindowRed colours the red-light shop windows.
        /// </summary>
        [SerializeField] private Material neonPink, neonRed, neonWarm, shopWindowRed;

        /// <summary>
        /// One entry per currently open venue; the key is the building and the value holds the
        /// child objects spawned for it.
        /// </summary>
        private readonly Dictionary<PlacedBuilding, Party> parties = new();
        /// <summary>
        /// Scratch list that Refresh reuses so entries are removed only after the dictionary has
        /// been enumerated.
        /// </summary>
        private readonly List<PlacedBuilding> closing = new();
        private float nextCheck;

        public int ActiveParties => parties.Count;
        /// <summary>
        /// True when the clock's day index modulo 7 is 6 or 0; it lengthens pub and disco hours and
        /// raises disco and red-light intensity by a factor of 1.4.
        /// </summary>
        public bool IsWeekend => clock != null && (clock.Day % 7 == 6 || clock.Day % 7 == 0);

        private enum Venue { Keins, Kneipe, Diskothek, Rotlicht }

        /// <summary>
        /// Seed offsets the animation phase so that neighbouring venues do not flash in sync.
        /// </summary>
        private class Party
        {
            public GameObject Root;
            public Light Light;
            public Renderer Sign;
            public Venue Venue;
            public float Seed;
        }

        private void Update()
        {
            if (clock == null)
                return;
            if (Time.time >= nextCheck)
            {
                // Refresh runs twice a second, while Animate runs every frame.
                nextCheck = Time.time + 0.5f;
                Refresh();
            }
            Animate();
        }

        /// <summary>
        /// The red-light tag wins over the nightlife tag, which wins over the pub or restaurant
        /// role, so a building with both tags counts as red-light.
        /// </summary>
        private static Venue VenueOf(PlacedBuilding b)
        {
            BuildingDefinition d = b.Definition;
            if (d == null)
                return Venue.Keins;
            if ((d.tags & BuildingTag.Rotlicht) != 0)
                return Venue.Rotlicht;
            if ((d.tags & BuildingTag.Nachtleben) != 0)
                return Venue.Diskothek;
            if (d.Role == BuildingRole.Kneipe || d.Role == BuildingRole.Restaurant)
                return Venue.Kneipe;
            return Venue.Keins;
        }

        // Öffnungszeiten am Wochenende verlängert; die Sperrstunde (Politik)
        // beendet sie um 1 Uhr.
        private bool IsOpen(Venue venue, float hour)
        {
            // Opening windows wrap past midnight: a venue is open from its start hour on, or
            // before its closing hour the next morning. Without curfew a disco closes at 4 on
            // weekdays and at 6 at weekends, a pub at 1 or 3, and red-light always at 5.
            float wknd = IsWeekend ? 2f : 0f;
            bool sperr = PoliticsSystem.Instance != null &&
                         PoliticsSystem.Instance.IsActive("sperrstunde");
            // The curfew ignores the weekend bonus and closes all three venue types at 1.
            if (sperr)
            {
                switch (venue)
                {
                    case Venue.Kneipe: return hour >= 18f || hour < 1f;
                    case Venue.Diskothek: return hour >= 22f || hour < 1f;
                    case Venue.Rotlicht: return hour >= 20f || hour < 1f;
                    default: return false;
                }
            }
            switch (venue)
            {
                case Venue.Kneipe: return hour >= 18f || hour < 1f + wknd;
                case Venue.Diskothek: return hour >= 22f || hour < 4f + wknd;
                case Venue.Rotlicht: return hour >= 20f || hour < 5f;
                default: return false;
            }
        }

        private void Refresh()
        {
            // IsOpen compares this value against hours from 0 to 24.
            float hour = clock.TimeOfDay;
            foreach (PlacedBuilding b in CityStats.Buildings)
            {
                // Buildings still under construction never open.
                if (b == null || !b.IsComplete)
                    continue;
                Venue venue = VenueOf(b);
                if (venue == Venue.Keins)
                    continue;
                bool open = IsOpen(venue, hour);
                // Only changes of state act here: a venue already open keeps its objects, and a
                // venue that has to close is queued rather than removed during this loop.
                if (open && !parties.ContainsKey(b))
                    parties[b] = Open(b, venue);
                else if (!open && parties.ContainsKey(b))
                    closing.Add(b);
            }
            // Abgerissene Betriebe
            foreach (var kv in parties)
                if (kv.Key == null)
                    closing.Add(kv.Key);
            // Removal waits until this point because changing a dictionary while enumerating it
            // throws. A demolished building compares equal to null through Unity's equality
            // overload, which is how the loop above finds it.
            foreach (PlacedBuilding b in closing)
            {
                // The root is a child of the building, so for a demolished building it may already
                // be gone, and the null check then skips Destroy.
                if (parties.TryGetValue(b, out Party p) && p.Root != null)
                    Destroy(p.Root);
                parties.Remove(b);
            }
            // Clearing the list keeps the next refresh from closing the same venues again.
            closing.Clear();
        }

        // Licht und Reklame sitzen zur Straßenseite.
        private Party Open(PlacedBuilding b, Venue venue)
        {
            BuildingDefinition def = b.Definition;
            Vector2 size = def.FootprintMeters;
            // The building's local -z side is the street side, and fz is just in front of that
            // facade: a 10 m deep footprint gives fz = -(5 - 0.6) - 0.06 = -4.46.
            float fz = -(size.y * 0.5f - 0.6f) - 0.06f;     // Straßenseite
            var root = new GameObject("Nachtleben");
            // Parenting with worldPositionStays false makes every position below local to the
            // building, and the decoration is removed together with it.
            root.transform.SetParent(b.transform, false);
            // Seed lies between 0 and 10 and shifts the hue and pulse phase in Animate.
            var p = new Party { Root = root, Venue = venue, Seed = Random.value * 10f };

            var glow = new GameObject("Partylicht");
            glow.transform.SetParent(root.transform, false);
            // The light hangs 3 m up and 3 m out in front of the facade so that it lights the
            // street.
            glow.transform.localPosition = new Vector3(0f, 3f, fz - 3f);
            p.Light = glow.AddComponent<Light>();
            p.Light.type = LightType.Point;
            // Pubs light a 12 m radius and discos and red-light venues 22 m; none of these lights
            // cast shadows.
            p.Light.range = venue == Venue.Kneipe ? 12f : 22f;
            p.Light.shadows = LightShadows.None;

            Material sign = venue == Venue.Rotlicht ? neonRed :
                            venue == Venue.Diskothek ? neonPink : neonWarm;
            var plate = GameObject.CreatePrimitive(PrimitiveType.Cube);
            plate.name = "Leuchtschild";
            // The primitive's collider is removed so that the sign takes no part in physics.
            Destroy(plate.GetComponent<Collider>());
            plate.transform.SetParent(root.transform, false);
            // Sign height is three quarters of the building height, capped at 6 m: a 12 m building
            // puts it at 6 m, a 4 m one at 3 m.
            plate.transform.localPosition =
                new Vector3(0f, Mathf.Min(def.height * 0.75f, 6f), fz - 0.1f);
            // The sign spans 55% of the frontage width.
            plate.transform.localScale = new Vector3(size.x * 0.55f, 0.7f, 0.15f);
            p.Sign = plate.GetComponent<Renderer>();
            p.Sign.sharedMaterial = sign;

            if (venue == Venue.Rotlicht)
            {
                // Rote Schaufenster im Erdgeschoss, mit Figuren dahinter.
                for (int i = -1; i <= 1; i++)
                {
                    // Three windows at i = -1, 0 and 1 are centred 0.26 × width apart and are each
                    // 0.2 × width wide, so on a 10 m frontage they sit at -2.6, 0 and 2.6 m and
                    // are 2 m wide.
                    var window = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    window.name = "Schaufenster";
                    Destroy(window.GetComponent<Collider>());
                    window.transform.SetParent(root.transform, false);
                    window.transform.localPosition =
                        new Vector3(i * size.x * 0.26f, 1.5f, fz - 0.04f);
                    window.transform.localScale = new Vector3(size.x * 0.2f, 2.2f, 0.06f);
                    window.GetComponent<Renderer>().sharedMaterial = shopWindowRed;

                    if (def.windowFigurePrefab != null)
                    {
                        // Each figure stands 0.5 m behind the facade, inside the building, and is
                        // turned 180° to face the street.
                        var figure = Instantiate(def.windowFigurePrefab, root.transform);
                        figure.transform.localPosition =
                            new Vector3(i * size.x * 0.26f, 0.4f, fz + 0.5f);
                        figure.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                    }
                }
            }
            return p;
        }

        // Rotlicht pulst sanft, Diskotheken wechseln die Farben, Kneipen bleiben warm.
        private void Animate()
        {
            // Timing uses absolute game time, so each venue's pattern stays continuous from frame
            // to frame.
            float t = Time.time;
            float boost = IsWeekend ? 1.4f : 1f;
            foreach (Party p in parties.Values)
            {
                // Skips lights that were destroyed since the last refresh.
                if (p.Light == null)
                    continue;
                switch (p.Venue)
                {
                    case Venue.Diskothek:
                        // The hue runs through a full cycle every 1/0.35 ≈ 2.9 s, and Seed sets
                        // where each disco starts.
                        p.Light.color = Color.HSVToRGB(Mathf.Repeat(t * 0.35f + p.Seed, 1f), 0.9f, 1f);
                        // Intensity ranges from 3 to 5.5 before the weekend boost and flickers
                        // quickly because of the rectified sine.
                        p.Light.intensity = (3f + 2.5f * Mathf.Abs(Mathf.Sin(t * 7.8f + p.Seed))) * boost;
                        break;
                    case Venue.Rotlicht:
                        p.Light.color = new Color(1f, 0.1f, 0.15f);
                        // A slow pulse between 2.7 and 4.3 before the weekend boost.
                        p.Light.intensity = (3.5f + 0.8f * Mathf.Sin(t * 1.5f + p.Seed)) * boost;
                        break;
                    default:
                        p.Light.color = new Color(1f, 0.75f, 0.45f);
                        // Pubs keep a steady warm light with no weekend boost.
                        p.Light.intensity = 2.2f;
                        break;
                }
            }
        }
    }
}
