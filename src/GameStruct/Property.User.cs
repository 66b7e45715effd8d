/*
 * Plain serializable records for one account and the server-side data around it: the account row,
 * reward multipliers, servers and server merges, league and raid rankings, lottery tickets, mail,
 * guilds and guild buffs, achievements, content quotas and automation settings. None of these
 * types has methods, and every value is a public field, so any loader or saver reads and writes
 * these fields directly. Defaults come only from field initializers: the AbilityOption multipliers
 * start at 1.0, and AutomationConfigProperty.StashMap starts as ten zero entries.
 */
using System;
using System.Collections.Generic;

namespace GameStruct
{
    /// <summary>
    /// The account row: identity, wallets, progression counters and the user-level timestamps.
    /// </summary>
    [Serializable]
    public class UserProperty
    {
        /// <summary>
        /// The account number. The ranking, raid ranking, lottery, mail, achievement, quota and
        /// item records each carry a long UserNo field of the same kind.
        /// </summary>
        public long UserNo;
        public string UserId;
        public string UserName;
        public int LanguageCode;
        public int ServerNo;
        public int ServerLevel;
        public int GuildNo;
        public byte BlockReason;
        public DateTime BlockTime;
        /// <summary>
        /// Gold is a double while Diamond is a long. Gold can therefore grow far past the long
        /// range, but above 2^53 it stops being an exact integer: adding 1 to 2^53 leaves the value
        /// unchanged.
        /// </summary>
        public double Gold;
        public long Diamond;
        public int DiscountDiamond;
        public byte ClassNo;
        public int StatPoint;
        public long BlacksmithExp;
        public long MageTowerExp;
        /// <summary>Synthesis failures per gear grade, the pity counters (see CubeBandRules).</summary>
        public byte[] GearSynthesisFailureCounts;
        public int InventorySlotCount;
        public long PlayTime;
        public double SteamGoldEarned;
        public long SteamBoxNormal;
        public long SteamBoxStageBoss;
        public long SteamBoxActBoss;
        public double BattlePower;
        public int LeagueId;
        public int MaxLeagueId;
        public int RepresentativeHeroId;
        public long RepresentativeHeroRevision;
        public int ActionSkillDeckIndex;
        public int AssistOptionPage;
        /// <summary>Above 0 the server copy wins over a newer local save.</summary>
        public int ForceSync;
        public DateTime Created;
        public DateTime LastLogin;
        public DateTime LastLogout;
        public DateTime LastUpdated;
        public DateTime AttendanceUpdated;
        public DateTime FollowerQuestUpdated;
    }

    /// <summary>
    /// Reward multipliers worked out by Player.updateAbilityOption; 1 means no bonus.
    /// </summary>
    [Serializable]
    public class AbilityOption
    {
        /// <summary>
        /// Each multiplier is a factor, not a percentage. At the default 1.0 a reward is unchanged,
        /// and a value of 1.25 applied by multiplication turns a reward of 200 into 250.
        /// </summary>
        public double GoldRewardUp = 1.0;
        public double ExpRewardUp = 1.0;
        public double ItemRewardUp = 1.0;
        public double EquipmentRewardUp = 1.0;
        public double DungeonRewardUp = 1.0;
        /// <summary>
        /// Dungeon1RewardUp to Dungeon5RewardUp sit beside the general DungeonRewardUp, so each
        /// numbered dungeon has its own factor; all of them also start at 1.0.
        /// </summary>
        public double Dungeon1RewardUp = 1.0;
        public double Dungeon2RewardUp = 1.0;
        public double Dungeon3RewardUp = 1.0;
        public double Dungeon4RewardUp = 1.0;
        public double Dungeon5RewardUp = 1.0;
        public double RaidChallengeRewardUp = 1.0;
        public double TowerRewardUp = 1.0;
        public double DefensiveBattleRewardUp = 1.0;
    }

    [Serializable]
    public class ServerProperty
    {
        public int ServerNo;
        public int ServerLevel;
        public DateTime Created;
    }

