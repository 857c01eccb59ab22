/*
 * Runs the family life of citizens once per game day: each citizen with a home may die, start
 * looking for a partner or leave the parents' home, and citizens with a partner may separate, move
 * in together or marry. Roll turns the yearly chances into daily ones. OnDay first sets up couples
 * and marital status for households not handled before. It then walks a copy of all citizens,
 * builds the pool of singles and the list of seekers, and matches the seekers after the loop.
 * Moves and removals go through CitizenSystem. Counters accumulate in ThisYear, which OnMonth
 * turns into LastYear when month 1 begins.
 */
using System;
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Core;
using UnityEngine;

namespace QuaveLor.Citizens
{
    /// <summary>
    /// Lebenszyklus der Bürger: tägliche Würfe (umgerechnet aus Jahreswahrscheinlichkeiten) für Sterblichkeit,
    /// Partnersuche, Zusammenziehen, Heirat, Trennung und Auszug aus dem Elternhaus, dazu eine Jahresstatistik.
    /// </summary>
    public class LifeCycleSystem : MonoBehaviour
    {
        public static LifeCycleSystem Instance { get; private set; }
        public LifeCycleSystem() { }
        /// <summary>
        /// Roll's divisor for turning yearly chances into daily ones.
        /// </summary>
        public const int DaysPerYear = 360;

        /// <summary>Kennzahlen des laufenden Jahrs und des letzten abgeschlossenen (Bericht).</summary>
        [Serializable]
        public class Stats
        {
            /// <summary>
            /// leftCity counts separated partners with no new home and adults who leave a full
            /// city; orphans counts children moved out after the last adult in their household
            /// died.
            /// </summary>
            public int deaths, couples, marriages, separations, movedOut, leftCity, orphans;
        }
        public Stats ThisYear { get; private set; } = new();
        public Stats LastYear { get; private set; } = new();

        /// <summary>Spielstand der Jahresstatistik.</summary>
        [Serializable]
        public class State
        {
            public Stats thisYear, lastYear;
        }

        /// <summary>Hält die Jahresstatistik für den Spielstand fest.</summary>
        public State Capture() => new State { thisYear = ThisYear, lastYear = LastYear };

        /// <summary>Stellt die Jahresstatistik aus dem Spielstand wieder her.</summary>
        public void Restore(State s)
        {
            if (s == null) return;
            // Missing parts become empty counters, so later increments need no null checks.
            ThisYear = s.thisYear ?? new Stats();
            LastYear = s.lastYear ?? new Stats();
        }

        /// <summary>
        /// Looked up in Start rather than Awake, once all Awake calls have set the singletons.
        /// </summary>
        private GameClock clock;
        private CitizenSystem citizens;
        /// <summary>
        /// Rebuilt every day; FindPartner draws candidates from singles, and seeking holds the
        /// citizens who search today.
        /// </summary>
        private readonly List<Citizen> singles = new();
        private readonly List<Citizen> seeking = new();

        private void Awake() => Instance = this;

        private void Start()
        {
            clock = GameClock.Instance;
            citizens = CitizenSystem.Instance;
            if (clock != null)
            {
                clock.DayPassed += OnDay;
                clock.MonthPassed += OnMonth;
            }
        }

        private void OnDestroy()
        {
            if (clock != null)
            {
                clock.DayPassed -= OnDay;
                clock.MonthPassed -= OnMonth;
            }
        }

        private void OnMonth()
        {
            // Only at the start of month 1: the finished year's object moves to LastYear and
            // counting restarts from zero.
            if (clock == null || clock.Month != 1) return;
            LastYear = ThisYear;
            ThisYear = new Stats();
        }

        /// <summary>
        /// Whole elapsed days, or 0 without a clock; the grief and joy deadlines are counted on
        /// this scale.
        /// </summary>
        private int today => clock != null ? (int)clock.ElapsedDays : 0;
        private string today_date => clock != null ? clock.DateText : "";

        /// <summary>
        /// A yearly chance of 0.2 becomes about 0.00056 per day; compounded over 360 days that
        /// comes to roughly 18 %, not exactly 20 %.
        /// </summary>
        private static bool Roll(float perYear) => UnityEngine.Random.value < perYear / DaysPerYear;

