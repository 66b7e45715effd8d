/*
 * Shows the low power screen during battle. It displays an animated walker sprite, a fading battle
 * state label and totals for play time, kills per minute, gold and experience, and the totals
 * refresh every 3 seconds. Pointer down and up handlers start and stop a hold timer shown on a
 * slider. Holding for one second calls CanvasMain.SetLowMode(false) to leave the mode; releasing
 * early runs the timer back down and hides the slider when it reaches zero.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using TMPro;
using UnityEngine.EventSystems;

namespace TordeTec
{
    public class CanvasLowMode : MonoBehaviour
    {
        [SerializeField]
        Sprite[] animSprites;

        [SerializeField]
        Image walker;

        [SerializeField]
        TextMeshProUGUI state;

        [SerializeField]
        Slider timerSlider;

        [SerializeField]
        TextMeshProUGUI totalTime;

        [SerializeField]
        TextMeshProUGUI monsterKillPerMin;

        [SerializeField]
        TextMeshProUGUI totalGold;

        [SerializeField]
        TextMeshProUGUI totalExp;

        /// <summary>
        /// Set by TouchScreenOn and cleared by TouchScreenOff or when the hold completes; it
        /// decides whether touchTimer counts up or down.
        /// </summary>
        bool touch;
        float timer;
        /// <summary>
        /// Replaced in Start with duration / 2, which is 1.5 seconds for the default 3-second
        /// cycle.
        /// </summary>
        float half = 0.5f;
        float duration = 3f;
        float animTimer;
        float frame = 0.1f;
        float touchTimer;
        /// <summary>
        /// The hold time in seconds needed to leave low mode; touchTimer divided by this value
        /// drives the slider.
        /// </summary>
        float touchCheckSec = 1f;
        float infoUpdateTime;

        void Start()
        {
            touch = false;
            // Start shows the battle state; SetState(false) switches the label to the fail text.
            half = duration * 0.5f;
            touchTimer = 0f;
            SetState(true);
        }

        public void SetState(bool alive)
        {
            state.text = (alive) ? SingletonObject<DataText>.Instance.GetText("CODE_TEXT_LOWMODE_BATTLE") : SingletonObject<DataText>.Instance.GetText("CODE_TEXT_LOWMODE_FAIL");
        }

        void OffLowMode()
        {
            GameObject mainCanvas = GameObject.Find("Canvas Main");
            if (null != mainCanvas)
                mainCanvas.GetComponent<CanvasMain>().SetLowMode(false);
            timerSlider.gameObject.SetActive(false);
        }

        void OnEnable()
        {
            // Info should be updated immediately the first time the screen is displayed.
            infoUpdateTime = 3f;
        }

        private void FixedUpdate()
        {
            // Stops the fade, animation and hold logic while the component is disabled.
            if (!enabled)
                return;

            // When a full cycle has elapsed, timer resets, and the colours keep their last value
            // for that one step.
            if (duration <= timer)
                timer = 0f;
            else
            {
                timer += Time.fixedDeltaTime;
                Color color = state.color;
                // In the first half the alpha falls from 1; for example at timer 0.75 with half
                // 1.5, the alpha is 1 - 0.5 = 0.5. In the second half it is timer / half, so all
                // five labels share the same alpha.
                if (timer < half)
                    color.a = 1f - (timer / half);
                else
                    color.a = timer / half;
                state.color = color;
                totalTime.color = color;
                monsterKillPerMin.color = color;
                totalGold.color = color;
                totalExp.color = color;
            }

            // Inside FixedUpdate, Time.deltaTime returns the fixed step, so this adds up the same
            // time as timer does.
            infoUpdateTime += Time.deltaTime;
            if (3f <= infoUpdateTime)
            {
                infoUpdateTime -= 3f;
                PlayInfoData playInfoData = SingletonObject<Player>.Instance.PlayInfo;

                // Whole seconds are split into h:mm:ss; for example 3725 gives 1 hour, 125 % 3600
                // / 60 = 2 minutes and 125 % 60 = 5 seconds, shown as 1:02:05.
                int time = (int)playInfoData.TotalTime;
                int hour = 0;
                int minute = 0;
                int second = 0;
                if (0 < time)
                {
                    hour = time / 3600;
                    minute = time % 3600;
                    if (0 < minute)
                        minute /= 60;
                    second = time % 3600;
                    if (0 < second)
                        second %= 60;
                }

                totalTime.text = string.Format("{0} : {1:D2}:{2:D2}:{3:D2}", SingletonObject<DataText>.Instance.GetText("TEXT_SAVING_MODE_TIME"), hour, minute, second);

                float killCount = 0f;
                // Kills are divided by total play seconds and multiplied by 60; for example 120
                // kills in 600 seconds shows 12.0/min. With no kills, the value stays 0.
                if (0 < playInfoData.TotalMonsterKillCount)
                    killCount = playInfoData.TotalMonsterKillCount / playInfoData.TotalTime * 60f;
                monsterKillPerMin.text = string.Format("{0} : {1:N1}/min", SingletonObject<DataText>.Instance.GetText("TEXT_SAVING_MODE_MONSTER_KILL_COUNT_PER_MIN"), killCount);

                totalGold.text = string.Format("{0} : {1}", SingletonObject<DataText>.Instance.GetText("TEXT_SAVING_MODE_TOTAL_GOLD"), playInfoData.TotalGold.ToDamageString());

                totalExp.text = string.Format("{0} : {1}", SingletonObject<DataText>.Instance.GetText("TEXT_SAVING_MODE_TOTAL_EXP"), playInfoData.TotalExp.ToDamageString());
            }

            int idx = 0;
            if (0f < animTimer)
            {
                // Each sprite is shown for frame seconds; for example an animTimer of 0.35 gives
                // checkTime 3, and the frame used is 3 modulo the sprite count.
                int checkTime = (int)(animTimer / frame);
                if (0 < checkTime)
                    idx = checkTime % animSprites.Length;
            }
            if (animSprites.Length <= idx)
                idx = animSprites.Length;

            Sprite sprite = animSprites[idx];
            walker.overrideSprite = sprite;
            // The walker is resized to each sprite's own texture size, so frames of different
            // sizes are not stretched.
            walker.rectTransform.sizeDelta = sprite.textureRect.size;
            animTimer += Time.unscaledDeltaTime;

            // Unscaled time keeps the hold timer and animation running even when time scale is
            // changed.
            touchTimer += Time.unscaledDeltaTime * ((touch) ? 1f : -1f);
            timerSlider.value = touchTimer / touchCheckSec;
            if (touch)
            {
                // Once the hold reaches touchCheckSec, the state is reset before OffLowMode, so
                // the next touch starts from zero.
                if (touchCheckSec <= touchTimer)
                {
                    touch = false;
                    touchTimer = 0f;
                    timerSlider.value = 0f;
                    OffLowMode();
                }

            }
            else
            {
                // After release, the slider drains at the same rate it filled and is hidden once
                // it reaches zero.
                if (0f >= touchTimer)
                {
                    timerSlider.value = 0f;
                    timerSlider.gameObject.SetActive(false);
                }
            }
        }

        public void TouchScreenOn(BaseEventData data)
        {
            PointerEventData eventData = (PointerEventData)data;

            // Each new press restarts the hold from zero instead of continuing a partly drained
            // timer.
            touch = true;
            touchTimer = 0f;
            timerSlider.value = 0f;
            if (!timerSlider.gameObject.activeSelf)
                timerSlider.gameObject.SetActive(true);
        }

        public void TouchScreenOff(BaseEventData data)
        {
            PointerEventData eventData = (PointerEventData)data;

            // Only the direction changes here; the timer and slider are drained and hidden in
            // FixedUpdate.
            touch = false;
        }
    }
}
