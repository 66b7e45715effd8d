// Stand-in for the game's server (not the real server): login, session upkeep, player state, ownership and the idle reward.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    public sealed partial class Server
    {
        const int KillsPerMinute = 10;

        void RegisterAuth()
        {
            On("POST", "/auth/login", Login, false);
            On("POST", "/auth/refresh", c =>
            {
                // The old token stays valid until it expires, so requests already sent with it still pass.
                Session s = NewSession(c.P, c.Now, out string token);
                return new JObject { ["token"] = token, ["expiresAt"] = s.ExpiresAt, ["userNo"] = c.P.UserNo };
            });
            On("POST", "/auth/logout", Logout, false);
            On("POST", "/session/heartbeat", c => new JObject { ["ok"] = true, ["serverUtc"] = c.Now });
            On("GET", "/health", c => new JObject { ["status"] = "ok", ["serverUtc"] = c.Now }, false);
            // None unless --maintenance-in-seconds announced one.
            On("GET", "/service/maintenance-notice", c => new JObject
            {
                ["revision"] = opt.MaintenanceAtUnixMs > 0 ? 1 : 0,
                ["startsAtUnixMs"] = opt.MaintenanceAtUnixMs > 0 ? opt.MaintenanceAtUnixMs : null,
                ["serverUnixMs"] = new DateTimeOffset(c.Now).ToUnixTimeMilliseconds()
            });
            On("GET", "/player/state", c => StateOf(c.P));
            On("GET", "/player/ownership", c => new JObject
            {
                ["dataVersion"] = c.P.Version,
                ["stateChanged"] = long.TryParse(c.Q("knownDataVersion"), out long known) && known != c.P.Version,
                ["automationOwnership"] = c.P.S["AutomationOwnership"], ["spacePackOwnership"] = NotOwned, ["supporterOwnership"] = NotOwned
            });
            On("POST", "/offline/claim", c =>
            {
                double away = c.P.Away ?? (c.Now - c.PrevSeen).TotalSeconds;
                c.P.Away = null;
                JObject reward = OfflineReward(c.P, away, c.Now.AddSeconds(-away), true);
                if (reward == null) return new JObject { ["GoldGained"] = 0, ["ExpGranted"] = 0, ["MasteryExpGranted"] = 0 };
                c.P.Bump();
                return reward;
            });
            // Test control: the player has been away this many seconds (only tests call it).
            On("POST", "/test/away", c =>
            {
                if (!players.TryGetValue(c.B<long>("userNo"), out Player p)) throw new ApiError(400, "BAD_REQUEST");
                p.Away = c.B<double>("seconds");
                return new JObject { ["userNo"] = p.UserNo, ["seconds"] = p.Away };
            }, false);
            // Field authority is off in the capabilities, so the field routes refuse.
            foreach (string path in new[] { "/field/sync", "/field/calibration", "/field/act-boss/resolve", "/field/offline-ack" })
                On("POST", path, c => throw new ApiError(409, "FIELD_AUTHORITY_DISABLED"));
            On("GET", "/field/projection", c => throw new ApiError(409, "FIELD_AUTHORITY_DISABLED"));
        }

        /// <summary>POST /auth/login: provider dev (ticket = steamId64) or steam (lowercase hex web ticket).</summary>
        JToken Login(Ctx c)
        {
            if (!string.IsNullOrEmpty(opt.FailLogin)) throw LoginFailure(opt.FailLogin, c.Now);
            string provider = c.B<string>("provider"), ticket = c.B<string>("ticket") ?? "";
            string account;
            if (provider == "dev")
            {
                if (ticket.Length == 0 || !ticket.All(char.IsDigit)) throw new ApiError(400, "INVALID_TICKET");
                account = "steam:" + ticket;
            }
            else if (provider == "steam")
            {
                // No Steam runs here, so the ticket cannot be checked with Steam: a well-formed ticket names a user of its own.
                if (ticket.Length == 0 || ticket.Length % 2 != 0 || !ticket.All(ch => ch >= '0' && ch <= '9' || ch >= 'a' && ch <= 'f'))
                    throw new ApiError(401, "INVALID_TICKET");
                account = "ticket:" + Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(ticket))).Substring(0, 16).ToLowerInvariant();
            }
            else throw new ApiError(400, "UNSUPPORTED_PROVIDER");

            Player p = PlayerFor(account, c.Now);
            // A new login ends the account's other sessions ("logged in on another device").
            foreach (Session old in sessions.Values.Where(s => s.UserNo == p.UserNo)) old.Revoked = true;
            Session session = NewSession(p, c.Now, out string token);
            JObject offline = null;
            if (c.B<bool>("settleOfflineReward"))
            {
                double away = (c.Now - p.LastSeen).TotalSeconds;
                if (opt.OfflineSeconds >= 0 && !p.OfflineCredited) { away = opt.OfflineSeconds; p.OfflineCredited = true; }
                offline = OfflineReward(p, away, c.Now.AddSeconds(-away), true);
                if (offline != null) p.Bump();
            }
            p.LastSeen = c.Now;
            var caps = new JObject
            {
                ["contractVersion"] = opt.ContractVersion, ["fieldAuthorityEnabled"] = false, ["fieldAuthorityEpoch"] = 1,
                ["fieldCalibrationLoggingEnabled"] = false, ["releasedMaxDifficulty"] = 3, ["marketEnabled"] = true
            };
            if (!string.IsNullOrEmpty(opt.DataFingerprint)) caps["dataFingerprint"] = opt.DataFingerprint;
            return new JObject
            {
                ["token"] = token, ["expiresAt"] = session.ExpiresAt, ["userNo"] = p.UserNo, ["state"] = StateOf(p),
                ["capabilities"] = caps, ["offline"] = offline,
                ["automationOwnership"] = p.S["AutomationOwnership"], ["spacePackOwnership"] = NotOwned, ["supporterOwnership"] = NotOwned,
                ["marketSellRestricted"] = false, ["leagueRecoveryRequired"] = ActiveMatch(p, c.Now) != null,
                ["leagueDefense"] = Obj(new { Wins = 0L, Losses = 0L, Draws = 0L })
            };
        }

        /// <summary>The status each configured login failure answers with; ACCOUNT_BLOCKED carries until (a day from now).</summary>
        static ApiError LoginFailure(string code, DateTime now)
        {
            switch (code)
            {
                case "ACCOUNT_BLOCKED": return new ApiError(403, code, new JObject { ["until"] = now.AddDays(1).ToString("yyyy-MM-ddTHH:mm:ssZ") });
                case "SERVER_UNDER_MAINTENANCE": return new ApiError(503, code);
                case "CLIENT_UPDATE_REQUIRED": return new ApiError(426, code);
                case "DATA_FINGERPRINT_MISMATCH": case "DATA_FINGERPRINT_REQUIRED": return new ApiError(409, code);
                default: return new ApiError(400, code);
            }
        }

        Session NewSession(Player p, DateTime now, out string token)
        {
            token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            var s = new Session { Token = token, UserNo = p.UserNo, ExpiresAt = now.AddSeconds(opt.TokenTtlSeconds) };
            sessions[token] = s;
            return s;
        }

        JToken Logout(Ctx c)
        {
            if (c.Token != null && sessions.TryGetValue(c.Token, out Session s))
            {
                sessions.Remove(c.Token);
                if (players.TryGetValue(s.UserNo, out Player p)) p.LastSeen = c.Now;
            }
            return new JObject();
        }

        /// <summary>
        /// The idle reward for time away (capped at MAX_OFFLINE_REWARD_TIME, at least a minute): the selected stage's
        /// per-kill gold and exp (battle_contents Gold/10, Exp/10) at 10 kills a minute, times OFFLINE_BASE_REWARD_PCT.
        /// Null when there is nothing to pay. Credits the wallet and the fighting heroes when pay is true.
        /// </summary>
        JObject OfflineReward(Player p, double seconds, DateTime since, bool pay)
        {
            seconds = Math.Min(seconds, data.Rule("MAX_OFFLINE_REWARD_TIME", 43200));
            if (seconds < 60) return null;
            var contents = data.Contents((int)p.User["SelectedStage"], (int)p.User["SelectedDifficulty"]);
            double factor = KillsPerMinute * seconds / 60.0 * data.Rule("OFFLINE_BASE_REWARD_PCT", 100) / 100.0;
            long gold = (long)(GameData.Num(contents, "Gold") / 10.0 * factor);
            long exp = (long)(GameData.Num(contents, "Exp") / 10.0 * factor);
            var heroes = ActiveHeroes(p);
            if (pay)
            {
                p.Gold += gold;
                foreach (JObject h in heroes) AddHeroExp(h, exp);
            }
            return new JObject
            {
                ["GoldGained"] = gold, ["ExpGranted"] = exp, ["MasteryExpGranted"] = 0, ["Seconds"] = seconds,
                ["MaxSingleOfflineSeconds"] = seconds, ["KillPerMin"] = KillsPerMinute, ["LastLogoutBefore"] = since,
                ["PendingId"] = Guid.NewGuid().ToString("N"),
                ["Heroes"] = new JArray(heroes.Select(h => new JObject { ["Type"] = h["Type"], ["ExpGained"] = exp, ["MasteryExpGained"] = 0 }))
            };
        }
    }
}