        private void OnDay()
        {
            var sys = citizens;
            if (sys == null) return;

            // Called daily, but it only touches households whose first member is not yet marked,
            // such as new arrivals.
            InitFamilies();
            singles.Clear();
            seeking.Clear();

            // Iterates a copy, because Die and the moves change the citizen collection during the
            // loop.
            var all = new List<Citizen>(sys.All);
            foreach (var c in all)
            {
                if (c.Home == null) continue;
                LogStage(c);

                // A dead citizen is removed, so nothing else runs for them.
                if (Roll(Mortality(c))) { Die(c); continue; }

                bool away = c.IsAway(today);
                bool unattached = c.PartnerId == 0 && c.Relation != Relationship.Partnerschaft
                                  && c.Relation != Relationship.Verheiratet;
                // Singles are collected before the away check, so citizens who are away, and those
                // aged 66 to 70, can be chosen as partners even though they do not search
                // themselves.
                if (unattached && c.Age >= 19 && c.Age <= 70) singles.Add(c);
                if (away) continue;

                if (unattached && c.Age >= 19 && c.Age <= 65)
                {
                    // Yearly search chance: 20 % under 35, 10 % under 50, 4 % up to 65; a seeker
                    // does nothing else that day.
                    float chance = c.Age < 35 ? 0.20f : c.Age < 50 ? 0.10f : 0.04f;
                    if (Roll(chance)) { seeking.Add(c); continue; }
                }

                // Unattached citizens who are not seeking may leave their parents: 12 % a year
                // under 23, 25 % under 28, 35 % otherwise.
                if (unattached) { if (LivesWithParents(c) && Roll(c.Age < 23 ? 0.12f : c.Age < 28 ? 0.25f : 0.35f)) LeaveHome(c); continue; }
                // Everyone still here has a partner id or a partner relation; Couple also clears
                // ids that point to nobody.
                Couple(c, today);
            }

            // Runs after the loop so the pool of singles is complete.
            foreach (var c in seeking) FindPartner(c);
        }

        // ----------------------------------------------------------- Familien

        /// <summary>Einmalig je Haushalt: sind die ersten beiden Erwachsenen auch die ersten beiden Mitglieder
        /// und höchstens zwölf Jahre auseinander, werden sie ein Paar, zu drei Vierteln verheiratet. Alleinstehende
        /// ab 40 sind teils geschieden, ab 68 teils verwitwet.</summary>
        private void InitFamilies()
        {
            foreach (var members in citizens.Households)
            {
                // FamilyKnown on the first member marks the whole household as handled; every
                // member gets the flag below.
                if (members.Count == 0 || members[0].FamilyKnown) continue;
                Citizen p = null, s = null;
                foreach (var m in members)
                {
                    m.FamilyKnown = true;
                    // Presetting LoggedStage keeps LogStage from treating the current stage as a
                    // change.
                    m.LoggedStage = m.Stage;
                    if (m.Age < 18) continue;
                    if (p == null) p = m;
                    else if (s == null) s = m;
                }
                // The second adult must also be the second member, so a household that lists a
                // child between two adults gets no couple.
                if (p != null && s != null && s == members[1] && Mathf.Abs(p.Age - s.Age) <= 12)
                {
                    // Hash01 of the Id makes the result repeatable for the same citizen; 75 % of
                    // couples are married.
                    var how = Hash01(p.Id) < 0.75f ? Relationship.Verheiratet : Relationship.Partnerschaft;
                    p.PartnerId = s.Id; s.PartnerId = p.Id;
                    p.Relation = s.Relation = how;
                }
                foreach (var m in members)
                {
                    if (m.Age < 40 || m.PartnerId != 0 || m.Relation != Relationship.Ledig) continue;
                    float r = Hash01(m.Id * 7 + 3);
                    // At 68 or older any r below 0.45 means widowed, and r below 0.30 is included
                    // in that, so only ages 40 to 67 are made divorced here.
                    if (m.Age >= 68 && r < 0.45f) m.Relation = Relationship.Verwitwet;
                    else if (r < 0.30f) m.Relation = Relationship.Geschieden;
                }
            }
        }

        private static float Hash01(int x)
        {
            unchecked
            {
                // Mixes the bits by multiplying and xor-shifting, keeps the low 24 bits and
                // divides by 2^24, which gives a value in [0, 1) that depends only on x.
                uint h = (uint)x * 0x9E3779B1u;
                h = (h ^ (h >> 15)) * 0x85EBCA77u;
                return ((h ^ (h >> 13)) & 0xFFFFFF) / 16777216f;
            }
        }

