/*
 * Shows a notice popup with a row of menu tabs and one detail text area. Awake binds each tab to
 * ChangeMenu and loads two detail strings indexed by MenuType. Choosing a tab recolours the tabs
 * so only the active one is white, then swaps the detail text. The UPDATE tab does not switch
 * content; it opens an external page instead.
 */
using GameStruct;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    public class NoticePopup : PopupBase
    {
        #region Fields and Properties

        /// <summary>
        /// The enum values double as indexes into menuList and detailText, so their order must
        /// match the order of those arrays.
        /// </summary>
        public enum MenuType
        {
            PRECAUTIONS,
            DIMENSION,
            UPDATE
        }

        /// <summary>
        /// Needs one entry per MenuType, each with a child named "Text" and a Button component.
        /// </summary>
        public GameObject[] menuList;

        public MenuType currentType;

        public GameObject[] notificationList;


        //세부 내역
        public TextMeshProUGUI detail;

        //나가기 버튼
        public Button btnExit;

        /// <summary>
        /// Holds only two entries, for PRECAUTIONS and DIMENSION; UPDATE never reaches
        /// updateItemList through ChangeMenu.
        /// </summary>
        string[] detailText;

        #endregion

        #region Unity Methods

        void Awake()
        {
            //나가기 버튼
            btnExit.onClick.AddListener(()=>
            {
                Hide();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP");
            });

            //메뉴 버튼
            for(MenuType t = MenuType.PRECAUTIONS; t <= MenuType.UPDATE; t++)
            {
                // Copies the loop variable so each listener keeps its own tab value instead of
                // sharing the loop's final value.
                MenuType tempT = t;
                menuList[(int)t].GetComponent<Button>().onClick.AddListener(()=>
                {
                    ChangeMenu(tempT);
                    SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
                });
            }

            // Every notification object starts hidden; nothing else in this class turns them back
            // on.
            foreach (var notify in notificationList)
            {
                notify.SetActive(false);
            }

            detailText = new string[2];
            detailText[0] = SingletonObject<DataText>.Instance.GetText("TEXT_NOTICE_PRECAUTIONS_DETAIL");
            detailText[1] = SingletonObject<DataText>.Instance.GetText("TEXT_NOTICE_DIMENSION_HELP");
        }

        /// <summary>
        /// Runs after Awake has filled detailText, so the initial currentType can be looked up; it
        /// sets the text without recolouring the tabs.
        /// </summary>
        void Start()
        {
            updateItemList(currentType);
        }

        #endregion

        #region Event Handlers

        public void ChangeMenu(MenuType type)
        {
            // Returns before currentType changes, so the previously shown tab and text stay as
            // they were.
            if( MenuType.UPDATE == type )
            {
                Application.OpenURL("https://invite.example/community");
                return;
            }

            currentType = type;

            updateMenu();
        }

        #endregion

        #region Methods
        void updateMenu()
        {
            //메뉴 (업데이트 사항) 에 대한 UI 적용
            Color color;
            // All tabs are first dimmed to grey, then the active one is set to white, so exactly
            // one tab is highlighted.
            ColorUtility.TryParseHtmlString("#BFBFBF", out color);
            foreach (GameObject menu in menuList)
            {
                menu.transform.Find("Text").gameObject.GetComponent<TextMeshProUGUI>().color = color;
            }
            ColorUtility.TryParseHtmlString("#FFFFFF", out color);
            menuList[(int)currentType].transform.Find("Text").gameObject.GetComponent<TextMeshProUGUI>().color = color;

            updateItemList(currentType);
        }

        void updateItemList(MenuType type)
        {
            // Maps the tab to its text by enum index, for example DIMENSION (1) selects the
            // dimension help string.
            detail.text = detailText[(int)type];
        }

        #endregion
    }
}
