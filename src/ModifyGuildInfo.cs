/*
 * Lets a guild member view and edit the current guild's emblem, introduction, visibility and join
 * rule, and disband or leave the guild. Each time the panel is enabled, updateInfo copies
 * Guild.Instance.GuildProp into the controls. Button clicks then set guildOpenType, guildJoinType
 * and selectedMark, which confirmAction reads and sends through SendPacket.Guild. Emblem picks
 * come from GuildMarkSelectionPopup, either through its change event or by reading its
 * SelectedMark when confirming. Server replies arrive through the ProcessPacket events and only
 * show notifications or clear the introduction.
 */
namespace TordeTec
{
    using Newtonsoft.Json;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    using GameStruct;
    using Debug = UnityEngine.Debug;


    public class ModifyGuildInfo : MonoBehaviour
    {
        public TextMeshProUGUI markText;
        public TextMeshProUGUI guildNameText;
        public TextMeshProUGUI guildIntroductionText;
        public TextMeshProUGUI openTypeText;
        public TextMeshProUGUI joinTypeText;
        public TMP_InputField guildNameInputField;
        public TMP_InputField introductionInputField;
        public Image markIcon;
        public Button selectMarkBtn;
        public Button openPublicBtn;
        public Button openPrivateBtn;
        public Button joinFreeBtn;
        public Button joinPermissionBtn;
        public Button confirmBtn;
        public Button disbantBtn;
        public Button leaveBtn;

        public GameObject guildMarkPopup;

        /// <summary>
        /// Currently chosen visibility. Only selectOpenType writes it, and confirmAction sends it
        /// as a byte.
        /// </summary>
        GuildOpenType guildOpenType;

        /// <summary>
        /// Currently chosen join rule. Only selectJoinType writes it, and confirmAction sends it as
        /// a byte.
        /// </summary>
        GuildJoinType guildJoinType;

        /// <summary>
        /// Emblem id to send. Any value below 1 makes confirmAction refuse and ask the player to
        /// pick an emblem.
        /// </summary>
        int selectedMark;


        /// <summary>
        /// Unity calls OnEnable before Start on first activation, so updateInfo has already run
        /// once by the time this executes. The statements near the end reapply the open and join
        /// types and overwrite selectedMark with the stored EmblemId.
        /// </summary>
        void Start()
        {
            // These subscriptions are held by ProcessPacket and GuildMarkSelectionPopup, so
            // OnDestroy must remove them. Otherwise the events would keep calling into this
            // destroyed component.
            ProcessPacket.RecvSuccessPacketEvent += processPacket;
            ProcessPacket.RecvFailPacketEvent += RecvFailPacketHandler;
            GuildMarkSelectionPopup.GuildMarkChangedEvent += changeMark;

            confirmBtn.onClick.AddListener(() => {
                SoundManager.Instance.PlaySFX("SOUND_SFX_BUTTON");
                confirmAction();
            });

            disbantBtn.onClick.AddListener(() => {
                SoundManager.Instance.PlaySFX("SOUND_SFX_BUTTON");
                disbandGuild();
            });

            leaveBtn.onClick.AddListener(() => {
                SoundManager.Instance.PlaySFX("SOUND_SFX_BUTTON");
                leaveGuild();
            });

            selectMarkBtn.onClick.AddListener(() => {
                SoundManager.Instance.PlaySFX("SOUND_SFX_BUTTON");
                guildMarkPopup.SetActive(true);
            });

            openPublicBtn.onClick.AddListener(() => {
                SoundManager.Instance.PlaySFX("SOUND_SFX_BUTTON");
                selectOpenType(GuildOpenType.EXPOSE);
            });

            openPrivateBtn.onClick.AddListener(() => {
                SoundManager.Instance.PlaySFX("SOUND_SFX_BUTTON");
                selectOpenType(GuildOpenType.UNEXPOSE);
            });

            joinFreeBtn.onClick.AddListener(() => {
                SoundManager.Instance.PlaySFX("SOUND_SFX_BUTTON");
                selectJoinType(GuildJoinType.FREE);
            });

            joinPermissionBtn.onClick.AddListener(() => {
                SoundManager.Instance.PlaySFX("SOUND_SFX_BUTTON");
                selectJoinType(GuildJoinType.APPROVAL);
            });

            selectOpenType((GuildOpenType)Guild.Instance.GuildProp.OpenType);
            selectJoinType((GuildJoinType)Guild.Instance.GuildProp.JoinType);

            selectedMark = Guild.Instance.GuildProp.EmblemId;

            // Labels are localized by key through DataText. Each button's caption is a child
            // object named "Text", so renaming that child breaks these lookups.
            markText.text = DataText.Instance.GetText("TEXT_GUILD_MARK");
            guildNameText.text = DataText.Instance.GetText("TEXT_GUILD_NAME");
            guildIntroductionText.text = DataText.Instance.GetText("TEXT_GUILD_INTRODUCTION");
            openTypeText.text = DataText.Instance.GetText("TEXT_OPEN_TYPE");
            joinTypeText.text = DataText.Instance.GetText("TEXT_JOIN_TYPE");
            confirmBtn.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = DataText.Instance.GetText("TEXT_GUILD_INFO_UPDATE");
            selectMarkBtn.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = DataText.Instance.GetText("TEXT_SELECT_MARK");
            openPublicBtn.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = DataText.Instance.GetText("TEXT_OPEN_PUBLIC");
            openPrivateBtn.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = DataText.Instance.GetText("TEXT_OPEN_PRIVATE");
            joinFreeBtn.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = DataText.Instance.GetText("TEXT_JOIN_FREE");
            joinPermissionBtn.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = DataText.Instance.GetText("TEXT_JOIN_PERMISSION");
            guildNameInputField.placeholder.GetComponent<TextMeshProUGUI>().text = DataText.Instance.GetText("TEXT_GUILD_NAME_RULE");
            introductionInputField.placeholder.GetComponent<TextMeshProUGUI>().text = DataText.Instance.GetText("TEXT_GUILD_NAME_RULE");
        }


