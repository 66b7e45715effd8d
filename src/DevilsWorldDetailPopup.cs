/*
 * Shows the detail screen for one devil boss: its name and art, the player's current and best
 * damage against it, the extra abilities unlocked at damage thresholds, the reward icon and the
 * remaining entry quota. Show must be called with a zero-based index before the buttons are used,
 * because it sets devilId, which the quota text, the reward popup and the entry path all read.
 * Entering spends one quota and starts the boss battle through the Battle reference. The screen
 * hides itself when a devils world battle is announced through BattleChangedEvent.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using GameStruct;

namespace TordeTec
{
    public class DevilsWorldDetailPopup : PopupBase
    {
        private class ItemWiget
        {
            public TextMeshProUGUI damage;
            public TextMeshProUGUI abilityName;
        }

        public TextMeshProUGUI bossName;
        public Image bossImg;
        public TextMeshProUGUI abilityTitle;
        public TextMeshProUGUI rewardTitle;
        public GameObject[] objList;
        ItemWiget[] itemList;
        public TextMeshProUGUI currentDamage;
        public TextMeshProUGUI maxDamage;

        public Image rewardItemIcon;
        public TextMeshProUGUI quotaDesc;
        public TextMeshProUGUI leftQuota;

        public Button btnChallengeReward;

        public GameObject challengeRewardPopup;

        public Button enterBtn;
        public Button exitBtn;

        public Battle battle;

        int devilId = 0;
        /// <summary>
        /// Set once a challenge is started, so repeated clicks cannot spend quota again; Awake and
        /// Show clear it.
        /// </summary>
        bool challengeInProgress = false;

        void Awake()
        {
            // Both events are reached through their type names, so the handlers are removed in
            // OnDestroy to keep them from calling this component after it is destroyed.
            Player.DevilsWorldQuotaChangedEvent += updateQuota;
            Battle.BattleChangedEvent += BattleChanged;

            // Holds one row widget per card in objList, located by the child names Damage and
            // OptionName.
            itemList = new ItemWiget[objList.Length];
            int i = 0;
            foreach (GameObject card in objList)
            {
                itemList[i] = new ItemWiget();
                itemList[i].damage = card.transform.Find("Damage").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[i].abilityName = card.transform.Find("OptionName").gameObject.GetComponent<TextMeshProUGUI>();
                ++i;
            }

            btnChallengeReward.onClick.AddListener(() =>
            {
                showChallengeReward();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
            });

            enterBtn.onClick.AddListener(() =>
            {
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
                enterDevilsWorld();
            });

            exitBtn.onClick.AddListener(() =>
            {
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP");
                Hide(false);
            });

            abilityTitle.text = SingletonObject<DataText>.Instance.GetText("TEXT_DEVIL_ADDITIONAL_ABILITY");
            quotaDesc.text = SingletonObject<DataText>.Instance.GetText("TEXT_DEVILS_WORLD_DESC");
            challengeInProgress = false;
        }

        void OnDestroy()
        {
            Player.DevilsWorldQuotaChangedEvent -= updateQuota;
            Battle.BattleChangedEvent -= BattleChanged;
        }

        void showChallengeReward()
        {
            // The id must be passed before activation, because the reward popup reads it in its
            // OnEnable.
            challengeRewardPopup.GetComponent<DevilChallengeReward>().SetData(devilId);
            challengeRewardPopup.SetActive(true);
        }

        void enterDevilsWorld()
        {
            if (challengeInProgress)
                return;

            // Entry is refused with a notice unless the current battle content is LEAGUE or
            // LEAGUE_USER.
            if (BattleContentsType.LEAGUE != SingletonObject<Battle>.Instance.BattleContentsType && BattleContentsType.LEAGUE_USER != SingletonObject<Battle>.Instance.BattleContentsType)
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_CANNOT_USE_CONTENTS_DURING_BATTLE_CHALLENGE"));
                return;
            }

            var q = SingletonObject<Player>.Instance.Storage.GetContentQuota(ContentQuotaType.DEVIL, devilId);
            // A missing quota record counts as zero, so a player without one cannot enter.
            if (q == null || q.Value < 1)
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_NOT_ENOUGH_CONTENTQUOTA"));
                return;
            }

            // Spends one entry by writing back the value minus one with the same charging time. It
            // then refreshes the free quota notification and logs the spend.
            SingletonObject<Player>.Instance.Storage.UpdateContentQuota(ContentQuotaType.DEVIL, devilId, q.ChargingTime, q.Value - 1);
            SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.DEVILS_WORLD_FREE_QUOTA_REMAINED);
            SingletonObject<ClientLogging>.Instance.Send(string.Format("UQ, DVE, cur:{0}, id:{1}", q.Value, devilId)
                , (int)ContentQuotaType.DEVIL
                , (int)BattleContentsType.DEVILS_WORLD
                , devilId
                , q.Value);

            var list = SingletonObject<DataGame>.Instance.CommonData.GetDevilAbilityData(devilId);

            if (list == null)
                return;

            // The battle to start is taken from the first ability entry of this devil.
            battle.ChallengeBoss(BattleContentsType.DEVILS_WORLD, list[0].BattleId);
            challengeInProgress = true;
        }

        public void Show(int index)
        {
            var cData = SingletonObject<DataGame>.Instance.CommonData;
            var pStorage = SingletonObject<Player>.Instance.Storage;
            // Converts the zero-based index to the one-based devil id; for example, index 2 opens
            // devil 3.
            devilId = index + 1;

            challengeInProgress = false;

            var ability = SingletonObject<DataGame>.Instance.CommonData.GetDevilAbilityData(devilId);
            // With no ability data there is nothing to show, so the popup hides itself.
            if (ability == null)
            {
                Hide(false);
                return;
            }

            bossName.text = SingletonObject<DataText>.Instance.GetText(ability[0].NameAlias);
            bossImg.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_Boss", ability[0].BossImg);

            double damage = 0.0;
            double maxdamage = 0.0;

            // Without a challenge record, both damage values stay 0 and are shown as 0.
            var raid = pStorage.GetDevilChallenge(devilId);
            if (raid != null)
            {
                damage = raid.CurrentDamage;
                maxdamage = raid.MaxDamage;
            }

            currentDamage.text = string.Format(SingletonObject<DataText>.Instance.GetTextValue(
                                  "TEXT_RAID_CURRENT_DAMAGE", damage.ToDamageString()));

            maxDamage.text = string.Format(SingletonObject<DataText>.Instance.GetTextValue(
                                  "TEXT_RAID_MAX_DAMAGE", maxdamage.ToDamageString()));

            int i = 0;
            Color baseColor, textColor;
            ColorUtility.TryParseHtmlString("#FFF400", out textColor);
            ColorUtility.TryParseHtmlString("#BFBFBF", out baseColor);

            // Fills the rows in order, so the devil's ability list is expected to have at most
            // objList.Length entries.
            foreach (var a in ability)
            {
                var c = itemList[i];
                c.damage.text = a.Damage.ToDamageString();

                string t = SingletonObject<DataText>.Instance.GetText("TEXT_ABILITY_" + a.AbilityType.ToString());

                // Additional amplifier and additional expansion abilities get an extra suffix
                // after the ability name.
                if (AbilityFormulaType.ADDITIONAL_AMPLIFIER == a.FormulaType)
                    t += " " + SingletonObject<DataText>.Instance.GetText("TEXT_AMPLIFIER4");
                else if (AbilityFormulaType.ADDITIONAL_EXPANSION == a.FormulaType)
                    t += " " + SingletonObject<DataText>.Instance.GetText("TEXT_AMPLIFIER5");

                c.abilityName.text = string.Format("{0} +{1}%", t, a.AilityValue.ToMoneyString());

                // Thresholds above the best damage get baseColor, and reached thresholds get
                // textColor. For example, with a best damage of 5000, an 8000 row uses baseColor
                // while a 5000 row uses textColor, because an equal value counts as reached.
                if (maxdamage < a.Damage)
                    c.abilityName.color = baseColor;
                else
                    c.abilityName.color = textColor;
                ++i;
            }

            // The icon comes from the first reward tier; if there are no rewards, the previous
            // sprite stays.
            var reward = cData.GetDevilChallengeRewards(devilId);
            if (reward != null)
                rewardItemIcon.sprite = SingletonObject<DataGame>.Instance.GetItemIconSprite(reward[0].Reward.ItemType, reward[0].Reward.DataId);

            updateQuota();
        }

        /// <summary>
        /// Shows the stored quota against the charging value from game data, using 0 for either one
        /// if it is missing. It also runs on each quota change event.
        /// </summary>
        void updateQuota()
        {
            var data = SingletonObject<DataGame>.Instance.CommonData.GetContentQuotaData(ContentQuotaType.DEVIL, devilId);
            var q = SingletonObject<Player>.Instance.Storage.GetContentQuota(ContentQuotaType.DEVIL, devilId);

            leftQuota.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_DUNGEON_LEFT_QUOTA",
                                q != null ? q.Value : 0, data != null ? data.ChargingValue : 0);
        }

        void BattleChanged(BattleContentsType type)
        {
            // Only a devils world battle closes the popup; other battle changes leave it open.
            if (BattleContentsType.DEVILS_WORLD == type)
                Hide(false);
        }
    }
}
