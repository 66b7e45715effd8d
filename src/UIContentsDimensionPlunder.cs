/*
 * Runs the Dimension Plunder screen, whose entries each show one of two faces depending on the
 * player's progress in that dimension. Start clones one entry per dimension record under the
 * scroll content, caches the entry widgets, wires three buttons per entry and sets the fixed
 * labels. An entry with no stored plunder level shows a boss challenge. Its button spends one
 * shared NORMAL quota and starts a battle on stage 19001 + index. An entry with a stored level
 * shows a plunder panel whose buttons ask Player to plunder or develop using id index + 1.
 * updateItemList redraws all of this on both Player change events, after Start, and whenever the
 * panel is re-enabled once the entries exist.
 */
using System.Collections.Generic;
using GameStruct;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.UI.Extensions;

namespace TordeTec
{
    public class UIContentsDimensionPlunder : MonoBehaviour
    {
        /// <summary>
        /// Cached widgets of one entry. challengeFrame and plunderFrame are alternative faces, and
        /// the refresh shows only one of them at a time.
        /// </summary>
        private class ItemWiget
        {
            public GameObject obj;
            
            public Image mapIcon;
            public GameObject mapMask;
            
            public GameObject challengeFrame;
            public Image bossImg;
            public TextMeshProUGUI dimensionName;
            public TextMeshProUGUI bossName;
            public Button challengeBtn;

            public GameObject plunderFrame;
            public TextMeshProUGUI dimensionName2;
            public TextMeshProUGUI rewardValue;
            public Button plunderBtn;
            public TextMeshProUGUI quota;
            public GameObject notification;
            public Button developBtn;
            public TextMeshProUGUI cost;

            public GameObject mask;
            public TextMeshProUGUI maskText;
        }

        public Battle battle;
        
        public GameObject scrollObj;
        public GameObject listObj;
        
        /// <summary>
        /// Slot idx matches the idx-th record of GetDimensionPlunderDatas and dimension id idx + 1.
        /// </summary>
        private ItemWiget[] itemList;
        public TextMeshProUGUI leftQuota;

