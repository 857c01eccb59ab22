/*
 * Draws translucent ground discs showing coverage while build mode is active. A static layer is
 * rebuilt only when marked dirty: by CityStats.Changed, the O key, a selection change or leaving
 * build mode. It shows completed buildings of the selected kind, or all kinds when O toggles
 * showAll, plus red exclusion zones from distance rules that involve the selection. A cursor layer
 * is rebuilt every frame around the build tool's preview center. Coverage maps a building role to
 * a radius and color. Disc appends triangulated geometry into shared lists, and Apply writes those
 * lists into a mesh.
 */
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace QuaveLor.World
{
	// Zeigt im Baumodus die Abdeckung der Dienst-Gebaeude in ihrer Farbe, den Ring des
	// gewaehlten Gebaeudes am Cursor und bei gesetzlichen Abstaenden den Sperrbereich.
	// Default: nur Gebaeude derselben Art wie das gewaehlte. Mit "O" die ganze
	// bestehende Abdeckung.
	public class BuildOverlay : MonoBehaviour
	{
		/// <summary>
		/// Angular resolution of every disc: 72 vertices per ring, one every 5 degrees.
		/// </summary>
		const int Segments = 72;
		[SerializeField] BuildTool buildTool;
		[SerializeField] ViewModeManager viewModes;
		[SerializeField] Zoning.ZoningRules rules;

		static readonly Color PoliceColor = new Color(0.30f, 0.55f, 1.00f);  // Polizeirevier
		static readonly Color MaintenanceColor = new Color(1.00f, 0.62f, 0.20f);   // Baubetrieb
		static readonly Color CleaningColor = new Color(0.35f, 0.85f, 0.45f);   // Stadtreinigung
		static readonly Color OrderColor = new Color(0.80f, 0.45f, 0.95f);  // Ordnungsamt
		static readonly Color BlockColor = new Color(0.95f, 0.25f, 0.20f); // gesperrt

		Material material;
		GameObject staticLayer, cursorLayer;
		Mesh staticMesh, cursorMesh;
		BuildingDefinition shownFor;
		bool showAll;
		public bool ShowAll { get { return showAll; } }

		void Awake()
		{
			// If Sprites/Default is missing, the URP unlit particle shader is used; the property
			// settings below only take effect where the chosen shader declares them.
			Shader shader = Shader.Find("Sprites/Default")
				?? Shader.Find("Universal Render Pipeline/Particles/Unlit");
			// Queue 3010 renders after the default transparent queue of 3000.
			material = new Material(shader) { name = "Abdeckung", renderQueue = 3010 };
			material.SetFloat("_Surface", 1f);              // transparent
			material.SetFloat("_Blend", 0f);
			material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
			material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
			// No depth writes, so overlapping discs blend instead of hiding each other.
			material.SetFloat("_ZWrite", 0f);
			material.SetFloat("_Cull", 0f);
			material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
			material.SetOverrideTag("RenderType", "Transparent");
			material.SetColor("_BaseColor", Color.white);

			staticLayer = Layer("Abdeckung", out staticMesh);
			cursorLayer = Layer("Abdeckung (Vorschau)", out cursorMesh);
		}

		GameObject Layer(string name, out Mesh mesh)
		{
			GameObject go = new GameObject(name);
			// 32-bit indices are needed because one disc has up to 1 + 12·72 + 144 = 1009
			// vertices, and about 65 discs would pass the 65535 limit.
			mesh = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
			go.AddComponent<MeshFilter>().sharedMesh = mesh;
			Renderer r = go.AddComponent<MeshRenderer>();
			r.sharedMaterial = material;
			r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			r.receiveShadows = false;
			// Both layers start hidden, and Update decides visibility.
			go.SetActive(false);
			return go;
		}

		void OnDestroy()
		{
			// The layers are scene-root objects, not children, so they survive this component
			// unless destroyed here.
			if (staticLayer != null) Destroy(staticLayer);
			if (cursorLayer != null) Destroy(cursorLayer);
		}

		void OnEnable() { CityStats.Changed += MarkDirty; }
		void OnDisable() { CityStats.Changed -= MarkDirty; }
		/// <summary>
		/// Starts true, so the first build-mode frame builds the static mesh.
		/// </summary>
		bool dirty = true;
		void MarkDirty() { dirty = true; }

		// Welche Gebaeude einen Radius tragen, in welcher Farbe
		public static float Coverage(BuildingDefinition def, out Color color)
		{
			// Null definitions and roles without coverage return 0, which callers treat as nothing
			// to draw, with the color left white. Service radii come from CityServices if it
			// exists, else from fixed values (700, 800 or 600). The Funkmast role uses a fixed 900
			// and its own color.
			color = Color.white;
			if (def == null) return 0f;
			CityServices services = CityServices.Instance;
			switch (def.Role)
			{
				case BuildingRole.Polizeiwache:
					color = PoliceColor;
					return CrimeSystem.PoliceRadius;
				case BuildingRole.Strassenmeisterei:
					color = MaintenanceColor;
					return services != null ? services.RadiusFor(def.Role) : 700f;
				case BuildingRole.Stadtreinigung:
					color = CleaningColor;
					return services != null ? services.RadiusFor(def.Role) : 800f;
				case BuildingRole.Ordnungsamt:
					color = OrderColor;
					return services != null ? services.RadiusFor(def.Role) : 600f;
				case BuildingRole.Funkmast:
					color = new Color(0.75f, 0.4f, 1f);
					return 900f;
				default:
					return 0f;
			}
		}

		void Update()
		{
			// With no ViewModeManager assigned, the overlay behaves as if build mode were always
			// on.
			bool building = viewModes == null || viewModes.Mode == ViewMode.Build;
			Keyboard kb = Keyboard.current;
			// Typing into UI does not toggle showAll.
			if (building && kb != null && !UiFocus.IsTyping && kb.oKey.wasPressedThisFrame)
			{
				showAll = !showAll;
				dirty = true;
			}
			BuildingDefinition selected = building && buildTool != null ? buildTool.Current : null;
			// Also catches deselection, since selected becomes null.
			if (selected != shownFor) { shownFor = selected; dirty = true; }

			if (!building)
			{
				staticLayer.SetActive(false);
				cursorLayer.SetActive(false);
				// Ensures the first frame back in build mode rebuilds from current data.
				dirty = true;
				return;
			}

			// The static mesh is rebuilt only when city stats change, O is pressed, the
			// selection changes or build mode is entered; the cursor disc is rebuilt every frame
			// since the preview center moves.
			if (dirty) { dirty = false; RebuildStatic(selected); }

			// Radius des gewaehlten Gebaeudes am Cursor als Vorschau
			Color cc;
			float cr = Coverage(selected, out cc);
			Vector3? pc = buildTool != null ? buildTool.PreviewCenter : null;
			// The preview needs a positive radius and a preview center from the tool.
			if (cr > 0f && pc.HasValue)
			{
				// Fresh lists each frame, so the cursor mesh always holds exactly one disc.
				List<Vector3> v = new List<Vector3>();
				List<Color> c = new List<Color>();
				List<int> t = new List<int>();
				// Higher alphas (0.16/0.85) than the static discs (0.08/0.5) make the preview
				// stand out.
				Disc(pc.Value, cr, cc, 0.16f, 0.85f, v, c, t);
				Apply(cursorMesh, v, c, t);
				cursorLayer.SetActive(true);
			}
			else cursorLayer.SetActive(false);
		}

		void RebuildStatic(BuildingDefinition def)
		{
			List<Vector3> v = new List<Vector3>();
			List<Color> c = new List<Color>();
			List<int> t = new List<int>();

			// Die vorhandene Abdeckung der fertigen Gebaeude, jede Funktion in ihrer Farbe.
			foreach (PlacedBuilding p in CityStats.Buildings)
			{
				if (p == null || !p.IsComplete || p.Definition == null) continue;
				Color col;
				float r = Coverage(p.Definition, out col);
				if (r <= 0f) continue;
				// With nothing selected and showAll off, no coverage discs are drawn.
				if (showAll || (def != null && p.Definition == def))
					Disc(p.transform.position, r, col, 0.08f, 0.5f, v, c, t);
			}

			// Gesetzliche Abstaende: um jedes Gebaeude der Gegenseite einer Abstandsregel
			// wird der Sperrbereich gezeichnet.
			if (def != null && rules != null)
				foreach (Zoning.DistanceRule rule in rules.DistanceRules)
				{
					if (!rule.enabled) continue;
					// If the selection carries the rule's subject tag, zones surround buildings
					// tagged other, and vice versa. Subject wins if both match, and a selection
					// tagged with neither skips the rule.
					BuildingTag other = (def.tags & rule.subject) != 0 ? rule.other
						: (def.tags & rule.other) != 0 ? rule.subject : BuildingTag.None;
					if (other == BuildingTag.None) continue;
					foreach (PlacedBuilding p in CityStats.Buildings)
					{
						// Unlike coverage discs, this check does not require IsComplete.
						if (p == null || p.Definition == null || (p.Definition.tags & other) == 0) continue;
						// The zone grows by the larger half extent: a rule radius of 50 with
						// HalfSize 10×20 gives 70.
						Disc(p.transform.position, rule.radius + Mathf.Max(p.HalfSize.x, p.HalfSize.y),
							BlockColor, 0.14f, 0.8f, v, c, t);
					}
				}

			Apply(staticMesh, v, c, t);
			// An empty mesh hides the whole layer.
			staticLayer.SetActive(v.Count > 0);
		}

		static void Apply(Mesh mesh, List<Vector3> verts, List<Color> colors, List<int> tris)
		{
			// Clearing first keeps old triangle indices from pointing past a shorter new vertex
			// list.
			mesh.Clear();
			mesh.SetVertices(verts);
			mesh.SetColors(colors);
			mesh.SetTriangles(tris, 0);
			mesh.RecalculateBounds();
		}

		// Scheibe am Boden mit weichem Rand, hoch genug gehoben, dass sie nicht im Strassenpflaster versinkt
		static void Disc(Vector3 center, float radius, Color color, float fillAlpha, float edgeAlpha,
			List<Vector3> verts, List<Color> colors, List<int> tris)
		{
			// Bodenhoehe aus dem Strassenprofil, nie unter Null.
			Vector3 Point(float r, float angle)
			{
				Vector3 p = center + new Vector3(Mathf.Cos(angle) * r, 0f, Mathf.Sin(angle) * r);
				// Vertices sit 0.8 above the ground, and ground below zero is raised to zero
				// first.
				p.y = Mathf.Max(Roads.RoadCurve.Ground(p), 0f) + 0.8f;
				return p;
			}

			// Radius 700 gives ceil(17.5)=18, clamped to 12 rings and a 6-unit band. Radius 100
			// gives 3 rings and a 2-unit band.
			int rings = Mathf.Clamp(Mathf.CeilToInt(radius / 40f), 3, 12);
			float band = Mathf.Clamp(radius * 0.02f, 1.5f, 6f);

			int c0 = verts.Count;
			verts.Add(Point(0f, 0f));
			colors.Add(new Color(color.r, color.g, color.b, fillAlpha));
			for (int ring = 1; ring <= rings; ring++)
			{
				// Fill rings are spaced evenly out to radius − band, and the edge band covers the
				// rest.
				float r = (radius - band) * ring / rings;
				for (int i = 0; i < Segments; i++)
				{
					verts.Add(Point(r, i * Mathf.PI * 2f / Segments));
					colors.Add(new Color(color.r, color.g, color.b, fillAlpha));
				}
			}
			for (int i = 0; i < Segments; i++)
			{
				// Fan from the center vertex c0 to the first ring, wrapping the last segment back
				// to index 0.
				int a = c0 + 1 + i, b = c0 + 1 + (i + 1) % Segments;
				tris.Add(c0); tris.Add(b); tris.Add(a);
			}
			for (int ring = 1; ring < rings; ring++)
			{
				// Two triangles per segment join each ring to the next one out.
				int inner = c0 + 1 + (ring - 1) * Segments, outer = inner + Segments;
				for (int i = 0; i < Segments; i++)
				{
					int i2 = (i + 1) % Segments;
					tris.Add(inner + i); tris.Add(outer + i2); tris.Add(outer + i);
					tris.Add(inner + i); tris.Add(inner + i2); tris.Add(outer + i2);
				}
			}

			// The edge band gets its own vertices, so its alpha can ramp from 0.4·edgeAlpha up to
			// edgeAlpha. That ramp is independent of the fill alpha at the same radius.
			int e0 = verts.Count;
			for (int i = 0; i < Segments; i++)
			{
				float a = i * Mathf.PI * 2f / Segments;
				verts.Add(Point(radius - band, a));
				colors.Add(new Color(color.r, color.g, color.b, edgeAlpha * 0.4f));
				verts.Add(Point(radius, a));
				colors.Add(new Color(color.r, color.g, color.b, edgeAlpha));
			}
			for (int i = 0; i < Segments; i++)
			{
				// Vertices alternate inner/outer, so a and b are inner and +1 is outer. % binds
				// before *, so (i+1) wraps before doubling.
				int a = e0 + i * 2, b = e0 + (i + 1) % Segments * 2;
				tris.Add(a); tris.Add(b + 1); tris.Add(a + 1);
				tris.Add(a); tris.Add(b); tris.Add(b + 1);
			}
		}
	}
}
