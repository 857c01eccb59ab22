/*
 * Tracks which party the player belongs to. The default is the own list "du". The player can join
 * a catalog party, leave it, found their own list with a program, and put motions before the
 * council. Founding and restoring change the "du" entry in PolicyCatalog.Parties in place, so
 * everything that reads that array sees the new name, color and program. Each month it counts
 * months of membership and lets a joined party donate to the campaign chest. Actions report to
 * MediaSystem and return a message for the player, or null when nothing applies.
 */
using System;
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Citizens;
using QuaveLor.Core;
using QuaveLor.Player;
using UnityEngine;

namespace QuaveLor.Politics
{
    /// <summary>
    /// Parteileben: beitreten, austreten, eine eigene Partei gründen,
    /// Anträge im Stadtrat einbringen.
    /// </summary>
    public class PartySystem : MonoBehaviour
    {
        public static PartySystem Instance { get; private set; }
        public const string OwnList = "du";
        public const int FoundingCost = 5000;

        /// <summary>
        /// Falls back to OwnList when no instance exists.
        /// </summary>
        public static string PlayerPartyId => Instance != null ? Instance.PlayerParty : OwnList;
        public static bool IsPlayerParty(string id) => id == PlayerPartyId;

        public string PlayerParty { get; private set; } = OwnList;
        public bool FoundedOwn { get; private set; }
        /// <summary>
        /// Set back to 0 by Join and Leave. OnMonth counts it up whatever the party.
        /// </summary>
        public int MonthsMember { get; private set; }
        public event Action<string> Message;
        public event Action Changed;

        private void Awake() => Instance = this;

        private void Start()
        {
            var clock = GameClock.Instance;
            if (clock != null) clock.MonthPassed += OnMonth;
        }

        private void OnDestroy()
        {
            var clock = GameClock.Instance;
            if (clock != null) clock.MonthPassed -= OnMonth;
        }

        /// <summary>
        /// Searches the shared Parties array and returns null for an unknown id.
        /// </summary>
        private static Party Find(string id)
        {
            return Array.Find(PolicyCatalog.Parties, p => p.Id == id);
        }

        private static MediaSystem Media => MediaSystem.Instance;

        /// <summary>
        /// For example, three council seats give a donation of 750. Nothing is donated while the
        /// player is on the own list.
        /// </summary>
        private void OnMonth()
        {
            MonthsMember++;
            // Parteibonus: Die Partei spendet je Ratssitz in die Wahlkampfkasse.
            var council = CouncilSystem.Instance;
            var camp = CampaignSystem.Instance;
            if (council != null && camp != null && PlayerParty != OwnList)
                camp.Donate(council.SeatsOf(PlayerParty) * 250);
        }

        /// <summary>
        /// Returns null for unknown ids and for OwnList, since leaving is done through Leave. Next
        /// come the unlock check and the membership check. A sitting mayor loses 4 approval, plus
        /// 0.4 from the report's tone, and a coalition is offered.
        /// </summary>
        public string Join(string partyId)
        {
            var p = Find(partyId);
            if (p == null || partyId == OwnList) return null;
            if (!UnlockManager.IsUnlocked("politik.partei_beitreten"))
                return "Parteien: " + UnlockManager.Reason("politik.partei_beitreten");
            if (PlayerParty == partyId) return "Sie sind schon Mitglied der " + p.Short + ".";
            bool wasMayor = PoliticsSystem.Instance != null && !PoliticsSystem.Instance.Ousted;
            // Read before PlayerParty changes, so it names the old party. It is null if that id is
            // unknown.
            string from = Find(PlayerParty)?.Short;
            PlayerParty = partyId;
            MonthsMember = 0;
            if (wasMayor)
            {
                Media?.AddApproval(-4f);
                Media?.Report(
                    $"Bürgermeister tritt der {p.Short} bei",
                    $"Der Bürgermeister wechselt von der {from} zur {p.Name}. Die Opposition spricht von Machtkalkül.",
                    -0.1f, toast: false);
                CouncilSystem.Instance?.OfferCoalition(partyId);
            }
            else
            {
                Media?.Report($"Ex-Bürgermeister jetzt bei der {p.Short}",
                    $"Der frühere Bürgermeister ist der {p.Name} beigetreten.", 0f, toast: false);
            }
            Changed?.Invoke();
            return $"Willkommen bei der {p.Name}! Ihre Stimmen zählen jetzt für die {p.Short}.";
        }

        /// <summary>
        /// Returns null when the player is already on the own list. The old party is looked up
        /// before the reset so the headline can name it. The tone of −0.05 costs 0.2 approval.
        /// </summary>
        public string Leave()
        {
            if (PlayerParty == OwnList) return null;
            var p = Find(PlayerParty);
            PlayerParty = OwnList;
            MonthsMember = 0;
            Media?.Report("Austritt",
                $"Der {(PoliticsSystem.Instance != null && PoliticsSystem.Instance.Ousted ? "frühere " : "")}Bürgermeister verlässt die {p?.Short} und tritt wieder mit eigener Liste an.",
                -0.05f, toast: false);
            Changed?.Invoke();
            return $"Ausgetreten – Sie treten wieder mit der {Find(OwnList).Name} an.";
        }

