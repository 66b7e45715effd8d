/*
 * Lets the player report or block another user by a nickname typed into the input field, and open
 * the block list popup. Both actions run the same checks in this order: non-empty text, a name
 * that matches the game's name pattern once whitespace is removed, and not the player's own name.
 * Each failed check except empty text shows a notification. Reporting also needs a minimum reached
 * league and then sends a request to the server, while blocking adds to a locally stored list. A
 * failure packet from the server clears the input, except for one result code.
 */
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using Newtonsoft.Json;

using GameEnum;
using GameStruct;

namespace TordeTec
{
    public class ChatViolationReport : PopupBase
    {
        public TextMeshProUGUI titleText;
        public TextMeshProUGUI descText;
        public TextMeshProUGUI placeholderText;
        public TMP_InputField inputField;
        public Button violationReportBtn;
        public Button blockBtn;
        public Button blockUserListBtn;
        public Button exitBtn;
        public TextMeshProUGUI violationReportText;
        public TextMeshProUGUI blockText;
        public TextMeshProUGUI blockUserListText;

        public GameObject chatBlockUser;

        void Start()
        {
            // Subscribed in Start and removed in OnDestroy, because the event is static and would
            // otherwise keep calling a destroyed popup.
            ProcessPacket.RecvFailPacketEvent += RecvFailPacketHandler;

            this.exitBtn.onClick.AddListener(()=>
            {
                Hide();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP");

            });
            violationReportBtn.onClick.AddListener(()=>
            {
                reportViolation();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");

            });

            blockBtn.onClick.AddListener(()=>
            {
                blockUser();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");

            });

            blockUserListBtn.onClick.AddListener(()=>
            {
                showBlockList();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");

            });

            titleText.text = SingletonObject<DataText>.Instance.GetText(message_text.TEXT_CHAT_REPORT_TITLE.ToString());
            descText.text = SingletonObject<DataText>.Instance.GetText(message_text.TEXT_CHAT_REPORT_DESC.ToString());
            placeholderText.text = SingletonObject<DataText>.Instance.GetText(message_text.TEXT_CHAT_REPORT_NICKNAME.ToString());

            violationReportText.text = SingletonObject<DataText>.Instance.GetText("TEXT_VIOLATION_REPORT");
            blockText.text = SingletonObject<DataText>.Instance.GetText("TEXT_BLOCK");
            blockUserListText.text = SingletonObject<DataText>.Instance.GetText("TEXT_BLOCK_LIST");
        }

        void OnDestroy()
        {
            ProcessPacket.RecvFailPacketEvent -= RecvFailPacketHandler;
        }

        /// <summary>
        /// Fills the nickname field, so a caller can open the popup with a user already chosen.
        /// </summary>
        public void SetUser(string userName)
        {
            inputField.text = userName;
        }

        /// <summary>
        /// Only the whitespace-stripped copy is matched; callers keep using the original text for
        /// the checks that follow.
        /// </summary>
        private bool checkUserName(string userName){
            string userName_no_space = GameLogic.Instance.RemoveWhiteSpace(userName);
            var userNamePattern = GameLogic.Instance.GetNameRegexPattern();
            if (false == Regex.IsMatch(userName_no_space, userNamePattern, RegexOptions.Singleline))
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText(message_text.TEXT_NOTIFICATION_CREATE_USER_WRONG_NAME.ToString()));
                return false;
            }
            return true;
        }

        private void reportViolation()
        {
            var userName = inputField.text;
            if (userName.Length < 1)
            {
                return;
            }
            if(false == checkUserName(userName)){
                return;
            }
            if(userName == SingletonObject<Player>.Instance.UserName){
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_REPORT_CHAT_VIOLATION_FAIL_SELF_REPORT"));
                return;
            }
            // The rule value comes from server rule data and is cast to int to compare with the
            // highest league the player has reached. The notification names that required league.
            var leagueLimit = (int)SingletonObject<DataGame>.Instance.CommonData.GetRuleServer("LEAGUE_LIMIT_FOR_CHAT_VIOLATION_REPORT");
            if(SingletonObject<Player>.Instance.MaxLeagueId < leagueLimit){
                Popup.Notification(SingletonObject<DataText>.Instance.GetTextValue("TEXT_NOTIFICATION_REPORT_CHAT_VIOLATION_FAIL_LEVEL_LIMIT",new System.Object[]{SingletonObject<DataGame>.Instance.GetLeagueName(leagueLimit)}));
                return;
            }
            // A player whose block reason is CHATTING_REPORT gets no request sent and no
            // notification.
            if(SingletonObject<Player>.Instance.UserProperty.BlockReason == (int)BlockReason.CHATTING_REPORT){
                return;
            }
            SendPacket.Chat.ReportChatViolationREq(userName);
        }
        private void blockUser()
        {
            var userName = inputField.text;
            if (userName.Length < 1)
            {
                return;
            }
            if(false == checkUserName(userName)){
                return;
            }
            if(userName == SingletonObject<Player>.Instance.UserName){
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_CHATTING_BLOCK_FAIL_DO_NOT_BLOCK_SELF"));
                return;
            }

            if(SingletonObject<DataGame>.Instance.clientStoredData.IsBlockUser(userName)){
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_CHATTING_BLOCK_FAIL_ALREADY_BLOCKED"));
                return;
            }

            // 30 matches the number of rows ChatBlockUser builds, so blocking from here stops at
            // 30 entries.
            if(30 <= SingletonObject<DataGame>.Instance.clientStoredData.BlockUserList.Count){
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_CHATTING_BLOCK_FAIL_BLOCK_LIMIT_EXCEEDED"));
                return;
            }

            // Whether the local add succeeds decides which notification shows.
            if(SingletonObject<DataGame>.Instance.clientStoredData.AddBlockUser(inputField.text)){
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_CHATTING_BLOCK_SUCCESS"));
                return;
            }
            Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_CHATTING_BLOCK_FAIL"));

        }
        private void showBlockList(){
            chatBlockUser.SetActive(true);
        }

        /// <summary>
        /// Any failure result other than FU_REWARD_DISCARD_GEM empties the nickname field, whether
        /// or not the failure came from a request sent here.
        /// </summary>
        private void RecvFailPacketHandler(PACKET_RESULT result)
        {
            if (result == PACKET_RESULT.FU_REWARD_DISCARD_GEM)
            {
                return;
            }
            this.inputField.text = "";
        }
    }
}
