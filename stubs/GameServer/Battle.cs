// Stand-in for the game's server (not the real server): campaign battles, stage selection, formation, costume, sweep.
using System;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    public sealed partial class Server
    {
        const int ReleasedMaxDifficulty = 3;

        void RegisterBattle()
        {
            On("POST", "/battle/start", BattleStart);
            On("POST", "/battle/clear", BattleClear);
            On("POST", "/battle/abandon", c =>
            {
                c.P.Attempts.Remove(c.B<string>("attemptToken") ?? "");
                return new JObject();
            });
            On("POST", "/battle/act-boss-sweep", Sweep);
            On("POST", "/battle/advice", c => Obj(new
            {
                analysisVersion = 1, stage = (int)c.P.User["SelectedStage"], difficulty = (int)c.P.User["SelectedDifficulty"],
                kind = "clearable", modelReason = "", dominantElement = "NONE", baselineClearable = true, cached = false,
                estimatedSeconds = 60.0, completionPercent = 100.0, incomingElementalPercent = 0.0, offensePercent = 100,
                survivalPercent = 100, resistancePoints = 0, mixedPercent = 0
            }));
            On("POST", "/progress/select", Select);
            On("POST", "/hero/formation", c =>
            {
                int[] order = c.B<int[]>("heroFormationOrder");
                int mask = c.B<int>("inactiveMask");
                if (order == null || order.Length != 5 || order.Distinct().Count() != 5 || order.Any(t => t < 1 || t > 5) || mask < 0 || mask > 31)
                    throw new ApiError(400, "BAD_FORMATION");
                c.P.S["HeroFormationOrder"] = new JArray(order);
                c.P.S["HeroInactiveMask"] = mask;
                JObject reply = Done(c.P);
                reply["order"] = new JArray(order);
                reply["inactiveMask"] = mask;
                return reply;
            });
            On("POST", "/hero/costume", c =>
            {
                int type = c.B<int>("type"), id = c.B<int>("dataId");
                // A class's costume is one of its hero rows (creature id (type - 1) * 100 + n); the client reads the worn one
                // as the row with EquipState 1 (HeroCostumeFrame.GetEquippedCostumeNo).
                var rows = c.P.Heroes.OfType<JObject>().Where(x => (int)x["Type"] == type).ToList();
                if (!rows.Any(x => (int)x["DataId"] == id)) throw new ApiError(400, "COSTUME_NOT_OWNED");
                foreach (JObject x in rows) x["EquipState"] = (int)x["DataId"] == id ? 1 : 0;
                return Done(c.P);
            });
        }

        /// <summary>
        /// A gear kind found at a grade tier is recorded once. Then, as Player.RefreshCostumeCollections does offline, a costume
        /// collection (id 10000 + hero id) whose pieces are all found at its tier ("GRADEn"), on a reached difficulty, is registered
        /// at level 0 and gives its costume hero. The difficulty is the highest one its pieces' native levels (20 a difficulty) come
        /// from, raised until that difficulty drops the tier or better (tiers up to difficulty + 3).
        /// </summary>
        void Discover(Player p, int gearId, int tier)
        {
            var found = (JArray)p.S["GearDiscoveries"];
            if (!found.Any(d => (int)d["GearId"] == gearId && (int)d["GradeTier"] == tier))
                found.Add(new JObject { ["GearId"] = gearId, ["GradeTier"] = tier });
            var latched = (JArray)p.S["GearCollections"];
            foreach (XElement col in data.Rows("gear_collection").Where(x => GameData.Int(x, "Id") > 10000))
            {
                int id = GameData.Int(col, "Id"), hero = id - 10000;
                string grade = GameData.Str(col, "Grade");
                int need = grade.StartsWith("GRADE") && int.TryParse(grade.Substring(5), out int t) ? t : 0;
                var pieces = GameData.Str(col, "EquipmentIdList").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
                if (need < 1 || pieces.Count == 0 || data.Row("creature", "Id", hero) == null || latched.Any(x => (int)x["DataId"] == id)
                    || !pieces.All(g => found.Any(d => (int)d["GearId"] == g && (int)d["GradeTier"] == need)))
                    continue;
                int difficulty = Math.Max(need - 3, pieces.Max(g => (Math.Max(1, GameData.Int(data.Row("gear", "Id", g), "NativeLevel")) - 1) / 20 + 1));
                if (difficulty > 5 || MaxDifficulty(p) < difficulty) continue;
                latched.Add(new JObject { ["DataId"] = id, ["Level"] = 0 });
                if (!p.Heroes.Any(h => (int)h["DataId"] == hero))
                    p.Heroes.Add(Obj(new { UserNo = p.UserNo, Type = (hero - 1) / 100 + 1, DataId = hero, Level = 1, Exp = 0.0, Count = 1,
                        TranscendenceLevel = 1, EquipState = 0, StatPoint = 0, MasteryExp = 0L, MasteryLevel = 0, MasteryPoints = 0 }));
            }
        }

        static int Frontier(Player p) => (int)p.User["FrontierStage"];
        static int MaxDifficulty(Player p) => (int)p.User["MaxUnlockedDifficulty"];

        /// <summary>Reached: a released difficulty up to the highest unlocked, and on that one a stage up to the frontier.</summary>
        static bool Reached(Player p, int stage, int difficulty) =>
            difficulty >= 1 && difficulty <= ReleasedMaxDifficulty && difficulty <= MaxDifficulty(p) && stage >= 1 &&
            stage <= GameData.MaxStage && (difficulty < MaxDifficulty(p) || stage <= Frontier(p));

        static bool Cleared(Player p, int stage, int difficulty) =>
            Reached(p, stage, difficulty) && (difficulty < MaxDifficulty(p) || stage < Frontier(p));

        JToken BattleStart(Ctx c)
        {
            Player p = c.P;
            int stage = c.B<int>("stageNo"), difficulty = c.B<int>("difficulty"), mask = c.B<int>("inactiveMask");
            if (ActiveMatch(p, c.Now) != null) throw new ApiError(409, "LEAGUE_MATCH_ACTIVE");
            if (!Reached(p, stage, difficulty)) throw new ApiError(403, "CHEAT_STAGE_LOCKED");
            if (c.B<long>("dataVersion") != p.Version) throw new ApiError(409, "REJECT_BATTLE_START_STALE");
            mask |= (int)p.S["HeroInactiveMask"];
            if ((mask & 31) == 31) throw new ApiError(400, "REJECT_BATTLE_START_EMPTY");
            string token = Guid.NewGuid().ToString("N");
            p.Attempts[token] = new JObject { ["stage"] = stage, ["difficulty"] = difficulty };
            return new JObject
            {
                ["attemptToken"] = token, ["heroFormationOrder"] = p.S["HeroFormationOrder"].DeepClone(), ["heroInactiveMask"] = mask,
                ["heroFormationDataVersion"] = p.Version, ["relicLevels"] = p.S["RelicLevels"].DeepClone(),
                ["paramSchemaVersion"] = c.B<int>("schemaVersion"), ["powerVersion"] = c.B<int>("powerVersion")
            };
        }

        /// <summary>A clear pays the stage's gold and exp (battle_contents), adds one box of the stage's kind and moves the frontier.</summary>
        JToken BattleClear(Ctx c)
        {
            Player p = c.P;
            int stage = c.B<int>("stageNo"), difficulty = c.B<int>("difficulty");
            string token = c.B<string>("attemptToken") ?? "";
            if (!p.Attempts.TryGetValue(token, out JObject attempt))
                return new JObject { ["rejected"] = true, ["code"] = "NO_ATTEMPT" };
            if ((int)attempt["stage"] != stage || (int)attempt["difficulty"] != difficulty)
                return new JObject { ["rejected"] = true, ["code"] = "ATTEMPT_MISMATCH" };
            p.Attempts.Remove(token);
            var contents = data.Contents(stage, difficulty);
            long gold = (long)GameData.Num(contents, "Gold"), exp = (long)GameData.Num(contents, "Exp");
            p.Gold += gold;
            foreach (JObject h in ActiveHeroes(p)) AddHeroExp(h, exp);
            var added = new int[3];
            int kind = stage % 10 == 0 ? 2 : 1;
            added[kind] = AddBoxes(p, kind, 1);
            if (stage == Frontier(p) && difficulty == MaxDifficulty(p))
            {
                // The first clear of an act's region 9 gives the act boss's entry tickets (soul stone 20 + difficulty).
                if (stage % 10 == 9)
                    Grant(p, ItemTypes.Grocery, 20 + difficulty, (long)data.Rule("FIRST_CLEAR_ACT_BOSS_TICKET_COUNT", 1), c.Now);
                if (stage < GameData.MaxStage) p.User["FrontierStage"] = stage + 1;
                else if (difficulty < ReleasedMaxDifficulty) { p.User["MaxUnlockedDifficulty"] = difficulty + 1; p.User["FrontierStage"] = 1; }
            }
            p.HighestClear = Math.Max(p.HighestClear, GameData.ContentsId(stage, difficulty));
            int selStage = c.B<int>("selectedStage"), selDifficulty = c.B<int>("selectedDifficulty");
            if (Reached(p, selStage, selDifficulty)) { p.User["SelectedStage"] = selStage; p.User["SelectedDifficulty"] = selDifficulty; }
            p.Bump();
            return new JObject
            {
                ["rejected"] = false, ["code"] = null, ["noticeCode"] = null, ["state"] = StateOf(p),
                ["grant"] = new JObject { ["GoldGained"] = gold, ["ExpGained"] = exp, ["MasteryExpGained"] = 0,
                    ["BoxesAdded"] = new JArray(added), ["CoinChestsGranted"] = 0 }
            };
        }

        /// <summary>Adds up to count boxes of a stash kind within its capacity; returns how many fitted.</summary>
        static int AddBoxes(Player p, int kind, int count)
        {
            var stash = (JObject)p.S["RandomBoxStash"];
            int have = (int)stash["Counts"][kind], cap = (int)stash["Capacities"][kind];
            int fit = Math.Max(0, Math.Min(count, cap - have));
            stash["Counts"][kind] = have + fit;
            return fit;
        }

        JToken Select(Ctx c)
        {
            Player p = c.P;
            int stage = c.B<int>("stageNo"), difficulty = c.B<int>("difficulty");
            if (!Reached(p, stage, difficulty))
                throw new ApiError(403, "CHEAT_STAGE_LOCKED", new JObject { ["selectedStage"] = p.User["SelectedStage"], ["selectedDifficulty"] = p.User["SelectedDifficulty"] });
            long baseVersion = p.Version;
            p.User["SelectedStage"] = stage;
            p.User["SelectedDifficulty"] = difficulty;
            JObject reply = Done(p);
            reply["selectedStage"] = stage;
            reply["selectedDifficulty"] = difficulty;
            reply["dataVersion"] = p.Version;
            reply["baseDataVersion"] = baseVersion;
            return reply;
        }

        /// <summary>Act-boss sweep: a cleared act-boss stage, one soul stone (grocery 20 + difficulty) a run; pays the clear reward and an act-boss box each.</summary>
        JToken Sweep(Ctx c)
        {
            Player p = c.P;
            int stage = c.B<int>("stageNo"), difficulty = c.B<int>("difficulty"), count = c.B<int>("count");
            if (count < 1 || stage % 10 != 0) throw new ApiError(400, "BAD_REQUEST");
            if (!Cleared(p, stage, difficulty)) throw new ApiError(409, "SWEEP_CLEAR_REQUIRED");
            int ticket = 20 + difficulty;
            if (ItemCount(p, ItemTypes.Grocery, ticket) < count) throw new ApiError(409, "NEED_ACT_BOSS_TICKET");
            var stash = (JObject)p.S["RandomBoxStash"];
            if ((int)stash["Counts"][2] + count > (int)stash["Capacities"][2]) throw new ApiError(409, "SWEEP_BOX_FULL");
            Take(p, ItemTypes.Grocery, ticket, count);
            var contents = data.Contents(stage, difficulty);
            long gold = (long)GameData.Num(contents, "Gold") * count, exp = (long)GameData.Num(contents, "Exp") * count;
            p.Gold += gold;
            foreach (JObject h in ActiveHeroes(p)) AddHeroExp(h, exp);
            int boxes = AddBoxes(p, 2, count);
            return Done(p, new
            {
                stage, difficulty, count, boxId = GameData.BoxId(2, stage), boxesAdded = boxes, ticketId = ticket, coinChestsGranted = 0,
                goldGained = (double)gold, expGained = exp, masteryExpGained = 0L, ticketsAfter = ItemCount(p, ItemTypes.Grocery, ticket)
            });
        }
    }
}
