using System;
using QuaveLor.Citizens;
using QuaveLor.Player;
using UnityEngine;

namespace QuaveLor.Politics
{
    /// <summary>Eine politische Maßnahme, die der Bürgermeister als Satzung beschließt.</summary>
    public class Policy
    {
        public string Id, Name, Description;
        public int BaseCost;              // Einmalkosten in €
        /// <summary>
        /// Added to BaseCost for each council member of the faction.
        /// </summary>
        public float CostPerMember;       // Zusatzkosten pro Ratsmitglied der Fraktion
        public CitizenGroup CostGroup;    // welche Gruppe den Widerstand bezahlt
        /// <summary>
        /// Positive values raise a group's approval; PartySystem treats 4 or more as making that
        /// group core voters.
        /// </summary>
        public (CitizenGroup, float)[] Effects; // Zustimmungsänderung je Gruppe
        public int UnlockPopulation;      // so groß muss QuaveLor sein
        public string Branch = "Soziales";
        public (string attribute, float amount)[] Modifiers = Array.Empty<(string, float)>(); // Dauerwirkung, wenn in Kraft
    }

    /// <summary>Eine Partei im Stadtrat.</summary>
    public class Party
    {
        public string Id, Name, Short;
        public Color Color;
        public CitizenGroup Base;
        public string[] Favors = Array.Empty<string>();   // bevorzugte Maßnahmen
        public string[] Opposes = Array.Empty<string>();
    }
}
