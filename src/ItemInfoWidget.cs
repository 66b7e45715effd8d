/*
 * Shows the player's count of one item, a FOOD item resolved by alias or the diamond balance,
 * beside its icon. OnEnable resolves the food id, Start loads the icon for it, and Update polls
 * the count each frame but rewrites the text only when it differs from the last value shown.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using GameStruct;

namespace TordeTec
{
    public class ItemInfoWidget : MonoBehaviour
    {
        public ItemType itemType;
        public string itemAlias;

        public TextMeshProUGUI itemCount;
        public Image itemIcon;

        private int itemId;
        /// <summary>
        /// Starts at -1 so the first Update writes the text even when the count is 0.
        /// </summary>
        long prevItemCount = -1;

        // Use this for initialization
        void Start()
        {
            itemIcon.sprite = DataGame.Instance.GetItemIconSprite(itemType, itemId);
        }

        private void OnEnable()
        {
            if(ItemType.FOOD == itemType)
            {
                itemId = DataGame.Instance.CommonData.GetGroceryData(itemAlias).Id;
            }
        }

        // Update is called once per frame
        void Update()
        {
            long cnt = 0;

            if (ItemType.FOOD == itemType)
            {
                var item = Player.Instance.Storage.GetItem(ItemType.FOOD, itemId);
                if (null != item)
                {
                    cnt = item.Count;
                }
            }
            else if(ItemType.DIAMOND == itemType)
            {
                cnt = (int)Player.Instance.UserProperty.Diamond;
            }

            if (prevItemCount != cnt)
            {
                prevItemCount = cnt;
                itemCount.text = cnt.ToMoneyString();
            }
        }
    }
}
