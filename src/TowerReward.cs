/*
 * Shows the tower reward panel with the kill count and reward, and gives the reward to the player
 * when confirmed. SetData must run before either button is pressed, because both paths read the
 * stored reward. The ad button doubles the stored value and then takes the same confirm path,
 * which claims the reward, moves to the league battle and hides the panel.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using UnityEngine.Events;
using TMPro;
using FreeNet;
using GameStruct;

namespace TordeTec
{
    public class TowerReward : MonoBehaviour
    {
        public Button btnOk;
        public TextMeshProUGUI confirmText;

        public Button btnAdReward;

        public TextMeshProUGUI title;
        public TextMeshProUGUI totalKillCountText;
        public TextMeshProUGUI killCountText;
        public TextMeshProUGUI rewardDesc;
        public TextMeshProUGUI rewardValue;
        public Image rewardIcon;

        private long killCount;
        private GameStruct.RewardData reward;

        void Awake()
        {
            btnOk.onClick.AddListener(() =>
            {
                confirm();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
            });

            btnAdReward.onClick.AddListener(() =>
            {
                getAdReward();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
            });

            title.text = SingletonObject<DataText>.Instance.GetText("TEXT_TOWER_REWARD");
            confirmText.text = SingletonObject<DataText>.Instance.GetText("TEXT_RECEIVE");
            totalKillCountText.text = SingletonObject<DataText>.Instance.GetText("TEXT_TOWER_KILL_COUNT");
            rewardDesc.text = SingletonObject<DataText>.Instance.GetText("TEXT_RAID_CONTRIBUTION_REWARD");
        }

        /// <summary>
        /// Stores the values that confirm uses, then shows the kill count, the amount, and an icon
        /// looked up by item type and data id.
        /// </summary>
        public void SetData(long killCount_, GameStruct.RewardData reward_)
        {
            killCount = killCount_;
            reward = reward_;

            killCountText.text = killCount.ToString();
            rewardValue.text = reward.Value.ToMoneyString();
            rewardIcon.sprite = SingletonObject<DataGame>.Instance.GetItemIconSprite(reward.ItemType, reward.DataId);
        }

        // 확인(보상수령)
        private void confirm()
        {
            // 보상 카운트가 0이 아니면 보상 수령 처리
            if(0 < reward.Value)
            {
                // For any battle type other than TOWER or DEFENSIVE_BATTLE nothing is claimed, but
                // the battle change and hiding below still happen.
                if( BattleContentsType.TOWER == SingletonObject<Battle>.Instance.BattleContentsType)
                {
                    SingletonObject<Player>.Instance.GetTowerReward(reward);
                }
                else if(BattleContentsType.DEFENSIVE_BATTLE == SingletonObject<Battle>.Instance.BattleContentsType)
                {
                    SingletonObject<Player>.Instance.GetDefensiveBattleReward(reward);
                }
            }

            SingletonObject<Battle>.Instance.GoLeagueBattle(0f);

            gameObject.SetActive(false);
        }

        // 광고 보고 보상 2배
        private void getAdReward()
        {
            // The value is doubled before confirm so the claimed amount is the doubled one, e.g.
            // 150 becomes 300; rewardValue text is not refreshed because the panel hides.
            reward.Value *= 2;
            confirm();
            SingletonObject<Player>.Instance.DoQuest(8, 1);
        }
    }
}
