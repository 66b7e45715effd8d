/*
 * Holds inspector references for a draw-result popup: draw and exit buttons, an auto-draw toggle
 * with its count label, an item list and a diamond label.
 */
using GameStruct;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    public class TreasurePlateDrawResult : PopupBase
    {
        public Button btnDraw;
        public Button btnExit;
        public Toggle toggleAutoDraw;
        public TextMeshProUGUI textAutoDrawCount;
        public GameObject itemList;
        public TextMeshProUGUI remainedDiamond;
    }
}
