/*
 * Shows recommended guilds in a fixed set of pre-placed rows and lets the player search by name,
 * ask for more recommendations, or apply to a listed guild. Start caches each row's components,
 * wires the buttons, subscribes to the packet events and sends the first recommendation request.
 * When a search or recommendation response arrives, updateItemList redraws the rows from the Guild
 * singleton's RecommendedGuildList. A row's position is also its index into that list, so applying
 * reads the list when the button is clicked rather than keeping its own copy.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using GameStruct;

namespace TordeTec
{
    public class GuildListPopup : PopupBase
    {
        /// <summary>
        /// Cached component references for one row, looked up once in Start so redraws need no Find
        /// calls.
        /// </summary>
        class ItemWiget
        {
            public Image       icon;
            public TextMeshProUGUI    guildName;
            public TextMeshProUGUI    leaderName;
            public TextMeshProUGUI    memberCount;
            public TextMeshProUGUI    joinType;
            public TextMeshProUGUI    introduction;
            public Button      applyBtn;
            public TextMeshProUGUI    applyText;
        }

        /// <summary>
        /// Each row needs children at the paths Start looks up, and the number of rows caps how
        /// many guilds can be shown.
        /// </summary>
        public GameObject[] objList;
        ItemWiget[]         itemList;

        public Button       refreshBtn;
        public Button       searchBtn;
        public Button       exitBtn;

        public TMP_InputField  guildNameInputField;

        void Start()
        {
            // These are static events, so the matching removal in OnDestroy is what stops handlers
            // from running on a destroyed popup.
            ProcessPacket.RecvSuccessPacketEvent += processPacket;
            ProcessPacket.RecvFailPacketEvent += RecvFailPacketHandler;

            itemList = new ItemWiget[objList.Length];

            int index = 0;
            foreach (var item in objList)
            {
                itemList[index] = new ItemWiget();
                itemList[index].icon         = item.transform.Find("IconFrame/Icon"          ).gameObject.GetComponent<Image>();
                itemList[index].guildName    = item.transform.Find("GuildName"               ).gameObject.GetComponent<TextMeshProUGUI>();
                itemList[index].memberCount  = item.transform.Find("MemberCount"             ).gameObject.GetComponent<TextMeshProUGUI>();
                itemList[index].leaderName   = item.transform.Find("LeaderName"              ).gameObject.GetComponent<TextMeshProUGUI>();
                itemList[index].joinType     = item.transform.Find("JoinType"                ).gameObject.GetComponent<TextMeshProUGUI>();
                itemList[index].introduction = item.transform.Find("IntroductionFrame/Text"  ).gameObject.GetComponent<TextMeshProUGUI>();
                itemList[index].applyBtn     = item.transform.Find("Button_Apply"            ).gameObject.GetComponent<Button>();
                itemList[index].applyText    = item.transform.Find("Button_Apply/Text"       ).gameObject.GetComponent<TextMeshProUGUI>();

                // Each lambda captures its own copy of the row number. If it captured index
                // instead, every button would see its final value; with three rows, all three
                // would call applyGuild(3).
                int idx = index;
                itemList[index].applyBtn.onClick.AddListener(() =>
                {
                    applyGuild(idx);
                });

                itemList[index].applyText.text = SingletonObject<DataText>.Instance.GetText("TEXT_APPLY_GUILD");

                ++index;
            }
            
            searchBtn.transform.Find("Text").gameObject.GetComponent<TextMeshProUGUI>().text = SingletonObject<DataText>.Instance.GetText("TEXT_SEARCH");

            searchBtn.onClick.AddListener(() =>
            {
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
                searchGuild();
            });

            refreshBtn.onClick.AddListener(() => 
            {
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
                refreshGuildList();
            });

            exitBtn.onClick.AddListener(() =>
            {
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP");
                Hide();
            });

            // The rows are filled only when the response comes back through processPacket.
            refreshGuildList();
        }

        void OnDestroy()
        {
            ProcessPacket.RecvSuccessPacketEvent -= processPacket;
            ProcessPacket.RecvFailPacketEvent -= RecvFailPacketHandler;
        }

        public override void OnEnable()
        {
            if (null != SingletonObject<PopupManager>.Instance)
            {
                SingletonObject<PopupManager>.Instance.AddPopup(this);
            }
            // On the first activation OnEnable runs before Start, so itemList is still null here
            // and drawing waits for the response to Start's request.
            if (itemList == null)
                return;
            
            updateItemList();
        }

        private void searchGuild()
        {
            // Only names of 2 to 15 characters are sent. A one-character or sixteen-character name
            // shows a notification and sends no request.
            if (guildNameInputField.text.Length < 2 || 15 < guildNameInputField.text.Length)
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("CREATE_GUILD_FAIL_INVALID_GUILD_NAME"));
                return;
            }

            SendPacket.Guild.SearchGuildReq(guildNameInputField.text);
        }

        private void refreshGuildList()
        {
            // Sends the index kept by the Guild singleton. How that index advances is handled
            // there.
            SendPacket.Guild.GetGuildRecommendationReq(SingletonObject<Guild>.Instance.NextRecommendedIndex);
        }

        private void applyGuild(int index)
        {
            var recomList = SingletonObject<Guild>.Instance.RecommendedGuildList;
            // If the list now holds fewer entries than the row index, for example two entries and
            // the third row's button, the click does nothing.
            if (recomList.Count <= index)
                return;

            SendPacket.Guild.ApplyGuildReq(recomList[index].Prop.GuildNo, 0);
        }

        private void updateItemList()
        {
            var commonData  = SingletonObject<DataGame>.Instance.CommonData;

            var guildList   = SingletonObject<Guild>.Instance.RecommendedGuildList;
            int index = 0;
            foreach (var item in guildList)
            {
                // Guilds beyond the number of rows are skipped. With five rows and eight guilds,
                // only the first five are shown.
                if (itemList.Length <= index)
                    break;

                var widget = itemList[index];

                var eData = commonData.GetGuildEmblemData((int)item.Prop.EmblemId);
                // Without emblem data the row keeps whatever sprite it had before. The member
                // count below behaves the same way when level data is missing.
                if (null != eData)
                {
                    widget.icon.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_GuildMark", eData.IconName);
                }

                widget.guildName.text    = item.Prop.GuildName;
                widget.leaderName.text   = string.Format("{0}: {1}", SingletonObject<DataText>.Instance.GetText("TEXT_GUILD_MEMBER_GRADE_LEADER"),
                    item.GuildLeaderName);

                var lData                = commonData.GetGuildLevelData((int)item.Prop.GuildLevel);
                if (null != lData)
                {
                    widget.memberCount.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_GUILD_MEMBER_COUNT", 
                        item.CurrentMemberCount, lData.MaxMember);
                }
                // A JoinType of 0 shows the free-join text, and any other value shows the
                // permission text.
                if (0 == item.Prop.JoinType)
                {
                    widget.joinType.text = SingletonObject<DataText>.Instance.GetText("TEXT_JOIN_FREE");
                }
                else
                {
                    widget.joinType.text = SingletonObject<DataText>.Instance.GetText("TEXT_JOIN_PERMISSION");
                }

                widget.introduction.text = item.Prop.Introduction;

                objList[index].SetActive(true);
                ++index;
            }

            // index continues from the fill loop and hides every unused row. Two guilds with five
            // rows hides rows 2 to 4, and an empty list hides them all.
            for (; index < objList.Length; ++index)
            {
                objList[index].SetActive(false);
            }
        }

        private void processPacket (PROTOCOL protocol, FreeNet.CPacket msg)
        {
            switch (protocol)
            {
            case PROTOCOL.SC_ANSWER_APPLY_GUILD_RES:
                // A positive GuildNo after the apply answer means the player is already in a
                // guild, so the popup closes. Otherwise the application is reported as waiting.
                if (0 < SingletonObject<Player>.Instance.UserProperty.GuildNo)
                {
                    Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_GUILD_JOIN_OK"));
                    Hide();
                }
                else
                {
                    Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_APPLY_GUILD_WAITING_OK"));
                }
                break;

            case PROTOCOL.SC_SEARCH_GUILD_RES:
            case PROTOCOL.SC_GET_GUILD_RECOMMENDATION_RES:
                updateItemList();
                break;
            }
        }

        private void RecvFailPacketHandler(PACKET_RESULT result)
        {
            // This runs for any failed packet with this result, not only searches, and clears the
            // typed name.
            if (PACKET_RESULT.ERR_COMMON_INVALID_PARAMETER == result)
            {
                guildNameInputField.text = "";
            }
        }
    }
}
