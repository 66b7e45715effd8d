/*
 * Event shop panel that lists GOODS shop entries, each bought with the event item, and shows how
 * many of that item the player holds. Awake binds the objList1 rows to GOODS shop data by position
 * and wires their purchase buttons to BuyShopItem. The objList2 package rows are only located and
 * their buttons disabled. updateItemList fills the row texts from shop data and runs again on each
 * OnEnable. Update polls the item count every frame and rewrites the label only when the count
 * changes.
 */
using GameStruct;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace TordeTec
{
    /// <summary>
    /// 이벤트 아이템 팝업.
    /// </summary>
    public class EventItemPopup : MonoBehaviour
    {
        class GoodsItemWiget
        {
            public TextMeshProUGUI desc;
            public Button purchaseBtn;
            public TextMeshProUGUI purchaseText;
            public TextMeshProUGUI purchasePrice;
        }

        public GameObject[] objList1;
        GoodsItemWiget[] goodsItemList;

        class PackageItemWiget
        {
            public TextMeshProUGUI desc;
            public Button purchaseBtn;
            public TextMeshProUGUI purchaseText;
            public TextMeshProUGUI purchasePrice;
            public string productId;
        }

        public GameObject[] objList2;
        PackageItemWiget[] packageItemList;

        public TextMeshProUGUI titleText;
        public TextMeshProUGUI eventItemText;
        public TextMeshProUGUI eventItemCount;
        public Image eventItemIcon;
        public Button btnExit;

        private void Awake()
        {
            btnExit.onClick.AddListener(() => { Hide(); SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP"); });

            // 상품 아이템
            goodsItemList = new GoodsItemWiget[objList1.Length];
            packageItemList = new PackageItemWiget[objList2.Length];
            int index = 0;
            // Row i is bound to GOODS entry i, so this list must be at least as long as objList1.
            List<ShopData> dataList = SingletonObject<DataGame>.Instance.CommonData.GetShopDatas(ShopType.GOODS);
            foreach (GameObject obj in objList1)
            {
                goodsItemList[index] = new GoodsItemWiget();
                goodsItemList[index].desc = obj.transform.Find("Desc").gameObject.GetComponent<TextMeshProUGUI>();
                goodsItemList[index].purchaseBtn = obj.transform.Find("Button_Purchase").gameObject.GetComponent<Button>();
                goodsItemList[index].purchaseText = obj.transform.Find("Button_Purchase/Text_Name").gameObject.GetComponent<TextMeshProUGUI>();
                goodsItemList[index].purchasePrice = obj.transform.Find("Button_Purchase/Text_Value").gameObject.GetComponent<TextMeshProUGUI>();

                ShopData tempData = dataList[index];
                // Copied into a loop local so each button's handler keeps its own shop id.
                int shopId = tempData.DataId;
                goodsItemList[index].purchaseBtn.onClick.AddListener(() => { PurchaseItem(shopId); SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON"); });
                index++;
            }

            // 패키지 아이템
            index = 0;
            foreach (GameObject obj in objList2)
            {
                packageItemList[index] = new PackageItemWiget();
                packageItemList[index].desc = obj.transform.Find("Desc").gameObject.GetComponent<TextMeshProUGUI>();
                packageItemList[index].purchaseBtn = obj.transform.Find("Button_Purchase").gameObject.GetComponent<Button>();
                packageItemList[index].purchaseText = obj.transform.Find("Button_Purchase/Text_Name").gameObject.GetComponent<TextMeshProUGUI>();
                packageItemList[index].purchasePrice = obj.transform.Find("Button_Purchase/Text_Value").gameObject.GetComponent<TextMeshProUGUI>();
                // Package rows get their texts looked up but no handler, and their buttons stay
                // disabled.
                packageItemList[index].purchaseBtn.interactable = false;
                index++;
            }

            titleText.text = SingletonObject<DataText>.Instance.GetText("TEXT_EVENT_TITLE");
            eventItemText.text = SingletonObject<DataText>.Instance.GetText("NAME_EVENT_ITEM");

            updateItemList();
        }

        private void Hide()
        {
            this.gameObject.SetActive(false);
        }

        private void PurchaseItem(int shopId)
        {
            SingletonObject<Player>.Instance.BuyShopItem(ShopType.GOODS, shopId);
        }

        private void OnEnable()
        {
            UISoundFeedback.NotifyPopupOpened(transform);

            // Skips the refresh when the rows have not been built yet.
            if (goodsItemList == null)
                return;
            updateItemList();
        }

        private void updateItemList()
        {
            CommonData cd = SingletonObject<DataGame>.Instance.CommonData;

            int index = 0;
            List<ShopData> dataList = cd.GetShopDatas(ShopType.GOODS);
            foreach (GoodsItemWiget widget in goodsItemList)
            {
                ShopData data = dataList[index];
                // The name text is used as a format with the reward amount filled in.
                widget.desc.text = SingletonObject<DataText>.Instance.GetTextValue(data.NameAlias, data.Reward.Value);
                widget.purchaseText.text = SingletonObject<DataText>.Instance.GetText("TEXT_PURCHASE");
                widget.purchasePrice.text = data.PriceValue.ToMoneyString();
                index++;
            }

            // Called directly so the item count label is current on opening instead of waiting for
            // the next frame.
            Update();
        }

        /// <summary>
        /// Starts at -1, so the first check differs from any count of zero or more and writes the
        /// label.
        /// </summary>
        public long prevItemCount = -1;

        private void Update()
        {
            // 이벤트 아이템
            int itemId = SingletonObject<DataGame>.Instance.CommonData.GetShopDatas(ShopType.GOODS)[0].PriceDataId;
            ItemProperty itemProp = SingletonObject<Player>.Instance.Storage.GetItem(ItemType.GROCETY, itemId);
            long currentCount = 0;
            if (itemProp != null) currentCount = itemProp.Count;

            if (prevItemCount != currentCount)
            {
                prevItemCount = currentCount;
                eventItemCount.text = currentCount.ToMoneyString();
            }
        }
    }
}
