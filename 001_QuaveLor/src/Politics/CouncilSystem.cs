using System;
using System.Collections.Generic;
using QuaveLor.Core;
using UnityEngine;

namespace QuaveLor.Politics
{
    /// <summary>
    /// The city council – a party system from urban builders: a council split by popular vote, a
    /// (minority) coalition the mayor leads by default, and a motion/vote process. Following the party
    /// becomes convenient, but never forced – and as Bürgermeister you are the government *only* while you
    /// command the council (see PoliticsSystem.Ousted).
    /// </summary>
    public class CouncilSystem : MonoBehaviour
    {
        [Serializable]
        public class SeatState { public string party; public int seats; public float mood; }
        [Serializable]
        public class State
        {
            public List<SeatState> seats = new();
            public List<string> coalition = new();
            public string motionParty, motionPolicy;
            public bool motionEnact;
            public double motionDay;
            public int motionStance;
        }

        public static CouncilSystem Instance { get; private set; }
        public event Action<string> Message;
        public event Action Changed;

        private readonly Dictionary<string, int> seats = new();
        private readonly HashSet<string> coalition = new();
        private readonly Dictionary<string, float> partnerMood = new();
        private GameClock clock;
        private PoliticsSystem politics;

        public sealed class Motion { public string Party; public string Policy; public bool Enact; public double VoteDay; public int MayorStance; }
        public Motion Pending { get; private set; }
        public event Action<string, int, int, bool> Voted;
        public IReadOnlyDictionary<string, int> Seats => seats;
        public IEnumerable<string> Coalition => coalition;
        public bool InCoalition(string party) => coalition.Contains(party);
        public int TotalSeats { get { int n = 0; foreach (var s in seats.Values) n += s; return n; } }
        public int SeatsOf(string party) => seats.TryGetValue(party, out var v) ? v : 0;

        /// <summary>
        /// Who the mayor presently commands at the council. Normally that is the player's Liste (mayors
        /// lead from the player's own list) – but once the people have ousted you, it is the new mayor's
        /// party.
        /// </summary>
        public string GovernmentParty => politics != null && politics.Ousted ? politics.RulingParty : PartySystem.PlayerPartyId;
        public int GovernmentSeats
        {
            get
            {
                int n = SeatsOf(GovernmentParty);
                // Once ousted, coalition partners no longer count toward the government; only the
                // ruling party's own seats do.
                if (politics == null || !politics.Ousted)
                    foreach (var p in coalition) if (p != GovernmentParty) n += SeatsOf(p);
                return n;
            }
        }
        /// <summary>
        /// Strict majority: 10 of 20 seats is not enough, and with no seats at all this is false.
        /// </summary>
        public bool HasMajority => GovernmentSeats * 2 > TotalSeats;

        public bool Active => UnlockManager.IsUnlocked("politik.stadtrat");
        /// <summary>
        /// The city needs citizens before there is a party system to elect – the present unlock limit,
        /// read through <see cref="UnlockManager"/> like every other requirement.
        /// </summary>
        public static int MinPopulation => UnlockManager.Required("politik.stadtrat");

        /// <summary>Seats scale with the population: 12 seats in a hamlet, up to 48 in a sprawling city.</summary>
        private static int SizeFor(int population)
        {
            if (population < 2000) return 12;
            if (population < 10000) return 20;
            if (population < 50000) return 32;
            return 48;
        }

        void Awake() => Instance = this;

        void Start()
        {
            clock = GameClock.Instance;
            politics = PoliticsSystem.Instance;
            if (clock != null) { clock.DayPassed += OnDay; clock.MonthPassed += OnMonth; }
            if (politics != null) politics.ElectionHeld += OnElection;
        }

        void OnDestroy()
        {
            if (clock != null) { clock.DayPassed -= OnDay; clock.MonthPassed -= OnMonth; }
            if (politics != null) politics.ElectionHeld -= OnElection;
        }

        private double Now => clock != null ? clock.ElapsedDays : 0;