        /// <summary>Gründet eine eigene Partei mit Name, Kürzel, Farbe und Programm.</summary>
        public string Found(string name, string shortName, Color color, IList<string> program)
        {
            // Unlock and name checks come before payment, so input that is turned down is never
            // charged. Without MayorLife, founding is free.
            if (!UnlockManager.IsUnlocked("politik.partei_gruenden"))
                return "Partei gründen: " + UnlockManager.Reason("politik.partei_gruenden");
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(shortName))
                return "Bitte Name und Kürzel angeben.";
            var mayor = MayorLife.Instance;
            if (mayor != null && !mayor.Pay(FoundingCost, "Parteigründung"))
                return $"Die Gründung kostet {GameSettings.Money(5000)} – so viel haben Sie nicht.";
            // Changes the shared "du" entry, so the new name appears everywhere the party is
            // shown.
            var own = Find(OwnList);
            own.Name = name.Trim();
            own.Short = shortName.Trim().ToUpperInvariant();
            own.Color = color;
            own.Favors = program != null ? new List<string>(program).ToArray() : Array.Empty<string>();
            // Stammwähler leiten sich aus den Gefallen ab.
            CitizenGroup baseMask = CitizenGroup.None;
            // The base is every group that any favored policy raises by at least 4. With the
            // built-in values, "kita_kostenlos" (families +7) and "tempolimit" (environment +4)
            // give families and environment.
            foreach (var pid in own.Favors)
            {
                var pol = PolicyCatalog.Find(pid);
                if (pol == null) continue;
                foreach (var (g, delta) in pol.Effects)
                    if (delta >= 4f) baseMask |= g;
            }
            own.Base = baseMask;
            FoundedOwn = true;
            // Founding also moves the player back to the own list.
            PlayerParty = OwnList;
            Media?.Report($"Neue Partei: {own.Name} ({own.Short})",
                $"Gegründet vom {(PoliticsSystem.Instance != null && PoliticsSystem.Instance.Ousted ? "früheren " : "")}Bürgermeister. Im Programm: {ProgramText(own.Favors)}.", 0.15f);
            Changed?.Invoke();
            return $"„{own.Name}“ ist gegründet!";
        }

        /// <summary>
        /// Ids not found in the active policy list are skipped. With no names left, the result is
        /// "noch offen".
        /// </summary>
        private static string ProgramText(string[] favors)
        {
            var names = new List<string>();
            foreach (var id in favors)
            {
                var p = PolicyCatalog.Find(id);
                if (p != null) names.Add(p.Name);
            }
            return names.Count > 0 ? string.Join(", ", names) : "noch offen";
        }

        // --- Anträge -----------------------------------------------------

        /// <summary>Die eigene Partei bringt einen Antrag im Stadtrat ein.</summary>
        public string SubmitMotion(string policyId, bool enact)
        {
            // Returns null without a council or party. Only enacting checks the "law." unlock key.
            // A party needs at least one seat, and a false result from AddMotion means a motion is
            // already pending.
            var council = CouncilSystem.Instance;
            var party = Find(PlayerParty);
            if (council == null || party == null) return null;
            if (enact && !UnlockManager.IsUnlocked("law." + policyId))
                return UnlockManager.Reason("law." + policyId);
            if (council.SeatsOf(PlayerParty) < 1)
                return "Die " + party.Short + " hat keinen Sitz im Stadtrat – stellen Sie stattdessen ein Bürgerbegehren.";
            if (!council.AddMotion(PlayerParty, policyId, enact))
                return "Im Stadtrat liegt schon ein Antrag – warten Sie die Abstimmung ab.";
            return "Die " + party.Short + " bringt Ihren Antrag ein. Abstimmung in 10 Tagen.";
        }

        [Serializable]
        public class State
        {
            public string party = OwnList;
            public bool founded;
            public int months;
            public string ownName;
            public string ownShort;
            public Color ownColor;
            public List<string> ownFavors = new List<string>();
            public int ownBase;
        }

        /// <summary>
        /// Copies the "du" entry's current fields. Favors go into a new list and Base is stored as
        /// an int.
        /// </summary>
        public State Capture()
        {
            var own = Find(OwnList);
            return new State
            {
                party = PlayerParty, founded = FoundedOwn, months = MonthsMember,
                ownName = own.Name, ownShort = own.Short, ownColor = own.Color,
                ownFavors = new List<string>(own.Favors), ownBase = (int)own.Base,
            };
        }

        public void Restore(State s)
        {
            if (s == null) return;
            // A saved party id that no longer exists falls back to OwnList.
            PlayerParty = Find(s.party) != null ? s.party : OwnList;
            FoundedOwn = s.founded;
            MonthsMember = s.months;
            // Own-party details are restored whenever the save carries them; otherwise the catalog's
            // defaults remain.
            if (s.founded || s.ownName != null)
            {
                var own = Find(OwnList);
                own.Name = s.ownName; own.Short = s.ownShort; own.Color = s.ownColor;
                own.Favors = s.ownFavors != null ? s.ownFavors.ToArray() : Array.Empty<string>();
                own.Base = (CitizenGroup)s.ownBase;
            }
            Changed?.Invoke();
        }
    }
}
