/*
 * Runs the raid boss panel. It shows current and best damage from the stored raid ranking, plus
 * the remaining RAID quota and its reset hours, and starts the boss battle. A challenge spends one
 * charge, calls battle.ChallengeBoss and sets raidInProgress. That flag blocks further challenges
 * until Battle.RaidResultEvent arrives. Quota changes, raid results and RAID_REWARD_ACK packets
 * all redraw through updateItemList, while Update polls for a waiting ranking reward.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.UI.Extensions;
using GameStruct;
using FreeNet;

namespace TordeTec
{
    public class UIContentsRaid : MonoBehaviour
    {
        public TextMeshProUGUI title;
        
        public TextMeshProUGUI currentDamage;
        public TextMeshProUGUI maxDamage;

        public TextMeshProUGUI leftQuota;
        public TextMeshProUGUI quotaDesc;
        

        public Button btnChallengeReward;
        public Button btnGetRankingReward;
        public Button btnChallenge;

        public Battle battle;
        public GameObject challengeRewardPopup;
        public GameObject rankingRewardPopup;

        public GameObject rankingRewardNotification;

        public Image locked;
        public TextMeshProUGUI openCondition;

        public Button assistOptBtn;
        public GameObject popupAssistOpt;

        /// <summary>
        /// Set when a challenge starts and cleared only by updateRaidResult, so further taps during
        /// the battle do nothing.
        /// </summary>
        public bool raidInProgress;

		#region Unity Methods

		void Awake()
        {
            // All three sources lead back to updateItemList, either directly or through
            // updateRaidResult.
            ProcessPacket.RecvSuccessPacketEvent += processPacket;
            Player.RaidQuotaChangedEvent += updateItemList;
            Battle.RaidResultEvent += updateRaidResult;

            btnChallengeReward.onClick.AddListener(() =>
			{
				showChallengeReward();
				SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
			});
			btnGetRankingReward.onClick.AddListener(() =>
			{
				getRankingReward();
				SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
			});
			btnChallenge.onClick.AddListener(() =>
			{
				challenge();
				SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
			});

            assistOptBtn.onClick.AddListener(() =>
            {
                popupAssistOpt.gameObject.SetActive(true);
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
            });

            title.text = SingletonObject<DataText>.Instance.GetText("NAME_RAID_BOSS");
            btnGetRankingReward.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = SingletonObject<DataText>.Instance.GetText("TEXT_RANKING_REWARD");
            btnChallenge.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = SingletonObject<DataText>.Instance.GetText("TEXT_BOSS_CHALLENGE");
            raidInProgress = false;
        }

		void OnEnable()
		{
			updateItemList();
		}

		#endregion

		/// <summary>
		/// The damage and reward arguments are not used. The panel rereads everything from storage,
		/// then allows a new challenge.
		/// </summary>
		void updateRaidResult(double damage, long rewardDiamond)
        {
            updateItemList();
            raidInProgress = false;
        }

        /// <summary>
        /// Only RAID_REWARD_ACK triggers a redraw; other protocols on the shared event are ignored
        /// here.
        /// </summary>
        void processPacket(PROTOCOL protocol, CPacket msg)
        {
            if (protocol == PROTOCOL.RAID_REWARD_ACK)
            {
                updateItemList();
            }
        }

        private void challenge()
        {
            if (raidInProgress)
                return;

            // Raid challenges start only while the current battle is LEAGUE or LEAGUE_USER; any
            // other battle type gets a notice instead.
            BattleContentsType battleContensType = SingletonObject<Battle>.Instance.BattleContentsType;
            if(BattleContentsType.LEAGUE != battleContensType && 
                BattleContentsType.LEAGUE_USER != battleContensType)
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_CANNOT_USE_CONTENTS_DURING_BATTLE_CHALLENGE"));
                return;
            }

            var prop = SingletonObject<Player>.Instance.Storage.GetContentQuota(ContentQuotaType.RAID);
            if (prop == null || prop.Value < 1)
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_NOT_ENOUGH_CONTENTQUOTA"));
                return;
            }

            // One charge is spent on the client before the battle starts, and the charging time is
            // kept.
            SingletonObject<Player>.Instance.Storage.UpdateContentQuota(ContentQuotaType.RAID, 1, prop.ChargingTime, prop.Value - 1);
            SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.RAID_FREE_QUOTA_REMAINED);
			SingletonObject<ClientLogging>.Instance.Send(string.Format("UQ, RDE, cur:{0}",prop.Value), 18, (int)ContentQuotaType.RAID, 1, prop.Value);

			// Raid data id 1 supplies the battle start id passed to ChallengeBoss.
			RaidData raidData = SingletonObject<DataGame>.Instance.CommonData.GetRaidData(1);
			battle.ChallengeBoss(BattleContentsType.RAID, raidData.BattleStartId);
            raidInProgress = true;
        }

		private void showChallengeReward()
        {
            challengeRewardPopup.SetActive(true);
        }

        private void getRankingReward()
        {
            rankingRewardPopup.SetActive(true);
        }

        void updateItemList()
        {
            var storage = SingletonObject<Player>.Instance.Storage;
            var commonData = SingletonObject<DataGame>.Instance.CommonData;

            locked.gameObject.SetActive(false);

            // Damage values go through ToDamageString and are placed into the localized templates.
            currentDamage.text = string.Format(SingletonObject<DataText>.Instance.GetTextValue("TEXT_RAID_CURRENT_DAMAGE", storage.RaidRankingProp.CurrentDamage.ToDamageString()));
            maxDamage.text = string.Format(SingletonObject<DataText>.Instance.GetTextValue("TEXT_RAID_MAX_DAMAGE", storage.RaidRankingProp.MaxDamage.ToDamageString()));

            ContentQuotaData raidData = commonData.GetContentQuotaData(ContentQuotaType.RAID, 1);
            ContentQuotaProperty raidProperty = storage.GetContentQuota(ContentQuotaType.RAID, 1);

            // Quota shows the stored value against the configured charge amount, and the reset
            // text uses ChargingHour.
            leftQuota.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_DUEL_LEFT_QUOTA", raidProperty.Value, raidData.ChargingValue);
            quotaDesc.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_DUEL_QUOTA_RESET_DESC", raidData.ChargingHour);
        }

        /// <summary>
        /// Polled every frame, so the reward badge follows ContentsNotification without needing an
        /// event.
        /// </summary>
        private void Update()
        {
            if (SingletonObject<ContentsNotification>.Instance.IsContentsAvailable(NotificationType.RAID_RANKING_REWARD_EXIST))
            {
                rankingRewardNotification.SetActive(true);
            }
            else
            {
                rankingRewardNotification.SetActive(false);
            }          
        }
    } 
}