        private void Allocate(IReadOnlyDictionary<string, float> shares, int size)
        {
            seats.Clear();
            // Every catalog party starts at zero, so parties absent from the shares still appear
            // in Seats and in a saved State.
            foreach (var p in PolicyCatalog.Parties) seats[p.Id] = 0;
            for (int i = 0; i < size; i++)
            {
                string best = "du"; float bestQuot = -1f;
                // Highest-averages allocation with divisors 0.5, 1.5, 2.5 (Sainte-Laguë): each
                // seat goes to the largest share / (seats + 0.5). Example: shares 0.6 and 0.4, two
                // seats: 0.6/0.5=1.2 wins the first, then 0.4/0.5=0.8 beats 0.6/1.5=0.4. Ties keep
                // the earlier entry; if shares is empty, every seat falls to "du".
                foreach (var kv in shares) { float q = kv.Value / (SeatsOf(kv.Key) + 0.5f); if (q > bestQuot) { bestQuot = q; best = kv.Key; } }
                seats[best] = SeatsOf(best) + 1;
            }
        }

        /// <summary>Sitze aus der letzten Meinungsumfrage – vor dem Amt direkt gewählt, danach nach jeder Wahl.</summary>
        private void EnsureCouncil()
        {
            // Runs once per empty council; an existing council is kept until an election or a
            // restore with zero total seats clears it.
            if (seats.Count > 0 || politics == null || !Active) return;
            // Prefers the last poll; Poll() is only asked when no poll has been taken.
            var shares = politics.LastPoll.Count > 0 ? politics.LastPoll : politics.Poll();
            Allocate(shares, SizeFor(Building.CityStats.Population));
            FormCoalition(false);
        }

        /// <summary>After an election: the new council per the campaign shares, plus a coalition of the roughly-aligned.</summary>
        private void OnElection(Dictionary<string, float> results, bool won)
        {
            Allocate(results, SizeFor(Building.CityStats.Population));
            coalition.Clear();
            // Allocate already replaced the seats, so a stale motion and old partners are dropped
            // with them.
            Pending = null;                 // an office-holder's mandate supersedes old motions (won OR lost –
                                            // the CITIZENS deciding is not your agenda to finish)
            if (won && !politics.Ousted) FormCoalition(true);
            Changed?.Invoke();
        }

        /// <summary>Absorb coalition partners whose base roughly satisfied, by current satisfaction.</summary>
        private void FormCoalition(bool announce)
        {
            var cand = new List<Party>();
            foreach (var p in PolicyCatalog.Parties) if (p.Id != "du" && SeatsOf(p.Id) > 0) cand.Add(p);
            // Most satisfied first, so the fewest willing partners are taken before a majority
            // stops the loop.
            cand.Sort((a, b) => Satisfaction(b.Id).CompareTo(Satisfaction(a.Id)));
            foreach (var p in cand)
            {
                if (HasMajority) break;
                // A party below 30 is skipped, but the loop goes on to less satisfied ones only in
                // name; since the list is sorted, every later one is below 30 too.
                if (Satisfaction(p.Id) >= 30f) coalition.Add(p.Id);
            }
            if (announce)
                Message?.Invoke(coalition.Count == 0
                    ? (HasMajority ? "Absolute Mehrheit – Ihre Liste regiert allein." : "Keine Koalition gefunden – Sie regieren ohne Mehrheit im Stadtrat.")
                    : $"Koalition gebildet mit {string.Join(" und ", Names(coalition))} – {GovernmentSeats} von {TotalSeats} Sitzen.");
        }

        private static IEnumerable<string> Names(IEnumerable<string> ids)
        {
            foreach (var id in ids) { var p = Find(id); if (p != null) yield return p.Short; }
        }

        public static Party Find(string id) => Array.Find(PolicyCatalog.Parties, p => p.Id == id);

        /// <summary>How content a party is with you right now (0–100): their laws vs. yours + partner mood.</summary>
        public float Satisfaction(string partyId)
        {
            var p = Find(partyId);
            // Unknown parties and a missing PoliticsSystem read as neutral 50.
            if (p == null || politics == null) return 50f;
            float s = 50f;
            // Starting from 50: two favored laws active and one opposed gives 50 + 20 − 14 = 56,
            // before mood; the result is clamped to 0..100.
            foreach (var f in p.Favors) if (politics.IsActive(f)) s += 10f;
            foreach (var o in p.Opposes)  if (politics.IsActive(o)) s -= 14f;
            if (partnerMood.TryGetValue(partyId, out var mood)) s += mood;
            return Mathf.Clamp(s, 0f, 100f);
        }

