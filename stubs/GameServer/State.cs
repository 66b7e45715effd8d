// Stand-in for the game's server (not the real server): each player's state, kept in memory as the JSON the client binds.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    public sealed class Session
    {
        public string Token;
        public long UserNo;
        public DateTime ExpiresAt;
        public bool Revoked;
        public int Requests;
    }

    /// <summary>One account. S is its ServerPlayerStateDto (field names as the client's DTOs spell them).</summary>
    public sealed class Player
    {
        public long UserNo;
        public string Account;
        public JObject S;
        public DateTime LastSeen;
        public bool OfflineCredited;
        /// <summary>Time away a test set through /test/away; the next /offline/claim pays for it instead of the time since the last request.</summary>
        public double? Away;
        public int HighestClear;
        public int Rating = 1000;
        public readonly Dictionary<string, JObject> Attempts = new Dictionary<string, JObject>();

        public JObject User => (JObject)S["User"];
        public JArray Heroes => (JArray)S["Heroes"];
        public JArray Gears => (JArray)S["Gears"];
        public JArray Items => (JArray)S["Items"];
        public long Version => (long)S["DataVersion"];
        public double Gold { get => (double)User["Gold"]; set => User["Gold"] = value; }
        public string Name => (string)User["UserName"];
        public int TitleId;
        public void Bump() => S["DataVersion"] = Version + 1;
    }

    public sealed partial class Server
    {
        public const string NotOwned = "notOwned";
        const int StartingGold = 10000;
        const int BagCapacity = 30;

        readonly Dictionary<long, Player> players = new Dictionary<long, Player>();
        readonly Dictionary<string, long> accounts = new Dictionary<string, long>();
        readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();

        Player PlayerFor(string account, DateTime now)
        {
            if (accounts.TryGetValue(account, out long no)) return players[no];
            var p = new Player { UserNo = players.Count + 1, Account = account, LastSeen = now };
            p.S = NewState(p.UserNo, now);
            // A starter kit: plain gears (two weapons, twenty-seven of the next five templates, eighteen of them in warehouse
            // page 1), two rare and a unique weapon, craft ores (fifteen in warehouse page 1) and one material of each mage
            // tower mode (awaken materials, an enchant scroll, a gem); 27 of the 30 bag cells.
            var layout = (JArray)p.S["InventoryLayout"];
            for (int i = 0; i < 29; i++)
            {
                JObject g = AddGear(p, i < 2 ? 1001 : 1002 + i % 5, 1);
                if (i >= 11)
                    layout.Add(Obj(new { Container = 1, Slot = i - 11, Kind = 0, GearInstanceId = (long)g["InstanceId"] }));
            }
            // A spare stock of second-grade gears on warehouse page 2.
            for (int i = 0; i < 12; i++)
                layout.Add(Obj(new { Container = 2, Slot = i, Kind = 0, GearInstanceId = (long)AddGear(p, 1002 + i % 5, 2)["InstanceId"] }));
            for (int i = 18; i < 21; i++)
                layout.Add(Obj(new { Container = 1, Slot = i, Kind = 1, GearInstanceId = 0L, ItemType = ItemTypes.Grocery, ItemId = 100, Count = 5L, Locked = false }));
            AddGear(p, 1001, 3);
            AddGear(p, 1001, 3);
            AddGear(p, 1001, 6);
            Grant(p, ItemTypes.Grocery, 100, 60, now);
            Grant(p, ItemTypes.Grocery, 101, 2, now);
            Grant(p, ItemTypes.AwakenMaterial, 1, 4, now);
            Grant(p, ItemTypes.Scroll, 1, 1, now);
            Grant(p, ItemTypes.Gem, 1, 1, now);
            players[p.UserNo] = p;
            accounts[account] = p.UserNo;
            return p;
        }

        /// <summary>A new account: the first hero of each class, stage 1 difficulty 1, some gold, 60 normal boxes, 100 karma (the bag's starter kit is added in PlayerFor) and two welcome mails (gold, diamonds).</summary>
        JObject NewState(long userNo, DateTime now)
        {
            var heroes = new JArray();
            foreach (var h in data.StartHeroes)
                heroes.Add(Obj(new { UserNo = userNo, Type = h.Type, DataId = h.Id, Level = 1, Exp = 0.0, Count = 1,
                    TranscendenceLevel = 1, EquipState = 1, StatPoint = 0, MasteryExp = 0L, MasteryLevel = 0, MasteryPoints = 0 }));
            var decks = new JArray(Enumerable.Range(0, 5).Select(i => Obj(new { UserNo = userNo, DeckIndex = i, SkillIdList = new short[4] })));
            var pages = new JArray(Enumerable.Range(1, 3).Select(i => Obj(new { Page = i, Revision = 1L,
                Skills = new JArray(), Decks = decks.DeepClone(), HeroPassives = new JArray() })));
            return Obj(new
            {
                AutomationOwnership = NotOwned, SpacePackOwnership = NotOwned, SupporterOwnership = NotOwned,
                AutomationConfig = (object)null, AutomationConfirmedHash = (string)null,
                DataVersion = 1L,
                User = new
                {
                    UserNo = userNo, UserName = "Player" + userNo, PlayTime = 0L, Gold = (double)StartingGold, Diamond = 0L,
                    ClassNo = 1, StatPoint = 0, BlacksmithExp = 0L, MageTowerExp = 0L, GearSynthesisFailureCounts = new byte[56],
                    InventorySlotCount = BagCapacity, RepresentativeHeroId = 1, RepresentativeHeroRevision = 0L,
                    SteamGoldEarned = 0.0, SteamBoxNormal = 0L, SteamBoxStageBoss = 0L, SteamBoxActBoss = 0L,
                    SelectedStage = 1, SelectedDifficulty = 1, FrontierStage = 1, MaxUnlockedDifficulty = 1, BattlePower = 0.0
                },
                Karma = 100L, RelicLevels = new byte[11],
                Heroes = heroes, Gears = new JArray(), Items = new JArray(),
                SkillPresets = new { SelectedStagePage = 1, SelectedLeaguePage = 1, StageSelectionRevision = 1L,
                    LeagueSelectionRevision = 1L, StageBuildRevision = 1L, Pages = pages },
                Skills = new JArray(), Decks = decks, HeroPassives = new JArray(), Costumes = new JArray(),
                GearCollections = new JArray(), GearDiscoveries = new JArray(), Pets = new JArray(),
                RuneNodeLevels = new JObject(), StarLevels = new JObject(), MonsterKillCounts = new JObject(),
                HeroFormationOrder = data.StartHeroes.Select(h => h.Type).ToArray(), HeroInactiveMask = 0,
                InventoryLayout = new JArray(), RandomBoxStash = new { Counts = new[] { 60, 0, 0 }, Capacities = new[] { 100, 100, 100 } },
                Achievements = new JArray(),
                Mails = new[] { new { InstanceId = 1L, UserNo = userNo, Title = "Welcome", Content = "", AttachItemType = ItemTypes.Gold,
                    AttachItemId = 0, Value = 1000, ReceiveTime = now, ExpiredTime = now.AddDays(30) },
                    new { InstanceId = 2L, UserNo = userNo, Title = "Welcome", Content = "", AttachItemType = ItemTypes.Diamond,
                    AttachItemId = 0, Value = 50, ReceiveTime = now, ExpiredTime = now.AddDays(30) } }
            });
        }

        /// <summary>The state as sent: a copy, with the ownership hints (no licence or DLC is granted; the automation
        /// DLC's ownership is the player's own, "notOwned" unless a test set it through /test/ownership).</summary>
        static JObject StateOf(Player p)
        {
            var s = (JObject)p.S.DeepClone();
            s["SpacePackOwnership"] = NotOwned;
            s["SupporterOwnership"] = NotOwned;
            return s;
        }

        /// <summary>The usual write reply: bump the data version and answer {state, result}.</summary>
        static JObject Done(Player p, object result = null)
        {
            p.Bump();
            return new JObject { ["state"] = StateOf(p), ["result"] = result == null ? new JObject() : JToken.FromObject(result) };
        }

        static JObject FindItem(Player p, int type, int id) =>
            p.Items.OfType<JObject>().FirstOrDefault(i => (int)i["ItemType"] == type && (int)i["ItemId"] == id);

        static long ItemCount(Player p, int type, int id) => (long?)FindItem(p, type, id)?["Count"] ?? 0;

        /// <summary>Gold, diamonds and exp go to the wallet/heroes; everything else becomes an item row.</summary>
        void Grant(Player p, int type, int id, long count, DateTime now)
        {
            if (count <= 0) return;
            if (type == ItemTypes.Gold) { p.Gold += count; return; }
            if (type == ItemTypes.Diamond) { p.User["Diamond"] = (long)p.User["Diamond"] + count; return; }
            if (type == ItemTypes.Exp) { foreach (JObject h in ActiveHeroes(p)) AddHeroExp(h, count); return; }
            JObject item = FindItem(p, type, id);
            if (item != null) item["Count"] = (long)item["Count"] + count;
            else p.Items.Add(Obj(new { UserNo = p.UserNo, ItemType = type, ItemId = id, Count = count, Created = now, Expired = now.AddYears(100) }));
            FitCells(p, type, id);
        }

        static bool Take(Player p, int type, int id, long count)
        {
            JObject item = FindItem(p, type, id);
            if (count <= 0 || item == null || (long)item["Count"] < count) return false;
            item["Count"] = (long)item["Count"] - count;
            if ((long)item["Count"] == 0) item.Remove();
            FitCells(p, type, id);
            return true;
        }

        /// <summary>
        /// Keeps an item's layout cells at its count by the client's own rules: spent units leave the cells as
        /// InventoryRules.ConsumeFromLayout takes them (unlocked cells, bag before warehouse, the smallest and then the last
        /// cell first); new units top up the item's unlocked bag cells, then take the first free bag cells, 5 a cell
        /// (Player.ReconcileInventoryLayout). What finds no free cell stays unplaced.
        /// </summary>
        static void FitCells(Player p, int type, int id)
        {
            const int CellUnits = 5;
            static long Units(JObject cell) => Math.Max(1, (long)cell["Count"]);   // a cell with no count holds one unit
            var layout = (JArray)p.S["InventoryLayout"];
            var cells = layout.OfType<JObject>().Where(e => (int)e["Kind"] == 1 && (int)e["ItemType"] == type && (int)e["ItemId"] == id)
                .OrderBy(e => (bool?)e["Locked"] == true).ThenBy(e => (int)e["Container"]).ThenBy(Units).ThenByDescending(e => (int)e["Slot"]).ToList();
            long missing = ItemCount(p, type, id) - cells.Sum(Units);
            for (int i = 0; i < cells.Count && missing < 0; i++)
            {
                long units = Units(cells[i]);
                if (units <= -missing) cells[i].Remove(); else cells[i]["Count"] = units + missing;
                missing += units;
            }
            foreach (JObject cell in cells.Where(e => (int)e["Container"] == 0 && (bool?)e["Locked"] != true).OrderBy(e => (int)e["Slot"]))
            {
                if (missing <= 0) break;
                long add = Math.Min(missing, Math.Max(0, CellUnits - Units(cell)));
                cell["Count"] = Units(cell) + add;
                missing -= add;
            }
            var used = layout.Where(e => (int)e["Container"] == 0).Select(e => (int)e["Slot"]).ToHashSet();
            for (int slot = 0; slot < (int)p.User["InventorySlotCount"] && missing > 0; slot++)
            {
                if (used.Contains(slot)) continue;
                long add = Math.Min(missing, CellUnits);
                layout.Add(Obj(new { Container = 0, Slot = slot, Kind = 1, GearInstanceId = 0L, ItemType = type, ItemId = id, Count = add, Locked = false }));
                missing -= add;
            }
        }

        static JObject FindGear(Player p, long instanceId) =>
            p.Gears.OfType<JObject>().FirstOrDefault(g => (long)g["InstanceId"] == instanceId);

        /// <summary>The unequipped gears held in the bag (a gear in a warehouse cell takes no bag cell).</summary>
        static int FreeGears(Player p)
        {
            var stored = ((JArray)p.S["InventoryLayout"]).Where(e => (int)e["Container"] > 0 && (int)e["Kind"] == 0)
                .Select(e => (long)e["GearInstanceId"]).ToHashSet();
            return p.Gears.Count(g => (int)g["EquippedCreatureType"] == 0 && !stored.Contains((long)g["InstanceId"]));
        }

        /// <summary>A new gear instance of a template, grade tier 1..8, its base value drawn from gear_grade_profile.</summary>
        JObject AddGear(Player p, int gearId, int tier, int level = 1)
        {
            XElement t = data.Row("gear", "Id", gearId);
            XElement prof = data.Row("gear_grade_profile", "GradeTier", tier);
            double min = GameData.Num(prof, "BaseMin"), max = GameData.Num(prof, "BaseMax");
            long id = p.Gears.Select(g => (long)g["InstanceId"]).DefaultIfEmpty(0).Max() + 1;
            var gear = Obj(new
            {
                InstanceId = id, UserNo = p.UserNo, GearId = gearId, SlotType = GameData.Str(t, "SlotType"),
                CreatureType = GameData.Str(t, "CreatureType"), Level = level, GradeTier = tier, EnhancementStep = 0,
                BaseStat = GameData.Str(t, "BaseStat"), BaseStatValue = Math.Round(min + rng.NextDouble() * (max - min), 2),
                Options = new JArray(), Enchants = new JArray(), Sockets = new JArray(), Awakens = new JArray(),
                EquippedCreatureType = 0, InventorySlot = -1, Locked = false, Bound = false
            });
            p.Gears.Add(gear);
            Discover(p, gearId, tier);
            return gear;
        }

        static void RemoveGear(Player p, JObject gear)
        {
            long id = (long)gear["InstanceId"];
            gear.Remove();
            foreach (JObject cell in ((JArray)p.S["InventoryLayout"]).OfType<JObject>().Where(e => (int)e["Kind"] == 0 && (long)e["GearInstanceId"] == id).ToList())
                cell.Remove();
        }

        /// <summary>The heroes that fight: the equipped hero of each class in the formation whose inactive bit is clear.</summary>
        static List<JObject> ActiveHeroes(Player p)
        {
            int mask = (int)p.S["HeroInactiveMask"];
            var order = p.S["HeroFormationOrder"].Select(t => (int)t).ToList();
            return p.Heroes.OfType<JObject>()
                .Where(h => (int)h["EquipState"] == 1 && order.Contains((int)h["Type"]) && (mask & (1 << ((int)h["Type"] - 1))) == 0)
                .ToList();
        }

        static JObject EquippedHero(Player p, int type) =>
            p.Heroes.OfType<JObject>().FirstOrDefault(h => (int)h["Type"] == type && (int)h["EquipState"] == 1);

        /// <summary>Exp is a running total; each level reached (level_exp) gives LEVEL_UP_STATUS_POINT stat points.</summary>
        void AddHeroExp(JObject hero, long exp)
        {
            if (exp <= 0) return;
            double total = (double)hero["Exp"] + exp;
            int level = (int)hero["Level"];
            int reached = level;
            while (reached < data.MaxLevel && total >= data.LevelTotalExp(reached + 1)) reached++;
            hero["Exp"] = total;
            if (reached > level)
            {
                hero["Level"] = reached;
                hero["StatPoint"] = (int)hero["StatPoint"] + (int)(data.Rule("LEVEL_UP_STATUS_POINT", 1) * (reached - level));
            }
        }

        /// <summary>A rune bonus: the sum over the runes with that effect of the rune_level Value at the owned level.</summary>
        double RuneBonus(Player p, string effect)
        {
            double sum = 0;
            foreach (var kv in (JObject)p.S["RuneNodeLevels"])
            {
                int id = int.Parse(kv.Key);
                if (!string.Equals(GameData.Str(data.Row("rune", "Id", id), "Effect"), effect, StringComparison.OrdinalIgnoreCase)) continue;
                sum += GameData.Num(data.Rows("rune_level").FirstOrDefault(r => GameData.Int(r, "RuneId") == id && GameData.Int(r, "Level") == (int)kv.Value), "Value");
            }
            return sum;
        }
    }
}
