using System;
using System.Collections.Generic;
using UnityEngine;
using QuaveLor.Core;

namespace QuaveLor.Building
{
    /// <summary>
    /// Verzeichnis aller platzierten Gebäude und die Summen der Stadt. PlacedBuilding meldet sich
    /// in OnEnable an und in OnDisable ab; Änderungen an Definition und Fertigstellung melden sich
    /// über NotifyChanged. Changed feuert gesammelt einmal je Bild (oder sofort mit Flush), damit
    /// hunderte Anmeldungen beim Stadtaufbau nicht jedes System hundertfach neu rechnen lassen.
    /// </summary>
    public static class CityStats
    {
        private static readonly List<PlacedBuilding> buildings = new List<PlacedBuilding>();
        private static readonly HashSet<PlacedBuilding> registered = new HashSet<PlacedBuilding>();

        // Abgeleitete Listen und Summen; neu aufgebaut, sobald etwas sich geändert hat. Jede
        // Auffrischung legt neue Listen an, so stört sie keine Schleife über die alten.
        private static List<PlacedBuilding> complete = new List<PlacedBuilding>();
        private static List<PlacedBuilding> homes = new List<PlacedBuilding>();
        private static Dictionary<BuildingRole, List<PlacedBuilding>> byRole = new Dictionary<BuildingRole, List<PlacedBuilding>>();
        private static Dictionary<BuildCategory, List<PlacedBuilding>> byCategory = new Dictionary<BuildCategory, List<PlacedBuilding>>();
        private static readonly List<PlacedBuilding> none = new List<PlacedBuilding>();
        private static int population, jobs, commercialJobs, industrialJobs, upkeep;

        private static bool dirty = true;   // Listen und Summen veraltet
        private static bool pending;        // Changed steht noch aus
        private static Relay relay;

        /// <summary>Etwas an den Gebäuden der Stadt hat sich geändert (gesammelt je Bild).</summary>
        public static event Action Changed;

        /// <summary>Alle angemeldeten Gebäude, auch Baustellen.</summary>
        public static List<PlacedBuilding> Buildings => buildings;

        /// <summary>Fertig gebaute Gebäude.</summary>
        public static List<PlacedBuilding> Complete { get { Refresh(); return complete; } }

        /// <summary>Fertige Gebäude mit Wohnungen.</summary>
        public static List<PlacedBuilding> Homes { get { Refresh(); return homes; } }

        /// <summary>Einwohner: Wohnplätze der fertigen Gebäude.</summary>
        public static int Population { get { Refresh(); return population; } }

        /// <summary>Arbeitsplätze der fertigen Gebäude.</summary>
        public static int Jobs { get { Refresh(); return jobs; } }

        /// <summary>Arbeitsplätze der fertigen Gewerbebauten.</summary>
        public static int CommercialJobs { get { Refresh(); return commercialJobs; } }

        /// <summary>Arbeitsplätze der fertigen Industriebauten.</summary>
        public static int IndustrialJobs { get { Refresh(); return industrialJobs; } }

        /// <summary>Laufende Kosten pro Monat aller Gebäude, Baustellen eingeschlossen.</summary>
        public static int Upkeep { get { Refresh(); return upkeep; } }

        public static void Register(PlacedBuilding b)
        {
            if (b == null || !registered.Add(b)) return;
            buildings.Add(b);
            NotifyChanged();
        }

        public static void Unregister(PlacedBuilding b)
        {
            if (b is null || !registered.Remove(b)) return;
            buildings.Remove(b);
            NotifyChanged();
        }

        /// <summary>Merkt eine Änderung vor; Changed folgt am Ende des Bildes oder mit Flush.</summary>
        public static void NotifyChanged()
        {
            dirty = true;
            pending = true;
            if (relay == null)
            {
                var go = new GameObject("Stadtstatistik") { hideFlags = HideFlags.HideInHierarchy };
                UnityEngine.Object.DontDestroyOnLoad(go);
                relay = go.AddComponent<Relay>();
            }
        }

        /// <summary>Rechnet sofort neu und meldet eine ausstehende Änderung jetzt.</summary>
        public static void Flush()
        {
            Refresh();
            if (!pending) return;
            // Cleared before the call, so a listener that reports a change again schedules a new
            // round instead of looping here.
            pending = false;
            Changed?.Invoke();
        }

