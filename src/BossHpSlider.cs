/*
 * Drives a percentage slider for the units under one tag, keeping its parent panel hidden until a
 * non-null unit is found. In promotion battles it sums current and maximum HP over all units and
 * shows a summed-HP label. In event dungeons it tracks the last boss-type unit in the list, and
 * otherwise the last non-null unit. The highest maximum seen since the last hide is kept in
 * totalHp, and the bar is measured against that peak.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using GameStruct;

namespace TordeTec
{
    public class BossHpSlider : MonoBehaviour
    {
        public Slider slider;
        public GameObject nameText;
        public string targetTagName;

        private string BossName;

        private double totalHp;

        private void Awake()
        {
            hide();
        }

        private void OnEnable()
        {
            nameText.GetComponent<TextMeshProUGUI>().text = "";

            hide();
        }
        private void Update()
        {
            long count = SingletonObject<Battle>.Instance.GetBattleUnitCount(targetTagName);
            // With no units under the tag, the bar keeps its last value and visibility.
            if (0 == count)
                return;

            double hp = 0;
            double maxHp = 0;
            BattleUnit unit = null;
            for (int i = 0; i < count; i++)
            {
                unit = SingletonObject<Battle>.Instance.GetBattleUnit(targetTagName, i);
                if (null == unit)
                    continue;

                if (BattleContentsType.PROMOTION == SingletonObject<Battle>.Instance.BattleContentsType)
                {
                    hp += unit.PlayBattleParam.Hp;
                    maxHp += unit.BattleParam.Hp;
                    nameText.GetComponent<TextMeshProUGUI>().text = SingletonObject<DataText>.Instance.GetText("TEXT_SUM_OF_BOSS_HP");
                }
                else if (BattleContentsType.EVENT_DUNGEON == SingletonObject<Battle>.Instance.BattleContentsType)
                {
                    if (GameStruct.CreatureType.BOSS == unit.Type)
                    {
                        hp = unit.PlayBattleParam.Hp;
                        maxHp = unit.BattleParam.Hp;
                    }
                } 
                else
                {
                    hp = unit.PlayBattleParam.Hp;
                    maxHp = unit.BattleParam.Hp;                 
                }

                show();
            }

            // The denominator never shrinks: if the maximum falls from 1000 to 400, a unit at 200
            // HP shows 20 rather than 50 until hide() zeroes totalHp.
            if (totalHp < maxHp)
            {
                totalHp = maxHp;
            }
            else
            {
                maxHp = totalHp;
            }

            // Zero or negative HP, or no maximum found, empties the bar. No maximum happens in an
            // event dungeon when no boss-type unit is present.
            if (0 < hp && 0 < maxHp)
            {
                slider.value = (float)(hp / maxHp) * 100;
            }
            else
            {
                slider.value = 0;
            }
            
        }

        private void hide()
        {
            // Scaling the parent to zero hides the whole panel while this component stays enabled,
            // so Update keeps polling and can show it again.
            transform.parent.localScale = new Vector3(0, 0, 0);
            totalHp = 0;
        }

        private void show()
        {
            transform.parent.localScale = new Vector3(1, 1, 1);
        }
    }
}
