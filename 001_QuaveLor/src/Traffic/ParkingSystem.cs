/*
 * Reserves parking for trips. Reserve first looks within 180 m of the destination for a parking
 * building with free capacity, then for a free curb slot, and only if both fail widens the search
 * to 650 m. Widened searches are counted, with their distance in kilometres, and a reservation
 * that finds nothing counts as a failure. Occupancy is kept as sets of slot indices per parking
 * building and per segment side, so Release needs the same Spot back to free its slot. The daily
 * counters reset at the first reservation after GameClock's day changes.
 */
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Core;
using QuaveLor.Roads;
using UnityEngine;
namespace QuaveLor.Traffic{
/// <summary>Belegt Parkflächen und freie Straßenchips. Ein Parkplatzgebäude hat Plätze nach Fußabdruck; am Straßenrand sind es 7 m je Chip und Seite.</summary>
public class ParkingSystem:MonoBehaviour{public const float NearRadius=180f,SearchRadius=650f;const float StreetSpacing=7f;
/// <summary>
/// Instance is whichever component ran Awake last. Reserve falls back to RoadGraph.Instance when
/// graph is unassigned.
/// </summary>
public static ParkingSystem Instance{get;private set;}[SerializeField]private RoadGraph graph;
public int ParkedNow{get;private set;}public int SearchesToday{get;private set;}public int FailedToday{get;private set;}public float SearchKmToday{get;private set;}
/// <summary>
/// day starts at -1 so the first RollDay always resets the counters.
/// </summary>
readonly Dictionary<PlacedBuilding,HashSet<int>>lotUse=new();readonly Dictionary<long,HashSet<int>>streetUse=new();int day=-1;
private void Awake()=>Instance=this;
/// <summary>
/// An explicit capacity wins. Otherwise a 4×3 footprint gives 36 places as a Parkplatz or 144 as a
/// Parkhaus. Other roles give 0.
/// </summary>
public static int CapacityOf(PlacedBuilding b){var d=b!=null?b.Definition:null;if(d==null||(d.Role!=BuildingRole.Parkplatz&&d.Role!=BuildingRole.Parkhaus))return 0;return d.capacity>0?d.capacity:d.footprint.x*d.footprint.y*(d.Role==BuildingRole.Parkhaus?12:3);}
public int FreeIn(PlacedBuilding lot)=>CapacityOf(lot)-(lotUse.TryGetValue(lot,out var u)?u.Count:0);

public Spot Reserve(Vector3 destination){if(graph==null)graph=RoadGraph.Instance;RollDay();var s=FindLot(destination,NearRadius)??FindStreet(destination,NearRadius);
// Only reservations outside the 180 m radius count as searches. SearchMeters 150 adds 0.3 km.
if(s==null){s=FindLot(destination,SearchRadius)??FindStreet(destination,SearchRadius);if(s!=null){SearchesToday++;SearchKmToday+=s.SearchMeters*2/1000f;}else FailedToday++;}
if(s!=null)ParkedNow++;return s;}
/// <summary>
/// Frees the slot index in the set it came from. ParkedNow is clamped so it never drops below zero.
/// </summary>
public void Release(Spot spot){if(spot==null)return;if(spot.Lot!=null){if(lotUse.TryGetValue(spot.Lot,out var u))u.Remove(spot.Slot);}else if(streetUse.TryGetValue(Key(spot.Segment,spot.RightSide),out var u))u.Remove(spot.Slot);ParkedNow=Mathf.Max(0,ParkedNow-1);}
/// <summary>
/// Key packs segment and side into one number: segment 5 gives 11 on the right and 10 on the left.
/// </summary>
private void RollDay(){var d=GameClock.Instance!=null?GameClock.Instance.Day:0;if(d==day)return;day=d;SearchesToday=FailedToday=0;SearchKmToday=0;}static long Key(int segment,bool right)=>segment*2L+(right?1:0);

private Spot FindLot(Vector3 destination,float radius){PlacedBuilding best=null;float bestSqr=radius*radius;
// The strict < keeps the first of equally distant buildings, and Parkplatz roles are scanned
// before Parkhaus.
foreach(var role in new[]{BuildingRole.Parkplatz,BuildingRole.Parkhaus})foreach(var lot in CityStats.WithRole(role)){if(lot==null||FreeIn(lot)<=0)continue;float q=(lot.transform.position-destination).sqrMagnitude;if(q<bestSqr){bestSqr=q;best=lot;}}
// Takes the lowest free index, so slots freed by Release are reused first.
if(best==null)return null;if(!lotUse.TryGetValue(best,out var used))lotUse[best]=used=new HashSet<int>();int slot=0;while(used.Contains(slot))slot++;used.Add(slot);
// If no road segment is found within 80 m, the slot just taken is handed back before failing.
int segment=best.RoadSegmentId>=0&&graph.Segment(best.RoadSegmentId)!=null?best.RoadSegmentId:graph.FindSegment(best.transform.position,80,out _,out _);if(segment<0){used.Remove(slot);return null;}
// The curve parameter is scaled by segment length to give a distance along the entrance segment.
var entrance=graph.Segment(segment);float distance=graph.CurveOf(entrance).ClosestT(best.transform.position,out _)*entrance.length;
var pose=LotPose(best,slot);
// Only the part beyond 90 m counts as searching: a building 200 m away gives 110.
return new Spot{Lot=best,Segment=segment,Distance=distance,Slot=slot,Position=pose.position,Rotation=pose.rotation,SearchMeters=Mathf.Max(0,Mathf.Sqrt(bestSqr)-90)};}
/// <summary>Slots fill rows of equal columns; a parking garage stacks further slots on decks.</summary>
static(Vector3 position,Quaternion rotation)LotPose(PlacedBuilding lot,int slot){var size=lot.Definition.FootprintMeters;int columns=Mathf.Max(1,Mathf.FloorToInt((size.x-2)/2.6f)),rows=Mathf.Max(1,Mathf.FloorToInt((size.y-2)/5.5f));int perDeck=columns*rows;int level=lot.Definition.Role==BuildingRole.Parkhaus?slot/perDeck:0;int index=slot%perDeck;
// Example: a 20×16 m footprint gives 6 columns and 2 rows, 12 slots per deck. Slot 14 in a
// Parkhaus is deck 1, index 2, column 2, row 0, so x = -8.7 + 2.5×2.9 = -1.45.
float x=-size.x*.5f+1.3f+((index%columns)+.5f)*(size.x-2.6f)/columns,z=-size.y*.5f+1.2f+((index/columns)+.5f)*(size.y-2.4f)/rows;
// Each deck adds 3 m of height. Odd rows are turned 180° to face the opposite way.
var local=new Vector3(x,.10f+level*3,z);bool second=(index/columns)%2==1;
return(lot.transform.TransformPoint(local),lot.transform.rotation*Quaternion.Euler(0,second?180:0,0));}

private Spot FindStreet(Vector3 destination,float radius){Spot best=null;float bestDistance=float.MaxValue;
foreach(var r in graph.Segments){
    // Skips highways, one-way roads, roundabouts and roads under 7.5 m wide. The bounds test
    // cheaply rejects curves before ClosestT runs.
    if(r.type==null||r.type.isHighway||r.type.oneWay||r.type.roundabout||r.type.width<7.5f)continue;var curve=graph.CurveOf(r);if(!curve.FlatBounds(radius).Contains(RoadCurve.Flat(destination)))continue;
    float t=curve.ClosestT(destination,out float meters);if(meters>radius||meters>=bestDistance)continue;
    // 5 m is kept clear at each trimmed end. Example: length 100 with trims 8 and 6 gives
    // floor(76/7) = 10 slots.
    int slots=Mathf.FloorToInt((r.length-r.trimA-r.trimB-10)/StreetSpacing);if(slots<=0)continue;
    // The right side is tried first. The loop breaks after the first side that yields a slot.
    foreach(bool right in new[]{true,false}){long key=Key(r.id,right);if(!streetUse.TryGetValue(key,out var used))streetUse[key]=used=new HashSet<int>();if(used.Count>=slots)continue;
        // Example: a closest point 50 m along with trimA 8 gives round(37/7) = slot 5.
        int preferred=Mathf.Clamp(Mathf.RoundToInt((Mathf.Clamp(t*r.length,r.trimA+5,r.length-r.trimB-5)-r.trimA-5)/StreetSpacing),0,slots-1);int found=-1;
    // Searches outward from the preferred slot, trying the higher index before the lower one at
    // each step.
    for(int offset=0;offset<slots&&found<0;offset++){int a=preferred+offset,b=preferred-offset;if(a<slots&&!used.Contains(a))found=a;else if(b>=0&&!used.Contains(b))found=b;}
    // Slot 5 in that example sits at 8 + 5 + 5.5×7 = 51.5 m. Curb search distance counts only
    // beyond 40 m.
    if(found<0)continue;bestDistance=meters;best=new Spot{Segment=r.id,RightSide=right,Slot=found,Distance=r.trimA+5+(found+.5f)*StreetSpacing,SearchMeters=Mathf.Max(0,meters-40)};break;
}}
// Only the winning segment's slot is marked used, after all segments were compared.
if(best==null)return null;streetUse[Key(best.Segment,best.RightSide)].Add(best.Slot);
// Left-side slots are measured from the other end, so Point walks the segment backward and its
// right-hand offset lands on the left curb.
var road=graph.Segment(best.Segment);bool onRight=best.RightSide;float distance=onRight?best.Distance:road.length-best.Distance;
// The car sits 0.65 m beyond the roadway's half-width: width 14 with 2 m sidewalks gives 5.65.
float lane=(road.type.width-road.type.sidewalkWidth*2)*.5f+.65f;best.Position=LaneMath.Point(graph,road,onRight,distance,lane,out Vector3 forward)+Vector3.up*.08f;
// A near-zero direction falls back to world forward, so LookRotation always gets a usable vector.
best.Rotation=Quaternion.LookRotation(forward.sqrMagnitude>.01f?forward:Vector3.forward);
return best;}

/// <summary>One reserved bay or free curb chip.</summary>
public class Spot{public PlacedBuilding Lot;public int Segment;public float Distance;public bool RightSide;public int Slot;public float SearchMeters;public Vector3 Position;public Quaternion Rotation;}
}}