        /// <summary>Fertige Gebäude dieser Rolle.</summary>
        public static List<PlacedBuilding> WithRole(BuildingRole role)
        {
            Refresh();
            return byRole.TryGetValue(role, out var list) ? list : none;
        }

        /// <summary>Fertige Gebäude dieser Kategorie.</summary>
        public static List<PlacedBuilding> InCategory(BuildCategory category)
        {
            Refresh();
            return byCategory.TryGetValue(category, out var list) ? list : none;
        }

        /// <summary>Das erste fertige Gebäude dieser Rolle oder null.</summary>
        public static PlacedBuilding First(BuildingRole role)
        {
            foreach (var b in WithRole(role))
                if (b != null) return b;
            return null;
        }

        /// <summary>Das nächste fertige Gebäude dieser Rolle höchstens <paramref name="maxDistance"/> entfernt (in der Ebene).</summary>
        public static PlacedBuilding Nearest(BuildingRole role, Vector3 position, float maxDistance)
        {
            PlacedBuilding best = null;
            // float.MaxValue squared is infinity, so an unlimited search still compares correctly.
            float bestSq = maxDistance * maxDistance;
            foreach (var b in WithRole(role))
            {
                if (b == null) continue;
                float sq = FlatSq(b.transform.position, position);
                if (sq > bestSq) continue;
                bestSq = sq;
                best = b;
            }
            return best;
        }

        /// <summary>Füllt <paramref name="result"/> mit allen Gebäuden (auch Baustellen) im Umkreis.</summary>
        public static void Within(Vector3 position, float radius, List<PlacedBuilding> result)
        {
            result.Clear();
            float sq = radius * radius;
            foreach (var b in buildings)
                if (b != null && FlatSq(b.transform.position, position) <= sq) result.Add(b);
        }

        /// <summary>Steht irgendein Gebäude (auch eine Baustelle) im Umkreis?</summary>
        public static bool AnyWithin(Vector3 position, float radius)
        {
            float sq = radius * radius;
            foreach (var b in buildings)
                if (b != null && FlatSq(b.transform.position, position) <= sq) return true;
            return false;
        }

        /// <summary>Darf dieses Gebäude schon gebaut werden (Freischaltung nach Einwohnern)?</summary>
        public static bool IsUnlocked(BuildingDefinition def) => UnlockManager.IsUnlocked(def);

        private static float FlatSq(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return dx * dx + dz * dz;
        }

        private static void Refresh()
        {
            if (!dirty) return;
            dirty = false;
            var doneList = new List<PlacedBuilding>();
            var homeList = new List<PlacedBuilding>();
            var roles = new Dictionary<BuildingRole, List<PlacedBuilding>>();
            var categories = new Dictionary<BuildCategory, List<PlacedBuilding>>();
            int pop = 0, work = 0, commerce = 0, industry = 0, cost = 0;
            foreach (var b in buildings)
            {
                if (b == null) continue;
                var d = b.Definition;
                if (d == null) continue;
                // Upkeep runs from the first day on site; residents and jobs only count once the
                // building is finished.
                cost += d.upkeep;
                if (!b.IsComplete) continue;
                doneList.Add(b);
                pop += d.residents;
                work += d.jobs;
                if (d.category == BuildCategory.Gewerbe) commerce += d.jobs;
                else if (d.category == BuildCategory.Industrie) industry += d.jobs;
                if (d.residents > 0) homeList.Add(b);
                if (!roles.TryGetValue(d.Role, out var r)) roles[d.Role] = r = new List<PlacedBuilding>();
                r.Add(b);
                if (!categories.TryGetValue(d.category, out var c)) categories[d.category] = c = new List<PlacedBuilding>();
                c.Add(b);
            }
            complete = doneList;
            homes = homeList;
            byRole = roles;
            byCategory = categories;
            population = pop;
            jobs = work;
            commercialJobs = commerce;
            industrialJobs = industry;
            upkeep = cost;
        }

        /// <summary>Meldet die gesammelten Änderungen einmal je Bild.</summary>
        private sealed class Relay : MonoBehaviour
        {
            void LateUpdate()
            {
                if (pending) Flush();
            }
        }
    }
}
