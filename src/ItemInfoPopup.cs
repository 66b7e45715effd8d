/*
 * Item info popup with an exit button and a help button; the help button opens the shared help
 * popup with the "item" topic.
 */
using DarkTonic.MasterAudio;
using GameStruct;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    public class ItemInfoPopup : PopupBase
    {
        public Button btnHelp;
        public GameObject helpPopup;
        public Button btnExit;

        void Awake()
        {
            btnExit.onClick.AddListener(() =>
            {
                Hide();
            });

            btnHelp.onClick.AddListener(() =>
            {
                showHelp();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
            });
        }      

        void showHelp()
        {
            // The help content key is set before the popup is activated, so it shows the item
            // topic when it appears.
            helpPopup.GetComponent<HelpPopup>().SetData("item");
            helpPopup.SetActive(true);
        }        
    }
}
