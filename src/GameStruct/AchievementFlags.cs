namespace GameStruct
{
    // Player.CubeLevelsAndItemCells names the achievement reward flags this way; they are AchievementRewardType's values.
    public static class Property
    {
        public enum FinishFlag : byte
        {
            NONE = 0,
            REWARDED = (byte)AchievementRewardType.N_COMPLETED,
            ALL_REWARDED = (byte)AchievementRewardType.N_COMPLETED_FINISHED,
        }
    }
}
