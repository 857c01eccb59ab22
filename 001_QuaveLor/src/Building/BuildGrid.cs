using UnityEngine;
using QuaveLor.Roads;

namespace QuaveLor.Building
{
    /// <summary>
    /// Boden unter dem Zeiger, Raster und freie Flächen für die Bauwerkzeuge. Eine Rasterzelle
    /// misst 4 m (wie BuildingDefinition.footprint).
    /// </summary>
    public static class BuildGrid
    {
        private const float Cell = 4f;
        private const float RayLength = 5000f;

        /// <summary>Wo der Strahl das Gelände trifft; Gebäude, Straßen und Bäume davor zählen nicht.</summary>
        public static bool RaycastGround(Ray ray, out Vector3 point)
        {
            var hits = Physics.RaycastAll(ray, RayLength, ~0, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            foreach (var h in hits)
                if (h.collider is TerrainCollider && h.distance < nearest) nearest = h.distance;
            if (nearest == float.MaxValue)
            {
                point = Vector3.zero;
                return false;
            }
            point = ray.GetPoint(nearest);
            return true;
        }

        /// <summary>Der Punkt auf Geländehöhe.</summary>
        public static Vector3 Ground(Vector3 p)
        {
            p.y = RoadCurve.Ground(p);
            return p;
        }

        /// <summary>Mitte eines Grundrisses, dessen Ränder auf den Rasterlinien liegen.</summary>
        public static Vector3 SnapCenter(Vector3 point, Vector2Int footprint)
        {
            return new Vector3(Snap(point.x, footprint.x), point.y, Snap(point.z, footprint.y));
        }

        private static float Snap(float v, int cells)
        {
            // An even cell count puts the centre on a grid line, an odd one in the middle of a
            // cell; for example 2 cells snap 5.1 to 4, 1 cell snaps it to 6.
            float offset = (cells % 2) * Cell * 0.5f;
            return Mathf.Round((v - offset) / Cell) * Cell + offset;
        }

        /// <summary>
        /// Ist die Box frei von Gebäuden, Straßen und anderen festen Hindernissen? Die Box wird
        /// 0,4 m über den Boden gehoben, damit das Gelände nicht zählt; Bäume, Figuren und
        /// bewegliche Körper stören nicht.
        /// </summary>
        public static bool IsFree(Vector3 center, Vector3 half, Quaternion rotation, Collider[] buffer)
        {
            int n = Physics.OverlapBoxNonAlloc(center + Vector3.up * (half.y + 0.4f),
                half, buffer, rotation, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var col = buffer[i];
                if (col == null || col is TerrainCollider || col is CharacterController) continue;
                var root = col.transform.parent;
                if (root != null && root.name == "Baum") continue;
                if (col.attachedRigidbody != null) continue;
                return false;
            }
            return true;
        }
    }
}
