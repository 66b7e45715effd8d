/*
 * Builds the dimension tower list in Start, one row per DimensionTowerData. The first row reuses
 * listObj and the rest are clones placed beside it, each filled with boss art, floor name, three
 * rank rewards and a challenge reward. A row's challenge button checks battle type and TOWER
 * quota, spends a charge and starts a boss battle on a stage number derived from the row.
 * challengeInProgress blocks new challenges until Battle.TowerResultEvent. The ranking button
 * sends a request, and its TOWER_RANKING_RES reply opens popupRanking. updateItemList refreshes
 * the lock overlay, the quota text and each row's unlock mask.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

using System.Collections.Generic;
using GameStruct;
using FreeNet;

namespace TordeTec
{
    public class UIContentsTower : MonoBehaviour
    {
        public Battle battle;
        public GameObject listObj;
        /// <summary>
        /// One row per tower entry, in list order. It stays null until Start, and OnEnable checks
        /// for that.
        /// </summary>
        ItemWiget[] itemList;
        public TextMeshProUGUI leftQuota;

        public Image locked;
        public TextMeshProUGUI openCondition;

        public GameObject popupRanking;

        /// <summary>
        /// True from enter until updateTowerResult, so challenge ignores taps in between.
        /// </summary>
        bool challengeInProgress;

        void Start()
        {
            Player.TowerQuotaChangedEvent += updateItemList;
            Battle.TowerResultEvent += updateTowerResult;
            ProcessPacket.RecvSuccessPacketEvent += processPacket;

            List<DimensionTowerData> datas = SingletonObject<DataGame>.Instance.CommonData.GetDimensionTowerDatas();
            // Sized from the tower data count, so the number of rows follows the data table.
            itemList = new ItemWiget[datas.Count];

            int i = 0;

            int rewardUnit = (int)SingletonObject<DataGame>.Instance.CommonData.GetRuleServer("TOWER_REWARD_UNIT");

            foreach (var e in datas)
            {
                itemList[i] = new ItemWiget();

                // The template object becomes row 0 and later rows are clones. Each clone is
                // created under this transform, then SetParent with worldPositionStays false moves
                // it into the template's parent and keeps its local layout.
                if (i == 0)
                {
                    itemList[i].obj = listObj;
                }
                else
                {
                    itemList[i].obj = Instantiate(listObj, transform);
                    itemList[i].obj.transform.SetParent(listObj.transform.parent, false);
                }

                GameObject obj = itemList[i].obj;
                // Every row must contain these named children; the Find paths are relative to the
                // row object.
                itemList[i].bossImage = obj.transform.Find("MonsterImage").gameObject.gameObject.GetComponent<Image>();
                itemList[i].bossName = obj.transform.Find("Title/Text").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[i].rankReward1 = obj.transform.Find("GuildRanking/RankingRewardValue1").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[i].rankReward2 = obj.transform.Find("GuildRanking/RankingRewardValue2").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[i].rankReward3 = obj.transform.Find("GuildRanking/RankingRewardValue3").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[i].challengeRewardText = obj.transform.Find("ChallengeReward/Text").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[i].challengeRewardIcon = obj.transform.Find("ChallengeReward/RewardIcon").gameObject.GetComponent<Image>();
                itemList[i].challengeReward = obj.transform.Find("ChallengeReward/RewardCount").gameObject.GetComponent<TextMeshProUGUI>();

                itemList[i].rankingBtn = obj.transform.Find("GuildRanking/Button_Ranking").gameObject.GetComponent<Button>();
                itemList[i].challengeBtn = obj.transform.Find("Button_Challenge").gameObject.GetComponent<Button>();
                itemList[i].mask = obj.transform.Find("Mask").gameObject;
                itemList[i].maskText = obj.transform.Find("Mask/Text").gameObject.GetComponent<TextMeshProUGUI>();

                // Each listener captures its own copy of the row index; capturing i would give
                // every button the final count.
                int n = i;
                itemList[i].rankingBtn.onClick.AddListener(() => 
                {
                    showRanking(n);
                });
                itemList[i].challengeBtn.onClick.AddListener(() => 
                {
                    challenge(n);
                });


                itemList[i].bossImage.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_Boss", e.BossImg);
                // Floor numbers are one-based, so row 0 shows floor 1.
                itemList[i].bossName.text = string.Format("[ {0} ] {1}", SingletonObject<DataText>.Instance.GetTextValue("TEXT_FLOOR", i + 1), SingletonObject<DataText>.Instance.GetText(e.NameAlias));
                // RankRewardValueList must hold at least three values, one per ranking label.
                itemList[i].rankReward1.text = e.RankRewardValueList[0].ToMoneyString();
                itemList[i].rankReward2.text = e.RankRewardValueList[1].ToMoneyString();
                itemList[i].rankReward3.text = e.RankRewardValueList[2].ToMoneyString();
                itemList[i].challengeRewardText.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_TOWER_REWARD_BY_MONSTER_KILL", rewardUnit);
                itemList[i].challengeRewardIcon.sprite = SingletonObject<DataGame>.Instance.GetItemIconSprite(e.ChallengeReward.ItemType, e.ChallengeReward.DataId);
                itemList[i].challengeReward.text = "x" + e.ChallengeReward.Value.ToMoneyString();

                itemList[i].rankingBtn.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = SingletonObject<DataText>.Instance.GetText("TEXT_MENU_RANK");
                itemList[i].challengeBtn.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = SingletonObject<DataText>.Instance.GetText("TEXT_DUEL_CHALLENGE");
                i++;
            }

            challengeInProgress = false;
            updateItemList();
        }

        private void showRanking(int index)
        {
			// Sends the one-based floor, so row 0 asks for floor 1. The popup opens only when the
			// reply reaches processPacket.
			SendPacket.User.TowerRankingReq((short)(index + 1));
		}

        /// <summary>
        /// Called only from challenge, after its progress and battle-type checks; the quota is
        /// checked again here before spending.
        /// </summary>
        private void enter(int stageNo)
        {
            var prop = SingletonObject<Player>.Instance.Storage.GetContentQuota(ContentQuotaType.TOWER);
            if (prop == null || prop.Value < 1)
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_NOT_ENOUGH_CONTENTQUOTA"));
                return;
            }

            // Spends one charge on the client, e.g. 4 left becomes 3, keeping the charging time,
            // before the battle starts.
            SingletonObject<Player>.Instance.Storage.UpdateContentQuota(ContentQuotaType.TOWER, 1, prop.ChargingTime, prop.Value - 1);
            SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.TOWER_FREE_QUOTA_REMAINED);
			SingletonObject<ClientLogging>.Instance.Send(string.Format("UQ, TWE, cur:{0}", prop.Value), 18, (int)ContentQuotaType.TOWER, 1, prop.Value);

			battle.ChallengeBoss(BattleContentsType.TOWER, stageNo);
            challengeInProgress = true;
        }

        void challenge(int index)
        {
            if (challengeInProgress)
                return;

            BattleContentsType battleContensType = SingletonObject<Battle>.Instance.BattleContentsType;
            if (BattleContentsType.LEAGUE != battleContensType &&
                BattleContentsType.LEAGUE_USER != battleContensType)
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_CANNOT_USE_CONTENTS_DURING_BATTLE_CHALLENGE"));
                return;
            }

            var prop = SingletonObject<Player>.Instance.Storage.GetContentQuota(ContentQuotaType.TOWER);
            if (prop == null || prop.Value < 1)
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_NOT_ENOUGH_CONTENTQUOTA"));
                return;
            }

            // Stage numbers run consecutively from 13001 by row, so row 2 enters stage 13003.
            int stageNo = 13001 + index;
            enter(stageNo);
        }

        /// <summary>
        /// The kill count and reward are not used here. The panel redraws from storage and allows
        /// challenges again.
        /// </summary>
        void updateTowerResult(long killCount, RewardData reward)
        {
            updateItemList();
            challengeInProgress = false;
        }

        void OnEnable()
        {
            if (itemList == null)
                return;

            updateItemList();
        }

        void updateItemList()
        {
            var commonData = SingletonObject<DataGame>.Instance.CommonData;
            var storage = SingletonObject<Player>.Instance.Storage;

            locked.gameObject.SetActive(false);
            // Locked while the player's best league id is below the rule value, and the overlay
            // names the required league and its score.
            int raidUnlockLeagueId = (int)SingletonObject<DataGame>.Instance.CommonData.GetRuleServer("LEAGUE_LIMIT_FOR_TOWER");
            if (SingletonObject<Player>.Instance.MaxLeagueId < raidUnlockLeagueId)
            {
                locked.gameObject.SetActive(true);
                openCondition.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_SPECIAL_OPEN_CONDITION", SingletonObject<DataGame>.Instance.GetLeagueName(raidUnlockLeagueId), SingletonObject<Player>.Instance.GetLeagueScore(raidUnlockLeagueId));
            }
            else
            {
                locked.gameObject.SetActive(false);
            }

            var limitData = commonData.GetContentQuotaData(ContentQuotaType.TOWER, 1);
            var limitProperty = storage.GetContentQuota(ContentQuotaType.TOWER, 1);
            // Joins the quota and the reset description in one label, with the description greyed
            // by a TextMeshPro color tag.
            leftQuota.text = string.Format("{0} <color=#bfbfbf>({1})</color>", SingletonObject<DataText>.Instance.GetTextValue("TEXT_DUEL_LEFT_QUOTA", limitProperty.Value, limitData.ChargingValue), SingletonObject<DataText>.Instance.GetTextValue("TEXT_DUEL_QUOTA_RESET_DESC", limitData.ChargingHour));

            // Rows are matched to tower data by one-based id n, in row order. The first id with no
            // data stops the loop and leaves later masks unchanged.
            int n = 1;
            foreach (var item in itemList)
            {
                DimensionTowerData data = commonData.GetDimensionTowerData(n);
                if (data == null)
                {
                    break;
                }

                // A positive UnlockConditionId names the tower whose best kill count gates this
                // row; otherwise the row is open.
                if (0 < data.UnlockConditionId)
                {
                    int maxFloor = 0;
                    DimensionTowerProperty property = storage.GetDimensionTower(data.UnlockConditionId);
                    if (property != null)
                    {
                        maxFloor = property.MaxKill;
                    }

                    // E.g. a condition value of 10 against a MaxKill of 7 keeps the mask and shows
                    // floor n with 10. A missing property counts as 0 kills.
                    if (data.UnlockConditionValue <= maxFloor)
                    {
                        item.mask.SetActive(false);
                    }
                    else
                    {
                        item.mask.SetActive(true);
                        item.maskText.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_DIMENSION_TOWER_UNLOCK_CONDITION", n, data.UnlockConditionValue);
                    }
                }
                else
                {
                    item.mask.SetActive(false);
                }
                n++;
            }         
        }


        void processPacket(PROTOCOL protocol, CPacket msg)
        {         
            if (protocol == PROTOCOL.TOWER_RANKING_RES)
            {
                var recv = msg.pop_object<TowerRankingResPacket>();

                // A reply without ranking data shows a notice and leaves the popup closed.
                if (recv.Ranking == null)
                {
                    Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_RANKING_REFRESH_SOON"));
                    return;
                }

                popupRanking.GetComponent<TowerRankingPopup>().SetRankingData(recv.RegionId, recv.MyGuildScore, recv.Ranking);
                popupRanking.SetActive(true);
            }
        }

        /// <summary>
        /// Caches one row's looked-up parts, including the row object and its lock mask.
        /// </summary>
        private class ItemWiget
        {
            public GameObject obj;
            public Image bossImage;
            public TextMeshProUGUI bossName;
            public TextMeshProUGUI rankReward1;
            public TextMeshProUGUI rankReward2;
            public TextMeshProUGUI rankReward3;
            public TextMeshProUGUI challengeRewardText;
            public Image challengeRewardIcon;
            public TextMeshProUGUI challengeReward;
            public Button rankingBtn;
            public Button challengeBtn;
            public GameObject mask;
            public TextMeshProUGUI maskText;
        }
    } 
}
