/*
 * Fills and refreshes the dungeon list, whose entry objects are placed in the scene and assigned
 * through objList. Start pairs each object with the dungeon record at the same position, caches
 * its widgets and sets the boss name and reward preview. It wires each challenge button to open
 * the detail popup with that position. updateItemList rewrites only the remaining-quota text. It
 * runs after Start, on every dungeon quota event, and on re-enable once the entries exist.
 */
using UnityEngine;
using UnityEngine.UI;
using GameStruct;
using TMPro;

namespace TordeTec
{
    public class UIContentsDungeon : MonoBehaviour
    {
        /// <summary>
        /// Scene objects in display order. Their count sets the number of entries.
        /// </summary>
        public GameObject[] objList;
        
        public class ItemWiget
        {
            public TextMeshProUGUI bossName;
            public Image rewardIcon;
            public TextMeshProUGUI rewardName;
            public TextMeshProUGUI leftQuota;
            public Button challengeBtn;
        }
        
        private ItemWiget[] itemList;
        /// <summary>
        /// Exposes the cached widget array. It is null until Start has run.
        /// </summary>
        public ItemWiget[] ItemList { get => itemList; }

        public Image locked;
        
        public GameObject detailPopup;
        private void Start()
        {
            Player.DungeonQuotaChangedEvent += updateItemList;
            
            itemList = new ItemWiget[objList.Length];

            int idx = 0;
            var dataList = SingletonObject<DataGame>.Instance.CommonData.GetDungeonDatas();
            foreach (var obj in objList)
            {
                itemList[idx] = new ItemWiget();

                // The objects are matched to dungeon records by position, so the record list must
                // be at least as long as objList.
                var data = dataList[idx];
                itemList[idx].bossName = obj.transform.Find("BossName").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[idx].rewardIcon = obj.transform.Find("RewardIcon").gameObject.GetComponent<Image>();
                itemList[idx].rewardName = obj.transform.Find("RewardName").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[idx].leftQuota = obj.transform.Find("LeftQuota").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[idx].challengeBtn = obj.transform.Find("Button_Challenge").gameObject.GetComponent<Button>();
                // Each listener keeps its own copy of idx, because the lambdas would otherwise all
                // read the shared counter after the loop has finished.
                var index = idx;
                itemList[idx].challengeBtn.onClick.AddListener(() =>
                {
                    showDetailPopup(index);
                });
                
                itemList[idx].bossName.text = SingletonObject<DataText>.Instance.GetText(data.NameAlias);
                var rewardList = SingletonObject<DataGame>.Instance.CommonData.GetDungeonRewardData(data.RegionId);
                // The preview shows only the first reward entry for the dungeon's region.
                var rewardData = rewardList[0].Reward;
                itemList[idx].rewardIcon.sprite = SingletonObject<DataGame>.Instance.GetItemIconSprite(rewardData.ItemType, rewardData.DataId);
                itemList[idx].rewardName.text = SingletonObject<DataGame>.Instance.GetItemName(rewardData.ItemType, rewardData.DataId);
                
                idx++;
            }
            
            updateItemList();
        }

        private void showDetailPopup(int index)
        {
            this.detailPopup.SetActive(true);
            this.detailPopup.GetComponent<DungeonDetailPopup>().Show(index);
        }

        private void OnEnable()
        {
            if (this.itemList == null) return;
            
            updateItemList();
        }      
        
        private void updateItemList()
        {
            var commonData = SingletonObject<DataGame>.Instance.CommonData;
            var storage = SingletonObject<Player>.Instance.Storage;
            
            // The lock overlay is always hidden here. This screen has no league check.
            locked.gameObject.SetActive(false);

            var dataList = commonData.GetDungeonDatas();
            var idx = 0;
            // Entries are written in record order, so this loop needs no more records than there
            // are objects in objList.
            foreach (var data in dataList)
            {
                // Quotas are keyed by the dungeon's RegionId, not by its position in the list.
                var contentQuotaData = commonData.GetContentQuotaData(ContentQuotaType.DUNGEON, data.RegionId);
                var contentQuotaProperty = storage.GetContentQuota(ContentQuotaType.DUNGEON, data.RegionId);
                itemList[idx].leftQuota.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_DUNGEON_LEFT_QUOTA", contentQuotaProperty.Value, contentQuotaData.ChargingValue);

                idx++;
            }
            
        }
        
    }
}
