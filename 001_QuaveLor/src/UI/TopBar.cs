/*
 * Builds a centred header strip of UI Toolkit elements and keeps it in step with the clock,
 * economy, crime, zone growth and the static city stats. The constructor creates every element
 * once and keeps the labels, speed buttons and demand fills in fields. Refresh, RefreshSpeed,
 * RefreshDemand and Tick only rewrite the text, colour, selection and geometry of those existing
 * elements. Each of these methods skips whatever part depends on a clock, economy, crime or growth
 * reference that is null. Callers attach Root to a panel and call the refresh methods as needed.
 */
using System;
using System.Collections.Generic;
using QuaveLor.Core;
using QuaveLor.Building;
using QuaveLor.World;
using QuaveLor.Zoning;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuaveLor.UI
{
    /// <summary>
    /// The header bar. Shows money, headcount, jobs, crime, date, time and
    /// weather, and carries the speed controls and zone demand bars.
    /// </summary>
    internal sealed class TopBar
    {
        /// <summary>
        /// Each refresh method null-checks these four references before using them.
        /// </summary>
        readonly GameClock clock;
        readonly CityEconomy economy;
        readonly CrimeSystem crime;
        readonly ZoneGrowth growth;
        readonly Label moneyLabel;
        readonly Label populationLabel;
        readonly Label jobsLabel;
        readonly Label crimeLabel;
        readonly Label dateLabel;
        readonly Label timeLabel;
        readonly Label weatherLabel;
        public VisualElement Root { get; }

        /// <summary>
        /// The list index equals the speed value passed to SetSpeed, which RefreshSpeed relies on
        /// when it compares clock.Speed with the index.
        /// </summary>
        readonly List<VisualElement> speedButtons = new List<VisualElement>();
        /// <summary>
        /// Ordered residential, commercial, industrial, which matches the values array in
        /// RefreshDemand.
        /// </summary>
        readonly VisualElement[] demandFills = new VisualElement[3];

        public TopBar(GameClock clock, CityEconomy economy, CrimeSystem crime, ZoneGrowth growth,
            IEnumerable<(string label, float width, Action command)> buttons)
        {
            this.clock = clock;
            this.economy = economy;
            this.crime = crime;
            this.growth = growth;

            // The full-width strip ignores picking, so its empty area around the bar does not take
            // pointer events, while child buttons still can.
            var row = new VisualElement { pickingMode = PickingMode.Ignore };
            row.style.position = Position.Absolute;
            row.style.left = 0f;
            row.style.right = 0f;
            row.style.top = 12f;
            row.style.flexDirection = FlexDirection.Row;
            row.style.justifyContent = Justify.Center;

            var bar = UiBlocks.Panel();
            bar.style.flexDirection = FlexDirection.Row;
            bar.style.alignItems = Align.Center;
            UiBlocks.Padding(bar, 8f, 14f);

            var timeBlock = new VisualElement { pickingMode = PickingMode.Ignore };
            timeBlock.style.alignItems = Align.Center;
            timeBlock.style.marginRight = 10f;
            var clockRow = new VisualElement { pickingMode = PickingMode.Ignore };
            clockRow.style.flexDirection = FlexDirection.Row;
            dateLabel = UiBlocks.Text("", 17, Color.white, true);
            dateLabel.style.width = 104f;
            dateLabel.style.unityTextAlign = TextAnchor.MiddleRight;
            timeLabel = UiBlocks.Text("", 17, UiBlocks.Accent, true);
            timeLabel.style.marginLeft = 8f;
            timeLabel.style.width = 52f;
            timeLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
            clockRow.Add(dateLabel);
            clockRow.Add(timeLabel);
            timeBlock.Add(clockRow);

            weatherLabel = UiBlocks.Text("", 12, new Color(0.75f, 0.82f, 0.9f), false);
            weatherLabel.style.width = 170f;
            weatherLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
            weatherLabel.style.marginTop = 2f;
            // The parent block ignores picking, so this label must pick by position itself for its
            // tooltip to show on hover.
            weatherLabel.pickingMode = PickingMode.Position;
            timeBlock.Add(weatherLabel);

            // transport
            var transport = new VisualElement { pickingMode = PickingMode.Ignore };
            transport.style.flexDirection = FlexDirection.Row;
            transport.style.marginTop = 4f;
            var speedLabels = new[] { "II", "1×", "2×", "3×" };
            for (var i = 0; i < speedLabels.Length; i++)
            {
                // Copies the loop variable so each lambda captures its own speed rather than the
                // shared loop counter.
                var speed = i;
                var btn = UiBlocks.SmallButton(speedLabels[i], () => clock.SetSpeed(speed));
                // Speeds 2 and 3 are hidden while an online session is active or starting; the
                // check runs only at construction. Hidden buttons are still added to speedButtons,
                // so indices stay aligned with speed values.
                if (speed > 1 && (QuaveLor.Online.OnlineSession.Active || QuaveLor.Online.OnlineSession.Starting))
                    btn.style.display = DisplayStyle.None;
                speedButtons.Add(btn);
                transport.Add(btn);
            }

            timeBlock.Add(transport);

            bar.Add(timeBlock);
            moneyLabel = UiBlocks.AddStat(bar, "Stadtkasse");
            populationLabel = UiBlocks.AddStat(bar, "Einwohner");
            jobsLabel = UiBlocks.AddStat(bar, "Arbeitsplätze");
            crimeLabel = UiBlocks.AddStat(bar, "Kriminalität");
            bar.Add(BuildDemandBars());

            // Only the first caller-supplied button gets a left margin, which separates the group
            // from the stats before it.
            var first = true;
            foreach (var (label, width, action) in buttons)
            {
                var button = UiBlocks.SmallButton(label, action);
                button.style.height = 34f;
                button.style.width = width;
                if (first)
                {
                    button.style.marginLeft = 12f;
                    first = false;
                }
                bar.Add(button);
            }

            row.Add(bar);
            Root = row;
        }

        VisualElement BuildDemandBars()
        {
            var block = new VisualElement { pickingMode = PickingMode.Ignore };
            block.style.marginLeft = 14f;
            block.style.alignItems = Align.Center;
            block.Add(UiBlocks.Text("Nachfrage", 12, UiBlocks.TextDim, false));
            var row = new VisualElement { pickingMode = PickingMode.Ignore };
            row.style.flexDirection = FlexDirection.Row;
            row.style.marginTop = 2f;
            var labels = new[] { "W", "G", "I" };
            var colors = new[] { new Color(0.35f, 0.8f, 0.4f), new Color(0.35f, 0.6f, 1f), new Color(1f, 0.75f, 0.25f) };
            for (var i = 0; i < 3; i++)
            {
                var cell = new VisualElement { pickingMode = PickingMode.Ignore };
                cell.style.alignItems = Align.Center;
                cell.style.marginLeft = 3f;
                cell.style.marginRight = 3f;
                var track = new VisualElement { pickingMode = PickingMode.Ignore };
                track.style.width = 12f;
                track.style.height = 28f;
                track.style.backgroundColor = new Color(1f, 1f, 1f, 0.08f);
                UiBlocks.Radius(track, 3f);
                // A 1-pixel line at top 13.5 is centred on y = 14, the middle of the 28-pixel
                // track, and marks zero demand.
                var zero = new VisualElement { pickingMode = PickingMode.Ignore };
                zero.style.position = Position.Absolute;
                zero.style.left = 0f; zero.style.right = 0f; zero.style.top = 13.5f; zero.style.height = 1f;
                zero.style.backgroundColor = new Color(1f, 1f, 1f, 0.3f);
                var fill = new VisualElement { pickingMode = PickingMode.Ignore };
                fill.style.position = Position.Absolute;
                fill.style.left = 1f; fill.style.right = 1f;
                fill.style.backgroundColor = colors[i];
                UiBlocks.Radius(fill, 2f);
                // The fill is added before the zero line, so the line draws on top of the fill.
                track.Add(fill);
                track.Add(zero);
                demandFills[i] = fill;
                cell.Add(track);
                cell.Add(UiBlocks.Text(labels[i], 11, UiBlocks.TextDim, true));
                row.Add(cell);
            }
            block.Add(row);
            return block;
        }

        public void Refresh()
        {
            if (economy != null)
            {
                moneyLabel.text = UiBlocks.FormatMoney(economy.Money);
                // A negative balance turns the money label to the danger colour.
                moneyLabel.style.color = economy.Money < 0 ? UiBlocks.Danger : Color.white;
            }
            // The current milestone name is appended only when a MilestoneSystem instance exists.
            populationLabel.text = CityStats.Population.ToString("N0", UiBlocks.German)
                + (MilestoneSystem.Instance != null ? " · " + MilestoneSystem.Instance.Current.Name : "");
            jobsLabel.text = CityStats.Jobs.ToString("N0", UiBlocks.German);
            if (crime != null)
            {
                crimeLabel.text = crime.CrimeIndex.ToString("0.0", UiBlocks.German);
                // Below 5 the label is white, from 5 to below 15 it uses the accent colour, and
                // from 15 up the danger colour; for example, 12.3 shows in accent.
                crimeLabel.style.color = crime.CrimeIndex < 5f ? Color.white
                    : crime.CrimeIndex < 15f ? UiBlocks.Accent : UiBlocks.Danger;
            }
            if (clock != null)
                dateLabel.text = clock.DateText;
        }

        public void RefreshSpeed()
        {
            if (clock == null) return;
            // Marks exactly one button as selected, the one whose index equals the current speed,
            // including hidden ones.
            for (var i = 0; i < speedButtons.Count; i++)
                UiBlocks.SetSelected(speedButtons[i], clock.Speed == i);
        }

        public void RefreshDemand()
        {
            if (growth == null) return;
            var values = new[]
            {
                growth.ResidentialDemand, growth.CommercialDemand, growth.IndustrialDemand
            };
            for (var i = 0; i < 3; i++)
            {
                // Demand is clamped to [-1, 1] and scaled to at most 13 pixels around the midline
                // at 14. Positive demand grows upward: v = 0.5 gives h = 6.5 and top = 7.5,
                // spanning 7.5 to 14. Negative demand grows downward at lower opacity: v = -1
                // gives h = 13 and top = 14, spanning 14 to 27. Clamping keeps the fill inside the
                // track.
                var v = Mathf.Clamp(values[i], -1f, 1f);
                var fill = demandFills[i];
                var h = Mathf.Abs(v) * 13f;
                fill.style.height = h;
                fill.style.top = v >= 0f ? 14f - h : 14f;
                fill.style.opacity = v >= 0f ? 1f : 0.45f;
            }
        }

        public void Tick()
        {
            // The time text updates on every call, while the weather text and tooltip are rebuilt
            // only on every 30th frame.
            if (clock != null) timeLabel.text = clock.TimeText;
            if (WeatherSystem.Instance != null && Time.frameCount % 30 == 0)
            {
                // With no WeatherEffects instance the hint is empty, so no separator is appended.
                var hint = WeatherEffects.Instance != null ? WeatherEffects.Instance.Hints() : "";
                weatherLabel.text = WeatherSystem.Instance.Summary() + (hint.Length > 0 ? " · " + hint : "");
                // The label turns a warm red when the hints mention "Glatteis" or "Unwetter", and
                // uses the dim text colour otherwise.
                weatherLabel.style.color = hint.Contains("Glatteis") || hint.Contains("Unwetter")
                    ? new Color(1f, 0.6f, 0.5f) : UiBlocks.TextDim;
                // The tooltip shows the forecast, followed by effect details after a blank line
                // when WeatherEffects exists.
                weatherLabel.tooltip = WeatherSystem.Instance.Forecast()
                    + (WeatherEffects.Instance != null ? "\n\n" + WeatherEffects.Instance.Details() : "");
            }
        }
    }
}
