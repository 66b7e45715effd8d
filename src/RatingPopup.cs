/*
 * Review-request popup: Start localizes its labels and wires the buttons. Confirming records that
 * the review was accepted, saves the client data and opens the store review page. Closing destroys
 * the popup.
 */
using GameStruct;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    public class RatingPopup : PopupBase
    {
        public TextMeshProUGUI titleText;
        public TextMeshProUGUI descText;
        public Button confirmBtn;
        public Button exitBtn;

        void Start()
        {
            confirmBtn.onClick.AddListener(() =>
            {
                confirmAction();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
            });
            exitBtn.onClick.AddListener(() =>
            {
                Hide();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP");
            });

            titleText.text = SingletonObject<DataText>.Instance.GetText("TEXT_REVIEW_TITLE");
            descText.text = SingletonObject<DataText>.Instance.GetText("TEXT_REVIEW_BODY");
            // The button labels are set on a child object named Text, which must exist under each
            // button.
            confirmBtn.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = SingletonObject<DataText>.Instance.GetText("TEXT_OK");
            exitBtn.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = SingletonObject<DataText>.Instance.GetText("TEXT_CLOSE");
        }

        public override void Hide(bool force = false)
        {
            // Passing force skips DelPopup on the PopupManager, but the object is destroyed either
            // way.
            if (null != SingletonObject<PopupManager>.Instance && false == force)
                SingletonObject<PopupManager>.Instance.DelPopup();

            Destroy(this.gameObject);
        }

        void confirmAction()
        {
            // The flag is saved before the URL opens, and the popup stays open after confirming.
            SingletonObject<DataGame>.Instance.clientStoredData.ReviewOk = true;
            SingletonObject<DataGame>.Instance.SaveClientStoredData();

            Application.OpenURL(SingletonObject<DataPlay>.Instance.StoreReviewURL);
        }
    }
}