        private void Mood(string party, float delta)
        {
            // Mood stays within ±40, so it can move satisfaction by at most 40 either way.
            partnerMood[party] = Mathf.Clamp((partnerMood.TryGetValue(party, out var cur) ? cur : 0f) + delta, -40f, 40f);
        }

        // ------------------------------------------------------------------ parties & votes

        public bool OfferCoalition(string partyId)
        {
            EnsureCouncil();
            var p = Find(partyId);
            // "du" is excluded as a partner, and a party without seats cannot join.
            if (p == null || partyId == "du" || coalition.Contains(partyId) || SeatsOf(partyId) == 0) return false;
            if (!UnlockManager.IsUnlocked("politik.koalition")) { Message?.Invoke(UnlockManager.Reason("politik.koalition")); return false; }
            // Joining needs 40, more than the 30 used when forming after an election and the 22
            // under which partners leave each month.
            if (Satisfaction(partyId) < 40f) { Message?.Invoke(p.Name + " lehnt ab: „Mit Ihrer Politik können wir nicht.“"); return false; }
            coalition.Add(partyId);
            Message?.Invoke($"{p.Name} tritt der Koalition bei – {GovernmentSeats} von {TotalSeats} Sitzen.");
            Changed?.Invoke();
            return true;
        }

        public void EndCoalition(string partyId)
        {
            if (!coalition.Remove(partyId)) return;
            Mood(partyId, -15f);
            Message?.Invoke("Koalition mit " + Find(partyId)?.Name + " beendet.");
            Changed?.Invoke();
        }

        /// <summary>How a faction (or the ousted mayor's own list) votes on a bill. <paramref name="mayorStance"/>: +1/0/−1.</summary>
        private bool VotesYes(Party party, string policyId, bool enact, int mayorStance)
        {
            bool favors = Array.IndexOf(party.Favors, policyId) >= 0;
            bool opposes = Array.IndexOf(party.Opposes, policyId) >= 0;
            bool ousted = politics != null && politics.Ousted;
            bool governmentParty = party.Id == GovernmentParty || (!ousted && coalition.Contains(party.Id));

            // The player's own list follows a non-zero mayor stance outright; at stance 0 it falls
            // through to the government rule.
            if (!ousted && party.Id == PartySystem.PlayerPartyId && mayorStance != 0) return mayorStance > 0;
            if (governmentParty)
            {
                // Government parties never vote against their own platform, otherwise they follow
                // the mayor unless told to oppose.
                if (enact && opposes) return false;
                if (!enact && favors) return false;
                return mayorStance >= 0;
            }
            // The opposition: on its own law, it folds.
            if (enact) { if (favors) return true; if (opposes) return false; }
            else       { if (opposes) return true; if (favors) return false; }
            // Off-brand vote: whoever the policy hurts its base is against it.
            var pol = PolicyCatalog.Find(policyId);
            float net = 0f;
            // Sums the policy's effects on the groups in this party's base bit mask; a missing
            // policy gives 0, so the party votes no.
            if (pol != null) foreach (var eff in pol.Effects) if ((party.Base & eff.Item1) != 0) net += eff.Item2;
            // Zero net always means no, whether enacting or repealing.
            return enact ? net > 0f : net < 0f;
        }

        private (int yes, int no) Count(string policyId, bool enact, int mayorStance)
        {
            int yes = 0, no = 0;
            foreach (var p in PolicyCatalog.Parties)
            {
                int n = SeatsOf(p.Id); if (n == 0) continue;
                if (VotesYes(p, policyId, enact, mayorStance)) yes += n; else no += n;
            }
            return (yes, no);
        }

        /// <summary>
        /// Previews assume mayor support (+1).
        /// </summary>
        public (int yes, int no) Preview(string policyId, bool enact) { EnsureCouncil(); return Count(policyId, enact, 1); }

