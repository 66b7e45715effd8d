/*
 * Changes a guild member's grade or banishes the member. The caller passes the target user and
 * current grade to SetData, which preselects the matching action. Start wires each button in
 * actionBtnList, in order, to the ActionType values starting at DELEGATE_LEADER. Confirm sends
 * either a grade-change or a banish request, and the popup notifies and closes when the server
 * answers.
 */
using System.Collections.Generic;
using FreeNet;
using GameStruct;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    public class GuildMemberManagementPopup : PopupBase
    {
        /// <summary>
        /// Each value is both the button's index in actionBtnList and one less than the grade
        /// number sent to the server.
        /// </summary>
        private enum ActionType
        {
            INVALID = -1,
            DELEGATE_LEADER = 0,
            APPOINT_CO_LEADER = 1,
            ELITE = 2,
            ADVANCED = 3,
            INTERMEDIATE = 4,
            MEMBER = 5,
            BANISH_MEMBER = 6
        }

        public List<Button> actionBtnList;
        public Button confirmBtn;
        public Button exitBtn;

        ActionType currentType = ActionType.INVALID;
        long targetUserNo = 0;

        void Start()
        {
            ProcessPacket.RecvSuccessPacketEvent += processPacket;

            confirmBtn.onClick.AddListener(()=> 
            {
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
                confirmAction();
            });

            exitBtn.onClick.AddListener(()=>
            {
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP");
                Hide();
            });

            // actionType goes up by one per button, so the i-th button is tied to ActionType i and
            // the list order must match the enum.
            var actionType = ActionType.DELEGATE_LEADER;
            foreach (var item in actionBtnList)
            {
                var type = actionType;
                item.onClick.AddListener(()=>
                {
                    SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
                    selectAction(type);
                });
                ++actionType;
            }
        }

        void OnDestroy()
        {
            ProcessPacket.RecvSuccessPacketEvent -= processPacket;
        }

        public void SetData(long userNo, GuildMemberGrade grade)
        {
            targetUserNo = userNo;

            // Subtracting 1 maps a grade number to its action. A grade of 3 gives 2, ELITE, and
            // highlights that button.
            var actionType = (ActionType)((int)grade - 1);
            selectAction(actionType);
        }

        private void selectAction(ActionType type)
        {
            foreach (var item in actionBtnList)
            {
                // All buttons are dimmed first, then only the chosen one is undimmed.
                item.transform.Find("Disabled").gameObject.SetActive(true);
            }

            actionBtnList[(int)type].transform.Find("Disabled").gameObject.SetActive(false);

            currentType = type;
        }

        private void confirmAction()
        {
            // currentType stays INVALID until SetData or a button chooses an action.
            if (ActionType.INVALID == currentType)
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("SELECT_GUILD_MEMBER_GRADE_TO_CHANGE"));
                return;
            }

            // Each grade action sends its value plus one, from DELEGATE_LEADER sending 1 to MEMBER
            // sending 6. Banishing uses a separate request.
            switch (currentType)
            {
            case ActionType.DELEGATE_LEADER:
                SendPacket.Guild.ChangeGuildMemberGradeReq(targetUserNo, 1);
                break;
            
            case ActionType.APPOINT_CO_LEADER:
                SendPacket.Guild.ChangeGuildMemberGradeReq(targetUserNo, 2);
                break;
            
            case ActionType.ELITE:
                SendPacket.Guild.ChangeGuildMemberGradeReq(targetUserNo, 3);
                break;

            case ActionType.ADVANCED:
                SendPacket.Guild.ChangeGuildMemberGradeReq(targetUserNo, 4);
                break;

            case ActionType.INTERMEDIATE:
                SendPacket.Guild.ChangeGuildMemberGradeReq(targetUserNo, 5);
                break;

            case ActionType.MEMBER:
                SendPacket.Guild.ChangeGuildMemberGradeReq(targetUserNo, 6);
                break;

            case ActionType.BANISH_MEMBER:
                SendPacket.Guild.BanishGuildMemberReq(targetUserNo);
                break;
            }
        }

        private void processPacket(PROTOCOL protocol, CPacket msg)
        {
            switch (protocol)
            {
            case PROTOCOL.SC_BANISH_GUILD_MEMBER_RES:
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_ACTION_COMPLETED"));
                Hide();
                break;
            
            case PROTOCOL.SC_CHANGE_GUILD_MEMBER_GRADE_RES:
                {
                    // The response body holds the grade that was applied, which chooses the
                    // message.
                    var pak = msg.pop_object<ChangeGuildMemberGradeResPacket>();
                    // Grade 1 is what DELEGATE_LEADER sends, so it gets a delegation message
                    // instead of the general one.
                    if (1 == pak.GradeToChange)
                    {
                        Popup.Notification(SingletonObject<DataText>.Instance.GetText("DELEGATE_GUILD_COMPLETED"));
                    }
                    else
                    {
                        Popup.Notification(SingletonObject<DataText>.Instance.GetText("CHANGE_GUILD_MEMBER_GRADE_COMPLETED"));
                    }
                    
                    Hide();
                }
                break;
            }
        }
    }
}
