/*
 * Name-entry screen for a new user: on start it fills its labels with localized text, wires the
 * confirm and recover buttons, and listens for failed packet results. Confirm sends a
 * user-creation request with the typed name and the stored client language, while recover asks
 * DataPlay to load data from the cloud. A failure reported through the packet event clears the
 * typed name so another can be entered.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using GameStruct;

namespace TordeTec
{
    public class CreateUserName : MonoBehaviour
    {
        public TextMeshProUGUI titleText;
        public TextMeshProUGUI descText;
        public TextMeshProUGUI placeholderText;
        public TextMeshProUGUI confirmText;
        public TMP_InputField inputField;
        public Button confirmBtn;
        public GameObject recoverDesc;
        public Button recoverBtn;

        void Start()
        {
            // The handler ignores which result arrived and only clears the input field.
            ProcessPacket.RecvFailPacketEvent += RecvFailPacketHandler;
            // The click sound plays even when confirmAction returns early on an empty name.
            confirmBtn.onClick.AddListener(delegate {
                confirmAction();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
            });
            recoverBtn.onClick.AddListener(delegate {
                SingletonObject<DataPlay>.Instance.LoadDataFromCloud();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
            });

            titleText.text = SingletonObject<DataText>.Instance.GetText("TEXT_CREATE_NICKNAME");
            descText.text = SingletonObject<DataText>.Instance.GetText("TEXT_CHANGE_NICKNAME_CAUTION");
            placeholderText.text = SingletonObject<DataText>.Instance.GetText("TEXT_CHANGE_NICKNAME_LABEL");
            confirmText.text = SingletonObject<DataText>.Instance.GetText("TEXT_OK");
        }

        void confirmAction()
        {
            // Empty text sends nothing, but whitespace-only text of length one or more is still
            // sent.
            if (inputField.text.Length < 1)return;
            SendPacket.Connect.CreateUserReq(inputField.text, 1, SingletonObject<DataGame>.Instance.clientStoredData.Language);
        }

        void RecvFailPacketHandler(PACKET_RESULT result)
        {
            // With the field emptied, confirmAction ignores further clicks until a new name is
            // typed.
            inputField.text = "";
        }
    }
}
