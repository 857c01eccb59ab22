/*
 * Maintains a shared rail network between transit stops: each pair of stops gets at most one track
 * segment, keyed by their ids, which every line running between them reuses. Segments are removed
 * once no line uses them. Attach walks a line's stops, builds or reuses segments and stitches
 * their points into one path for the line. RebuildRigs then regenerates platforms, roofs, approach
 * tracks, switches and signals at every stop from the current segments. Trains reserve a segment
 * per direction with TryEnter and free it with Leave or ReleaseAll, and UpdateSignals reads those
 * reservations to turn each exit signal red or green.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using QuaveLor.Roads;

namespace QuaveLor.Traffic {

/// <summary>
/// Haltestellen-NETZWERK statt loser Paare. Zwei Haltestellen, die mehrere Linien verbinden,
/// teilen sich einen einzigen Gleisabschnitt. An den Haltestellen stehen Signale, die auf ROT
/// gehen, solange der Abschnitt in ihrer Richtung belegt ist.
/// </summary>
internal sealed class RailNetwork {

    /// <summary>
    /// Lateral offset of each of the two tracks from a segment's centre line; the catenary,
    /// platforms, approach rails and switches are placed relative to it.
    /// </summary>
    public const float TrackOffset = 2f;

    private readonly TransitSystem owner;
    private readonly Material concrete, metal, lampRed, lampGreen, lampOff;
    /// <summary>
    /// Time.time before which UpdateSignals does nothing, which limits signal refreshes to one
    /// every 0.25 s.
    /// </summary>
    private float nextSignalUpdate;

    public RailNetwork(TransitSystem owner, Material concrete, Material metal) {
        this.owner = owner; this.concrete = concrete; this.metal = metal;
        // Lamp materials are unlit so scene lighting does not shade their colour; the three
        // instances are shared by every signal.
        var unlit = Shader.Find("Universal Render Pipeline/Unlit");
        lampRed = new Material(unlit) { color = new Color(1f, 0.12f, 0.08f) };
        lampGreen = new Material(unlit) { color = new Color(0.2f, 1f, 0.35f) };
        lampOff = new Material(unlit) { color = new Color(0.08f, 0.08f, 0.08f) };
    }

    /// <summary>Ein Gleisabschnitt zwischen zwei Haltestellen.</summary>
    public sealed class Segment {
        /// <summary>
        /// Same value as the dictionary key produced by Key(A, B).
        /// </summary>
        public long Key;
        /// <summary>
        /// A is the stop with the lower Id (see GetOrBuild), so "forward" means from A to B, and
        /// Path runs from A to B.
        /// </summary>
        public TransitStop A, B;
        public readonly List<Vector3> Path = new List<Vector3>();
        public GameObject View;
        public readonly HashSet<TransitLine> Users = new HashSet<TransitLine>();   // Welche Linien fahren hier
        /// <summary>
        /// Train object holding each direction, or null when free; written here by TryEnter, Leave
        /// and ReleaseAll.
        /// </summary>
        public object OccupiedForward, OccupiedBackward;                            // Wer belegt ihn (A->B / B->A)
    }

    /// <summary>
    /// Keyed by Key(a, b), so both orders of a stop pair map to the same segment.
    /// </summary>
    private readonly Dictionary<long, Segment> segments = new Dictionary<long, Segment>();
    /// <summary>
    /// One rig per stop touched by at least one segment; RebuildRigs discards and rebuilds the
    /// whole set.
    /// </summary>
    private readonly Dictionary<TransitStop, Rig> rigs = new Dictionary<TransitStop, Rig>();

    private sealed class Rig {
        public GameObject View;
        public readonly List<Signal> Signals = new List<Signal>();
    }
    private sealed class Signal {
        public Segment Seg;
        public bool OutForward;               // Ausfahrt: rot, wenn der Abschnitt in dieser Richtung belegt ist
        public Renderer Red, Green, Model;
        public Material[] Stop, Go;           // Materialien: Halt / Fahrt
        /// <summary>
        /// Last state applied (true = stop); null until the first UpdateSignals pass, so that pass
        /// always sets the materials.
        /// </summary>
        public bool? Shown;
    }

    /// <summary>
    /// Packs the smaller id into the upper 32 bits and the larger into the lower 32, so argument
    /// order does not matter: stops 7 and 3 give (3 &lt;&lt; 32) | 7 either way. The uint cast
    /// keeps a negative low id from sign-extending over the upper half.
    /// </summary>
    public static long Key(TransitStop a, TransitStop b) {
        return a.Id < b.Id ? ((long)a.Id << 32) | (uint)b.Id : ((long)b.Id << 32) | (uint)a.Id;
    }

    public IEnumerable<Segment> Segments { get { return segments.Values; } }
    /// <summary>
    /// Number of station heads with two or more segments, reset to zero and recounted on every
    /// RebuildRigs.
    /// </summary>
    public int SwitchCount { get; private set; }

    /// <summary>
    /// Baut die Gleise einer Linie entlang ihrer Haltereihe und ergänzt den Pfad dabei um die
    /// Gleisabschnitte ("stationIndex" markiert die Haltestationen in ihm).
    /// </summary>
    public void Attach(TransitLine line, List<Vector3> path, List<int> stationIndex, List<Segment> segs, List<bool> forward) {
        // The four output lists are filled in step: segs and forward get one entry per hop between
        // consecutive distinct stops, and stationIndex gives the path index of each stop reached.
        path.Clear(); stationIndex.Clear(); segs.Clear(); forward.Clear();
        for (int i = 0; i < line.Stops.Count - 1; i++) {
            TransitStop a = line.Stops[i], b = line.Stops[i + 1];
            // A stop repeated consecutively adds no segment and no station index.
            if (a == b) continue;
            Segment seg = GetOrBuild(a, b);
            seg.Users.Add(line);
            // Segments are stored lower-Id-first, so a line travelling from the higher to the
            // lower id runs the segment backward and its points are copied in reverse.
            bool fwd = seg.A == a;
            segs.Add(seg); forward.Add(fwd);
            // A stop's index is the last point already in the path, which is also where the next
            // segment's points begin.
            stationIndex.Add(path.Count == 0 ? 0 : path.Count - 1);
            // Every segment after the first skips its first point, which would duplicate the
            // shared stop: two segments of 5 points give a 9-point path with station indices 0, 4
            // and 8.
            int start = path.Count == 0 ? 0 : 1;
            for (int k = start; k < seg.Path.Count; k++) {
                path.Add(fwd ? seg.Path[k] : seg.Path[seg.Path.Count - 1 - k]);
            }
        }
        // Adds the final stop; with fewer than two distinct stops the path stays empty and gets no
        // station index.
        if (path.Count > 0) stationIndex.Add(path.Count - 1);
        // Any stop may have gained a head, switch or signal, so all rigs are regenerated.
        RebuildRigs();
    }

    /// <summary>Linie entlassen: Gleise die niemand mehr braucht werden abgebaut.</summary>
    public void Detach(TransitLine line) {
        var dead = new List<long>();
        // Dead keys are collected first because the dictionary cannot be modified while it is
        // enumerated; any segment left with no users is removed, not only those this line used.
        foreach (var kv in segments) { kv.Value.Users.Remove(line); if (kv.Value.Users.Count == 0) dead.Add(kv.Key); }
        foreach (long k in dead) { if (segments[k].View != null) UnityEngine.Object.Destroy(segments[k].View); segments.Remove(k); }
        // Rebuilding removes the signals and head tracks of segments that were just dropped.
        RebuildRigs();
    }

    /// <summary>Blocksignal: belegt den Abschnitt in Fahrtrichtung, wenn kein anderer Zug ihn hält.</summary>
    public bool TryEnter(Segment seg, bool forward, object train) {
        // A null segment never blocks, so the caller can always proceed.
        if (seg == null) return true;
        object occ = forward ? seg.OccupiedForward : seg.OccupiedBackward;
        // Re-entering a segment the train already holds succeeds, and the two directions are
        // reserved independently, so trains running opposite ways do not block each other.
        if (occ != null && occ != train) return false;
        if (forward) seg.OccupiedForward = train; else seg.OccupiedBackward = train;
        return true;
    }

    /// <summary>Räumt einen Abschnitt frei, wenn ein Zug ihn wieder verlässt.</summary>
    public void Leave(Segment seg, bool forward, object train) {
        if (seg == null) return;
        // Only the holding train clears a reservation; a call from another train or with the wrong
        // direction changes nothing.
        if (forward && seg.OccupiedForward == train) seg.OccupiedForward = null;
        if (!forward && seg.OccupiedBackward == train) seg.OccupiedBackward = null;
    }

    /// <summary>Hebt alle Belegungen eines Zuges auf.</summary>
    public void ReleaseAll(object train) {
        // Scans every segment because reservations are not indexed by train.
        foreach (var seg in segments.Values) {
            if (seg.OccupiedForward == train) seg.OccupiedForward = null;
            if (seg.OccupiedBackward == train) seg.OccupiedBackward = null;
        }
    }

    /// <summary>Signale nachführen: rot, sobald der jeweilige Abschnitt belegt ist.</summary>
    public void UpdateSignals() {
        if (Time.time < nextSignalUpdate) return;
        nextSignalUpdate = Time.time + 0.25f;
        foreach (var rig in rigs.Values) foreach (var s in rig.Signals) {
            object occ = s.OutForward ? s.Seg.OccupiedForward : s.Seg.OccupiedBackward;
            bool shown = occ != null;
            // Renderers are touched only when a signal's state changes.
            if (s.Shown == shown) continue;
            s.Shown = shown;
            // A signal has either a prefab Model or the Red/Green sphere lamps, so each branch
            // checks for null.
            if (s.Model != null) s.Model.sharedMaterials = shown ? s.Stop : s.Go;   // Lichter umschalten
            if (s.Red != null) s.Red.sharedMaterial = shown ? lampRed : lampOff;
            if (s.Green != null) s.Green.sharedMaterial = shown ? lampOff : lampGreen;
        }
    }

    /// <summary>Ausfahrt-Richtung einer Haltestelle in Richtung eines Ziels.</summary>
    private static Vector3 Exit(TransitStop stop, Vector3 toward) {
        // Works in the ground plane; a target within 1 m horizontally yields world forward instead
        // of normalizing a near-zero vector.
        var d = RoadCurve.Flat(toward - stop.Position);
        if (d.sqrMagnitude < 1f) return Vector3.forward;
        d.Normalize();
        if (stop.Station == null) return d;
        // Mit Bahnhofsmodell: die Richtung lehnt sich an dessen Gleisachse an.
        var channel = RoadCurve.Flat(stop.Station.transform.right).normalized;
        // The station axis is flipped to point toward the target, then blended 30 % toward the
        // direct direction: a target straight along the axis keeps the axis, while one off to the
        // side bends the exit slightly toward it.
        if (Vector3.Dot(channel, d) < 0f) channel = -channel;
        return Vector3.Lerp(channel, d, 0.3f).normalized;
    }

    // --------------------------------------------------------------- Gleisabschnitte

    private Segment GetOrBuild(TransitStop a, TransitStop b) {
        long key = Key(a, b);
        Segment seg;
        if (segments.TryGetValue(key, out seg)) return seg;

        // Geometrie: Bézierkurve von A nach B, sieben Meter über Grund.
        var n1 = a.Id < b.Id ? a : b;
        var n2 = n1 == a ? b : a;
        seg = new Segment { Key = key, A = n1, B = n2 };

        var pa = n1.Position;   // In Blickrichtung der Aus-/Einfahrt
        var pb = n2.Position;
        // Horizontal span; control points sit 0.38 of it along each stop's exit direction, so the
        // track leaves and enters each stop close to its station axis.
        float len = Vector3.Distance(RoadCurve.Flat(pa), RoadCurve.Flat(pb));
        Vector3 c1 = pa + Exit(n1, pb) * len * 0.38f;
        Vector3 c2 = pb + Exit(n2, pa) * len * 0.38f;
        // About one sample per 6 m with at least 2 steps: a 50 m span gives ceil(8.33) = 9 steps
        // and 10 points.
        int steps = Mathf.Max(2, Mathf.CeilToInt(len / 6f));
        for (int i = 0; i <= steps; i++) {
            float t = (float)i / steps, u = 1f - t;
            Vector3 p = u * u * u * pa + 3f * u * u * t * c1 + 3f * u * t * t * c2 + t * t * t * pb;
            // Between the ends the height follows the straight line between both stops but stays
            // at least 2 m above the terrain under the point; the ends are pinned to the stop
            // heights, and then 7 m is added to every point.
            float ground = Mathf.Max(Mathf.Lerp(pa.y, pb.y, t), RoadCurve.Ground(p) + 2f);
            if (i == 0) ground = pa.y; if (i == steps) ground = pb.y;
            p.y = ground + 7f;
            seg.Path.Add(p);
        }

        seg.View = new GameObject("Gleisabschnitt " + n1.Name + " – " + n2.Name);
        owner.BuildViaductMesh(seg.Path, seg.View.transform, true, false);

        // Oberleitung über beiden Gleisen.
        var lines = new List<Vector3>(); var idx = new List<int>();
        TransitSystem.Catenary(lines, idx, seg.Path, new[] { -TrackOffset, TrackOffset }, 4.3f, 5.8f);
        owner.MeshPart(seg.View.transform, "Oberleitung", lines, idx);

        segments[key] = seg;
        return seg;
    }

    // -------------------------------------------------------- Haltestellenanlagen

    /// <summary>
    /// Gleisvorfeld, Bahnsteige, Überdachung und Signale aller Haltestellen neu aufbauen.
    /// </summary>
    private void RebuildRigs() {
        // Every rig is discarded and rebuilt, even at stops whose segments did not change.
        foreach (var rig in rigs.Values) if (rig.View != null) UnityEngine.Object.Destroy(rig.View);
        rigs.Clear();
        SwitchCount = 0;

        // Je Haltestelle die Abschnitte, die dort enden.
        var touching = new Dictionary<TransitStop, List<Segment>>();
        // Each segment is listed under both of its stops; stops with no segments get no rig.
        foreach (var seg in segments.Values) {
            if (!touching.TryGetValue(seg.A, out var la)) touching[seg.A] = la = new List<Segment>();
            if (!touching.TryGetValue(seg.B, out var lb)) touching[seg.B] = lb = new List<Segment>();
            la.Add(seg); lb.Add(seg);
        }
        foreach (var kv in touching) rigs[kv.Key] = BuildRig(kv.Key, kv.Value);
    }

    private Rig BuildRig(TransitStop stop, List<Segment> touching) {
        var rig = new Rig { View = new GameObject("Bahnhofsgleise " + stop.Name) };

        // Bahnsteige, Dachstützen und Pfeiler des Bahnhofsmodells ausblenden - sie entstehen hier neu.
        if (stop.Station != null) {
            // Platforms, roof posts and pillars of the station model are deactivated because
            // generated ones replace them.
            foreach (Transform child in stop.Station.transform) {
                if (child.name.StartsWith("Bahnsteig") || child.name == "Dachstuetze" || child.name == "Pfeiler")
                    child.gameObject.SetActive(false);
            }
        }
        // Platform length in metres; the roof, posts and head anchors are scaled from it.
        float len = stop.Mode == TransitMode.Zug ? 120f : 75f;
        var at = stop.TrackPoint;
        // ch is the station's track axis (world right without a station model), and side is
        // perpendicular to it in the ground plane.
        var ch = stop.Station != null ? RoadCurve.Flat(stop.Station.transform.right).normalized : Vector3.right;
        var side = Vector3.Cross(Vector3.up, ch);
        var ml = new List<Vector3>(); var mi = new List<int>();
        // ml collects concrete platforms and pillars, pl metal roofs and posts, sl metal rails,
        // switches, buffer stops and signal masts.
        var pl = new List<Vector3>(); var pi = new List<int>();
        var sl = new List<Vector3>(); var si = new List<int>();
        float deckTop = at.y - 1f;
        foreach (float s in new[] { -1f, 1f }) {
            // One platform on each side, 5.3 m from the axis (TrackOffset + 3.3) and 1 m below the
            // track point; Box takes half extents, so the platform is len long and 3 m wide, and
            // the roof is 0.7·len long.
            Vector3 c = new Vector3(at.x, deckTop, at.z) + side * s * (TrackOffset + 3.3f);
            Box(ml, mi, c, ch * len * 0.5f, side * 1.5f, 0.5f);                // Bahnsteig
            Box(pl, pi, c + Vector3.up * 3.4f + side * s * 0.3f, ch * len * 0.35f, side * 1.8f, 0.14f); // Dach
            // Seven roof posts spaced len·0.11 apart (13.2 m for a 120 m platform); a pillar down
            // to the ground is added only where the deck is more than 0.5 m above the terrain.
            for (int x = -3; x <= 3; x++) {
                Vector3 top = c + ch * (x * len * 0.11f) + side * s * 1.1f;
                Box(pl, pi, top + Vector3.up * 1.7f, ch * 0.07f, side * 0.07f, 3.4f);
                float gy = RoadCurve.Ground(top);
                float h = deckTop - gy;
                if (h > 0.5f) Box(ml, mi, new Vector3(top.x, gy + h * 0.5f, top.z), ch * 0.35f, side * 0.35f, h);
            }
        }

        // Je Kopf: ohne Abschnitte ein Prellbock, sonst Zufahrtsgleise, bei mehreren Abschnitten
        // eine Weiche, und je Abschnitt ein Ausfahrsignal.
        foreach (float s in new[] { -1f, 1f }) {
            // A segment belongs to the head its exit direction points toward; one whose exit is
            // exactly perpendicular to the axis joins neither head.
            var ends = new List<Segment>();
            foreach (var seg in touching) {
                var other = seg.A == stop ? seg.B : seg.A;
                if (Vector3.Dot(Exit(stop, other.Position), ch * s) > 0f) ends.Add(seg);
            }
            // The anchor lies 6 m beyond the platform end.
            Vector3 anchor = at + ch * s * (len * 0.5f + 6f);
            // With no segment on this side the head is a dead end: two buffer stops 4 m behind the
            // anchor, one in front of each track.
            if (ends.Count == 0) {
                foreach (float o in new[] { -2f, 2f }) {                // Endstation: Prellbock
                    Box(sl, si, anchor + side * o + Vector3.up * 0.5f - ch * s * 4f, ch * 0.4f, side * 1.2f, 1f);
                }
                continue;
            }
            Vector3 fan = anchor + ch * s * 4f;
            Vector3 mouth = anchor + ch * s * 22f;
            // Two rails 1.5 m apart run diagonally from the -TrackOffset side 4 m past the anchor
            // to the +TrackOffset side 22 m past it.
            foreach (float railOffset in new[] { -0.75f, 0.75f }) Rail(sl, si, fan - side * TrackOffset + side * railOffset, mouth + side * TrackOffset + side * railOffset);
            if (ends.Count >= 2) {                                       // Weiche
                // Counted once per head, not per branch; branch k gets switch parts 28 + 8k metres
                // past the anchor on both tracks.
                SwitchCount++;
                for (int k = 0; k < ends.Count; k++) {
                    Vector3 w = anchor + ch * s * (28f + k * 8f);
                    foreach (float trackSide in new[] { -TrackOffset, TrackOffset }) {
                        Box(sl, si, w + side * (trackSide + 1.6f) + Vector3.down * 0.3f, ch * 0.6f, side * 0.35f, 0.5f);
                        Rail(sl, si, w + side * (trackSide - 0.7f), w + side * (trackSide - 0.2f) + ch * s * 9f);
                    }
                }
            }
            for (int k = 0; k < ends.Count; k++) {
                var seg = ends[k];
                // The signal guards travel away from this stop: forward if this stop is the
                // segment's A, so it turns red while a train holds the segment leaving here.
                bool outFwd = seg.A == stop;                             // Abgehend in Richtung dieses
                // Signals sit 3.6 m to the side and are staggered 3 m apart per segment.
                Vector3 sp = anchor + side * s * 3.6f + ch * s * (k * 3f); // Kopfes
                var sig = new Signal { Seg = seg, OutForward = outFwd };
                sig.Model = PackSignal(rig.View.transform, sp, ch * s, out sig.Stop, out sig.Go);
                // Without a usable prefab, a mast, a lamp box and two sphere lamps are built
                // instead, starting with red off and green lit.
                if (sig.Model == null) {                               // Ohne Modell: Mast und Laternen
                    Box(sl, si, sp + Vector3.up * 2f, ch * 0.08f, side * 0.08f, 4f);
                    Box(sl, si, sp + Vector3.up * 4.4f, ch * 0.2f, side * 0.3f, 1.4f);
                    sig.Red = Lamp(rig.View.transform, sp + Vector3.up * 4.8f - ch * s * 0.25f, lampOff);
                    sig.Green = Lamp(rig.View.transform, sp + Vector3.up * 4.1f - ch * s * 0.25f, lampGreen);
                }
                rig.Signals.Add(sig);
            }
        }

        // Mesh skips empty lists, so a category with no geometry creates no object.
        Mesh(rig.View.transform, "Bahnsteige", ml, mi, concrete);
        Mesh(rig.View.transform, "Daecher", pl, pi, metal);
        Mesh(rig.View.transform, "Weichen und Signale", sl, si, metal);
        return rig;
    }

    /// <summary>Ein Lichtsignal aus dem Signal-Prefab: das kleinste Mesh mit mindestens drei Teilmaterialien.</summary>
    private Renderer PackSignal(Transform parent, Vector3 foot, Vector3 driveDirection,
        out Material[] stop, out Material[] go) {
        // Both outputs stay null whenever no model is returned, and BuildRig then builds the
        // fallback lamps.
        stop = go = null;
        var prefab = owner.SignalPrefab;
        if (prefab == null) return null;
        MeshFilter signal = null;
        foreach (var f in prefab.GetComponentsInChildren<MeshFilter>()) {
            // Meshes with fewer than three submeshes cannot take the three materials assigned
            // below; among the rest, the one with the fewest vertices wins.
            if (f.sharedMesh == null || f.sharedMesh.subMeshCount < 3) continue;
            if (signal == null || f.sharedMesh.vertexCount < signal.sharedMesh.vertexCount) signal = f;
        }
        var original = signal != null ? signal.GetComponent<MeshRenderer>() : null;
        if (original == null) return null;
        var holder = new GameObject("Lichtsignal");
        holder.transform.SetParent(parent, false);
        holder.transform.position = foot;
        // The holder faces the flattened drive direction; the model keeps the prefab child's local
        // rotation and scale but not its local position.
        holder.transform.rotation = Quaternion.LookRotation(RoadCurve.Flat(driveDirection).normalized, Vector3.up);
        var model = new GameObject("Modell");
        model.transform.SetParent(holder.transform, false);
        model.transform.localRotation = signal.transform.localRotation;
        model.transform.localScale = signal.transform.localScale;
        model.AddComponent<MeshFilter>().sharedMesh = signal.sharedMesh;
        var renderer = model.AddComponent<MeshRenderer>();
        // Slot 0 keeps the prefab's first material; stop lights slot 2 red with slot 1 off, and go
        // lights slot 1 green with slot 2 off.
        Material paint = original.sharedMaterials[0];
        stop = new[] { paint, lampOff, lampRed };         // Rotes Licht
        go = new[] { paint, lampGreen, lampOff };         // Grünes Licht
        // New signals start on go.
        renderer.sharedMaterials = go;
        return renderer;
    }

    private static Renderer Lamp(Transform parent, Vector3 p, Material m) {
        var cube = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        // The collider is removed and shadows are turned off, so the lamp is purely visual; the
        // sphere is 0.35 m across.
        Object.Destroy(cube.GetComponent<Collider>());
        cube.name = "Signallampe"; cube.transform.SetParent(parent, false); cube.transform.position = p;
        cube.transform.localScale = Vector3.one * 0.35f;
        var r = cube.GetComponent<Renderer>(); r.sharedMaterial = m; r.shadowCastingMode = ShadowCastingMode.Off;
        return r;
    }

    /// <summary>Ein schmales Gleis zwischen zwei Punkten.</summary>
    private static void Rail(List<Vector3> v, List<int> t, Vector3 from, Vector3 to) {
        // A flat strip 0.1 m wide, 0.05 m to each side of the line, with its width taken
        // horizontally regardless of slope.
        var d = to - from; d.y = 0f;
        Vector3 w = Vector3.Cross(Vector3.up, d.normalized) * 0.05f;
        int i = v.Count;
        v.Add(from - w); v.Add(from + w); v.Add(to + w); v.Add(to - w);
        t.Add(i); t.Add(i + 2); t.Add(i + 1); t.Add(i); t.Add(i + 3); t.Add(i + 2);
    }

    /// <summary>Ein von beiden Seiten sichtbarer Kasten ohne Boden.</summary>
    private static void Box(List<Vector3> v, List<int> t, Vector3 center, Vector3 h, Vector3 w, float height) {
        // h and w are half extents and height is the full height, so the box spans 2h by 2w by
        // height around center.
        Vector3 up = Vector3.up * height * 0.5f;
        Vector3[] c = {
            center - h - w - up, center + h - w - up, center + h + w - up, center - h + w - up,
            center - h - w + up, center + h - w + up, center + h + w + up, center - h + w + up,
        };
        // Top plus four sides; there is no bottom face.
        int[][] faces = {
            new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 }, new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 },
        };
        // Each face is added twice with opposite winding so it renders from both sides, and
        // separate vertices per face keep RecalculateNormals from smoothing across edges: 40
        // vertices and 60 indices per box.
        foreach (var f in faces) {
            int i = v.Count;
            v.Add(c[f[0]]); v.Add(c[f[1]]); v.Add(c[f[2]]); v.Add(c[f[3]]);
            t.Add(i); t.Add(i + 1); t.Add(i + 2); t.Add(i); t.Add(i + 2); t.Add(i + 3);
            int j = v.Count;
            v.Add(c[f[0]]); v.Add(c[f[1]]); v.Add(c[f[2]]); v.Add(c[f[3]]);
            t.Add(j); t.Add(j + 2); t.Add(j + 1); t.Add(j); t.Add(j + 3); t.Add(j + 2);
        }
    }

    private static void Mesh(Transform parent, string name, List<Vector3> v, List<int> t, Material m) {
        if (v.Count == 0) return;
        // Switches to 32-bit indices above 65000 vertices, because 16-bit indices cannot address
        // more than 65535.
        var mesh = new Mesh { name = name, indexFormat = v.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
        mesh.SetVertices(v); mesh.SetTriangles(t, 0); mesh.RecalculateNormals();
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = m;
    }
}
}
