/*
 * Builds and refreshes the assist-option popup, a paged grid of option slots that can each be
 * locked or unlocked, plus a summon button that draws new options. Start wires every button,
 * subscribes to static Player events and then draws the stored page, while OnDestroy removes those
 * subscriptions. Slot clicks, page changes, player events and a confirm popup for higher-grade
 * draws all end in updateItemList, which redraws every slot of currentPage from storage and
 * reprices the summon button. Update polls the owned count of one grocery item and rewrites its
 * label only when the count changes.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using GameStruct;

namespace TordeTec
{
    public class AssistOptionPopup : PopupBase
    {

        #region 하이어라키에 등록된 오브젝트
        /// <summary>
        /// Slot roots from the hierarchy; each one needs an Image and Button on itself and children
        /// named OptionName, Lock and Unlock, which Start looks up.
        /// </summary>
        public GameObject[] objList;
        /// <summary>
        /// Built in Start from objList, so it stays null until Start has run; OnEnable checks this.
        /// </summary>
        private ItemWiget[] itemList;

        public TextMeshProUGUI leftItemCount;
        public TextMeshProUGUI currentAssistCount;

        /// <summary>
        /// The array position of each button is the page number it selects.
        /// </summary>
        public Button[] pageBtns;
        /// <summary>
        /// Page shown and edited; storage lookups and lock updates all use it.
        /// </summary>
        private int currentPage;

        public Button summonBtn;

        public Button btnHelp;
        public GameObject helpPopup;

        public Button exitBtn;

        #endregion
        /// <summary>
        /// Grocery item id whose count Update shows, resolved in Start from a data alias.
        /// </summary>
        private int _itemId;

        private void Start()
        {
            // These are static events, so they must be removed in OnDestroy or a destroyed popup
            // would keep receiving them.
            Player.AssistOptionChangedEvent += updateItemList;
            Player.SpecialReleaseEvent += leagueChanged;
            Player.HigherAssistOptionAcquisitionEvent += checkHigherAssistOptionAcquisition;

            itemList = new ItemWiget[objList.Length];

            #region Item List 초기화
            int cnt = 0;
            foreach (var obj in objList)
            {
                itemList[cnt] = new ItemWiget();
                itemList[cnt].frame = obj.transform.GetComponent<Image>();
                itemList[cnt].lockStateBtn = obj.transform.GetComponent<Button>();
                itemList[cnt].abilityName = obj.transform.Find("OptionName").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[cnt].lockIcon = obj.transform.Find("Lock").gameObject.GetComponent<Image>();
                itemList[cnt].unlockIcon = obj.transform.Find("Unlock").gameObject.GetComponent<Image>();

                // Copies the loop counter so each closure keeps its own slot index instead of
                // sharing cnt, which ends at objList.Length.
                int index = cnt;
                itemList[cnt].lockStateBtn.onClick.AddListener(() => changeLockState(index));

                ++cnt;
            }
            #endregion

            #region Exit Btn
            exitBtn.onClick.AddListener(()=> 
            {
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP");
                Hide();
            });
            #endregion


            #region Summon 버튼 초기화
            // Shop entry 1 of the ASSIST_OPTION type supplies the button label here and the unit
            // price in updateItemList, and is the same shop id SummonAssistOpt draws from.
            ShopData shopData = SingletonObject<DataGame>.Instance.CommonData.GetShopData(GameStruct.ShopType.ASSIST_OPTION, 1);
            summonBtn.transform.Find("Text_Name").gameObject.GetComponent<TextMeshProUGUI>().text = SingletonObject<DataText>.Instance.GetText(shopData.NameAlias);

            // UIButton passes a count, which is forwarded as the number of options to draw.
            summonBtn.GetComponent<UIButton>().SetAction((count) => { SummonAssistOpt(count); });
            #endregion

            #region Help Btn

            btnHelp.onClick.AddListener(() =>
            {
                showHelp();

                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
            });

            #endregion

            #region 페이지 버튼

            int pageCnt = 0;
            foreach (var btn in pageBtns)
            {
                // Same per-closure copy as the slot buttons, so button k always opens page k.
                int page = pageCnt;
                btn.onClick.AddListener(() =>
                {
                    updatePage(page);

                    SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_EQUIP");
                });

                ++pageCnt;
            }

            // Restores the last page saved to the user's properties; it must be a valid index into
            // pageBtns.
            currentPage = SingletonObject<Player>.Instance.UserProperty.AssistOptionPage;
            _itemId = SingletonObject<DataGame>.Instance.CommonData.GetGroceryData("ITEM_BLOOD_SOTNE").Id;
            #endregion

            // updatePage already calls updateItemList, so the list is drawn twice on first show.
            updatePage(currentPage);
            updateItemList();
        }

        private void OnDestroy()
        {
            Player.AssistOptionChangedEvent -= updateItemList;
            Player.SpecialReleaseEvent -= leagueChanged;
            Player.HigherAssistOptionAcquisitionEvent -= checkHigherAssistOptionAcquisition;
        }

        /// <summary>
        /// Unity calls OnEnable before Start on first activation, so itemList is still null then
        /// and Update is skipped; on later re-enables it refreshes the item count at once.
        /// </summary>
        public override void OnEnable()
        {
            if (null != SingletonObject<PopupManager>.Instance)
            {
                SingletonObject<PopupManager>.Instance.AddPopup(this);
            }

            if (null == itemList)
                return;

            Update();
        }

        private void leagueChanged(string text, NotificationType type)
        {
            updateItemList();
        }

        #region Lock/Unlock Opt
        /// <summary>
        /// A Locked value of 0 counts as unlocked, so the click locks it, and any other value
        /// unlocks it; empty slots do nothing.
        /// </summary>
        private void changeLockState(int index)
        {
            AssistOptionProperty assistOption = SingletonObject<Player>.Instance.Storage.GetAssistOptionByIndex(currentPage, index);
            if (null == assistOption)
                return;

            if (0 == assistOption.Locked)
            {
                lockItem(index);
            }
            else
            {
                unlockItem(index);
            }
        }
        

        private void lockItem(int index)
        {
            AssistOptionProperty assistOption = SingletonObject<Player>.Instance.Storage.GetAssistOptionByIndex(currentPage, index);
            if (null == assistOption)
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_ASSIST_OPTION_SLOT_EMPTY"));
                return;
            }

            SingletonObject<Player>.Instance.Storage.UpdateAssistOptionLock(currentPage, index, (byte)ItemLockType.LOCKED);

            updateItemList();
        }

        private void unlockItem(int index)
        {
            AssistOptionProperty assistOption = SingletonObject<Player>.Instance.Storage.GetAssistOptionByIndex(currentPage, index);
            if (null == assistOption)
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_ASSIST_OPTION_SLOT_EMPTY"));
                return;
            }

            SingletonObject<Player>.Instance.Storage.UpdateAssistOptionLock(currentPage, index, (byte)ItemLockType.NONE);

            updateItemList();
        }
        #endregion

        /// <summary>
        /// Saves the page to the player and redraws; index must be within pageBtns, since it is
        /// used directly as an array index.
        /// </summary>
        private void updatePage(int index)
        {
            currentPage = index;

            #region Btn 활성 비활성
            Color color;
            // Resets every page label to white, then marks the selected page in yellow.
            ColorUtility.TryParseHtmlString("#FFFFFF", out color);
            foreach (var btn in pageBtns)
            {
                btn.transform.Find("Text").gameObject.GetComponent<TextMeshProUGUI>().color = color;
            }

            ColorUtility.TryParseHtmlString("#FFF000", out color);
            pageBtns[currentPage].transform.Find("Text").gameObject.GetComponent<TextMeshProUGUI>().color = color;
            #endregion

            SingletonObject<Player>.Instance.UpdateAssistOptionPage(currentPage);

            updateItemList();
        }

        #region Summon
        private void SummonAssistOpt(int count)
        {

            // Shop id 1 matches the ASSIST_OPTION shop entry read in Start and updateItemList.
            int shopID = 1;

            SingletonObject<Player>.Instance.DrawAssistOption(shopID, count);
        }
        #endregion

        #region UI갱신


        /// <summary>
        /// Handles a draw that produced a higher-class option by asking whether to lock that slot;
        /// LEGEND uses a yellow tag and every other class a red one. OK locks the slot on
        /// currentPage and redraws, and both OK and Cancel call ResetContentsLock.
        /// </summary>
        private void checkHigherAssistOptionAcquisition(int dataId, int slotIndex, ItemClass itemClass)
        {
            AssistOptionData assistOptionData = SingletonObject<DataGame>.Instance.CommonData.GetAssistOptionData(dataId);

            string itemClassTextFrom = "";

            if (itemClass == ItemClass.LEGEND)
            {
                itemClassTextFrom = "<color=#eeeb09>[{0}] {1}</color>";
            }
            else
            {
                itemClassTextFrom = "<color=#c6372c>[{0}] {1}</color>";
            }
            string itemClassText = string.Format(itemClassTextFrom, 
                                                 SingletonObject<DataText>.Instance.GetText("TEXT_ITEM_CLASS_" + ((int)itemClass).ToString()), 
                                                 SingletonObject<DataText>.Instance.GetText("TEXT_ABILITY_" + assistOptionData.AbilityType.ToString()));
                                                 

            Popup.ShowOKCancel(Popup.DefaultSize, SingletonObject<DataText>.Instance.GetText("TEXT_HIGHER_ASSIST_OPTION_ACQUISITION_TITLE"),
                                                  SingletonObject<DataText>.Instance.GetTextValue("TEXT_HIGHER_ASSIST_OPTION_ACQUISITION_DESC", itemClassText),
                                                  TextAlignmentOptions.Center,
            () =>
            {
                SingletonObject<Player>.Instance.Storage.UpdateAssistOptionLock(currentPage, slotIndex, (byte)ItemLockType.LOCKED);
                updateItemList();

                SingletonObject<Player>.Instance.ResetContentsLock();
            }, 
            () =>
            {
                SingletonObject<Player>.Instance.ResetContentsLock();
            },
            "TEXT_OK", "TEXT_CANCEL", true);
        }
        /// <summary>
        /// Redraws every slot and prices the summon button at the shop unit price times the number
        /// of unlocked or empty slots among the available ones. Locked slots and slots past the
        /// available count add nothing. For example, a price of 100 with two unlocked options and
        /// one empty slot shows 300.
        /// </summary>
        private void updateItemList()
        {
            CommonData data = SingletonObject<DataGame>.Instance.CommonData;
            PropertyStorage storage = SingletonObject<Player>.Instance.Storage;

            int emptyCnt = 0;
            int cnt = 0;
            int availableCnt = SingletonObject<Player>.Instance.GetAvailableAssistOptionSlotCount();
            foreach (var wiget in itemList)
            {
                //Empty
                if (availableCnt <= cnt)
                {
                    // Slots past the available count show the league that unlocks them, found as
                    // the server rule value times the 1-based slot number; a rule of 5 gives
                    // league 15 for the slot at index 2.
                    int leagueId = (int)data.GetRuleServer("ASSIST_OPTION_UNLOCK_CONDITION") * (cnt+1);

                    wiget.abilityName.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_ASSIST_OPTION_UNLOCK_CONDITION", SingletonObject<DataGame>.Instance.GetLeagueName(leagueId));

                    wiget.lockIcon.gameObject.SetActive(false);
                    wiget.unlockIcon.gameObject.SetActive(false);
                    wiget.lockStateBtn.interactable = false;

                    ++cnt;
                }
                //Set
                else
                {
                    AssistOptionProperty assistOption = storage.GetAssistOptionByIndex(currentPage, cnt);
                    if (null != assistOption)
                    {
                        wiget.lockStateBtn.interactable = true;
                        // The lock icon shows for any positive Locked value, and the unlock icon
                        // only for exactly NONE.
                        wiget.lockIcon.gameObject.SetActive(0 < assistOption.Locked);
                        wiget.unlockIcon.gameObject.SetActive(ItemLockType.NONE == (ItemLockType)assistOption.Locked);


                        ItemGrade grade = (ItemGrade)assistOption.Grade;
                        ItemClass itemClass = SingletonObject<DataGame>.Instance.GetItemClass(grade);
                        string frameName = string.Format("frame_itemframe_00_n_{0}", SingletonObject<DataGame>.Instance.GetItemGradeColorName(grade));

                        wiget.frame.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_Frame", frameName);
                        

                        AssistOptionData assistOptionData = data.GetAssistOptionData(assistOption.DataId);
                        wiget.abilityName.text = string.Format("[{0}] {1} {2}%", SingletonObject<DataText>.Instance.GetText("TEXT_ITEM_CLASS_" + ((int)itemClass).ToString()), SingletonObject<DataText>.Instance.GetText("TEXT_ABILITY_" + assistOptionData.AbilityType.ToString()), assistOption.AbilityValue.ToMoneyString());
                        wiget.abilityName.color = SingletonObject<DataGame>.Instance.GetGradeColor(grade);



                        // Only unlocked options count toward the price, because a draw can only
                        // fill those slots and the empty ones.
                        if (ItemLockType.NONE == (ItemLockType)assistOption.Locked)
                        {
                            ++emptyCnt;
                        }
                    }
                    else
                    {
                        wiget.lockIcon.gameObject.SetActive(false);
                        wiget.unlockIcon.gameObject.SetActive(false);
                        wiget.lockStateBtn.interactable = false;
                        wiget.abilityName.text = "";

                        ++emptyCnt;
                    }

                    ++cnt;
                }
            }


            ShopData shopData = SingletonObject<DataGame>.Instance.CommonData.GetShopData(GameStruct.ShopType.ASSIST_OPTION, 1);
            summonBtn.transform.Find("Text_Value").gameObject.GetComponent<TextMeshProUGUI>().text = (shopData.PriceValue * emptyCnt).ToMoneyString();
        }
        #endregion

        #region Help Btn
        private void showHelp()
        {
            helpPopup.GetComponent<HelpPopup>().SetData("assist_opt");
            helpPopup.SetActive(true);
        }

        #endregion



        #region Update
        /// <summary>
        /// Starts at -1, a value no count takes, so the first Update always writes the label; a
        /// missing item reads as 0.
        /// </summary>
        private long _itemCount = -1;
        private void Update()
        {
            ItemProperty itemProperty = SingletonObject<Player>.Instance.Storage.GetItem((ItemType.GROCERY), _itemId);
            long itemCount = 0;

            if (null != itemProperty)
            {
                itemCount = itemProperty.Count;
            }

            if (_itemCount != itemCount)
            {
                leftItemCount.text = itemCount.ToMoneyString();
                _itemCount = itemCount;
            }
        }
        #endregion

        #region class
        /// <summary>
        /// Holds the components of one slot, which Start gathers from an objList entry.
        /// </summary>
        private class ItemWiget
        {
            public Image frame;
            public TextMeshProUGUI abilityName;
            public Image lockIcon;
            public Image unlockIcon;
            public Button lockStateBtn;
        }
        #endregion
    }
}
