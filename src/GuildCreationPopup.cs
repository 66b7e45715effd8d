/*
 * Collects a new guild's name, introduction, emblem, visibility and join rule, checks them locally
 * and sends the creation request. Start subscribes to successful and failed packets and to
 * GuildMarkSelectionPopup's mark-changed event, binds every button, selects the default options
 * and sets the localized labels. The chosen emblem id lives on the GuildMarkSelectionPopup
 * component of guildMarkPopup. It is read when it changes, to draw the icon, and read again at
 * confirm time. A successful CREATE_GUILD_ACK closes the popup, while certain failure results
 * clear an input field; OnDestroy removes all three subscriptions.
 */
using com.ootii.Messages;
using FreeNet;
using GameStruct;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    public class GuildCreationPopup : PopupBase
    {
        public TextMeshProUGUI titleText; // 길드 생성 텍스트
        public TextMeshProUGUI markText; // 마크 텍스트
        public TextMeshProUGUI guildNameText; // 길드 이름 텍스트
        public TextMeshProUGUI guildIntroductionText; // 길드 소개 텍스트
        public TextMeshProUGUI openTypeText; // 공개 범위 텍스트
        public TextMeshProUGUI joinTypeText; // 가입 방법 텍스트

        public TMP_InputField guildNameInputField; // 길드 이름 입력 필드
        public TMP_InputField introductionInputField; // 길드 소개 입력 필드

        public Image markIcon;
        public Button selectMarkBtn; // 일러스트 선택하기 버튼
        public Button openPublicBtn; // 전체에게 공개
        public Button openPrivateBtn; // 가입자에게 공개
        public Button joinFreeBtn; // 가입 자유
        public Button joinPermissionBtn; // 가입 승인제

        public Button confirmBtn; // 길드 생성하기 버튼
        public Button exitBtn;

        public GameObject guildMarkPopup;

        /// <summary>
        /// Current visibility and join choices. Only selectOpenType and selectJoinType write them,
        /// and Start sets them to open-to-all and join-freely before any click.
        /// </summary>
        GuildOpenType guildOpenType;
        GuildJoinType guildJoinType;

        void Start()
        {
            // Both packet handlers are added here and removed in OnDestroy, so replies are only
            // handled after Start has run.
            ProcessPacket.RecvSuccessPacketEvent += new ProcessPacket.RecvSuccessPacketHandler(processPacket);
            ProcessPacket.RecvFailPacketEvent += new ProcessPacket.RecvFailPacketHandler(RecvFailPacketHandler);
            // The event is reached through the type name, so it is static and keeps this handler
            // until OnDestroy removes it.
            GuildMarkSelectionPopup.GuildMarkChangedEvent += new GuildMarkSelectionPopup.GuildMarkChangedHandler(updateMark);

            confirmBtn.onClick.AddListener(() =>
            {
                SoundManager.Instance.PlaySFX("SOUND_SFX_BUTTON");
                confirmAction();
            });

            exitBtn.onClick.AddListener(() =>
            {
                SoundManager.Instance.PlaySFX("SOUND_EFFECT_POPUP");
                Hide(false);
            });

            selectMarkBtn.onClick.AddListener(() =>
            {
                SoundManager.Instance.PlaySFX("SOUND_SFX_BUTTON");
                // Only opens the mark popup; the choice comes back through GuildMarkChangedEvent
                // to updateMark.
                guildMarkPopup.SetActive(true);
            });

            openPublicBtn.onClick.AddListener(() =>
            {
                SoundManager.Instance.PlaySFX("SOUND_SFX_BUTTON");
                selectOpenType(GuildOpenType.eOpenToAll);
            });

            openPrivateBtn.onClick.AddListener(() =>
            {
                SoundManager.Instance.PlaySFX("SOUND_SFX_BUTTON");
                selectOpenType(GuildOpenType.eOpenOnlyForMember);
            });

            joinFreeBtn.onClick.AddListener(() =>
            {
                SoundManager.Instance.PlaySFX("SOUND_SFX_BUTTON");
                selectJoinType(GuildJoinType.eJoinFreely);
            });

            joinPermissionBtn.onClick.AddListener(() =>
            {
                SoundManager.Instance.PlaySFX("SOUND_SFX_BUTTON");
                selectJoinType(GuildJoinType.eNeedApproval);
            });

            // Setting the defaults through the select methods also sets the Disabled overlays, so
            // the buttons match the stored choices from the first frame.
            selectOpenType(GuildOpenType.eOpenToAll);
            selectJoinType(GuildJoinType.eJoinFreely);

            titleText.text = SingletonObject<DataText>.Instance.GetText("TEXT_GUILD_CREATION");
            markText.text = SingletonObject<DataText>.Instance.GetText("TEXT_GUILD_MARK");
            guildNameText.text = SingletonObject<DataText>.Instance.GetText("TEXT_GUILD_NAME");
            guildIntroductionText.text = SingletonObject<DataText>.Instance.GetText("TEXT_GUILD_INTRODUCTION");
            openTypeText.text = SingletonObject<DataText>.Instance.GetText("TEXT_OPEN_TYPE");
            joinTypeText.text = SingletonObject<DataText>.Instance.GetText("TEXT_JOIN_TYPE");

            confirmBtn.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = SingletonObject<DataText>.Instance.GetText("TEXT_GUILD_CREATION");
            // The cost label shows the rule value as is, while confirmAction casts the same rule
            // to int for its diamond check.
            confirmBtn.transform.Find("Cost").GetComponent<TextMeshProUGUI>().text = SingletonObject<DataGame>.Instance.CommonData.GetRuleServer("GUILD_CREATION_COST").ToString();

            selectMarkBtn.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = SingletonObject<DataText>.Instance.GetText("TEXT_SELECT_MARK");

            openPublicBtn.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = SingletonObject<DataText>.Instance.GetText("TEXT_OPEN_PUBLIC");
            openPrivateBtn.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = SingletonObject<DataText>.Instance.GetText("TEXT_OPEN_PRIVATE");

            joinFreeBtn.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = SingletonObject<DataText>.Instance.GetText("TEXT_JOIN_FREE");
            joinPermissionBtn.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = SingletonObject<DataText>.Instance.GetText("TEXT_JOIN_PERMISSION");

            guildNameInputField.placeholder.GetComponent<TextMeshProUGUI>().text = SingletonObject<DataText>.Instance.GetText("TEXT_GUILD_NAME_RULE");
            introductionInputField.placeholder.GetComponent<TextMeshProUGUI>().text = SingletonObject<DataText>.Instance.GetText("TEXT_GUILD_NAME_RULE");

        }

        void OnDestroy()
        {
            ProcessPacket.RecvSuccessPacketEvent -= new ProcessPacket.RecvSuccessPacketHandler(processPacket);
            ProcessPacket.RecvFailPacketEvent -= new ProcessPacket.RecvFailPacketHandler(RecvFailPacketHandler);
            GuildMarkSelectionPopup.GuildMarkChangedEvent -= new GuildMarkSelectionPopup.GuildMarkChangedHandler(updateMark);
        }

        /// <summary>
        /// Redraws the emblem icon from the selected id. Ids below 1 count as no choice, and ids
        /// without emblem data are ignored, so the old sprite stays.
        /// </summary>
        private void updateMark()
        {
            var guildMarkID = guildMarkPopup.GetComponent<GuildMarkSelectionPopup>().SelectedMark;
            if (guildMarkID < 1)
                return;

            var markData = SingletonObject<DataGame>.Instance.CommonData.GetGuildEmblemData(guildMarkID);
            if (null == markData)
                return;

            markIcon.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_GuildMark", markData.IconName);
        }

        /// <summary>
        /// The selected option's Disabled overlay is hidden and the other's is shown; any value
        /// other than eOpenToAll is stored as eOpenOnlyForMember.
        /// </summary>
        private void selectOpenType(GuildOpenType openType)
        {
            if (GuildOpenType.eOpenToAll == openType)
            {
                openPublicBtn.transform.Find("Disabled").gameObject.SetActive(false);
                openPrivateBtn.transform.Find("Disabled").gameObject.SetActive(true);
                guildOpenType = GuildOpenType.eOpenToAll;
            }
            else
            {
                openPublicBtn.transform.Find("Disabled").gameObject.SetActive(true);
                openPrivateBtn.transform.Find("Disabled").gameObject.SetActive(false);
                guildOpenType = GuildOpenType.eOpenOnlyForMember;
            }
        }

        /// <summary>
        /// Same overlay rule as selectOpenType; any value other than eJoinFreely is stored as
        /// eNeedApproval.
        /// </summary>
        private void selectJoinType(GuildJoinType joinType)
        {
            if (GuildJoinType.eJoinFreely == joinType)
            {
                joinFreeBtn.transform.Find("Disabled").gameObject.SetActive(false);
                joinPermissionBtn.transform.Find("Disabled").gameObject.SetActive(true);
                guildJoinType = GuildJoinType.eJoinFreely;
            }
            else
            {
                joinFreeBtn.transform.Find("Disabled").gameObject.SetActive(true);
                joinPermissionBtn.transform.Find("Disabled").gameObject.SetActive(false);
                guildJoinType = GuildJoinType.eNeedApproval;
            }
        }

        /// <summary>
        /// Runs the checks in order and stops at the first failure with its notice, so only one
        /// message shows per click; nothing is sent unless all checks pass.
        /// </summary>
        private void confirmAction()
        {
            // 이름 길이 체크
            if (2 > guildNameInputField.text.Length || 15 < guildNameInputField.text.Length)
            {
                // Name length must be 2 to 15 characters inclusive: a 1-character or 16-character
                // name lands here, while 15 passes.
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("CREATE_GUILD_FAIL_INVALID_GUILD_NAME"));
                return;
            }

            // 소개 길이 체크
            if (80 < introductionInputField.text.Length)
            {
                // The introduction may be empty but not longer than 80 characters.
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("COMMON_GUILD_FAIL_INVALID_NOTICE"));
                return;
            }

            // 마크 체크
            var guildMarkID = guildMarkPopup.GetComponent<GuildMarkSelectionPopup>().SelectedMark;
            // An id below 1 means no emblem has been chosen yet.
            if (guildMarkID < 1)
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("PLEASE_SELECT_GUILD_EMBLEM"));
                return;
            }

            // The cost comes from the server rule table, and the diamond balance must be at least
            // this value.
            var guildCreationCost = (int)SingletonObject<DataGame>.Instance.CommonData.GetRuleServer("GUILD_CREATION_COST");
            if (SingletonObject<Player>.Instance.UserProperty.Diamond < guildCreationCost)
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_NOT_ENOUGH_DIAMOND"));
                return;
            }

            // The mark id is sent as short and both choices as byte; the popup stays open until
            // CREATE_GUILD_ACK arrives.
            SendPacket.Guild.CreateGuildReq(guildNameInputField.text,
                ((short)guildMarkID), 
                (byte)guildOpenType, 
                (byte)guildJoinType,
                introductionInputField.text);
        }

        private void processPacket(PROTOCOL protocol, FreeNet.CPacket msg)
        {
            switch (protocol)
            {
                case PROTOCOL.CREATE_GUILD_ACK:
                    Popup.Notification(SingletonObject<DataText>.Instance.GetText("GUILD_CREATION_COMPLITED"));
                    Hide(false);
                    break;
            }
        }

        /// <summary>
        /// Handles failure results from any request, not only creation. The first two codes clear
        /// the name field, GUILD_FAIL_INVLAID_NOTICE clears the introduction, and any other result
        /// leaves both fields as they are.
        /// </summary>
        private void RecvFailPacketHandler(PACKET_RESULT result)
        {
            switch (result)
            {
                case PACKET_RESULT.GUILD_FAIL_INVALID_GUILD_INTRODUCTION:
                case PACKET_RESULT.CREATE_GUILD_FAIL_INVALID_GUILD_NAME:
                    guildNameInputField.text = "";
                    break;
                case PACKET_RESULT.GUILD_FAIL_INVLAID_NOTICE:
                    introductionInputField.text = "";
                    break;

            }
        }
    }
}