        /// <summary>You bring a bill as mayor – it lands at the council, where the coalition decides.</summary>
        public bool Propose(string policyId, bool enact)
        {
            if (politics == null) return false;
            if (politics.Ousted) { Message?.Invoke("Sie sind nicht mehr Bürgermeister. Anträge stellen Sie als Parteimitglied über Ihre Fraktion oder per Bürgerbegehren (Rathaus-Fenster)."); return false; }
            if (enact && !UnlockManager.IsUnlocked($"law.{policyId}")) { Message?.Invoke(PolicyCatalog.Find(policyId)?.Name + ": " + UnlockManager.Reason($"law.{policyId}")); return false; }
            // Before the council unlocks, the law takes effect at once without a vote.
            if (!Active) { politics.SetActive(policyId, enact); return true; }           // no council yet – a mayor's direct call
            EnsureCouncil();
            var (yes, no) = Count(policyId, enact, +1);
            // A tie fails.
            bool passed = yes > no;
            string nm = (enact ? "" : "Abschaffung: ") + PolicyCatalog.Find(policyId)?.Name;
            Voted?.Invoke(nm, yes, no, passed);
            if (passed) politics.SetActive(policyId, enact);
            else Message?.Invoke($"Im Stadtrat abgelehnt: {nm} ({yes} Ja, {no} Nein)");
            foreach (var p in coalition) { var f = Find(p); if (f == null) continue;
                // Partners whose platform the bill serves gain mood even on failure, more on
                // success.
                if ((enact && Array.IndexOf(f.Favors, policyId) >= 0) || (!enact && Array.IndexOf(f.Opposes, policyId) >= 0)) Mood(p, passed ? 6f : 2f); }
            Changed?.Invoke();
            return passed;
        }

        /// <summary>Set your stance on the partners' motion before the vote: +1 support, 0 abstain, −1 oppose.</summary>
        public void SetStance(int stance)
        {
            if (Pending == null) return;
            // Out-of-range stances are clamped, so any positive value counts as support.
            Pending.MayorStance = Mathf.Clamp(stance, -1, 1);
            Changed?.Invoke();
        }

        private void OnDay()
        {
            if (Pending == null || Now < Pending.VoteDay) return;
            // Cleared before voting so handlers and SetActive see no pending motion.
            var m = Pending; Pending = null;
            var (yes, no) = Count(m.Policy, m.Enact, m.MayorStance);
            bool passed = yes > no;
            var p = Find(m.Party);
            string nm = "Antrag der " + (p != null ? p.Short : null) + ": " + (m.Enact ? "" : "Abschaffung ") + PolicyCatalog.Find(m.Policy)?.Name;
            Voted?.Invoke(nm, yes, no, passed);
            Message?.Invoke($"{nm} – {(passed ? "angenommen" : "abgelehnt")} ({yes}:{no})");
            if (passed && politics != null) politics.SetActive(m.Policy, m.Enact);
            // A partner's own motion: support +8, abstain −4, oppose −12; other parties only gain
            // +5 from support.
            if (coalition.Contains(m.Party)) Mood(m.Party, m.MayorStance > 0 ? 8f : (m.MayorStance < 0 ? -12f : -4f));
            else if (m.MayorStance > 0) Mood(m.Party, 5f);
            Changed?.Invoke();
        }

        private void OnMonth()
        {
            if (!Active) return;
            EnsureCouncil();
            // Iterates a copy because partners are removed inside the loop.
            foreach (var p in new List<string>(coalition))
                if (Satisfaction(p) < 22f) { coalition.Remove(p); Message?.Invoke(Find(p)?.Name + " verlässt die Koalition: „Unsere Anliegen werden ignoriert.“"); }
            // Mood decays by 15 % a month toward zero.
            foreach (var k in new List<string>(partnerMood.Keys)) partnerMood[k] *= 0.85f;
            if (Pending == null && UnityEngine.Random.value < 0.45f) NewMotion();
            TryNoConfidence();
            Changed?.Invoke();
        }

