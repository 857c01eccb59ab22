using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Core;
using QuaveLor.Utilities;
using QuaveLor.World;
using UnityEngine;

namespace QuaveLor.Utilities
{
    /// <summary>Switches a district's windows to "dark" when its power is out (Idee 4.1) and back on when the grid
    /// recovers - the city-wide version of the per-home "Stromausfall" mood line. It strips the night-window
    /// emission through a per-renderer MaterialPropertyBlock (the same mechanism DayNightCycle uses) and keeps using
    /// DayNightCycle's material test for what counts as a window, so it can never dim brickwork. Only buildings
    /// that draw power are considered.</summary>
    public class BlackoutLights : MonoBehaviour
    {
        UtilityNetwork utilities;
        GameClock clock;
        readonly Dictionary<PlacedBuilding, Dark> dark = new Dictionary<PlacedBuilding, Dark>();
        readonly List<PlacedBuilding> scratch = new List<PlacedBuilding>();
        MaterialPropertyBlock block;
        static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
        static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        bool dirty = true;
        float nextApply;

        sealed class Dark
        {
            public readonly List<Renderer> Renderers = new List<Renderer>();
            public readonly List<(bool Had, Color Colour)> Saved = new List<(bool, Color)>();
        }

        void Start()
        {
            block = new MaterialPropertyBlock();
            utilities = FindAnyObjectByType<UtilityNetwork>();
            clock = GameClock.Instance;
            if (utilities != null) utilities.Changed += MarkDirty;
            if (clock != null) clock.DayPassed += MarkDirty;
        }

        void OnDestroy()
        {
            if (utilities != null) utilities.Changed -= MarkDirty;
            if (clock != null) clock.DayPassed -= MarkDirty;
        }

        void MarkDirty() => dirty = true;

        void LateUpdate()
        {
            // Changes arriving within a second are batched into one pass at most once per second.
            if (!dirty || utilities == null || Time.unscaledTime < nextApply) return;
            dirty = false;
            nextApply = Time.unscaledTime + 1f;
            Apply();
        }

        void Apply()
        {
            scratch.Clear();
            // Destroyed buildings compare equal to null under Unity's overload and are dropped in
            // two steps, since the dictionary can't change while being enumerated.
            foreach (PlacedBuilding b in dark.Keys) if (b == null) scratch.Add(b);
            foreach (PlacedBuilding b in scratch) dark.Remove(b);

            // Only buildings that draw power can black out.
            foreach (PlacedBuilding b in CityStats.Complete)
            {
                // Buildings drawing no power are never darkened.
                if (b == null || UtilityNetwork.PowerDemandOf(b) <= 0f) continue;
                // Condition at or below 0.1 counts as a wreck and stays dark even with power.
                bool blackedOut = !utilities.IsPowered(b) || b.Condition <= 0.1f; // a wreck is always dark
                bool isDark = dark.TryGetValue(b, out Dark d);
                if (blackedOut && !isDark) Darken(b);
                else if (!blackedOut && isDark) Restore(b, d);
                else if (blackedOut)
                {
                    // Still dark: if one of its renderers was destroyed meanwhile, darken the building afresh.
                    bool anyDestroyed = d.Renderers.Exists(r => r == null);
                    // Restoring first brings surviving renderers back, then Darken records the
                    // current set anew.
                    if (anyDestroyed) { Restore(b, d); Darken(b); }
                }
            }
        }

        /// <summary>True for renderers with lit windows - the exact same material test DayNightCycle uses, so this
        /// never picks up brickwork, roofing or concrete.</summary>
        static bool HasWindows(Renderer r)
        {
            foreach (Material m in r.sharedMaterials)
                if (DayNightCycle.IsWindowMaterial(m)) return true;
            return false;
        }

        void Darken(PlacedBuilding b)
        {
            var entry = new Dark();
            foreach (Renderer r in b.GetComponentsInChildren<Renderer>())
            {
                if (!HasWindows(r)) continue;
                // The existing block is read so that only the base colour is recorded for
                // restoring; other overrides it held are not kept.
                r.GetPropertyBlock(block);
                bool had = block.HasColor(BaseColor);
                // Saved is filled in step with Renderers, so index i of one matches index i of the
                // other.
                entry.Saved.Add((had, had ? block.GetColor(BaseColor) : Color.white));
                // Same mechanism DayNightCycle uses: zero the emission on the per-renderer block, so the
                // per-building colour tint on the base material is never touched.
                block.SetColor(EmissionColor, Color.black);
                // The block still holds whatever it read from this renderer, so its base colour
                // override is written back along with the zeroed emission.
                r.SetPropertyBlock(block);
                entry.Renderers.Add(r);
            }
            // Replaces any previous entry for this building.
            dark[b] = entry;
        }

        void Restore(PlacedBuilding b, Dark entry)
        {
            for (int i = 0; i < entry.Renderers.Count; i++)
            {
                Renderer r = entry.Renderers[i];
                if (r == null) continue; // destroyed while the outage lasted - nothing to restore
                (bool had, Color colour) = entry.Saved[i];
                // A renderer that had no base colour override gets its block removed entirely,
                // clearing the emission override too.
                if (!had) r.SetPropertyBlock(null);
                else
                {
                    // Only the saved base colour is reapplied; the zeroed emission is dropped by
                    // clearing the block.
                    block.Clear();
                    block.SetColor(BaseColor, colour);
                    r.SetPropertyBlock(block);
                }
            }
            dark.Remove(b);
        }

        public int DarkBuildings => dark.Count;
    }
}