        public Image locked;
        public TextMeshProUGUI openCondition;
        private void Start()
        {
            // Both the quota event and the progress event lead to a full redraw.
            Player.DimensionPlunderQuotaChangedEvent += updateItemList;
            Player.DimensionPlunderChangedEvent += updateItemList;
            
            List<DimensionPlunderData> dataList = SingletonObject<DataGame>.Instance.CommonData.GetDimensionPlunderDatas();
            itemList = new ItemWiget[dataList.Count];
            
            var idx = 0;
            foreach (var data in dataList)
            {
                itemList[idx] = new ItemWiget();
                
                // Unlike the Devils World list, the template is never used as an entry. Every
                // entry is a clone moved under scrollObj with its local layout kept.
                itemList[idx].obj = Instantiate(this.listObj, transform);
                itemList[idx].obj.transform.SetParent(this.scrollObj.transform, false);
                
                GameObject obj = itemList[idx].obj;

                itemList[idx].mapIcon = obj.transform.Find("MapBG").gameObject.GetComponent<Image>();
                itemList[idx].mapMask = obj.transform.Find("MapBG/Mask").gameObject;
                
                itemList[idx].challengeFrame = obj.transform.Find("ChallengeFrame").gameObject;
                itemList[idx].bossImg = obj.transform.Find("ChallengeFrame/BossImg").gameObject.GetComponent<Image>();
                itemList[idx].dimensionName = obj.transform.Find("ChallengeFrame/Name").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[idx].bossName = obj.transform.Find("ChallengeFrame/BossName").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[idx].challengeBtn = obj.transform.Find("ChallengeFrame/Button_Challenge").gameObject.GetComponent<Button>();
                // Each button gets its own copy of idx, because the three lambdas would otherwise
                // all read the shared counter, which has advanced to the list length by the time
                // they run.
                var challengeIdx = idx;
                itemList[idx].challengeBtn.onClick.AddListener(() =>
                {
                    challenge(challengeIdx);
                }); 
                
                itemList[idx].plunderFrame = obj.transform.Find("PlunderFrame").gameObject;
                itemList[idx].dimensionName2 = obj.transform.Find("PlunderFrame/Name").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[idx].rewardValue = obj.transform.Find("PlunderFrame/RewardCount").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[idx].plunderBtn = obj.transform.Find("PlunderFrame/Button_Plunder").gameObject.GetComponent<Button>();
                var plunderIdx = idx;
                itemList[idx].plunderBtn.onClick.AddListener(() =>
                { 
                    plunder(plunderIdx);
                });
                itemList[idx].quota = obj.transform.Find("PlunderFrame/Button_Plunder/LeftQuota").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[idx].notification = obj.transform.Find("PlunderFrame/Button_Plunder/Notify").gameObject;
                
                itemList[idx].developBtn = obj.transform.Find("PlunderFrame/Button_Develop").gameObject.GetComponent<Button>();
                var developIdx = idx;
                // The develop button goes through UIButton, which passes a count to the callback.
                // That count is forwarded unchanged to DevelopDimension.
                itemList[idx].developBtn.GetComponent<UIButton>().SetAction(count =>
                {
                    develop(developIdx, count);
                }, false);
                
                itemList[idx].cost = obj.transform.Find("PlunderFrame/Button_Develop/Cost").gameObject.GetComponent<TextMeshProUGUI>();

                itemList[idx].mask = obj.transform.Find("Mask").gameObject;
                itemList[idx].maskText = obj.transform.Find("Mask/Text").gameObject.GetComponent<TextMeshProUGUI>();
                
                // These labels never change, so they are set once here and not on each refresh.
                itemList[idx].challengeFrame.transform
                    .Find("Guardian").GetComponent<TextMeshProUGUI>().text 
                    = SingletonObject<DataText>.Instance.GetText("TEXT_DIMENSION_GUARDIAN");
                itemList[idx].plunderFrame.transform
                    .Find("PlunderReward").GetComponent<TextMeshProUGUI>().text
                    = SingletonObject<DataText>.Instance.GetText("TEXT_PLUNDER_REWARD");
                itemList[idx].challengeBtn.transform
                    .Find("Text").GetComponent<TextMeshProUGUI>().text
                    = SingletonObject<DataText>.Instance.GetText("TEXT_DUEL_CHALLENGE");
                itemList[idx].plunderBtn.transform
                    .Find("Text").GetComponent<TextMeshProUGUI>().text
                    = SingletonObject<DataText>.Instance.GetText("TEXT_DIMENSION_PLUNDER");
                itemList[idx].developBtn.transform
                    .Find("Text").GetComponent<TextMeshProUGUI>().text
                    = SingletonObject<DataText>.Instance.GetText("TEXT_DIMENSION_DEVELOP");
                
                idx++;
            }
            
            updateItemList();
        }

        /// <summary>
        /// Spends one NORMAL Dimension Plunder quota and starts the boss battle. The value is
        /// checked again here, so a zero or missing quota aborts before anything changes.
        /// </summary>
        private void enter(int stageNo)
        {
            var contentQuotaProperty = SingletonObject<Player>.Instance.Storage.GetContentQuota(ContentQuotaType.DIMENSION_PLUNDER, (int)ContentQuotaKind.NORMAL);
            if (contentQuotaProperty == null || contentQuotaProperty.Value < 1)
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_NOT_ENOUGH_CONTENTQUOTA"));
                return;
            }
            
            // The stored charging time is kept, so only the remaining count drops. For example, 3
            // becomes 2.
            SingletonObject<Player>.Instance.Storage.UpdateContentQuota(ContentQuotaType.DIMENSION_PLUNDER, (int)ContentQuotaKind.NORMAL, contentQuotaProperty.ChargingTime, contentQuotaProperty.Value - 1);
            
            SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.DIMENSION_PLUNDER_CHALLENGE_QUOTA_REMAINED);
                
            // The message and the logged value use the count read before the decrement, so a
            // 3-to-2 entry logs 3.
            SingletonObject<ClientLogging>.Instance.Send($"UQ, PLCE, cur:{contentQuotaProperty.Value}",
                18, (int)ContentQuotaType.DIMENSION_PLUNDER, (int)ContentQuotaKind.NORMAL, contentQuotaProperty.Value);
            
