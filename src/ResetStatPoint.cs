/*
 * Holds scene bindings for an info label and confirm and exit buttons, with no behavior.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace TordeTec
{
    public class ResetStatPoint : PopupBase
    {
        public TextMeshProUGUI info;
        public Button btnConfrim;
        public Button btnExit;


    }
}
