/*
 * Builds a transit line from stops clicked in order while the build view is active. Each frame
 * Update reads the mouse and keyboard, collects stops into route, and draws a LineRenderer from
 * those stops to the ground point under the cursor. Bus and tram clicks reuse a stop within 12 m
 * or add a road stop. Other modes can only pick an existing station within 30 m. Pressing Enter
 * with at least two stops, or clicking the first stop again, passes a copy of the route to
 * TransitSystem.CreateLine and records an undo entry. Changed fires on select, cancel and finish.
 */
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Cameras;
using QuaveLor.Core;
using UnityEngine;
using UnityEngine.InputSystem;
namespace QuaveLor.Traffic
{
    /// <summary>Click-route tool for tram, S- / U-Bahn, train and bus. Clicking a new bus or tram stop creates it beside the road.</summary>
    public class LineTool:MonoBehaviour
    {
        /// <summary>
        /// Awake falls back to Camera.main when worldCamera is left unassigned.
        /// </summary>
        [SerializeField]private ViewModeManager viewModes;[SerializeField]private TransitSystem transit;[SerializeField]private Camera worldCamera;
        /// <summary>
        /// The tool is active exactly while Mode has a value. Status and BlockReason hold display
        /// text that Update rewrites.
        /// </summary>
        public TransitMode? Mode{get;private set;}public bool IsActive=>Mode.HasValue;public string Status{get;private set;}public string BlockReason{get;private set;}
        /// <summary>
        /// If IsPointerOverUI is left null, the pointer is always treated as over the world.
        /// </summary>
        public System.Func<bool> IsPointerOverUI{get;set;}public event System.Action Changed;
        private readonly List<TransitStop>route=new();private LineRenderer preview;
        /// <summary>
        /// One preview renderer is created for the tool's lifetime and stays hidden until a route
        /// or cursor point exists.
        /// </summary>
        private void Awake(){if(worldCamera==null)worldCamera=Camera.main;var previewObject=new GameObject("Linien-Vorschau");preview=previewObject.AddComponent<LineRenderer>();preview.widthMultiplier=1.6f;preview.material=new Material(Shader.Find("Sprites/Default"));preview.numCornerVertices=2;preview.enabled=false;}
        /// <summary>
        /// Switching mode drops any stops collected for the previous mode.
        /// </summary>
        public void Select(TransitMode mode){Mode=mode;route.Clear();Changed?.Invoke();}
        /// <summary>
        /// Returns early when inactive, so Changed is not raised for a tool that was never running.
        /// </summary>
        public void Cancel(){if(!IsActive)return;Mode=null;route.Clear();preview.enabled=false;Status=BlockReason=null;Changed?.Invoke();}
        private void Update()
        {
            if(!IsActive||transit==null)return;
            // Leaving build view ends the tool instead of keeping a half-built route.
            if(viewModes!=null&&viewModes.Mode!=ViewMode.Build){Cancel();return;}
            var mouse=Mouse.current;var keyboard=Keyboard.current;if(mouse==null||keyboard==null)return;
            var mode=Mode.Value;var name=TransitSystem.ModeNames[(int)mode];
            if(keyboard.escapeKey.wasPressedThisFrame){EscapeKey.Consume();Cancel();return;}
            if(BuildCameraController.RightClick)
            {
                // First right click clears the route; second cancels.
                if(route.Count>0)route.Clear();else{Cancel();return;}
            }
            // Backspace undoes only the last stop, one per press.
            if(keyboard.backspaceKey.wasPressedThisFrame&&route.Count>0)route.RemoveAt(route.Count-1);
            if(keyboard.enterKey.wasPressedThisFrame||keyboard.numpadEnterKey.wasPressedThisFrame)
            {
                // With fewer than two stops Enter is ignored and the frame continues normally.
                if(route.Count>=2){Finish();return;}
            }
            BlockReason=null;var streetStop=mode==TransitMode.Bus||mode==TransitMode.Tram;
            Status=$"{name}linie: {route.Count} {(route.Count==1?"Halt":"Halte")} · Klick: {(streetStop?"Haltestelle an der Straße setzen/wählen":"Station wählen")} · Enter oder erste Haltestelle: fertig · Rücktaste: zurück";
            var pointer=IsPointerOverUI!=null&&IsPointerOverUI(); var ray=worldCamera.ScreenPointToRay(mouse.position.ReadValue());
            // The cursor stays null over UI or when the ground raycast misses. That hides the
            // preview's trailing point and blocks clicks.
            Vector3?cursor=null; if(!pointer&&BuildGrid.RaycastGround(ray,out var groundHit))cursor=groundHit;
            DrawPreview(cursor);
            if(!cursor.HasValue||!mouse.leftButton.wasPressedThisFrame)return;
            // Street stops use a tight 12 m radius so clicks elsewhere on a road can add new
            // stops; stations use 30 m.
            var hit=transit.StopNear(cursor.Value,mode,streetStop?12f:30f);
            // Only bus and tram may create a stop on the spot. Other modes must hit an existing
            // station.
            if(hit==null&&streetStop)hit=transit.AddRoadStop(mode,cursor.Value);
            if(hit==null){BlockReason=streetStop?"Hier ist keine Straße":(mode==TransitMode.SBahn?"Erst eine S-Bahn-Station bauen":mode==TransitMode.UBahn?"Erst eine U-Bahn-Station bauen":"Erst einen Bahnhof bauen");return;}
            // Example: with route A, B, clicking A finishes the line with A, B; A is not appended
            // a second time.
            if(route.Count>=2&&hit==route[0]){Finish();return;}
            // A repeated click on the last stop is ignored. A single stop clicked twice is also
            // caught here, while later non-adjacent repeats are allowed.
            if(route.Count>0&&route[route.Count-1]==hit)return;
            route.Add(hit);
        }
        /// <summary>
        /// Passes a copy because route is cleared right after. The undo action reports false if the
        /// line was already removed by other means.
        /// </summary>
        private void Finish()
        {var line=transit.CreateLine(Mode.Value,new List<TransitStop>(route));route.Clear();preview.enabled=false;
            if(line!=null){BuildHistory.Push("Linie "+line.Name,()=>{if(!transit.HasLine(line))return false;transit.RemoveLine(line);return true;});}
            Changed?.Invoke();}
        private void DrawPreview(Vector3? cursor)
        {
            // The count is the collected stops plus one trailing point when a ground cursor
            // exists.
            int count=route.Count+(cursor.HasValue?1:0);if(count<1){preview.enabled=false;return;}
            preview.enabled=true;preview.positionCount=count;
            // S-Bahn and Zug lines are drawn 7 m up, other modes 1.5 m above the ground.
            var elevation=Mode==TransitMode.SBahn||Mode==TransitMode.Zug?7f:1.5f;
            for(int i=0;i<route.Count;i++)preview.SetPosition(i,route[i].Position+Vector3.up*elevation);
            // The cursor point always takes the last index, after all stops.
            if(cursor.HasValue)preview.SetPosition(count-1,cursor.Value+Vector3.up*elevation);
            var colour=new Color(.98f,.76f,.3f,.9f);preview.startColor=colour;preview.endColor=colour;
        }
    }
}
