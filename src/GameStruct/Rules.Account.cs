using System;
using System.Globalization;
using System.Text;

namespace GameStruct
{
    /// <summary>Nickname checks shared with the server: trimmed, 2 to 12 letters or digits.</summary>
    public static class NicknameRules
    {
        public const int MinLength = 2;
        public const int MaxLength = 12;

        /// <summary>
        /// Trims the input and accepts it when it is 2 to 12 characters of letters, digits,
        /// '_' or '-' (no spaces or control characters). The accepted form is NFC-normalized.
        /// </summary>
        public static bool TryNormalize(string input, out string nickname)
        {
            nickname = null;
            if (input == null) return false;
            string s = input.Trim().Normalize(NormalizationForm.FormC);
            if (s.Length < MinLength || s.Length > MaxLength) return false;
            foreach (char c in s)
            {
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '-')
                    return false;
            }
            nickname = s;
            return true;
        }

        /// <summary>No name chosen yet: empty, blank, or not a valid nickname.</summary>
        public static bool IsUnset(string nickname)
        {
            string ignored;
            return string.IsNullOrWhiteSpace(nickname) || !TryNormalize(nickname, out ignored);
        }

        /// <summary>The name to show; an unset one shows as "Player" and the user number.</summary>
        public static string Display(long userNo, string nickname)
        {
            return IsUnset(nickname) ? "Player" + userNo.ToString(CultureInfo.InvariantCulture) : nickname.Trim();
        }
    }

    /// <summary>The 15 ranking titles (ids 1 to 15; 0 = none equipped).</summary>
    public static class TitleRules
    {
        public const int TitleCount = 15;

        public static bool IsValid(int titleId, bool allowNone)
        {
            return (allowNone && titleId == 0) || (titleId >= 1 && titleId <= TitleCount);
        }

        public static string NameAlias(int titleId)
        {
            return "TEXT_TITLE_NAME_" + titleId.ToString(CultureInfo.InvariantCulture);
        }

        public static string ConditionAlias(int titleId)
        {
            return "TEXT_TITLE_CONDITION_" + titleId.ToString(CultureInfo.InvariantCulture);
        }

        public static string IconName(int titleId)
        {
            return "Icon_Title_" + titleId.ToString("00", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Representative heroes: hero ids of the five classes, (class - 1) * 100 + 1 to + 16.
    /// </summary>
    public static class RepresentativeHeroRules
    {
        public const int DefaultHeroId = 1;

        public static bool IsValid(int heroId)
        {
            if (heroId < 1) return false;
            int classIndex = (heroId - 1) / 100;
            int slot = (heroId - 1) % 100;
            return classIndex < 5 && slot < 16;
        }

        public static int Normalize(int heroId)
        {
            return IsValid(heroId) ? heroId : DefaultHeroId;
        }
    }

    /// <summary>Hero skill groups 1 to 12 are passives, 13 to 18 the active skills.</summary>
    public static class HeroSkillGroupRules
    {
        public const int FirstActiveGroup = 13;
        public const int LastActiveGroup = 18;

        public static bool IsActiveGroup(int groupId)
        {
            return groupId >= FirstActiveGroup && groupId <= LastActiveGroup;
        }
    }

    /// <summary>Stage progress: 40 stages per difficulty, held as frontier stage and highest unlocked difficulty.</summary>
    public static class ActBossSweepRules
    {
        /// <summary>
        /// A stage is cleared when a higher difficulty is unlocked, or on the same difficulty when
        /// the frontier has moved past it.
        /// </summary>
        public static bool IsCleared(int stage, int difficulty, int frontierStage, int maxUnlockedDifficulty)
        {
            if (stage < 1 || difficulty < 1) return false;
            return maxUnlockedDifficulty > difficulty || (maxUnlockedDifficulty == difficulty && frontierStage > stage);
        }

        /// <summary>Sweeps possible: one ticket and one free act boss box slot each.</summary>
        public static int AvailableCount(long ticketsOwned, int freeBoxes)
        {
            long n = Math.Min(ticketsOwned, (long)freeBoxes);
            return n <= 0 ? 0 : (int)Math.Min(n, int.MaxValue);
        }
    }

    public static class SteamAchievementPolicy
    {
        public const double DefaultFullOfflineSeconds = 12 * 3600;

        /// <summary>Steam achievements run only against the live server.</summary>
        public static bool ShouldRun(bool useTestServer)
        {
            return !useTestServer;
        }

        /// <summary>One offline stretch reached the offline reward cap (MAX_OFFLINE_REWARD_TIME seconds).</summary>
        public static bool IsFullOfflineWindow(double maxSingleOfflineSeconds)
        {
            double cap = 0;
            TordeTec.DataGame data = TordeTec.SingletonObject<TordeTec.DataGame>.Instance;
            if (data != null && data.CommonData != null)
                cap = data.CommonData.GetRuleServer("MAX_OFFLINE_REWARD_TIME");
            if (cap <= 0) cap = DefaultFullOfflineSeconds;
            return maxSingleOfflineSeconds >= cap;
        }

        /// <summary>Same test as ActBossSweepRules.IsCleared on the saved progress values.</summary>
        public static bool WasStageClearCommitted(int stage, int difficulty, int frontierStage, int maxUnlockedDifficulty)
        {
            return ActBossSweepRules.IsCleared(stage, difficulty, frontierStage, maxUnlockedDifficulty);
        }
    }

    public static class OfflineClaimStoragePolicy
    {
        /// <summary>A storage key per environment and account, e.g. "claim_Test_42".</summary>
        public static string BuildAccountKey(string prefix, string environment, long userNo)
        {
            return prefix + "_" + (string.IsNullOrEmpty(environment) ? "default" : environment) + "_" + userNo.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>The coin chest (grocery 601): sold for a fixed price and traded in bundles.</summary>
    public static class CoinChestRules
    {
        public const int CoinChestId = 601;

        public static bool IsCoinChest(ItemType type, int itemId)
        {
            return itemId == CoinChestId && (type == ItemType.COIN_CHEST || type == ItemType.CraftMaterial || type == ItemType.GROCERY_ITEM);
        }

        /// <summary>Units per market deposit: COIN_CHEST_TRADE_BUNDLE (at least 1) for coin chests, else 1.</summary>
        public static int TradeBundleSize(ItemType type, int itemId)
        {
            if (!IsCoinChest(type, itemId)) return 1;
            TordeTec.DataGame data = TordeTec.SingletonObject<TordeTec.DataGame>.Instance;
            int size = data != null && data.CommonData != null ? (int)data.CommonData.GetRuleServer("COIN_CHEST_TRADE_BUNDLE") : 0;
            return Math.Max(1, size);
        }
    }

    public static class OfflineRewardRules
    {
        /// <summary>Blends a new kills-per-minute measurement into the stored one (half each, rounded).</summary>
        public static long SmoothKillPerMinute(long stored, double measured)
        {
            if (double.IsNaN(measured) || double.IsInfinity(measured) || measured < 0) return stored;
            if (stored <= 0) return (long)Math.Round(measured, MidpointRounding.AwayFromZero);
            return (long)Math.Round((stored + measured) / 2.0, MidpointRounding.AwayFromZero);
        }

        /// <summary>Offline seconds limited to 0..max (max &lt;= 0 means no limit).</summary>
        public static double ClampSeconds(double seconds, double maxSeconds)
        {
            if (double.IsNaN(seconds) || seconds < 0) return 0;
            return maxSeconds > 0 && seconds > maxSeconds ? maxSeconds : seconds;
        }

        /// <summary>OFFLINE_BASE_REWARD_PCT as a factor; 100 % when not set.</summary>
        public static double BaseRewardMultiplier(double percent)
        {
            return percent > 0 ? percent / 100.0 : 1.0;
        }

        /// <summary>
        /// The exp a hero can take from <paramref name="share"/>: each point is scaled by the
        /// over-level multiplier of the level it lands in, and nothing is granted past the total
        /// of <paramref name="maxLevel"/>.
        /// </summary>
        public static long ComputeHeroExp(double share, int level, double exp, int maxLevel, Func<int, long> levelTotalExp, Func<int, double> overLevelMultiplier)
        {
            if (share <= 0 || level >= maxLevel) return 0L;
            double current = exp;
            double remaining = share;
            long granted = 0;
            int lv = Math.Max(1, level);
            while (remaining > 0 && lv < maxLevel)
            {
                double mult = overLevelMultiplier != null ? overLevelMultiplier(lv) : 1.0;
                if (mult <= 0) break;
                long nextTotal = levelTotalExp != null ? levelTotalExp(lv + 1) : long.MaxValue;
                double room = Math.Max(0, nextTotal - current);
                double gain = remaining * mult;
                if (gain <= room || lv + 1 >= maxLevel)
                {
                    long g = (long)Math.Floor(Math.Min(gain, room));
                    granted += g;
                    break;
                }
                granted += (long)room;
                current += room;
                remaining -= room / mult;
                lv++;
            }
            return Math.Max(0L, granted);
        }
    }
}
