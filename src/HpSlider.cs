/*
 * Keeps a scaled health bar for one BattleUnit. Each UpdateUi call reads the target's current and
 * maximum HP, shows the bar at 4.5 scale and sets the front slider as a percentage. A back slider
 * eases downward toward the front one to show recent loss. Hide collapses the bar to zero scale,
 * refills both sliders and forgets the recorded maximum.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using GameStruct;

namespace TordeTec
{
    public class HpSlider : MonoBehaviour
    {
        public const float UI_SCALE = 4.5f;
        public const float FOLLOW_HEIGHT_SCALE = 0.42f;
        public const float FOLLOW_X_OFFSET = 0.15f;

        public Slider slider;
        public Slider backSlider;
        public GameObject nameText;
        public BattleUnit target;

        private double totalHp;

        public BattleUnit Target
        {
            get { return target; }
            set { target = value; }
        }

        private void Awake()
        {
            Hide();
        }

        private void OnEnable()
        {
            nameText.GetComponent<TextMeshProUGUI>().text = "";

            Hide();
        }

        public void UpdateUi()
        {
            double hp = 0;
            double maxHp = 0;

            if (null == target)
                return;

            // A target that is dead, changing costume, invisible or without a battle leaves the
            // bar as it was rather than hiding it.
            if (null == target.Battle || target.IsDied() || target.CostumeChanging
                || CharacterBase.State.INVISIBLE == target.State)
                return;
            hp = target.PlayBattleParam.Hp;
            maxHp = target.BattleParam.Hp;
            Show();

            // totalHp records the first maximum after Hide. A later, lower maximum is raised back
            // to it, while a higher one is used as it is without updating totalHp.
            if (0 == totalHp)
            {
                totalHp = maxHp;
            }
            else if (maxHp < totalHp)
            {
                maxHp = totalHp;
            }

            if (0 < hp && 0 < maxHp)
            {
                slider.value = (float)(hp / maxHp) * 100;
            }
            else
            {
                slider.value = 0;
            }

            if (slider.value < backSlider.value)
            {
                // Each frame the back bar closes 3.5 × deltaTime of the gap and snaps once it is
                // within 3 points. At 60 fps, a 50-point gap shrinks by about 2.9 points in one
                // frame.
                backSlider.value = Mathf.Lerp(backSlider.value, slider.value, Time.deltaTime * 3.5f);
                if (backSlider.value - 3f <= slider.value)
                    backSlider.value = slider.value;
            }
        }

        public void Hide()
        {
            transform.localScale = new Vector3(0, 0, 0);
            if (null != slider) slider.value = 100;
            if (null != backSlider) backSlider.value = 100;
            totalHp = 0;
        }

        public void Show()
        {
            if (target.IsDied()) return;
            transform.localScale = Vector3.one * UI_SCALE;
        }
    }
}
