/*
 * Shows a ranked list of guilds in a fixed set of row objects, along with the player's own guild
 * score. Awake wraps each row object in a widget record by finding its named children, and it
 * fills the fixed header texts. SetRankingData stores the list, the score and the region subtitle,
 * and updateItemList draws rows from what was stored. Data set before Awake is drawn later by
 * Start.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using Spine.Unity;
using UnityEngine.Events;
using TMPro;

namespace TordeTec
{
    public class TowerRankingPopup : PopupBase
    {
        private class ItemWiget
        {
            public GameObject frame;
            public TextMeshProUGUI rank;
            public TextMeshProUGUI guildName;
            public TextMeshProUGUI score;
            public Image topRankerIcon;
        }

        public GameObject[] objList;
        /// <summary>
        /// This is built in Awake with one entry per objList element, in the same order, so ranking
        /// entry i is drawn on objList[i].
        /// </summary>
        ItemWiget[] itemList;
        public TextMeshProUGUI title;
        public TextMeshProUGUI subTitle;
        public TextMeshProUGUI myRank;
        public TextMeshProUGUI myScore;
        public TextMeshProUGUI refreshInfo;

        public Button btnExit;

        private List<GameStruct.TowerRankingGuildInfo> rankingList;
        private long myGuildScore;

        void Awake()
        {
            btnExit.onClick.AddListener(() =>
            {
                Hide(false);
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP");
            });

            itemList = new ItemWiget[objList.Length];

            int index = 0;
            // Each row object needs children named Text_Rank, Text_Name, Text_Score and
            // Icon_Medal; if one is missing, Find returns null and the gameObject access throws.
            foreach (GameObject obj in objList)
            {
                itemList[index] = new ItemWiget();
                itemList[index].frame = obj;
                itemList[index].rank = obj.transform.Find("Text_Rank").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[index].guildName = obj.transform.Find("Text_Name").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[index].score = obj.transform.Find("Text_Score").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[index].topRankerIcon = obj.transform.Find("Icon_Medal").gameObject.GetComponent<Image>();

                index++;
            }

            title.text = SingletonObject<DataText>.Instance.GetText("TEXT_MENU_RANK");
            myRank.text = SingletonObject<DataText>.Instance.GetText("TEXT_TOWER_RANKING_MY_GUILD_INFO");
            refreshInfo.text = SingletonObject<DataText>.Instance.GetText("TEXT_TOWER_RANKING_DESC");
        }

        // Start is called before the first frame update
        void Start()
        {
            updateItemList();
        }

        public void SetRankingData(int regionId, long guildScore, List<GameStruct.TowerRankingGuildInfo> list)
        {
            rankingList = list;
            myGuildScore = guildScore;
            subTitle.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_TOWER_RANKIING_INFO", regionId);

            // itemList stays null until Awake runs, so before that the data is only stored and
            // Start draws it.
            if (null != itemList)
            {
                updateItemList();
            }
        }

        private void updateItemList()
        {
            int rankingCount = 0;
            // A null list counts as empty, which hides every row.
            if (null != rankingList)
            {
                rankingCount = rankingList.Count;
            }

            int index = 0;
            foreach (ItemWiget widget in itemList)
            {
                // Rows past the end of the list are hidden; index is not advanced here, but once
                // this condition holds it holds for every later row. For example, 5 entries with
                // 10 rows show rows 0 to 4 and hide rows 5 to 9.
                if (rankingCount <= index)
                {
                    widget.frame.SetActive(false);
                    continue;
                }

                widget.frame.SetActive(true);
                int rank = index + 1;
                var rankingData = rankingList[index];
                string guildName = rankingData.GuildName;
                string score = rankingData.Score.ToMoneyString();

                widget.guildName.text = guildName;
                // The first three places show the medal icon instead of the rank number, while the
                // rank text is still written either way.
                if (3 > index)
                {
                    widget.rank.gameObject.SetActive(false);
                    widget.topRankerIcon.gameObject.SetActive(true);
                }
                else
                {
                    widget.rank.gameObject.SetActive(true);
                    widget.topRankerIcon.gameObject.SetActive(false);
                }
                widget.rank.text = rank.ToString();
                widget.score.text = score;
                
                index++;
            }
            // The guild's own score is written even when the list is empty.
            myScore.text = myGuildScore.ToMoneyString();
        }
    }
}
