/*
 * Fills a league info popup with one row per configured league, showing the icon, the name and the
 * rating range. Awake builds the rows once: the template itself is used as the first row and the
 * others are clones. It then fills them and reports quest progress. updateItemList indexes the
 * arrays built in Awake, so the league data count must not grow afterwards.
 */
using DarkTonic.MasterAudio;
using GameStruct;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using TMPro;

namespace TordeTec
{
    public class LeagueInfoPopup : PopupBase
    {
        public GameObject listObj;
        
        ItemWiget[] itemList;        

        public Button btnExit;

        void Awake()
        {
            btnExit.onClick.AddListener(() =>
            {
                Hide();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP");
            });

            var leagueDatas = SingletonObject<DataGame>.Instance.CommonData.GetLeagueDatas();
            itemList = new ItemWiget[leagueDatas.Count];
            int length = itemList.Length;
            for (int idx = 0; idx < length; idx++)
            {
                itemList[idx] = new ItemWiget();
                // The template object itself serves as row 0, so no clone is left over and unused.
                if(0 == idx)
                {
                    itemList[idx].obj = listObj;
                } else
                {
                    itemList[idx].obj = Instantiate(listObj, transform);
                    itemList[idx].obj.transform.SetParent(listObj.transform.parent, false); // 인스턴스 스케일 보존
                }

                GameObject targetObj = itemList[idx].obj;
                // Each row needs children named Icon, Name and Rating; otherwise Find returns null
                // and GetComponent throws.
                itemList[idx].icon = targetObj.transform.Find("Icon").gameObject.GetComponent<Image>();
                itemList[idx].name = targetObj.transform.Find("Name").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[idx].rating = targetObj.transform.Find("Rating").gameObject.GetComponent<TextMeshProUGUI>();
            }

            updateItemList();
            // Quest progress is reported once per Awake, not each time the popup is shown.
            SingletonObject<Player>.Instance.DoQuest(736, 1);
        }

        void updateItemList()
        {
            var leagueDatas = SingletonObject<DataGame>.Instance.CommonData.GetLeagueDatas();

            int idx = 0;
            foreach (var item in leagueDatas)
            {
                itemList[idx].icon.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_LeagueIcon", item.IconImg);
                itemList[idx].name.text = SingletonObject<DataGame>.Instance.GetLeagueName(item.DataId);
                // The rating range text takes the form "1000pt ~ 1499pt".
                itemList[idx].rating.text = string.Format("{0}pt ~ {1}pt", item.StartingRating, item.EndRating);
                idx++;
            }
        }

        /// <summary>
        /// Cached component references for one league row, filled once in Awake.
        /// </summary>
        private class ItemWiget
        {
            public GameObject obj;
            public Image icon;
            public TextMeshProUGUI name;
            public TextMeshProUGUI rating;
        }
    }
}
