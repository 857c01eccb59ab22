/*
 * Static data for politics. It holds a built-in list of twelve policies, five parties with their
 * favored and opposed policy ids, display labels for citizen groups, and a map from complaint keys
 * to campaign slogans. Policies returns LawSystem.Laws when that is not null and BuiltIn
 * otherwise, and Find searches whichever list is active. Party ids that are missing from the
 * active list give null from Find. Slogan maps each known complaint key to a fixed phrase, and any
 * other key, including null, gives "Hört uns zu!".
 */
using UnityEngine;

namespace QuaveLor.Politics
{
    /// <summary>
    /// Politische Vorlagen (Kommunalpolitik-Prinzip: Budget × Zustimmung).
    /// UI-Bibliothek: alle bekannten Beschlüsse mit Wirkung und Haushaltskosten.
    /// Die laufenden Beschlüsse kommen aus LawSystem. Das eingebaute 12er-Array
    /// (BuiltIn) ist nur Fallback, falls LawSystem keine Beschlüsse liefert.
    /// </summary>
    public static class PolicyCatalog
    {
        // Abkürzungen für die Wählergruppen
        const CitizenGroup F = CitizenGroup.Familien, S = CitizenGroup.Senioren, J = CitizenGroup.Junge,
                           A = CitizenGroup.Arbeitnehmer, L = CitizenGroup.Arbeitslose,
                           C = CitizenGroup.Autofahrer, U = CitizenGroup.Umwelt, G = CitizenGroup.Gewerbe;

        /// <summary>
        /// Effects are approval changes for each citizen group when a policy passes. For example,
        /// "sperrstunde" gives seniors +4 and young people −6. Fields left unset keep the class
        /// defaults: BaseCost 0, UnlockPopulation 0, Branch "Soziales" and no Modifiers.
        /// </summary>
        static readonly Policy[] BuiltIn =
        {
            new Policy { Id = "tempolimit", Name = "Tempo 30 in der Stadt",
                Description = "Autos fahren außerhalb der Autobahn langsamer. Leiser und sicherer.",
                Effects = new[] { (F, 3f), (S, 3f), (U, 4f), (C, -4f), (G, -2f) } },
            new Policy { Id = "sperrstunde", Name = "Sperrstunde 1 Uhr",
                Description = "Discos, Kneipen und Rotlicht schließen um 1 Uhr. Weniger Lärm und nächtliche Kriminalität.",
                Effects = new[] { (F, 3f), (S, 4f), (J, -6f), (G, -2f) } },
            new Policy { Id = "videoueberwachung", Name = "Videoüberwachung", Description = "Kameras an öffentlichen Plätzen: Kriminalität −25 %.",
                BaseCost = 800, Effects = new[] { (S, 4f), (F, 2f), (J, -4f) } },
            new Policy { Id = "rauchverbot", Name = "Rauchverbot in Gaststätten", Description = "Gesündere Luft in Kneipen und Restaurants.",
                Effects = new[] { (U, 3f), (S, 2f), (F, 2f), (J, -3f), (G, -1f) } },
            new Policy { Id = "mietpreisbremse", Name = "Mietpreisbremse", Description = "Bezahlbare Mieten – aber Investoren bauen weniger neue Wohnungen.",
                Effects = new[] { (J, 6f), (F, 4f), (L, 4f), (G, -4f) } },
            new Policy { Id = "wirtschaftsfoerderung", Name = "Wirtschaftsförderung", Description = "Zuschüsse für Betriebe: mehr Nachfrage nach Gewerbe und Industrie.",
                BaseCost = 1500, Effects = new[] { (G, 6f), (A, 2f), (L, 3f), (U, -2f) } },
            new Policy { Id = "kita_kostenlos", Name = "Kostenlose Kita", Description = "Die Stadt übernimmt die Kitagebühren.",
                CostPerMember = 20f, CostGroup = F, Effects = new[] { (F, 7f), (J, 2f) } },
            new Policy { Id = "bafoeg", Name = "Städtisches BAföG", Description = "Zuschuss für Studierende und Auszubildende aus dem städtischen Förderfonds.",
                CostPerMember = 30f, CostGroup = J, Effects = new[] { (J, 8f), (F, 1f) } },
            new Policy { Id = "seniorenfonds", Name = "Seniorenfonds", Description = "Hilfe im Alltag, Fahrdienste und Treffpunkte für Ältere.",
                CostPerMember = 15f, CostGroup = S, Effects = new[] { (S, 7f) } },
            new Policy { Id = "gruene_stadt", Name = "Grüne Stadt", Description = "Baumpflanzungen, Blühstreifen, saubere Parks.",
                BaseCost = 1000, Effects = new[] { (U, 7f), (F, 2f), (S, 2f), (J, 1f) } },
            new Policy { Id = "buergerhaushalt", Name = "Bürgerhaushalt", Description = "Die Bürger entscheiden über einen Teil des Haushalts mit.",
                BaseCost = 600, Effects = new[] { (F, 2f), (S, 2f), (J, 2f), (A, 2f), (L, 2f), (U, 2f) } },
            new Policy { Id = "arbeitsfonds", Name = "Arbeitsmarktfonds", Description = "Weiterbildung und Vermittlung für Arbeitssuchende.",
                CostPerMember = 25f, CostGroup = L, Effects = new[] { (L, 8f), (A, 1f) } }
        };

