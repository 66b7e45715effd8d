/*
 * Lets a guild member edit the guild notice. The field is filled from GuildProp.Notice whenever
 * the panel is enabled. confirmAction checks the member's grade and sends the text, and replies
 * from ProcessPacket either show a notification or clear the field.
 */
namespace TordeTec
{
    using Newtonsoft.Json;
    using TMPro;
    using GameStruct;
    using UnityEngine;


    public class ModifyGuildNotice : MonoBehaviour
    {
        public TextMeshProUGUI descText;
        public TextMeshProUGUI placeholderText;
        public TMP_InputField inputField;
        public UnityEngine.UI.Button confirmBtn;


        void Start()
        {
            // Removed again in OnDestroy so the events stop calling into this component once it is
            // destroyed.
            ProcessPacket.RecvSuccessPacketEvent += processPacket;
            ProcessPacket.RecvFailPacketEvent += RecvFailPacketHandler;

            confirmBtn.onClick.AddListener(() => {
                confirmAction();
                SoundManager.Instance.PlaySFX("SOUND_SFX_BUTTON");
            });

            descText.text = DataText.Instance.GetText("TEXT_GUILD_MODIFY_NOTICE_DESC");
            placeholderText.text = DataText.Instance.GetText("TEXT_GUILD_MODIFY_NOTICE_DESC_2");
            confirmBtn.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = DataText.Instance.GetText("TEXT_OK");
        }


        /// <summary>
        /// Reloads the stored notice on every show, replacing any unsent text.
        /// </summary>
        void OnEnable()
        {
            inputField.text = Guild.Instance.GuildProp.Notice;
        }

        void OnDestroy()
        {
            ProcessPacket.RecvSuccessPacketEvent -= processPacket;
            ProcessPacket.RecvFailPacketEvent -= RecvFailPacketHandler;
        }


        void confirmAction()
        {
            var member = Guild.Instance.GetMember(Player.Instance.UserNo);
            // Both grade 1 and grade 2 may change the notice. Anyone else, or a player not found
            // in the guild, gets the no-authority notice.
            if (member == null || (1 != member.MemberProp.Grade && 2 != member.MemberProp.Grade))
            {
                Popup.Notification(DataText.Instance.GetText("COMMON_GUILD_FAIL_NO_AUTHORITY"));
                return;
            }

            // An empty notice is dropped silently, with no popup and no request.
            if (inputField.text.Length < 1)
            {
                return;
            }

            SendPacket.Guild.ChangeGuildNoticeReq(inputField.text);
        }


        void processPacket(PROTOCOL protocol, FreeNet.CPacket msg)
        {
            switch (protocol)
            {
                case PROTOCOL.REQ_GUILD_NOTICE_CHANGE_ACK:
                    {
                        Popup.Notification(DataText.Instance.GetText("TEXT_GUILD_MODIFY_NOTICE_OK"));
                    }
                    break;
            }
        }


        /// <summary>
        /// Unlike ModifyGuildInfo, every failure code except MARK_FILTERING_SUCCEEDED clears the
        /// input, whatever the code is.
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

                default:
                    {
                        inputField.text = "";
                    }
                    break;
            }
        }
    }
}
