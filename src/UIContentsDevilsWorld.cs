/*
 * Builds and refreshes the Devils World boss list, one entry per boss id, from game data. Start
 * reads the boss count and fills one entry per boss, using the scene template as the first entry
 * and clones for the rest. It looks up each entry's child widgets once, sets the boss name and
 * image, sizes the scroll content and then calls updateItemList. updateItemList shows or hides the
 * league-based lock overlays and writes the remaining-quota text. It runs again on each
 * quota-change event and whenever the panel is re-enabled after Start has built the list.
 */
using GameStruct;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    public class UIContentsDevilsWorld : MonoBehaviour
    {
        /// <summary>
        /// Caches the child components of one list entry, so refreshes don't repeat the
        /// Transform.Find path lookups.
        /// </summary>
        private class ItemWiget
        {
            public GameObject obj;
            public TextMeshProUGUI bossName;
            public Image bossImg;
            public TextMeshProUGUI leftQuota;
            public GameObject locked;
            public TextMeshProUGUI openCondition;
            public Button challengeBtn;
        }

        public GameObject listObj;
        
        /// <summary>
        /// Slot i belongs to boss id i + 1. The array stays null until Start runs, and OnEnable
        /// checks for that.
        /// </summary>
        private ItemWiget[] itemList;

        public Image locked;
        public TextMeshProUGUI openCondition;
        public GameObject detailPopup;
        public RectTransform scrollRect;

        private void Start()
        {
            // Every quota change redraws the lock and quota state of all entries.
            Player.DevilsWorldQuotaChangedEvent += updateItemList;
            
            var count = SingletonObject<DataGame>.Instance.CommonData.GetDevilBossCount();
            itemList = new ItemWiget[count];
            SingletonObject<DataGame>.Instance.CommonData.GetDungeonDatas();
            for (var i = 0; i < count; i++)
            {
                var id = i + 1;
                var data = SingletonObject<DataGame>.Instance.CommonData.GetDevilAbilityData(id);
                if (data == null) continue;
                
                itemList[i] = new ItemWiget();
                // Slot 0 takes the template object itself rather than a clone, so count bosses
                // need only count - 1 clones.
                if (i == 0)
                {
                    itemList[i].obj = this.listObj;
                }
                else
                {
                    itemList[i].obj = Instantiate(this.listObj, transform);
                    // Passing false keeps the clone's local layout values while placing it beside
                    // the template under the same layout parent.
                    itemList[i].obj.transform.SetParent(this.listObj.transform.parent, false);
                }

                GameObject obj = itemList[i].obj;
                itemList[i].bossName = obj.transform.Find("Title/Text").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[i].bossImg = obj.transform.Find("BossImg").gameObject.GetComponent<Image>();
                itemList[i].leftQuota = obj.transform.Find("LeftQuota").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[i].locked = obj.transform.Find("Locked").gameObject;
                itemList[i].openCondition = obj.transform.Find("Locked/Text").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[i].challengeBtn = obj.transform.Find("Button_Challenge").gameObject.GetComponent<Button>();
                // A for loop shares one variable across iterations, so each listener needs its own
                // copy of i. Otherwise every button would open the popup with the final value of
                // i.
                var index = i;
                itemList[i].challengeBtn.onClick.AddListener(() =>
                {
                    showDetailPopup(index);
                });

                // The name and the sprite both come from the first record returned for this boss
                // id.
                itemList[i].bossName.text = $"{SingletonObject<DataText>.Instance.GetText(data[0].NameAlias)}";
                itemList[i].bossImg.sprite =
                    SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_Boss", data[0].BossImg);
            }

            // Row count for two entries per row, which is count / 2 rounded up. For count 5: 5/2 +
            // 1 = 3, odd, so 3 rows. For count 4: 4/2 + 1 = 3, minus 1 for even, so 2.
            var scrollHeight = count / 2 + 1;
            if (count % 2 == 0)
            {
                scrollHeight--;
            }
            // Each row takes the template's height plus 35 units of spacing. With a 200-unit
            // template and 3 rows, the height is 705.
            scrollRect.sizeDelta = new Vector2(
                scrollRect.sizeDelta.x,
                (this.listObj.GetComponent<RectTransform>().rect.height + 35.0f) * scrollHeight
                );
            
            updateItemList();
        }
        
        private void showDetailPopup(int index)
        {
            this.detailPopup.SetActive(true);
            this.detailPopup.GetComponent<DevilsWorldDetailPopup>().Show(index);
        }

        private void OnEnable()
        {
            // On first activation Unity calls OnEnable before Start, when the entries don't exist
            // yet. The refresh then waits for Start's own call.
            if (this.itemList == null) return;
            
            updateItemList();
        }    
        
        private void updateItemList()
        {
            var commonData = SingletonObject<DataGame>.Instance.CommonData;
            var storage = SingletonObject<Player>.Instance.Storage;
            
            var data = SingletonObject<DataGame>.Instance.CommonData.GetDevilAbilityData(1);
            if (data == null) return;

            locked.gameObject.SetActive(false);
            // The server rule gives the league id that opens the whole screen. For example, a best
            // league of 3 against a rule of 5 shows the overlay with that league's name and score.
            var unlockConditionLeague = (int)SingletonObject<DataGame>.Instance.CommonData.GetRuleServer("LEAGUE_LIMIT_FOR_DEVILS_WORLD");
            var maxLeagueId = SingletonObject<Player>.Instance.MaxLeagueId;
            if (maxLeagueId < unlockConditionLeague)
            {
                locked.gameObject.SetActive(true);
                openCondition.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_SPECIAL_OPEN_CONDITION",
                    SingletonObject<DataGame>.Instance.GetLeagueName(unlockConditionLeague),
                    SingletonObject<Player>.Instance.GetLeagueScore(unlockConditionLeague));
            }
            else
            {
                locked.gameObject.SetActive(false);
            }
            

            var count = SingletonObject<DataGame>.Instance.CommonData.GetDevilBossCount();
            for (var i = 0; i < count; i++)
            {
                var id = i + 1;
                var dataValue = SingletonObject<DataGame>.Instance.CommonData.GetDevilAbilityData(id)[0];
                var openLeagueId = dataValue.OpenLeagueId;
                // Each boss also has its own OpenLeagueId and lock overlay, checked against the
                // same best league.
                if (maxLeagueId < openLeagueId)
                {
                    itemList[i].locked.gameObject.SetActive(true);
                    itemList[i].openCondition.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_SPECIAL_OPEN_CONDITION",
                        SingletonObject<DataGame>.Instance.GetLeagueName(openLeagueId), 
                        SingletonObject<Player>.Instance.GetLeagueScore(openLeagueId));
                }
                else
                {
                    itemList[i].locked.gameObject.SetActive(false);
                }

                var contentQuotaData = commonData.GetContentQuotaData(ContentQuotaType.DEVILS_WORLD, id);
                var contentQuotaProperty = storage.GetContentQuota(ContentQuotaType.DEVILS_WORLD, id);
                // A missing stored quota or missing quota definition shows as 0 on its side of the
                // text.
                itemList[i].leftQuota.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_DUNGEON_LEFT_QUOTA",
                    null != contentQuotaProperty ? contentQuotaProperty.Value : 0, null != contentQuotaData ? contentQuotaData.ChargingValue : 0);
            }
        }
    }
}
