// Stand-in for the game's server (not the real server): boxes, bag layout, gear, cube, growth, relics, mail, automation config.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    public sealed partial class Server
    {
        void RegisterItems()
        {
            On("POST", "/box/open", OpenBox);
            On("POST", "/inventory/layout", c =>
            {
                if (!(c.Body["layout"] is JArray layout) || layout.Any(e => e.Type != JTokenType.Object)) throw new ApiError(400, "BAD_LAYOUT");
                c.P.S["InventoryLayout"] = layout.DeepClone();
                JObject reply = Done(c.P);
                if (!c.B<bool>("includeState")) reply.Remove("state");
                reply["dataVersion"] = c.P.Version;
                return reply;
            });
            On("POST", "/gear/equip", EquipGear);
            On("POST", "/gear/lock", c =>
            {
                JObject gear = GearOf(c);
                gear["Locked"] = !(bool)gear["Locked"];
                return Done(c.P, new { InstanceId = gear["InstanceId"], Locked = gear["Locked"] });
            });
            On("POST", "/cube/sell", c => Sell(c, true, false));
            On("POST", "/cube/sell-materials", c => Sell(c, false, true));
            On("POST", "/cube/sell-combined", c => Sell(c, true, true));
            On("POST", "/cube/synthesize", Synthesize);
            On("POST", "/cube/synthesize-material", SynthesizeMaterial);
            On("POST", "/cube/craft", Craft);
            On("POST", "/cube/enchant", c => AddLayer(c, "Enchants", ItemTypes.Scroll, c.B<int>("scrollId")));
            On("POST", "/cube/awaken", c => AddLayer(c, "Awakens", ItemTypes.AwakenMaterial, c.B<int>("materialId")));
            On("POST", "/cube/socket", c => AddLayer(c, "Sockets", ItemTypes.Gem, c.B<int>("gemId")));
            On("POST", "/cube/extract", Extract);
            On("GET", "/probability-stats", ProbabilityStats);
            On("POST", "/meta/orb/buy", BuyRune);
            On("POST", "/meta/star/buy", BuyStar);
            On("POST", "/meta/pet/activate", ActivatePet);
            On("POST", "/meta/pet/equip", c =>
            {
                int id = c.B<int>("petDataId");
                var pets = ((JArray)c.P.S["Pets"]).OfType<JObject>().ToList();
                if (id != 0 && !pets.Any(x => (int)x["DataId"] == id)) throw new ApiError(400, "PET_NOT_OWNED");
                foreach (JObject x in pets) x["EquipState"] = (int)x["DataId"] == id ? 1 : 0;
                return Done(c.P);
            });
            On("POST", "/meta/automation/config", SaveAutomationConfig);
            // TEST CONTROL, called by tests only (the listener is loopback-only; no client calls it): sets a
            // player's automation DLC ownership, {"userNo": n, "automation": "owned" | "notOwned"}. Nothing else
            // ever grants it, so every player is "notOwned" until a test sets otherwise.
            On("POST", "/test/ownership", c =>
            {
                string owned = c.B<string>("automation");
                if (!players.TryGetValue(c.B<long>("userNo"), out Player p) || owned != "owned" && owned != NotOwned)
                    throw new ApiError(400, "BAD_REQUEST");
                p.S["AutomationOwnership"] = owned;
                p.Bump();
                return new JObject { ["userNo"] = p.UserNo, ["automation"] = owned };
            }, false);
            On("POST", "/relic/upgrade", UpgradeRelic);
            On("POST", "/mail/claim", ClaimMail);
        }

        readonly DateTime started = DateTime.UtcNow;
        /// <summary>Every cube outcome since the server started (all players): content, grade index, success.</summary>
        readonly List<(DateTime At, string Content, int Grade, bool Success)> outcomes = new List<(DateTime, string, int, bool)>();

        /// <summary>GET /probability-stats: the recorded outcomes over the last 3, 24 and 72 hours, per content and grade.
        /// This stand-in's cube always succeeds, so the applied rate is 100%.</summary>
        JToken ProbabilityStats(Ctx c) => new JObject
        {
            ["startedUtc"] = started.ToString("o"), ["asOfUtc"] = c.Now.ToString("o"),
            ["windows"] = new JArray(new[] { 3, 24, 72 }.Select(h => new JObject
            {
                ["hours"] = h, ["fromUtc"] = c.Now.AddHours(-h).ToString("o"), ["fullWindow"] = started <= c.Now.AddHours(-h),
                ["rows"] = new JArray(outcomes.Where(o => o.At >= c.Now.AddHours(-h)).GroupBy(o => (o.Content, o.Grade)).Select(g =>
                {
                    int ok = g.Count(o => o.Success);
                    return new JObject
                    {
                        ["content"] = g.Key.Content, ["gradeIndex"] = g.Key.Grade, ["attempts"] = g.Count(), ["averageSuccessBasisPoints"] = 10000,
                        ["naturalAttempts"] = g.Count(), ["naturalSuccesses"] = ok, ["successes"] = ok, ["failures"] = g.Count() - ok
                    };
                }))
            }))
        };
        static readonly long[] CubeExpByGrade = { 10, 25, 60, 150, 400, 1000, 2500, 6000 };

        /// <summary>Cube exp (User BlacksmithExp / MageTowerExp): the grade's exp per unit, times the units, over the divider (sales: gear 2, materials 4).</summary>
        static void CubeExp(Player p, string field, int grade, long units, int divider) =>
            p.User[field] = (long)p.User[field] + CubeExpByGrade[Math.Clamp(grade, 0, 7)] * units / divider;

        JObject GearOf(Ctx c) => FindGear(c.P, c.B<long>("gearInstanceId")) ?? throw new ApiError(404, "GEAR_NOT_FOUND");

        /// <summary>Opens count boxes of a stash kind, each drawn from the act's box table (random_box / random_reward).</summary>
        JToken OpenBox(Ctx c)
        {
            Player p = c.P;
            int kind = c.B<int>("kind"), count = c.B<int>("count");
            if (kind < 0 || kind > 2 || count < 1) throw new ApiError(400, "BAD_REQUEST");
            var stash = (JObject)p.S["RandomBoxStash"];
            int n = Math.Min(count, (int)stash["Counts"][kind]);
            if (n == 0) throw new ApiError(409, "BOX_EMPTY");
            stash["Counts"][kind] = (int)stash["Counts"][kind] - n;
            int stage = (int)p.User["SelectedStage"], difficulty = (int)p.User["SelectedDifficulty"];
            var drawn = new List<(int Type, int Id, long Count, int Tier)>();
            for (int i = 0; i < n; i++) DrawBox(GameData.BoxId(kind, stage), drawn, GameData.ContentsId(stage, difficulty), 0);
            double gold = 0;
            long exp = 0;
            int overflow = 0;
            var gears = new JArray();
            var items = new JArray();
            foreach (var d in drawn)
            {
                if (d.Type == ItemTypes.Gold) gold += d.Count;
                if (d.Type == ItemTypes.Exp) exp += d.Count;
                if (d.Type == ItemTypes.Gear)
                {
                    if (FreeGears(p) >= BagCapacity) { overflow++; continue; }
                    JObject g = AddGear(p, d.Id, d.Tier);
                    gears.Add(new JObject { ["InstanceId"] = g["InstanceId"], ["GearId"] = d.Id, ["Level"] = 1, ["GradeTier"] = d.Tier, ["SlotType"] = g["SlotType"] });
                }
                else items.Add(new JObject { ["ItemType"] = d.Type, ["ItemId"] = d.Id, ["Count"] = d.Count });
                if (d.Type != ItemTypes.Gear) Grant(p, d.Type, d.Id, d.Count, c.Now);
            }
            JObject reply = Done(p);
            reply.Remove("result");
            reply["opened"] = n;
            reply["remainingStash"] = stash["Counts"].DeepClone();
            reply["grant"] = Obj(new { Kind = kind, Opened = n, GoldGained = gold, ExpGained = exp, MasteryExpGained = 0L, Gears = gears,
                Items = items, GearsGranted = gears.Count, GearsDroppedOverflow = overflow, InventoryFull = overflow > 0 });
            return reply;
        }

        /// <summary>One draw: a weighted column of the box's reward group; a box column opens that box ValueMin..ValueMax times;
        /// a Pick box without a group gives one gear, its grade tier drawn by GradeProbs.</summary>
        void DrawBox(int boxId, List<(int, int, long, int)> drawn, int stageLevel, int depth)
        {
            XElement box = data.Row("random_box", "Id", boxId);
            if (box == null || depth > 6) return;
            int group = GameData.Int(box, "RandomRewardGroup");
            var columns = data.Rows("random_reward").Where(r => GameData.Int(r, "Group") == group).ToList();
            if (group > 0 && columns.Count > 0)
            {
                XElement col = Weighted(columns, r => (long)Math.Max(0, GameData.Num(r, "Prob")));
                int type = ItemTypes.FromName(GameData.Str(col, "RewardType"));
                long value = (long)GameData.Num(col, "ValueMin") + rng.Next((int)Math.Max(0, GameData.Num(col, "ValueMax") - GameData.Num(col, "ValueMin")) + 1);
                if (type == ItemTypes.Box)
                    for (int i = 0; i < value; i++) DrawBox(GameData.Int(col, "Id"), drawn, stageLevel, depth + 1);
                else if (type > 0 && value > 0) drawn.Add((type, GameData.Int(col, "Id"), value, 0));
                return;
            }
            int[] probs = GameData.Str(box, "GradeProbs").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => int.TryParse(s, out int v) ? v : 0).ToArray();
            var gearRows = data.Rows("gear").Where(g => GameData.Int(g, "NativeLevel") <= Math.Max(1, stageLevel)).ToList();
            if (probs.Sum() <= 0 || gearRows.Count == 0) return;
            int tier = 1 + Array.IndexOf(probs, Weighted(probs.ToList(), v => v));
            drawn.Add((ItemTypes.Gear, GameData.Int(gearRows[rng.Next(gearRows.Count)], "Id"), 1, tier));
        }

        T Weighted<T>(List<T> list, Func<T, long> weight)
        {
            long total = list.Sum(weight);
            if (total <= 0) return list[0];
            long roll = (long)(rng.NextDouble() * total);
            foreach (T x in list)
            {
                if (roll < weight(x)) return x;
                roll -= weight(x);
            }
            return list[list.Count - 1];
        }

        /// <summary>Equip moves the gear onto the hero of that class (off the bag, replacing the gear in the same slot) and binds it; unequip puts it back.</summary>
        JToken EquipGear(Ctx c)
        {
            Player p = c.P;
            JObject gear = GearOf(c);
            if (c.B<bool>("equip"))
            {
                int target = c.B<int>("targetCreatureType");
                if (target < 1 || target > 5 || EquippedHero(p, target) == null) throw new ApiError(400, "BAD_TARGET");
                foreach (JObject other in p.Gears.OfType<JObject>().Where(g => (int)g["EquippedCreatureType"] == target && (string)g["SlotType"] == (string)gear["SlotType"]))
                    other["EquippedCreatureType"] = 0;
                gear["EquippedCreatureType"] = target;
                gear["InventorySlot"] = -1;
                gear["Bound"] = true;   // equipping binds for good, as the client's offline equip does
                foreach (JObject cell in ((JArray)p.S["InventoryLayout"]).OfType<JObject>().Where(e => (int)e["Kind"] == 0 && (long)e["GearInstanceId"] == (long)gear["InstanceId"]).ToList())
                    cell.Remove();
            }
            else
            {
                if ((int)gear["EquippedCreatureType"] == 0) throw new ApiError(409, "GEAR_NOT_EQUIPPED");
                if (FreeGears(p) >= BagCapacity) throw new ApiError(409, "INVENTORY_FULL");
                gear["EquippedCreatureType"] = 0;
            }
            return Done(p, new { InstanceId = gear["InstanceId"], EquippedCreatureType = gear["EquippedCreatureType"] });
        }

        /// <summary>Sale of bag gear and/or materials: the table prices plus the cube gold rune bonus (none without that rune);
        /// the client's expectedGold must match (CUBE_QUOTE_CHANGED otherwise).</summary>
        JToken Sell(Ctx c, bool gear, bool materials)
        {
            Player p = c.P;
            long raw = 0, fixedGold = 0;
            var sold = new List<JObject>();
            if (gear)
            {
                long[] ids = c.B<long[]>("gearInstanceIds") ?? new long[0];
                if (ids.Distinct().Count() != ids.Length) throw new ApiError(400, "BAD_REQUEST");
                foreach (long id in ids)
                {
                    JObject g = FindGear(p, id) ?? throw new ApiError(404, "GEAR_NOT_FOUND");
                    if ((bool)g["Locked"] || (int)g["EquippedCreatureType"] != 0) throw new ApiError(409, "GEAR_NOT_SELLABLE");
                    int tier = (int)g["GradeTier"];
                    int grade = tier >= 1 ? tier - 1 : GameData.GradeIndex(GameData.Str(data.Row("gear", "Id", (int)g["GearId"]), "Grade"));
                    raw += data.GearSellPrice(grade, (int)g["Level"]);
                    sold.Add(g);
                }
            }
            var take = new List<(int Type, int Id, long Count)>();
            if (materials)
            {
                foreach (JObject it in (c.Body["items"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    int type = (int?)it["type"] ?? 0, id = (int?)it["templateId"] ?? 0;
                    long count = (long?)it["count"] ?? 0;
                    long price = data.MaterialSellPrice(type, id);
                    if (count <= 0 || price <= 0) throw new ApiError(400, "BAD_REQUEST");
                    if (ItemCount(p, type, id) < count + take.Where(t => t.Type == type && t.Id == id).Sum(t => t.Count)) throw new ApiError(409, "ITEM_SHORTAGE");
                    raw += price * count;
                    if (type == ItemTypes.Grocery && id == 601) fixedGold += price * count;
                    take.Add((type, id, count));
                }
            }
            if (sold.Count == 0 && take.Count == 0) throw new ApiError(400, "BAD_REQUEST");
            double percent = RuneBonus(p, "CubeGoldPercent");
            long gold = percent > 0 && raw - fixedGold > 0 ? raw + (long)((raw - fixedGold) * percent * 0.01) : raw;
            if (c.B<long>("expectedGold") != gold) throw new ApiError(409, "CUBE_QUOTE_CHANGED", new JObject { ["gold"] = gold });
            foreach (JObject g in sold) RemoveGear(p, g);
            foreach (var t in take) Take(p, t.Type, t.Id, t.Count);
            p.Gold += gold;
            foreach (JObject g in sold) CubeExp(p, "BlacksmithExp", (int)g["GradeTier"] - 1, 1, 2);
            foreach (var t in take) CubeExp(p, "BlacksmithExp", data.MaterialGrade(t.Type, t.Id), t.Count, 4);
            return Done(p, new { GoldGained = gold });
        }

        /// <summary>Synthesis: the given bag gears (at least two) become one gear of a random template, one grade tier above the best.</summary>
        JToken Synthesize(Ctx c)
        {
            Player p = c.P;
            long[] ids = c.B<long[]>("gearInstanceIds") ?? new long[0];
            var gears = ids.Distinct().Select(id => FindGear(p, id)).ToList();
            if (gears.Count < 2 || gears.Count != ids.Length || gears.Any(g => g == null || (bool)g["Locked"] || (int)g["EquippedCreatureType"] != 0))
                throw new ApiError(400, "CUBE_BAD_MATERIALS");
            int tier = Math.Min(8, gears.Max(g => (int)g["GradeTier"]) + 1);
            foreach (JObject g in gears) RemoveGear(p, g);
            CubeExp(p, "BlacksmithExp", tier - 2, gears.Count, 1);
            var rows = data.Rows("gear");
            JObject made = AddGear(p, GameData.Int(rows[rng.Next(rows.Count)], "Id"), tier);
            outcomes.Add((c.Now, "GEAR_SYNTHESIS", tier - 2, true));
            return Done(p, new { InstanceId = made["InstanceId"], gear = made, upgraded = true });
        }

        /// <summary>Material synthesis: the listed units are used up and give one unit of the next row of the same table.</summary>
        JToken SynthesizeMaterial(Ctx c)
        {
            Player p = c.P;
            var list = (c.Body["items"] as JArray ?? new JArray()).OfType<JObject>()
                .Select(it => (Type: (int?)it["type"] ?? 0, Id: (int?)it["templateId"] ?? 0, Count: (long?)it["count"] ?? 0)).ToList();
            if (list.Count == 0 || list.Any(t => t.Count <= 0 || ItemCount(p, t.Type, t.Id) < t.Count)) throw new ApiError(409, "ITEM_SHORTAGE");
            string table = list[0].Type == ItemTypes.Gem ? "gem" : list[0].Type == ItemTypes.AwakenMaterial ? "awaken_material" : list[0].Type == ItemTypes.Grocery ? "grocery" : null;
            var rows = table == null ? new List<XElement>() : data.Rows(table);
            int at = rows.FindIndex(r => GameData.Int(r, "Id") == list[0].Id);
            if (at < 0 || at + 1 >= rows.Count) throw new ApiError(400, "CUBE_NOT_SYNTHESIZABLE");
            int made = GameData.Int(rows[at + 1], "Id");
            if (table == "grocery")
            {
                // Craft ores (rows with a CraftGrade): a grade's base id gives the next grade's base id, its other ids base + 1.
                int BaseOf(int g) => rows.Where(r => r.Element("CraftGrade") != null && GameData.Int(r, "CraftGrade") == g).Select(r => GameData.Int(r, "Id")).DefaultIfEmpty(0).Min();
                int grade = rows[at].Element("CraftGrade") != null ? GameData.Int(rows[at], "CraftGrade") : -1, next = grade < 0 ? 0 : BaseOf(grade + 1);
                if (next == 0) throw new ApiError(400, "CUBE_NOT_SYNTHESIZABLE");
                made = list[0].Id == BaseOf(grade) ? next : next + 1;
            }
            foreach (var t in list) Take(p, t.Type, t.Id, t.Count);
            Grant(p, list[0].Type, made, 1, c.Now);
            CubeExp(p, "BlacksmithExp", data.MaterialGrade(list[0].Type, list[0].Id), list.Sum(t => t.Count), 1);
            outcomes.Add((c.Now, "MATERIAL_SYNTHESIS", data.MaterialGrade(list[0].Type, list[0].Id), true));
            return Done(p, new { ItemType = list[0].Type, ItemId = made, ResultId = made, Count = 1 });
        }

        /// <summary>Craft: pays the quoted gold and makes a gear of grade tier bandIndex + 1.</summary>
        JToken Craft(Ctx c)
        {
            Player p = c.P;
            long cost = c.B<long>("expectedCostGold");
            if (cost <= 0) throw new ApiError(400, "BAD_REQUEST");
            if (p.Gold < cost) throw new ApiError(409, "INSUFFICIENT_GOLD");
            if (FreeGears(p) >= BagCapacity) throw new ApiError(409, "INVENTORY_FULL");
            // The band's ore (3..6 units) and one or two special units (band 0: 101 for weapons, 102 otherwise).
            int band = Math.Clamp(c.B<int>("bandIndex"), 0, 7), ore = 100 + band * 10, oreCount = 3 + band / 2, specialCount = band < 4 ? 1 : 2;
            string category = c.B<string>("category");
            int special = band == 0 && category != "Weapon" ? ore + 2 : ore + 1;
            // The candidates of the client's offline craft (GearDomainRules.GetCandidates): the category's templates (all without one) whose native
            // level lies in the band (1 + 12 * band .. 16 + 12 * band) and whose slot holds the tier (accessories from tier 3).
            var families = data.Rows("gear").Where(r => GameData.Int(r, "NativeLevel") >= 1 + 12 * band && GameData.Int(r, "NativeLevel") <= 16 + 12 * band)
                .Where(r => (string.IsNullOrEmpty(category) || StatGroup(GameData.Str(r, "SlotType")) == category) && (category != "Accessory" || band + 1 >= 3))
                .GroupBy(r => GameData.Str(r, "SlotType")).ToList();
            if (families.Count == 0) throw new ApiError(409, "CRAFT_NO_CANDIDATE");
            if (ItemCount(p, ItemTypes.Grocery, ore) < oreCount || ItemCount(p, ItemTypes.Grocery, special) < specialCount) throw new ApiError(409, "ITEM_SHORTAGE");
            Take(p, ItemTypes.Grocery, ore, oreCount);
            Take(p, ItemTypes.Grocery, special, specialCount);
            CubeExp(p, "BlacksmithExp", band, oreCount + specialCount, 1);
            p.Gold -= cost;
            // A slot family first, then one of its templates (GearDomainRules.PickUniformByFamily).
            var family = families[rng.Next(families.Count)].ToList();
            JObject made = AddGear(p, GameData.Int(family[rng.Next(family.Count)], "Id"), band + 1);
            return Done(p, new { InstanceId = made["InstanceId"], gear = made });
        }

        /// <summary>A slot's stat group as the client's CommonData.GetGearStatGroup names it.</summary>
        static string StatGroup(string slotType) => slotType switch
        {
            "WEAPON" or "SUB_WEAPON" => "Weapon",
            "HELMET" or "GLOVES" or "ARMOR" or "PANTS" or "BELT" or "SHOES" => "Armor",
            "RING" or "NECKLACE" or "EARRING" or "BRACELET" => "Accessory",
            _ => ""
        };

        /// <summary>Enchant / awaken / socket: uses one unit of the material and adds a layer to the gear with the material's stat.</summary>
        JToken AddLayer(Ctx c, string layer, int type, int materialId)
        {
            Player p = c.P;
            JObject gear = GearOf(c);
            if (!Take(p, type, materialId, 1)) throw new ApiError(409, "ITEM_SHORTAGE");
            JObject entry;
            if (type == ItemTypes.Gem)
            {
                XElement gem = data.Row("gem", "Id", materialId);
                entry = new JObject { ["GemId"] = materialId, ["Tier"] = GameData.Int(gem, "Tier"), ["Stat"] = GameData.Str(gem, "WeaponStat"), ["Value"] = GameData.Num(gem, "WeaponMin") };
            }
            else if (type == ItemTypes.AwakenMaterial)
            {
                XElement m = data.Row("awaken_material", "Id", materialId);
                entry = new JObject { ["MaterialId"] = materialId, ["Stat1"] = GameData.Str(m, "WeaponStat1"), ["Value1"] = 1.0, ["Stat2"] = GameData.Str(m, "WeaponStat2"), ["Value2"] = 1.0 };
            }
            else entry = new JObject { ["Tier"] = 1, ["Stat"] = GameData.Str(data.Rows("enchant_affix").FirstOrDefault(), "Stat") is string s && s.Length > 0 ? s : "ATK", ["Value"] = 1.0 };
            ((JArray)gear[layer]).Add(entry);
            CubeExp(p, "MageTowerExp", (int)gear["GradeTier"] - 1, 1, 1);
            if (type == ItemTypes.Scroll) outcomes.Add((c.Now, "ENCHANT", (int)gear["GradeTier"] - 1, true));
            return Done(p, new { Result = 1, InstanceId = gear["InstanceId"] });
        }

        /// <summary>Extract: pays the quoted gold and removes one layer entry (the client's GearLayer: 0 socket, 1 awaken, 2 enchant).</summary>
        JToken Extract(Ctx c)
        {
            Player p = c.P;
            JObject gear = GearOf(c);
            int layer = c.B<int>("layer"), index = c.B<int>("index");
            long cost = c.B<long>("expectedCostGold");
            var list = gear[layer == 0 ? "Sockets" : layer == 1 ? "Awakens" : "Enchants"] as JArray;
            if (list == null || index < 0 || index >= list.Count || cost < 0) throw new ApiError(400, "BAD_REQUEST");
            if (p.Gold < cost) throw new ApiError(409, "INSUFFICIENT_GOLD");
            p.Gold -= cost;
            list.RemoveAt(index);
            CubeExp(p, "MageTowerExp", (int)gear["GradeTier"] - 1, 1, 1);
            return Done(p);
        }

        /// <summary>Automation config: saved only for an owner of the automation DLC; a confirmed save also records the
        /// config's hash (the client's format, AutomationRules.ComputeConfigHash) as the confirmed one.</summary>
        JToken SaveAutomationConfig(Ctx c)
        {
            Player p = c.P;
            if ((string)p.S["AutomationOwnership"] != "owned") throw new ApiError(403, "AUTOMATION_NOT_OWNED");
            if (!(c.Body["config"] is JObject cfg)) throw new ApiError(400, "BAD_REQUEST");
            p.S["AutomationConfig"] = cfg.DeepClone();
            if (c.B<bool>("saveConfirmed"))
            {
                string B(string f) => (bool?)cfg[f] == true ? "1" : "0";
                string I(string f) => ((int?)cfg[f] ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture);
                int[] map = cfg["StashMap"]?.ToObject<int[]>() ?? new int[0];
                string text = "automation-config-v1|synth=" + B("SynthEnabled") + "," + I("SynthMinGrade") + "," + I("SynthMaxGrade")
                    + "|sell=" + B("SellEnabled") + "," + I("SellMaxGrade") + "," + B("SellEnhanced") + "|stashGearMin=" + I("StashGearMinGrade")
                    + "|stash=" + string.Join(",", Enumerable.Range(0, 10).Select(i => i < map.Length ? map[i] : 0));
                p.S["AutomationConfirmedHash"] = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
            }
            return Done(p);
        }

        /// <summary>Rune orb: next level of a rune (rune / rune_level Cost), its parent at PrereqLevel; RUNE_PRICE_CHANGED when the quote differs.</summary>
        JToken BuyRune(Ctx c)
        {
            Player p = c.P;
            int id = c.B<int>("runeKey");
            XElement rune = data.Row("rune", "Id", id) ?? throw new ApiError(404, "RUNE_NOT_FOUND");
            var levels = (JObject)p.S["RuneNodeLevels"];
            int level = (int?)levels[id.ToString()] ?? 0;
            int parent = GameData.Int(rune, "Parent");
            if (parent != 0 && ((int?)levels[parent.ToString()] ?? 0) < GameData.Int(rune, "PrereqLevel")) throw new ApiError(409, "RUNE_LOCKED");
            if (level >= GameData.Int(rune, "MaxLevel")) throw new ApiError(409, "RUNE_MAX_LEVEL");
            double cost = GameData.Num(data.Rows("rune_level").FirstOrDefault(r => GameData.Int(r, "RuneId") == id && GameData.Int(r, "Level") == level + 1), "Cost");
            if (Math.Abs(c.B<double>("expectedCostGold") - cost) > 0.5) throw new ApiError(409, "RUNE_PRICE_CHANGED");
            if (p.Gold < cost) throw new ApiError(409, "INSUFFICIENT_GOLD");
            p.Gold -= cost;
            levels[id.ToString()] = level + 1;
            return Done(p);
        }

        /// <summary>Star: BaseCost + CostStep * current level of its constellation, up to the star's MaxLevel.</summary>
        JToken BuyStar(Ctx c)
        {
            Player p = c.P;
            int id = c.B<int>("starId");
            XElement cons = data.Rows("constellation").FirstOrDefault(k => k.Element("Stars")?.Elements("item").Any(s => GameData.Int(s, "Id") == id) == true)
                ?? throw new ApiError(404, "STAR_NOT_FOUND");
            XElement star = cons.Element("Stars").Elements("item").First(s => GameData.Int(s, "Id") == id);
            var levels = (JObject)p.S["StarLevels"];
            int level = (int?)levels[id.ToString()] ?? 0;
            if (level >= GameData.Int(star, "MaxLevel")) throw new ApiError(409, "STAR_MAX_LEVEL");
            double cost = GameData.Num(cons, "BaseCost") + GameData.Num(cons, "CostStep") * level;
            if (p.Gold < cost) throw new ApiError(409, "INSUFFICIENT_GOLD");
            p.Gold -= cost;
            levels[id.ToString()] = level + 1;
            return Done(p);
        }

        /// <summary>Pet: CostGold, the kill gate of its table row; supporter pets need a DLC that is never granted here.</summary>
        JToken ActivatePet(Ctx c)
        {
            Player p = c.P;
            int id = c.B<int>("petDataId");
            XElement pet = data.Row("pet", "Id", id) ?? throw new ApiError(404, "PET_NOT_FOUND");
            var pets = (JArray)p.S["Pets"];
            if (GameData.Int(pet, "SupporterDlc") != 0) throw new ApiError(403, "DLC_NOT_OWNED");
            if (pets.Any(x => (int)x["DataId"] == id)) throw new ApiError(409, "ALREADY_OWNED");
            int monster = GameData.Int(pet, "UnlockMonsterId");
            if (monster != 0 && ((long?)p.S["MonsterKillCounts"][monster.ToString()] ?? 0) < GameData.Int(pet, "UnlockKillCount"))
                throw new ApiError(409, "PET_KILL_GATE");
            long cost = (long)GameData.Num(pet, "CostGold");
            if (c.B<long>("expectedCostGold") != cost) throw new ApiError(409, "PET_PRICE_CHANGED");
            if (p.Gold < cost) throw new ApiError(409, "INSUFFICIENT_GOLD");
            p.Gold -= cost;
            pets.Add(Obj(new { UserNo = p.UserNo, DataId = id, Level = 1, EquipState = 0 }));
            return Done(p);
        }

        /// <summary>Relic: karma cost RELIC_COST_BASE + level * RELIC_COST_STEP a level (RELIC_COST_NOT_CONFIGURED without those rules).</summary>
        JToken UpgradeRelic(Ctx c)
        {
            Player p = c.P;
            int id = c.B<int>("relicCore"), target = c.B<int>("targetLevel");
            if (id < 1 || id > 11) throw new ApiError(400, "BAD_REQUEST");
            double baseCost = data.Rule("RELIC_COST_BASE"), step = data.Rule("RELIC_COST_STEP");
            if (baseCost <= 0) throw new ApiError(409, "RELIC_COST_NOT_CONFIGURED");
            byte[] levels = p.S["RelicLevels"].ToObject<byte[]>();
            int level = levels[id - 1];
            if (c.B<int>("expectedLevel") != level || target <= level || target > 100) throw new ApiError(409, "CONCURRENCY_CONFLICT");
            long cost = 0;
            for (int n = level; n < target; n++) cost += (long)Math.Ceiling(baseCost + n * step);
            if (c.B<long>("expectedGold") != cost) throw new ApiError(409, "CUBE_QUOTE_CHANGED");
            if ((long)p.S["Karma"] < cost) throw new ApiError(409, "INSUFFICIENT_KARMA");
            p.S["Karma"] = (long)p.S["Karma"] - cost;
            levels[id - 1] = (byte)target;
            p.S["RelicLevels"] = JToken.FromObject(levels);
            return Done(p);
        }

        /// <summary>Mail claim: each attachment moves into the state (gold to the wallet, gear as a new instance, the rest as items).</summary>
        JToken ClaimMail(Ctx c)
        {
            Player p = c.P;
            long[] ids = c.B<long[]>("mailIds") ?? new long[0];
            var mails = (JArray)p.S["Mails"];
            var picked = new List<JObject>();
            foreach (long id in ids.Distinct())
            {
                JObject m = mails.OfType<JObject>().FirstOrDefault(x => (long)x["InstanceId"] == id) ?? throw new ApiError(404, "MAIL_NOT_FOUND");
                if ((DateTime)m["ExpiredTime"] < c.Now) throw new ApiError(410, "MAIL_EXPIRED");
                picked.Add(m);
            }
            if (picked.Count == 0) throw new ApiError(400, "BAD_REQUEST");
            if (picked.Count(m => (int)m["AttachItemType"] == ItemTypes.Gear) + FreeGears(p) > BagCapacity) throw new ApiError(409, "MAIL_INVENTORY_FULL");
            var items = new JArray();
            var gears = new JArray();
            foreach (JObject m in picked)
            {
                int type = (int)m["AttachItemType"], id = (int)m["AttachItemId"], value = (int)m["Value"];
                if (type == ItemTypes.Gear)
                {
                    JObject g = AddGear(p, id, Math.Clamp(value, 1, 8));
                    gears.Add(new JObject { ["instanceId"] = g["InstanceId"], ["gearId"] = id, ["level"] = 1, ["gradeTier"] = g["GradeTier"] });
                }
                else
                {
                    Grant(p, type, id, value, c.Now);
                    items.Add(new JObject { ["type"] = type, ["id"] = id, ["count"] = value });
                }
                m.Remove();
            }
            return Done(p, new { claimedIds = picked.Select(m => (long)m["InstanceId"]).ToArray(), items, gears });
        }
    }
}
