/*
 * Lists guild join applicants in a fixed set of pre-placed rows and lets the player accept or
 * refuse each one. Start caches each row's child widgets into an ItemWiget, binds both buttons to
 * the row's index and fills the rows. processPacket refills the rows whenever one of five guild
 * protocols succeeds. Row i always stands for entry i of the Guild singleton's
 * AdmissionWaitingList, and the click handlers read that list again at click time. The packet
 * subscription made in Start is removed in OnDestroy.
 */
using com.ootii.Messages;
using DG.Tweening;
using FreeNet;
using GameStruct;
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace TordeTec
{
    public class AcceptGuildAdmission : MonoBehaviour
    {
        /// <summary>
        /// Row objects set in the inspector. Their count caps how many applicants can show, and
        /// each must have the child paths looked up in Start, because Transform.Find returns null
        /// for a missing path and the following .gameObject then throws.
        /// </summary>
        public GameObject[] objList;
        /// <summary>
        /// Parallel to objList: itemList[i] holds the cached widgets of objList[i].
        /// </summary>
        private ItemWiget[] itemList;

        void Start()
        {
            ProcessPacket.RecvSuccessPacketEvent += new ProcessPacket.RecvSuccessPacketHandler(processPacket);
            itemList = new ItemWiget[objList.Length];

            var index = 0;
            foreach (var obj in objList)
            {
                itemList[index] = new ItemWiget();
                itemList[index].icon = obj.transform.Find("IconFrame/Icon").gameObject.GetComponent<Image>();
                itemList[index].militaryRank = obj.transform.Find("MilitaryRank").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[index].level = obj.transform.Find("Level").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[index].name = obj.transform.Find("UserName").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[index].actionAcceptBtn = obj.transform.Find("Button_Accept").gameObject.GetComponent<Button>();
                itemList[index].actionAcceptText = obj.transform.Find("Button_Accept/Text").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[index].actionRefuseBtn = obj.transform.Find("Button_Refuse").gameObject.GetComponent<Button>();
                itemList[index].actionRefuseText = obj.transform.Find("Button_Refuse/Text").gameObject.GetComponent<TextMeshProUGUI>();

                // Per-row copy of the loop index, so each lambda keeps its own row; capturing
                // index itself would make every button pass 3 when there are three rows.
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
            updateItemList();
        }

        private void accetpAdmission(int index)
        {
            var leader = SingletonObject<Guild>.Instance.GetMember(SingletonObject<Player>.Instance.UserNo);
            // Only members whose grade is 1 or 2 may act, and a player not found as a member gets
            // the same refusal notice.
            if (null == leader || (1 != leader.MemberProp.Grade && 2 != leader.MemberProp.Grade)) // 길드장 or 부길드장이 아니면
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("COMMON_GUILD_FAIL_NO_AUTHORITY"));
                return;
            }

            var item = SingletonObject<Guild>.Instance.AdmissionWaitingList;
            // Out-of-range rows are ignored, e.g. a click on row 4 when the list holds 4 entries
            // (indices 0 to 3).
            if (item.Count <= index)
            {
                return;
            }

            // Only the request is sent here; the rows are redrawn when ACCEPT_GUILD_ADMISSION_ACK
            // comes back through processPacket.
            SendPacket.Guild.AcceptGuildAdmissionReq(item[index].Prop.UserNo);
        }

        private void refuseAdmission(int index)
        {
            var leader = SingletonObject<Guild>.Instance.GetMember(SingletonObject<Player>.Instance.UserNo);
            if (null == leader || (1 != leader.MemberProp.Grade && 2 != leader.MemberProp.Grade)) // 길드장 or 부길드장이 아니면
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("COMMON_GUILD_FAIL_NO_AUTHORITY"));
                return;
            }

            var item = SingletonObject<Guild>.Instance.AdmissionWaitingList;
            if (item.Count <= index)
            {
                return;
            }

            SendPacket.Guild.RefuseGuildAdmissionReq(item[index].Prop.UserNo);
        }


        /// <summary>
        /// Fills the first min(applicants, rows) rows in list order and hides every row after them.
        /// With 5 rows and 2 applicants, rows 0 and 1 show and rows 2 to 4 hide; with 7 applicants,
        /// only the first 5 show.
        /// </summary>
        private void updateItemList()
        {
            var commonData = SingletonObject<DataGame>.Instance.CommonData;

            var itemData = SingletonObject<Guild>.Instance.AdmissionWaitingList;
            var index = 0;
            foreach (var data in itemData)
            {
                if (itemList.Length <= index)
                    break;

                ItemWiget item = itemList[index];

                // The applicant's League id selects the league entry that supplies both the atlas
                // icon name and the rank text key.
                var leagueData = commonData.GetLeagueByDataId(data.League);

                item.icon.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_LeagueIcon", leagueData.IconImg);
                item.militaryRank.text = SingletonObject<DataText>.Instance.GetText(leagueData.NameAlias);
                item.level.text = "Lv." + data.Level.ToString();
                item.name.text = string.Format("{0}: {1}", SingletonObject<DataText>.Instance.GetText("TEXT_APPLICANT"), data.UserName);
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

        /// <summary>
        /// Ignores msg and rebuilds from the Guild singleton on list notices, resigns, kicks and
        /// admission acks; every other protocol is ignored.
        /// </summary>
        private void processPacket(PROTOCOL protocol, FreeNet.CPacket msg)
        {
            switch (protocol)
            {
                case PROTOCOL.GUILD_ADMISSION_WAITING_LIST_NOTIFY:
                case PROTOCOL.GUILD_MEMBER_RESIGN_ACK: // 길드 탈퇴
                case PROTOCOL.GUILD_MEMBER_KICK_ACK: // 길드원 추방 
                case PROTOCOL.ACCEPT_GUILD_ADMISSION_ACK: // 입단 승인
                case PROTOCOL.REFUSE_GUILD_ADMISSION_ACK: // 입단 거부
                    updateItemList();
                    break;
            }
        }

        private class ItemWiget
        {
            public Image icon;
            public TextMeshProUGUI militaryRank;
            public TextMeshProUGUI level;
            public TextMeshProUGUI name;

            public Button actionAcceptBtn;
            public TextMeshProUGUI actionAcceptText;
            public Button actionRefuseBtn;
            public TextMeshProUGUI actionRefuseText;
        }
    }

}
