/*
 * Builds a UI Toolkit overlay on the first Update where the document root has children, then
 * refreshes it every frame while the avatar walks. The overlay has a quarter-circle gauge of six
 * need values with clock, day, money and a hint line, a compass strip with heading and home/marker
 * icons, a round minimap and a full map that can be toggled. The static Marker, MarkerName and
 * MapOpen are shared state: map clicks, result buttons and SetMarker write the marker, while the
 * compass, minimap, map pins and distance texts read it, and UpdateCompass clears it once the
 * avatar is within 8 m. The minimap and the full map both draw roads and building footprints
 * through DrawCity over one terrain texture from BakeTerrain, each turning world x/z into pixels
 * with its own scale. ToggleMap switches cursor lock, camera input and avatar input together, and
 * Update calls it to close the map whenever the compass is hidden.
 */
using System;
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Core;
using QuaveLor.Player;
using QuaveLor.Traffic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace QuaveLor.UI
{
    // On-foot HUD: a need gauge with clock, day and money in the lower-left corner, a compass strip at the top,
    // a round minimap, and a full map (opened with M) for searching places and setting a navigation marker.
    [RequireComponent(typeof(UIDocument))]
    public class NavigationHud : MonoBehaviour
    {
        static readonly System.Globalization.CultureInfo German = System.Globalization.CultureInfo.GetCultureInfo("de-DE");

        static readonly Color Panel = new Color(0.07f, 0.09f, 0.12f, 0.94f);
        static readonly Color Accent = new Color(0.98f, 0.78f, 0.32f);
        static readonly Color Dim = new Color(0.7f, 0.74f, 0.8f);
        static readonly Color MarkerColor = new Color(0.95f, 0.3f, 0.25f);

        // Shared navigation target. null = none.
        public static Vector3? Marker { get; private set; }
        /// <summary>
        /// Label that belongs to Marker; SetMarker and ClearMarker always set or clear both
        /// together, and the pins, compass and side panel show it next to the target.
        /// </summary>
        public static string MarkerName { get; private set; }
        /// <summary>
        /// Only ToggleMap flips this; Update uses it to hide the minimap, to decide whether Esc
        /// closes the map, and to refresh pins and search results.
        /// </summary>
        public static bool MapOpen { get; private set; }

        /// <summary>
        /// When left unassigned, Walking counts as true, so the HUD behaves as if the avatar were
        /// always on foot.
        /// </summary>
        [SerializeField] ViewModeManager viewModes;
        [SerializeField] MayorController mayor;
        /// <summary>
        /// Optional; without it the clock and day labels keep the empty text Build gave them.
        /// </summary>
        [SerializeField] Core.GameClock clock;

        /// <summary>
        /// The index order matches the values array filled in Update (MayorLife hunger, thirst,
        /// energy, hygiene, fun, then avatar stamina) and also selects gauge sector i and ring
        /// label i; Item1 is the text passed to GameSettings.T, Item2 the segment colour.
        /// </summary>
        static readonly (string, Color)[] Rings =
        {
            ("Hunger", new Color(0.95f, 0.62f, 0.25f)), ("Durst", new Color(0.3f, 0.65f, 0.95f)),
            ("Schlaf", new Color(0.6f, 0.5f, 0.95f)), ("Hygiene", new Color(0.35f, 0.85f, 0.8f)),
            ("Spaß", new Color(0.95f, 0.45f, 0.7f)), ("Ausdauer", new Color(0.55f, 0.88f, 0.4f)),
        };

        /// <summary>
        /// Outer and Inner are the radii of the gauge ring in pixels, measured from a centre Inset
        /// pixels in from the bottom-left corner; Inset is also reused as padding and as the
        /// half-width of compass pins.
        /// </summary>
        const float Outer = 200f, Inner = 108f, Inset = 12f;
        /// <summary>
        /// Six sectors plus five gaps fill exactly a quarter turn: (90 - 5 × 1.6) / 6 = 82 / 6 ≈
        /// 13.67° per sector.
        /// </summary>
        const float SectorGap = 1.6f, SectorSpan = (90f - 5 * SectorGap) / 6;

        /// <summary>
        /// Painter2D angles grow clockwise on screen with 0° pointing right, so -90° points
        /// straight up; sector 0 starts at -90° and sector 5 starts at -90 + 5 × 15.27 ≈ -13.67°
        /// and ends at 0°, sweeping the upper-right quarter.
        /// </summary>
        static float SectorStart(int i) => -90f + i * (SectorSpan + SectorGap);

        VisualElement root, gauge, compass, map, mapClip, mapContent, results;
        /// <summary>
        /// One label per need, placed along the ring in Build and retexted every frame in Update.
        /// </summary>
        readonly Label[] ringLabels = new Label[6];
        /// <summary>
        /// Filled by Update each frame and read by DrawGauge, so the gauge always draws the values
        /// of the last Update.
        /// </summary>
        readonly float[] values = new float[6];
        Label headingLabel;
        Label homePin, markerPin, hint, clockLabel, dayLabel, moneyLabel, distanceLabel, markerIcon, homeIcon, mapInfo;
        TextField search;
        readonly Label[] compassLetters = new Label[8];
        /// <summary>
        /// Baked once at 384 × 384 by whichever of UpdateMini or ToggleMap runs first, then shared
        /// by both maps.
        /// </summary>
        Texture2D terrainTexture;

        // Map camera: world rectangle <-> map-space pixels.
        Rect world;
        /// <summary>
        /// Pixels per metre on the full map; the geometry callback only refits while this is still
        /// at or below 1.
        /// </summary>
        float zoom = 1f;
        /// <summary>
        /// Pixel offset of the map content's top-left corner inside the clipping canvas; ApplyView
        /// writes it into the content's left/top.
        /// </summary>
        Vector2 pan;
        bool dragging;
        /// <summary>
        /// Pointer position and pan value at the start of a right- or middle-button drag; OnMapMove
        /// adds the pointer's movement to panStart.
        /// </summary>
        Vector2 dragStart, panStart;
        /// <summary>
        /// Seconds until Update rebuilds the result list again; FillResults resets it to 3 on every
        /// call.
        /// </summary>
        float resultsRefresh;

        /// <summary>
        /// An unassigned view-mode manager counts as walking.
        /// </summary>
        bool Walking => viewModes == null || viewModes.Mode == ViewMode.Walk;
        /// <summary>
        /// True while inside the mayor's home or a shop; this hides the compass, distance label and
        /// minimap and makes Update close the full map.
        /// </summary>
        static bool Interior => MayorHome.Instance != null && MayorHome.Instance.Inside
            || ShopVisit.Instance != null && ShopVisit.Instance.Inside;

        /// <summary>
        /// Replaces any earlier target without checks; the pins and texts pick up the new values
        /// the next time they are updated.
        /// </summary>
        public static void SetMarker(Vector3 position, string name)
        {
            Marker = position; MarkerName = name;
        }
        public static void ClearMarker() { Marker = null; MarkerName = null; }

        /// <summary>
        /// Creates every HUD element once and attaches it to the document root; BuildMap runs
        /// before BuildMini because the minimap content is sized from the world rectangle that
        /// BuildMap computes.
        /// </summary>
        void Build()
        {
            root = GetComponent<UIDocument>().rootVisualElement;
            // With no root or an empty tree yet, root is reset to null so that Update calls Build
            // again on the next frame.
            if (root == null || root.childCount == 0) { root = null; return; }

            // --- Need gauge (bottom-left), also the clock ---
            gauge = new VisualElement { pickingMode = PickingMode.Ignore };
            gauge.style.position = Position.Absolute;
            gauge.style.left = 0; gauge.style.bottom = 0;
            // 212 = Outer + Inset, so with the centre at (12, 200) the outer arcs of radius 200
            // reach exactly the top and right edges of the box.
            gauge.style.width = 212; gauge.style.height = 212;
            // Repainted by Update's MarkDirtyRepaint every frame, which also drives the blinking
            // of critical segments.
            gauge.generateVisualContent += DrawGauge;
            root.Add(gauge);

            // Clock, day, money and hint stack inside the quarter-disc drawn behind the inner
            // radius.
            var center = new VisualElement { pickingMode = PickingMode.Ignore };
            center.style.position = Position.Absolute;
            center.style.left = 22; center.style.bottom = 20;
            gauge.Add(center);
            clockLabel = Text("", 22, Color.white, true); center.Add(clockLabel);
            dayLabel = Text("", 11, Dim); center.Add(dayLabel);
            moneyLabel = Text("", 14, Accent, true); center.Add(moneyLabel);
            hint = Text("", 10, Dim); hint.style.marginTop = 3; center.Add(hint);

            // Need names around the same arcs as the gauge segments, rotated to follow the radius.
            for (int i = 0; i < Rings.Length; i++)
            {
                // Each label sits at the middle angle of its sector, on the mid radius (108 + 200)
                // / 2 = 154; for i = 0 the angle is -90 + 6.83 ≈ -83.2°.
                float ang = SectorStart(i) + SectorSpan * 0.5f, r = (Inner + Outer) * 0.5f;
                var lbl = Text("", 11, Color.white, true);
                lbl.style.position = Position.Absolute;
                lbl.style.width = 96; lbl.style.height = 16; lbl.style.unityTextAlign = TextAnchor.MiddleCenter;
                lbl.style.whiteSpace = WhiteSpace.NoWrap;
                lbl.style.unityTextOutlineColor = new Color(0, 0, 0, 0.8f); lbl.style.unityTextOutlineWidth = 0.4f;
                // Subtracting 48 and 8 (half of the 96 × 16 box) centres the label on that point:
                // for i = 0, left ≈ 12 + cos(-83.2°) × 154 - 48 ≈ -17.7 and top ≈ 200 - 152.9 - 8
                // ≈ 39.1.
                lbl.style.left = Inset + Mathf.Cos(ang * Mathf.Deg2Rad) * r - 48;
                lbl.style.top = Outer + Mathf.Sin(ang * Mathf.Deg2Rad) * r - 8;
                // Rotating by the same angle makes the text run along the radius rather than
                // horizontally.
                lbl.style.rotate = new StyleRotate(new Angle(ang));
                ringLabels[i] = lbl;
                gauge.Add(lbl);
            }

            // --- Compass strip (top, centred) while walking ---
            compass = new VisualElement { pickingMode = PickingMode.Ignore };
            compass.style.position = Position.Absolute;
            // Left at 50% with a negative margin of half the 620 px width centres the strip
            // horizontally.
            compass.style.top = 90; compass.style.left = Length.Percent(50);
            compass.style.width = 620; compass.style.height = 34; compass.style.marginLeft = -310;
            compass.style.backgroundColor = new Color(0.05f, 0.07f, 0.10f, 0.62f);
            compass.style.borderBottomWidth = 1; compass.style.borderBottomColor = new Color(1, 1, 1, 0.10f);
            compass.style.borderTopLeftRadius = 6; compass.style.borderTopRightRadius = 6;
            compass.style.borderBottomLeftRadius = 6; compass.style.borderBottomRightRadius = 6;
            // Letters and icons placed partly beyond the strip's edges get clipped instead of
            // spilling over.
            compass.style.overflow = Overflow.Hidden;
            compass.generateVisualContent += DrawCompass;
            root.Add(compass);

            {
                // Index i stands for bearing i × 45° clockwise from north, which is how
                // UpdateCompass places them.
                var letters = new[] { "N", "NO", "O", "SO", "S", "SW", "W", "NW" };
                for (int i = 0; i < 8; i++)
                {
                    // Even indices are the four cardinal letters, shown larger and bold; only
                    // index 0 (north) uses the marker colour.
                    compassLetters[i] = Text(letters[i], i % 2 == 0 ? 14 : 11,
                                             i == 0 ? MarkerColor : Color.white, i % 2 == 0);
                    compassLetters[i].style.position = Position.Absolute;
                    compassLetters[i].style.top = i % 2 == 0 ? 5 : 7;
                    compassLetters[i].style.width = 30;
                    compassLetters[i].style.unityTextAlign = TextAnchor.MiddleCenter;
                    compass.Add(compassLetters[i]);
                }
            }

            // The home glyph and the downward triangle are moved every frame by PlaceOnCompass.
            homeIcon = Pin(compass, "\u2302", Accent);
            markerIcon = Pin(compass, "\u25BC", MarkerColor);

            // Placed just below the strip (top 90 + height 34) and centred the same way.
            headingLabel = Text("", 10, Dim, true);
            headingLabel.style.position = Position.Absolute;
            headingLabel.style.top = 125; headingLabel.style.left = Length.Percent(50);
            headingLabel.style.width = 60; headingLabel.style.marginLeft = -30;
            headingLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
            root.Add(headingLabel);

            // Stretches across the whole width and centres its child, so the distance label stays
            // centred whatever text it holds.
            var target = new VisualElement { pickingMode = PickingMode.Ignore };
            target.style.position = Position.Absolute;
            target.style.top = 150; target.style.left = 0; target.style.right = 0;
            target.style.alignItems = Align.Center;
            distanceLabel = Text("", 13, Color.white, true);
            distanceLabel.style.backgroundColor = new Color(0.05f, 0.07f, 0.10f, 0.75f);
            distanceLabel.style.paddingLeft = Inset; distanceLabel.style.paddingRight = Inset;
            distanceLabel.style.paddingTop = 4; distanceLabel.style.paddingBottom = 4;
            Round(distanceLabel, 12);
            distanceLabel.style.borderLeftWidth = 3; distanceLabel.style.borderLeftColor = MarkerColor;
            target.Add(distanceLabel);
            root.Add(target);

            // Must come before BuildMini, which reads world when sizing the minimap content.
            BuildMap();
            BuildMini();
        }

        // Small always-on minimap centred on the mayor, north up; the player arrow turns with the camera.
        VisualElement mini, miniContent, miniPlayer;
        Label miniHome, miniMarker, miniNorth;
        /// <summary>
        /// Starts true so that the first UpdateMini paints the road and building layer.
        /// </summary>
        bool miniDirty = true;
        /// <summary>
        /// The minimap is a 196 px circle at 0.42 px per metre; a 3000 m world gives a content
        /// element of 1260 × 1260 px.
        /// </summary>
        const float MiniSize = 196f, MiniZoom = 0.42f;

        /// <summary>
        /// Compass icons are 24 px wide; PlaceOnCompass subtracts Inset (12) from the computed x to
        /// centre them.
        /// </summary>
        static Label Pin(VisualElement parent, string glyph, Color color)
        {
            var pin = Text(glyph, 16, color, true);
            pin.style.position = Position.Absolute;
            pin.style.top = 3; pin.style.width = 24; pin.style.unityTextAlign = TextAnchor.MiddleCenter;
            pin.style.unityTextOutlineColor = Color.black; pin.style.unityTextOutlineWidth = 0.5f;
            parent.Add(pin);
            return pin;
        }

        void BuildMap()
        {
            // The world rectangle comes from the active terrain's position and size; without a
            // terrain a 3000 m square centred on the origin is used.
            var t = Terrain.activeTerrain;
            if (t != null)
            {
                var ts = t.terrainData.size;
                world = new Rect(t.transform.position.x, t.transform.position.z, ts.x, ts.z);
            }
            else world = new Rect(-1500, -1500, 3000, 3000);

            map = new VisualElement();
            map.AddToClassList("blocks-input");
            map.style.position = Position.Absolute;
            map.style.left = Length.Percent(5); map.style.right = Length.Percent(5);
            map.style.top = Length.Percent(6); map.style.bottom = Length.Percent(6);
            map.style.backgroundColor = Panel;
            map.style.flexDirection = FlexDirection.Row;
            map.style.paddingLeft = Inset; map.style.paddingRight = Inset;
            map.style.paddingTop = Inset; map.style.paddingBottom = Inset;
            Round(map, 12);
            // Stays hidden until ToggleMap opens it.
            map.style.display = DisplayStyle.None;
            root.Add(map);

            // Side panel: info + searchable list.
            var side = new VisualElement();
            side.style.width = 270; side.style.marginRight = Inset;
            map.Add(side);
            side.Add(Text(GameSettings.T("Karte"), 18, Accent, true));
            side.Add(Text(GameSettings.T("Geschäft suchen (Name oder Art, z. B. „Bäcker“, „Möbel“, „Supermarkt“):"), 11, Dim));
            search = new TextField();
            search.style.marginTop = 4;
            // Each change of the text rebuilds the whole result list at once, without waiting for
            // the refresh timer.
            search.RegisterValueChangedCallback(_ => FillResults());
            side.Add(search);
            var scroll = new ScrollView();
            scroll.style.flexGrow = 1; scroll.style.marginTop = 6;
            // FillResults clears and refills this container.
            results = scroll.contentContainer;
            side.Add(scroll);
            mapInfo = Text("", 11, Dim);
            side.Add(mapInfo);
            // Clearing also calls UpdatePins, so the map pin and the side-panel text update
            // straight away instead of waiting for the next frame.
            var clear = Button(GameSettings.T("Marker entfernen"), () => { ClearMarker(); UpdatePins(); });
            side.Add(clear);
            side.Add(Text(GameSettings.T("Linksklick: Marker setzen · Rechte Maustaste ziehen: verschieben · Mausrad: zoomen · M/Esc: schließen"), 11, Dim));

            // Map canvas showing the real city.
            mapClip = new VisualElement();
            // Hides the parts of the content that are panned or zoomed outside the canvas.
            mapClip.style.flexGrow = 1; mapClip.style.overflow = Overflow.Hidden;
            mapClip.style.backgroundColor = new Color(0.12f, 0.20f, 0.32f);
            Round(mapClip, 8);
            map.Add(mapClip);

            // Ignores picking so pointer events land on mapClip, whose local coordinates the
            // handlers then shift by pan; its left/top equal pan and its size equals world size ×
            // zoom.
            mapContent = new VisualElement { pickingMode = PickingMode.Ignore };
            mapContent.style.position = Position.Absolute;
            mapContent.generateVisualContent += DrawMapContent;
            mapClip.Add(mapContent);

            // The pins are children of mapContent, so their ToMap pixel positions move with the
            // pan without further work.
            homePin = MapPin("⌂ Zuhause", Accent);
            markerPin = MapPin("▼ Ziel", MarkerColor);

            // Left click sets a marker; right or middle button starts a drag.
            mapClip.RegisterCallback<PointerDownEvent>(OnMapDown);
            mapClip.RegisterCallback<PointerMoveEvent>(OnMapMove);
            // Ends a drag and releases the pointer captured in OnMapDown.
            mapClip.RegisterCallback<PointerUpEvent>(e =>
            {
                dragging = false;
                mapClip.ReleasePointer(e.pointerId);
            });
            mapClip.RegisterCallback<WheelEvent>(OnMapWheel);
            // Fit the whole city once the canvas has a size; geometry isn't known at build time.
            mapClip.RegisterCallback<GeometryChangedEvent>(_ => { if (zoom <= 1f) FitMap(); });
        }

        /// <summary>
        /// Creates the round minimap in the lower-right corner: a world-sized content layer that
        /// UpdateMini slides under a fixed player arrow, plus home, marker and north labels.
        /// </summary>
        void BuildMini()
        {
            mini = new VisualElement { pickingMode = PickingMode.Ignore };
            mini.style.position = Position.Absolute;
            mini.style.right = 18; mini.style.bottom = 18;
            mini.style.width = MiniSize; mini.style.height = MiniSize;
            mini.style.overflow = Overflow.Hidden;
            mini.style.backgroundColor = new Color(0.12f, 0.20f, 0.32f);
            // A radius of half the size turns the square into a circle.
            Round(mini, MiniSize * 0.5f);
            mini.style.borderLeftWidth = mini.style.borderRightWidth = mini.style.borderTopWidth = mini.style.borderBottomWidth = 2;
            var edge = new Color(1, 1, 1, 0.22f);
            mini.style.borderLeftColor = mini.style.borderRightColor = mini.style.borderTopColor = mini.style.borderBottomColor = edge;
            root.Add(mini);

            miniContent = new VisualElement { pickingMode = PickingMode.Ignore };
            miniContent.style.position = Position.Absolute;
            // The content covers the whole world at MiniZoom; UpdateMini shifts it so the avatar
            // sits at the centre.
            miniContent.style.width = world.width * MiniZoom;
            miniContent.style.height = world.height * MiniZoom;
            // Stretches the baked terrain texture over the whole content area, so texture and
            // footprints share one scale.
            miniContent.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Cover);
            miniContent.generateVisualContent += DrawMiniContent;
            mini.Add(miniContent);

            miniHome = MiniPin("\u2302", Accent);
            miniMarker = MiniPin("\u25BC", MarkerColor);

            // The 24 × 24 arrow sits at the circle's centre; only its rotation changes.
            miniPlayer = new VisualElement { pickingMode = PickingMode.Ignore };
            miniPlayer.style.position = Position.Absolute;
            miniPlayer.style.width = 24; miniPlayer.style.height = 24;
            miniPlayer.style.left = MiniSize / 2 - 12; miniPlayer.style.top = MiniSize / 2 - 12;
            miniPlayer.generateVisualContent += ctx =>
            {
                // Drawn with the tip at (12, 1), pointing up, so a rotation of 0° points north.
                var p = ctx.painter2D;
                p.fillColor = new Color(0.25f, 0.6f, 1f);
                p.strokeColor = Color.white; p.lineWidth = 2;
                p.BeginPath();
                p.MoveTo(new Vector2(12f, 1)); p.LineTo(new Vector2(21, 21));
                p.LineTo(new Vector2(12, 16)); p.LineTo(new Vector2(3, 21)); p.ClosePath();
                p.Fill(); p.Stroke();
            };
            mini.Add(miniPlayer);

            miniNorth = Text("N", 12, MarkerColor, true);
            miniNorth.style.position = Position.Absolute;
            miniNorth.style.top = 4; miniNorth.style.left = MiniSize / 2 - 6;
            miniNorth.style.unityTextOutlineColor = Color.black; miniNorth.style.unityTextOutlineWidth = 0.5f;
            mini.Add(miniNorth);

            // Redraw the roads/buildings backdrop only when the city or the road network changes.
            Building.CityStats.Changed += () => miniDirty = true;
            // This subscription only happens when the road graph already exists at build time.
            if (Roads.RoadGraph.Instance != null) Roads.RoadGraph.Instance.Changed += () => miniDirty = true;
        }

        /// <summary>
        /// Pins are 20 × 20; PlaceMiniPin subtracts 10 from each coordinate to centre them.
        /// </summary>
        Label MiniPin(string glyph, Color color)
        {
            var pin = Text(glyph, 15, color, true);
            pin.style.position = Position.Absolute;
            pin.style.width = 20; pin.style.height = 20; pin.style.unityTextAlign = TextAnchor.MiddleCenter;
            pin.style.unityTextOutlineColor = Color.black; pin.style.unityTextOutlineWidth = 0.6f;
            mini.Add(pin);
            return pin;
        }

        /// <summary>
        /// For world xMin = -1500 and yMax = 1500, the origin maps to ((0 + 1500) × 0.42, (1500 -
        /// 0) × 0.42) = (630, 630).
        /// </summary>
        Vector2 ToMini(Vector3 w) => new Vector2((w.x - world.xMin) * MiniZoom, (world.yMax - w.z) * MiniZoom);

        /// <summary>
        /// Runs only while the compass is shown and the full map is closed, and then moves the
        /// content so the avatar is centred.
        /// </summary>
        void UpdateMini()
        {
            if (terrainTexture == null) terrainTexture = BakeTerrain(384);
            // Reassigns the background only when it differs, instead of setting the style every
            // frame.
            if (miniContent.resolvedStyle.backgroundImage.texture != terrainTexture)
                miniContent.style.backgroundImage = new StyleBackground(terrainTexture);
            // The expensive road/building redraw happens only after a city or road change has set
            // the flag.
            if (miniDirty) { miniDirty = false; miniContent.MarkDirtyRepaint(); }

            // Update only gets here with mayor and MayorLife present, because walking requires
            // both.
            var me = mayor.transform.position;
            var view = ToMini(me);

            // Content is shifted so the player sits mid-circle; pins outside are clamped to the rim.
            miniContent.style.left = MiniSize / 2 - view.x;
            // Continuing the example, an avatar at (630, 630) in mini pixels gives left = top = 98
            // - 630 = -532.
            miniContent.style.top = MiniSize / 2 - view.y;
            // Only the arrow turns with the camera yaw; the map itself stays north-up.
            miniPlayer.style.rotate = new StyleRotate(new Angle(CameraYaw));

            PlaceMiniPin(miniHome, MayorLife.Instance.Home != null ? MayorLife.Instance.Home.transform.position : (Vector3?)null, me);
            PlaceMiniPin(miniMarker, Marker, me);
        }

        /// <summary>
        /// Places a pin relative to the avatar with z flipped (north up); pins beyond 84 px (98 -
        /// 14) are pulled back onto that rim and drawn at 0.8 opacity, and a null target hides the
        /// pin.
        /// </summary>
        void PlaceMiniPin(Label pin, Vector3? target, Vector3 me)
        {
            if (target == null) { pin.style.display = DisplayStyle.None; return; }
            var local = new Vector2(target.Value.x - me.x, me.z - target.Value.z) * MiniZoom;
            float radius = MiniSize / 2 - 14f;
            bool clamp = local.magnitude > radius;
            // A target 300 m east gives local (126, 0), which is clamped to (84, 0), so left = 98
            // + 84 - 10 = 172.
            if (clamp) local = local.normalized * radius;
            pin.style.display = DisplayStyle.Flex;
            pin.style.left = MiniSize / 2 + local.x - 10;
            pin.style.top = MiniSize / 2 + local.y - 10;
            pin.style.opacity = clamp ? 0.8f : 1f;
        }

        /// <summary>
        /// Draws in content pixels at MiniZoom with fewer curve samples than the full map.
        /// </summary>
        void DrawMiniContent(MeshGenerationContext ctx) => DrawCity(ctx.painter2D, ToMini, MiniZoom, detailed: false);

        // Shared backdrop renderer so the minimap and the large map never diverge.
        void DrawCity(Painter2D p, Func<Vector3, Vector2> toMap, float pxPerMeter, bool detailed)
        {
            var graph = Roads.RoadGraph.Instance;
            if (graph != null)
            {
                p.lineCap = LineCap.Round; p.lineJoin = LineJoin.Round;
                foreach (var seg in graph.Segments)
                {
                    if (seg == null || seg.type == null) continue;
                    var curve = graph.CurveOf(seg);
                    // Segment types 12 m or wider count as major routes: yellow with a minimum
                    // width of 3 px instead of 2.
                    bool route = seg.type.width >= 12f;
                    // Line width follows the real road width: an 8 m road at MiniZoom is 3.36 px,
                    // a 4 m road would be 1.68 px and is raised to the 2 px minimum.
                    p.lineWidth = Mathf.Max(route ? 3f : 2f, seg.type.width * pxPerMeter);
                    p.strokeColor = route ? new Color(0.98f, 0.82f, 0.45f) : new Color(0.93f, 0.93f, 0.90f);
                    p.BeginPath();
                    // Curves whose ApproxLength(24) exceeds 60 m are split into 12 segments (full
                    // map) or 6 (minimap); shorter ones into 3, each giving steps + 1 points.
                    int steps = curve.ApproxLength(24) > 60f ? (detailed ? 12 : 6) : 3;
                    for (int i = 0; i <= steps; i++)
                    {
                        // The curve is sampled at evenly spaced parameters from 0 to 1, both ends
                        // included.
                        var wp = toMap(curve.PointFlat((float)i / steps));
                        if (i == 0) p.MoveTo(wp); else p.LineTo(wp);
                    }
                    p.Stroke();
                }
            }
            // The mayor's home gets HomeTint instead of its category colour.
            var home = MayorLife.Instance != null ? MayorLife.Instance.Home : null;
            foreach (var b in CityStats.Buildings)
            {
                // Road buildings are skipped because the road graph already drew them.
                if (b == null || b.Definition == null || b.Definition.kind == BuildingKind.Road) continue;
                var t = b.transform;
                // LocalHalfSize.x is the half-extent along the building's right axis and .y the
                // half-extent along its forward axis, so the four corners follow its rotation.
                var half = b.LocalHalfSize;
                var right = t.right * half.x;
                var forward = t.forward * half.y;
                var c = t.position;
                p.fillColor = b == home ? HomeTint : CategoryColor(b);
                p.BeginPath();
                p.MoveTo(toMap(c - right - forward)); p.LineTo(toMap(c + right - forward));
                p.LineTo(toMap(c + right + forward)); p.LineTo(toMap(c - right + forward)); p.ClosePath();
                p.Fill();
            }
        }

        /// <summary>
        /// Map pins are children of mapContent and are positioned in content pixels by UpdatePins.
        /// </summary>
        Label MapPin(string text, Color color)
        {
            var l = Text(text, 13, color, true);
            l.style.position = Position.Absolute;
            l.style.unityTextOutlineColor = Color.black; l.style.unityTextOutlineWidth = 0.6f;
            mapContent.Add(l);
            return l;
        }

        static void Round(VisualElement e, float r)
        {
            e.style.borderTopLeftRadius = e.style.borderTopRightRadius =
                e.style.borderBottomLeftRadius = e.style.borderBottomRightRadius = r;
        }

        /// <summary>
        /// Labels ignore picking so clicks pass through to the canvas underneath, and they wrap
        /// text by default.
        /// </summary>
        static Label Text(string t, int size, Color c, bool bold = false) => new Label(t)
        {
            pickingMode = PickingMode.Ignore,
            style = { fontSize = size, color = c,
                      unityFontStyleAndWeight = bold ? FontStyle.Bold : FontStyle.Normal,
                      whiteSpace = WhiteSpace.Normal, marginTop = 1 }
        };

        /// <summary>
        /// Builds a styled flat button, which is then passed through UiKit.Hover before being
        /// returned.
        /// </summary>
        static Button Button(string t, Action click)
        {
            var b = new Button(click) { text = t };
            b.style.backgroundColor = new Color(0.22f, 0.26f, 0.33f);
            b.style.color = Color.white;
            b.style.borderLeftWidth = b.style.borderRightWidth = b.style.borderTopWidth = b.style.borderBottomWidth = 0;
            b.style.marginTop = 3; b.style.unityTextAlign = TextAnchor.MiddleLeft;
            return UiKit.Hover(b);
        }

        /// <summary>
        /// Builds lazily, sets visibility from the current mode, handles the M/Esc keys, then
        /// refreshes the gauge, compass, minimap and map in that order.
        /// </summary>
        void Update()
        {
            if (root == null) Build();
            // Still no root means the document has no content yet; everything else waits for a
            // later frame.
            if (root == null) return;

            var life = MayorLife.Instance;
            // The HUD needs an on-foot mode, a MayorLife instance and an assigned avatar; if any
            // of these is missing, every element but the map is hidden.
            bool walking = Walking && life != null && mayor != null;
            bool showCompass = walking && !Interior;
            gauge.style.display = walking ? DisplayStyle.Flex : DisplayStyle.None;
            compass.style.display = showCompass ? DisplayStyle.Flex : DisplayStyle.None;
            headingLabel.style.display = showCompass ? DisplayStyle.Flex : DisplayStyle.None;
            distanceLabel.style.display = showCompass && Marker != null ? DisplayStyle.Flex : DisplayStyle.None;
            // The minimap is hidden while the full map is open, because both show the same area.
            mini.style.display = showCompass && !MapOpen ? DisplayStyle.Flex : DisplayStyle.None;
            // Entering a building/shop closes the big map too, so it never hangs over the interior.
            if (!showCompass && MapOpen) ToggleMap();
            // When not walking, the gauge values and labels keep their last state until walking
            // resumes.
            if (!walking) return;

            var kb = Keyboard.current;
            // While the search field has focus, M is treated as text and does not close the map.
            bool typing = MapOpen && search != null && search.focusController?.focusedElement == search;
            // M toggles the map when not typing; Esc only closes it. Neither works while the pause
            // menu is open or the compass is hidden.
            if (kb != null && showCompass && !PauseMenu.IsOpen
                && (kb.mKey.wasPressedThisFrame && !typing
                    || (MapOpen && kb.escapeKey.wasPressedThisFrame)))
            {
                // Eat the Esc so nothing else handles it while closing the map.
                if (MapOpen && kb.escapeKey.wasPressedThisFrame) Core.EscapeKey.Consume();
                ToggleMap();
            }

            // Stamina is multiplied by 100 so that it shares the 0–100 scale that DrawGauge
            // divides by.
            values[0] = life.Hunger; values[1] = life.Thirst; values[2] = life.Energy;
            values[3] = life.Hygiene; values[4] = life.Fun; values[5] = mayor.Stamina * 100f;
            // Finds the lowest value; on ties the earlier index stays selected.
            int worst = 0;
            for (int i = 0; i < Rings.Length; i++)
            {
                // Values under 50 show their rounded number after the name, e.g. 42.6 becomes "…
                // 43", and are drawn fully opaque.
                bool critical = values[i] < 50f;
                ringLabels[i].text = critical ? $"{GameSettings.T(Rings[i].Item1)} {Mathf.RoundToInt(values[i])}" : GameSettings.T(Rings[i].Item1);
                ringLabels[i].style.opacity = critical ? 1f : 0.7f;
                if (values[i] < values[worst]) worst = i;
            }
            float lowest = values[worst];
            // Fades toward 0.62 when every need is at least 60, otherwise toward 1, at 2 units per
            // unscaled second; 0.62 to 1 takes about 0.19 s, even while game time is paused.
            gauge.style.opacity = Mathf.MoveTowards(gauge.resolvedStyle.opacity, lowest >= 60f ? 0.62f : 1f, Time.unscaledDeltaTime * 2f);

            if (clock != null)
            {
                clockLabel.text = GameSettings.ClockText(clock.TimeOfDay);
                dayLabel.text = string.Format(GameSettings.T("Tag {0}"), clock.Day);
            }
            // Under 30 the hint names the lowest need in the marker colour; otherwise it shows the
            // key help text.
            if (lowest < 30f)
            {
                hint.text = string.Format(GameSettings.T("! {0} knapp"), GameSettings.T(Rings[worst].Item1));
                hint.style.color = MarkerColor;
                hint.style.unityFontStyleAndWeight = FontStyle.Bold;
            }
            else
            {
                hint.text = GameSettings.T("H Handy · M Karte");
                hint.style.color = Dim;
                hint.style.unityFontStyleAndWeight = FontStyle.Normal;
            }
            // An empty string stands in when GameSettings.Money returns null.
            moneyLabel.text = GameSettings.Money(life.Wallet, false) ?? "";
            // Redrawn every frame so the blinking of values under 20 keeps animating.
            gauge.MarkDirtyRepaint();

            if (showCompass)
            {
                UpdateCompass();
                if (!MapOpen) UpdateMini();
            }

            if (MapOpen)
            {
                UpdatePins();
                // The countdown makes the list refresh every 3 s while the map is open, so the
                // listed distances follow the avatar.
                if ((resultsRefresh -= Time.unscaledDeltaTime) <= 0f) FillResults();
            }
        }

        /// <summary>
        /// Opening frees and shows the cursor and blocks camera and avatar input; closing does the
        /// reverse. On open the map is fitted, then centred on the avatar, and the list is rebuilt.
        /// </summary>
        public void ToggleMap()
        {
            MapOpen = !MapOpen;
            map.style.display = MapOpen ? DisplayStyle.Flex : DisplayStyle.None;
            Cursor.lockState = MapOpen ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = MapOpen;
            Cameras.ThirdPersonCamera.InputBlocked = MapOpen;
            if (mayor != null) mayor.InputEnabled = !MapOpen;
            // Everything below only runs when the map opens.
            if (!MapOpen) return;

            if (terrainTexture == null) terrainTexture = BakeTerrain(384);
            mapContent.style.backgroundImage = new StyleBackground(terrainTexture);
            // FitMap first sets the zoom to the whole-city fit; CenterOn then raises it to its own
            // minimum and centres the avatar.
            FitMap();
            if (mayor != null) CenterOn(mayor.transform.position);
            FillResults();
        }

        // Need gauge: six equal segments, each growing outward with the need it represents.
        void DrawGauge(MeshGenerationContext ctx)
        {
            // Draws the backing quarter-disc and its rim, then for each need an empty dark sector
            // with a coloured sector over it whose outer radius grows with the value.
            var p = ctx.painter2D;
            float h = gauge.contentRect.height;
            // The centre is the bottom-left corner moved in by Inset, matching the label placement
            // in Build.
            var center = new Vector2(Inset, h - Inset);
            // Dark quarter-disc in the corner behind the clock.
            p.fillColor = new Color(0.05f, 0.07f, 0.10f, 0.78f);
            p.BeginPath();
            p.MoveTo(center);
            // Radius 102 (Outer × 0.5 + 2) stays inside the 108 inner radius, so the disc only
            // fills the area behind the clock.
            p.Arc(center, Outer * 0.5f + 2f, -90f, 0f);
            p.ClosePath();
            p.Fill();
            p.strokeColor = new Color(1, 1, 1, 0.12f);
            p.lineWidth = 1.5f;
            p.BeginPath();
            p.Arc(center, Outer * 0.5f + 2f, -90f, 0f);
            p.Stroke();

            // Goes from 0 to 1 and back about every 1.26 s (5 rad/s), using unscaled time.
            float blink = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 5f);
            for (int i = 0; i < Rings.Length; i++)
            {
                float a0 = SectorStart(i), a1 = a0 + SectorSpan;
                Sector(p, center, Inner, Outer, a0, a1, new Color(0.05f, 0.07f, 0.10f, 0.6f));
                float f = Mathf.Clamp01(values[i] / 100f);
                var c = Rings[i].Item2;
                // Values under 40 draw more opaque (0.9 instead of 0.62).
                c.a = values[i] < 40f ? 0.9f : 0.62f;
                // Under 20 the need colour is replaced by a red that pulses toward the marker
                // colour.
                if (values[i] < 20f) c = Color.Lerp(new Color(0.75f, 0.15f, 0.12f, 0.9f), MarkerColor, blink);
                // For a value of 50 the sector reaches 108 + 92 × 0.5 = 154 px; values at or below
                // 1 draw nothing over the dark backing.
                if (f > 0.01f) Sector(p, center, Inner, Inner + (Outer - Inner) * f, a0, a1, c);
            }
        }

        /// <summary>
        /// Traces the outer arc clockwise and the inner arc back counter-clockwise, so closing the
        /// path gives a ring wedge between r0 and r1.
        /// </summary>
        static void Sector(Painter2D p, Vector2 center, float r0, float r1, float a0, float a1, Color color)
        {
            p.fillColor = color;
            p.BeginPath();
            p.Arc(center, r1, a0, a1);
            p.Arc(center, r0, a1, a0, ArcDirection.CounterClockwise);
            p.ClosePath();
            p.Fill();
        }

        // The main camera's yaw when present; the avatar's transform otherwise.
        float CameraYaw => UnityEngine.Camera.main != null
            ? UnityEngine.Camera.main.transform.eulerAngles.y
            : (mayor.transform.eulerAngles.y);

        /// <summary>
        /// Half of the field the strip shows; bearings further than this from the view direction
        /// are held at the strip's edges.
        /// </summary>
        const float CompassHalfAngle = 90f;

        // Horizontal position on the strip: the compass spans ±90° around the view direction.
        float CompassX(float bearing, out bool visible)
        {
            // Falls back to 560 px before the first layout gives the strip a width.
            float w = compass.contentRect.width > 0 ? compass.contentRect.width : 560f;
            float delta = Mathf.DeltaAngle(CameraYaw, bearing);
            visible = Mathf.Abs(delta) <= CompassHalfAngle;
            // With w = 620 and yaw 0, bearing 45° gives 310 + 45/90 × 298 = 459; a bearing more
            // than 90° away is clamped to x = 12 or 608 and reported as not visible.
            return w * 0.5f + Mathf.Clamp(delta, -CompassHalfAngle, CompassHalfAngle) / CompassHalfAngle * (w * 0.5f - Inset);
        }

        static readonly Color HomeTint = new Color(0.98f, 0.78f, 0.32f);

        void UpdateCompass()
        {
            // Brings the yaw into [0, 360) so the index and the degree readout are never negative.
            float yaw = (CameraYaw % 360f + 360f) % 360f;
            var names = new[] { "N", "NO", "O", "SO", "S", "SW", "W", "NW" };
            // Rounding to the nearest 45° step wraps through % 8: a yaw of 350 gives 7.78 → 8 → 0,
            // shown as "N 350°".
            headingLabel.text = $"{names[Mathf.RoundToInt(yaw / 45f) % 8]} {Mathf.RoundToInt(yaw)}°";
            for (int i = 0; i < 8; i++)
            {
                float x = CompassX(i * 45f, out bool on);
                compassLetters[i].style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
                // Subtracting 15 centres each 30 px wide letter on its bearing.
                compassLetters[i].style.left = x - 15f;
            }

            var me = mayor.transform.position;
            PlaceOnCompass(homeIcon, MayorLife.Instance.Home != null ? MayorLife.Instance.Home.transform.position : (Vector3?)null, me);
            PlaceOnCompass(markerIcon, Marker, me);
            if (Marker != null)
            {
                // Only horizontal distance counts, so height differences do not delay arrival.
                float dist = Vector2.Distance(new Vector2(me.x, me.z), new Vector2(Marker.Value.x, Marker.Value.z));
                // Within 8 m the arrival is written to MayorLife.Activity and the label, and the
                // marker is cleared; from the next frame Update hides the label because Marker is
                // null.
                if (dist < 8f)
                {
                    MayorLife.Instance.Activity = "Angekommen: " + MarkerName;
                    distanceLabel.text = string.Format(GameSettings.T("Ziel erreicht: {0}"), MarkerName);
                    ClearMarker();
                }
                else distanceLabel.text = MarkerName + "  ·  " + FormatDistance(dist);
            }
            compass.MarkDirtyRepaint();
        }

        /// <summary>
        /// The bearing is measured clockwise from +z, so a target due east (d = (1, 0, 0)) gives
        /// 90°; targets outside the strip stay pinned to its edge at 0.55 opacity, and a null
        /// target hides the icon.
        /// </summary>
        void PlaceOnCompass(Label icon, Vector3? target, Vector3 me)
        {
            if (target == null) { icon.style.display = DisplayStyle.None; return; }
            var d = target.Value - me;
            float bearing = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            float x = CompassX(bearing, out bool on);
            icon.style.display = DisplayStyle.Flex;
            icon.style.left = x - Inset;
            icon.style.opacity = on ? 1f : 0.55f;
        }

        /// <summary>
        /// Draws only the 15° ticks and the centre triangle; the letters and icons are positioned
        /// labels.
        /// </summary>
        void DrawCompass(MeshGenerationContext ctx)
        {
            if (mayor == null) return;
            var p = ctx.painter2D;
            float h = compass.contentRect.height;

            // Ticks every 15° between the letters, moving with the heading.
            p.lineWidth = 1.5f;
            p.strokeColor = new Color(1, 1, 1, 0.45f);
            // Steps of 15° skip the multiples of 45, where the letters already stand, leaving two
            // ticks between neighbouring letters.
            for (int a = 0; a < 360; a += 15)
            {
                if (a % 45 == 0) continue;
                float x = CompassX(a, out bool on);
                if (!on) continue;
                p.BeginPath();
                // Ticks run from 9 to 2 px above the strip's bottom edge.
                p.MoveTo(new Vector2(x, h - 9)); p.LineTo(new Vector2(x, h - 2));
                p.Stroke();
            }
            // "You" marker at dead centre.
            float w = compass.contentRect.width;
            p.fillColor = Accent;
            p.BeginPath();
            // A small upward triangle at the bottom centre marks the current view direction.
            p.MoveTo(new Vector2(w * 0.5f - 5, h)); p.LineTo(new Vector2(w * 0.5f + 5, h));
            p.LineTo(new Vector2(w * 0.5f, h - 6)); p.ClosePath();
            p.Fill();
        }

        static string FormatDistance(float m) => GameSettings.Distance(m);

        // --- Map camera ---

        Vector2 ToMap(Vector3 w) => new Vector2((w.x - world.xMin) * zoom, (world.yMax - w.z) * zoom);

        /// <summary>
        /// The inverse of ToMap for positions inside the content, with height set to 0; with zoom
        /// 0.2, xMin -1500 and yMax 1500, the content position (300, 300) maps back to (0, 0, 0).
        /// </summary>
        Vector3 ToWorld(Vector2 contentPos) =>
            new Vector3(world.xMin + contentPos.x / zoom, 0f, world.yMax - contentPos.y / zoom);

        /// <summary>
        /// Fits the whole world into the canvas, keeping the aspect ratio, and centres it; before
        /// layout gives the canvas a size it does nothing, and the geometry callback tries again.
        /// </summary>
        void FitMap()
        {
            var r = mapClip.contentRect;
            if (r.width <= 0 || r.height <= 0) return;
            // For a 1200 × 800 canvas and a 3000 m world, zoom = min(0.4, 0.267) = 0.267, and pan
            // = ((1200 - 800) / 2, 0) = (200, 0).
            zoom = Mathf.Min(r.width / world.width, r.height / world.height);
            pan = new Vector2((r.width - world.width * zoom) * 0.5f, (r.height - world.height * zoom) * 0.5f);
            ApplyView();
        }

        /// <summary>
        /// Centres the given world point, first raising the zoom to at least min(width, height) /
        /// 900.
        /// </summary>
        void CenterOn(Vector3 w)
        {
            var r = mapClip.contentRect;
            if (r.width <= 0) return;
            // For an 800 px tall canvas the floor is 800 / 900 ≈ 0.89 px per metre, so selecting a
            // place zooms in from the whole-city fit.
            zoom = Mathf.Max(zoom, Mathf.Min(r.width, r.height) / 900f);
            // The pan makes ToMap(w) + pan equal the canvas centre.
            pan = new Vector2(r.width * 0.5f, r.height * 0.5f) - ToMap(w);
            ApplyView();
        }

        /// <summary>
        /// Writes zoom and pan into the content element, requests a redraw and moves the pins;
        /// every change of zoom or pan goes through here.
        /// </summary>
        void ApplyView()
        {
            mapContent.style.width = world.width * zoom;
            mapContent.style.height = world.height * zoom;
            mapContent.style.left = pan.x;
            mapContent.style.top = pan.y;
            mapContent.MarkDirtyRepaint();
            // The pins must be repositioned here because their content-pixel positions depend on
            // zoom.
            UpdatePins();
        }

        /// <summary>
        /// Places or hides the home and marker pins in content pixels and refreshes the side-panel
        /// marker text; it returns early before BuildMap has created the content.
        /// </summary>
        void UpdatePins()
        {
            if (mapContent == null) return;
            var home = MayorLife.Instance != null ? MayorLife.Instance.Home : null;
            homePin.style.display = home != null ? DisplayStyle.Flex : DisplayStyle.None;
            if (home != null)
            {
                var p = ToMap(home.transform.position);
                // These offsets move the text so its glyph sits roughly over the point.
                homePin.style.left = p.x - 8; homePin.style.top = p.y - 10;
            }
            markerPin.style.display = Marker != null ? DisplayStyle.Flex : DisplayStyle.None;
            if (Marker != null)
            {
                var p = ToMap(Marker.Value);
                markerPin.text = "▼ " + MarkerName;
                // The marker label takes the place's name, and the offset lifts it so the triangle
                // sits above the point.
                markerPin.style.left = p.x - 7; markerPin.style.top = p.y - 18;
            }
            mapContent.MarkDirtyRepaint();
            // The side panel shows the flat distance from the avatar to the marker, or the
            // no-marker text.
            if (mapInfo != null)
                mapInfo.text = Marker != null && mayor != null
                    ? "Ziel: " + MarkerName + " – " + FormatDistance(Vector3.Distance(Flat(mayor.transform.position), Flat(Marker.Value)))
                    : GameSettings.T("Kein Marker gesetzt.");
        }

        /// <summary>
        /// Drops height so distances count only horizontal separation.
        /// </summary>
        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0, v.z);

        // Buildings, roads, transit lines/stops, player.
        void DrawMapContent(MeshGenerationContext ctx)
        {
            var p = ctx.painter2D;
            // Drawn in content pixels without pan; the element itself is moved by pan in
            // ApplyView.
            DrawCity(p, ToMap, zoom, detailed: true);

            var transit = TransitSystem.Instance;
            if (transit != null)
            {
                p.lineCap = LineCap.Round; p.lineJoin = LineJoin.Round;
                foreach (var line in transit.Lines)
                {
                    p.strokeColor = line.Color;
                    // Modes from SBahn onward in enum order get thicker lines and larger stop
                    // dots.
                    p.lineWidth = line.Mode >= TransitMode.SBahn ? 5f : 3.5f;
                    p.BeginPath();
                    // Lines with a path of more than one point are drawn along that path; the
                    // others connect their stops directly.
                    bool rail = line.Path.Count > 1;
                    // For stop-only lines other than SBahn and Zug, one extra step returns to the
                    // first stop through i % Count: 4 bus stops give the sequence 0, 1, 2, 3, 0,
                    // closing the loop.
                    int steps = rail ? line.Path.Count : line.Stops.Count + (line.Mode == TransitMode.SBahn || line.Mode == TransitMode.Zug ? 0 : 1);
                    for (int i = 0; i < steps; i++)
                    {
                        var wp = rail ? line.Path[i] : line.Stops[i % line.Stops.Count].Position;
                        if (i == 0) p.MoveTo(ToMap(wp)); else p.LineTo(ToMap(wp));
                    }
                    p.Stroke();
                }
                foreach (var stop in transit.Stops)
                {
                    // Each stop is a white dot with a dark outline, drawn over all lines.
                    var m = ToMap(stop.Position);
                    float r = stop.Mode >= TransitMode.SBahn ? 5f : 3.5f;
                    p.fillColor = Color.white;
                    p.BeginPath(); p.Arc(m, r, 0f, 360f); p.Fill();
                    p.strokeColor = new Color(0.1f, 0.12f, 0.16f);
                    p.lineWidth = 1.5f;
                    p.BeginPath(); p.Arc(m, r, 0f, 360f); p.Stroke();
                }
            }

            if (mayor != null)
            {
                var mp = ToMap(mayor.transform.position);
                // With map y growing southward, the forward vector is (sin a, -cos a): yaw 0
                // points up and yaw 90 points right (east).
                float a = mayor.transform.eulerAngles.y * Mathf.Deg2Rad;
                var fwd = new Vector2(Mathf.Sin(a), -Mathf.Cos(a));
                var right = new Vector2(-fwd.y, fwd.x);
                p.fillColor = new Color(0.25f, 0.6f, 1f);
                p.strokeColor = Color.white; p.lineWidth = 2f;
                p.BeginPath();
                // The arrow has its tip 11 px ahead, its back corners 7 px behind and 7 px to each
                // side, and a notch 3 px behind the centre.
                p.MoveTo(mp + fwd * 11f);
                p.LineTo(mp - fwd * 7f + right * 7f);
                p.LineTo(mp - fwd * 3f);
                p.LineTo(mp - fwd * 7f - right * 7f);
                p.ClosePath();
                p.Fill(); p.Stroke();
            }
        }

        // Category colour for the map; shops stand out regardless of their category.
        static Color CategoryColor(PlacedBuilding b)
        {
            // The shop check comes before the category switch, so every food or furniture building
            // gets the same blue whatever its category.
            var d = b.Definition;
            if (d.foodDemand > 0 || d.Role == BuildingRole.Moebelhaus) return new Color(0.35f, 0.60f, 0.95f);
            switch (d.category)
            {
                case BuildCategory.Wohnen: return new Color(0.82f, 0.62f, 0.50f);
                case BuildCategory.Gewerbe: return new Color(0.55f, 0.65f, 0.85f);
                case BuildCategory.Industrie: return new Color(0.75f, 0.68f, 0.45f);
                case BuildCategory.Freizeit: case BuildCategory.Parks: return new Color(0.42f, 0.70f, 0.38f);
                case BuildCategory.Landwirtschaft: return new Color(0.78f, 0.75f, 0.42f);
                default: return new Color(0.72f, 0.58f, 0.8f);
            }
        }

        // Hillshaded relief with water.
        Texture2D BakeTerrain(int n)
        {
            var tex = new Texture2D(n, n, TextureFormat.RGB24, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            // Row y = 0 is the world's south edge; Texture2D rows start at the bottom, so the
            // texture appears north-up like the footprints drawn over it.
            var h = new float[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    var w = new Vector3(world.xMin + (x + 0.5f) / n * world.width, 0,
                                        world.yMin + (y + 0.5f) / n * world.height);
                    h[y * n + x] = Roads.RoadCurve.Ground(w);
                }

            var pixels = new Color32[n * n];
            // Metres per texture cell along x, used to turn height differences into slopes.
            float cell = world.width / n;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float e = h[y * n + x];
                    // Central differences, clamped at the borders so edge cells reuse their own
                    // height on the missing side.
                    float dx = h[y * n + Mathf.Min(x + 1, n - 1)] - h[y * n + Mathf.Max(x - 1, 0)];
                    float dz = h[Mathf.Min(y + 1, n - 1) * n + x] - h[Mathf.Max(y - 1, 0) * n + x];
                    // Cheap hillshade: slopes facing northwest read brighter.
                    float shade = Mathf.Clamp(1f - (dx - dz) / (cell * 2f) * 0.6f, 0.65f, 1.25f);
                    Color c;
                    // Below 0 is water, darkening from 0 to -15; the bands above blend through
                    // shore, grass, rock and snow colours by height.
                    if (e < 0f) c = Color.Lerp(new Color(0.25f, 0.45f, 0.65f), new Color(0.12f, 0.25f, 0.45f), Mathf.InverseLerp(0, -15, e));
                    else if (e < 1.5f) c = new Color(0.82f, 0.78f, 0.60f);
                    else if (e < 60f) c = Color.Lerp(new Color(0.55f, 0.70f, 0.42f), new Color(0.38f, 0.55f, 0.32f), e / 60f);
                    else if (e < 140f) c = Color.Lerp(new Color(0.38f, 0.50f, 0.32f), new Color(0.55f, 0.52f, 0.47f), (e - 60f) / 80f);
                    else c = Color.Lerp(new Color(0.6f, 0.58f, 0.55f), new Color(0.95f, 0.95f, 0.97f), Mathf.InverseLerp(140, 220, e));
                    // Only land gets hillshade; with a flat cell the factor is 1, and with cell ≈
                    // 7.81 m and dx - dz = -5 it is 1 + 5 / 15.6 × 0.6 ≈ 1.19.
                    if (e >= 0f) c *= shade;
                    pixels[y * n + x] = c;
                }
            tex.SetPixels32(pixels);
            // Uploads the pixels to the GPU; without it the texture would not show the new
            // colours.
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Right or middle button starts a pan drag and captures the pointer so moves outside the
        /// canvas still arrive; left click turns the canvas position into world coordinates and
        /// sets a marker there.
        /// </summary>
        void OnMapDown(PointerDownEvent e)
        {
            if (e.button == 1 || e.button == 2)
            {
                dragging = true;
                dragStart = (Vector2)e.localPosition;
                panStart = pan;
                mapClip.CapturePointer(e.pointerId);
                return;
            }
            if (e.button != 0) return;
            // Subtracting pan turns the canvas-local position into content pixels, which ToWorld
            // expects.
            var w = ToWorld((Vector2)e.localPosition - pan);
            var building = BuildingAt(w);
            // A click on or near a building puts the marker at its centre with its display name;
            // elsewhere the exact point gets a generic label.
            if (building != null) SetMarker(building.transform.position, building.Definition.displayName);
            else SetMarker(w, "Markierung");
            UpdatePins();
        }

        void OnMapMove(PointerMoveEvent e)
        {
            if (!dragging) return;
            // The pan follows the pointer's total movement since the drag began.
            pan = panStart + ((Vector2)e.localPosition - dragStart);
            ApplyView();
        }

        void OnMapWheel(WheelEvent e)
        {
            // Zoom around the cursor.
            var r = mapClip.contentRect;
            // Scrolling out goes back to the whole city, never past the fit.
            float fit = Mathf.Min(r.width / world.width, r.height / world.height);
            // The world point under the cursor is remembered so the zoom keeps it in place.
            var anchor = (Vector2)e.localMousePosition;
            var wBefore = ToWorld(anchor - pan);
            // Each wheel step multiplies zoom by 0.85 (out) or 1.18 (in), clamped between the
            // whole-city fit and 6 px per metre.
            zoom = Mathf.Clamp(zoom * (e.delta.y > 0 ? 0.85f : 1.18f), fit, 6f);
            // Recomputes pan so wBefore lands under the cursor again at the new zoom.
            pan = anchor - ToMap(wBefore);
            ApplyView();
            // Stops the wheel event from also reaching the elements around the canvas.
            e.StopPropagation();
        }

        /// <summary>
        /// Returns the first non-road building in CityStats order whose footprint, widened by 2 m
        /// on every side, contains the point, or null.
        /// </summary>
        static PlacedBuilding BuildingAt(Vector3 w)
        {
            foreach (var b in CityStats.Buildings)
            {
                if (b == null || b.Definition == null || b.Definition.kind == BuildingKind.Road) continue;
                // Using the building's own height for the query point makes the inverse transform
                // compare only the horizontal offset.
                var local = b.transform.InverseTransformPoint(new Vector3(w.x, b.transform.position.y, w.z));
                var half = b.LocalHalfSize;
                if (Mathf.Abs(local.x) <= half.x + 2f && Mathf.Abs(local.z) <= half.y + 2f) return b;
            }
            return null;
        }

        /// <summary>
        /// Rebuilds the side list: transit stops when there is a query, the home entry, then up to
        /// 30 matching finished buildings sorted by distance.
        /// </summary>
        void FillResults()
        {
            // The timer is reset even when the function returns early, so Update does not retry
            // every frame.
            resultsRefresh = 3f;
            if (results == null || mayor == null) return;
            results.Clear();
            // Matching is case-insensitive substring search on the trimmed query.
            string q = search != null ? search.value.Trim().ToLowerInvariant() : "";
            var me = mayor.transform.position;

            var found = new List<(PlacedBuilding b, float d)>();
            foreach (var b in CityStats.Buildings)
            {
                if (b == null || b.Definition == null || !b.IsComplete || b.Definition.kind == BuildingKind.Road) continue;
                var d = b.Definition;
                // Food, furniture and commercial buildings count as shops.
                bool shop = d.foodDemand > 0 || d.Role == BuildingRole.Moebelhaus || d.category == BuildCategory.Gewerbe;
                // An empty query lists only shops; otherwise the query is matched against display
                // name, asset name and category, and for shops also as part of the phrase
                // "geschäft laden einkaufen", so "lad" matches every shop.
                bool match = q.Length == 0 ? shop
                    : d.displayName.ToLowerInvariant().Contains(q)
                      || d.name.ToLowerInvariant().Contains(q)
                      || d.category.ToString().ToLowerInvariant().Contains(q)
                      || (shop && "geschäft laden einkaufen".Contains(q));
                if (match) found.Add((b, Vector3.Distance(Flat(me), Flat(b.transform.position))));
            }
            // Ascending distance, nearest first.
            found.Sort((a, b) => a.d.CompareTo(b.d));

            var transit = TransitSystem.Instance;
            // Stops are listed only for a non-empty query that appears in "mode: name" or in the
            // phrase "haltestelle station bahn bus".
            if (transit != null && q.Length > 0)
            {
                foreach (var stop in transit.Stops)
                {
                    // ModeNames is indexed by the stop mode's enum value.
                    string n = TransitSystem.ModeNames[(int)stop.Mode] + ": " + stop.Name;
                    if (!n.ToLowerInvariant().Contains(q) && !"haltestelle station bahn bus".Contains(q)) continue;
                    var st = stop;
                    // Clicking a stop marks it and centres the map on it; stop buttons have no
                    // count limit and come before the home entry.
                    results.Add(Button(n + " – " + FormatDistance(Vector3.Distance(Flat(me), Flat(st.Position))),
                        () => { SetMarker(st.Position, st.Name); CenterOn(st.Position); }));
                }
            }
            var home = MayorLife.Instance != null ? MayorLife.Instance.Home : null;
            // The home entry is listed whenever a home exists, whatever the query.
            if (home != null)
                results.Add(Button("⌂ Zuhause – " + FormatDistance(Vector3.Distance(Flat(me), Flat(home.transform.position))),
                    () => Select(home, "Zuhause")));

            // The empty message refers only to buildings; stop and home buttons above it may still
            // appear.
            if (found.Count == 0)
                results.Add(Text(q.Length == 0 ? GameSettings.T("Noch keine Geschäfte in der Stadt.") : GameSettings.T("Nichts gefunden."), 12, Dim));
            // At most the 30 nearest matches become buttons.
            for (int i = 0; i < found.Count && i < 30; i++)
            {
                var b = found[i].b;
                results.Add(Button(b.Definition.displayName + " – " + FormatDistance(found[i].d),
                    () => Select(b, b.Definition.displayName)));
            }
        }

        /// <summary>
        /// Sets the marker to the building and centres the map on it.
        /// </summary>
        void Select(PlacedBuilding b, string name)
        {
            SetMarker(b.transform.position, name);
            CenterOn(b.transform.position);
        }
    }
}
