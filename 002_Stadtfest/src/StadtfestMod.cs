/*
 * Sets up a festival building with fixed cost and upkeep when loaded, then each new month pays the
 * city ten per resident and announces the festival with a running count.
 */
using System;

using UnityEngine;

using QuaveLor.Core;

using QuaveLor.Building;

using QuaveLor.Modding;



namespace Stadtfest

{

    public class StadtfestMod : DreamCityMod

    {

        /// <summary>
        /// Counts the months in which a bonus was paid and numbers the toasts, so skipped months
        /// leave no gap.
        /// </summary>
        private int feste;



        public override void OnLoad()

        {

            Context.Log("Stadtfest geladen.");

            Context.AddBuilding("Festplatz", "KleinerPark", def =>

            {

                def.displayName = "Festplatz";

                def.description = "Hier feiert die Stadt jeden Monat ihr Fest.";

                def.cost = 15000;

                def.upkeep = 120;

            });
        }

        public override void OnCityStarted()

        {

            Context.Toast("Stadtfest-Mod aktiv: jeden Monat gibt es ein Fest.");

        }



        public override void OnNewMonth()

        {

            var economy = UnityEngine.Object.FindAnyObjectByType<CityEconomy>();

            // No economy object in the scene means the month is skipped without counting.
            if (economy == null) return;

            // For example, 250 residents give 2500.
            int bonus = CityStats.Population * 10; // 10 € pro Einwohner

            // Zero population gives no festival.
            if (bonus <= 0) return;

            economy.Add(bonus);

            feste++;

            Context.Toast($"Stadtfest Nr. {feste}: +{bonus:N0} € für die Stadtkasse!");

        }

    }

}
