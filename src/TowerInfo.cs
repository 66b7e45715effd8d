/*
 * Shows the battle's monster kill count through a localized template, starting at 0 when enabled
 * and updated every frame.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI.Extensions;

namespace TordeTec
{
	public class TowerInfo : MonoBehaviour
    {
        public TextMeshProUGUI killCount;

        //---------------------------------------------------------------------
        private void OnEnable()
        {
            // Writing 0 on enable keeps a previous battle's count from showing before the first
            // Update.
            killCount.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_MONSTER_KILL_COUNT", 0);
        }
        //---------------------------------------------------------------------
        private void Update()
        {
            killCount.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_MONSTER_KILL_COUNT", SingletonObject<Battle>.Instance.NumberOfMonsterKills);
        }
        //---------------------------------------------------------------------
    }
}
