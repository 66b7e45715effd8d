/*
 * Shows a popup listing acquired rewards, one row per reward, each cloned from a template object.
 * Show sets the title, rebuilds the rows and brings the popup to the front. Hide asks PopupManager
 * to close it unless forced, destroys the rows and deactivates the popup. The clones are tracked
 * in prefabList, so Show can be called again safely because old rows are destroyed before new ones
 * are added.
 */
using DarkTonic.MasterAudio;
using GameStruct;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TordeTec
{
    public class ItemAcquisitionPopup : PopupBase
    {
        public Button btnExit;
        public TextMeshProUGUI title;

        public GameObject listObj;

        List<GameObject> prefabList;

        void Awake()
        {
            // Closing through the button always goes through PopupManager, because Hide is called
            // with force left false.
            btnExit.onClick.AddListener(() => {
                Hide();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP");
            });
            // If the field was not set in the inspector, the title is looked up as a child named
            // "Title". If that child is missing, Awake throws.
            if (title == null)
                title = transform.Find("Title").GetComponent<TextMeshProUGUI>();
        }

        public override void Hide(bool force = false)
        {
            if (null != SingletonObject<PopupManager>.Instance && false == force)
                SingletonObject<PopupManager>.Instance.DelPopup();

            // Rows are destroyed on every hide, so a hidden popup holds no stale clones.
            removeItems();
            
            gameObject.SetActive(false);
        }

        void removeItems()
        {
            // On the first call the list is only created, so updateItemList has somewhere to add
            // rows even if the popup was never hidden.
            if (null == prefabList)
            {
                prefabList = new List<GameObject>();
                return;
            }

            foreach (var item in prefabList)
                Destroy(item);

            prefabList.Clear();
        }

        public void Show(List<RewardData> rewardList)
        {
            if (title != null)
                title.text = SingletonObject<DataText>.Instance.GetText("TEXT_ACQUIRED_ITEM");
            updateItemList(rewardList);
            // Moves the popup to the last sibling so it draws above its siblings.
            transform.SetAsLastSibling();
            gameObject.SetActive(true);
        }

        void updateItemList(List<RewardData> rewardList)
        {
            removeItems();

            foreach (var item in rewardList)
            {
                GameObject prefab = Instantiate(listObj, transform);
                prefab.transform.SetParent(listObj.transform.parent, false); // 인스턴스 스케일 보존

                var frameImage = prefab.transform.Find("IconFrame").GetComponent<Image>();
                // The frame sprite is chosen by the item's grade. For example, one grade maps to
                // one frame name in the "UI_Frame" atlas.
                var frameSprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas(
                    "UI_Frame", SingletonObject<DataGame>.Instance.GetItemFrameName(SingletonObject<DataGame>.Instance.GetItemGrade(item.ItemType, item.DataId)));
                // If the atlas has no such sprite, the row keeps the template's own frame look.
                if (frameSprite != null)
                {
                    frameImage.sprite = frameSprite;
                    frameImage.type   = Image.Type.Simple;
                    frameImage.color  = Color.white;
                }
                prefab.transform.Find("IconFrame/Icon").GetComponent<Image>().sprite = SingletonObject<DataGame>.Instance.GetItemIconSprite(item.ItemType, item.DataId);
                // Mastery exp rewards show only the amount, with group separators (12345 becomes
                // "12,345"). Other rewards show the item-gain text followed by the count, for
                // example "... (x3)".
                prefab.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = item is MasteryExpRewardDisplay ?
                    SingletonObject<DataText>.Instance.GetTextValue("TEXT_MASTERY_EXP_GAIN", item.Value.ToString("N0")) :
                    string.Format("{0} (x{1})", SingletonObject<DataText>.Instance.GetTextValue("TEXT_GETTING_ITEM", SingletonObject<DataGame>.Instance.GetItemName(item.ItemType, item.DataId)), item.Value);
                // Clones are activated explicitly, so they do not depend on the template's active
                // state.
                prefab.SetActive(true);

                prefabList.Add(prefab);
            }
        }
    }
}
