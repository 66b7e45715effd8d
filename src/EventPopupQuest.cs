/*
 * Shows the event-stone achievement list and pays out its rewards. Awake builds one row widget per
 * EVENT_STONE achievement, reusing listObj as the first row and cloning it for the rest, and binds
 * each reward button to its row position. Start collects the achievements into a sort list, then
 * updateItemList reorders them by reward state and writes them into the rows in that order, hiding
 * unused rows. Because rows are refilled after each sort, a reward button reads the achievement id
 * stored on its row at click time, and the list is redrawn after each claim and on later enables.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using GameStruct;

namespace TordeTec
{
    public class EventPopupQuest : MonoBehaviour
    {



        public GameObject listObj;

        ItemWiget[]                                 itemList;

        List<SortInfo>                              sortingAchievementList;


        void Awake()
        {


            // Row count equals the number of EVENT_STONE achievements in data, so each achievement
            // can get its own row.
            int    listSize            = SingletonObject<DataGame>.Instance.CommonData.GetAchievementTypeCount(AchievementType.EVENT_STONE);
            

            itemList                = new ItemWiget[listSize];

            for (int row = 0; row < listSize; row++)
            {
                itemList[row] = new ItemWiget();

                // Row 0 is the template itself; the others are cloned and moved under the
                // template's parent with local layout kept, so they sit in the same list.
                if(0 == row)
                {
                    itemList[row].obj = listObj;
                }
                else
                {
                    itemList[row].obj = Instantiate(listObj, this.transform);
                    itemList[row].obj.transform.SetParent(listObj.transform.parent, false);
                }

                GameObject questObj                 = itemList[row].obj;
                itemList[row].frame                 = questObj;

                itemList[row].level                 = questObj.transform.Find("IconFrame/Level").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[row].name                  = questObj.transform.Find("Name").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[row].slider                = questObj.transform.Find("Slider").gameObject.GetComponent<Slider>();
                itemList[row].repeatCount           = questObj.transform.Find("Slider/Text_Value").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[row].mask                  = questObj.transform.Find("Dim").gameObject;
                itemList[row].completedText         = questObj.transform.Find("Dim/Text").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[row].completedText.text    = SingletonObject<DataText>.Instance.GetText("TEXT_QUEST_FINISHED");
                itemList[row].rewardBtn             = questObj.transform.Find("Button_Reward").gameObject.GetComponent<Button>();
                itemList[row].rewardValue           = questObj.transform.Find("Button_Reward/Text").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[row].rewardIcon            = questObj.transform.Find("Button_Reward/Icon").gameObject.GetComponent<Image>();

                int index = row;
                // The UIButton action passes a count on to getReward together with the row index
                // captured for this row.
                itemList[row].rewardBtn.gameObject.GetComponent<UIButton>().SetAction((count) => { getReward(index, count); }, false);
            }
        }

        void Start()
        {

        
            initSortingList();
            
            updateItemList(); 

        }

        void getReward(int index, int count)
        {
            // Reads the id last written to this row by updateItemList, so the claim goes to the
            // achievement currently shown in that row, not the one first built for it.
            int     id  = itemList[index].achievementId;
            SingletonObject<Player>.Instance.GiveAchievementReward(id, count);

            updateItemList();

            return;
        }

        void OnEnable() 
        {
            // The sort list is built in Start, which Unity runs after the first OnEnable, so the
            // first enable skips refreshing and later enables redraw the list.
            if(sortingAchievementList == null)
            {
                return;
            }
            updateItemList();
        }

        /// <summary>
        /// Pairs an achievement with its last read reward state so the list can be sorted without
        /// reading player records inside the comparer.
        /// </summary>
        class SortInfo
        {
            public GameStruct.AchievementData       data;
            public GameStruct.REWARD_STATE          rewardState;
        }

        class ItemWiget
        {
            public GameObject           obj;


            public GameObject           frame;
            public TextMeshProUGUI      level;
            public TextMeshProUGUI      name;
            public Slider               slider;
            public TextMeshProUGUI      repeatCount;
            public GameObject           mask;
            public TextMeshProUGUI      completedText;

            public Button               rewardBtn;
            public TextMeshProUGUI      rewardValue;
            public Image                rewardIcon;


            /// <summary>
            /// Id of the achievement this row currently shows; rewritten on every refresh.
            /// </summary>
            public int                  achievementId;
            
        }

        void initSortingList()
        {

            sortingAchievementList = new List<SortInfo>();

            var datas = SingletonObject<DataGame>.Instance.CommonData.GetAchievementDatasByType(GameStruct.AchievementType.EVENT_STONE);
            foreach(GameStruct.AchievementData data in datas)
            {
                // Entries are filtered by type again and all start as LOCKED until the player's
                // records are read in updateItemList.
                if(AchievementType.EVENT_STONE == data.Type)
                {                    
                    SortInfo  sortInfo    = new SortInfo();
                    sortInfo.data         = data;
                    sortInfo.rewardState  = REWARD_STATE.LOCKED;
                    sortingAchievementList.Add(sortInfo);
                }
            }

        }

        void updateItemList()
        {
            foreach(SortInfo sortInfo in sortingAchievementList)
            {
                // Only achievements with a player record change state; the others keep their
                // previous state.
                AchievementProperty prop = SingletonObject<Player>.Instance.Storage.GetAchievement(sortInfo.data.Id);
                if(prop != null)
                {
                    sortInfo.rewardState    = (GameStruct.REWARD_STATE)prop.Finished;
                }
            }

            // Orders READY rows first, then LOCKED rows ahead of SUCCESS ones. List.Sort is not
            // stable, so rows the comparer treats as equal may swap places between refreshes.
            sortingAchievementList.Sort(delegate(SortInfo a, SortInfo b)
            {
                if(REWARD_STATE.READY == a.rewardState && REWARD_STATE.READY == b.rewardState)
                {
                    return 0;
                }
                else
                {

                    if(REWARD_STATE.READY == a.rewardState)
                    {
                        return -1;
                    }
                    else
                    if(REWARD_STATE.READY == b.rewardState)
                    {
                        return 1;
                    }
                    else
                    {
                        if(REWARD_STATE.LOCKED == a.rewardState)
                        {
                            if(REWARD_STATE.SUCCESS == b.rewardState)
                            {
                                return -1;
                            }
                            else
                            {
                                return 0;
                            }
                        }
                        else
                        {
                            if(REWARD_STATE.SUCCESS == b.rewardState)
                            {
                                return 0;
                            }
                            else
                            {
                                return 1;
                            }
                        }
                    }
                }
                
            });


            int index = 0;
            foreach(SortInfo sortInfo in sortingAchievementList)
            {
                GameStruct.AchievementData data = sortInfo.data;

                // Defaults used when the player has no record: sub id 1, zero progress and a
                // LOCKED state.
                int subId = 1; 
                int repeatCount = 0;
                GameStruct.REWARD_STATE     state       = GameStruct.REWARD_STATE.LOCKED;

                AchievementProperty prop = SingletonObject<Player>.Instance.Storage.GetAchievement(data.Id);
                if(prop != null)
                {
                    subId        = prop.SubId;
                    repeatCount  = prop.RepeatCount;
                    state        = (GameStruct.REWARD_STATE)prop.Finished;
                }

                // Shows an achievement only when it has no sub id or its sub id matches the
                // player's current one; e.g. with no record, only entries whose SubId is 1 or
                // below 1 are shown. Matching entries fill rows from the top in sorted order.
                if(data.SubId <= 0 || data.SubId == subId)
                {
                    ItemWiget itemWiget = itemList[index];

                    // Level text appears only for BEST_STAGE entries; for any other type the level
                    // label is hidden.
                    if(AchievementType.BEST_STAGE == data.Type)
                    {
                        itemWiget.level.text = "Lv." + subId.ToString();
                    }
                    else
                    {
                        itemWiget.level.gameObject.SetActive(false);
                    }

                    // Progress is the ratio of repeats done to the required count; e.g. 3 of 10
                    // gives a slider value of 0.3.
                    if(0 < repeatCount)
                    {
                        float sliderValue = (float)repeatCount / (float)data.RepeatCount;
                        itemWiget.slider.value = sliderValue;
                    }
                    else
                    {
                        itemWiget.slider.value = 0;
                    }
                    itemWiget.name.text = SingletonObject<DataText>.Instance.GetText(data.NameAlias);
                    itemWiget.repeatCount.text = string.Format("{0}/{1}", repeatCount, data.RepeatCount);

                    itemWiget.rewardIcon.sprite = SingletonObject<DataGame>.Instance.GetItemIconSprite(data.Reward.ItemType, data.Reward.DataId);
                    itemWiget.rewardValue.text = data.Reward.Value.ToMoneyString();

                    // Claimed rewards are dimmed with the finished text and their button disabled;
                    // only READY rows have a pressable button.
                    if(GameStruct.REWARD_STATE.SUCCESS == state)
                    {
                        itemWiget.mask.SetActive(true);
                        itemWiget.rewardBtn.interactable = false;
                    }
                    else
                    if(GameStruct.REWARD_STATE.READY == state)
                    {
                        itemWiget.mask.SetActive(false);
                        itemWiget.rewardBtn.interactable = true;
                    }
                    else
                    {
                        itemWiget.mask.SetActive(false);
                        itemWiget.rewardBtn.interactable = false;
                    }

                    itemWiget.frame.SetActive(true);


                    itemWiget.achievementId = data.Id;
                    index++;
                }
            }

            // Rows beyond the last shown achievement are hidden so entries left from an earlier
            // refresh do not stay visible.
            for (; index < itemList.Length; index++)
            {
                itemList[index].frame.SetActive(false);
            }
        }
    }
}
