/*
 * Plays interface sounds through one lazily created, scene-persistent 2D AudioSource and attaches
 * click and hover sounds to a UI Toolkit tree. Hook registers callbacks on a root element. Each
 * callback maps the event target to its nearest button-like ancestor through ButtonOf and then
 * calls Play with a Synth clip. The hover state sits in static fields shared by every hooked root,
 * so the repeat suppression and throttling apply across all of them. The rest of the file declares
 * enums, flag sets, small structs and interfaces used by the program's other namespaces.
 */
using QuaveLor.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuaveLor.Audio
{
    public static class UiSound {
        /// <summary>
        /// Created on first use by Source and reused for every interface sound.
        /// </summary>
        static AudioSource source;
        static VisualElement lastHover;
        static float lastHoverTime;

        static AudioSource Source
        {
            get
            {
                if (source != null) return source;
                // The object is hidden from the hierarchy and kept across scene loads, so one
                // source serves the whole session.
                var go = new GameObject("Oberflaechen-Sounds") { hideFlags = HideFlags.HideInHierarchy };
                Object.DontDestroyOnLoad(go);
                source = go.AddComponent<AudioSource>();
                source.playOnAwake = false;
                // A spatial blend of 0 plays the sound as 2D, regardless of listener position.
                source.spatialBlend = 0f;
                // Keeps interface sounds audible while AudioListener.pause is set.
                source.ignoreListenerPause = true;
                return source;
            }
        }

        public static void Play(UnityEngine.AudioClip clip, float volume = 1f)
        {
            // Outside play mode nothing plays, so no source object is created in the editor.
            if (clip == null || !Application.isPlaying) return;
            // PlayOneShot lets overlapping sounds play together on the single source; the volume
            // is multiplied by the value GameSettings returns for "Oberfläche".
            Source.PlayOneShot(clip, volume * GameSettings.Volume("Oberfläche"));
        }

        public static void Hook(UnityEngine.UIElements.VisualElement root)
        {
            // The "ds-sound" class marks a root as hooked, so calling Hook again on the same root
            // does not register the callbacks twice.
            if (root == null || root.ClassListContains("ds-sound")) return;
            root.AddToClassList("ds-sound");
            // TrickleDown registration lets the root see events for every descendant on their way
            // down, before the target handles them.
            root.RegisterCallback<ClickEvent>(e =>
            {
                // Clicks outside any button stay silent, and a click on a label inside a button
                // counts as a click on that button.
                if (ButtonOf(e.target as VisualElement) != null) Play(Synth.Click, 0.8f);
            }, TrickleDown.TrickleDown);
            root.RegisterCallback<PointerOverEvent>(e =>
            {
                var button = ButtonOf(e.target as VisualElement);
                // Skips the sound when the pointer moves between child elements of the same button
                // and allows at most one hover sound per 50 ms; unscaled time keeps this working
                // when game time is paused or scaled.
                if (button == null || button == lastHover || Time.unscaledTime - lastHoverTime < 0.05f) return;
                lastHover = button;
                lastHoverTime = Time.unscaledTime;
                Play(Synth.Hover, 0.6f);
            }, TrickleDown.TrickleDown);
            // Clearing lastHover when the pointer leaves the root lets the same button sound again
            // on the next entry.
            root.RegisterCallback<PointerLeaveEvent>(_ => lastHover = null, TrickleDown.NoTrickleDown);
        }

        /// <summary>
        /// Walks up from the element itself and returns the first Button, Toggle or element with
        /// the "ds-btn" class, or null if no ancestor matches.
        /// </summary>
        static VisualElement ButtonOf(VisualElement e)
        {
            for (; e != null; e = e.parent)
                if (e is Button || e is Toggle || e.ClassListContains("ds-btn")) return e;
            return null;
        }
    }
}

namespace QuaveLor.Building {
    public enum BuildCategory { Verkehr, Wohnen, Gewerbe, Industrie, Versorgung, Dienste, Bildung, Religion, Freizeit, Parks, Landwirtschaft, Nahverkehr }
    public enum BuildingKind { Building, Road, Park, Plaza, Farm, Pasture, Field, Zoo }
    public enum BuildingRole { Keine, Rathaus, Polizeiwache, Feuerwache, Krankenhaus, Arztpraxis, Hebammenhaus, Gefaengnis, Kita, Gymnasium, Universitaet, Kneipe, Restaurant, Moebelhaus, Maklerbuero, Bankfiliale, Bankenturm, Strassenmeisterei, Stadtreinigung, Ordnungsamt, Finanzamt, Bauamt, Jobcenter, Abschleppdienst, UBahnStation, SBahnStation, Bahnhof, Gueterbahnhof, Flughafen, Kraftwerk, Gaskraftwerk, Windkraftanlage, Solarpark, Umspannwerk, Abwasserauslass, Klaerwerk, Funkmast, Glasfaserknoten, Rechenzentrum, Parkplatz, Parkhaus, Containerhafen, Faehrhafen, Fischereihafen, Theater, Museum, Bibliothek, Forschungsinstitut, Forstbetrieb, Steinbruch, Saegewerk, Moebelfabrik, Betonwerk, Lebensmittelfabrik, Batteriespeicher, Pumpspeicherwerk }
    /// <summary>
    /// Bit flags, so one value can combine several tags with |; None is the empty set.
    /// </summary>
    [System.Flags] public enum BuildingTag { None = 0, Wohnen = 1 << 0, Gewerbe = 1 << 1, Industrie = 1 << 2, Schwerindustrie = 1 << 3, Bildung = 1 << 4, Religion = 1 << 5, Gesundheit = 1 << 6, Nachtleben = 1 << 7, Rotlicht = 1 << 8, Versorgungsanlage = 1 << 9, Gefaengnis = 1 << 10 }
    public enum ConditionState { Neu, Gut, Abgenutzt, Beschaedigt, StarkBeschaedigt, Ruine }
    public enum Density { Keine, Leicht, Mittel, Stark }
    public enum RoadShape { Gerade, Kurve, TKreuzung, Kreuzung, Ende }
}