        /// <summary>
        /// The first entry's id matches PartySystem.OwnList. It starts with no base or program, and
        /// PartySystem overwrites its fields when founding or restoring. Readonly only fixes the
        /// array reference, so the entries stay changeable shared state.
        /// </summary>
        public static readonly Party[] Parties =
        {
            new Party { Id = "du", Name = "Bürgerliste QuaveLor", Short = "Du", Color = new Color(0.98f, 0.78f, 0.32f) },
            new Party { Id = "ssp", Name = "Soziale Stadtpartei", Short = "SSP", Color = new Color(0.88f, 0.30f, 0.30f),
                Base = F | J | L,
                Favors = new[] { "mietpreisbremse", "kita_kostenlos", "bafoeg", "seniorenfonds", "arbeitsfonds", "sozialwohnungen", "sozialticket", "tafel" },
                Opposes = new[] { "videoueberwachung", "ladenoeffnung", "gewerbesteuer_rabatt" } },
            new Party { Id = "wfp", Name = "Wirtschaft & Fortschritt", Short = "WFP", Color = new Color(0.35f, 0.60f, 0.95f),
                Base = A | C | G,
                Favors = new[] { "wirtschaftsfoerderung", "ladenoeffnung", "gewerbesteuer_rabatt", "gruenderzentrum" },
                Opposes = new[] { "tempolimit", "mietpreisbremse", "rauchverbot", "umweltzone", "grundsteuer_hoch", "leerstandsabgabe" } },
            new Party { Id = "gl", Name = "Grüne Liste", Short = "GL", Color = new Color(0.40f, 0.80f, 0.40f),
                Base = J | U,
                Favors = new[] { "tempolimit", "gruene_stadt", "rauchverbot", "umweltzone", "baumschutz", "solarpflicht", "autofreier_sonntag" },
                Opposes = new[] { "wirtschaftsfoerderung", "ladenoeffnung" } },
            new Party { Id = "hop", Name = "Heimat & Ordnung", Short = "HOP", Color = new Color(0.62f, 0.50f, 0.85f),
                Base = S | C,
                Favors = new[] { "videoueberwachung", "sperrstunde", "nachbarschaftswache", "alkoholverbot" },
                Opposes = new[] { "mietpreisbremse", "jugendparlament", "umweltzone" } }
        };

        /// <summary>
        /// Pairs each group constant with a display label. The Arbeitslose group is shown as
        /// "Arbeitssuchende".
        /// </summary>
        public static readonly (CitizenGroup Group, string Name)[] GroupNames =
        {
            (F, "Familien"), (S, "Senioren"), (J, "Junge Leute"), (A, "Arbeitnehmer"),
            (L, "Arbeitssuchende"), (C, "Autofahrer"), (U, "Umweltbewusste"), (G, "Gewerbetreibende")
        };

        /// <summary>
        /// Laufende Beschlüsse aus LawSystem; liefert LawSystem keine Liste (null),
        /// greift die eingebaute BuiltIn-Fassung.
        /// </summary>
        public static Policy[] Policies => LawSystem.Laws ?? BuiltIn;

        /// <summary>Findet einen Beschluss aus dem Katalog anhand seiner ID.</summary>
        public static Policy Find(string id) => System.Array.Find(Policies, p => p.Id == id);

        /// <summary>Slogan, mit dem eine Hauptbeschwerde im Wahlkampf „gekapert" wird.</summary>
        public static string Slogan(string complaint) => complaint switch
        {
            "arbeit" => "Mehr Jobs!",
            "steuern" => "Steuern runter!",
            "kriminalitaet" => "Sicherheit jetzt!",
            "wasser" => "Wir wollen Wasser!",
            "laeden" => "Volle Regale!",
            "strassen" => "Schlaglöcher stopfen!",
            "laerm" => "Nachtruhe!",
            "park" => "Mehr Grün!",
            "kultur" => "Kultur für alle!",
            "schule" => "Schulplätze für alle!",
            "pendeln" => "Kurze Wege!",
            "krankenhaus" => "Krankenhaus jetzt!",
            "miete" => "Mieten runter!",
            "unterfordert" => "Gute Jobs für alle!",
            "arzt" => "Mehr Ärzte!",
            "geburt" => "Hebammen jetzt!",
            _ => "Hört uns zu!"
        };
    }
}
