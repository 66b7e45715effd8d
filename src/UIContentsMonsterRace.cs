/*
 * Drives the monster race panel. Start builds one row widget per objList entry, fills the reward
 * labels from server rules and shows the three monsters on the current map, read from Player's
 * MonsterRaceInfo. Picking a row stores its index in MonsterRaceInfo.SelectedIndex and enables the
 * start button. Starting spends one MONSTER_RACE quota charge and opens monsterRacePopup. Start,
 * OnEnable and Player.MonsterRaceChangedEvent all go through updateItemList, which refreshes the
 * lock overlay and the quota count, then the monster rows.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.UI.Extensions;
using GameStruct;
using FreeNet;

namespace TordeTec
{
    public class UIContentsMonsterRace : MonoBehaviour
    {
        /// <summary>
        /// Each entry must have children named Title, Speed, Mental, MapBonus and Button_Select,
        /// because Start looks them up by these names. updateMonsterInfo reads rows 0 to 2, so at
        /// least three entries are needed.
        /// </summary>
        public GameObject[] objList;

        /// <summary>
        /// Built in Start with one widget per objList entry, in the same order. It stays null until
        /// then, and OnEnable uses that to skip refreshing.
        /// </summary>
        ItemWiget[] itemList;

        public Image mapImg;

        public Image[] monsterImgs;

        public TextMeshProUGUI rank1RewardText;
        public TextMeshProUGUI rank2RewardText;
        public TextMeshProUGUI rank3RewardText;

        public TextMeshProUGUI rank1RewardValue;
        public TextMeshProUGUI rank2RewardValue;
        public TextMeshProUGUI rank3RewardValue;

        public Button startBtn;

        public TextMeshProUGUI leftQuota;

        public Image locked;
        public TextMeshProUGUI openCondition;

        public MonsterRacePopup monsterRacePopup;

        // Use this for initialization
        void Start()
        {
            // Each raise of MonsterRaceChangedEvent redraws the whole panel through
            // updateItemList.
            Player.MonsterRaceChangedEvent += updateItemList;
            itemList = new ItemWiget[objList.Length];

            int i = 0;
            foreach (var obj in objList)
            {
                itemList[i] = new ItemWiget();

                itemList[i].monserName = obj.transform.Find("Title").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[i].speed = obj.transform.Find("Speed").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[i].mental = obj.transform.Find("Mental").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[i].mapBonus = obj.transform.Find("MapBonus").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[i].selectBtn = obj.transform.Find("Button_Select").gameObject.GetComponent<Button>();

                // Copy the counter so each listener keeps its own row number; a lambda capturing i
                // would see the value left after the loop.
                int index = i;

                itemList[i].selectBtn.onClick.AddListener(() => { selectMonster(index); });
                itemList[i].selectBtn.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = SingletonObject<DataText>.Instance.GetText("TEXT_SELECT");            
                i++;
            }

            startBtn.onClick.AddListener(() => { startRace(); });

            rank1RewardText.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_RANK_REWARD",1);
            rank2RewardText.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_RANK_REWARD",2);
            rank3RewardText.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_RANK_REWARD",3);

            // Rule values are cast to int and shown with an x prefix, so a rule value of 500 shows
            // as x500.
            var rankRewardValue1 = (int)SingletonObject<DataGame>.Instance.CommonData.GetRuleServer("MONSTER_RACE_RANK_1_REWARD");
            var rankRewardValue2 = (int)SingletonObject<DataGame>.Instance.CommonData.GetRuleServer("MONSTER_RACE_RANK_2_REWARD");
            var rankRewardValue3 = (int)SingletonObject<DataGame>.Instance.CommonData.GetRuleServer("MONSTER_RACE_RANK_3_REWARD");

            rank1RewardValue.text = "x" + rankRewardValue1.ToString();
            rank2RewardValue.text = "x" + rankRewardValue2.ToString();
            rank3RewardValue.text = "x" + rankRewardValue3.ToString();

            // Start does the first refresh itself, because OnEnable ran before itemList existed.
            updateItemList();
        }

        private void startRace()
        {
            var prop = SingletonObject<Player>.Instance.Storage.GetContentQuota(ContentQuotaType.MONSTER_RACE);
            // A missing quota entry counts the same as zero charges, so the race cannot start
            // without at least one.
            if (prop == null || prop.Value < 1)
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_NOT_ENOUGH_CONTENTQUOTA"));
                return;
            }

            var monsterRaceInfo = SingletonObject<Player>.Instance.MonsterRaceInfo;
 
            // Quota is checked before the selection, so with no row picked nothing is spent and no
            // message appears.
            if (monsterRaceInfo.SelectedIndex < 0)
                return;

            // Spends one charge on the client by writing Value - 1 and keeping the charging time,
            // e.g. 3 left becomes 2, before the popup runs the race.
            SingletonObject<Player>.Instance.Storage.UpdateContentQuota(ContentQuotaType.MONSTER_RACE, 1, prop.ChargingTime, prop.Value - 1);
            SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.DEFENSIVE_BATTLE_FREE_QUOTA_REMAINED);
            monsterRacePopup.gameObject.SetActive(true);
            monsterRacePopup.ReadyToRace();
        }

        private void selectMonster(int index)
        {
            // Picking is refused when no quota is left, so SelectedIndex only changes while a race
            // could start.
            var prop = SingletonObject<Player>.Instance.Storage.GetContentQuota(ContentQuotaType.MONSTER_RACE);
            if (prop == null || prop.Value < 1)
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_NOT_ENOUGH_CONTENTQUOTA"));
                return;
            }

            // Re-enable every button and then disable the chosen one, so the single greyed button
            // marks the current pick.
            foreach(var item in itemList)
            item.selectBtn.interactable = true;
            itemList[index].selectBtn.interactable = false;

            // Stored on Player, so startRace and updateMonsterInfo read the same selection after
            // any refresh.
            SingletonObject<Player>.Instance.MonsterRaceInfo.SelectedIndex = index;
            startBtn.interactable = true;
        }

        void OnEnable()
        {
            // On first activation Unity calls OnEnable before Start, while itemList is still null;
            // Start refreshes afterwards.
            if (itemList == null)
                return;

            updateItemList();
        }

        void updateItemList() 
        {
            var commonData = SingletonObject<DataGame>.Instance.CommonData;
            var storage = SingletonObject<Player>.Instance.Storage;

            locked.gameObject.SetActive(false);
            int raidUnlockLeagueId = (int)SingletonObject<DataGame>.Instance.CommonData.GetRuleServer("LEAGUE_LIMIT_FOR_MONSTER_RACE");
            // The panel is locked while the best league reached is below the rule's league id, and
            // the overlay names that league and its score.
            if (SingletonObject<Player>.Instance.MaxLeagueId < raidUnlockLeagueId)
            {
                locked.gameObject.SetActive(true);
                openCondition.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_SPECIAL_OPEN_CONDITION", SingletonObject<DataGame>.Instance.GetLeagueName(raidUnlockLeagueId), SingletonObject<Player>.Instance.GetLeagueScore(raidUnlockLeagueId));
            }
            else
            {
                locked.gameObject.SetActive(false);
            }

            var limitData = commonData.GetContentQuotaData(ContentQuotaType.MONSTER_RACE, 1);
            var duelProperty = storage.GetContentQuota(ContentQuotaType.MONSTER_RACE, 1);

            // Shows the current value over the charge amount, e.g. 2/5.
            leftQuota.text = string.Format( "{0}/{1}", duelProperty.Value , limitData.ChargingValue);

            updateMonsterInfo();
        }

        private void updateMonsterInfo()
        {
            var commonData = SingletonObject<DataGame>.Instance.CommonData;
            // Player is asked to create its race info before MapId, MonsterIdList and
            // SelectedIndex are read from it.
            SingletonObject<Player>.Instance.CreateMonsterRaceInfo();

            var monsterRaceInfo = SingletonObject<Player>.Instance.MonsterRaceInfo;

            MapData mapData = commonData.GetMapData(monsterRaceInfo.MapId);
            mapImg.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_MonsterRaceMap", "Map_" + mapData.SimpleMapImage);
            // Start stays disabled unless one of the three rows matches SelectedIndex. A negative
            // index leaves every row selectable and Start off.
            startBtn.interactable = false;
            for (int i = 0; i < 3; i ++)
            {
                var item = itemList[i];
                item.selectBtn.interactable = true;

                if (i == monsterRaceInfo.SelectedIndex)
                {
                    item.selectBtn.interactable = false;
                    startBtn.interactable = true;
                }

                // A monster id with no race data leaves that row's image and texts as they were.
                MonsterRaceData monster = commonData.GetMonsterRaceData(monsterRaceInfo.MonsterIdList[i]);
                if (monster != null)
                {
                    monsterImgs[i].sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_Boss", monster.MonsterImg);
                    CreatureData creature = commonData.GetCreature(monster.MonsterId);
                    if (creature != null)
                    {
                        item.monserName.text = SingletonObject<DataText>.Instance.GetText(creature.NameAlias);
                    }
                    item.speed.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_SPEED", monster.Speed);
                    item.mental.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_MENTAL", monster.Mental);
                    int bonus = 0;
                    // The bonus rule applies only when this monster's BonusMapId equals the
                    // current map; otherwise the row shows a bonus of 0.
                    if (monsterRaceInfo.MapId == monster.BonusMapId)
                    {
                        bonus = (int)SingletonObject<DataGame>.Instance.CommonData.GetRuleServer("MONSTER_RACE_MAP_BONUS");
                    }
                    item.mapBonus.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_MAP_BONUS", bonus);
                }
            }
        }

        /// <summary>
        /// Holds one row's looked-up labels and select button, so refreshes need no further Find
        /// calls.
        /// </summary>
        private class ItemWiget
        {
            public TextMeshProUGUI monserName;
            public TextMeshProUGUI speed;
            public TextMeshProUGUI mental;
            public TextMeshProUGUI mapBonus;
            public Button selectBtn;
        }
    }
}
