// Stand-in for the game's server (not the real server): the league with plain rules (10 free and 10 paid entries a UTC day).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    /// <summary>A player's league record.</summary>
    public sealed class LeagueRecord
    {
        public DateTime Day;
        public int Used, PaidUsed;
        public long Epoch, Wins, Losses, Draws, DayWins, DayLosses, DayDraws;
        public JObject Defense;
        public JObject Claimed;
        public readonly Dictionary<string, JObject> Matches = new Dictionary<string, JObject>();
        public readonly List<JObject> History = new List<JObject>();
    }

    public sealed partial class Server
    {
        const int DailyEntries = 10, RatingStep = 20, WinGold = 100, AggregationMinutes = 10;
        readonly Dictionary<long, LeagueRecord> league = new Dictionary<long, LeagueRecord>();

        void RegisterLeague()
        {
            On("GET", "/league/state", c => LeagueState(c.P, c.Now));
            On("POST", "/league/matches", StartMatch);
            On("GET", "/league/matches/{}", c =>
            {
                JObject m = Match(c.P, c.Args[0]);
                return new JObject { ["Admission"] = m["Admission"].DeepClone(), ["Settlement"] = m["Settlement"]?.DeepClone() };
            });
            On("POST", "/league/matches/{}/complete", c => Finish(c, c.B<int>("outcome"), "COMPLETED"));
            On("POST", "/league/matches/{}/forfeit", c => Finish(c, 2, "FORFEIT"));
            On("POST", "/league/defense", c =>
            {
                JObject own = PartySnapshot(c.P);
                if (own == null) throw new ApiError(409, "LEAGUE_FIVE_REQUIRED");
                Record(c.P, c.Now).Defense = own;
                JObject reply = Done(c.P);
                reply["savedAtUtc"] = c.Now;
                return reply;
            });
            On("GET", "/league/history", c => new JObject
            {
                ["ServerUtcNow"] = c.Now, ["DayUtc"] = c.Now.Date,
                ["Entries"] = new JArray(Record(c.P, c.Now).History.AsEnumerable().Reverse().Take(20).Select(e => e.DeepClone()))
            });
            On("GET", "/league/rewards/preview", c => RewardPreview(c.P, c.Now));
            On("POST", "/league/rewards/claim", ClaimReward);
        }

        static DateTime Day(DateTime now) => new DateTime(now.Year, now.Month, now.Day, 0, 0, 0, DateTimeKind.Utc);
        static DateTime Month(DateTime now) => new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        static bool Aggregating(DateTime now) => now - Day(now) < TimeSpan.FromMinutes(AggregationMinutes);

        LeagueRecord Record(Player p, DateTime now)
        {
            if (!league.TryGetValue(p.UserNo, out LeagueRecord r)) league[p.UserNo] = r = new LeagueRecord { Day = Day(now) };
            if (r.Day != Day(now)) { r.Day = Day(now); r.Used = r.PaidUsed = 0; r.DayWins = r.DayLosses = r.DayDraws = 0; }
            return r;
        }

        /// <summary>The open match, if any; one past its expiry is settled as a forfeit first.</summary>
        JObject ActiveMatch(Player p, DateTime now)
        {
            LeagueRecord r = Record(p, now);
            foreach (JObject m in r.Matches.Values.Where(m => m["Settlement"].Type == JTokenType.Null).ToList())
            {
                if ((DateTime)m["Admission"]["ExpiresAt"] > now) return m;
                Settle(p, m, 2, "EXPIRED", now);
            }
            return null;
        }

        JObject Match(Player p, string id) =>
            Record(p, DateTime.UtcNow).Matches.TryGetValue(id.ToLowerInvariant(), out JObject m) ? m : throw new ApiError(404, "LEAGUE_MATCH_NOT_FOUND");

        long NextEntryCost(LeagueRecord r) => r.Used < DailyEntries ? 0 : 100L * (r.PaidUsed + 1);

        JObject LeagueState(Player p, DateTime now)
        {
            LeagueRecord r = Record(p, now);
            JObject active = ActiveMatch(p, now);
            return Obj(new
            {
                Defense = new { r.Wins, r.Losses, r.Draws }, DailyRecord = new { Wins = r.DayWins, Losses = r.DayLosses, Draws = r.DayDraws },
                RecordDayUtc = r.Day, ServerUtcNow = now, NextDailyReset = Day(now).AddDays(1), NextMonthlyReset = Month(now).AddMonths(1),
                MonthUtc = Month(now), p.Rating, r.Used, Remaining = DailyEntries - r.Used, r.PaidUsed, PaidRemaining = DailyEntries - r.PaidUsed,
                NextEntryCost = NextEntryCost(r), AdmissionsEnabled = !Aggregating(now), DefenseSaveEnabled = true, AggregationClosed = false,
                AdmissionsResumeUtc = Aggregating(now) ? Day(now).AddMinutes(AggregationMinutes) : Day(now).AddDays(1).AddMinutes(AggregationMinutes),
                ActiveMatch = active?["Admission"], ActivityEpoch = r.Epoch, CampaignResumeAllowed = active == null
            });
        }

        /// <summary>The five fighting heroes as league units (stats from creature.xml); null without five.</summary>
        JObject PartySnapshot(Player p)
        {
            var heroes = ActiveHeroes(p);
            if (heroes.Count != 5) return null;
            var decks = (JArray)p.S["Decks"];
            return Obj(new
            {
                Kind = "USER", UserNo = p.UserNo, Name = p.Name, NameAlias = (string)null, Rating = p.Rating, RelicLevels = p.S["RelicLevels"],
                Units = heroes.Select(h => Unit((int)h["Type"], (int)h["DataId"], (int)h["Level"],
                    decks.OfType<JObject>().FirstOrDefault(d => (int)d["DeckIndex"] == (int)h["Type"] - 1)?["SkillIdList"])).ToArray()
            });
        }

        JObject Unit(int type, int creatureId, int level, JToken skills)
        {
            var param = new JObject();
            foreach (XElement e in data.Row("creature", "Id", creatureId)?.Element("BattleParameter")?.Elements() ?? Enumerable.Empty<XElement>())
                param[e.Name.LocalName] = double.TryParse(e.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : 0;
            return new JObject { ["Type"] = type, ["CreatureId"] = creatureId, ["HeroLevel"] = level, ["Param"] = param, ["RevivePercent"] = 0.0,
                ["Skills"] = skills?.DeepClone() ?? new JArray(0, 0, 0, 0), ["SkillLevels"] = new JObject() };
        }

        /// <summary>The opponent: another player's saved defense, else five monsters of the creature table.</summary>
        JObject Opponent(Player p, DateTime now)
        {
            var others = league.Where(kv => kv.Key != p.UserNo && kv.Value.Defense != null).Select(kv => kv.Value.Defense).ToList();
            if (others.Count > 0) return (JObject)others[rng.Next(others.Count)].DeepClone();
            var monsters = data.Rows("creature").Where(r => GameData.Str(r, "Type") == "MAX").Select(r => GameData.Int(r, "Id")).ToList();
            if (monsters.Count == 0) monsters = data.StartHeroes.Select(h => h.Id).ToList();
            return Obj(new
            {
                Kind = "MONSTER", UserNo = 0L, Name = (string)null, NameAlias = "NAME_LEAGUE_MONSTER_PARTY", Rating = p.Rating, RelicLevels = new byte[11],
                Units = Enumerable.Range(0, 5).Select(i => Unit(16, monsters[i % monsters.Count], 1, null)).ToArray()
            });
        }

        JToken StartMatch(Ctx c)
        {
            Player p = c.P;
            LeagueRecord r = Record(p, c.Now);
            if (ActiveMatch(p, c.Now) != null) throw new ApiError(409, "LEAGUE_MATCH_ACTIVE");
            if (Aggregating(c.Now)) throw new ApiError(409, "LEAGUE_AGGREGATING");
            if (c.B<long>("expectedDataVersion") != p.Version) throw new ApiError(409, "LEAGUE_STATE_STALE");
            JObject own = PartySnapshot(p);
            if (own == null || (int?)c.Body["power"]?["partySize"] != 5) throw new ApiError(409, "LEAGUE_FIVE_REQUIRED");
            long cost = 0;
            if (r.Used < DailyEntries) r.Used++;
            else
            {
                if (r.PaidUsed >= DailyEntries) throw new ApiError(409, "LEAGUE_DAILY_LIMIT");
                cost = NextEntryCost(r);
                if (c.B<long>("entryCost") != cost) throw new ApiError(409, "LEAGUE_ENTRY_QUOTE_CHANGED");
                if (p.Gold < cost) throw new ApiError(409, "LEAGUE_INSUFFICIENT_COIN");
                p.Gold -= cost;
                r.PaidUsed++;
            }
            string id = Guid.NewGuid().ToString("N");
            var admission = Obj(new
            {
                MatchId = id, DayUtc = Day(c.Now), MonthUtc = Month(c.Now), StartedAt = c.Now,
                ExpiresAt = c.Now.AddSeconds(data.Rule("LEAGUE_TIME_LIMIT_SECONDS", 180) + 300), AttemptNumber = r.Used + r.PaidUsed,
                RatingBefore = p.Rating, ActivityEpoch = ++r.Epoch, DataFingerprint = c.B<string>("expectedDataFingerprint"),
                Own = own, Opponent = Opponent(p, c.Now),
                Rules = new { TimeLimitSeconds = data.Rule("LEAGUE_TIME_LIMIT_SECONDS", 180), DamageScalePercent = 100.0 }, EntryCost = cost
            });
            r.Matches[id] = new JObject { ["Admission"] = admission, ["Settlement"] = null };
            p.Bump();
            return new JObject { ["Admission"] = admission.DeepClone(), ["Settlement"] = null, ["League"] = LeagueState(p, c.Now), ["State"] = StateOf(p), ["RewardClaim"] = null };
        }

        /// <summary>Complete (outcome 0 draw, 1 victory, 2 defeat) or forfeit; a settled match answers its settlement again.</summary>
        JToken Finish(Ctx c, int outcome, string kind)
        {
            Player p = c.P;
            JObject m = Match(p, c.Args[0]);
            if (outcome < 0 || outcome > 2) throw new ApiError(400, "BAD_REQUEST");
            if (m["Settlement"].Type == JTokenType.Null)
            {
                Settle(p, m, outcome, kind, c.Now);
                p.Bump();
            }
            return new JObject { ["Admission"] = m["Admission"].DeepClone(), ["Settlement"] = m["Settlement"].DeepClone(),
                ["League"] = LeagueState(p, c.Now), ["State"] = StateOf(p), ["RewardClaim"] = null };
        }

        /// <summary>Rating ±20 (draw 0); gold 100 for a win, PVP_DRAW_REWARD_RATIO / PVP_LOSE_REWARD_RATIO of it otherwise; karma a tenth of the gold.</summary>
        void Settle(Player p, JObject m, int outcome, string kind, DateTime now)
        {
            LeagueRecord r = Record(p, now);
            int before = p.Rating, delta = outcome == 1 ? RatingStep : outcome == 2 ? -Math.Min(RatingStep, p.Rating) : 0;
            double gold = outcome == 1 ? WinGold : WinGold * data.Rule(outcome == 0 ? "PVP_DRAW_REWARD_RATIO" : "PVP_LOSE_REWARD_RATIO", 0.2);
            long karma = (long)(gold / 10);
            p.Rating += delta;
            p.Gold += gold;
            p.S["Karma"] = (long)p.S["Karma"] + karma;
            if (outcome == 1) { r.Wins++; r.DayWins++; } else if (outcome == 2) { r.Losses++; r.DayLosses++; } else { r.Draws++; r.DayDraws++; }
            var admission = (JObject)m["Admission"];
            m["Settlement"] = Obj(new
            {
                MatchId = (string)admission["MatchId"], MonthUtc = Month(now), Outcome = outcome, Code = kind, TerminalKind = kind,
                RatingBefore = before, RatingAfter = p.Rating, RatingDelta = delta, Gold = gold, Karma = karma
            });
            var opp = (JObject)admission["Opponent"];
            r.History.Add(Obj(new
            {
                MatchId = (string)admission["MatchId"], OpponentKind = (string)opp["Kind"], OpponentName = (string)opp["Name"],
                OpponentNameAlias = (string)opp["NameAlias"], OpponentLeagueId = 1, StartedAt = (DateTime)admission["StartedAt"],
                OpponentRating = (int)opp["Rating"], RatingDelta = delta, TerminalKind = kind, Outcome = outcome
            }));
        }

        /// <summary>Rank bands 1, 2-10 and 11-100: tickets 3, 2, 1 and two material chests (kinds 1 and 2) of 3, 2, 1 each.</summary>
        static readonly int[] BandThresholds = { 1, 10, 100 };

        static object[] BandMaterials(int band) => new object[] { new { Kind = 1, Count = 3 - band }, new { Kind = 2, Count = 3 - band } };

        /// <summary>
        /// The day's reward standing, claimable until the UTC day ends: the players with a match settled today, ranked by rating;
        /// null before the player's first settlement of the day. A claim freezes it as claimed.
        /// </summary>
        JObject RewardSnapshot(Player p, DateTime now)
        {
            LeagueRecord r = Record(p, now);
            if (r.Claimed != null && (DateTime)r.Claimed["DayUtc"] == Day(now))
            {
                r.Claimed["ServerUtcNow"] = now;
                return r.Claimed;
            }
            if (r.DayWins + r.DayLosses + r.DayDraws == 0) return null;
            var ranked = league.Where(kv => kv.Value.Day == Day(now) && kv.Value.DayWins + kv.Value.DayLosses + kv.Value.DayDraws > 0)
                .Select(kv => players[kv.Key]).OrderByDescending(x => x.Rating).ThenBy(x => x.UserNo).ToList();
            int rank = ranked.IndexOf(p) + 1, band = Array.FindIndex(BandThresholds, t => rank <= t);
            bool eligible = band >= 0;
            return Obj(new
            {
                DayUtc = Day(now), FrozenUtc = now, ExpiresUtc = Day(now).AddDays(1), ServerUtcNow = now, ClaimedUtc = (DateTime?)null,
                Rank = rank, Population = ranked.Count, Eligible = eligible, CanClaim = eligible && !Aggregating(now),
                Tickets = eligible ? 3 - band : 0, TicketDifficulty = Math.Clamp(MaxDifficulty(p), 1, 5),
                DeliveryStatus = eligible ? "AVAILABLE" : "INELIGIBLE", PolicyStatus = "CURRENT_KST",
                MaterialBoxes = eligible ? BandMaterials(band) : new object[0], GearBoxes = new object[0]
            });
        }

        /// <summary>
        /// Claims today's standing once: its tickets (dungeon tickets, grocery 3) and each material chest opened (a grade from the
        /// chest's three by its weights, family 1: craft material 100 + 10 x grade). A repeat answers AlreadyClaimed and grants nothing.
        /// </summary>
        JToken ClaimReward(Ctx c)
        {
            Player p = c.P;
            if (Aggregating(c.Now)) throw new ApiError(409, "LEAGUE_AGGREGATING");
            JObject s = RewardSnapshot(p, c.Now);
            string cycle = c.B<string>("cycle");
            if (s == null || !(bool)s["Eligible"] || cycle != Day(c.Now).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))
                throw new ApiError(409, "LEAGUE_REWARD_EXPIRED");
            bool already = s["ClaimedUtc"].Type != JTokenType.Null;
            var items = new JArray();
            if (!already)
            {
                var grants = new List<(int Id, long Count)> { (3, (int)s["Tickets"]) };
                foreach (JObject box in s["MaterialBoxes"].OfType<JObject>())
                    for (int i = 0; i < (int)box["Count"]; i++)
                    {
                        int roll = rng.Next(100), step = roll < 70 ? 0 : roll < 95 ? 1 : 2;
                        grants.Add((100 + 10 * ((int)box["Kind"] - 1 + step), 1));
                    }
                foreach (var g in grants.Where(g => g.Count > 0).GroupBy(g => g.Id))
                {
                    Grant(p, ItemTypes.Grocery, g.Key, g.Sum(x => x.Count), c.Now);
                    items.Add(new JObject { ["Type"] = ItemTypes.Grocery, ["Id"] = g.Key, ["Count"] = g.Sum(x => x.Count), ["Gear"] = null });
                }
                s["ClaimedUtc"] = c.Now;
                s["CanClaim"] = false;
                s["DeliveryStatus"] = "CLAIMED";
                Record(p, c.Now).Claimed = s;
                p.Bump();
            }
            return new JObject { ["Admission"] = null, ["Settlement"] = null, ["League"] = LeagueState(p, c.Now), ["State"] = StateOf(p),
                ["RewardClaim"] = new JObject { ["Cycle"] = cycle, ["AlreadyClaimed"] = already, ["Items"] = items } };
        }

        JObject RewardPreview(Player p, DateTime now) => Obj(new
        {
            DeliveryMethod = "LEAGUE_UI", PolicyStatus = "CURRENT_KST", ClaimEnabled = true, TrackingEnabled = true, PolicyVersion = 5,
            ClaimCloseMinuteKst = 1425, ServerUtcNow = now, CommonGradeFamilyWeights = new[] { 100, 0, 0 }, Latest = RewardSnapshot(p, now),
            Bands = BandThresholds.Select((t, i) => new { Kind = 0, Threshold = t, Tickets = 3 - i, GearBoxes = new object[0], Materials = BandMaterials(i) }).ToArray(),
            Boxes = Enumerable.Range(0, 6).Select(i => new
            {
                Kind = i + 1, FirstGradeIndex = i, Weights = new[] { 70, 25, 5 }, GearWeights = new int[0], FamilyWeights = new[] { 100, 0, 0 }
            }).ToArray()
        });
    }
}