        /// <summary>Schreibt den Wechsel des Lebensabschnitts ins Tagebuch des Bürgers.</summary>
        private void LogStage(Citizen c)
        {
            if (c.LoggedStage == c.Stage) return;
            // Leaving Student for Erwachsener logs a degree or a drop-out depending on Education;
            // other adults get a school-leaving entry; stages without a case only update
            // LoggedStage.
            string entry = c.Stage switch
            {
                LifeStage.Kitakind => "Kommt in die Kita",
                LifeStage.Schulkind => "Wird eingeschult",
                LifeStage.Student => "Beginnt ein Studium",
                LifeStage.Erwachsener when c.LoggedStage == LifeStage.Student =>
                    c.Education == Education.Studium ? "Schließt das Studium ab" : "Bricht das Studium ab",
                LifeStage.Erwachsener => "Schulabschluss: " + c.EducationName,
                LifeStage.Rentner => "Geht in Rente",
                _ => null,
            };
            c.LoggedStage = c.Stage;
            if (entry != null) c.Remember(today_date, entry);
        }

        /// <summary>Jahres-Sterbewahrscheinlichkeit (Gompertz: verdoppelt sich alle 8,1 Jahre).</summary>
        public static float Mortality(Citizen c)
        {
            // Example: age 80 gives 0.0001 × e^6.8 ≈ 0.09; with health 100 that is ×0.8 ≈ 0.072,
            // doubled in hospital to about 0.144; the cap is 0.6 a year.
            float p = c.Age < 1 ? 0.003f : (c.Age < 30 ? 0.0004f : 0.0001f * Mathf.Exp(0.085f * c.Age));
            float health = c.Needs[3] / 100f;
            // Full health multiplies by 0.8 and zero health by 1.5, linear in between.
            p *= Mathf.Lerp(1.5f, 0.8f, health);
            if (c.HospitalDays > 0) p *= 2.0f;
            return Mathf.Min(p, 0.6f);
        }

        // ------------------------------------------------------------ Ereignisse

        private void Die(Citizen c)
        {
            int t = today;
            // Copied before RemoveCitizen so the remaining members can still be checked
            // afterwards.
            var household = new List<Citizen>(citizens.HouseholdOf(c));

            var partner = citizens.ById(c.PartnerId);
            if (partner != null)
            {
                partner.PartnerId = 0;
                // Only a spouse becomes widowed; a partner falls back to Ledig.
                partner.Relation = partner.Relation == Relationship.Verheiratet ? Relationship.Verwitwet : Relationship.Ledig;
                // A partner grieves for 180 days; other members grieve 90 days unless their grief
                // already lasts longer.
                partner.GriefUntil = t + 180;
                partner.Remember(today_date, $"{c.FirstName} ist gestorben");
            }
            foreach (var m in household)
            {
                if (m == c || m == partner) continue;
                m.GriefUntil = Mathf.Max(m.GriefUntil, t + 90);
                if (m.Age < 30)
                    m.Remember(today_date, $"Trauert um {c.FirstName} ({c.Age})");
            }

            citizens.RemoveCitizen(c);
            ThisYear.deaths++;

            // ohne erwachsene Bezugsperson ziehen die Kinder aus
            household.Remove(c);
            // If only children remain, they all move out with no target home and are counted as
            // orphans.
            if (household.Count > 0 && !household.Exists(m => m.Age >= 18))
            {
                citizens.MoveOut(household, null);
                ThisYear.orphans += household.Count;
            }
        }

        /// <summary>Junger Erwachsener, der noch mit mindestens 17 Jahre Älteren (außer dem Partner) zusammenwohnt.</summary>
        private bool LivesWithParents(Citizen c)
        {
            // Only non-retired citizens aged 19 to 40 can count as living with parents.
            if (c.Age < 19 || c.Age > 40 || c.Stage == LifeStage.Rentner) return false;
            // Any other member at least 17 years older counts, for example a 45-year-old living
            // with a 21-year-old.
            foreach (var o in citizens.HouseholdOf(c))
                if (o != c && o.Id != c.PartnerId && o.Age - c.Age >= 17) return true;
            return false;
        }

