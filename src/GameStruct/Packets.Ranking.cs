/*
 * Field-only shapes for ranking lookups, raid results and rewards, duel failures, league battles,
 * client logs and bulk achievement claims. The ranking requests carry no fields, and their success
 * responses return lists of rows. The stage and battle power responses also add the player's own
 * rank. Duel traffic appears here only as fail responses and a finish notify.
 */
using System.Collections.Generic;

namespace GameStruct
{
    // Ranking, raid, duel, league battle, achievement and client log packets. The ranking rows
    // (StageRankingUser, RaidRankingUser, ...) are in Other.Ranking.cs.

    public class StageRankingReqPacket
    {
    }

    public class StageRankingSuccessResPacket
    {
        /// <summary>Users in rank order; null while the server has no ranking yet.</summary>
        public List<StageRankingUser> Ranking;
        /// <summary>
        /// The player's own position, sent as its own field beside the listed rows.
        /// </summary>
        public int MyRank;
    }

    public class StageRankingFailResPacket
    {
        public PACKET_RESULT Result;
    }

    public class BattlePowerRankingReqPacket
    {
    }

    public class BattlePowerRankingSuccessResPacket
    {
        public List<BattlePowerRankingUser> Ranking;
        public int MyRank;
    }

    public class BattlePowerRankingFailResPacket
    {
        public PACKET_RESULT Result;
    }

    public class RaidRankingReqPacket
    {
    }

    public class RaidRankingSuccessResPacket
    {
        /// <summary>
        /// Unlike the stage and battle power responses, raid responses have no MyRank field.
        /// </summary>
        public List<RaidRankingUser> Ranking;
    }

    public class RaidRankingFailResPacket
    {
        public PACKET_RESULT Result;
    }

    public class GuildRaidRankingReqPacket
    {
    }

    public class GuildRaidRankingSuccessResPacket
    {
        public List<GuildRaidRankingInfo> Ranking;
    }

    public class GuildRaidRankingFailResPacket
    {
        public PACKET_RESULT Result;
    }

    public class RaidResultReqPacket
    {
        /// <summary>
        /// Damage is a double, matching MaxDamage in RaidRankingUser and TotalDamage in
        /// GuildRaidRankingInfo.
        /// </summary>
        public double Damage;
    }

    public class RaidResultSuccessResPacket
    {
        public double Damage;
        /// <summary>
        /// The diamond reward is a long, returned beside the Damage value.
        /// </summary>
        public long RewardDiamond;
    }

    public class RaidResultFailResPacket
    {
        public PACKET_RESULT Result;
    }

    public class GetRaidRankingRewardReqPacket
    {
        /// <summary>
        /// Selects which raid's reward is claimed; the success response echoes it beside the
        /// RewardData.
        /// </summary>
        public byte RaidType;
    }

    public class GetRaidRankingRewardSuccessResPacket
    {
        public byte RaidType;
        public RewardData Reward;
    }

    public class GetRaidRankingRewardFailResPacket
    {
        public PACKET_RESULT Result;
    }

    public class DuelRankingFailResPacket
    {
        public PACKET_RESULT Result;
    }

    public class SearchDuelTargetFailResPacket
    {
        public PACKET_RESULT Result;
    }

    public class RequestDuelFailResPacket
    {
        public PACKET_RESULT Result;
    }

    public class FinishDuelNotifyPacket
    {
        /// <summary>The player's duel rank after the challenger's win.</summary>
        public int CurrentRank;
        /// <summary>
        /// Together with CurrentRank, lets the receiver report who took the player's place.
        /// </summary>
        public string ChallengerName;
    }

    public class FinishDuelFailResPacket
    {
        public PACKET_RESULT Result;
    }

    public class GetDuelRankingRewardFailResPacket
    {
        public PACKET_RESULT Result;
    }

    public class RequestLeagueBattleReqPacket
    {
    }

    public class RequestLeagueBattleSuccessResPacket
    {
        /// <summary>The opponent's account state, played as the enemy party.</summary>
        public PropertyStorage TargetPropertyStorage;
    }

    public class RequestLeagueBattleFailResPacket
    {
        public PACKET_RESULT Result;
    }

    public class ClientLogReqPacket
    {
        public string ClientLog;
        /// <summary>
        /// LogType is an int code, and LogValue1 to LogValue5 are generic numeric slots. Nothing
        /// here assigns them a meaning, and any slot left unset keeps the default 0.
        /// </summary>
        public int LogType;
        public long LogValue1;
        public long LogValue2;
        public long LogValue3;
        public long LogValue4;
        public long LogValue5;
    }

    public class AchievementAllReqPacket
    {
        /// <summary>One claimed achievement tier and the reward value it paid.</summary>
        public class AchievementInfo
        {
            public int Id;
            public int SubId;
            public double Value;
        }

        /// <summary>
        /// Lets several tiers be claimed in one request.
        /// </summary>
        public List<AchievementInfo> AchievementInfoList;
    }
}
