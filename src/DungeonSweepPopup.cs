/*
 * Lets the player choose how many sweeps of one dungeon to run, paid with dungeon tickets and, if
 * the toggle is on, with the dungeon's remaining entry quota, then sends the sweep to Player.
 * Show(id) loads the ticket count, dungeon name, best record and reward item, then calls
 * updateQuota and updateUi. The step buttons call leftStage and rightStage, which clamp
 * ticketToConsume and redraw. updateQuota also runs on Player.DungeonQuotaChangedEvent and
 * refreshes leftQuota and sweepLeftQuota, which rightStage and sweepDungeon both read. After a
 * sweep Show runs again, so every count is reloaded from storage.
 */
using GameStruct;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace TordeTec
{
    /// <summary>
    /// 던전 소탕 팝업 (입장권 소비).
    /// </summary>
    public class DungeonSweepPopup : PopupBase
    {
        public TextMeshProUGUI title;
        public TextMeshProUGUI dungeonName;
        public TextMeshProUGUI topRecord;
        public Image rewardItemIcon;
        public TextMeshProUGUI rewardItemName;
        public TextMeshProUGUI rewardItemCount;

        public TextMeshProUGUI ticketCountText;
        public TextMeshProUGUI remainedTicketCountText;
        public TextMeshProUGUI leftQuotaDeducted;
        public TextMeshProUGUI maxSweepPossibleCount;

        public Button btnLeft;
        public Button btnLeft10;
        public Button btnRight;
        public Button btnRight10;
        public Toggle toggleConsumeQuota;
        public Button btnConfrim;
        public Button btnExit;

        /// <summary>
        /// Set by Show and read by every other method, so Show must run before any button is used.
        /// </summary>
        private int dungeonId;
        private long currentTicketCount;
        /// <summary>
        /// Number of sweeps requested. The step methods keep it at 1 or more, and the ticket label
        /// and reward total scale with it.
        /// </summary>
        private long ticketToConsume;
        /// <summary>
        /// Remaining DUNGEON_ENTRY quota, and sweepLeftQuota is the remaining DUNGEON_SWEEP quota.
        /// Both fall back to 0 when storage has no quota entry.
        /// </summary>
        private int leftQuota;
        private int sweepLeftQuota;

        private void Awake()
        {
            // Paired with the unsubscribe in OnDestroy, so the static event never calls into a
            // destroyed popup.
            Player.DungeonQuotaChangedEvent += updateQuota;

            btnLeft.onClick.AddListener(() => { leftStage(1); SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON"); });
            btnLeft10.onClick.AddListener(() => { leftStage(10); SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON"); });
            btnRight.onClick.AddListener(() => { rightStage(1); SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON"); });
            btnRight10.onClick.AddListener(() => { rightStage(10); SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON"); });
            btnConfrim.onClick.AddListener(() => { sweepDungeon(); SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON"); });
            btnExit.onClick.AddListener(() => { Hide(); SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP"); });
            toggleConsumeQuota.onValueChanged.AddListener(toggleAction);

            title.text = SingletonObject<DataText>.Instance.GetText("TEXT_DUNGEON_SWEEP");
            // The confirm label is found under a child named "Text", so that child must exist.
            btnConfrim.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = SingletonObject<DataText>.Instance.GetText("TEXT_SWEEP");
        }

        private void OnDestroy()
        {
            Player.DungeonQuotaChangedEvent -= updateQuota;
        }

        public void Show(int id)
        {
            dungeonId = id;
            int ticketId = SingletonObject<DataGame>.Instance.CommonData.GetGroceryData("ITEM_DUNGEON_TICKET").Id;
            ItemProperty itemProp = SingletonObject<Player>.Instance.Storage.GetItem(ItemType.GROCETY, ticketId);
            // A missing ticket item counts as zero tickets rather than an error.
            currentTicketCount = 0;
            if (itemProp != null) currentTicketCount = itemProp.Count;

            // Every opening, and every reload after a sweep, resets the request to one sweep.
            ticketToConsume = 1;
            DungeonData dungeonData = SingletonObject<DataGame>.Instance.CommonData.GetDungeonData(dungeonId);
            // Takes the first reward entry for the dungeon, so the dungeon needs at least one
            // reward entry.
            RewardData rewardData = SingletonObject<DataGame>.Instance.CommonData.GetDungeonRewardData(dungeonId)[0].Reward;

            int clearStage = 0;
            DungeonProperty prop = SingletonObject<Player>.Instance.Storage.GetDungeon(dungeonId);
            if (prop != null) clearStage = prop.ClearStage;

            dungeonName.text = SingletonObject<DataText>.Instance.GetText(dungeonData.NameAlias);
            topRecord.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_DUNGEON_TOP_RECORD", clearStage);
            rewardItemIcon.sprite = SingletonObject<DataGame>.Instance.GetItemIconSprite(rewardData.ItemType, rewardData.DataId);
            rewardItemName.text = SingletonObject<DataGame>.Instance.GetItemName(rewardData.ItemType, rewardData.DataId);

            updateQuota();
            updateUi();
        }

        private void updateQuota()
        {
            leftQuota = 0;
            ContentQuotaProperty questProp = SingletonObject<Player>.Instance.Storage.GetContentQuota(ContentQuotaType.DUNGEON_ENTRY, dungeonId);
            if (questProp != null) leftQuota = questProp.Value;

            ContentQuotaData questData = SingletonObject<DataGame>.Instance.CommonData.GetContentQuotaData(ContentQuotaType.DUNGEON_ENTRY, dungeonId);
            leftQuotaDeducted.text = string.Format("{0} ({1}/{2})", SingletonObject<DataText>.Instance.GetText("TEXT_LEFT_QUOTA_DEDUCTED"), leftQuota, questData.ChargingValue);

            sweepLeftQuota = 0;
            ContentQuotaProperty sweepQuestProp = SingletonObject<Player>.Instance.Storage.GetContentQuota(ContentQuotaType.DUNGEON_SWEEP, dungeonId);
            if (sweepQuestProp != null) sweepLeftQuota = sweepQuestProp.Value;

            ContentQuotaData sweepQuestData = SingletonObject<DataGame>.Instance.CommonData.GetContentQuotaData(ContentQuotaType.DUNGEON_SWEEP, dungeonId);
            // Shows used and total sweeps. For example, ChargingValue 5 with 3 left displays 2 and
            // 5.
            maxSweepPossibleCount.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_DAILY_MAX_DUNGEON_SWEEP_COUNT", sweepQuestData.ChargingValue - sweepLeftQuota, sweepQuestData.ChargingValue);
        }

        private void updateUi()
        {
            ticketCountText.text = ticketToConsume.ToMoneyString();
            remainedTicketCountText.text = currentTicketCount.ToMoneyString();

            // Starts from the first reward entry's value and switches to the reward for the
            // player's cleared stage when that can be found.
            double value = (double)SingletonObject<DataGame>.Instance.CommonData.GetDungeonRewardData(dungeonId)[0].Reward.Value;
            DungeonProperty dungeonProp = SingletonObject<Player>.Instance.Storage.GetDungeon(dungeonId);
            if (dungeonProp != null)
            {
                RewardData rewardData = SingletonObject<DataGame>.Instance.CommonData.GetDungeonReward(dungeonId, dungeonProp.ClearStage);
                if (rewardData != null) value = rewardData.Value;
            }
            // The shown amount is the per-sweep reward times the sweep count, e.g. 120000 × 10 =
            // 1200000.
            value *= ticketToConsume;

            string displayRewardValue = "";
            // At one million or more the amount switches to the compact damage format, so 1200000
            // uses ToDamageString and 999999 uses ToMoneyString.
            if (value >= 1000000) displayRewardValue = value.ToDamageString();
            else displayRewardValue = value.ToMoneyString();

            rewardItemCount.text = "x" + displayRewardValue;

            // Restores the saved toggle state. A Unity Toggle fires onValueChanged only when the
            // value actually changes, and toggleAction then writes back the same value, so the
            // loop through rightStage stops after one pass.
            toggleConsumeQuota.isOn = SingletonObject<DataGame>.Instance.clientStoredData.ReservedBoolValues[1];
        }

        private void leftStage(int moveCount)
        {
            ticketToConsume -= moveCount;
            // Lowering never goes below one sweep.
            if (ticketToConsume < 1) ticketToConsume = 1;
            updateUi();
        }

        private void rightStage(int moveCount)
        {
            int applyLeftQuota = 0;
            // Entry quota adds to the ticket budget only while the toggle is on.
            if (toggleConsumeQuota.isOn) applyLeftQuota = leftQuota;

            // Raising clamps to tickets plus any quota. With 3 tickets, 2 quota, a current value
            // of 1 and a step of 10, the check 5 < 11 sets the value to 5.
            if (currentTicketCount + applyLeftQuota < ticketToConsume + moveCount) ticketToConsume = currentTicketCount + applyLeftQuota;
            else ticketToConsume += moveCount;

            // Then the value is clamped to the sweep quota and floored at 1. With sweepLeftQuota 0
            // it ends at 1, and sweepDungeon rejects that.
            if (sweepLeftQuota < ticketToConsume) ticketToConsume = sweepLeftQuota;
            if (ticketToConsume < 1) ticketToConsume = 1;
            updateUi();
        }

        private void toggleAction(bool bOn)
        {
            SingletonObject<DataGame>.Instance.clientStoredData.ReservedBoolValues[1] = bOn;
            SingletonObject<DataGame>.Instance.SaveClientStoredData();
            // A step of zero re-clamps the current request against the budget the new toggle state
            // allows.
            rightStage(0);
        }

        private void sweepDungeon()
        {
            // Checks the sweep quota before the ticket budget, so running out of sweeps is
            // reported first.
            if (sweepLeftQuota < ticketToConsume)
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_SWEEP_COUNT_EXCEED"));
                return;
            }

            int applyLeftQuota = 0;
            if (toggleConsumeQuota.isOn) applyLeftQuota = leftQuota;
            if (currentTicketCount + applyLeftQuota < ticketToConsume)
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_NOT_ENOUGH_ITEM"));
                return;
            }

            // Passes the toggle so Player knows whether it may spend entry quota as well as
            // tickets.
            SingletonObject<Player>.Instance.SweepDungeon(dungeonId, (int)ticketToConsume, toggleConsumeQuota.isOn);
            Show(dungeonId);
        }
    }
}
