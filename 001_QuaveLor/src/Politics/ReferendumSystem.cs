/*
 * Runs citizen referendums as a state machine around one Current initiative. An initiative
 * collects signatures daily, then waits for the town hall to adopt or reject it, then goes to a
 * vote counted from each adult's Benefit. Initiatives start from a monthly check for a policy that
 * enough adults gain from, from the player via StartPlayerInitiative, or as a council referendum
 * that jumps straight to voting. OnDay advances the phases and Finish ends every initiative with a
 * cooldown and a citizen re-evaluation. Capture and Restore copy the state into a serializable
 * form.
 */
using System;
using UnityEngine;
using QuaveLor.Citizens;
using QuaveLor.Core;

namespace QuaveLor.Politics
{
    /// <summary>
    /// Volksabstimmungen. Zwei Wege: Der Bürgermeister setzt ein Ratsbegehren an („Bürger
    /// entscheiden“), oder eine spontane Bürgerinitiative nötigt ihn zu Handeln.
    /// </summary>
    public class ReferendumSystem : MonoBehaviour
    {
        /// <summary>
        /// Capture saves Phase as its int value and Restore casts it back, so reordering these
        /// members changes how saved games load.
        /// </summary>
        public enum Phase { Sammlung, Entscheidung, Abstimmung }

        public sealed class Initiative
        {
            public string Policy;         // Id des Gesetzes
            public bool Enact;            // Dafür oder dagegen
            public string Initiator;      // null = vom Bürgermeister angesetzt
            public Phase Phase;
            public double PhaseEnd;
            public float Signatures;
            public int Recommendation;    // -1 dagegen, 0 neutral, 1 dafür
            /// <summary>
            /// A repeal gets a prefix, and an unknown policy id leaves the quotes empty.
            /// </summary>
            public string Title => (Enact ? "" : "Weg mit ") + "„" + PolicyCatalog.Find(Policy)?.Name + "“";
        }

        public sealed class Result
        {
            public string Title;
            public string Date;
            public int Yes, No, Eligible;
            public bool Passed, QuorumMissed;
        }

        public event Action<string> Message;
        public event Action Changed;
        public static ReferendumSystem Instance { get; private set; }

        /// <summary>
        /// SignatureQuorum is the share of eligible adults whose signatures are needed.
        /// ApprovalQuorum is the share of all eligible adults who must vote yes for a referendum to
        /// pass.
        /// </summary>
        public const float SignatureQuorum = 0.07f;
        public const float ApprovalQuorum = 0.2f;

        /// <summary>
        /// Durations are counted in clock days, and MinAdults is checked by every way of starting
        /// an initiative.
        /// </summary>
        private const int CollectDays = 30, VoteDays = 30, CooldownDays = 60, MinAdults = 100;

        private GameClock clock;
        private PoliticsSystem politics;
        public Initiative Current { get; private set; }
        public Result Last { get; private set; }

        /// <summary>
        /// This is the elapsed-day mark before which neither the monthly check nor the player may
        /// start an initiative. A council referendum does not check it.
        /// </summary>
        private double cooldownUntil;

        private void Awake() => Instance = this;

        private void Start()
        {
            clock = GameClock.Instance;
            politics = PoliticsSystem.Instance;
            // The lookups happen in Start, after every Awake has run, so singletons set in Awake
            // are available. Without a clock no phase ever advances.
            if (clock != null) { clock.DayPassed += OnDay; clock.MonthPassed += OnMonth; }
        }

        private void OnDestroy()
        {
            if (clock != null) { clock.DayPassed -= OnDay; clock.MonthPassed -= OnMonth; }
        }

        private double Now => clock != null ? clock.ElapsedDays : 0;
        private string Today => clock != null ? $"{clock.Day:00}.{clock.Month:00}.{clock.Year}" : "";
        private static MediaSystem Media => MediaSystem.Instance;
        /// <summary>
        /// Days remaining in the current phase, never below zero.
        /// </summary>
        public float DaysLeft => Current != null ? Mathf.Max(0, (float)(Current.PhaseEnd - Now)) : 0;
        private static System.Collections.Generic.IReadOnlyList<Citizen> Citizens =>
            CitizenSystem.Instance != null ? CitizenSystem.Instance.All : Array.Empty<Citizen>();

        /// <summary>Zahl der Wahlberechtigten (ab 18).</summary>
        public static int Eligible
        {
            // Counts adults by walking every citizen on each read, so each use in a loop is a full
            // pass.
            get { int n = 0; foreach (var c in Citizens) if (c.Age >= 18) n++; return n; }
        }
        /// <summary>
        /// The result is at least 1. For example, 1,000 adults need 70 signatures, and 150 adults
        /// need ceil(10.5) = 11.
        /// </summary>
        public int SignaturesNeeded => Mathf.Max(1, Mathf.CeilToInt(Eligible * SignatureQuorum));

