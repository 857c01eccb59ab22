// Stand-in for the game's online server: accounts, the region map, the cities' saves and the region's market, in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace QuaveLor.OnlineServer
{
    /// <summary>
    /// The actions OnlineSession sends (login, logout, region, claim, open, sync, market, offer, buy,
    /// cancel). Each city keeps the last state its client sent; offers and purchases become
    /// transactions that the cities involved get at their next sync until they acknowledge them.
    /// It checks time, money and population, as the game's rules say, and an offer against the
    /// sellable stock the city last reported, counting the goods still to be booked there (its
    /// offers not yet handed over, returns and purchases not yet delivered).
    /// </summary>
    public sealed class OnlineApi
    {
        const string RegionName = "Lorbachtal";
        const int Seed = 4711;
        const int Size = 10;
        const int Lot = 40;
        static readonly TimeSpan OnlineFor = TimeSpan.FromSeconds(150);
        static readonly string[] WareNames = { "Holz", "Stein", "Bretter", "Beton", "Möbel", "Fertiggerichte", "Lebensmittel" };
        static readonly int[] BasePrices = { 6, 5, 14, 12, 40, 22, 15 };
        static readonly (int dx, int dy, string side, string opposite)[] Sides =
            { (0, -1, "n", "s"), (1, 0, "e", "w"), (0, 1, "s", "n"), (-1, 0, "w", "e") };

        sealed class Account
        {
            public string Name;
            public City City;
        }

        sealed class City
        {
            public int X, Y;
            public string Name;
            public Account Mayor;
            public string State = "";
            public string Session;
            public string Hash = "";
            public double Day;
            public long Money;
            public int Population;
            public JObject Links = new JObject();
            public int[] Stock = Array.Empty<int>();
            public DateTime LastSeen = DateTime.MinValue;
            public readonly List<Tx> Pending = new List<Tx>();
            public bool Online => Session != null && DateTime.UtcNow - LastSeen < OnlineFor;
        }

        /// <summary>Field names as OnlineTx reads them.</summary>
        sealed class Tx
        {
            public int id;
            public long money;
            public int amount;
            public string text;
            public string via;
            public int ware = -1;
        }

        sealed class Offer
        {
            public int Id;
            public City Seller;
            public int Ware, Amount, Price;
        }

        readonly object gate = new object();
        readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Account> tokens = new Dictionary<string, Account>();
        readonly List<City> cities = new List<City>();
        readonly List<Offer> offers = new List<Offer>();
        int nextTx = 1, nextOffer = 1;

        public JObject Handle(string action, string token, JObject body)
        {
            lock (gate)
            {
                if (action == "login") return Login(body);
                if (action == "logout")
                {
                    tokens.Remove(token ?? "");
                    return new JObject { ["ok"] = true };
                }
                if (string.IsNullOrEmpty(token) || !tokens.TryGetValue(token, out Account account))
                    throw new ApiError(401, "auth", "Bitte neu anmelden.");
                switch (action)
                {
                    case "region": return Region(account);
                    case "claim": return Claim(account, body);
                    case "open": return Open(account);
                    case "sync": return Sync(account, body);
                    case "market": return Market(account);
                    case "offer": return PlaceOffer(account, body);
                    case "buy": return Buy(account, body);
                    case "cancel": return Cancel(account, body);
                    default: throw new ApiError(404, "input", "Unbekannte Aktion: " + action);
                }
            }
        }

        JObject Login(JObject body)
        {
            string name = ((string)body["name"] ?? "").Trim();
            if (name.Length == 0) throw new ApiError(400, "input", "Bitte einen Benutzernamen eingeben.");
            if (!accounts.TryGetValue(name, out Account account))
                accounts[name] = account = new Account { Name = name };
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            tokens[token] = account;
            return new JObject { ["token"] = token, ["user"] = account.Name };
        }

        JObject Region(Account account)
        {
            var list = new JArray();
            foreach (City c in cities)
                list.Add(new JObject
                {
                    ["x"] = c.X, ["y"] = c.Y, ["name"] = c.Name, ["mayor"] = c.Mayor.Name,
                    ["population"] = c.Population, ["online"] = c.Online, ["mine"] = c.Mayor == account,
                    ["links"] = c.Links.DeepClone(),
                });
            return new JObject
            {
                ["region"] = RegionName, ["seed"] = Seed, ["size"] = Size, ["user"] = account.Name,
                ["hasCity"] = account.City != null, ["cities"] = list,
            };
        }

        JObject Claim(Account account, JObject body)
        {
            int x = (int?)body["x"] ?? -1, y = (int?)body["y"] ?? -1;
            string name = ((string)body["name"] ?? "").Trim();
            if (account.City != null) throw new ApiError(400, "input", "Du hast schon eine Stadt in dieser Region.");
            if (x < 0 || y < 0 || x >= Size || y >= Size) throw new ApiError(400, "input", "Dieses Feld liegt nicht in der Region.");
            if (cities.Any(c => c.X == x && c.Y == y)) throw new ApiError(400, "input", "Dieses Feld ist schon vergeben.");
            if (name.Length == 0 || name.Length > 40) throw new ApiError(400, "input", "Bitte gib der Stadt einen Namen (höchstens 40 Zeichen).");
            account.City = new City { X = x, Y = y, Name = name, Mayor = account };
            cities.Add(account.City);
            return new JObject { ["ok"] = true };
        }

        JObject Open(Account account)
        {
            City city = account.City ?? throw new ApiError(400, "input", "Du hast noch keine Stadt – wähle ein freies Feld und gründe eine.");
            // A new session replaces any older one, whose next sync is then refused.
            city.Session = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
            city.Hash = HashOf(city.State);
            city.LastSeen = DateTime.UtcNow;
            return new JObject
            {
                ["session"] = city.Session, ["hash"] = city.Hash, ["city"] = city.Name, ["region"] = RegionName,
                ["seed"] = Seed, ["state"] = city.State, ["tx"] = JArray.FromObject(city.Pending),
                ["neighbors"] = Neighbors(city),
            };
        }

        JObject Sync(Account account, JObject body)
        {
            City city = account.City ?? throw new ApiError(400, "session", "Du hast keine Stadt in dieser Region.");
            if (city.Session == null || (string)body["session"] != city.Session)
                throw new ApiError(409, "session", "Die Stadt ist an anderer Stelle geöffnet worden.");
            if ((string)body["hash"] != city.Hash)
                throw new ApiError(409, "rejected", "Der Server hat den Spielstand abgelehnt (anderer Stand als geöffnet).");
            string state = (string)body["state"] ?? "";
            try { Gunzip(Convert.FromBase64String(state)); }
            catch (Exception) { throw new ApiError(409, "rejected", "Der Server hat den Spielstand abgelehnt (unlesbar)."); }
            double day = (double?)body["day"] ?? 0d;
            int population = (int?)body["population"] ?? 0;
            if (day < city.Day - 1d)
                throw new ApiError(409, "rejected", "Der Server hat den Spielstand abgelehnt (die Zeit läuft rückwärts).");
            if (population < 0)
                throw new ApiError(409, "rejected", "Der Server hat den Spielstand abgelehnt (Einwohner).");
            city.State = state;
            city.Day = day;
            city.Population = population;
            if (body["links"] is JObject links) city.Links = links;
            if (body["stock"] is JArray stock) city.Stock = stock.Select(w => (int)w).ToArray();
            city.LastSeen = DateTime.UtcNow;
            if (body["ack"] is JArray ack)
            {
                var done = new HashSet<int>(ack.Select(a => (int)a));
                city.Pending.RemoveAll(t => done.Contains(t.id));
            }
            // Money the client has not booked yet (purchases) is taken off what it reports, so it
            // cannot be spent twice before the next sync.
            city.Money = ((long?)body["money"] ?? 0) + city.Pending.Where(t => t.money < 0).Sum(t => t.money);
            Console.WriteLine($"[online] sync {city.Name}: Tag {day:0.00}, {population} Einwohner, {city.Money} €, {city.Pending.Count} offene Buchung(en)");
            return new JObject
            {
                ["message"] = city.Pending.Count > 0
                    ? $"Gespeichert auf dem Server – {city.Pending.Count} neue Buchung(en)."
                    : "Gespeichert auf dem Server.",
                ["tx"] = JArray.FromObject(city.Pending),
                ["neighbors"] = Neighbors(city),
            };
        }

        JObject Market(Account account)
        {
            var list = new JArray();
            foreach (Offer o in offers)
            {
                bool mine = o.Seller == account.City;
                var (route, fee, _) = mine ? ("", 0f, null) : Route(account.City, o.Seller);
                list.Add(new JObject
                {
                    ["id"] = o.Id, ["ware"] = o.Ware, ["amount"] = o.Amount, ["price"] = o.Price, ["mine"] = mine,
                    ["fee"] = fee, ["city"] = o.Seller.Name, ["route"] = route,
                });
            }
            return new JObject { ["basePrices"] = new JArray(BasePrices), ["offers"] = list };
        }

        JObject PlaceOffer(Account account, JObject body)
        {
            City city = account.City ?? throw new ApiError(400, "input", "Du hast noch keine Stadt.");
            int ware = (int?)body["ware"] ?? -1, amount = (int?)body["amount"] ?? 0, price = (int?)body["price"] ?? 0;
            if (ware < 0 || ware >= WareNames.Length) throw new ApiError(400, "input", "Unbekannte Ware.");
            if (amount <= 0 || amount % Lot != 0) throw new ApiError(400, "input", $"Menge nur in Lkw-Ladungen zu {Lot}.");
            int low = (BasePrices[ware] + 1) / 2, high = BasePrices[ware] * 3;
            if (price < low || price > high) throw new ApiError(400, "input", $"Preis für {WareNames[ware]} zwischen {low} und {high} € je Stück.");
            int free = city.Stock.ElementAtOrDefault(ware) + city.Pending.Where(t => t.ware == ware).Sum(t => t.amount);
            if (amount > free) throw new ApiError(400, "input", $"Nicht genug {WareNames[ware]} im Lager: {Math.Max(0, free)} verfügbar.");
            var offer = new Offer { Id = nextOffer++, Seller = city, Ware = ware, Amount = amount, Price = price };
            offers.Add(offer);
            // The goods leave the city's stock for the server's trade store at the next sync.
            city.Pending.Add(new Tx { id = nextTx++, ware = ware, amount = -amount, text = $"Angebot eingestellt: {amount} {WareNames[ware]} zu {price} €" });
            return new JObject { ["ok"] = true, ["offer"] = offer.Id };
        }

        JObject Buy(Account account, JObject body)
        {
            City buyer = account.City ?? throw new ApiError(400, "input", "Du hast noch keine Stadt.");
            Offer offer = Find(body);
            if (offer.Seller == buyer) throw new ApiError(400, "input", "Das ist dein eigenes Angebot.");
            var (_, fee, mode) = Route(buyer, offer.Seller);
            int total = (int)Math.Round(offer.Amount * offer.Price * (1f + fee));
            if (buyer.Money < total) throw new ApiError(400, "input", $"Nicht genug Geld: {total} € nötig.");
            offers.Remove(offer);
            long earned = (long)offer.Amount * offer.Price;
            buyer.Money -= total;
            offer.Seller.Money += earned;
            string name = WareNames[offer.Ware];
            buyer.Pending.Add(new Tx
            {
                id = nextTx++, money = -total, ware = offer.Ware, amount = offer.Amount,
                text = $"Gekauft: {offer.Amount} {name} von {offer.Seller.Name} für {total} €",
                via = mode != null ? SideTowards(buyer, offer.Seller) + ":" + mode : null,
            });
            offer.Seller.Pending.Add(new Tx
            {
                id = nextTx++, money = earned,
                text = $"Verkauft: {offer.Amount} {name} an {buyer.Name} für {earned} €",
                via = mode != null ? SideTowards(offer.Seller, buyer) + ":" + mode : null,
            });
            return new JObject { ["ok"] = true };
        }

        JObject Cancel(Account account, JObject body)
        {
            Offer offer = Find(body);
            if (offer.Seller != account.City) throw new ApiError(400, "input", "Nur eigene Angebote lassen sich zurückziehen.");
            offers.Remove(offer);
            offer.Seller.Pending.Add(new Tx
            {
                id = nextTx++, ware = offer.Ware, amount = offer.Amount,
                text = $"Angebot zurückgezogen: {offer.Amount} {WareNames[offer.Ware]} zurück im Lager",
            });
            return new JObject { ["ok"] = true };
        }

        Offer Find(JObject body)
        {
            int id = (int?)body["offer"] ?? -1;
            return offers.FirstOrDefault(o => o.Id == id) ?? throw new ApiError(400, "input", "Das Angebot gibt es nicht mehr.");
        }

        /// <summary>The four direct neighbours, in the shape OnlineNeighbor reads.</summary>
        JArray Neighbors(City city)
        {
            var list = new JArray();
            foreach (var s in Sides)
            {
                City other = cities.FirstOrDefault(c => c.X == city.X + s.dx && c.Y == city.Y + s.dy);
                if (other == null) continue;
                var (route, fee, _) = Route(city, other);
                list.Add(new JObject
                {
                    ["dx"] = s.dx, ["dy"] = s.dy, ["name"] = other.Name, ["mayor"] = other.Mayor.Name,
                    ["route"] = route, ["population"] = other.Population, ["online"] = other.Online, ["fee"] = fee,
                    ["links"] = other.Links.DeepClone(),
                });
            }
            return list;
        }

        /// <summary>How goods travel between two cities: over a link both have at their shared
        /// edge (rail 2 %, highway 3 %, road 5 %), else overland from 8 % up with distance.</summary>
        static (string route, float fee, string mode) Route(City from, City to)
        {
            if (from == null || to == null) return ("Fernhandel", 0.08f, null);
            int dx = to.X - from.X, dy = to.Y - from.Y;
            foreach (var s in Sides)
            {
                if (s.dx != dx || s.dy != dy) continue;
                if (Linked(from, s.side, "rail") && Linked(to, s.opposite, "rail")) return ("Bahn", 0.02f, "rail");
                if (Linked(from, s.side, "highway") && Linked(to, s.opposite, "highway")) return ("Autobahn", 0.03f, "highway");
                if (Linked(from, s.side, "road") && Linked(to, s.opposite, "road")) return ("Straße", 0.05f, "road");
                return ("ohne Anschluss", 0.08f, null);
            }
            int distance = Math.Max(Math.Abs(dx), Math.Abs(dy));
            return ("Fernhandel", Math.Min(0.2f, 0.08f + 0.02f * (distance - 1)), null);
        }

        static string SideTowards(City from, City to)
        {
            foreach (var s in Sides)
                if (to.X - from.X == s.dx && to.Y - from.Y == s.dy) return s.side;
            return null;
        }

        static bool Linked(City c, string side, string mode) =>
            c.Links[side] is JObject l && l[mode]?.Type == JTokenType.Boolean && (bool)l[mode];

        static string HashOf(string state)
        {
            using var sha = SHA256.Create();
            return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(state ?? ""))).ToLowerInvariant();
        }

        static string Gunzip(byte[] data)
        {
            using var gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
            using var reader = new StreamReader(gz, Encoding.UTF8);
            return reader.ReadToEnd();
        }
    }
}
