/*
 * Result panel for a devils world battle, showing the total damage dealt and the reward earned.
 * SetData fills it. The OK button switches the battle back to league play and hides the panel.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using GameStruct;

namespace TordeTec
{
    public class DevilsWorldReward : MonoBehaviour
    {
        public Button btnOk;
        public TextMeshProUGUI confirmText;
        public TextMeshProUGUI title;
        public TextMeshProUGUI totalDamageDesc;
        public TextMeshProUGUI totalDamage;
        public TextMeshProUGUI rewardDesc;
        public Image rewardIcon;
        public TextMeshProUGUI rewardValue;

        /// <summary>
        /// Used only to build the damage text in SetData.
        /// </summary>
        double damageValue;

        void Awake()
        {
            btnOk.onClick.AddListener(() =>
            {
                confirm();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
            });

            title.text = SingletonObject<DataText>.Instance.GetText("TEXT_DEVILS_WORLD_REWARD");
            confirmText.text = SingletonObject<DataText>.Instance.GetText("TEXT_OK");
            totalDamageDesc.text = SingletonObject<DataText>.Instance.GetText("TEXT_RAID_TOTAL_DAMAGE");
            rewardDesc.text = SingletonObject<DataText>.Instance.GetText("TEXT_RAID_CONTRIBUTION_REWARD");
        }

        public void SetData(double damage, RewardData reward)
        {
            damageValue = damage;
            totalDamage.text = damageValue.ToDamageString();

            // Without a reward, the icon is hidden and the amount reads 0, rather than keeping the
            // previous reward's values.
            if (reward != null)
            {
                rewardIcon.gameObject.SetActive(true);
                rewardIcon.sprite = SingletonObject<DataGame>.Instance.GetItemIconSprite(reward.ItemType, reward.DataId);
                rewardValue.text = reward.Value.ToMoneyString();
            }
            else
            {
                rewardIcon.gameObject.SetActive(false);
                rewardValue.text = "0";
            }
        }

        void confirm()
        {
            // Switches the battle back to league play, then deactivates the panel's own object.
            SingletonObject<Battle>.Instance.GoLeagueBattle(0f);
            this.gameObject.SetActive(false);
        }
    }
}
