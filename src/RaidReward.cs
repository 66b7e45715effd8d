/*
 * Shows the end-of-raid result with total damage and a diamond reward, and hands the reward to the
 * player when it is accepted. SetData must be called first to store and display the values. Both
 * buttons end in confirm, which pays out, returns to the league battle and hides the panel; the ad
 * button doubles the diamonds first.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
	public class RaidReward : MonoBehaviour
	{

		public Button btnOk;
        public TMPro.TextMeshProUGUI confirmText;
		public Button btnAdReward;
        
        public TMPro.TextMeshProUGUI title;
        public TMPro.TextMeshProUGUI totalDamageDesc;
        public TMPro.TextMeshProUGUI totalDamage;
        public TMPro.TextMeshProUGUI rewardDesc;
        public TMPro.TextMeshProUGUI rewardValue;
        
        double damageValue;
        long diamond;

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
			
            title.text = SingletonObject<DataText>.Instance.GetText("TEXT_RAID_REWARD");
            confirmText.text = SingletonObject<DataText>.Instance.GetText("TEXT_RECEIVE");
            totalDamageDesc.text = SingletonObject<DataText>.Instance.GetText("TEXT_RAID_TOTAL_DAMAGE");
            rewardDesc.text = SingletonObject<DataText>.Instance.GetText("TEXT_RAID_CONTRIBUTION_REWARD");
            
            
        }

        /// <summary>
        /// The values are kept in fields because confirm pays from them later, not from the
        /// displayed text.
        /// </summary>
        public void SetData(double damage, long rewardDiamond)
		{
			damageValue = damage;
			diamond = rewardDiamond;

			totalDamage.text = damageValue.ToDamageString();
            rewardValue.text = rewardDiamond.ToMoneyString();
		}

        void confirm()
        {
			// Pays out the stored diamond count, so any doubling has to happen before this call.
			SingletonObject<Player>.Instance.GetRaidReward(diamond, damageValue);
            SingletonObject<Battle>.Instance.GoLeagueBattle();

            this.gameObject.SetActive(false);
        }

        void getAdReward()
        {
            // Example: a reward of 150 is paid as 300; the field keeps the doubled value until
            // SetData sets it again.
            diamond *= 2;
            confirm();
            SingletonObject<Player>.Instance.DoQuest(8);
        }

	}
}
