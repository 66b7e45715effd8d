namespace GameStruct
{
    // Rows of the ranking and guild lists the legacy packets carry.

    public class StageRankingUser
    {
        public long UserNo;
        public string UserName;
        public int Rating;
    }

    public class BattlePowerRankingUser
    {
        public long UserNo;
        public string UserName;
        public double BattlePower;
    }

    public class RaidRankingUser
    {
        public long UserNo;
        public string UserName;
        public double MaxDamage;
    }

    public class GuildRaidRankingInfo
    {
        public long GuildNo;
        public string GuildName;
        public double TotalDamage;
        public int EmblemId;
    }

    public class TowerRankingGuildInfo
    {
        public string GuildName;
        public long Score;
    }

    /// <summary>A duel opponent (Player.DuelTargetList); nothing reads its fields.</summary>
    public class DuelRankingUser
    {
    }

    /// <summary>A guild offered to the player: its record, leader and head count.</summary>
    public class GuildRecommendationInfo
    {
        public GuildProperty Prop;
        public string GuildLeaderName;
        public int CurrentMemberCount;
    }
}
