/*
 * Forwarding helpers that refresh the top bar, budget, utility and lines panels, plus the toggle
 * behind every side-panel button. Each forwarder checks its view for null, so events that arrive
 * before BuildLayout has created the views do nothing.
 */
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Core;
using QuaveLor.Traffic;
using UnityEngine;
using UnityEngine.UIElements;
using Zones = QuaveLor.Zoning.Zones;
using Zoning = QuaveLor.Zoning;

namespace QuaveLor.UI
{
    public partial class BuildMenu
    {
        private void RefreshTopBar()
        {
            topBar?.Refresh();
        }

        private void RefreshSpeed()
        {
            topBar?.RefreshSpeed();
        }

        private void RefreshDemand()
        {
            topBar?.RefreshDemand();
        }

        private void RefreshBudget()
        {
            budget?.Refresh();
        }

        private void RefreshUtilities()
        {
            utilityPanel?.Refresh();
        }

        private void RefreshLines()
        {
            if (linesPanel != null && linesPanel.Visible) linesPanel.Refresh();
        }

        internal static Dictionary<string, string> ComplaintNames => CitizenPanel.ComplaintNames;

        private void TogglePanel(SidePanelView panel)
        {
            // Visibility is read before all panels are hidden. Clicking the button of the panel
            // that is already open therefore just closes it, and any other button leaves only its
            // own panel open.
            var open = !panel.Visible;
            foreach (var other in sidePanels) other.Hide();
            if (!open) return;
            UiKit.Open(panel.Root);
            panel.Refresh();
        }
    }
}
