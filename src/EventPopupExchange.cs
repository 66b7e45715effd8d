/*
 * Drives the event shop panel. Awake turns each object in objList into a widget by finding its
 * child icon, text and button nodes, and binds each purchase button to the shop entry at the same
 * position in the EVENT shop list. Widgets and shop entries are matched purely by index, so the
 * shop list must have at least as many entries as there are item widgets. initItemList sets the
 * full look of every row once, while updateItemList, run after Awake, on enable and after each
 * purchase, only refreshes quota text and button state for rows rewarding event quest items or
 * stones.
 */
namespace TordeTec
{
    using UnityEngine;
    using UnityEngine.UI;
    using UnityEngine.UI.Extensions;
    using TMPro;
    using GameStruct;

    public class EventPopupExchange : MonoBehaviour
    {
        /// <summary>
        /// Row objects from the scene; each must contain the IconFrame/Icon, Desc and
        /// Button_Purchase child paths looked up in Awake.
        /// </summary>
        public GameObject[] objList;

        AdsItemWiget[] adsList;
        ItemWiget[] itemList;

        /// <summary>
        /// Widget for an ad-reward row, built only for the first adsMax objects in objList.
        /// </summary>
        class AdsItemWiget
        {
            public Image            itemIcon;
            public TextMeshProUGUI  desc;
            public Button           showBtn;
            public TextMeshProUGUI  showingText;
            public TextMeshProUGUI  remained;
        }

        /// <summary>
        /// Widget for a purchasable shop row, holding the nodes found under one objList entry.
        /// </summary>
        class ItemWiget
        {
            public Image            itemIcon;
            public TextMeshProUGUI  desc;
            public Button           purchaseBtn;
            public TextMeshProUGUI  purchaseText;

            public TextMeshProUGUI  purchasePrice;
            public Image            purchasePriceIcon;
        }


