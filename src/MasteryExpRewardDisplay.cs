/*
 * Reward entry carrying a mastery-experience amount, shown specially by ItemAcquisitionPopup.
 */
namespace TordeTec
{
    public sealed class MasteryExpRewardDisplay : GameStruct.RewardData
    {
        public MasteryExpRewardDisplay(long amount)
        {
            ItemType = GameStruct.ItemType.MasteryExp;
            Value = amount;
        }
    }
}