        /// <summary>Was ein Gesetz einer Gruppe den Tag bringt (+) oder kostet (−).</summary>
        private static float Benefit(Citizen c, string policyId, bool enact)
        {
            var policy = PolicyCatalog.Find(policyId);
            if (policy == null) return 0f;
            // Sums the effect values whose group mask overlaps the citizen's groups, and a repeal
            // flips the sign. For example, +3 for one of his groups and −1 for another give 2 for
            // enacting and −2 for repealing.
            var groups = CitizenSystem.GroupsOf(c);
            float benefit = 0f;
            foreach (var effect in policy.Effects)
                if ((groups & effect.Item1) != 0) benefit += effect.Item2;
            return enact ? benefit : -benefit;
        }

        /// <summary>Stabiler Zufall pro Bürger. Sonst schwimmt die Prognose mit jedem Tick
        /// auf und ab, und kein Ergebnis ist reproduzierbar.</summary>
        private static float Hash01(int id, int salt)
        {
            // Mixes id and salt into an int, keeps its low 24 bits and scales them to 0..1. The
            // same citizen and salt therefore always give the same value.
            int h = id * 73856093 ^ salt * 19349663;
            h = (h ^ (int)((uint)h >> 13)) * 1540483477;
            h = (h ^ (int)((uint)h >> 15));
            return (h & 0xFFFFFF) / 16777215f;
        }

        private void OnMonth()
        {
            if (Current != null || Now < cooldownUntil || politics == null
                || Eligible < MinAdults || !UnlockManager.IsUnlocked("politik.buergerbegehren"))
                return;

            string want = null; bool wantEnact = true; float best = 0f; Citizen initiator = null;
            foreach (var policy in PolicyCatalog.Policies)
            {
                // An active policy is a candidate for repeal and an inactive one for enactment.
                // Only enactment needs the law's unlock.
                bool enacting = !politics.IsActive(policy.Id);
                if (enacting && !UnlockManager.IsUnlocked("law." + policy.Id)) continue; // erst freigeschaltet einführbar
                int supporters = 0;
                Citizen agitator = null;
                foreach (var c in Citizens)
                {
                    if (c.Age < 18) continue;
                    // Supporters are adults who gain at least 4, and the unhappiest of them
                    // becomes the named initiator.
                    if (Benefit(c, policy.Id, enacting) < 4f) continue;        // zu wenig Vorteil
                    supporters++;
                    if (agitator == null || c.Happiness < agitator.Happiness) agitator = c;
                }
                // Eligible is at least 100 here because of the check above, so the division is
                // safe from zero.
                float share = (float)supporters / Eligible;
                // The strict comparison keeps the earlier policy in catalog order when two tie.
                if (share > best) { best = share; want = policy.Id; wantEnact = enacting; initiator = agitator; }
            }

            // A start needs at least 22 % support and then happens only about half the time.
            if (want == null || best < 0.22f || UnityEngine.Random.value > 0.5f) return;

            Current = new Initiative
            {
                Policy = want,
                Enact = wantEnact,
                Phase = Phase.Sammlung,
                PhaseEnd = Now + CollectDays,
                Initiator = initiator != null ? initiator.FirstName + " " + initiator.LastName : "eine Bürgerinitiative"
            };
            Media?.Report("Bürgerbegehren gestartet: " + Current.Title,
                $"Eine Initiative um {Current.Initiator} sammelt Unterschriften. Nötig sind {SignaturesNeeded:N0} in {CollectDays} Tagen.",
                -0.05f, true);
            Changed?.Invoke();
        }

        /// <summary>Der Bürgermeister startet selbst ein Bürgerbegehren.</summary>
        public string StartPlayerInitiative(string policyId, bool enact)
        {
            // The checks run in order and the first failing one returns its message, while success
            // returns the started message. Only enacting needs the law's unlock.
            if (Current != null) return "Es läuft schon ein Bürgerbegehren.";
            if (Now < cooldownUntil) return "Kurz nach dem letzten Bürgerentscheid geht das noch nicht.";
            if (!UnlockManager.IsUnlocked("politik.buergerbegehren"))
                return "Bürgerbegehren: " + UnlockManager.Reason("politik.buergerbegehren");
            if (enact && !UnlockManager.IsUnlocked("law." + policyId)) return UnlockManager.Reason("law." + policyId);
            if (Eligible < MinAdults) return "Bürgerbegehren gibt es erst ab " + MinAdults + " Wahlberechtigten.";

            Current = new Initiative
            {
                Policy = policyId, Enact = enact, Phase = Phase.Sammlung,
                PhaseEnd = Now + CollectDays, Initiator = "Ihnen"
            };
            Media?.Report("Bürgerbegehren gestartet: " + Current.Title,
                $"Der frühere Bürgermeister sammelt Unterschriften. Nötig sind {SignaturesNeeded:N0} in {CollectDays} Tagen.", +0.05f, true);
            Changed?.Invoke();
            return $"Ihr Bürgerbegehren läuft – {SignaturesNeeded:N0} Unterschriften in {CollectDays} Tagen nötig.";
        }