        /// <summary>
        /// Refreshes the controls from GuildProp every time the panel is shown, which discards any
        /// unsent edits.
        /// </summary>
        void OnEnable()
        {
            updateInfo();
        }

        void OnDestroy()
        {
            ProcessPacket.RecvSuccessPacketEvent -= processPacket;
            ProcessPacket.RecvFailPacketEvent -= RecvFailPacketHandler;
            GuildMarkSelectionPopup.GuildMarkChangedEvent -= changeMark;
        }


        /// <summary>
        /// Only a member whose grade is 1 may disband. The request is sent only after the player
        /// presses OK in the confirmation popup; the cancel action is null.
        /// </summary>
        void disbandGuild()
        {
            var member = Guild.Instance.GetMember(Player.Instance.UserNo);
            if (member == null || 1 != member.MemberProp.Grade)
            {
                Popup.Notification(DataText.Instance.GetText("COMMON_GUILD_FAIL_NO_AUTHORITY"));
                return;
            }

            Popup.ShowOKCancel(
                Popup.DefaultSize,
                DataText.Instance.GetText("TEXT_GUILD_DISBAND_TITLE"),
                DataText.Instance.GetText("TEXT_GUILD_DISBAND_DESC"),
                TMPro.TextAlignmentOptions.Center,
                () => {
                    SendPacket.Guild.DisbandGuildReq();
                },
                null,
                "TEXT_OK",
                "TEXT_CANCEL",
                true
            );
        }


        /// <summary>
        /// Works like disbandGuild but only grade 2 passes the check, so a grade 1 member gets the
        /// no-authority notice here.
        /// </summary>
        void leaveGuild()
        {
            var member = Guild.Instance.GetMember(Player.Instance.UserNo);
            if (member == null || 2 != member.MemberProp.Grade)
            {
                Popup.Notification(DataText.Instance.GetText("COMMON_GUILD_FAIL_NO_AUTHORITY"));
                return;
            }

            Popup.ShowOKCancel(
                Popup.DefaultSize,
                DataText.Instance.GetText("TEXT_GUILD_LEAVE_TITLE"),
                DataText.Instance.GetText("TEXT_GUILD_LEAVE_DESC"),
                TMPro.TextAlignmentOptions.Center,
                () => {
                    SendPacket.Guild.LeaveGuildReq();
                },
                null,
                "TEXT_OK",
                "TEXT_CANCEL",
                true
            );
        }


        /// <summary>
        /// Handler for GuildMarkChangedEvent. Passing 0 makes updateMark read the choice from the
        /// popup component.
        /// </summary>
        void changeMark()
        {
            updateMark(0);
        }


        /// <summary>
        /// Treats 0 as "use the popup's selection". For example, updateInfo with EmblemId 5 shows
        /// emblem 5. With EmblemId 0 it falls back to the popup's SelectedMark, and if that is also
        /// below 1 nothing changes. An id with no emblem data also leaves both the icon and
        /// selectedMark untouched.
        /// </summary>
        void updateMark(int mark = 0)
        {
            if (mark == 0)
            {
                mark = guildMarkPopup.GetComponent<GuildMarkSelectionPopup>().SelectedMark;
                if (mark < 1)
                {
                    return;
                }
            }
            
            var data = DataGame.Instance.CommonData.GetGuildEmblemData(mark);
            if (null == data)
            {
                return;
            }

            markIcon.sprite = ResourceManager.Instance.GetSpriteFromAtlas("UI_GuildMark", data.IconName);

            // Stored only after the emblem data lookup has succeeded and the sprite is set.
            selectedMark = mark;
        }


        /// <summary>
        /// Any value other than EXPOSE is treated as UNEXPOSE. The "Disabled" child is shown on the
        /// button that is not chosen, so exactly one of the pair looks selected.
        /// </summary>
        void selectOpenType(GuildOpenType openType)
        {
            if (GuildOpenType.EXPOSE == openType)
            {
                openPublicBtn.transform.Find("Disabled").gameObject.SetActive(false);
                openPrivateBtn.transform.Find("Disabled").gameObject.SetActive(true);
                guildOpenType = GuildOpenType.EXPOSE;
            }
            else
            {
                openPublicBtn.transform.Find("Disabled").gameObject.SetActive(true);
                openPrivateBtn.transform.Find("Disabled").gameObject.SetActive(false);
                guildOpenType = GuildOpenType.UNEXPOSE;
            }
        }


