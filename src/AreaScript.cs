/*
 * Holds inspector-assigned references to rect transforms, a tail object, three labels, an image, a
 * character appearance object and a report button, plus two strings; it defines no methods, so it
 * has no behavior of its own.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    public class AreaScript : MonoBehaviour
    {
        public RectTransform AreaRect;
        public RectTransform BoxRect;
        public RectTransform TextRect;

        public GameObject Tail;

        public TextMeshProUGUI TimeText;
        public TextMeshProUGUI UserText;
        public TextMeshProUGUI DateText;

        public Image UserImage;
        public GameObject CharacterAppearance;

        public string Time;
        public string User;

        public Button ReportBtn;
    }
}
