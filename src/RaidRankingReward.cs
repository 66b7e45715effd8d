/*
 * Shows the raid ranking reward popup, with a personal tab and a guild tab, and lets the player
 * claim the reward for the selected tab. Awake wires the buttons, caches the row widgets from
 * objList into itemList and sets the static texts, so it must run before any refresh.
 * updateItemList rebuilds the rows, the player's rank text and the claim button state from the
 * reward table and the player's stored ranking data. It runs on Start, on every tab change and
 * whenever a raid ranking reward or my-raid-ranking packet arrives.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using GameStruct;

namespace TordeTec
{
    public class RaidRankingReward : PopupBase
    {
        public GameObject[] menuList;
        /// <summary>
        /// Selected tab, used both as an index into menuList and to choose the reward table; it
        /// starts at PERSONAL, the first enum value, until ChangeMenu is called.
        /// </summary>
        public MenuType currentType;
        
        public GameObject[] objList;
        /// <summary>
        /// Built in Awake with one entry per objList element at the same index, so updateItemList
        /// can fill row n through itemList[n].
        /// </summary>
        private ItemWiget[] itemList;
		public TMPro.TextMeshProUGUI title;
		public TMPro.TextMeshProUGUI subTitle;

        public TMPro.TextMeshProUGUI rewardRank;
        public TMPro.TextMeshProUGUI myRank;
        public TMPro.TextMeshProUGUI refreshInfo;
        
        
		public UnityEngine.UI.Button btnGetReward;
		public UnityEngine.UI.Button btnExit;
        
        private void Awake()
        {
            // The handler stays subscribed until OnDestroy, so packets still refresh the rows
            // while the popup is hidden but not destroyed.
            ProcessPacket.RecvSuccessPacketEvent += processPacket;

            btnGetReward.onClick.AddListener(() =>
            {
                getReward();

                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
            });
            
            btnExit.onClick.AddListener(() =>
            {
                Hide(false);

                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP");
            });
			// Each lambda captures its own copy t, because the loop variable i is shared by all
			// iterations and would otherwise be one past GUILD when any button is clicked.
			for (MenuType i = MenuType.PERSONAL; i <= MenuType.GUILD; i++)
			{
				MenuType t = i;
				menuList[(int)i].GetComponent<Button>().onClick.AddListener(() =>
				{
					ChangeMenu(t);
					SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
				});
			}
			// Tab indices 0 and 1 match the enum values PERSONAL = 0 and GUILD = 1, which the
			// (int) casts on menuList also rely on.
			menuList[0].transform.Find("Text").GetComponent<TMPro.TextMeshProUGUI>().text =
				SingletonObject<DataText>.Instance.GetText("TEXT_PERSONAL");
			menuList[1].transform.Find("Text").GetComponent<TMPro.TextMeshProUGUI>().text =
				SingletonObject<DataText>.Instance.GetText("TEXT_GUILD");

			itemList = new ItemWiget[objList.Length];

            int i1 = 0;
            foreach (GameObject item in objList)
            {
                itemList[i1] = new ItemWiget();
                // Each row object needs children named Text_Rank, Icon_Item and Text_Score; if one
                // is missing, Find returns null and reading .gameObject throws.
                itemList[i1].rank = item.transform.Find("Text_Rank").gameObject.GetComponent<TMPro.TextMeshProUGUI>();
                itemList[i1].rewardIcon = item.transform.Find("Icon_Item").gameObject.GetComponent<Image>();
                itemList[i1].reward = item.transform.Find("Text_Score").gameObject.GetComponent<TMPro.TextMeshProUGUI>();

                i1++;
            }
            
            title.text = SingletonObject<DataText>.Instance.GetText("TEXT_RAID_RANKING_REWARD");
            subTitle.text = SingletonObject<DataText>.Instance.GetText("TEXT_DUEL_REWARD_INFORMATION_BY_RANK");
            rewardRank.text = SingletonObject<DataText>.Instance.GetText("TEXT_REWARD_RANK");
            refreshInfo.text = SingletonObject<DataText>.Instance.GetText("TEXT_RAID_RANKING_REWARD_RESET_INFO");
            btnGetReward.transform.Find("Text").GetComponent<TMPro.TextMeshProUGUI>().text = SingletonObject<DataText>.Instance.GetText("TEXT_GET_REWARD");
        }

        void processPacket(PROTOCOL protocol, FreeNet.CPacket msg)
        {
            // The packet body is not read; the refresh takes its values from the player's storage
            // and the reward table.
            if (protocol == PROTOCOL.GET_RAID_RANKING_REWARD_ACK || protocol == PROTOCOL.GET_MY_RAID_RANKING_ACK)
            {
                updateItemList();
            }
        }
        
        void Start()
        {
            // Start runs after Awake, so itemList is already built here.
            updateItemList();
        }

        private void OnDestroy()
        {
            ProcessPacket.RecvSuccessPacketEvent -= processPacket;
        }

		public void ChangeMenu(MenuType type)
		{
			currentType = type;

			updateMenu();
			updateItemList();
		}

		void updateMenu()
		{
			// Every tab text is first set to gray, then only the selected tab is set to white, so
			// the previous selection never stays highlighted.
			ColorUtility.TryParseHtmlString("#BFBFBF", out Color c);
			foreach (GameObject item in menuList)
			{
				item.transform.Find("Text").gameObject.GetComponent<TMPro.TextMeshProUGUI>().color = c;
			}

			ColorUtility.TryParseHtmlString("#FFFFFF", out c);
			menuList[(int)currentType].transform.Find("Text").gameObject.GetComponent<TMPro.TextMeshProUGUI>().color = c;
		}
        
        void getReward()
        {
            // The menu tab maps directly onto the raid type sent to the server; any value other
            // than GUILD claims the personal reward.
            var raidType = GameStruct.RaidType.PERSONAL;
            if (currentType == MenuType.GUILD)
            {
                raidType = GameStruct.RaidType.GUILD;
            }
            
            SendPacket.Server.GetRaidRankingRewardReq(raidType);
        }
        
		void updateItemList()
		{
            List<GameStruct.RaidRankingRewardData> list = null;

            var raidProp = SingletonObject<Player>.Instance.Storage.RaidRankingProp;
			if (currentType == MenuType.PERSONAL)
			{
				list = SingletonObject<DataGame>.Instance.CommonData.GetRaidRankingRewards(GameStruct.RaidType.PERSONAL);

                // A reward rank of zero or below is shown as out of rank.
                if (0 < raidProp.RewardRank)
                {
                    myRank.text = raidProp.RewardRank.ToString();
                }
                else
                {
                    myRank.text = SingletonObject<DataText>.Instance.GetText("TEXT_OUT_OF_RANK");
                }
                
                // Claiming is allowed only with a positive reward rank and a GetReward flag of
                // zero; any other flag value disables the button.
                if (0 < raidProp.RewardRank && raidProp.GetReward == 0)
                {
                    btnGetReward.interactable = true;
                }
                else
                {
                    btnGetReward.interactable = false;
                }
            }
			else
			{
                list = SingletonObject<DataGame>.Instance.CommonData.GetRaidRankingRewards(GameStruct.RaidType.GUILD);
                if (0 < raidProp.GuildRewardRank)
                {
                    myRank.text = raidProp.GuildRewardRank.ToString();
                }
                else
                {
                    myRank.text = SingletonObject<DataText>.Instance.GetText("TEXT_OUT_OF_RANK");
                }

                if (0 < raidProp.GuildRewardRank && raidProp.GetGuildReward == 0)
                {
                    btnGetReward.interactable = true;
                }
                else
                {
                    btnGetReward.interactable = false;
                }
            }

			// temp holds the rank of the previous entry, so each row past the top three shows the
			// range that starts just after it.
			int temp = 0;
			int index = 0;
			foreach (var item in list)
			{
				var w = itemList[index];
				// Example: entries with ranks 1, 2, 3 and 10 show three single ranks, and the
				// fourth row shows the ranks for 4 (temp 3 + 1) through 10.
				if (item.Rank <= 3)
				{
					w.rank.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_RANK", item.Rank);
				}
				else
				{
					w.rank.text = string.Format("{0}-{1}", SingletonObject<DataText>.Instance.GetTextValue("TEXT_RANK", temp + 1),
						SingletonObject<DataText>.Instance.GetTextValue("TEXT_RANK", item.Rank));
				}

				w.reward.text = item.Reward.Value.ToMoneyString();
				w.rewardIcon.sprite = SingletonObject<DataGame>.Instance.GetItemIconSprite(item.Reward.ItemType, item.Reward.DataId);

				temp = item.Rank;
				index++;
			}
			
		}
        
        private class ItemWiget
        {
            public TMPro.TextMeshProUGUI rank;
            public Image rewardIcon;
            public TMPro.TextMeshProUGUI reward;
        }
        
        public enum MenuType
        {
        	PERSONAL,
        	GUILD,
        }
    }
}
