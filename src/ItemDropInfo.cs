/*
 * Plays a short pickup banner for a dropped equipment item. Show fills in the icon and the
 * name-with-count text, then runs a DOTween sequence: an instant fade-in, a 0.12 s scale up to 1.3
 * and 0.12 s back to 1, a 1.2 s hold and a 0.5 s fade-out. The object destroys itself 2.5 s after
 * Show. The pickup sound plays once, in Start.
 */
using DG.Tweening;
using GameStruct;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    public class ItemDropInfo : MonoBehaviour
    {
        public Image icon;
        public TextMeshProUGUI nameText;

        Sequence _seq;

        void Start()
        {
            SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_GET_ITEM");
        }

        public void Show(int id, int count)
        {            
            icon.sprite = SingletonObject<DataGame>.Instance.GetItemIconSprite(ItemType.EquipItem, id);            
            nameText.text = string.Format("{0} (x{1})", 
                SingletonObject<DataText>.Instance.GetTextValue("TEXT_GETTING_ITEM", SingletonObject<DataGame>.Instance.GetItemName(ItemType.EquipItem, id)), count);
            
            CanvasGroup canvas = GetComponent<CanvasGroup>();
            // Alpha is zeroed before activation so the banner does not flash at full opacity
            // before the sequence starts.
            canvas.alpha = 0;
            gameObject.SetActive(true);

            _seq = DOTween.Sequence();
            _seq.Append(canvas.DOFade(1, 0));

            _seq.Append(transform.DOScale(1.3f, 0.12f).SetEase(Ease.InQuad));
            _seq.Append(transform.DOScale(1f, 0.12f).SetEase(Ease.OutQuad));
            _seq.AppendInterval(1.2f);
            _seq.Append(canvas.DOFade(0, 0.5f));

            // The 2.5 s lifetime is longer than the sequence's 1.94 s, so the fade-out finishes
            // before destruction.
            Destroy(gameObject, 2.5f);
        }

        private void OnDisable()
        {
            // The sequence is killed without completing only while DOTween.instance exists.
            if(null != DOTween.instance)
                _seq?.Kill(false);
        }
    }
}