        void Awake()
        {

            Player.AdsRewardChangedEvent    += new Player.AdsRewardChangedHandler(updateAdsItem);

            var items = SingletonObject<DataGame>.Instance.CommonData.GetShopDatas(ShopType.EVENT);


            // With adsMax at 0, every object in objList becomes a shop item widget and adsList is
            // empty.
            int adsMax = 0;

            int itemMax = objList.Length - adsMax;


            adsList     = new AdsItemWiget[adsMax];
            itemList    = new ItemWiget[itemMax];


            int index = 0;
            int itemIndex = 0;

            foreach (GameObject obj in objList)
            {
                if(index < adsMax)
                {                
                    adsList[index] = new AdsItemWiget();
                    adsList[index].itemIcon = obj.transform.Find("IconFrame/Icon").gameObject.GetComponent<Image>();
                    adsList[index].desc = obj.transform.Find("Desc").gameObject.GetComponent<TextMeshProUGUI>();
                    adsList[index].showBtn = obj.transform.Find("Button_Purchase").gameObject.GetComponent<Button>();
                    adsList[index].showingText = obj.transform.Find("Button_Purchase/Text_Name").gameObject.GetComponent<TextMeshProUGUI>();
                    adsList[index].remained = obj.transform.Find("Button_Purchase/Text_Value").gameObject.GetComponent<TextMeshProUGUI>();

                    // Copies the loop counter so each listener keeps its own row rather than the
                    // final value of index.
                    int row = index;
                    adsList[index].showBtn.onClick.AddListener(() => { getAdsReward(row); SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON"); });
                }
                else
                {
                    itemList[itemIndex] = new ItemWiget();
                    itemList[itemIndex].itemIcon        = obj.transform.Find("IconFrame/Icon").gameObject.GetComponent<Image>();
                    itemList[itemIndex].desc            = obj.transform.Find("Desc").gameObject.GetComponent<TextMeshProUGUI>();
                    itemList[itemIndex].purchaseBtn     = obj.transform.Find("Button_Purchase").gameObject.GetComponent<Button>();
                    itemList[itemIndex].purchaseText    = obj.transform.Find("Button_Purchase/Text_Name").gameObject.GetComponent<TextMeshProUGUI>();
                    itemList[itemIndex].purchasePrice   = obj.transform.Find("Button_Purchase/Text_Value").gameObject.GetComponent<TextMeshProUGUI>(); 
                    itemList[itemIndex].purchasePriceIcon   = obj.transform.Find("Button_Purchase/Icon").gameObject.GetComponent<Image>(); ;

                    
                    // The shop id is copied into a local per row so each button buys the entry it
                    // was built for.
                    var shopData    = items[itemIndex];
                    int shopId      = shopData.DataId;
                    itemList[itemIndex].purchaseBtn.onClick.AddListener(() => { Purchase(shopId); SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON"); });
                    itemIndex++;
                }

                index++;


            }



            // Order matters: the static look of each row must exist before updateItemList adjusts
            // quota text and buttons.
            initItemList();
            updateAdsItem();
            updateItemList();
        }

        void OnEnable() 
        {
            // Skips the refresh if Awake has not built the widget arrays.
            if(adsList == null || itemList == null)
            {
                return;
            }
            updateAdsItem();
            updateItemList();
        }
 

        void Purchase(int shopIdInt)
        {
            // The list is refreshed right after the call so quota text and button state follow
            // whatever the purchase changed.
            SingletonObject<Player>.Instance.BuyShopItem(ShopType.EVENT, shopIdInt);

            updateItemList();
        }


        void getAdsReward(int index)
        {
        }

        void initItemList()
        {
            CommonData              commonData  = SingletonObject<DataGame>.Instance.CommonData;
            GameStruct.PropertyStorage      data    = SingletonObject<Player>.Instance.Storage;

            int index = 0;



            index = 0;
            var items = SingletonObject<DataGame>.Instance.CommonData.GetShopDatas(ShopType.EVENT);
            // Walks widgets and shop entries in step by index, fetching the shop list again in the
            // same order used in Awake.
            foreach (ItemWiget wiget in itemList)
            {
                GameStruct.ShopData shopData = items[index];

                // Box rewards show only their plain name; no icon, quota text or button change is
                // applied to those rows here.
                if(ItemType.DISPOSABLE_BOX == shopData.Reward.ItemType)
                {
                    wiget.desc.text = SingletonObject<DataText>.Instance.GetText(shopData.NameAlias);
                }
                else
                if(ItemType.EVENT_QUEST == shopData.Reward.ItemType
                || ItemType.STONE == shopData.Reward.ItemType
                )
                {
                    wiget.purchaseBtn.interactable = true;

                    wiget.itemIcon.sprite = SingletonObject<DataGame>.Instance.GetItemIconSprite(shopData.Reward.ItemType, shopData.Reward.DataId);
                    // For quota-limited items the description is formatted with the reward value,
                    // the current quota value and ChargingValue, and the button is disabled when
                    // no quota is left; e.g. a current value of 0 against a ChargingValue of 3
                    // disables it. A missing player quota record counts as 0.
                    if(ContentQuotaType.NONE != shopData.ContentQuotaType)
                    {
                        var quotaData       = commonData.GetContentQuotaData(shopData.ContentQuotaType, (int)shopData.ContentQuotaSubType);
                        int curValue = 0;
                        ContentQuotaProperty temp = data.GetContentQuota(shopData.ContentQuotaType, (int)shopData.ContentQuotaSubType);
                        if(temp != null)
                        {
                            curValue = temp.Value;
                        }
                    
                        wiget.desc.text = SingletonObject<DataText>.Instance.GetTextValue(shopData.NameAlias, shopData.Reward.Value, curValue, quotaData.ChargingValue);

                        if(curValue < 1)
                        {
                            wiget.purchaseBtn.interactable = false;
                        }
                    }
                    else
                    {
                        wiget.desc.text = SingletonObject<DataText>.Instance.GetTextValue(shopData.NameAlias, shopData.Reward.Value);
                    }
                }
                else
                {
                    wiget.desc.text = SingletonObject<DataText>.Instance.GetTextValue(shopData.NameAlias, shopData.Reward.Value);
                }

                

                // Price label, amount and price icon are set for every row whatever its reward
                // type.
                wiget.purchaseText.text = SingletonObject<DataText>.Instance.GetText("TEXT_PURCHASE");
                wiget.purchasePrice.text = shopData.PriceValue.ToMoneyString();
                wiget.purchasePriceIcon.sprite = SingletonObject<DataGame>.Instance.GetItemIconSprite(shopData.PriceType, shopData.PriceDataId);

                index++;
            }
        }

        void updateAdsItem()
        {
        }

        void updateItemList()
        {
            CommonData              commonData  = SingletonObject<DataGame>.Instance.CommonData;
            GameStruct.PropertyStorage      data        = SingletonObject<Player>.Instance.Storage;

            int index = 0;

            var items = SingletonObject<DataGame>.Instance.CommonData.GetShopDatas(ShopType.EVENT);
            // Refreshes only EVENT_QUEST and STONE rows; other rows keep what initItemList set.
            foreach (ItemWiget wiget in itemList)
            {
                GameStruct.ShopData sdata = items[index];

                if(ItemType.EVENT_QUEST == sdata.Reward.ItemType
                || ItemType.STONE == sdata.Reward.ItemType
                )
                {
                    // Enabled first and disabled again below when the quota value is under 1, so a
                    // row whose quota has recovered becomes buyable again.
                    wiget.purchaseBtn.interactable = true;
                 
                    if(ContentQuotaType.NONE != sdata.ContentQuotaType)
                    {
                        var quotaData   = commonData.GetContentQuotaData(sdata.ContentQuotaType, (int)sdata.ContentQuotaSubType);
                        int curValue = 0;
                        ContentQuotaProperty temp = data.GetContentQuota(sdata.ContentQuotaType, (int)sdata.ContentQuotaSubType);
                        if(temp != null)
                        {
                            curValue = temp.Value;
                        }
                    
                        wiget.desc.text = SingletonObject<DataText>.Instance.GetTextValue(sdata.NameAlias, sdata.Reward.Value, curValue, quotaData.ChargingValue);


                        if(curValue < 1)
                        {
                            wiget.purchaseBtn.interactable = false;
                        }
                    }
                }

                index++;
            }
        }
    }
}
