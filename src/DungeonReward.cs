/*
 * Shows the result of a dungeon clear: the stage reached and that stage's reward with its icon and
 * amount. Awake sets the fixed labels once, and SetData must be called for each result before the
 * panel is shown. Pressing OK hands control back to the league battle and hides the panel.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using TMPro;
using GameStruct;

namespace TordeTec
{
    public class DungeonReward : MonoBehaviour
    {
        public Button btnOk;
        public TextMeshProUGUI confirmText;
        public TextMeshProUGUI title;               // 던전 클리어 보상 제목
        public TextMeshProUGUI topClearStageText;   // 최고 클리어 단계
        public TextMeshProUGUI clearStageText;      // 획득한 최고 클리어 단계
        public TextMeshProUGUI rewardDesc;          // 던전 단계 보상 (설명)
        public TextMeshProUGUI rewardValue;         // 던전 단계 보상 (값)
        public Image rewardIcon;                    // 던전 단계 보상 아이콘

        private int clearStage;
        private RewardData reward;

        void Awake()
        {
            btnOk.onClick.AddListener(() =>
            {
                confirm();
                // confirm runs before the button sound plays.
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
            });

            title.text = SingletonObject<DataText>.Instance.GetText("TEXT_DUNGEON_CLEAR_REWARD");
            confirmText.text = SingletonObject<DataText>.Instance.GetText("TEXT_OK");
            topClearStageText.text = SingletonObject<DataText>.Instance.GetText("TEXT_DUNGEON_TOP_CLEAR_STAGE");
            rewardDesc.text = SingletonObject<DataText>.Instance.GetText("TEXT_DUNGEON_CHALLENGE_REWARD");
        }

        /// <summary>
        /// reward_ must not be null, since its Value, ItemType and DataId are read directly.
        /// </summary>
        public void SetData(int clearStage_, GameStruct.RewardData reward_)
        {
            clearStage = clearStage_;
            reward = reward_;

            clearStageText.text = clearStage.ToString();

            // 보상 값 세팅
            if(1e6 <= reward.Value)
            {
                // Amounts of 1,000,000 or more use the damage format, smaller ones the money
                // format.
                rewardValue.text = reward.Value.ToDamageString();
            }
            else
            {
                rewardValue.text = reward.Value.ToMoneyString();
            }
            rewardIcon.sprite = SingletonObject<DataGame>.Instance.GetItemIconSprite(reward.ItemType, reward.DataId);
        }

        void confirm()
        {
            // The league battle is resumed first, then this panel is deactivated.
            SingletonObject<Battle>.Instance.GoLeagueBattle(0.0f);
            this.gameObject.SetActive(false);
        }
    }
}
