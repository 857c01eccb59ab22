/*
 * Holds two configurable rule sets and answers whether a building or a zone cell may go at a spot.
 * Distance rules forbid a tag pair closer than a radius, checked in both directions. The gap is
 * measured between axis-aligned rectangles on the XZ plane, against every building in
 * CityStats.Buildings and, for zone tags, against zoned cells too. Zone requirements also demand
 * that every cell under a tagged building be of one zone kind. NotifyChanged raises Changed so
 * listeners such as ZoneTool can drop cached results.
 */
using System;
using System.Collections.Generic;
using QuaveLor.Building;
using UnityEngine;

namespace QuaveLor.Zoning
{
    [Serializable]
    public class DistanceRule
    {
        public string label;
        public BuildingTag subject;
        public BuildingTag other;
        public bool enabled = true;
        /// <summary>
        /// The inspector slider limits this to 10–200 m; the constructor does not clamp it.
        /// </summary>
        [Range(10, 200)] public int radius = 50;

        public DistanceRule(string label, BuildingTag subject, BuildingTag other, int radius, bool enabled = true)
        {
            this.label = label;
            this.subject = subject;
            this.other = other;
            this.radius = radius;
            this.enabled = enabled;
        }
    }

    [Serializable]
    public class ZoneRequirement
    {
        public bool enabled;
        public string label;
        public BuildingTag subject;
        public ZoneKind zone;

        public ZoneRequirement(string label, BuildingTag subject, ZoneKind zone, bool enabled)
        {
            this.label = label;
            this.subject = subject;
            this.zone = zone;
            this.enabled = enabled;
        }
    }

    public class ZoningRules : MonoBehaviour
    {
        [SerializeField] private ZoneMap zoneMap;
        [SerializeField] private List<DistanceRule> distanceRules = new List<DistanceRule>
        {
            new DistanceRule("Rotlicht – Abstand zu Schulen und Kitas", BuildingTag.Rotlicht, BuildingTag.Bildung, 120, true),
            new DistanceRule("Rotlicht – Abstand zu Gotteshäusern", BuildingTag.Rotlicht, BuildingTag.Religion, 80, true),
            new DistanceRule("Rotlicht – Abstand zu Wohngebieten", BuildingTag.Rotlicht, BuildingTag.Wohnen, 40, true),
            new DistanceRule("Diskotheken – Abstand zu Wohngebieten", BuildingTag.Nachtleben, BuildingTag.Wohnen, 40, true),
            new DistanceRule("Schwerindustrie – Abstand zu Wohngebieten", BuildingTag.Schwerindustrie, BuildingTag.Wohnen, 40, true),
            new DistanceRule("Industrie – Abstand zu Schulen und Kliniken", BuildingTag.Industrie, BuildingTag.Bildung | BuildingTag.Gesundheit, 30, true),
            new DistanceRule("Kraft- und Klärwerke – Abstand zu Wohngebieten", BuildingTag.Versorgungsanlage, BuildingTag.Wohnen, 50, true),
            new DistanceRule("Gefängnis – Abstand zu Schulen", BuildingTag.Gefaengnis, BuildingTag.Bildung, 80, false),
        };
        [SerializeField] private List<ZoneRequirement> zoneRequirements = new List<ZoneRequirement>
        {
            new ZoneRequirement("Rotlicht nur in Gewerbegebieten", BuildingTag.Rotlicht, ZoneKind.Gewerbe, true),
            new ZoneRequirement("Diskotheken nur in Gewerbegebieten", BuildingTag.Nachtleben, ZoneKind.Gewerbe, false),
        };

        public IReadOnlyList<DistanceRule> DistanceRules => distanceRules;
        public IReadOnlyList<ZoneRequirement> ZoneRequirements => zoneRequirements;
        public event Action Changed;
        public void NotifyChanged() => Changed?.Invoke();

        /// <summary>
        /// Tags that zone cells can carry through Zones.Tags; only targets sharing one of these are
        /// also searched among zone cells.
        /// </summary>
        private const BuildingTag ZoneTags = BuildingTag.Wohnen | BuildingTag.Gewerbe | BuildingTag.Industrie | BuildingTag.Schwerindustrie;
        private readonly List<ZoneCell> cellBuffer = new List<ZoneCell>();

