/*
 * Asset type for one kind of road, created through Unity's Create menu and edited in the
 * inspector. It holds the menu entry, the cross-section and surface material, behaviour flags and
 * costs as plain fields, with no logic of its own. RoundaboutIslands reads width and roundabout
 * from it, and RoundaboutTool keeps one as the type for the ring road it builds.
 */
using UnityEngine;

namespace QuaveLor.Roads
{
    [CreateAssetMenu(menuName = "QuaveLor/Straßentyp", fileName = "NeuerStrassentyp")]
    public class RoadTypeDefinition : ScriptableObject
    {
        [Header("Menü")]
        public string displayName = "Straße";
        [TextArea]
        public string description;
        public Texture2D icon;
        public int sortOrder;
        public int unlockPopulation;

        [Header("Querschnitt")]
        public float width = 8f;
        [Tooltip("Gehwegbreite je Seite (für Zebrastreifen)")]
        public float sidewalkWidth = 1.2f;
        public Material surface;
        [Tooltip("Länge, die eine Texturkachel abdeckt")]
        public float textureLength = 12f;
        public bool zoneable = true;

        [Header("Eigenschaften")]
        [Tooltip("Autobahn/Rampe: keine Zonen, keine Ampeln, keine Fußgänger")]
        public bool isHighway;
        public bool oneWay;
        [Tooltip("Fahrbahn eines Kreisverkehrs: Einbahn gegen den Uhrzeigersinn, Verkehr im Kreis hat Vorfahrt, keine Ampeln")]
        public bool roundabout;
        [Tooltip("Fußweg: nur für Fußgänger – keine Autos, keine Ampeln, keine Zonen; an Straßen entsteht ein Zebrastreifen")]
        public bool footpath;
        [Tooltip("Tramtrasse in der Mitte: zwei Gleise auf eigenem Gleisbett zwischen den Fahrbahnen; Trams fahren dort, Autos außen")]
        public bool tramMedian;
        [Tooltip("Radwege beidseitig auf Gehweghöhe zwischen Gehweg und Bordstein (Gehweg außen 1,5 m)")]
        public bool bikeLanes;
        [Tooltip("Eigenständiger Radweg (zusammen mit footpath): keine Autos, an Straßen eine Querung")]
        public bool bikePath;
        public bool medianTrees;
        public bool medianBarrier;

        [Header("Kosten")]
        public float costPerMeter = 20f;
        [Tooltip("Instandhaltung pro Meter und Monat bei 100 %")]
        public float upkeepPerMeter = 0.5f;
    }
}
