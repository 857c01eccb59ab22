/*
 * Runs the mayor's day while the game is in build view and the mayor is not inside his home. On
 * each hour of the game clock, OnHour reads the needs stored in MayorLife and picks the first
 * matching activity in a fixed order: sleep, work, drink, eat, shop, wash, fun, then idle. It
 * applies that activity to MayorLife and, for most branches, teleports the mayor to the door of
 * the matching building. The location field remembers the last target, so later hours aimed at the
 * same building don't move him again.
 */
using UnityEngine;
using QuaveLor.Building;
using QuaveLor.Core;
using QuaveLor.Roads;

namespace QuaveLor.Player
{
    /// <summary>
    /// Das Rathaus in Person. Geht im Autopilot seinem Tag nach: schläft, arbeitet, isst,
    /// trinkt, kauft ein, wäscht sich und erholt sich.
    /// </summary>
    public class MayorAI : MonoBehaviour
    {
        [SerializeField] private ViewModeManager viewModes;
        [SerializeField] private GameClock clock;
        [SerializeField] private MayorController mayor;

        private PlacedBuilding location;

        private void OnEnable()  { if (clock != null) clock.HourPassed += OnHour; }
        private void OnDisable() { if (clock != null) clock.HourPassed -= OnHour; }

        /// <summary>
        /// Outside build view, or while the mayor is inside his home, hours pass without any need
        /// being served here.
        /// </summary>
        private bool Autopilot =>
            viewModes != null && viewModes.Mode == ViewMode.Build
            && (MayorHome.Instance == null || !MayorHome.Instance.Inside);

        private void OnHour()
        {
            var life = MayorLife.Instance;
            if (life == null || !Autopilot) return;

            float h = clock.TimeOfDay;
            // Days whose Day % 7 is 0 or 6 are the weekend, which leaves five workdays in every
            // seven.
            int weekday = clock.Day % 7;
            bool workday = weekday != 6 && weekday != 0;
            bool hasHome = life.Home != null;
            var rh = MayorHome.Instance;

            // Sleep wins at night if there is a home, and at any hour once energy falls below 15,
            // even without a home. GoTo then ignores the null home.
            if (((h >= 23f || h < 7f) && hasHome) || life.Energy < 15f)
            {
                life.Sleep(1f);
                GoTo(life.Home);
            }
            // Arbeiten: im eigenen Rathaus, sonst am angestellten Arbeitsplatz.
            else if (workday && h >= 8f && h < 17f && life.Job != MayorJob.Arbeitslos && life.Lowest > 20f)
            {
                // Work needs a workday between 8 and 17, a job, and Lowest above 20. An unemployed
                // mayor, or one with Lowest at 20 or below, falls through to the need branches.
                life.Activity = life.Job == MayorJob.Buergermeister ? "Arbeitet im Rathaus" : "Bei der Arbeit";
                // An employee goes to his workplace and a mayor by job goes to the first town
                // hall. Any other job passes null, so he stays where he is.
                GoTo(life.Job == MayorJob.Angestellt ? life.Workplace
                    : life.Job == MayorJob.Buergermeister ? FindByRole(BuildingRole.Rathaus) : null);
                // Lunch is eaten out during the 12 o'clock hour without moving him.
                if (h >= 12f && h < 13f) life.EatOut();
            }
            else if (life.Thirst < 45f)
            {
                life.Drink(life.Drinks <= 0);
            }
            else if (life.Hunger < 45f)
            {
                if (hasHome && life.Groceries > 0)
                {
                    // Eating at home needs groceries in stock; the flag tells whether a stove
                    // stands in that home.
                    life.EatFromStock(rh != null && rh.HasAt(life.Home, FurnitureKind.Herd));
                    GoTo(life.Home);
                }
                else
                {
                    life.EatOut();
                    GoTo(NearestShop());
                }
            }
            else if (life.Groceries < 3 && h >= 9f && h < 20f)
            {
                life.BuyGroceries(8, 6);
                GoTo(NearestShop());
            }
            else if (life.Hygiene < 45f && hasHome)
            {
                life.Wash(rh != null && rh.HasAt(life.Home, FurnitureKind.Badewanne) && life.Fun < 50f);
                GoTo(life.Home);
            }
            else if (life.Fun < 45f)
            {
                if (hasHome && rh != null && rh.HasAt(life.Home, FurnitureKind.Fernseher))
                {
                    // Watching TV gives 15 plus the home's comfort, against a flat 12 for a walk,
                    // which moves him nowhere.
                    life.HaveFun(15f + rh.Comfort(), "Sieht fern");
                    GoTo(life.Home);
                }
                else
                    life.HaveFun(12f, "Geht spazieren");
            }
            else
            {
                life.Activity = hasHome ? "Zu Hause" : "Unterwegs";
                if (hasHome) GoTo(life.Home);
            }
        }

        /// <summary>Springt den Bürgermeister vor die Tür des Ziels. Er wird versetzt, nicht
        /// geführt.</summary>
        private void GoTo(PlacedBuilding b)
        {
            // Skips a null target and the building he was last sent to, so repeated hours at the
            // same place leave him where he stands.
            if (b == null || mayor == null || b == location) return;
            location = b;

            // The door point lies half the footprint depth plus 2.5 m from the pivot, opposite the
            // forward axis. For example, a 10 m deep footprint puts it 7.5 m out.
            Vector3 door = b.transform.position - b.transform.forward * (b.Definition.FootprintMeters.y * 0.5f + 2.5f);
            // The height snaps to the ground under that point plus 0.2 m.
            door.y = RoadCurve.Ground(door) + 0.2f;

            var cc = mayor.GetComponent<CharacterController>();
            // The CharacterController is switched off for the move because an enabled controller
            // can override a direct change of position.
            if (cc != null) cc.enabled = false;
            mayor.transform.position = door;
            if (cc != null) cc.enabled = true;
        }

        private static PlacedBuilding FindByRole(BuildingRole role) => CityStats.First(role);

        /// <summary>
        /// Picks the nearest building by squared distance among finished ones with positive food
        /// demand. It returns null if there is none, and GoTo ignores that.
        /// </summary>
        private PlacedBuilding NearestShop()
        {
            PlacedBuilding best = null;
            float bestD = float.MaxValue;
            Vector3 here = mayor != null ? mayor.transform.position : Vector3.zero;
            foreach (var b in CityStats.Buildings)
            {
                if (b == null || !b.IsComplete || b.Definition == null || b.Definition.foodDemand <= 0) continue;
                float d = (b.transform.position - here).sqrMagnitude;
                if (d < bestD) { bestD = d; best = b; }
            }
            return best;
        }
    }
}
