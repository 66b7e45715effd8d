/*
 * Shows a short stack of item and gold drop notices fed by Battle.ItemDropEvent. Before each new
 * drop is written to the first widget, the occupied entries are pushed one slot down, so the
 * newest sits in slot 0 and whatever was in the last slot is overwritten. Each visible entry
 * counts down 1.2 seconds in Update and is then hidden and marked empty. AddDropInfo ignores new
 * drops while updateCount, the number of entries still counting down, is 5 or more.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using TMPro;

namespace TordeTec
{
    public class DropItemInfo : MonoBehaviour
    {
        /// <summary>
        /// Awake looks up children named ItemIcon, ItemText and Value and a CanvasGroup on each
        /// entry. Array order is display order, with index 0 holding the newest drop.
        /// </summary>
        public GameObject[]             objList;

        /// <summary>
        /// Cached parts of one slot. A type of NONE marks the slot as empty, and showingTime is the
        /// number of seconds left before it hides.
        /// </summary>
        class ItemWidget
        {
            public GameObject           frame;
            public Image                itemIcon;
            public TextMeshProUGUI      itemText;
            public TextMeshProUGUI      valueText;
            public GameStruct.ItemType  type;
            public float                showingTime;
        };

        readonly float  SHOWING_TIME = 1.2f;
        ItemWidget[]    itemList;

        bool    updatePause;
        int     updateCount;

        private void Awake()
        {
            // The handler is added here and removed only in OnDestroy, so the panel keeps
            // receiving drops while it is disabled.
            Battle.ItemDropEvent += this.AddDropInfo;

            itemList = new ItemWidget[objList.Length];

            int count = 0;
            foreach(var obj in objList)
            {
                ItemWidget widget = new ItemWidget();
                itemList[count] = widget;

                widget.frame = obj;
                widget.itemIcon = obj.transform.Find("ItemIcon").gameObject.GetComponent<Image>();
                widget.itemText = obj.transform.Find("ItemText").gameObject.GetComponent<TextMeshProUGUI>();
                widget.valueText = obj.transform.Find("Value").gameObject.GetComponent<TextMeshProUGUI>(); 

                widget.frame.GetComponent<CanvasGroup>().alpha = 0f;
                widget.type = GameStruct.ItemType.NONE;
                widget.showingTime = 0;

                count++;
            }

            updateCount = 0;
        }

        public void AddDropInfo( GameStruct.ItemType type, int dataId, double value )
        {
            // Any type other than ITEM or GOLD is ignored.
            if (GameStruct.ItemType.ITEM != type && GameStruct.ItemType.GOLD != type)
                return;

            if (5 <= updateCount)
                return;

            updatePause = true;

            ItemWidget widget = itemList[0];

            if (GameStruct.ItemType.NONE != widget.type)
            {
                // Walks from the second-to-last slot back to 0, copying each occupied slot into
                // the one after it. Going backward means each slot is read before it is
                // overwritten. Empty slots are skipped, so the slot after an empty one keeps its
                // old content.
                for (int i = itemList.Length-2; 0 <= i; i--)
                {
                    if (GameStruct.ItemType.NONE == itemList[i].type)
                        continue;

                    // ITEM entries show the text label, and every other stored type shows the
                    // icon. The new entry below follows the same rule.
                    if (GameStruct.ItemType.ITEM == itemList[i].type)
                    {
                        itemList[i + 1].itemText.gameObject.SetActive(true);
                        itemList[i + 1].itemIcon.gameObject.SetActive(false);
                    }
                    else
                    {
                        itemList[i + 1].itemText.gameObject.SetActive(false);
                        itemList[i + 1].itemIcon.gameObject.SetActive(true);
                    }

                    // Only the value string, type and remaining time move down. The icon sprite
                    // and item text content of the receiving slot are left as they were.
                    itemList[i+1].valueText.text = itemList[i].valueText.text;                 
                    itemList[i + 1].frame.GetComponent<CanvasGroup>().alpha = 1f;
                    itemList[i+1].type = itemList[i].type;
                    // Carrying showingTime over means a pushed-down entry still hides on its
                    // original schedule.
                    itemList[i+1].showingTime = itemList[i].showingTime;
                    }
            }

            widget.type = type;
            if (GameStruct.ItemType.ITEM == widget.type)
            {
                widget.itemText.gameObject.SetActive(true);
                widget.itemIcon.gameObject.SetActive(false);
            }
            else
            {
                widget.itemText.gameObject.SetActive(false);
                widget.itemIcon.gameObject.SetActive(true);
            }          

            widget.valueText.text = "+" + value.ToDamageString() ;

            // Each new entry gets the full 1.2 seconds.
            widget.showingTime = SHOWING_TIME;
            widget.frame.GetComponent<CanvasGroup>().alpha = 1f;

            updateCount++;
            updatePause = false;
        }

        private void Update()
        {
            if (updatePause)
                return;

            foreach( var widget in itemList)
            {
                if (GameStruct.ItemType.NONE == widget.type)
                    continue;

                // An occupied slot with no time left is skipped, so updateCount drops only once
                // per entry, on the frame its time crosses zero.
                if (0 >= widget.showingTime)
                    continue;

                widget.showingTime -= Time.deltaTime;
                if (0 >= widget.showingTime)
                {
                    widget.type = GameStruct.ItemType.NONE;
                    widget.frame.GetComponent<CanvasGroup>().alpha = 0f;
                    // Freeing a count here lets AddDropInfo accept drops again once it falls below
                    // 5.
                    updateCount--;
                }
            }
        }

        private void OnDestroy()
        {
            Battle.ItemDropEvent -= this.AddDropInfo;
        }

        private void OnDisable()
        { 
        }
    }
}
