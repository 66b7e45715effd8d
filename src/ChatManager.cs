/*
 * Runs the chat popup's three tabs: server, guild and whole-game. Each tab is backed by a ChatView
 * and a new-message marker, and both are picked by the tab's MenuType value. Awake and Start wire
 * the packet events, the buttons and the scrolling notice, set up the flood-control state, and
 * then show the current tab. On every frame, Update pulls the queued messages for the active tab's
 * chat type from Player, routes them to the matching view and clears that queue. confirmAction
 * passes the input through several checks before it sends ChatReq. A CHAT_ACK reply then clears
 * the input and the pending-message record.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using GameStruct;

namespace TordeTec
{
    public class ChatManager : PopupBase
    {
        /// <summary>
        /// Flood control: when three sends are already recorded and the oldest is less than 10
        /// seconds before the new attempt, sending is refused for 15 seconds.
        /// </summary>
        public const float TOO_MANY_CHAT_CHECK_TIME = 10.0f;
        public const float TOO_MANY_CHAT_BLOCK_TIME = 15.0f;
        public const int TOO_MANY_CHAT_CHECK_COUNT = 3;

        /// <summary>
        /// menuList, chatViewList and newChatNotificationList are all indexed by (int)MenuType, so
        /// each must hold its SERVER, GUILD and WHOLE entries at indexes 0, 1 and 2.
        /// </summary>
        public GameObject[] menuList;
        public enum MenuType
        {
            SERVER = 0,
            GUILD = 1,
            WHOLE = 2,
        }

        /// <summary>
        /// Starts as SERVER, the enum's zero value, so the server tab is shown first and ChangeMenu
        /// ignores a click on it until another tab has been chosen.
        /// </summary>
        private MenuType currentTabType;       

        public Button confirmBtn;
		public Button exitBtn;
		public Button reportBtn;
		public Button noticeBtn;
		public Button channelBtn;
		public TMP_InputField inputField;

        /// <summary>
        /// Holds the text of the last sent message that has not yet been acknowledged; CHAT_ACK
        /// resets it to empty, so only a repeat sent before the acknowledgement is dropped.
        /// </summary>
        private string lastChatMsg = "";

        public TextMeshProUGUI flowNotice;
        public GameObject noticePopup;
        public GameObject chatViolationReport;

        /// <summary>
        /// Server times of recent successful sends, oldest first, never more than three; it stays
        /// null until Start, which OnEnable uses to tell that Start has not run yet.
        /// </summary>
        List<DateTime> prevChatTimes;
        /// <summary>
        /// Sending is refused while the server time is earlier than this; Start sets it to the
        /// current server time so nothing is blocked at first.
        /// </summary>
        DateTime chatBlockTime;
        public ChatView[] chatViewList;
        public GameObject[] newChatNotificationList;

        public Toggle autoTranslation;

        void Awake()
        {
            // These are static events, so the subscriptions outlive this object unless OnDestroy
            // removes them; removing a new delegate instance works because delegates compare equal
            // by target and method.
            ProcessPacket.RecvSuccessPacketEvent += new ProcessPacket.RecvSuccessPacketHandler(processPacket);
            ProcessPacket.RecvFailPacketEvent += new ProcessPacket.RecvFailPacketHandler(RecvFailPacketHandler);

            // A bubble's report button raises this event with the sender's name, while the report
            // button below passes an empty name.
            ChatView.ChatReportEvent += new ChatView.ChatReportHandler(showReportPopup);

            exitBtn.onClick.AddListener(() =>
			{
				this.Hide();
				SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP");
			});

            confirmBtn.onClick.AddListener(() =>
			{
				confirmAction();
				SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
			});

            reportBtn.onClick.AddListener(() =>
            {
                showReportPopup("");

                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
            });

            noticeBtn.onClick.AddListener(() =>
			{
				showNoticePopup();

				SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
			});

			channelBtn.onClick.AddListener(() =>
			{
				showChannelPopup();

				SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
            });

            autoTranslation.gameObject.SetActive(false);

            lastChatMsg = "";
        }

        void OnDestroy()
        {
            ProcessPacket.RecvSuccessPacketEvent -= new ProcessPacket.RecvSuccessPacketHandler(processPacket);
            ProcessPacket.RecvFailPacketEvent -= new ProcessPacket.RecvFailPacketHandler(RecvFailPacketHandler);
            ChatView.ChatReportEvent -= new ChatView.ChatReportHandler(showReportPopup);
        }
        
        new void Start()
        {
            int menuIdx = 0;
            // temp is needed because a for-loop variable is one variable shared by all iterations;
            // capturing type directly would make every button call ChangeMenu with the value left
            // after the loop, WHOLE + 1.
            for (MenuType type = MenuType.SERVER; type <= MenuType.WHOLE; type++)
            {
                MenuType temp = type;

                menuList[menuIdx].GetComponent<Button>().onClick.AddListener(() =>
                {
                    ChangeMenu(temp);
                    SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
                });

                menuIdx++;
            }

            flowNotice.text = SingletonObject<DataText>.Instance.GetText("TEXT_CHATTING_FLOW_NOTICE");

            // The channel button shows the dimension label with the player's server level, e.g. a
            // server level of 3 gives "<label> Lv.3".
            channelBtn.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = string.Format("{0} Lv.{1}", SingletonObject<DataText>.Instance.GetText("TEXT_DIMENSION"), SingletonObject<Player>.Instance.UserProperty.ServerLevel);

            // Flow notice text anim effect
            Sequence flowNoticeAnim = DOTween.Sequence();
            // The notice snaps to x = 480 instantly, then slides to x = -1600 over 10 seconds at
            // constant speed, and the sequence restarts forever.
            flowNoticeAnim.Append(flowNotice.transform.DOLocalMoveX(480f, 0.0f));
            flowNoticeAnim.Append(flowNotice.transform.DOLocalMoveX(-1600f, 10.0f).SetEase(Ease.Linear));
            flowNoticeAnim.SetLoops(-1, LoopType.Restart);

            prevChatTimes = new List<DateTime>();
            // Starting the block time at "now" means the first send is never refused by the local
            // flood block.
            chatBlockTime = SingletonObject<DataServer>.Instance.GetServerTime();
            
            // Update Menu
            updateMenu();

            // Opening the popup clears the general new-chat notification; the per-tab
            // notifications are cleared by updateMenu as each tab is shown.
            SingletonObject<ContentsNotification>.Instance.RemoveNotification(NotificationType.NEW_CHATTING);
        }

        public void ChangeMenu(MenuType type)
        {
            if (currentTabType == type)
            {
                return;
            }

            // The guild tab needs a GuildNo above zero; otherwise a notification is shown and the
            // tab stays unchanged.
            if (MenuType.GUILD == type)
            {
                if (SingletonObject<Player>.Instance.UserProperty.GuildNo <= 0)
                {
                    Popup.Notification(SingletonObject<DataText>.Instance.GetText("COMMON_GUILD_FAIL_NOT_GUILD_MEMBER"));
                    return;
                }
            }
            else if (MenuType.WHOLE == type)
            {
                // Example: with a rule value of 5 and a MaxLeagueId of 3, the player is told the
                // name of league 5 and the tab does not change.
                int league_limit = (int)SingletonObject<DataGame>.Instance.CommonData.GetRuleServer("LEAGUE_LIMIT_FOR_WHOLE_CHAT");
                if (league_limit > SingletonObject<Player>.Instance.MaxLeagueId)
                {
                    Popup.Notification(SingletonObject<DataText>.Instance.GetTextValue("TEXT_NOTIFICATION_REPORT_WHOLE_CHAT_LIMIT", SingletonObject<DataGame>.Instance.GetLeagueName(league_limit)));
                    return;
                }
            }

            // The tab is switched only after its entry checks have passed.
            currentTabType = type;

            // Update Menu
            updateMenu();
        }
        
        void updateMenu()
        {
            Color color;

            // All tab labels are reset to white and every view is hidden, so exactly the selected
            // tab ends up highlighted and visible.
            ColorUtility.TryParseHtmlString("#FFFFFF", out color);
            foreach (GameObject btn in menuList)
            {
                btn.transform.Find("Text").gameObject.GetComponent<TextMeshProUGUI>().color = color;
            }
            
            // Hide All MessageView 
            foreach (ChatView chatView in chatViewList)
            {
                chatView.gameObject.SetActive(false);
            }

            // The selected label turns #FFF000 and its view is activated before updateList runs,
            // because ChatView.AddMessage starts a coroutine and Unity does not start coroutines
            // on an inactive object.
            ColorUtility.TryParseHtmlString("#FFF000", out color);
            menuList[(int)currentTabType].transform.Find("Text").gameObject.GetComponent<TextMeshProUGUI>().color = color;

            // Active Menu's MessageView 
            chatViewList[(int)currentTabType].gameObject.SetActive(true);

            // Showing a tab clears only that tab's new-chat notification, which also switches off
            // its marker in the next Update.
            if (MenuType.SERVER == currentTabType)
            {
                SingletonObject<ContentsNotification>.Instance.RemoveNotification(NotificationType.NEW_SERVER_CHATTING);
            }
            else if (MenuType.GUILD == currentTabType)
            {
                SingletonObject<ContentsNotification>.Instance.RemoveNotification(NotificationType.NEW_GUILD_CHATTING);
            }
            else if (MenuType.WHOLE == currentTabType)
            {
                SingletonObject<ContentsNotification>.Instance.RemoveNotification(NotificationType.NEW_WHOLE_CHATTING);
            }

            // This immediately flushes any messages that were queued for the new tab's chat type
            // while another tab was open.
            updateList();
        }

        /// <summary>
        /// Maps the current tab to the chat type used for both sending and reading; the SERVER tab
        /// maps to NORMAL.
        /// </summary>
        GameStruct.ChatType getChatType()
        {
            if (MenuType.SERVER == currentTabType)
            {
                return GameStruct.ChatType.NORMAL;
            }
            else if (MenuType.GUILD == currentTabType)
            {
                return GameStruct.ChatType.GUILD;
            }
            else if (MenuType.WHOLE == currentTabType)
            {
                return GameStruct.ChatType.WHOLE;
            }

            return GameStruct.ChatType.NORMAL;
        }
        
        public override void OnEnable()
        {
            // The popup is registered with PopupManager each time it is enabled, but only if that
            // manager exists.
            if (null != SingletonObject<PopupManager>.Instance)
            {
                SingletonObject<PopupManager>.Instance.AddPopup(this);
            }

            // Unity calls OnEnable before Start on the first activation, so prevChatTimes is still
            // null then and the first refresh is left to Start's updateMenu.
            if (null == prevChatTimes)
            {
                return;
            }

            updateList();
            SingletonObject<ContentsNotification>.Instance.RemoveNotification(NotificationType.NEW_CHATTING);
        }

        void processPacket(PROTOCOL protocol, FreeNet.CPacket msg)
        {
            switch (protocol)
            {
                // CHAT_ACK means the send went through, so the input is cleared and lastChatMsg is
                // reset, which lets the same text be sent again.
                case PROTOCOL.CHAT_ACK:
                {
                    inputField.text = "";
                    lastChatMsg = "";
                }
                break;
            }
        }

        void RecvFailPacketHandler(PACKET_RESULT result)
        {
            // Every failed packet result clears the input, not only chat failures;
            // CHAT_INSULT_TEXT is the one exception and keeps the text so it can be edited.
            switch (result)
            {
                case PACKET_RESULT.CHAT_INSULT_TEXT:
                    return;
            }

            inputField.text = "";
        }

        /// <summary>
        /// Checks run in this order: empty, length, repeat, account block, local flood block, flood
        /// rate and profanity. A message is sent and its time recorded only when all of them pass.
        /// </summary>
        void confirmAction()
        {
            if (inputField.text.Length < 1)
            {
                return;
            }

            // Messages of 50 or more characters are rejected with a notification, so 49 characters
            // is the longest accepted message.
            if (50 <= inputField.text.Length)
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_CHAT_MESSAGE_LENGHT_EXCEED"));
                return;
            }
            else if (lastChatMsg.Equals(inputField.text))
            {
                // Text identical to the still-unacknowledged message is ignored silently.
                return;
            }

            // 통합유저정보관리 블록 확인용 추가
            if (3 == SingletonObject<Player>.Instance.UserProperty.BlockReason)
            {
                // BlockReason 3 means an account-level chat block. The remaining seconds are
                // BlockTime minus the server time; a negative result shows the "released" text
                // instead. Either way the input is cleared and nothing is sent.
                TimeSpan diff = SingletonObject<Player>.Instance.UserProperty.BlockTime - SingletonObject<DataServer>.Instance.GetServerTime();
                int time = (int)diff.TotalSeconds;
                if (0 <= time)
                {
                    Popup.Notification(SingletonObject<DataText>.Instance.GetTextValue("TEXT_CHATTING_BLOCKED", time));
                }
                else
                {
                    Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_CHATTING_BLOCKED_RELEASED"));
                }
                inputField.text = "";
                return;
            }

            DateTime thisTime = SingletonObject<DataServer>.Instance.GetServerTime();

            // While the local flood block lasts, the remaining whole seconds are shown and the
            // typed text is kept.
            if (thisTime < chatBlockTime)
            {
                TimeSpan diff = chatBlockTime - thisTime;
                Popup.Notification(SingletonObject<DataText>.Instance.GetTextValue("TEXT_CHAT_TOO_MANY", (int)diff.TotalSeconds));
                return;
            }

            // 채팅 도배방지
            if (TOO_MANY_CHAT_CHECK_COUNT <= prevChatTimes.Count)
            {
                // Example: with sends recorded at 0, 3 and 6 s, a send at 8 s gives a diff of 8 <
                // 10, which blocks until 23 s. A send at 12 s instead gives 12 ≥ 10, so the record
                // at 0 is dropped and the send goes on.
                DateTime prevTime = prevChatTimes[0];
                TimeSpan diff = thisTime - prevTime;

                if (diff.TotalSeconds < TOO_MANY_CHAT_CHECK_TIME)
                {
                    // In test mode the block is skipped, and the oldest record is only dropped as
                    // in the normal case.
                    if (!SingletonObject<DataGame>.Instance.IsTestMode)
                    {
                        chatBlockTime = thisTime.AddSeconds(TOO_MANY_CHAT_BLOCK_TIME);
                        TimeSpan diff2 = chatBlockTime - thisTime;
                        Popup.Notification(SingletonObject<DataText>.Instance.GetTextValue("TEXT_CHAT_TOO_MANY", (int)diff2.TotalSeconds));

                        // Clearing the history means counting starts over once the 15-second block
                        // ends.
                        prevChatTimes.Clear();
                        return;
                    }
                }

                // Dropping the oldest record leaves at most two, so the list holds at most three
                // after the new send is added.
                prevChatTimes.RemoveAt(0);
            }

            // A profane message is rejected after the flood checks and is not recorded, although
            // the oldest record may already have been dropped above.
            if (true == SingletonObject<DataGame>.Instance.CommonData.IsInsultText(inputField.text))
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_PROFANITY_CANNOT_BE_USED"));

                inputField.text = "";

                return;
            }

            // The message goes to the current tab's chat type; only after this is it remembered as
            // pending and its time recorded.
            SendPacket.Chat.ChatReq(getChatType(), GameStruct.SystemMsgType.COMMON, GameStruct.ItemGrade.NONE, inputField.text);
            lastChatMsg = inputField.text;

            prevChatTimes.Add(thisTime);
        }

        void showReportPopup(string userName)
        {
            // The user name is set before the report popup is activated; it is empty when the
            // popup is opened from the report button.
            chatViolationReport.GetComponent<ChatViolationReport>().SetUser(userName);
            chatViolationReport.SetActive(true);
        }

        void showNoticePopup()
        {
            noticePopup.SetActive(true);
        }

        void showChannelPopup()
        {
            ServerProperty prop = SingletonObject<Player>.Instance.ServerProp;
            // The description gets the server level twice, the server number and the creation time
            // formatted with seconds.
            string desc = SingletonObject<DataText>.Instance.GetTextValue("TEXT_DIMENSION_CURRENT_INFO_DESC", prop.ServerLevel, prop.ServerLevel, prop.ServerNo, prop.Created.ToString("yyyy-MM-dd HH:mm:ss"));

            Popup.ShowOKCancel(Popup.ExpandedSize, SingletonObject<DataText>.Instance.GetText("TEXT_DIMENSION_CURRENT_INFO_TITLE"), desc, TextAlignmentOptions.Left, null);
        }

        /// <summary>
        /// Does nothing while the popup is inactive; otherwise it moves Player's queued messages
        /// for the current chat type into the views.
        /// </summary>
        void updateList()
        {
            if (false == gameObject.activeSelf)
            {
                return;
            }

            GameStruct.ChatType type = getChatType();
            List<GameStruct.Chat> newChatList = SingletonObject<Player>.Instance.GetChatList(type);

            if (null == newChatList)
            {
                return;
            }

            // Because && binds tighter than ||, this reads (SYSTEM message and NORMAL tab) or same
            // type, so system lines appear only in the server tab.
            foreach (GameStruct.Chat chat in newChatList)
            {
                // 보컬과 지금 팝업과 맞는 메세지만 노출 시킨다.
                if (GameStruct.ChatType.SYSTEM == chat.Type && GameStruct.ChatType.NORMAL == type || type == chat.Type)
                {
                    // The player's own messages are added as sent, and they are never filtered by
                    // the block list.
                    if (chat.UserNo == SingletonObject<Player>.Instance.UserNo)
                    {
                        addMessage(true, chat);
                    }
                    else
                    { 
                        // Other players' messages are skipped when the sender's name is on the
                        // locally stored block list.
                        if (!SingletonObject<DataGame>.Instance.clientStoredData.IsBlockUser(chat.Name))
                        {
                            addMessage(false, chat);
                        }
                    }
                }
            }

            // The queue is cleared even of skipped messages; the queues of other chat types stay
            // until their tab is shown.
            SingletonObject<Player>.Instance.ClearChatList(type);
        }

        void addMessage(bool isSend, GameStruct.Chat chat, Texture2D picture = null)
        {
            // Routes each message to its view: system and normal messages go to the server view,
            // where system lines use the separate system layout.
            if (GameStruct.ChatType.SYSTEM == chat.Type)
            {
                chatViewList[(int)MenuType.SERVER].AddSystemMessage(chat);
            }
            else if (GameStruct.ChatType.NORMAL == chat.Type)
            {
                chatViewList[(int)MenuType.SERVER].AddMessage(isSend, chat, picture);
            }
            else if (GameStruct.ChatType.GUILD == chat.Type)
            {
                chatViewList[(int)MenuType.GUILD].AddMessage(isSend, chat, picture);
            }
            else if (GameStruct.ChatType.WHOLE == chat.Type)
            {
                chatViewList[(int)MenuType.WHOLE].AddMessage(isSend, chat, picture);
            }      
        }
		
        /// <summary>
        /// Polls every frame: it flushes the active tab's queue, then shows or hides each tab's
        /// new-message marker from its notification state.
        /// </summary>
        void Update()
        {
			updateList();

            if (true == SingletonObject<ContentsNotification>.Instance.IsContentsAvailable(NotificationType.NEW_SERVER_CHATTING))
            {
                newChatNotificationList[(int)MenuType.SERVER].gameObject.SetActive(true);
            }
            else
            {
                newChatNotificationList[(int)MenuType.SERVER].gameObject.SetActive(false);
            }

            if (true == SingletonObject<ContentsNotification>.Instance.IsContentsAvailable(NotificationType.NEW_GUILD_CHATTING))
            {
                newChatNotificationList[(int)MenuType.GUILD].gameObject.SetActive(true);
            }
            else
            {
                newChatNotificationList[(int)MenuType.GUILD].gameObject.SetActive(false);
            }

            if (true == SingletonObject<ContentsNotification>.Instance.IsContentsAvailable(NotificationType.NEW_WHOLE_CHATTING))
            {
                newChatNotificationList[(int)MenuType.WHOLE].gameObject.SetActive(true);
            }
            else
            {
                newChatNotificationList[(int)MenuType.WHOLE].gameObject.SetActive(false);
            }
        }
    }
}
