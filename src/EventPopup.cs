/*
 * Tabbed event window: five menu buttons choose which frame is visible, highlight the active tab
 * and set the title from the tab name. menuList and frameList are indexed by MenuType's integer
 * value, so both arrays must follow the enum order. Update polls every frame for the event item
 * count, which is the price item of the first GOODS shop entry, and for four notification badges
 * from ContentsNotification.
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
    /// 이벤트 팝업.
    /// </summary>
    public class EventPopup : PopupBase
    {
        public enum MenuType
        {
            EXCHNAGE,
            PACKAGE,
            QUEST,
            PASS,
            DRAW,
        }

        public GameObject[] menuList;
        public GameObject[] frameList;
        public GameObject[] notificationList;
        /// <summary>
        /// Public, so the tab shown first is the inspector value that Start applies.
        /// </summary>
        public MenuType currentType;

        public Button btnExit;

        public TextMeshProUGUI title;
        public TextMeshProUGUI eventDate;
        public TextMeshProUGUI eventItemName;
        public TextMeshProUGUI eventItemCount;
        public Image eventItemIcon;

        private int eventItemId;

        private void Awake()
        {
            btnExit.onClick.AddListener(() => { Hide(); SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP"); });

            // Iterates the enum from its first to its last member. The copy into type lets each
            // handler keep its own tab.
            for (MenuType index = MenuType.EXCHNAGE; index <= MenuType.DRAW; index++)
            {
                MenuType type = index;
                menuList[(int)index].GetComponent<Button>().onClick.AddListener(() => { ChangeMenu(type); });
            }

            List<ShopData> shopList = SingletonObject<DataGame>.Instance.CommonData.GetShopDatas(ShopType.GOODS);
            eventItemId = shopList[0].PriceDataId;
            GroceryData eventItemData = SingletonObject<DataGame>.Instance.CommonData.GetGroceryData(eventItemId);
            // If no grocery data exists for that item, the name and icon stay as authored.
            if (eventItemData != null)
            {
                eventItemName.text = SingletonObject<DataText>.Instance.GetText(eventItemData.NameAlias);
                eventItemIcon.sprite = SingletonObject<DataGame>.Instance.GetItemIconSprite(ItemType.GROCETY, eventItemData.Id);
            }
        }

        private void Start()
        {
            updateMenu();
            // Badges start hidden, and Update turns them on as contents become available.
            foreach (GameObject obj in notificationList)
                obj.SetActive(false);
        }

        private void updateTitle()
        {
            // The key is built from the enum name, e.g. PASS gives "TEXT_EVENT_PASS".
            title.text = SingletonObject<DataText>.Instance.GetText("TEXT_EVENT_" + currentType.ToString());
            // The date text uses one fixed key for every tab.
            eventDate.text = SingletonObject<DataText>.Instance.GetText("EVENT_EXPIRED_DATE");
        }

        public void ChangeMenu(MenuType type)
        {
            currentType = type;
            updateMenu();
        }

        private void updateMenu()
        {
            Color color;

            // 원상태로 돌리자
            foreach (GameObject obj in menuList)
            {
                // Every tab label is reset to the base color before the current one gets the
                // highlight color.
                ColorUtility.TryParseHtmlString("#FFFFFF", out color);
                obj.transform.Find("Text").gameObject.GetComponent<TextMeshProUGUI>().color = color;
            }
            // Hiding all frames first means only the current tab's frame is left visible.
            foreach (GameObject obj in frameList)
                obj.SetActive(false);

            ColorUtility.TryParseHtmlString("#FFF000", out color);
            menuList[(int)currentType].transform.Find("Text").gameObject.GetComponent<TextMeshProUGUI>().color = color;
            frameList[(int)currentType].SetActive(true);

            updateTitle();
        }

        /// <summary>
        /// Starts at -1, so the first frame writes the count label.
        /// </summary>
        public long prevItemCount = -1;

        private void Update()
        {
            ItemProperty itemProp = SingletonObject<Player>.Instance.Storage.GetItem(ItemType.GROCETY, eventItemId);
            long currentCount = 0;
            if (itemProp != null) currentCount = itemProp.Count;

            if (prevItemCount != currentCount)
            {
                prevItemCount = currentCount;
                eventItemCount.text = currentCount.ToMoneyString();
            }

            // 이벤트 교환
            if (SingletonObject<ContentsNotification>.Instance.IsContentsAvailable(NotificationType.EVENT_ADS_READY))
                notificationList[0].SetActive(true);
            else
                notificationList[0].SetActive(false);

            // 이벤트 패키지
            if (SingletonObject<ContentsNotification>.Instance.IsContentsAvailable(NotificationType.EVENT_DAILY_FREE_PACKAGE))
                notificationList[1].SetActive(true);
            else
                notificationList[1].SetActive(false);

            // 이벤트 퀘스트
            if (SingletonObject<ContentsNotification>.Instance.IsContentsAvailable(NotificationType.ACHIEVEMENT_EVENT_COMPLETED))
                notificationList[2].SetActive(true);
            else
                notificationList[2].SetActive(false);

            // 이벤트 패스
            if (SingletonObject<ContentsNotification>.Instance.IsContentsAvailable(NotificationType.ACHIEVEMENT_EVENT_PASS_COMPLETED))
                notificationList[3].SetActive(true);
            else
                notificationList[3].SetActive(false);
        }
    }
}