        /// <summary>Der Bürgermeister setzt direkt einen Bürgerentscheid an – ohne die 30 Tage des
        /// Bürgerbegehrens. Er empfiehlt dabei ein Ja.</summary>
        public string StartCouncilReferendum(string policyId)
        {
            if (Current != null) return "Es läuft schon ein Bürgerbegehren.";
            // Returns null rather than a message when there is no politics system or the policy is
            // unknown.
            if (politics == null || PolicyCatalog.Find(policyId) == null) return null;
            if (!UnlockManager.IsUnlocked("politik.ratsbegehren")) return "Ratsbegehren: " + UnlockManager.Reason("politik.ratsbegehren");
            if (!politics.IsActive(policyId) && !UnlockManager.IsUnlocked("law." + policyId)) return UnlockManager.Reason("law." + policyId);
            if (Eligible < MinAdults) return "Bürgerentscheide gibt es erst ab " + MinAdults + " Wahlberechtigten.";

            // The direction follows the current state: an active policy goes to a repeal vote and
            // an inactive one to an enactment vote. Recommendation 1 means the mayor backs that
            // change.
            bool enact = !politics.IsActive(policyId);
            Current = new Initiative
            {
                Policy = policyId, Enact = enact, Initiator = null,
                Phase = Phase.Abstimmung, PhaseEnd = Now + VoteDays, Recommendation = 1
            };
            Media?.Report("Ratsbegehren: Bürger stimmen ab über " + Current.Title,
                $"Der Bürgermeister lässt die Bürger entscheiden. Abstimmung in {VoteDays} Tagen.", +0.15f, true);
            Changed?.Invoke();
            return $"Bürgerentscheid angesetzt: {Current.Title} – Abstimmung in {VoteDays} Tagen.";
        }

        private void OnDay()
        {
            if (Current == null) return;
            var i = Current;

            if (i.Phase == Phase.Sammlung)
            {
                // Each adult who gains adds a fraction of a signature per day. Gain 4 at happiness
                // 50 adds 0.5 × 0.055 = 0.0275, and gain 8 or more at happiness 0 adds the full
                // 0.08.
                float signed = 0;
                int possibleSigners = 0;
                foreach (var c in Citizens)
                {
                    if (c.Age < 18) continue;
                    float gain = Benefit(c, i.Policy, i.Enact);
                    if (gain <= 0) continue;            // unterschreibt nur, wer selbst profitiert
                    possibleSigners++;
                    // Unzufriedene unterschreiben eher.
                    signed += Mathf.Clamp01(gain / 8f) * Mathf.Lerp(0.08f, 0.03f, c.Happiness / 100f);
                }
                // A yes recommendation speeds up collection by 30 %.
                if (i.Recommendation > 0) signed *= 1.3f;
                // Signatures are capped at the number of adults who gain. With too few
                // beneficiaries the quorum is unreachable and the initiative runs out of time.
                i.Signatures = Mathf.Min(possibleSigners, i.Signatures + signed);
                if (i.Signatures >= SignaturesNeeded)
                {
                    // Quorum erreicht: nun entscheidet das Rathaus.
                    i.Phase = Phase.Entscheidung;
                    // The town hall gets 14 days to adopt or reject.
                    i.PhaseEnd = Now + 14;
                    Message?.Invoke($"Bürgerbegehren {i.Title} hat {SignaturesNeeded:N0} Unterschriften! Übernehmen oder Bürgerentscheid – Ihre Wahl (Fenster „Rathaus“).");
                    Media?.Report("Quorum erreicht: " + i.Title,
                        $"{i.Signatures:N0} Unterschriften. Jetzt muss das Rathaus entscheiden: übernehmen oder abstimmen lassen.", 0f, false);
                }
                else if (Now >= i.PhaseEnd)
                {
                    Media?.Report("Bürgerbegehren gescheitert: " + i.Title,
                        $"Nur {i.Signatures:N0} von {SignaturesNeeded:N0} nötigen Unterschriften.", +0.05f, true);
                    Finish();
                }
            }
            else if (i.Phase == Phase.Entscheidung && Now >= i.PhaseEnd)
                Reject();                                // Frist um: ohne Antwort gilt es als abgelehnt
            else if (i.Phase == Phase.Abstimmung && Now >= i.PhaseEnd)
                Vote();

            // Fires on every day an initiative exists, even when nothing changed, and on a day
            // that ends in Finish it fires twice.
            Changed?.Invoke();
        }

