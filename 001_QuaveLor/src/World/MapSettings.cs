/*
 * Holds the parameters for map generation: slider values, switches, a seed and a climate offset.
 * Preset hands out a copy of one of five fixed presets, so edits never change the shared array.
 * Description returns a text for each preset id and a general text for any other id.
 */
using UnityEngine;

namespace QuaveLor.World
{
    /// <summary>
    /// Karten-Regler (0–1, 0.5 = normal). Presets: Deutschland, Karibik-Insel, Alpen, Norwegen-Fjord,
    /// Toskana. Inseln/Fjorde kommen über eigene Schalter.
    /// </summary>
    [System.Serializable]
    public class MapSettings
    {
        public string id = "deutschland", name = "Deutschland";
        public int seed;
        /// <summary>
        /// Range affects only the inspector slider; code can still assign other values.
        /// </summary>
        [Range(0, 1)] public float sea = 0.5f, mountains = 0.5f, hills = 0.5f;
        public bool river = true;
        [Range(0, 1)] public float lake = 0.5f, forest = 0.5f, buildArea = 0.5f;
        public bool island, fjord;
        /// <summary>Klima-Versatz in °C (Alpen kälter, Karibik wärmer).</summary>
        public float climate;
        public bool sandy;

        /// <summary>
        /// MemberwiseClone makes a shallow copy. All fields are value types or immutable strings,
        /// so the copy is fully independent.
        /// </summary>
        public MapSettings Clone() => (MapSettings)MemberwiseClone();

        /// <summary>
        /// Fields left out of a preset keep their declared defaults. For example, Deutschland has a
        /// climate of 0 and no island.
        /// </summary>
        public static readonly MapSettings[] Presets =
        {
            new MapSettings { id = "deutschland", name = "Deutschland", seed = 0, sea = .5f, mountains = .5f, hills = .5f, river = true, lake = .5f, forest = .5f, buildArea = .5f },
            new MapSettings { id = "karibik", name = "Karibik", seed = 41, sea = .7f, island = true, mountains = .15f, hills = .35f, river = false, lake = .25f, forest = .35f, buildArea = .6f, climate = 15f, sandy = true },
            new MapSettings { id = "alpen", name = "Alpen", seed = 7, sea = 0f, mountains = 1f, hills = .8f, river = true, lake = .9f, forest = .75f, buildArea = .4f, climate = -3f },
            new MapSettings { id = "fjord", name = "Norwegen", seed = 23, sea = .55f, fjord = true, mountains = .85f, hills = .7f, river = false, lake = .2f, forest = .65f, buildArea = .4f, climate = -5f },
            new MapSettings { id = "toskana", name = "Toskana", seed = 88, sea = .35f, mountains = .2f, hills = .9f, river = true, lake = 0f, forest = .25f, buildArea = .5f, climate = 7f, sandy = true }
        };

        /// <summary>
        /// An unknown id returns a copy of the first entry, Deutschland.
        /// </summary>
        public static MapSettings Preset(string id) { foreach (var p in Presets) if (p.id == id) return p.Clone(); return Presets[0].Clone(); }

        /// <summary>
        /// Any id not listed, such as a user-made map, gets the text for a custom map.
        /// </summary>
        public static string Description(string id) => id switch
        {
            "deutschland" => "Gemäßigtes Klima, Fluss, See, Mittelgebirge im Westen und die Nordseeküste.",
            "karibik" => "Tropische Insel mit Sandstränden ringsum – warm, kein Schnee, wenig Platz.",
            "alpen" => "Hohe Gipfel, ein großer Bergsee und enge Täler. Kalte Winter.",
            "fjord" => "Ein tiefer Fjord zwischen steilen Bergen. Rau, kalt, spektakulär.",
            "toskana" => "Sanfte Hügel, Weinberge und eine warme Mittelmeerküste im Norden.",
            _ => "Eigene Karte nach deinen Reglern."
        };
    }
}