namespace QuaveLor.Citizens {
    /// <summary>Tagesablauf.</summary>
    public enum Activity { Zuhause, Schlafen, Arbeit, Schule, Freizeit, Nachtleben, Gottesdienst, Krankenhaus, Urlaub }
    /// <summary>Abschluss.</summary>
    public enum Education { Ohne, Ausbildung, Abitur, Studium }
    /// <summary>Lebensphase.</summary>
    public enum LifeStage { Kleinkind, Kitakind, Schulkind, Student, Erwachsener, Rentner }
    public enum NeedKind { Wohnen, Arbeit, Bildung, Gesundheit, Sicherheit, Freizeit, Versorgung }
    /// <summary>Charakterzug.</summary>
    public enum Personality { Freundlich, Grantig, Gespraechig, Schuechtern }
    public enum Relationship { Ledig, Partnerschaft, Verheiratet, Geschieden, Verwitwet }
    public enum Vehicle { Keins, Motorrad, Auto }
    /// <summary>
    /// Serializable so Unity's serializer stores both fields; the date is kept as a string.
    /// </summary>
    [System.Serializable] public struct LifeEvent { public string date; public string text; }
}

namespace QuaveLor.Core {
    public interface ITickable { void Tick(float dt); }
    public enum ColorBlindMode { Aus, Protanopie, Deuteranopie, Tritanopie, Graustufen }
    public enum Currency { Euro, Dollar, Pfund, Franken, Yen }
    public enum Language { Deutsch, English }
    public enum ViewMode { Build, Walk }    // Bauansicht / zu Fuß
    public struct SaveSlot { public string Name, SavedAt, Path; public System.DateTime Modified; }
}

namespace QuaveLor.Goods {
    public enum Ware { Holz, Stein, Bretter, Beton, Moebel, Fertiggerichte, Lebensmittel }
}

namespace QuaveLor.Player {
    public enum FurnitureKind { Bett, Sofa, Fernseher, Kuehlschrank, Herd, Spuele, Dusche, Badewanne, Tisch, Stuhl, Lampe, Regal, Pflanze, Teppich }
    public enum MayorJob { Buergermeister, Arbeitslos, Angestellt } // Tätigkeit des Bürgermeisters
}

namespace QuaveLor.Politics {
    /// <summary>
    /// Bit flags, so one value can name several citizen groups at once; None means no group.
    /// </summary>
    [System.Flags]
    public enum CitizenGroup { None = 0, Familien = 1 << 0, Senioren = 1 << 1, Junge = 1 << 2, Arbeitnehmer = 1 << 3, Arbeitslose = 1 << 4, Autofahrer = 1 << 5, Umwelt = 1 << 6, Gewerbe = 1 << 7 }
}

namespace QuaveLor.Roads {
    public enum SignalState { Rot, Gelb, Gruen }
}

namespace QuaveLor.Traffic {
    public enum IncidentKind { Unfall, Panne, Personenschaden }
    public enum TransitMode { Bus, Tram, UBahn, SBahn, Zug }
}

namespace QuaveLor.World { public enum WeatherType { Klar, Heiter, Bewoelkt, Bedeckt, Nebel, Niesel, Regen, Gewitter, Schnee, Schneesturm } }

namespace QuaveLor.World {
    public interface IRoamArea {
        bool Contains(UnityEngine.Vector3 point);      // liegt der Punkt im Gebiet?
        UnityEngine.Vector3 RandomPoint();             // ein zufälliger Punkt dort
    }
    public enum NeighborhoodType { Ghetto, Arbeiterviertel, Wohnviertel, Mittelklasse, Gehoben, Villenviertel }
}

namespace QuaveLor.Zoning {
    /// <summary>Zonenart eines Grundstücks.</summary>
    public enum ZoneKind { Keine, Wohnen, Gewerbe, Industrie }
    /// <summary>Zonenart und Dichte in einem Wert.</summary>
    public enum ZoneType : byte { Keine = 0, WohnenLeicht, WohnenMittel, WohnenStark, GewerbeLeicht, GewerbeMittel, GewerbeStark, IndustrieLeicht, IndustrieMittel, IndustrieStark }
}