        /// <summary>Das Rathaus übernimmt das Begehren: kein Bürgerentscheid nötig.</summary>
        public string Adopt()
        {
            if (Current == null || Current.Phase != Phase.Entscheidung) return null;
            var i = Current;
            // Adopting applies the policy at once, and the initiative then ends with the usual
            // cooldown.
            politics?.SetActive(i.Policy, i.Enact);
            Media?.Report("Rathaus übernimmt Bürgerbegehren", i.Title + ": Der Rat folgt der Initiative um " + i.Initiator + ". Ein Bürgerentscheid ist nicht nötig.", +0.35f, true);
            Finish();
            return "Übernommen: " + i.Title + ".";
        }

        /// <summary>Das Rathaus lehnt ab. Die Bürger stimmen dann in 30 Tagen ab.</summary>
        public string Reject()
        {
            // OnDay also calls this when the decision deadline passes. Outside the decision phase
            // it returns null and changes nothing.
            if (Current == null || Current.Phase != Phase.Entscheidung) return null;
            var i = Current;
            i.Phase = Phase.Abstimmung;
            i.PhaseEnd = Now + VoteDays;
            // Wer ablehnt und keine Haltung angegeben hat, empfiehlt ein Nein.
            if (i.Recommendation == 0) i.Recommendation = -1;
            Media?.Report("Bürgerentscheid kommt: " + i.Title,
                $"Das Rathaus lehnt das Begehren ab. In {VoteDays} Tagen stimmen die Bürger ab.", -0.1f, true);
            Changed?.Invoke();
            return $"Abgelehnt – die Bürger stimmen in {VoteDays} Tagen ab.";
        }

        /// <summary>Haltung zum laufenden Bürgerentscheid.</summary>
        public void Recommend(int stance)
        {
            if (Current == null) return;
            // The stance is clamped to -1..1 and allowed in any phase. During collection a yes
            // speeds up signing.
            Current.Recommendation = Mathf.Clamp(stance, -1, 1);
            Changed?.Invoke();
        }

        /// <summary>(Ja-Anteil, Beteiligung) – Schätzung für die Anzeige.</summary>
        public (float yesShare, float turnout) Forecast()
        {
            if (Current == null) return (0, 0);
            // Uses salt 1, while Vote salts with the year, so the forecast and the real count draw
            // different random values for the same citizens.
            var (yes, no, eligible) = Count(Current, 1);
            int voted = yes + no;
            // The yes share is taken from votes cast and turnout from eligible adults. Both are 0
            // when nobody votes.
            return (voted > 0 ? yes / (float)voted : 0f, eligible > 0 ? voted / (float)eligible : 0f);
        }

        private (int yes, int no, int eligible) Count(Initiative i, int salt)
        {
            int yes = 0, no = 0, eligible = 0;
            // This is the recommendation lift. At approval 60, a yes recommendation adds (60 − 35)
            // × 0.08 = 2 to every view and a no subtracts 2. Below 35 approval, the sign turns
            // against the mayor's stance. Without media, approval counts as 50.
            float lift = i.Recommendation * ((Media != null ? Media.Approval : 50f) - 35f) * 0.08f;
            foreach (var c in Citizens)
            {
                if (c.Age < 18) continue;
                eligible++;
                float gain = Benefit(c, i.Policy, i.Enact);
                // The turnout chance starts at 0.25, rises with the size of the gain up to +0.4 at
                // 10 or more, and adds 0.1 from age 60. For example, gain −5 at age 65 gives 0.25
                // + 0.2 + 0.1 = 0.55.
                float willVote = 0.25f + Mathf.Clamp01(Mathf.Abs(gain) / 10f) * 0.4f + (c.Age >= 60 ? 0.1f : 0f);
                // The policy id's hash is part of the salt, so one citizen's turnout draw differs
                // between policies.
                if (Hash01(c.Id, salt * 31 + i.Policy.GetHashCode()) > willVote) continue;
                // Noise of ±3 around gain plus lift decides the vote.
                float view = gain + lift + (Hash01(c.Id, salt * 17 + 5) - 0.5f) * 6f;
                // Gleichstand zählt als Nein: Status quo gewinnt Münzwurfabstimmungen.
                if (view > 0f) yes++; else no++;
            }
            return (yes, no, eligible);
        }

