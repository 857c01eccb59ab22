/*
 * Holds a complete game snapshot as plain serializable classes. The SaveGame root keeps the clock,
 * economy, road network, zones, buildings and politics, along with the State objects that single
 * systems produce, such as the ResearchSystem.State that Capture returns and Restore accepts. The
 * small classes below each describe one record, such as a road node, a segment, a crosswalk or a
 * building placement. Collections and the clock and economy records start out empty rather than
 * null, while the per-system State fields stay null until set.
 */
using System;
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Citizens;
using QuaveLor.Goods;
using QuaveLor.Player;
using QuaveLor.Politics;
using QuaveLor.Traffic;
using QuaveLor.Utilities;
using QuaveLor.World;
using UnityEngine;

namespace QuaveLor.Core
{
    /// <summary>
    /// Spielstand.
    ///
    /// Was alles gespeichert wird:
    ///  – Straßennetz (Knoten, Segmente, Zebrastreifen)
    ///  – Gebäude (Typ + Position)
    ///  – Budget-Prozente, Tag und Uhrzeit
    ///  – Name
    /// </summary>
    [Serializable]
    public class SaveGame
    {
        public const int CurrentVersion = 1;

        /// <summary>
        /// Defaults to CurrentVersion, so every newly created snapshot carries the current format
        /// number.
        /// </summary>
        public int version = CurrentVersion;

        public string name;
        public string savedAt;

        /// <summary>
        /// Initialized so a new snapshot never has a null clock or economy record.
        /// </summary>
        public ClockState clock = new();
        public EconomyState economy = new();

        // Straßennetz
        public List<NodeState> nodes = new();
        public List<SegmentState> segments = new();
        public List<CrosswalkState> crosswalks = new();

        // Zonen und Gebäude
        public List<ZoneState> zones = new();
        public List<BuildingState> buildings = new();
        public List<RuleState> distanceRules = new();
        public List<bool> zoneRequirements = new();

        public List<string> policies = new();
        public List<string> mods = new();
        public string rulingParty = "du";
        public bool candidate = true;

        public int nextRoadId;
        public int nextElection;
        public bool ousted;

        /// <summary>
        /// This and the following system State fields have no initializer and are null unless set,
        /// so readers must expect null; ResearchSystem.Restore, for one, returns unchanged on null.
        /// </summary>
        public UnlockManager.State unlocks;

        public PartySystem.State party;
        public WeatherEffects.State weatherEffects;

        public DamageSystem.State damage;
        public NeighborhoodSystem.State neighborhoods;
        public CitizenSystem.State people;
        public LifeCycleSystem.State lifeCycle;
        public CareerSystem.State career;
        public MayorSave mayor;
        public MapSettings map;
        /// <summary>Szenario aus dem Startmenü.</summary>
        public string scenario;

        /// <summary>
        /// Vector3 and float fields are value types, so they default to zero instead of null.
        /// </summary>
        public CharacterProfile character;
        public Vector3 mayorPosition;
        public float mayorYaw;
        public Vector3 cameraFocus;

        public TransitSystem.State transit;
        public WeatherSystem.State weather;
        public PowerGrid.State powerLines;
        public SeasonSystem.State season;
        public CultureSystem.State culture;
        public ResearchSystem.State research;
        public ProductionSystem.State production;
        public CouncilSystem.State council;
        public MediaSystem.State media;
        public CampaignSystem.State campaign;
        public ReferendumSystem.State referendum;
        /// <summary>
        /// Unlike the other lists in SaveGame, storage has no initializer and starts out null.
        /// </summary>
        public List<UtilityNetwork.StorageState> storage;
        public MilestoneSystem.State milestones;
    }

    [Serializable]
    public class ClockState
    {
        public int day;
        public int month;
        public int year;
        public int speed;
        public float timeOfDay;
        /// <summary>
        /// A double, unlike the integer calendar fields, so fractional elapsed days are kept.
        /// </summary>
        public double elapsedDays;
    }

    [Serializable]
    public class EconomyState
    {
        public int money;
        public int residentialTax;
        public int commercialTax;
        public int industrialTax;
        public int roadMaintenance;
        /// <summary>
        /// Starts as an empty list, so an economy record without loans holds zero entries rather
        /// than null.
        /// </summary>
        public List<Loan> loans = new();
    }

    [Serializable]
    public class NodeState
    {
        public int id;
        public Vector3 position;
        public float elevation;
    }

    [Serializable]
    public class SegmentState
    {
        public int id;
        public int a;
        public int b;
        public Vector3 control;
        public string type;
        public float condition;
    }

    [Serializable]
    public class CrosswalkState
    {
        public int segment;
        public float distance;
        public bool manual;
    }

    [Serializable]
    public class ZoneState
    {
        public Vector3 center;
        public int zone;
    }

    [Serializable]
    public class MayorSave
    {
        public MayorLife.State life;
        /// <summary>
        /// Starts empty, like properties below, so a new MayorSave has both lists.
        /// </summary>
        public List<MayorHome.LayoutState> furniture = new();
        public List<LandlordSystem.OwnedState> properties = new();
    }

    [Serializable]
    public class BuildingState
    {
        /// <summary>
        /// The definition is kept as a string, so a building is stored by a text key rather than by
        /// an object reference.
        /// </summary>
        public string definition;
        public Vector3 position;
        public float yaw;
        public bool grown;

        public bool complete;
        public float constructionProgress;
        public int roadSegment;
        public int goods;
        public float growth;

        /// <summary>Belegung (-1: unverändert).</summary>
        public int occupants = -1;

        /// <summary>Zustand des Gebäudes (0–1).</summary>
        public float condition = 1f;
    }

    /// <summary>
    /// Each RuleState pairs an on/off flag with an integer radius; SaveGame keeps a list of them in
    /// distanceRules.
    /// </summary>
    [Serializable]
    public class RuleState
    {
        public bool enabled;
        public int radius;
    }
}
