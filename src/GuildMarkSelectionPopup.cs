/*
 * Builds a grid of guild emblems from the emblem data and lets the player mark one of them. Each
 * tap turns off the previous Selected overlay and turns on the new one. Select raises the static
 * GuildMarkChangedEvent only when an emblem has been chosen, and listeners read SelectedMark from
 * the popup.
 */
using System.Collections.Generic;
using GameStruct;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    public class GuildMarkSelectionPopup : PopupBase
    {
        /// <summary>
        /// The handler carries no arguments, so subscribers must read SelectedMark from the popup.
        /// </summary>
        public delegate void GuildMarkChangedHandler();
        public static event GuildMarkChangedHandler GuildMarkChangedEvent;

        public Button btnSelect;
        public Button btnExit;

        public GameObject itemList;

        /// <summary>
        /// Selected overlays in creation order, so position i belongs to the i-th emblem data
        /// entry.
        /// </summary>
        List<Image> selectedList;

        int selectedMark;
        int prevSelectedMark;

        public int SelectedMark { get { return selectedMark; } }

        void Awake()
        {
            btnSelect.onClick.AddListener(()=>
            {
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
                // 0 is the starting value and means nothing has been chosen yet.
                if (selectedMark < 1)
                {
                    Popup.Notification(SingletonObject<DataText>.Instance.GetText("PLEASE_SELECT_GUILD_EMBLEM"));
                }
                else
                {
                    if (null != GuildMarkChangedEvent)
                        GuildMarkChangedEvent();

                    Hide();
                }
            });

            btnExit.onClick.AddListener(()=>
            {
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP");
                Hide();
            });

            selectedList = new List<Image>();

            selectedMark = 0;
            prevSelectedMark = 0;
        }

        void Start()
        {
            var emblemDataList = SingletonObject<DataGame>.Instance.CommonData.GetGuildEmblemDatas();
            foreach (var item in emblemDataList)
            {
                var go = Instantiate(SingletonObject<ResourceManager>.Instance.GetResource<GameObject>("MarkFrame"), transform);
                // Passing false keeps the prefab's local layout under the grid parent.
                go.transform.SetParent(itemList.transform, false);
                go.transform.Find("Icon").GetComponent<Image>().sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_GuildMark", item.IconName);
                int dataId = item.DataId;
                Button btn = go.GetComponent<Button>();
                btn.onClick.AddListener(()=>
                {
                    selectMark(dataId);
                    SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
                });
                selectedList.Add(go.transform.Find("Selected").GetComponent<Image>());
            }
        }

        private void selectMark(int dataId)
        {
            // The previous overlay is turned off first so only one is ever shown.
            if (0 < prevSelectedMark)
                selectedList[prevSelectedMark - 1].gameObject.SetActive(false);

            selectedMark = dataId;
            // The overlay is found by DataId minus 1, so this assumes DataIds run 1, 2, 3… in list
            // order. For example, DataId 3 maps to selectedList[2].
            selectedList[selectedMark - 1].gameObject.SetActive(true);
            prevSelectedMark = selectedMark;
        }
    }
}
