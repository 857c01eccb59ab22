namespace QuaveLor.Roads
{
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// Quadratische Bézierkurve durch zwei Endpunkte und einen Steuerpunkt.
    /// Immer in der Form  B(t) = (1-t)²·A + 2(1-t)t·C + t²·B  für t ∈ [0,1].
    /// </summary>
    public struct RoadCurve
    {
        public Vector3 A, C, B;

        /// <summary>Überhöhung an A und B, dazwischen linear über t.</summary>
        public float ElevationA, ElevationB;

        /// <summary>Abstand zwischen Fahrbahn und Grund, nicht der Grund selbst.</summary>
        public const float SurfaceLift = 0.3f;

        public RoadCurve(Vector3 a, Vector3 c, Vector3 b, float elevationA, float elevationB)
        {
            // Control points are stored at height 0; height is applied only in Point.
            A = Flat(a);
            C = Flat(c);
            B = Flat(b);
            ElevationA = elevationA;
            ElevationB = elevationB;
        }

        public static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        /// <summary>
        /// Elevations of 0.5 or less count as ground level.
        /// </summary>
        public bool IsElevated => ElevationA > 0.5f || ElevationB > 0.5f;

        public Vector3 PointFlat(float t)
        {
            float u = 1f - t;
            return u * u * A + 2f * u * t * C + t * t * B;
        }

        public Vector3 TangentFlat(float t)
        {
            Vector3 d = 2f * (1f - t) * (C - A) + 2f * t * (B - C);
            // Where the derivative vanishes the chord direction stands in; if A and B also
            // coincide the result is the zero vector.
            return d.sqrMagnitude < 1e-6f ? (B - A).normalized : d.normalized;
        }

        /// <summary>Überhöhung an der Stelle t — zwischen den Endpunkten linear.</summary>
        public float Elevation(float t) => Mathf.Lerp(ElevationA, ElevationB, t);

        /// <summary>
        /// Mindestens der Grund; bei Überhöhung die lineare Verbindung der
        /// überhöhten Endpunkte, sofern sie über dem Grund liegt.
        /// </summary>
        public Vector3 Point(float t)
        {
            Vector3 p = PointFlat(t);
            float ground = Ground(p);
            float grade;
            if (IsElevated)
            {
                float baseA = Ground(A) + ElevationA;
                float baseB = Ground(B) + ElevationB;
                // A raised road never dips below the ground; ground 2, ends 5 and 3, at t 0.5
                // gives max(4, 2) = 4.
                grade = Mathf.Max(Mathf.Lerp(baseA, baseB, t), ground);
            }
            else
            {
                grade = ground;
            }

            p.y = grade;
            return p;
        }

        /// <summary>Bodenhöhe darunter in Weltkoordinaten oder 0 ohne Terrain.</summary>
        public static float Ground(Vector3 p)
        {
            Terrain t = Terrain.activeTerrain;
            if (t == null)
            {
                return 0f;
            }

            return t.SampleHeight(p) + t.transform.position.y;
        }

        /// <summary>
        /// Ungefähre Bogenlänge über einen Polygonzug — Grobheit genügt, kein
        /// numerisches Integral.
        /// </summary>
        public float ApproxLength(int steps = 24)
        {
            float length = 0f;
            // Measured in the plane, so slopes and elevation do not add length.
            Vector3 prev = PointFlat(0f);
            for (int i = 1; i <= steps; i++)
            {
                Vector3 cur = PointFlat(i / (float)steps);
                length += Vector3.Distance(prev, cur);
                prev = cur;
            }

            return length;
        }

        /// <summary>Kumulierte Längen an Parameterständen, in Intervallen t/steps.</summary>
        public void BuildArcTable(List<float> distances, int steps = 64)
        {
            // The table ends with steps + 1 rising entries, starting at 0 and ending at the total
            // length.
            distances.Clear();
            distances.Add(0f);
            Vector3 prev = PointFlat(0f);
            float total = 0f;
            for (int i = 1; i <= steps; i++)
            {
                Vector3 cur = PointFlat(i / (float)steps);
                total += Vector3.Distance(prev, cur);
                distances.Add(total);
                prev = cur;
            }
        }

        /// <summary>
        /// Parameter an einem Abstand — linear zwischen den Stützpunkten.
        /// </summary>
        public static float TAtDistance(List<float> table, float distance)
        {
            // Expects a table from BuildArcTable with at least two entries.
            int last = table.Count - 1;
            if (distance <= 0f)
            {
                return 0f;
            }

            if (distance >= table[last])
            {
                return 1f;
            }

            int lo = 0;
            int hi = last;
            while (hi - lo > 1)
            {
                // Keeps table[lo] < distance <= table[hi] until the two are neighbours.
                int mid = (lo + hi) / 2;
                if (table[mid] < distance)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }

            float span = table[hi] - table[lo];
            // Equal neighbouring entries would divide by zero; the lower sample is used then.
            float frac = span > 1e-5f ? (distance - table[lo]) / span : 0f;
            // With 64 steps, halfway between entries 10 and 11 gives 10.5 / 64.
            return (lo + frac) / last;
        }

        /// <summary>Eine Kurve an einer Stelle teilen — zwei neue, je mit eigenem Steuerpunkt.</summary>
        public void Split(float t, out RoadCurve left, out RoadCurve right)
        {
            Vector3 p01 = Vector3.Lerp(A, C, t);
            Vector3 p12 = Vector3.Lerp(C, B, t);
            Vector3 mid = Vector3.Lerp(p01, p12, t);
            // Die Überhöhung folgt dem Verlauf — die Teilkurven behalten ihre
            // jeweilige Hälfte und beginnen/enden mit den alten Werten.
            float cut = Elevation(t);
            // Elevations 0 and 4 split at t 0.25 give 0 to 1 and 1 to 4.
            left = new RoadCurve(A, p01, mid, ElevationA, cut);
            right = new RoadCurve(mid, p12, B, cut, ElevationB);
        }

        /// <summary>
        /// Parameter des nächstgelegenen Kurvenpunkts in der Ebene — erst grob
        /// abgetastet, dann schrittweise um den Besten herum verfeinert.
        /// </summary>
        public float ClosestT(Vector3 point, out float distance)
        {
            point = Flat(point);
            float best = 0f;
            float bestSq = float.MaxValue;
            // 33 coarse samples; a curve bending back toward the point can leave this at a local
            // minimum that refinement cannot leave.
            for (int i = 0; i <= 32; i++)
            {
                float t = i / 32f;
                float sq = (PointFlat(t) - point).sqrMagnitude;
                if (sq < bestSq)
                {
                    bestSq = sq;
                    best = t;
                }
            }

            // Twelve halvings narrow the step from 1/64 down to 1/131072 of the parameter range.
            float step = 1f / 32f;
            for (int i = 0; i < 12; i++)
            {
                step *= 0.5f;
                float lower = Mathf.Clamp01(best - step);
                float upper = Mathf.Clamp01(best + step);
                float lowerSq = (PointFlat(lower) - point).sqrMagnitude;
                float upperSq = (PointFlat(upper) - point).sqrMagnitude;
                if (lowerSq < bestSq)
                {
                    bestSq = lowerSq;
                    best = lower;
                }

                if (upperSq < bestSq)
                {
                    bestSq = upperSq;
                    best = upper;
                }
            }

            distance = Mathf.Sqrt(bestSq);
            return best;
        }

        /// <summary>Umhüllende der Kontrollpunkte mit Rand, in der Höhe großzügig offen.</summary>
        public Bounds FlatBounds(float margin = 0f)
        {
            var bounds = new Bounds(A, Vector3.zero);
            bounds.Encapsulate(B);
            bounds.Encapsulate(C);
            // Expand adds the full size, so margin times 2 widens each side by margin and the
            // height by 500 each way.
            bounds.Expand(new Vector3(margin * 2f, 1000f, margin * 2f));
            return bounds;
        }

        /// <summary>
        /// Schnittstellen zweier Kurven in der Ebene, als Parameterpaare — beide
        /// Kurven werden dafür in gerade Stücke zerlegt.
        /// </summary>
        public static void Intersections(RoadCurve a, RoadCurve b, List<(float, float)> result, int steps = 40)
        {
            result.Clear();
            Vector3 prevA = a.PointFlat(0f);
            for (int i = 1; i <= steps; i++)
            {
                Vector3 curA = a.PointFlat(i / (float)steps);
                Vector3 prevB = b.PointFlat(0f);
                for (int j = 1; j <= steps; j++)
                {
                    Vector3 curB = b.PointFlat(j / (float)steps);
                    if (SegmentIntersect(prevA, curA, prevB, curB, out float s, out float u))
                    {
                        // Local fractions map back to whole-curve parameters; a crossing exactly
                        // at a shared sample point can be reported twice.
                        result.Add(((i - 1 + s) / steps, (j - 1 + u) / steps));
                    }

                    prevB = curB;
                }

                prevA = curA;
            }
        }

        private static bool SegmentIntersect(Vector3 p1, Vector3 p2, Vector3 q1, Vector3 q2, out float s, out float u)
        {
            float dpx = p2.x - p1.x;
            float dpz = p2.z - p1.z;
            float dqx = q2.x - q1.x;
            float dqz = q2.z - q1.z;
            float denom = dpx * dqz - dpz * dqx;
            s = u = 0f;
            // Parallel or collinear pieces report no crossing.
            if (Mathf.Abs(denom) < 1e-6f)
            {
                return false;
            }

            float ox = q1.x - p1.x;
            float oz = q1.z - p1.z;
            // Cramer's rule; s runs along p1 to p2 and u along q1 to q2.
            s = (ox * dqz - oz * dqx) / denom;
            u = (ox * dpz - oz * dpx) / denom;
            return s >= 0f && s <= 1f && u >= 0f && u <= 1f;
        }
    }
}
