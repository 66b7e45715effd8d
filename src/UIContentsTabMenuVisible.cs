/*
 * Holds inspector references for the class and contents tab menus, their notification markers, a
 * skill reset button and an assist option popup, with no behaviour of its own.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace TordeTec
{
    public class UIContentsTabMenuVisible : MonoBehaviour
    {
        public GameObject ClassTabMenu;
        public GameObject ContentsTabMenu;
      
        public GameObject[] classNotificationList;
        public GameObject[] contentsNotificationList;

        public Button skillResetBtn;
        public GameObject popupResetContentsLevel;

        public Button assistOptBtn;
        public GameObject popupAssistOpt;
    } 
}