        /// <summary>
        /// Follows the same pattern as selectOpenType. Anything other than FREE becomes APPROVAL,
        /// and the unchosen button gets its "Disabled" overlay.
        /// </summary>
        void selectJoinType(GuildJoinType joinType)
        {
            if (GuildJoinType.FREE == joinType)
            {
                joinFreeBtn.transform.Find("Disabled").gameObject.SetActive(false);
                joinPermissionBtn.transform.Find("Disabled").gameObject.SetActive(true);
                guildJoinType = GuildJoinType.FREE;
            }
            else
            {
                joinFreeBtn.transform.Find("Disabled").gameObject.SetActive(true);
                joinPermissionBtn.transform.Find("Disabled").gameObject.SetActive(false);
                guildJoinType = GuildJoinType.APPROVAL;
            }
        }


        /// <summary>
        /// Validates locally before sending, in this order: grade 1 only, then introduction length,
        /// then an emblem.
        /// </summary>
        void confirmAction()
        {
            var member = Guild.Instance.GetMember(Player.Instance.UserNo);
            if (member == null || 1 != member.MemberProp.Grade)
            {
                Popup.Notification(DataText.Instance.GetText("COMMON_GUILD_FAIL_NO_AUTHORITY"));
                return;
            }

            // Introductions longer than 80 characters are rejected. A text of 80 passes; 81 shows
            // the invalid-notice message.
            if (80 < introductionInputField.text.Length)
            {
                Popup.Notification(DataText.Instance.GetText("COMMON_GUILD_FAIL_INVALID_NOTICE"));
                return;
            }

            // A positive popup selection replaces selectedMark. Otherwise the id loaded from
            // GuildProp or set by updateMark is kept.
            if (0 < guildMarkPopup.GetComponent<GuildMarkSelectionPopup>().SelectedMark)
            {
                selectedMark = guildMarkPopup.GetComponent<GuildMarkSelectionPopup>().SelectedMark;
            }

            if (selectedMark < 1)
            {
                Popup.Notification(DataText.Instance.GetText("PLEASE_SELECT_GUILD_EMBLEM"));
                return;
            }

            // The guild name is not part of the request, which matches the name field being
            // read-only. The ids are narrowed to short and byte for the packet.
            SendPacket.Guild.UpdateGuildInfoReq(
                (short)selectedMark,
                (byte)guildOpenType,
                (byte)guildJoinType,
                introductionInputField.text
            );
        }


        void updateInfo()
        {
            var prop = Guild.Instance.GuildProp;

            updateMark(prop.EmblemId);
            guildNameInputField.text = prop.GuildName;
            // The name is shown here but cannot be edited.
            guildNameInputField.interactable = false;
            introductionInputField.text = prop.Introduction;
            selectOpenType((GuildOpenType)prop.OpenType);
            selectJoinType((GuildJoinType)prop.JoinType);

            var member = Guild.Instance.GetMember(Player.Instance.UserNo);
            // Button visibility changes only for grades 1 and 2. For any other grade, or when the
            // player is not found, both buttons keep their previous state.
            if (null != member)
            {
                if (1 == member.MemberProp.Grade)
                {
                    disbantBtn.gameObject.SetActive(true);
                    leaveBtn.gameObject.SetActive(false);
                }
                else if (2 == member.MemberProp.Grade) {
                    disbantBtn.gameObject.SetActive(false);
                    leaveBtn.gameObject.SetActive(true);
                }
            }
        }


        /// <summary>
        /// Success replies only show a notification. The controls are not refreshed here; they pick
        /// up new GuildProp values on the next OnEnable.
        /// </summary>
        void processPacket(PROTOCOL protocol, FreeNet.CPacket msg)
        {
            switch (protocol)
            {
                case PROTOCOL.REQ_GUILD_DISBAND_ACK:
                    {
                        Popup.Notification(DataText.Instance.GetText("GUILD_DISBAND_FINISHED"));
                    }
                    break;

                case PROTOCOL.REQ_GUILD_INFO_UPDATE_ACK:
                    {
                        Popup.Notification(DataText.Instance.GetText("GUILD_INFO_UPDATED"));
                    }
                    break;
            }
        }


        /// <summary>
        /// Failure codes other than the two handled cases are ignored by this panel.
        /// </summary>
        void RecvFailPacketHandler(PACKET_RESULT result)
        {
            switch (result)
            {
                case PACKET_RESULT.MARK_FILTERING_SUCCEEDED:
                    {
                        // 여기서는 아무 작업도 하지 않음
                    }
                    break;

                // Clearing the field makes the player retype the introduction before confirming
                // again.
                case PACKET_RESULT.GUILD_FAIL_INVALID_NOTICE:
                    {
                        // 공지 사항 필터링 실패
                        introductionInputField.text = "";
                    }
                    break;
            }
        }
    }
}
