/*
 * Plain data for online play: a transaction record, and a neighbor city with its grid direction,
 * label data and per-side transport links. Has answers whether a side offers a mode, and reads any
 * missing or null level as false.
 */
using System.Collections.Generic;
using QuaveLor.Goods;
using QuaveLor.Roads;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuaveLor.Online
{
    public class OnlineTx
    {
        public int id;
        public long money;
        public int amount;
        public string text;
        public string via;
        public int ware = -1;
    }

    public class OnlineNeighbor
    {
        public int dx;                      // Richtung: -1/0/1
        public int dy;                      // Richtung: -1/0/1
        public string name;
        public string mayor;
        public string route;
        public int population;
        public bool online;
        public float fee;
        public Dictionary<string, Dictionary<string, bool>> links;

        public bool Has(string side, string mode) =>
            links != null && links.TryGetValue(side, out var l) && l != null && l.TryGetValue(mode, out var v) && v;
    }
}
