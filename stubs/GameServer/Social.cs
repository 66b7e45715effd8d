// Stand-in for the game's server (not the real server): nickname, titles, representative hero, rankings, prize draw, lottery, market.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    public sealed partial class Server
    {
        const int TitleCount = 15, PrizeCoinCost = 100, DailyDraws = 10, LotteryPrize = 10000;
        static readonly int[] PrizeGold = { 10000, 1000, 500 };
        readonly Dictionary<long, (DateTime Day, int Used, string Intent)> prize = new Dictionary<long, (DateTime, int, string)>();
        readonly Dictionary<(long, DateTime), int> lotteryPicks = new Dictionary<(long, DateTime), int>();
        readonly HashSet<(long, DateTime)> lotteryPaid = new HashSet<(long, DateTime)>();
        readonly Dictionary<long, string> lotteryIntent = new Dictionary<long, string>();

        void RegisterSocial()
        {
            On("POST", "/player/nickname", Nickname);
            On("GET", "/player/titles", c => new JObject
            {
                ["SelectedTitleId"] = c.P.TitleId,
                ["Titles"] = new JArray(Enumerable.Range(1, TitleCount).Select(i => new JObject { ["TitleId"] = i, ["Acquired"] = TitleAcquired(c.P, i), ["ProgressMask"] = 0 }))
            });
            On("POST", "/player/titles/equip", c =>
            {
                int id = c.B<int>("titleId");
                if (id != 0 && !TitleAcquired(c.P, id)) throw new ApiError(409, "TITLE_NOT_ACQUIRED");
                c.P.TitleId = id;
                return new JObject { ["SelectedTitleId"] = id };
            });
            On("GET", "/player/representative-hero", c => Representative(c.P));
            On("POST", "/player/representative-hero", c =>
            {
                int hero = c.B<int>("heroId");
                if (c.B<long>("expectedRevision") != (long)c.P.User["RepresentativeHeroRevision"]) throw new ApiError(409, "CONCURRENCY_CONFLICT");
                if (!c.P.Heroes.Any(h => (int)h["DataId"] == hero)) throw new ApiError(400, "HERO_NOT_OWNED");
                c.P.User["RepresentativeHeroId"] = hero;
                c.P.User["RepresentativeHeroRevision"] = (long)c.P.User["RepresentativeHeroRevision"] + 1;
                c.P.Bump();
                return Representative(c.P);
            });
            On("GET", "/rankings/stage", StageRanking);
            On("GET", "/rankings/league", LeagueRanking);
            On("GET", "/rankings/league/tiers", TierRanking);
            On("GET", "/rankings/{}/{}/profile", Profile);
            On("GET", "/prize-draw/state", c => PrizeState(c.P, c.Now));
            On("POST", "/prize-draw/enter", EnterPrize);
            On("GET", "/kingdom-lottery/state", c => LotteryState(c.P, c.Now));
            On("GET", "/kingdom-lottery/result", c => LotteryResult(c.P, c.Now));
            On("POST", "/kingdom-lottery/enter", EnterLottery);
            // Steam is not running, so the Steam market cannot be reached.
            foreach (string path in new[] { "/market/deposit", "/market/withdraw" })
                On("POST", path, c => throw new ApiError(503, "MARKET_STEAM_UNAVAILABLE"));
            On("GET", "/market/mine", c => throw new ApiError(503, "MARKET_STEAM_UNAVAILABLE"));
        }

        /// <summary>Title n is earned by clearing n * 8 stage contents (title 1 with the first clears).</summary>
        static bool TitleAcquired(Player p, int id) => id >= 1 && id <= TitleCount && p.HighestClear >= id * 8;

        static JObject Representative(Player p) => new JObject
        {
            ["RepresentativeHeroId"] = p.User["RepresentativeHeroId"], ["RepresentativeHeroRevision"] = p.User["RepresentativeHeroRevision"]
        };

        /// <summary>Nickname: trimmed, 2 to 12 characters, no insult word (insult.xml), not taken by another player.</summary>
        JToken Nickname(Ctx c)
        {
            string name = (c.B<string>("nickname") ?? "").Trim();
            if (name.Length < 2 || name.Length > 12) throw new ApiError(400, "NICKNAME_INVALID_LENGTH");
            if (data.Rows("insult").Any(r => GameData.Str(r, "Text").Length > 0 && name.Contains(GameData.Str(r, "Text"), StringComparison.OrdinalIgnoreCase)))
                throw new ApiError(400, "NICKNAME_FORBIDDEN");
            if (players.Values.Any(o => o != c.P && string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase))) throw new ApiError(409, "NICKNAME_TAKEN");
            c.P.User["UserName"] = name;
            JObject reply = Done(c.P);
            reply["nickname"] = name;
            return reply;
        }

        List<Player> StageOrder() => players.Values.Where(p => p.HighestClear >= 1)
            .OrderByDescending(p => p.HighestClear).ThenBy(p => p.UserNo).ToList();

        List<Player> LeagueOrder() => players.Values.Where(p => league.ContainsKey(p.UserNo))
            .OrderByDescending(p => p.Rating).ThenBy(p => p.UserNo).ToList();

        static readonly string[] Tiers = { "BRONZE", "SILVER", "GOLD", "PLATINUM", "DIAMOND", "MASTER", "GRAND_MASTER", "CHALLENGER" };

        /// <summary>The tier (1..8) of the League named by the league row holding the rating (the last row past the table), as the client ranks it.</summary>
        int TierOf(int rating)
        {
            var rows = data.Rows("league");
            var row = rows.FirstOrDefault(r => GameData.Num(r, "StartingRating") <= rating && rating <= GameData.Num(r, "EndRating")) ?? rows.LastOrDefault();
            return Math.Max(1, Array.IndexOf(Tiers, GameData.Str(row, "League")) + 1);
        }

        JToken StageRanking(Ctx c)
        {
            var order = StageOrder();
            Func<Player, int, JObject> row = (p, i) => new JObject { ["Rank"] = i + 1, ["UserName"] = p.Name, ["HighestClear"] = Math.Min(200, p.HighestClear),
                ["BestClearMilliseconds"] = null, ["TitleId"] = p.TitleId, ["RepresentativeHeroId"] = p.User["RepresentativeHeroId"] };
            int own = order.IndexOf(c.P);
            return new JObject
            {
                ["Board"] = "stage", ["Limit"] = 200, ["TimingAvailable"] = false, ["TimingCohort"] = null, ["SnapshotUtc"] = c.Now,
                ["ExpiresUtc"] = c.Now.AddSeconds(240), ["TotalRanked"] = order.Count, ["Rows"] = new JArray(order.Take(200).Select(row)),
                ["Own"] = own < 0 ? null : row(c.P, own), ["OwnListedRank"] = 0
            };
        }

        JToken LeagueRanking(Ctx c)
        {
            var order = LeagueOrder();
            Func<Player, int, JObject> row = (p, i) => new JObject { ["Rank"] = i + 1, ["UserName"] = p.Name, ["Rating"] = p.Rating, ["TitleId"] = p.TitleId };
            int own = order.IndexOf(c.P);
            return new JObject
            {
                ["Board"] = "league", ["MonthUtc"] = Month(c.Now), ["SnapshotUtc"] = c.Now, ["ExpiresUtc"] = c.Now.AddSeconds(240), ["Limit"] = 200,
                ["TotalRanked"] = order.Count, ["Rows"] = new JArray(order.Take(200).Select(row)), ["Own"] = own < 0 ? null : row(c.P, own), ["OwnListedRank"] = 0
            };
        }

        /// <summary>Tier page: the players of one tier (TierOf), by rating.</summary>
        JToken TierRanking(Ctx c)
        {
            int tier = int.TryParse(c.Q("tier"), out int t) ? t : TierOf(c.P.Rating);
            if (tier < 1 || tier > 8) throw new ApiError(400, "BAD_REQUEST");
            var all = LeagueOrder();
            var order = all.Where(p => TierOf(p.Rating) == tier).ToList();
            Func<Player, int, JObject> row = (p, i) => new JObject { ["Rank"] = i + 1, ["UserName"] = p.Name, ["Rating"] = p.Rating,
                ["TitleId"] = p.TitleId, ["RepresentativeHeroId"] = p.User["RepresentativeHeroId"] };
            int listed = order.IndexOf(c.P), own = all.Where(p => TierOf(p.Rating) == TierOf(c.P.Rating)).ToList().IndexOf(c.P);
            return new JObject
            {
                ["Board"] = "league", ["Tier"] = tier, ["Limit"] = 100, ["SnapshotUtc"] = c.Now, ["ExpiresUtc"] = c.Now.AddSeconds(240),
                ["MonthUtc"] = Month(c.Now), ["OwnSnapshotUtc"] = c.Now, ["TotalRanked"] = order.Count,
                ["OwnListedRank"] = listed >= 0 && listed < 100 ? listed + 1 : 0, ["Rows"] = new JArray(order.Take(100).Select(row)),
                ["Own"] = own < 0 ? null : new JObject { ["Row"] = row(c.P, own), ["Tier"] = TierOf(c.P.Rating), ["GlobalRank"] = all.IndexOf(c.P) + 1 }
            };
        }

        /// <summary>The profile card of the player at a rank of a board: fighting heroes with their gear, and pets.</summary>
        JToken Profile(Ctx c)
        {
            var order = c.Args[0] == "stage" ? StageOrder() : c.Args[0] == "league" ? LeagueOrder() : null;
            if (order == null || !int.TryParse(c.Args[1], out int rank)) throw new ApiError(400, "BAD_REQUEST");
            if (c.Args[0] == "league" && int.TryParse(c.Q("tier"), out int tier)) order = order.Where(p => TierOf(p.Rating) == tier).ToList();
            if (rank < 1 || rank > order.Count) throw new ApiError(404, "RANKING_SNAPSHOT_EXPIRED");
            Player who = order[rank - 1];
            return new JObject
            {
                ["UserName"] = who.Name, ["TitleId"] = who.TitleId, ["CapturedUtc"] = c.Now,
                ["Heroes"] = new JArray(who.Heroes.OfType<JObject>().Where(h => (int)h["EquipState"] == 1).Select(h => new JObject
                {
                    ["ClassId"] = h["Type"], ["CreatureId"] = h["DataId"], ["Level"] = h["Level"],
                    ["Gear"] = new JArray(who.Gears.Where(g => (int)g["EquippedCreatureType"] == (int)h["Type"]).Take(12).Select(g => new JObject
                    {
                        ["GearId"] = g["GearId"], ["Level"] = g["Level"], ["GradeTier"] = Math.Clamp((int)g["GradeTier"], 1, 8), ["EnhancementStep"] = g["EnhancementStep"],
                        ["BaseStatValue"] = g["BaseStatValue"], ["Options"] = g["Options"], ["Enchants"] = g["Enchants"], ["Sockets"] = g["Sockets"], ["Awakens"] = g["Awakens"]
                    }))
                })),
                ["Pets"] = new JArray(((JArray)who.S["Pets"]).Select(x => new JObject { ["DataId"] = x["DataId"], ["Level"] = x["Level"] }))
            };
        }

        (DateTime Day, int Used, string Intent) PrizeOf(Player p, DateTime now)
        {
            if (!prize.TryGetValue(p.UserNo, out var s) || s.Day != Day(now)) prize[p.UserNo] = s = (Day(now), 0, Guid.NewGuid().ToString("N"));
            return s;
        }

        /// <summary>The day's three winning numbers (0..99), fixed per day.</summary>
        static int[] WinningNumbers(DateTime day)
        {
            var r = new Random(day.Year * 1000 + day.DayOfYear);
            return new[] { r.Next(100), r.Next(100), r.Next(100) };
        }

        JObject PrizeState(Player p, DateTime now)
        {
            var s = PrizeOf(p, now);
            int[] numbers = WinningNumbers(s.Day);
            return Obj(new
            {
                ServerUtc = now, ResetUtc = s.Day.AddDays(1), Remaining = DailyDraws - s.Used, CoinCost = PrizeCoinCost, IntentToken = s.Intent,
                Ranks = Enumerable.Range(0, 3).Select(i => new { Rank = i + 1, WinningNumber = numbers[i], RemainingCount = 1, DailyStock = 1, Grade = 3 - i, Level = 1 }).ToArray()
            });
        }

        /// <summary>Prize draw: CoinCost gold a draw; a draw matching a rank's number pays that rank's gold into the wallet.</summary>
        JToken EnterPrize(Ctx c)
        {
            Player p = c.P;
            var s = PrizeOf(p, c.Now);
            int count = c.B<int>("count");
            if (c.B<string>("intentToken") != s.Intent || c.B<int>("expectedCoinCost") != PrizeCoinCost) throw new ApiError(409, "DRAW_STALE_INTENT");
            if (count < 1 || count > DailyDraws - s.Used) throw new ApiError(409, "DRAW_QUOTA_EXHAUSTED");
            if (p.Gold < (double)PrizeCoinCost * count) throw new ApiError(409, "DRAW_NOT_ENOUGH_COIN");
            p.Gold -= PrizeCoinCost * count;
            int[] numbers = WinningNumbers(s.Day);
            var draws = new JArray();
            for (int i = 0; i < count; i++)
            {
                int n = rng.Next(100), rank = Array.IndexOf(numbers, n) + 1;
                if (rank > 0) p.Gold += PrizeGold[rank - 1];
                draws.Add(new JObject { ["Number"] = n, ["Rank"] = rank });
            }
            prize[p.UserNo] = (s.Day, s.Used + count, Guid.NewGuid().ToString("N"));
            p.Bump();
            return new JObject { ["Draws"] = draws, ["ParticipationRewards"] = new JArray(), ["GoldAfter"] = p.Gold, ["DataVersion"] = p.Version };
        }

        string LotteryIntent(Player p) => lotteryIntent.TryGetValue(p.UserNo, out string t) ? t : lotteryIntent[p.UserNo] = Guid.NewGuid().ToString("N");

        /// <summary>Yesterday's round: its winning number, its winners; a winner is paid LotteryPrize gold once, when it is first read.</summary>
        JObject LotteryResult(Player p, DateTime now)
        {
            DateTime round = Day(now).AddDays(-1);
            int winning = WinningNumbers(round)[0] % 99 + 1;
            int winners = lotteryPicks.Count(kv => kv.Key.Item2 == round && kv.Value == winning);
            if (lotteryPicks.TryGetValue((p.UserNo, round), out int pick) && pick == winning && lotteryPaid.Add((p.UserNo, round)))
            {
                p.Gold += LotteryPrize;
                p.Bump();
            }
            return new JObject { ["RoundUtc"] = round, ["WinningNumber"] = winning, ["WinnerCount"] = winners };
        }

        JObject LotteryState(Player p, DateTime now) => new JObject
        {
            ["ServerUtc"] = now, ["CloseUtc"] = Day(now).AddDays(1), ["SettlementPending"] = false,
            ["Remaining"] = lotteryPicks.ContainsKey((p.UserNo, Day(now))) ? 0 : 1,
            ["SelectedNumber"] = lotteryPicks.TryGetValue((p.UserNo, Day(now)), out int n) ? n : (int?)null,
            ["IntentToken"] = LotteryIntent(p), ["Previous"] = LotteryResult(p, now)
        };

        /// <summary>Kingdom lottery: one number 1..99 a UTC day.</summary>
        JToken EnterLottery(Ctx c)
        {
            int number = c.B<int>("tens") * 10 + c.B<int>("ones");
            if (c.B<string>("intentToken") != LotteryIntent(c.P)) throw new ApiError(409, "DRAW_STALE_INTENT");
            if (number < 1 || number > 99) throw new ApiError(400, "BAD_REQUEST");
            if (lotteryPicks.ContainsKey((c.P.UserNo, Day(c.Now)))) throw new ApiError(409, "DRAW_ALREADY_ENTERED");
            lotteryPicks[(c.P.UserNo, Day(c.Now))] = number;
            lotteryIntent[c.P.UserNo] = Guid.NewGuid().ToString("N");
            return new JObject { ["SelectedNumber"] = number };
        }
    }
}
