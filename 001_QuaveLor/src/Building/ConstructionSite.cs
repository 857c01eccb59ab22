using System.Collections.Generic;
using UnityEngine;
using QuaveLor.Core;
using QuaveLor.Goods;

namespace QuaveLor.Building
{
    /// <summary>
    /// Baustelle eines Gebäudes: Pfosten, Schirm und ein Warnlicht stehen, bis der Bau fertig ist.
    /// Der Fortschritt wächst mit der Spielzeit (BuildingDefinition.ConstructionDays, mit eigenem
    /// Beton und mit einem Bauamt je 25 % schneller); bei 100 % wird das Gebäude fertig und die
    /// Baustelle abgeschaltet.
    /// </summary>
    public class ConstructionSite : MonoBehaviour
    {
        /// <summary>Alle laufenden Baustellen.</summary>
        public static readonly List<ConstructionSite> Active = new List<ConstructionSite>();

        // Baufortschritt 0–1
        [SerializeField] private float progress;
        private PlacedBuilding placed;
        private GameObject props;
        /// <summary>Game day of the last advance; -1 until the first frame with a clock.</summary>
        private double lastDay = -1d;

        public float Progress => progress;

        /// <summary>Macht das Gebäude zur Baustelle bei 0 %; null ohne Gebäude.</summary>
        public static ConstructionSite Begin(PlacedBuilding placed)
        {
            if (placed == null) return null;
            var site = placed.GetComponent<ConstructionSite>();
            if (site == null) site = placed.gameObject.AddComponent<ConstructionSite>();
            site.placed = placed;
            site.progress = 0f;
            site.lastDay = -1d;
            placed.IsComplete = false;
            if (site.props == null) site.props = BuildProps(placed);
            site.enabled = true;
            return site;
        }

        /// <summary>Setzt den Fortschritt (0–1); bei 1 ist das Gebäude fertig.</summary>
        public void SetProgress(float value)
        {
            progress = Mathf.Clamp01(value);
            if (progress >= 1f) Finish();
        }

        void Awake()
        {
            if (placed == null) placed = GetComponent<PlacedBuilding>();
        }

        void OnEnable()
        {
            if (!Active.Contains(this)) Active.Add(this);
        }

        void OnDisable()
        {
            Active.Remove(this);
        }

        void Update()
        {
            var clock = GameClock.Instance;
            if (clock == null || placed == null || placed.Definition == null) return;
            double now = clock.ElapsedDays;
            // The first frame only takes the reading; a clock set back by loading restarts it.
            if (lastDay < 0d || now < lastDay) { lastDay = now; return; }
            double passed = now - lastDay;
            lastDay = now;
            if (passed <= 0d) return;
            var office = World.CityServices.Instance;
            float days = Mathf.Max(0.01f, placed.Definition.ConstructionDays * ProductionSystem.ConstructionFactor
                                          * (office != null ? office.ConstructionFactor : 1f));
            SetProgress(progress + (float)(passed / days));
        }

        private void Finish()
        {
            if (props != null)
            {
                // Hidden at once: the batcher may merge the finished building before the end of
                // this frame and must not take the site parts along.
                props.SetActive(false);
                Destroy(props);
                props = null;
            }
            // Disabled, not removed: the batcher reads a disabled site as finished.
            enabled = false;
            if (placed != null) placed.IsComplete = true;
        }

        /// <summary>Eckpfosten, ein Schirm zur Straße hin und ein Warnlicht – alles innerhalb der Grundfläche.</summary>
        private static GameObject BuildProps(PlacedBuilding placed)
        {
            var def = placed.Definition;
            Vector2 half = placed.LocalHalfSize - Vector2.one * 0.3f;
            float h = def != null ? Mathf.Clamp(def.height * 0.5f, 2.5f, 8f) : 3f;
            Material mat = def != null ? def.trimMaterial ?? def.wallMaterial : null;

            var root = new GameObject("Baustelle").transform;
            root.SetParent(placed.transform, false);
            foreach (float x in new[] { -half.x, half.x })
                foreach (float z in new[] { -half.y, half.y })
                    BuildingFactory.Box(root, "Pfosten", new Vector3(x, h * 0.5f, z), new Vector3(0.2f, h, 0.2f), mat, 2f);
            // The front faces the road (local -z), so the screen hangs there.
            BuildingFactory.Box(root, "Schirm", new Vector3(0f, h * 0.5f, -half.y),
                new Vector3(half.x * 2f, h * 0.8f, 0.05f), mat, 2f);

            var lamp = new GameObject("Licht");
            lamp.transform.SetParent(root, false);
            lamp.transform.localPosition = new Vector3(-half.x, h + 0.3f, -half.y);
            var light = lamp.AddComponent<Light>();
            light.color = new Color(1f, 0.6f, 0.1f);
            light.intensity = 1.5f;
            light.range = 8f;
            return root.gameObject;
        }
    }
}
