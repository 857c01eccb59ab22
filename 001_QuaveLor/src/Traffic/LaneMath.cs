/*
 * Turns road segments into lane geometry and lane offsets. Point converts a distance travelled
 * from either end of a segment into a curve parameter, takes the travel direction from the curve
 * tangent, and shifts the result sideways to the right of travel, raised 0.30 m. When MergeShape
 * reports a merged shape, Point returns the merged center instead and ignores the offset. The
 * offset helpers choose lateral distances from the segment's road type.
 */
using QuaveLor.Roads;
using System.Collections.Generic;
using UnityEngine;
namespace QuaveLor.Traffic{public static partial class LaneMath{private static readonly Dictionary<int,List<float>>tables=new();private static RoadGraph subscribed;public const float TramTrackOffset=1.65f;public static Vector3 Point(RoadGraph graph,RoadSegment s,bool forward,float distance,float offset,out Vector3 direction){var c=graph.CurveOf(s);float a=forward?distance:s.length-distance,t=RoadCurve.TAtDistance(Table(graph,s),a);var tangent=c.TangentFlat(t);direction=forward?tangent:-tangent;var right=Vector3.Cross(Vector3.up,direction).normalized;var center=c.Point(t);if(graph.MergeShape(s,a,center,out _,out float width,out Vector3 mergedCenter))return mergedCenter+Vector3.up*.30f;return center+right*offset+Vector3.up*.30f;}
/// <summary>
/// Backward travel starts at the B end, so its entry skips trimB rather than trimA.
/// </summary>
public static float EntryDistance(RoadSegment s,bool forward)=>forward?s.trimA:s.trimB;
/// <summary>
/// Example: length 100, trimA 8, trimB 5 gives an exit at 95 going forward and at 92 going
/// backward.
/// </summary>
public static float ExitDistance(RoadSegment s,bool forward)=>s.length-(forward?s.trimB:s.trimA);
public static bool TramMedian(RoadSegment s)=>s?.type!=null&&s.type.tramMedian;
public static float TramOffset(RoadSegment s)=>TramMedian(s)?TramTrackOffset:LaneOffset(s);
/// <summary>
/// Example: width 14 with 2 m sidewalks leaves a 10 m roadway, which is over 9, so the offset is
/// 3.75. An 8 m roadway gives max(1.2, 2) = 2. One-way roads drive on the centreline.
/// </summary>
public static float LaneOffset(RoadSegment s){if(s.type==null)return 2;if(s.type.oneWay)return 0;if(s.type.tramMedian)return s.type.width*.5f-s.type.sidewalkWidth-1.75f;float roadway=s.type.width-s.type.sidewalkWidth*2;return s.type.isHighway?s.type.width*.2f:roadway>9?roadway*.375f:Mathf.Max(1.2f,roadway*.25f);}
/// <summary>
/// Matches the roadway &gt; 9 branch of LaneOffset, which is the case where an inner lane exists.
/// </summary>
public static bool TwoLanes(RoadSegment s)=>s.type!=null&&!s.type.oneWay&&!s.type.isHighway&&!s.type.tramMedian&&s.type.width-s.type.sidewalkWidth*2>9;
/// <summary>
/// For a 10 m roadway this gives 1.25 m, inside LaneOffset's 3.75 m.
/// </summary>
public static float InnerOffset(RoadSegment s)=>(s.type.width-s.type.sidewalkWidth*2)*.125f;
/// <summary>
/// Footpath is checked before bike lanes, and bike lanes before the default of the sidewalk's
/// middle.
/// </summary>
public static float SidewalkOffset(RoadSegment s)=>s.type==null?3.4f:s.type.footpath?s.type.width*.22f:s.type.bikeLanes?s.type.width*.5f-.75f:s.type.width*.5f-s.type.sidewalkWidth*.5f;
// Traffic factor by hour of day; rush hours are highest.
public static float HourFactor(float hour)=>hour>=7&&hour<9?1.6f:hour>=16&&hour<19?1.7f:hour>=9&&hour<16?1f:hour>=19&&hour<23?.65f:.2f;}}
