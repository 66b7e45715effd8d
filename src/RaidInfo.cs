/*
 * Shows the party's total dealt damage during raid and DEVILS_WORLD battles by summing each
 * character's TotalAttackDamage every frame. The label resets to "0" whenever the object is
 * enabled.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI.Extensions;
using GameStruct;

namespace TordeTec
{
	public class RaidInfo : MonoBehaviour
    {
        public TextMeshProUGUI damage;

        //---------------------------------------------------------------------
        private void OnEnable()
        {
            damage.text = "0";
        }
        //---------------------------------------------------------------------
        private void  Update()
        {
            double uiDamage = 0;

            long numberOfCharacter = SingletonObject<Battle>.Instance.GetBattleUnitCount("Character");
            if (0 == numberOfCharacter)
            {
                // With no characters the label keeps its last value instead of being overwritten
                // with 0.
                return;
            }

            for (int i = 0; i < 5; ++i)
            {
                // Each character unit is cast to Soldier, and null slots among the five are
                // skipped.
                Soldier character = (Soldier)SingletonObject<Battle>.Instance.GetBattleUnit("Character", i);

                if (null == character)
                {
                    continue;
                }

                uiDamage += character.TotalAttackDamage;
            }

            // Only these two content types write the sum, so for other types the label keeps
            // whatever it last showed.
            if (BattleContentsType.RAID == SingletonObject<Battle>.Instance.BattleContentsType)
                damage.text = uiDamage.ToDamageString();
            else if (BattleContentsType.DEVILS_WORLD == SingletonObject<Battle>.Instance.BattleContentsType)
                damage.text = uiDamage.ToDamageString();
        }
        //---------------------------------------------------------------------
    }
}
