/*
 * Holds the data for transit stops and lines: a stop records its mode, position, station, waiting
 * count and figure objects, and a line keeps its ordered stops, the path its vehicles follow,
 * their coroutines and objects, plus rider, fare and punctuality counters. The only computed
 * values are a stop's raised track point and a line's punctuality and average delay.
 */
using System.Collections.Generic;
using QuaveLor.Building;
using UnityEngine;

namespace QuaveLor.Traffic
{
    public class TransitStop
    {
        public int Id;
        public TransitMode Mode;
        public string Name;
        public Vector3 Position;       // auf Strassen-/Schienenhoehe
        public PlacedBuilding Station;
        public int Waiting;
        public GameObject View;        // wartende Menschen
        public readonly List<GameObject> Figures = new List<GameObject>();

        // Wohin die Fahrzeuge muessen: bei S-Bahn und Zug 7 Einheiten hoeher.
        public Vector3 TrackPoint => Position +
            (Mode == TransitMode.SBahn || Mode == TransitMode.Zug ? Vector3.up * 7f : Vector3.zero);
        public int Segment = -1;
    }

    public class TransitLine
    {
        public int Id;
        public TransitMode Mode;
        public string Name;
        public Color Color;
        public readonly List<TransitStop> Stops = new List<TransitStop>();

        public int Vehicles = 2;       // so viele Fahrzeuge auf der Strecke
        public bool Alive = true;
        public readonly List<Vector3> Path = new List<Vector3>();
        public readonly List<int> StationIndex = new List<int>(); // Pfadindex je Haltestelle
        public readonly List<UnityEngine.Coroutine> Runners = new List<UnityEngine.Coroutine>();
        public readonly List<GameObject> Trains = new List<GameObject>();
        public int RidersToday, RidersMonth, FaresMonth;
        public bool NightService = true;   // nachts fahren

        public readonly List<float> PlannedOffset = new List<float>();
        public GameObject Track;

        internal readonly List<RailNetwork.Segment> Segs = new List<RailNetwork.Segment>();
        internal readonly List<bool> SegForward = new List<bool>();
        public float Takt;
        public int OnTime, Late;
        public float DelaySum;
        public float LastSlotA, LastSlotB;
        internal float NextSlotA, NextSlotB;

        // Puenktlichkeit als Anteil: ohne gewertete Fahrt gilt die Linie als puenktlich.
        public float Punctuality => OnTime + Late == 0 ? 1f : (float)OnTime / (OnTime + Late);
        /// <summary>
        /// Spreads the summed delay over all rated trips, so a DelaySum of 12 over 4 trips gives 3,
        /// and 0 when nothing is rated yet.
        /// </summary>
        public float AverageDelay => OnTime + Late == 0 ? 0f : DelaySum / (OnTime + Late);
    }
}
