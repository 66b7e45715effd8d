/*
 * A one-shot confirm dialog. SetData stores the message and a notification type, and Start copies
 * the message into the text. Either button removes the panel from the PopupManager stack and
 * destroys it. Only confirming raises the static ContentsOpenEvent with the stored type;
 * cancelling closes without it.
 */
using GameEnum;
using UnityEngine;
using UnityEngine.UI.Extensions;
using DG.Tweening;
using UnityEngine.UI;
using TMPro;
using GameStruct;

namespace TordeTec
{
    public class ConfirmPanel : PopupBase
    {
        public delegate void ContentsOpenHandler(NotificationType type);

        /// <summary>
        /// Held here until Start copies it, so SetData must be called before the panel's first
        /// frame for the message to show.
        /// </summary>
        private string descStr = "";
        public TextMeshProUGUI descText;

        public Button btnConfrim;
        public TextMeshProUGUI btnConfrimText;

        public Button btnCancel;
        public TextMeshProUGUI btnCancelText;
        NotificationType notificationType;

        public static event ContentsOpenHandler ContentsOpenEvent;
        private void Awake()
        {
            btnConfrim.onClick.AddListener(() =>
            {
                Hide();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
            });
            btnCancel.onClick.AddListener(() =>
            {
                cancel();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP");
            });
            btnConfrimText.text = SingletonObject<DataText>.Instance.GetText("TEXT_OK");
        }

        void Start()
        {
            descText.text = descStr;
        }

        /// <summary>
        /// Serves as the confirm action. The event fires before the object is destroyed, and the
        /// panel is destroyed rather than deactivated, so it cannot be shown again.
        /// </summary>
        public override void Hide(bool force = false)
        {
            if (null != SingletonObject<PopupManager>.Instance && false == force)
            {
                SingletonObject<PopupManager>.Instance.DelPopup();
            }
            ContentsOpenEvent?.Invoke(notificationType);
            Destroy(gameObject);
        }

        /// <summary>
        /// Unlike Hide, this pops the PopupManager entry whenever the manager exists and raises no
        /// event.
        /// </summary>
        private void cancel()
        {
            if (null != SingletonObject<PopupManager>.Instance)
            {
                SingletonObject<PopupManager>.Instance.DelPopup();
            }
            Destroy(gameObject);
        }

        public void SetData(string desc, NotificationType type)
        {
            descStr = desc;
            notificationType = type;
        }
    }
}