        private void FindPartner(Citizen c)
        {
            // A seeker may already have been matched earlier this day by another seeker; at least
            // two singles are needed.
            if (c.PartnerId != 0 || singles.Count < 2) return;
            // The 8 % flag comes from the Id, so it stays the same for a citizen; both sides must
            // share it.
            bool gay = Hash01(c.Id * 13) < 0.08f;
            // Up to 16 random draws; if all of them fail, the seeker stays single until a later
            // search.
            for (int guess = 0; guess < 16; guess++)
            {
                var o = singles[UnityEngine.Random.Range(0, singles.Count)];
                if (o == c || o.PartnerId != 0 || o.HouseholdId == c.HouseholdId) continue;
                // Parsed as (o.Female == c.Female) != gay: a seeker without the flag skips
                // candidates of the same sex, and one with the flag skips candidates of the other
                // sex.
                if (o.Female == c.Female != gay) continue;
                if (Hash01(o.Id * 13) < 0.08f != gay) continue;
                // The allowed age gap is 7 years, or 10 when the seeker is over 40; equal last
                // names within 3 years are also skipped.
                if (Mathf.Abs(o.Age - c.Age) > (c.Age > 40 ? 10 : 7)) continue;
                if (o.LastName == c.LastName && Mathf.Abs(o.Age - c.Age) < 3) continue;

                c.PartnerId = o.Id;
                o.PartnerId = c.Id;
                c.Relation = o.Relation = Relationship.Partnerschaft;
                c.JoyUntil = o.JoyUntil = today + 60;
                c.Remember(today_date, "Ist mit " + o.FullName + " zusammen");
                o.Remember(today_date, $"Ist mit {c.FullName} zusammen");
                ThisYear.couples++;

                // 30 % of new couples move in together at once; the rest may do so later through
                // Couple.
                if (UnityEngine.Random.value < 0.30f) MoveIn(c, o);
                return;
            }
        }

        /// <summary>Trennung, Hochzeit, Zusammenziehen.</summary>
        private void Couple(Citizen c, int today)
        {
            // A partner id with no citizen behind it is cleared; a married citizen becomes
            // Geschieden.
            var o = citizens.ById(c.PartnerId);
            if (o == null)
            {
                c.PartnerId = 0;  // Partner gibt es nicht mehr
                c.Relation = c.Relation == Relationship.Verheiratet ? Relationship.Geschieden : Relationship.Ledig;
                return;
            }
            // Each couple is handled once per day, by the partner with the lower Id; if that
            // partner is away or has no home, the couple is skipped that day.
            if (c.Id > o.Id) return;
            bool together = o.HouseholdId == c.HouseholdId;
            float joy = (c.Happiness + o.Happiness) * 0.5f;

            // Stress is 1 at an average happiness of 50 or more and 2 at 10 or less; for example
            // 30 gives 1.5.
            float stress = 1f + Mathf.Clamp01((50f - joy) / 40f);
            // Yearly separation base: 1.2 % when married, 5 % otherwise, scaled by stress.
            float p = c.Relation == Relationship.Verheiratet ? 0.012f : 0.05f;
            if (Roll(p * stress)) { Separate(c, o, today); return; }

            if (!together)
            {
                // Couples living apart move in together at 50 % a year and are not considered for
                // marriage.
                if (Roll(0.5f)) MoveIn(c, o);
                return;
            }

            // Marriage needs a partnership, a shared household and both partners aged 20 or older,
            // then 12 % a year; the partner takes the other's last name 60 % of the time.
            if (c.Relation != Relationship.Partnerschaft || c.Age < 20 || o.Age < 20) return;
            if (Roll(0.12f))
            {
                c.Relation = o.Relation = Relationship.Verheiratet;
                c.JoyUntil = o.JoyUntil = today + 90;
                if (o.LastName != c.LastName && UnityEngine.Random.value < 0.6f)
                    o.LastName = c.LastName;
                c.Remember(today_date, "Heiratet " + o.FirstName);
                o.Remember(today_date, $"Heiratet {c.FirstName}");
                ThisYear.marriages++;
            }
        }

        /// <summary>Wer mit umzieht: leben mehrere Erwachsene im Haushalt, nur der Bürger selbst, sonst der
        /// ganze Haushalt.</summary>
        private List<Citizen> Movers(Citizen c)
        {
            // With two or more adults only the citizen moves; a single adult takes the whole
            // household, for example a parent with children.
            var all = citizens.HouseholdOf(c);
            int adults = 0;
            foreach (var m in all) if (m.Age >= 18) adults++;
            if (adults > 1) return new List<Citizen> { c };
            return new List<Citizen>(all);
        }

