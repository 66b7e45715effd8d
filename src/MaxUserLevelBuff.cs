/*
 * Shows a notification about the max user level buff when the notice button is clicked, using the
 * event wording when the server rule MAX_USER_LEVEL_BUFF_VALUE_EVENT is positive.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using GameStruct;

namespace TordeTec
{
    public class MaxUserLevelBuff : MonoBehaviour
    {
        public Button btnNotice;

        // Start is called before the first frame update
        void Start()
        {
            btnNotice.onClick.AddListener(showBuffInfo);
        }

        void showBuffInfo()
        {
            // Both branches pass the MAX_USER_LEVEL_BUFF_VALUE rule and 2.5f; only the text key
            // differs.
            if (0 < DataGame.Instance.CommonData.GetRuleServer("MAX_USER_LEVEL_BUFF_VALUE_EVENT"))
            {
                Popup.Notification(DataText.Instance.GetTextValue("TEXT_MAX_USER_LEVEL_BUFF_INFO_EVENT",
                    DataGame.Instance.CommonData.GetRuleServer("MAX_USER_LEVEL_BUFF_VALUE"), 2.5f));
                return;
            }

            Popup.Notification(DataText.Instance.GetTextValue("TEXT_MAX_USER_LEVEL_BUFF_INFO",
                DataGame.Instance.CommonData.GetRuleServer("MAX_USER_LEVEL_BUFF_VALUE"), 2.5f));
        }
    }
}