        private void Vote()
        {
            var i = Current;
            var (yes, no, eligible) = Count(i, 2 + (clock != null ? clock.Year : 0));
            bool majority = yes > no;
            // Passing needs more yes than no votes and at least 20 % of all eligible adults voting
            // yes. For example, with 1,000 adults, 180 yes against 100 no is a majority but misses
            // the quorum.
            bool quorum = yes >= eligible * ApprovalQuorum;
            bool passed = majority & quorum;
            Last = new Result
            {
                Title = i.Title, Date = Today, Yes = yes, No = no, Eligible = eligible,
                Passed = passed, QuorumMissed = majority && !quorum
            };
            if (passed && politics != null) politics.SetActive(i.Policy, i.Enact);

            int turnout = eligible > 0 ? Mathf.RoundToInt((yes + no) * 100f / eligible) : 0;
            string verdict = passed ? "angenommen" : Last.QuorumMissed ? "gescheitert – zu wenige Ja-Stimmen (Quorum 20 %)" : "abgelehnt";
            // agreed is true when a pass meets a yes recommendation, or a failure meets a no or
            // neutral one. A neutral stance gets no backlash either way, a matching stance gets
            // +0.35 and a wrong one −0.45.
            bool agreed = passed == i.Recommendation > 0;
            float backlash = i.Recommendation == 0 ? 0f : (agreed ? +0.35f : -0.45f);
            Media?.Report("Bürgerentscheid " + verdict + ": " + i.Title,
                $"{yes:N0} Ja, {no:N0} Nein bei {turnout} % Beteiligung." +
                (i.Recommendation != 0 ? (backlash > 0f ? " Der Bürgermeister hatte richtig gelegen." : " Eine Schlappe für den Bürgermeister.") : ""),
                backlash, true);
            Finish();
        }

        private void Finish()
        {
            Current = null;
            // The cooldown follows every ending: adoption, failed collection and a finished vote.
            cooldownUntil = Now + CooldownDays;
            ReevaluateCitizens();
            Changed?.Invoke();
        }

        private static void ReevaluateCitizens() => CitizenSystem.Instance?.Reevaluate();

        // ------------------------------------------------------------------ save/load

        [Serializable]
        public class State
        {
            public string policy, initiator;
            public bool enact, active;
            public int phase;
            public int recommendation;
            public double phaseEnd;
            public double cooldown;
            public float signatures;
            public string lastTitle, lastDate;
            public int lastYes, lastNo, lastEligible;
            public bool lastPassed, lastQuorum;
        }

        public State Capture()
        {
            // The cooldown is saved even with no initiative. active records whether Current
            // exists, and the fields of an absent Current or Last keep their defaults.
            var s = new State { cooldown = cooldownUntil };
            if (Current != null)
            {
                s.active = true;
                s.policy = Current.Policy;
                s.enact = Current.Enact;
                s.initiator = Current.Initiator;
                s.phase = (int)Current.Phase;
                s.phaseEnd = Current.PhaseEnd;
                s.signatures = Current.Signatures;
                s.recommendation = Current.Recommendation;
            }
            if (Last != null)
            {
                s.lastTitle = Last.Title;
                s.lastDate = Last.Date;
                s.lastYes = Last.Yes;
                s.lastNo = Last.No;
                s.lastEligible = Last.Eligible;
                s.lastPassed = Last.Passed;
                s.lastQuorum = Last.QuorumMissed;
            }
            return s;
        }

        public void Restore(State s)
        {
            if (s == null) return;
            cooldownUntil = s.cooldown;
            // Empty and null initiators both restore as null.
            Current = s.active
                ? new Initiative
                {
                    Policy = s.policy,
                    Enact = s.enact,
                    Initiator = string.IsNullOrEmpty(s.initiator) ? null : s.initiator,
                    Phase = (Phase)s.phase,
                    PhaseEnd = s.phaseEnd,
                    Signatures = s.signatures,
                    Recommendation = s.recommendation
                }
                : null;
            // Last is rebuilt only when a title was saved.
            Last = string.IsNullOrEmpty(s.lastTitle) ? null : new Result
            {
                Title = s.lastTitle,
                Date = s.lastDate,
                Yes = s.lastYes,
                No = s.lastNo,
                Eligible = s.lastEligible,
                Passed = s.lastPassed,
                QuorumMissed = s.lastQuorum
            };
            Changed?.Invoke();
        }
    }
}
