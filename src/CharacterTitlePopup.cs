/*
 * Popup for a hero title, with fields for the title, description, holding effect, ability, a
 * slider and a repeat count. Awake wires the exit button to hide the popup with a sound and sets
 * the localized header text.
 */
using System.Collections.Generic;
using GameStruct;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


namespace TordeTec
{
    public class CharacterTitlePopup : PopupBase
    {
        public TextMeshProUGUI popupTitleText;
        public TextMeshProUGUI characterTitle;
        public TextMeshProUGUI desc;
        public TextMeshProUGUI holdingEffectText;
        public TextMeshProUGUI ability;
        public Slider slider;
        public TextMeshProUGUI repeatCount;
        public Button btnHelp;
        public Button btnExit;

        private void Awake()
        {
            btnExit.onClick.AddListener(() =>
            {
                Hide();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP");
            });

            // The header is set once in Awake, so it stays the same on later openings.
            popupTitleText.text = SingletonObject<DataText>.Instance.GetText("TEXT_HERO_TITLE");
        }

        public void SetData(int dataId)
        {

        }

        private List<string> getMapNameList(int startMonsterId, int endMonsterId)
        {
            var ClientData = SingletonObject<DataGame>.Instance.CommonData;

            var list = new List<string>();
            return list;
        }
    }
}