            // The battle starts only after the quota is spent and the notification is updated.
            battle.ChallengeBoss(BattleContentsType.DIMENSION_PLUNDER, stageNo);
        }
        
        
        private void challenge(int index)
        {
            // Entering is refused unless the shared Battle instance's current content type is
            // LEAGUE or LEAGUE_USER.
            if (BattleContentsType.LEAGUE != SingletonObject<Battle>.Instance.BattleContentsType && 
                BattleContentsType.LEAGUE_USER != SingletonObject<Battle>.Instance.BattleContentsType)
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_CANNOT_USE_CONTENTS_DURING_BATTLE_CHALLENGE"));
                return;
            }
            
            var contentQuotaProperty = SingletonObject<Player>.Instance.Storage.GetContentQuota(ContentQuotaType.DIMENSION_PLUNDER, (int)ContentQuotaKind.NORMAL);
            if (contentQuotaProperty == null || contentQuotaProperty.Value < 1) 
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_NOT_ENOUGH_CONTENTQUOTA"));
                return;
            }
            
            // Challenge stages are numbered from 19001, so the entry at index 2 enters stage
            // 19003.
            var stageNo = 19001 + index;
            enter(stageNo);
        }
        
        private void plunder(int index)
        {
            // Plunder and develop use 1-based dimension ids, the same tabIdx values that
            // updateItemList passes to GetDimensionPlunder. Index 0 maps to id 1.
            var stageNo = index + 1;
            SingletonObject<Player>.Instance.PlunderDimensionResources(stageNo);
        }
        
        private void develop(int index, int count)
        {
            var stageNo = index + 1;
            SingletonObject<Player>.Instance.DevelopDimension(stageNo, count);
        }
        
        private void OnEnable()
        {
            // On first activation Unity calls OnEnable before Start, when the entries don't exist
            // yet, so the refresh is skipped until Start builds them.
            if (this.itemList == null) return;
            
            updateItemList();
        }
        
        /// <summary>
        /// Redraws the screen lock, the shared quota line and every entry. Entries are matched to
        /// ids 1, 2, 3… in array order, and the loop stops at the first id with no data.
        /// </summary>
        private void updateItemList()
        {
            CommonData commonData = SingletonObject<DataGame>.Instance.CommonData;
            PropertyStorage storage = SingletonObject<Player>.Instance.Storage;
            
            locked.gameObject.SetActive(false);
            // The server rule gives the league id that unlocks the screen. A best league below it
            // shows the overlay with that league's name and score.
            var unlockConditionLeague = (int)SingletonObject<DataGame>.Instance.CommonData.GetRuleServer("LEAGUE_LIMIT_FOR_DIMENSION_PLUNDER");
            var maxLeagueId = SingletonObject<Player>.Instance.MaxLeagueId;
            if (maxLeagueId < unlockConditionLeague)
            {
                locked.gameObject.SetActive(true);
                openCondition.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_SPECIAL_OPEN_CONDITION",
                    SingletonObject<DataGame>.Instance.GetLeagueName(unlockConditionLeague),
                    SingletonObject<Player>.Instance.GetLeagueScore(unlockConditionLeague));
            }
            else
            {
                locked.gameObject.SetActive(false);
            }

            var contentQuotaData = commonData.GetContentQuotaData(ContentQuotaType.DIMENSION_PLUNDER, (int)ContentQuotaKind.NORMAL);
            var contentQuotaProperty = storage.GetContentQuota(ContentQuotaType.DIMENSION_PLUNDER, (int)ContentQuotaKind.NORMAL);
            // The main line shows the remaining NORMAL quota against its charging value, followed
            // by the reset-hour text in grey.
            leftQuota.text = $"{SingletonObject<DataText>.Instance.GetTextValue("TEXT_DUEL_LEFT_QUOTA", contentQuotaProperty.Value, contentQuotaData.ChargingValue)} <color=#bfbfbf>({SingletonObject<DataText>.Instance.GetTextValue("TEXT_DUEL_QUOTA_RESET_DESC", contentQuotaData.ChargingHour)})</color>";
            
            var tabIdx = 1;
            foreach (var stack in itemList)
            {
                var data = commonData.GetDimensionPlunderData(tabIdx);
                if (data == null) break;

                // A level of -1 means no plunder record exists for this dimension. That selects
                // the challenge face below.
                var level = -1;
                var plunderProperty = storage.GetDimensionPlunder(tabIdx);
                if (plunderProperty != null)
                {
                    level = plunderProperty.Level;
                }

                // Each entry has its own lock mask based on the dimension's OpenLeagueId, separate
                // from the screen-wide overlay.
                if (maxLeagueId < data.OpenLeagueId)
                {
                    stack.mask.SetActive(true);
                    stack.maskText.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_SPECIAL_OPEN_CONDITION",
                        SingletonObject<DataGame>.Instance.GetLeagueName(data.OpenLeagueId),
                        SingletonObject<Player>.Instance.GetLeagueScore(data.OpenLeagueId));
                }
                else
                {
                    stack.mask.SetActive(false);
                }
                
                stack.mapIcon.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_DimensionPlunder", data.IconImg);
                
                // With no stored level, the challenge face shows the boss and hides the map behind
                // its mask. A stored level, even 0, switches to the plunder face.
                if (level < 0)
                {
                    stack.challengeFrame.SetActive(true);
                    stack.plunderFrame.SetActive(false);

                    stack.mapMask.SetActive(true);
                    
                    stack.bossImg.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_Boss", data.BossImg);
                    // The difficulty label uses the 1-based id, so the first dimension shows
                    // difficulty 1.
                    stack.dimensionName.text = $"[{SingletonObject<DataText>.Instance.GetTextValue("TEXT_DIFFICULTY", tabIdx)}] {SingletonObject<DataText>.Instance.GetText(data.NameAlias)}";

                    var bossData = commonData.GetCreature(data.BossId);
                    // If no creature record matches BossId, the boss name keeps its previous text.
                    if (bossData != null)
                    {
                        stack.bossName.text = SingletonObject<DataText>.Instance.GetText(bossData.NameAlias);
                    }
                }
                else
                {
                    stack.challengeFrame.SetActive(false);
                    stack.plunderFrame.SetActive(true);
                    
                    stack.mapMask.SetActive(false);
                    
                    stack.dimensionName2.text = $"[Lv.{level}] {SingletonObject<DataText>.Instance.GetText(data.NameAlias)}";

                    // The reward grows linearly with level, and the upper bound adds the random
                    // ratio truncated to an integer. With base 100, step 20, level 3 and ratio
                    // 0.5: 100 + 60 = 160, and 160 + 80 = 240, so the text reads "160 ~ 240".
                    var reward = data.BaseReward + data.LevelUpReward * level;
                    var maxReward = reward + (int)(reward * data.RandomRewardRatio);
                    stack.rewardValue.text = $"{reward} ~ {maxReward}";

                    // Each dimension has its own resource quota, keyed by its 1-based id. It is
                    // separate from the shared NORMAL quota.
                    var plunderContentQuotaData = commonData.GetContentQuotaData(ContentQuotaType.DIMENSION_PLUNDER_RESOURCE, tabIdx);
                    var plunderContentQuotaProperty = storage.GetContentQuota(ContentQuotaType.DIMENSION_PLUNDER_RESOURCE, tabIdx);
                    stack.quota.text = $"{plunderContentQuotaProperty.Value}/{plunderContentQuotaData.ChargingValue}";
                    
                    // The notify badge appears only while at least one plunder remains.
                    if (0 < plunderContentQuotaProperty.Value)
                    {
                        stack.notification.SetActive(true);
                    }
                    else
                    {
                        stack.notification.SetActive(false);
                    }
                    
                    // At or above MaxLevel the develop button is disabled and shows MAX instead of
                    // a price.
                    if (data.MaxLevel <= level)
                    {
                        stack.developBtn.interactable = false;
                        stack.cost.text = "MAX";
                    }
                    else
                    {
                        stack.developBtn.interactable = true;
                        
                        // The cost also grows linearly. With base 1000, step 500 and level 2, it
                        // is 2000.
                        var cost = data.BaseCost + data.LevelUpCost * level;
                        stack.cost.text = cost.ToMoneyString();
                    }
                }
                tabIdx++;
            }
        }
    }
}
