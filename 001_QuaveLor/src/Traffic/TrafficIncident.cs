/*
 * Holds one traffic incident: kind, position, injured count, fire and cause, start time, cleared
 * flag, owner ids, involved vehicles, and a Segment field starting at -1.
 */
using System.Collections.Generic;
using UnityEngine;

namespace QuaveLor.Traffic {

public class TrafficIncident {
    public int Id;
    public IncidentKind Kind;
    public Vector3 Position;
    public int Injured;
    public bool Fire;                  // brennendes Wrack
    public bool MayorInvolved;
    public string Cause;
    public float Started;
    public bool Cleared;                // Strecke wieder freigegeben
    public readonly List<int> Owners = new List<int>();
    internal readonly List<object> Vehicles = new List<object>();
    public int Segment = -1;
}
}
