/*
 * Lists guild invitations from the Guild singleton's InvitationList in a fixed set of rows, each
 * with accept and refuse buttons. Start caches each row's widgets, binds the buttons to the row
 * index and fills the rows. OnEnable registers with PopupManager and refills the rows once Start
 * has run, and GUILD_INVATITION_LIST_NOTIFY refills them too. Button handlers read InvitationList
 * again at click time, so row i stands for entry i. An accept ack shows a notice and closes the
 * popup, and OnDestroy removes the packet subscription.
 */
using FreeNet;
using GameStruct;
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace TordeTec
{
    public class GuildInvitationPopup : PopupBase
    {
        /// <summary>
        /// Pre-placed rows. Their count caps how many invitations show, and each needs the child
        /// paths looked up in Start.
        /// </summary>
        public GameObject[] objList;
        ItemWiget[] itemList;
        public Button exitBtn;

        void Start()
        {
            ProcessPacket.RecvSuccessPacketEvent += new ProcessPacket.RecvSuccessPacketHandler(processPacket);

            itemList = new ItemWiget[objList.Length];

            var index = 0;
            foreach (var obj in objList)
            {
                itemList[index] = new ItemWiget();
                itemList[index].icon = obj.transform.Find("MarkFrame/Icon").gameObject.GetComponent<Image>();
                itemList[index].guildName = obj.transform.Find("GuildName").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[index].registrationDate = obj.transform.Find("RegistrationDate").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[index].actionAcceptBtn = obj.transform.Find("Button_Accept").gameObject.GetComponent<Button>();
                itemList[index].actionAcceptText = obj.transform.Find("Button_Accept/Text").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[index].actionRefuseBtn = obj.transform.Find("Button_Refuse").gameObject.GetComponent<Button>();
                itemList[index].actionRefuseText = obj.transform.Find("Button_Refuse/Text").gameObject.GetComponent<TextMeshProUGUI>();

                // Per-row copy of the index, so each button's lambda keeps its own row rather than
                // the final loop value.
                var tmp = index;

                itemList[index].actionAcceptBtn.onClick.AddListener(() =>
                {
                    accetpAdmission(tmp);
                });

                itemList[index].actionRefuseBtn.onClick.AddListener(() =>
                {
                    refuseAdmission(tmp);
                });

                itemList[index].actionAcceptText.text = SingletonObject<DataText>.Instance.GetText("TEXT_GUILD_JOIN_APPROVE");
                itemList[index].actionRefuseText.text = SingletonObject<DataText>.Instance.GetText("TEXT_GUILD_JOIN_REFUSE");

                index++;
            }

            exitBtn.onClick.AddListener(() =>
            {
                SoundManager.Instance.PlaySFX("SOUND_EFFECT_POPUP");
                Hide(false);
            });


            updateItemList();
        }

        public override void OnEnable()
        {
            if (null != SingletonObject<PopupManager>.Instance)
            {
                SingletonObject<PopupManager>.Instance.AddPopup(this);
            }

            // OnEnable runs before Start, so on the first enable the rows are not built yet; Start
            // fills them itself.
            if (null == itemList)
            {
                return;
            }
            updateItemList();
        }

        private void accetpAdmission(int index)
        {
            var item = SingletonObject<Guild>.Instance.InvitationList;
            // Ignores rows past the end of the current list.
            if (item.Count <= index)
            {
                return;
            }

            // Accepting an invitation is sent as ApplyGuildReq with the inviting guild's number
            // and a fixed second argument of 1.
            SendPacket.Guild.ApplyGuildReq(item[index].Prop.GuildNo, 1);
        }

        private void refuseAdmission(int index)
        {
            var item = SingletonObject<Guild>.Instance.InvitationList;
            if (item.Count <= index)
            {
                return;
            }

            SendPacket.Guild.RefuseGuildInvitationReq(item[index].Prop.GuildNo);
        }


        /// <summary>
        /// Shows invitations in list order in the first rows and hides the rest; invitations beyond
        /// the row count are not shown.
        /// </summary>
        private void updateItemList()
        {
            var commonData = SingletonObject<DataGame>.Instance.CommonData;

            var itemData = SingletonObject<Guild>.Instance.InvitationList;
            var index = 0;
            foreach (var data in itemData)
            {
                if (itemList.Length <= index)
                    break;

                ItemWiget item = itemList[index];

                var emblemData = SingletonObject<DataGame>.Instance.CommonData.GetGuildEmblemData(data.EmblemId);
                // Without emblem data the icon is left as it was, which may be the sprite of an
                // invitation shown earlier in this row.
                if (null != emblemData)
                {
                    item.icon.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_GuildMark", emblemData.IconName);
                }
                // The invite time is formatted as year-month-day with a 24-hour clock.
                item.registrationDate.text = string.Format("{0}: {1}", SingletonObject<DataText>.Instance.GetText("TEXT_GUILD_INVITATION_REGISTRATION"), data.Prop.InvitedDate.ToString("yyyy-MM-dd HH:mm:ss"));
                item.guildName.text = data.GuildName;
                objList[index].SetActive(true);

                index++;
            }

            for (; index < objList.Length; ++index)
            {
                objList[index].SetActive(false);
            }
        }

        void OnDestroy()
        {
            ProcessPacket.RecvSuccessPacketEvent -= new ProcessPacket.RecvSuccessPacketHandler(processPacket);
        }

        private void processPacket(PROTOCOL protocol, CPacket msg)
        {
            switch (protocol)
            {
                // An accepted invitation closes the whole popup after the notice instead of
                // redrawing the rows.
                case PROTOCOL.ACCEPT_GUILD_INVITATION_ACK:
                    Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_GUILD_JOIN_OK"));
                    Hide(false);
                    break;
                case PROTOCOL.GUILD_INVATITION_LIST_NOTIFY:
                    updateItemList();
                    break;
            }
        }

        private class ItemWiget
        {
            public Image icon;
            public TextMeshProUGUI guildName;
            public TextMeshProUGUI registrationDate;

            public Button actionAcceptBtn;
            public TextMeshProUGUI actionAcceptText;
            public Button actionRefuseBtn;
            public TextMeshProUGUI actionRefuseText;
        }
    }

}