        // Prüft, ob ein Gebäude an diesem Platz mit dieser Drehung stehen darf: beide Seiten der Abstandsregeln –
        // was herankommt und woran es heranrückt – und die Pflicht-Zonen.
        public bool CheckBuilding(BuildingDefinition def, Vector3 center, Quaternion rotation, out string reason)
        {
            // Half footprint in building space; the next lines turn it into the half extents of
            // the axis-aligned box around the rotated footprint. For example, half (5, 2) becomes
            // (2, 5) at 90° and about (4.95, 4.95) at 45°.
            var half = def.FootprintMeters * 0.5f;
            float yaw = rotation.eulerAngles.y * Mathf.Deg2Rad;
            float ca = Mathf.Abs(Mathf.Cos(yaw)), sa = Mathf.Abs(Mathf.Sin(yaw));
            var world = new Vector2(half.x * ca + half.y * sa, half.x * sa + half.y * ca);

            if (!CheckDistances(def.tags, center, world, out reason)) return false;

            foreach (var requirement in zoneRequirements)
            {
                if (!requirement.enabled) continue;
                if ((def.tags & requirement.subject) == 0) continue;

                // Uses the unrotated half together with the rotation; an empty result fails the
                // requirement, and so does a single cell of another kind.
                zoneMap.CellsUnder(center, rotation, half, cellBuffer);
                bool ok = cellBuffer.Count > 0;
                foreach (var cell in cellBuffer)
                    if (Zones.Kind(cell.Zone) != requirement.zone) ok = false;

                if (!ok) { reason = requirement.label; return false; }
            }

            reason = null;
            return true;
        }

        /// <summary>
        /// A cell is treated as an 8 × 8 m square; ZoneType.Keine has no tags, so it matches no
        /// rule and always passes.
        /// </summary>
        public bool CheckZone(ZoneType zone, Vector3 cellCenter, out string reason)
            => CheckDistances(Zones.Tags(zone), cellCenter, Vector2.one * 8f * 0.5f, out reason);

        private bool CheckDistances(BuildingTag tags, Vector3 center, Vector2 half, out string reason)
        {
            // Checked both ways: a Wohnen cell fails the heavy-industry rule when Schwerindustrie
            // lies within 40 m, just as heavy industry fails near Wohnen. The first enabled hit
            // decides, and the radius is appended to its label.
            foreach (var rule in distanceRules)
            {
                if (!rule.enabled) continue;
                bool near = ((tags & rule.subject) != 0 && IsNear(rule.other, center, half, rule.radius))
                         || ((tags & rule.other) != 0 && IsNear(rule.subject, center, half, rule.radius));
                if (near)
                {
                    reason = $"{rule.label} ({rule.radius} m)";
                    return false;
                }
            }

            reason = null;
            return true;
        }

        private bool IsNear(BuildingTag target, Vector3 center, Vector2 half, float radius)
        {
            foreach (var building in CityStats.Buildings)
            {
                if (building == null || building.Definition == null) continue;
                if ((building.Definition.tags & target) == 0) continue;

                var otherHalf = building.HalfSize;
                var otherCenter = building.transform.position;

                if (RectDistance(center, half, otherCenter, otherHalf) < radius) return true;
            }

            // Die Abstandsprüfung läuft auch für Zonen, nicht nur für Gebäude.
            if ((target & ZoneTags) != 0 && zoneMap != null)
            {
                // The search radius grows by the half diagonal plus one cell width, so cells whose
                // center lies beyond the radius but whose edge is within it are still found; for
                // radius 40 and half (4, 4) that is about 53.7 m.
                var otherHalf = Vector2.one * 8f * 0.5f;
                foreach (var cell in zoneMap.CellsNear(center, radius + half.magnitude + 8f))
                {
                    if (cell.Zone == ZoneType.Keine) continue;
                    if ((Zones.Tags(cell.Zone) & target) == 0) continue;
                    if (RectDistance(center, half, cell.Center, otherHalf) < radius) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Gap between two axis-aligned rectangles on XZ: each axis contributes only the part
        /// beyond both half widths, so overlap on both axes gives 0. Centers 20 m apart on x at the
        /// same z with half widths 4 and 4 give 12.
        /// </summary>
        private static float RectDistance(Vector3 a, Vector2 halfA, Vector3 b, Vector2 halfB)
        {
            float dx = Mathf.Max(0f, Mathf.Abs(a.x - b.x) - halfA.x - halfB.x);
            float dz = Mathf.Max(0f, Mathf.Abs(a.z - b.z) - halfA.y - halfB.y);
            return Mathf.Sqrt(dx * dx + dz * dz);
        }
    }
}
