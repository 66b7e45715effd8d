/*
 * Runs a reward roulette popup in which a spin uses one roulette quota and gives the prize under
 * the wheel. Awake builds one widget per slot object, wires the buttons and player events, and
 * shows the quota. Roll starts the Rolling coroutine, which turns the wheel until stopDelay runs
 * out. Stop then matches the wheel angle to a slot, grants and logs that reward, and StartDelay
 * reshuffles the slots. The flags stop and completed, the timer stopDelay and the shuffled
 * rewardList are shared by these steps, and OnEnable reads them to resume a cut-off spin or redraw
 * the slots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using GameStruct;
using TordeTec;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    public class RoulettePopup : PopupBase
    {
        /// <summary>
        /// The wheel turns 1.3 × 720 = 936 degrees per second.
        /// </summary>
        private const float ROLLING_SPEED = 1.3f;

        /// <summary>
        /// Holds the frame, icon and count label of one wheel slot; the list index is the slot
        /// index that Stop picks.
        /// </summary>
        private class ItemWiget
        {
            public GameObject frame;
            public Image icon;
            public TextMeshProUGUI count;
        }

        public GameObject[] objList;
        /// <summary>
        /// Built in Awake in objList order, so slot i's widget and rewardList[i] line up.
        /// </summary>
        private List<ItemWiget> itemList;

        public GameObject roulette;
        private RectTransform wheel;
        public RectTransform arrow;

        public Button btnRolling;
        public Button btnRollingAd;
        public Button btnExit;

        public TextMeshProUGUI title;
        public TextMeshProUGUI desc;
        public TextMeshProUGUI leftQuota;

        /// <summary>
        /// Seconds of spin left. A positive value also marks a spin that has not yet stopped, which
        /// OnEnable uses to resume it.
        /// </summary>
        private float stopDelay = 0;
        /// <summary>
        /// Ends the Rolling loop once Stop has set it.
        /// </summary>
        private bool stop;
        /// <summary>
        /// True while no spin is running. The exit button is ignored while it is false, and
        /// OnEnable redraws the rewards when it is false.
        /// </summary>
        private bool completed;

        /// <summary>
        /// The current league's rewards in shuffled order, indexed like itemList.
        /// </summary>
        List<GameStruct.RewardData> rewardList;

        private void Awake()
        {
            // Event 처리
            Player.LeagueChangedEvent += getPromoted;
            // These events are static, so OnDestroy must remove the handlers or the destroyed
            // popup would still be called.
            Player.RouletteChangedEvent += updateItemList;

            btnExit.onClick.AddListener(() =>
            {
                // Closing is blocked mid-spin so the reward step in Stop is not cut off.
                if (!completed)
                {
                    return;
                }

                Hide(false);
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP");
            });

            btnRolling.onClick.AddListener(() =>
            {
                Roll();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
            });

            btnRollingAd.onClick.AddListener(() =>
            {
                RollAd();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
            });

            itemList = new List<ItemWiget>();
            int idx = 0;
            foreach (var obj in objList)
            {
                var info = new ItemWiget();
                info.frame = obj;
                // Each slot object must have children named "ItemIcon" and "Text", or Find returns
                // null and this line throws.
                info.icon = obj.transform.Find("ItemIcon").gameObject.GetComponent<Image>();
                info.count = obj.transform.Find("Text").gameObject.GetComponent<TextMeshProUGUI>();
                itemList.Add(info);
                idx++;
            }

            idx = 0;
            title.text = SingletonObject<DataText>.Instance.GetText("TEXT_ROULETTE_TITLE");
            desc.text = SingletonObject<DataText>.Instance.GetText("TEXT_ROULETTE_DESC");

            wheel = roulette.GetComponent<RectTransform>();

            updateItemList();
        }

        /// <summary>
        /// Clearing the flag makes the next OnEnable reload the rewards for the new league; an open,
        /// idle popup redraws them at once.
        /// </summary>
        private void getPromoted()
        {
            // While the popup is open and idle, the rewards for the new league are drawn at once.
            if (completed && isActiveAndEnabled)
            {
                placeRandomItem();
                return;
            }

            completed = false;
        }

        private void OnDestroy()
        {
            Player.LeagueChangedEvent -= getPromoted;
            Player.RouletteChangedEvent -= updateItemList;
        }


        public override void OnEnable()
        {
            // The popup only registers when a PopupManager exists.
            if (null != SingletonObject<PopupManager>.Instance)
            {
                SingletonObject<PopupManager>.Instance.AddPopup(this);
            }

            if (itemList == null)
            {
                // No widgets means Awake has not built them yet, so nothing can be drawn.
                return;
            }

            // A spin that was turning when the popup was disabled carries on until it stops.
            if (0 < stopDelay)
            {
                // Unity ends coroutines when the object is disabled, so a new one is started; stop
                // is still false, so the loop goes on.
                StartCoroutine(Rolling());
                updateItemList();
                return;
            }

            // A cleared flag means the first open, a promotion, or a spin cut off after it stopped, so the
            // rewards are drawn again. After a finished spin, StartDelay has already reshuffled
            // them.
            if (!completed)
            {
                placeRandomItem();
            }

            btnRolling.interactable = true;
            btnRollingAd.interactable = true;
            // Marks the popup idle so it can be closed.
            completed = true;
            updateItemList();
        }

        void placeRandomItem()
        {
            int leagueId = SingletonObject<Player>.Instance.MaxLeagueId;
            List<GameStruct.RewardData> _rewardList =
                SingletonObject<DataGame>.Instance.CommonData.GetBonusGameRewardDatas(leagueId);

            System.Random rnd = new System.Random();
            // Sorting by a fresh random key per entry shuffles the rewards; a new Random is made
            // on each call.
            rewardList = _rewardList.OrderBy(item => rnd.Next()).ToList();

            int index = 0;

            foreach (GameStruct.RewardData reward in rewardList)
            {
                // Each reward needs a widget, so the league may not have more rewards than objList
                // has entries.
                ItemWiget wiget = itemList[index];
                wiget.icon.sprite = SingletonObject<DataGame>.Instance.GetItemIconSprite(reward.ItemType, reward.DataId);
                wiget.count.text = string.Format("x{0:N0}", reward.Value);

                index++;
            }

            // Each spin starts from zero rotation, matching the angles that Stop assigns to each
            // slot.
            wheel.rotation = Quaternion.identity;
        }

        public void Roll()
        {
            ContentQuotaProperty quota =
                SingletonObject<Player>.Instance.Storage.GetContentQuota(ContentQuotaType.ROULETTE, 1);
            // A missing quota entry counts as zero.
            if (null == quota || 1 > quota.Value)
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_NOT_ENOUGH_CONTENTQUOTA"), 0, false);
                return;
            }

            // One spin is taken off the quota and its charging time is kept.
            SingletonObject<Player>.Instance.Storage.UpdateContentQuota(ContentQuotaType.ROULETTE, 1,
                quota.ChargingTime, quota.Value - 1);
            // 룰렛 차감 로그
            SingletonObject<ClientLogging>.Instance.Send(
                string.Format("UQ, RLC, cur:{0}", quota.Value),
                (int) LogTypeClient.WASTE_QUOTA,
                (long) ContentQuotaType.ROULETTE,
                1,
                quota.Value,
                0L,
                0L);

            // Shows the new count and may swap the free button for the ad button.
            updateItemList();

            stop = false;
            completed = false;
            // At 936 degrees per second, a 0.6–0.9 s delay turns the wheel about 562–842 degrees.
            stopDelay = UnityEngine.Random.Range(0.6f, 0.9f);
            btnRolling.interactable = false;
            btnRollingAd.interactable = false;
            StartCoroutine(Rolling());
        }

        /// <summary>
        /// After the same quota check, Roll does the spin and the ad-roulette quest gets one step
        /// of progress.
        /// </summary>
        public void RollAd()
        {
            ContentQuotaProperty quota =
                SingletonObject<Player>.Instance.Storage.GetContentQuota(ContentQuotaType.ROULETTE, 1);
            if (null == quota || 1 > quota.Value)
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_NOT_ENOUGH_CONTENTQUOTA"), 0, false);
                return;
            }

            Roll();
            SingletonObject<Player>.Instance.DoQuest((int) QuestType.WATCH_AD_ROULETTE, 1);
        }

        IEnumerator Rolling()
        {
            while (!stop)
            {
                float delatTime = (float) Time.deltaTime;

                wheel.Rotate(Vector3.forward * ROLLING_SPEED * 720 * delatTime);
                if (0 < stopDelay)
                {
                    stopDelay -= delatTime;
                    // The wheel turns once more in the frame that reaches zero, and the loop exits
                    // on the next check after Stop sets stop.
                    if (stopDelay <= 0)
                    {
                        Stop();
                    }
                }

                yield return null;
            }
        }

        private void Stop()
        {
            stop = true;
            int match = 0;
            // Slot i sits at stepAngle × i degrees; with 8 slots that is 45 degrees each.
            float stepAngle = 360 / itemList.Count;
            float zAngle = wheel.rotation.eulerAngles.z;
            float minAngle = 10000.0f;
            if (360 <= zAngle)
            {
                zAngle = zAngle / 360;
            }

            for (int i = 0; i < itemList.Count; i++)
            {
                float currentAngle = stepAngle * i;
                float offsetAngle = Math.Abs(zAngle - currentAngle);
                // Distances wrap around the circle. With zAngle 350, slot 0 at 0 gives min(350,
                // 10) = 10, so it wins over slot 7 at 315 (35). With zAngle 100, slot 2 at 90 (10)
                // wins over slot 3 at 135 (35).
                offsetAngle = Math.Min(offsetAngle, 360 - offsetAngle);
                if (offsetAngle < minAngle)
                {
                    minAngle = offsetAngle;
                    match = i;
                }
            }

            // The reshuffle waits 0.75 s so the player sees where the wheel stopped; the reward
            // below is granted at once.
            StartCoroutine(StartDelay(0.75f));

            // rewardList is indexed like itemList, so the matched slot index picks the reward
            // drawn on it.
            GameStruct.RewardData data = rewardList[match];
            SingletonObject<Player>.Instance.GiveReward(data.ItemType, data.DataId, data.Value);
            if (ItemType.Diamond == data.ItemType)
            {
                SingletonObject<ClientLogging>.Instance.Send(
                    string.Format("AD, RL, val:{0}, cur:{1}", data.Value, SingletonObject<Player>.Instance.UserProperty.Diamond),
                    (int) LogTypeClient.AD_DIA,
                    (long) SingletonObject<Player>.Instance.UserProperty.MaxLeagueId,
                    (long)data.Value,
                    0L,
                    0L,
                    0L);
            }
            else if (ItemType.Item == data.ItemType)
            {
                // GetItemCount is read after GiveReward, so the logged count includes the prize.
                SingletonObject<ClientLogging>.Instance.Send(
                    string.Format("AG, RL, dataId:{0}, val:{1}, cul:{2}, rankId:{3}", data.DataId, data.Value,
                        SingletonObject<Player>.Instance.GetItemCount(data.DataId),
                        SingletonObject<Player>.Instance.UserProperty.MaxLeagueId),
                    0,
                    0L,
                    0L,
                    0L,
                    0L,
                    0L);
            }
            else
            {
                SingletonObject<ClientLogging>.Instance.Send(
                    string.Format("RL, type:{0}, dataId:{1}, value:{2}", data.ItemType, data.DataId, data.Value),
                    0,
                    0L,
                    0L,
                    0L,
                    0L,
                    0L);
            }
        }

        private IEnumerator StartDelay(float delayTime)
        {
            yield return new WaitForSeconds(delayTime);
            wheel.Rotate(Vector3.forward * 0);
            // placeRandomItem redraws the slots and sets the wheel back to zero, ready for the
            // next spin.
            placeRandomItem();

            btnRolling.interactable = true;
            btnRollingAd.interactable = true;
            // The exit button and OnEnable now treat the popup as idle.
            completed = true;
        }

        void updateItemList()
        {
            GameStruct.PropertyStorage storage = SingletonObject<Player>.Instance.Storage;
            GameStruct.CommonData commonData = SingletonObject<DataGame>.Instance.CommonData;
            GameStruct.ContentQuotaData quotaData = commonData.GetContentQuotaData(ContentQuotaType.ROULETTE, 1);
            ContentQuotaProperty quotaProperty = storage.GetContentQuota(ContentQuotaType.ROULETTE, 1);

            // Shows the remaining quota against the charging value, which serves as the maximum.
            leftQuota.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_ROULETTE_LEFT_QUOTA",
                new object[] {quotaProperty.Value, quotaData.ChargingValue});

            int freeCount = (int) SingletonObject<DataGame>.Instance.CommonData.GetRuleServer("ROULLET_FREE_COUNT");
            // The first freeCount spins of a full quota are free and the rest need an ad. With
            // ChargingValue 5 and freeCount 2 the limit is 3: quota 5 or 4 shows the free button,
            // and 3 or less shows the ad button.
            if (quotaProperty.Value > ((int) quotaData.ChargingValue - freeCount))
            {
                btnRolling.gameObject.SetActive(true);
                btnRollingAd.gameObject.SetActive(false);
            }
            else
            {
                btnRolling.gameObject.SetActive(false);
                btnRollingAd.gameObject.SetActive(true);
            }
        }
    }
}
