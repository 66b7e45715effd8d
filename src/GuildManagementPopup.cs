/*
 * A guild management popup with four tabs, where each menu button shows one content panel and
 * highlights its label. Awake wires the buttons, sets the menu labels from numbered text keys and
 * fetches the panel components by position. Start then opens the tab held in currentType. Update
 * shows or hides the admission badge every frame, and the popup closes after any of three server
 * responses.
 */
using System;
using FreeNet;
using GameStruct;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    public class GuildManagementPopup : PopupBase
    {
        /// <summary>
        /// The values are used directly as indexes into menuList, contentsList and the panel
        /// lookups, so the arrays must follow this order.
        /// </summary>
        public enum MenuType
        {
            MODIFY_GUILD_INFO = 0,
            ACCEPT_ADMISSION = 1,
            INVITE_GUILD_MEMBER = 2,
            MODIFY_GUILD_NOTICE = 3
        }

        public GameObject[] menuList;
        public MenuType currentType;
        public GameObject[] contentsList;

        ModifyGuildInfo modifyGuildInfo;
        AcceptGuildAdmission acceptGuildAdmission;
        InviteGuildMember inviteGuildMember;
        ModifyGuildNotice modifyGuildNotice;

        public GameObject[] notificationList;

        public TextMeshProUGUI title;
        public Button btnExit;

        void Awake()
        {
            ProcessPacket.RecvSuccessPacketEvent += processPacket;
            btnExit.onClick.AddListener(()=>
            {
                Hide();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP");
            });

            // The loop steps through the enum as integers, so it depends on the values running 0
            // to 3 and on menuList having at least four entries.
            for (var mi = MenuType.MODIFY_GUILD_INFO; mi <= MenuType.MODIFY_GUILD_NOTICE; ++mi)
            {
                // Copied so each lambda keeps its own tab rather than the loop variable's final
                // value.
                var menuType = mi;
                menuList[(int)mi].GetComponent<Button>().onClick.AddListener(()=>
                {
                    ChangeMenu(menuType);
                    SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
                });
            }
            
            foreach (var noti in notificationList)
                noti.SetActive(false);

            // The keys start at 1, so the second menu item gets TEXT_GUILD_MANAGEMENT_MENU_2.
            int menuCount = 1;
            foreach (var item in menuList)
            {
                string t = "TEXT_GUILD_MANAGEMENT_MENU_" + menuCount;
                item.transform.Find("Text").gameObject.GetComponent<TextMeshProUGUI>().text = SingletonObject<DataText>.Instance.GetText(t);
                ++menuCount;
            }

            // Panels are fetched by fixed position, matching the MenuType order.
            modifyGuildInfo       = contentsList[0].GetComponent<ModifyGuildInfo>();
            acceptGuildAdmission  = contentsList[1].GetComponent<AcceptGuildAdmission>();
            inviteGuildMember     = contentsList[2].GetComponent<InviteGuildMember>();
            modifyGuildNotice     = contentsList[3].GetComponent<ModifyGuildNotice>();

            title.text = SingletonObject<DataText>.Instance.GetText("TEXT_GUILD_MANAGEMENT");
        }

        void OnDestroy()
        {
            ProcessPacket.RecvSuccessPacketEvent -= processPacket;
        }

        void Start()
        {
            ChangeMenu(currentType);
        }

        public void ChangeMenu(MenuType type)
        {
            currentType = type;
            updateMenu();
        }

        private void updateMenu()
        {
            Color col;
            // Every label is greyed and every panel hidden first, so afterward only the chosen tab
            // is highlighted and visible.
            ColorUtility.TryParseHtmlString("#BFBFBF", out col);

            foreach (var item in menuList)
            {
                item.transform.Find("Text").gameObject.GetComponent<TextMeshProUGUI>().color = col;
            }

            foreach (var item in contentsList)
            {
                item.SetActive(false);
            }
            
            ColorUtility.TryParseHtmlString("#FFED00", out col);
            menuList[(int)currentType].transform.Find("Text").gameObject.GetComponent<TextMeshProUGUI>().color = col;
            contentsList[(int)currentType].SetActive(true);
        }

        void Update()
        {
            // Badge 1 sits at the ACCEPT_ADMISSION position and is on whenever anyone is waiting
            // for admission.
            if (0 < SingletonObject<Guild>.Instance.AdmissionWaitingList.Count)
            {
                notificationList[1].SetActive(true);
            }
            else
            {
                notificationList[1].SetActive(false);
            }
        }

        void processPacket(PROTOCOL protocol, CPacket msg)
        {
            switch (protocol)
            {
            // Any of these results closes the whole popup, whichever tab sent the request.
            case PROTOCOL.SC_ANSWER_GUILD_APPLY_RES:
            case PROTOCOL.SC_INVITE_GUILD_MEMBER_RES:
            case PROTOCOL.SC_MODIFY_GUILD_INFO_RES:
                Hide();
                break;
            }
        }
    }
}
