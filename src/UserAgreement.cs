/*
 * Runs the consent screen that comes before user-name creation. Start hides the agreement button,
 * label and toggle, so only privacy consent is offered. It wires the privacy button to open an
 * external policy page and the confirm button to confirmAction, then fills every label with
 * localized text. Confirming shows a one-second notification and stops while the privacy toggle is
 * off. Once it is on, the CreateUserName prefab is instantiated and moved under the object named
 * TempCanvas.
 */
using FreeNet;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    public class UserAgreement : MonoBehaviour
    {
        public TextMeshProUGUI titleText;
        public TextMeshProUGUI descText;
        public TextMeshProUGUI confirmText;

        public Button agreementBtn;
        public Button privacyBtn;
        public Button confirmBtn;

        public TextMeshProUGUI agreementText;
        public TextMeshProUGUI privacyText;

        public Toggle toggleAgreement;
        public Toggle togglePrivacy;
        // Start is called before the first frame update
        void Start()
        {
            // confirmAction checks only togglePrivacy, so these controls are hidden rather than
            // required.
            agreementBtn.gameObject.SetActive(false);
            agreementText.gameObject.SetActive(false);
            toggleAgreement.gameObject.SetActive(false);

            privacyBtn.onClick.AddListener(() =>
            {
                Application.OpenURL("https://game-policy.example/mypartyisgrinding/privacy.html");
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
            });
            confirmBtn.onClick.AddListener(() =>
            {
                confirmAction();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
            });

            titleText.text = SingletonObject<DataText>.Instance.GetText("TEXT_USER_AGREEMENT_TITLE");
            descText.text = SingletonObject<DataText>.Instance.GetText("TEXT_USER_AGREEMENT_DESC");
            confirmText.text = SingletonObject<DataText>.Instance.GetText("TEXT_AGREE");

            privacyText.text = SingletonObject<DataText>.Instance.GetText("TEXT_PERSONAL_PRIVACY");
            // Expects a child named Text holding a TextMeshProUGUI. If there is none, Find returns
            // null and GetComponent throws.
            privacyBtn.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = SingletonObject<DataText>.Instance.GetText("TEXT_SHOW_DETAIL");
        }
        private void confirmAction()
        {
            if(!togglePrivacy.isOn)
            {
                Popup.ShowNotification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_NEED_TO_AGREE"), 1.0f, false);
                return;
            }

            GameObject go = GameObject.Find("TempCanvas");
            var popup = Instantiate(SingletonObject<ResourceManager>.Instance.GetResource<GameObject>("CreateUserName"), transform);
            // This screen is left active. The new prefab keeps its local layout because
            // worldPositionStays is false.
            popup.transform.SetParent(go.transform, false);
        }
    }
}