        /// <summary>Die kleinere Gruppe zieht zum Partner, wenn dort Platz ist und er nicht bei den Eltern
        /// wohnt; sonst wird für beide eine neue Wohnung gesucht.</summary>
        private void MoveIn(Citizen a, Citizen b)
        {
            var ma = Movers(a);
            var mb = Movers(b);
            // Swaps so that a's group is the smaller one and moves to b.
            if (ma.Count > mb.Count) { (a, b) = (b, a); (ma, mb) = (mb, ma); }
            var hb = b.Home;
            // b's home must have room for a's group, and b must not be living with parents.
            if (hb != null && hb.Definition != null
                && citizens.Occupants(hb) + ma.Count <= hb.Definition.residents && !LivesWithParents(b))
            {
                citizens.JoinHousehold(ma, b.HouseholdId);
            }
            else
            {
                // Otherwise both groups together look for a home near b; if none is found, nothing
                // moves, no diary entry is written, and the couple stays together.
                var all = new List<Citizen>(ma); all.AddRange(mb);
                var home = citizens.FindFreeHome(b.Home != null ? b.Home.transform.position : Vector3.zero, all.Count, null);
                if (home == null) return;
                citizens.MoveOut(all, home);
            }
            a.Remember(today_date, $"Zieht mit {b.FirstName} zusammen");
            b.Remember(today_date, $"Zieht mit {a.FirstName} zusammen");
        }

        private void Separate(Citizen a, Citizen b, int today)
        {
            bool married = a.Relation == Relationship.Verheiratet;
            bool together = a.HouseholdId == b.HouseholdId;
            a.PartnerId = b.PartnerId = 0;
            a.Relation = b.Relation = married ? Relationship.Geschieden : Relationship.Ledig;
            a.GriefUntil = b.GriefUntil = today + (married ? 120 : 60);
            a.Remember(today_date, married ? $"Scheidung von {b.FirstName}" : $"Trennung von {b.FirstName}");
            b.Remember(today_date, married ? $"Scheidung von {a.FirstName}" : $"Trennung von {a.FirstName}");
            ThisYear.separations++;
            if (!together) return;

            // Each partner has an even chance of being the one who moves out.
            var mover = UnityEngine.Random.value < 0.5f ? a : b;
            var fresh = citizens.FindFreeHome(mover.Home.transform.position, 1, mover.Home);
            // Without a free home the mover still moves out, to no home, and is counted as having
            // left the city.
            if (fresh == null) { ThisYear.leftCity++; }
            else                { mover.Remember(today_date, "Zieht in eine eigene Wohnung"); }
            citizens.MoveOut(new List<Citizen> { mover }, fresh);
        }

        private void LeaveHome(Citizen c)
        {
            var home = citizens.FindFreeHome(c.Home.transform.position, 1, c.Home);
            // Without a free home, citizens 25 or older leave the city on a 25 % roll; everyone
            // else stays and may roll again on a later day.
            if (home == null)
            {
                // Stadt voll: manche Erwachsene verlassen die Stadt ganz
                if (c.Age >= 25 && UnityEngine.Random.value < 0.25f)
                {
                    citizens.MoveOut(new List<Citizen> { c }, null);
                    ThisYear.leftCity++;
                }
                return;
            }
            citizens.MoveOut(new List<Citizen> { c }, home);
            c.Remember(today_date, $"Zieht von zu Hause aus ({home.Definition.displayName})");
            ThisYear.movedOut++;
        }

        // ---------------------------------------------------------------- Frage von außen

        /// <summary>Ein Kind gibt es nur, wenn der Partner der Mutter im selben Haushalt lebt. Ohne
        /// Lebenszyklus gilt alles.</summary>
        public static bool CanHaveChild(Citizen mother, IReadOnlyList<Citizen> household)
        {
            // Without an active lifecycle every request is allowed; otherwise the mother's partner
            // must be found in the given household.
            if (Instance == null) return true;
            if (mother.PartnerId == 0) return false;
            foreach (var o in household)
                if (o.Id == mother.PartnerId) return true;
            return false;
        }
    }
}
