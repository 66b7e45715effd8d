/*
 * Confirmation popup for resetting medal or skill levels. SetData picks the info text and writes
 * the reset cost from the server rules onto the confirm button. Confirming reads the blood stone
 * count from equipment storage. For skills it calls Player.ResetSkill only when that count covers
 * SKILL_RESET_COST, and the popup then deactivates itself.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using GameStruct;

namespace TordeTec
{
    public class ResetContentsLevelUp : PopupBase
    {
        public enum ContentsType
        {
            MEDAL,
            SKILL,
        };

        public TextMeshProUGUI info;
        public Button btnConfrim;
        public Button btnExit;

        /// <summary>
        /// Defaults to MEDAL, the first enum value, until SetData is called.
        /// </summary>
        ContentsType contentsType;

        void Awake()
        {
            btnConfrim.onClick.AddListener(() =>
            {
                resetLevel();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
            });
            btnExit.onClick.AddListener(() =>
            {
                Hide();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP");
            });
        }

        public void SetData(ContentsType type)
        {
            contentsType = type;

            // 메달
            if (ContentsType.MEDAL == contentsType)
            {
                info.text = SingletonObject<DataText>.Instance.GetText("TEXT_MEDAL_RESET_INFO");
                // The cost label sits on a child named Text under the confirm button.
                btnConfrim.transform.Find("Text").gameObject.GetComponent<TextMeshProUGUI>().text = SingletonObject<DataGame>.Instance.CommonData.GetRuleServer("MEDAL_RESET_COST").ToMoneyString();
            }
            // 스킬
            else if (ContentsType.SKILL == contentsType)
            {
                info.text = SingletonObject<DataText>.Instance.GetText("TEXT_SKILL_RESET_INFO");
                btnConfrim.transform.Find("Text").gameObject.GetComponent<TextMeshProUGUI>().text = SingletonObject<DataGame>.Instance.CommonData.GetRuleServer("SKILL_RESET_COST").ToMoneyString();
            }
        }

        void resetLevel()
        {
            int bloodStoneId = SingletonObject<DataGame>.Instance.CommonData.GetGroceryData("ITEM_BLOOD_SOTNE").Id;
            // Stays 0 when the player holds no blood stone, so any positive cost fails the check
            // below.
            long bloodStoneCount = 0;

            ItemProperty itemInfo = SingletonObject<Player>.Instance.Storage.GetItem(GameStruct.ItemType.EQUIPMENT, bloodStoneId);
            if (null != itemInfo)
                bloodStoneCount = itemInfo.Count;

            // 스킬
            if (ContentsType.SKILL == contentsType)
            {
                // The server cost is cast to int before it is compared with the stone count.
                if (bloodStoneCount < (int)SingletonObject<DataGame>.Instance.CommonData.GetRuleServer("SKILL_RESET_COST"))
                {
                    Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_NOT_ENOUGH_GROCERY"));
                    return;
                }

                SingletonObject<Player>.Instance.ResetSkill();
            }
            // When stones are short the method has already returned, leaving the popup open with
            // the notification shown.
            gameObject.SetActive(false);
        }

    }

}