        /// <summary>A no-confidence motion against YOU (as mayor): it fires when the commune is deep in the red, can
        /// pass only with the opposition's votes joined by any coalition partner already fed up — and if it does,
        /// you are out: the strongest faction takes your place, with whatever allies back it.</summary>
        private void TryNoConfidence()
        {
            var media = MediaSystem.Instance;
            // Needs no majority, approval under 25 and a seated council; then a 35 % monthly
            // chance.
            if (politics == null || politics.Ousted || media == null || HasMajority || media.Approval >= 25f || TotalSeats == 0) return;
            if (UnityEngine.Random.value > 0.35f) return;           // they need a reason, then a plan
            int against = TotalSeats - GovernmentSeats;
            // Under 15 approval each partner defects with its full seats at 50 % odds.
            if (media.Approval < 15f) foreach (var p in coalition) if (UnityEngine.Random.value < 0.5f) against += SeatsOf(p);
            // the strongest opposition faction is who offers to take over
            string strongest = null; int best = -1;
            // Ties keep the earlier catalog party; strongest stays null only if every party is the
            // government.
            foreach (var p in PolicyCatalog.Parties) if (p.Id != GovernmentParty && SeatsOf(p.Id) > best) { best = SeatsOf(p.Id); strongest = p.Id; }
            bool passed = against * 2 > TotalSeats;
            Voted?.Invoke("Misstrauensvotum gegen den Bürgermeister", against, TotalSeats - against, passed);
            if (!passed) { Message?.Invoke($"Misstrauensvotum gescheitert ({against}:{TotalSeats - against}) – Sie bleiben im Amt, aber knapp."); return; }
            var shares = new Dictionary<string, float>();
            // Max(1, …) keeps the divisor from being zero.
            foreach (var p in PolicyCatalog.Parties) shares[p.Id] = (float)SeatsOf(p.Id) / Mathf.Max(1, TotalSeats);
            // Cleared before Oust so the new government starts without the old partners.
            coalition.Clear();                       // the new government forms its own
            politics.Oust(strongest, shares);
        }

        // -------------------------------------------------------------- partner motions

        public bool AddMotion(string party, string policy, bool enact)
        {
            // Only one motion at a time, from a seated party.
            if (Pending != null || SeatsOf(party) < 1) return false;
            Pending = new Motion { Party = party, Policy = policy, Enact = enact, VoteDay = Now + 10 };
            Message?.Invoke("Antrag im Stadtrat: Die " + Find(party)?.Short + " will „" + PolicyCatalog.Find(policy)?.Name + "“ " + (enact ? "einführen" : "abschaffen") + ". Abstimmung in 10 Tagen.");
            Changed?.Invoke();
            return true;
        }

        private void NewMotion()
        {
            var cand = new List<(string party, string policy, bool enact)>();
            foreach (var p in PolicyCatalog.Parties)
            {
                // Parties with fewer than two seats do not table motions.
                if (p.Id == "du" || SeatsOf(p.Id) < 2) continue;
                foreach (var f in p.Favors) if (!politics.IsActive(f) && UnlockManager.IsUnlocked($"law.{f}")) cand.Add((p.Id, f, true));
                foreach (var o in p.Opposes) if (politics.IsActive(o)) cand.Add((p.Id, o, false));
            }
            if (cand.Count == 0) return;
            var pick = cand[UnityEngine.Random.Range(0, cand.Count)];
            Pending = new Motion { Party = pick.party, Policy = pick.policy, Enact = pick.enact, VoteDay = Now + 10 };
            Message?.Invoke("Antrag im Stadtrat: Die " + Find(pick.party)?.Short + " will „" + PolicyCatalog.Find(pick.policy)?.Name + "“ " + (pick.enact ? "einführen" : "abschaffen") + ". Abstimmung in 10 Tagen.");
        }

        // ------------------------------------------------------------ save & load

        public State Capture()
        {
            var s = new State { coalition = new List<string>(coalition) };
            foreach (var p in PolicyCatalog.Parties)
                s.seats.Add(new SeatState { party = p.Id, seats = SeatsOf(p.Id), mood = partnerMood.TryGetValue(p.Id, out var m) ? m : 0f });
            if (Pending != null) { s.motionParty = Pending.Party; s.motionPolicy = Pending.Policy; s.motionEnact = Pending.Enact; s.motionDay = Pending.VoteDay; s.motionStance = Pending.MayorStance; }
            return s;
        }

        public void Restore(State s)
        {
            if (s == null) return;
            seats.Clear(); partnerMood.Clear(); coalition.Clear();
            int total = 0;
            foreach (var x in s.seats) { seats[x.party] = x.seats; partnerMood[x.party] = x.mood; total += x.seats; }
            // A save whose seats all are zero counts as no council, so EnsureCouncil will allocate
            // anew.
            if (total == 0) seats.Clear();                  // council predates this parties list – re-derive
            foreach (var c in s.coalition) coalition.Add(c);
            // An empty policy id marks no pending motion.
            Pending = string.IsNullOrEmpty(s.motionPolicy) ? null : new Motion { Party = s.motionParty, Policy = s.motionPolicy, Enact = s.motionEnact, VoteDay = s.motionDay, MayorStance = s.motionStance };
            Changed?.Invoke();
        }
    }
}