    [Serializable]
    public class ServerMergerReservationProperty
    {
        /// <summary>
        /// A planned merge: the two existing server numbers, plus the number and level of the
        /// combined server. Created is the row's timestamp.
        /// </summary>
        public int MergedServerNo1;
        public int MergedServerNo2;
        public int NewServerNo;
        public int NewServerLevel;
        public DateTime Created;
    }

    /// <summary>League (duel) record of the account.</summary>
    [Serializable]
    public class RankingProperty
    {
        public long UserNo;
        /// <summary>
        /// MaxRating sits beside the current Rating, so a best value is kept separately from one
        /// that can fall. The Win and Lose counters come in overall, versus-monster and daily
        /// versions.
        /// </summary>
        public int Rating;
        public int MaxRating;
        public int Rank;
        public int RewardRank;
        /// <summary>
        /// GetReward is a byte here but an int in RaidRankingProperty, so code that copies between
        /// the two needs a conversion.
        /// </summary>
        public byte GetReward;
        public int Win;
        public int Lose;
        public int MonsterWin;
        public int MonsterLose;
        public int DailyWin;
        public int DailyLose;
        public int DailyMonsterWin;
        public int DailyMonsterLose;
    }

    [Serializable]
    public class RaidRankingProperty
    {
        public long UserNo;
        /// <summary>
        /// Damage is held as double, like the damage values passed to UpdateDevilChallenge.
        /// MaxDamage is stored next to CurrentDamage rather than worked out from it.
        /// </summary>
        public double CurrentDamage;
        public double MaxDamage;
        public int RewardRank;
        public int GetReward;
        public int GuildRewardRank;
        public int GetGuildReward;
    }

    [Serializable]
    public class LotteryTicketProperty
    {
        public long UserNo;
        public int LotteryNumbers;
    }

    [Serializable]
    public class MailProperty
    {
        public long InstanceId;
        public long UserNo;
        public string Title;
        public string Content;
        /// <summary>
        /// A mail carries a single attachment, named by AttachItemType and AttachItemId. There is
        /// no list field, so one mail holds one attached item kind.
        /// </summary>
        public ItemType AttachItemType;
        public int AttachItemId;
        public int Value;
        public DateTime ReceiveTime;
        public DateTime ExpiredTime;
    }

    [Serializable]
    public class GuildProperty
    {
        public int GuildNo;
        public int ServerNo;
        public string GuildName;
        public int GuildLevel;
        public long GuildFunds;
        public int LeaderUserNo;
        public int EmblemId;
        public int OpenType;
        public int JoinType;
        public int GuildContribution;
        public string Introduction;
        public string Notice;
    }

    [Serializable]
    public class GuildBuffProperty
    {
        public int GuildNo;
        public int DataId;
        /// <summary>
        /// Only the end time is stored; the record has no start time or duration.
        /// </summary>
        public DateTime BuffExpiredTime;
    }

    [Serializable]
    public class AchievementProperty
    {
        public long UserNo;
        public int Id;
        public int SubId;
        public int RepeatCount;
        /// <summary>The reward state flag (AchievementRewardType / Property.FinishFlag values).</summary>
        public byte Finished;
        public DateTime ResetTime;
    }

    [Serializable]
    public class ContentQuotaProperty
    {
        public long UserNo;
        /// <summary>
        /// Type is a byte, so there are at most 256 quota types, and SubType splits each one
        /// further.
        /// </summary>
        public byte Type;
        public int SubType;
        public int Value;
        public DateTime ChargingTime;
    }

    /// <summary>
    /// The automation DLC settings: synthesis and sale grade windows and the stash tab per category.
    /// </summary>
    [Serializable]
    public class AutomationConfigProperty
    {
        /// <summary>
        /// Synthesis has a grade window with both ends (SynthMinGrade to SynthMaxGrade), while
        /// selling has only the upper bound SellMaxGrade plus the separate SellEnhanced switch.
        /// Clearing an Enabled flag leaves its grade fields as they are.
        /// </summary>
        public bool SynthEnabled;
        public int SynthMinGrade;
        public int SynthMaxGrade;
        public bool SellEnabled;
        public int SellMaxGrade;
        public bool SellEnhanced;
        public int StashGearMinGrade;
        /// <summary>Warehouse tab per stash category; 0 means not stashed.</summary>
        public int[] StashMap = new int[10];
    }
}
