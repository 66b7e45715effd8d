/*
 * Fills a help popup with the rows of one help table. SetData stores the table key, and
 * updateItemList, run from Start and from every later enable, fetches that table's entries, binds
 * each one to a pre-placed row widget and resizes the row to fit its text. Awake must run first:
 * it builds the ItemWiget array from objList and records each row's original height and each
 * element's position and size. ResizeToContent goes back to those recorded values before it
 * measures, so a reused row never grows from an earlier layout. Unused rows are hidden, and the
 * row container's layout is rebuilt at once.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace TordeTec
{
    public class HelpPopup : PopupBase
    {
        public TextMeshProUGUI title;
        public GameObject[] objList;     //리스트아이템 배열
        private ItemWiget[] itemList;
        public Button btnExit;

        /// <summary>
        /// Help table key passed to GetHelpData. SetData only stores it, so the rows change on the
        /// next refresh, which happens in Start or OnEnable.
        /// </summary>
        private string contents;

        void Awake()
        {
            // Close button: hides the popup, then plays the popup sound effect.
            btnExit.onClick.AddListener( () =>
            {
                Hide(false);
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP");
            });

            //아이템 리스트 설정
            itemList = new ItemWiget[objList.Length];

            int idx = 0;
            foreach ( GameObject item in objList )
            {
                // Each row must contain children named exactly Name, Desc, Icon, NameForIcon and
                // DescForIcon; if Find returns null for any of them, this setup throws.
                itemList[idx] = new ItemWiget();
                itemList[idx].root = (RectTransform)item.transform;
                itemList[idx].name = item.transform.Find("Name").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[idx].desc = item.transform.Find("Desc").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[idx].icon = item.transform.Find("Icon").gameObject.GetComponent<Image>();
                itemList[idx].nameForIcon = item.transform.Find("NameForIcon").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[idx].descForIcon = item.transform.Find("DescForIcon").gameObject.GetComponent<TextMeshProUGUI>();
                // The row's designed height and each element's anchored position and size are
                // captured once. They are the baseline that RestoreLayout returns to and that
                // ResizeToContent measures its margins from.
                itemList[idx].defaultHeight = itemList[idx].root.sizeDelta.y;
                RememberLayout(itemList[idx].name.rectTransform, out itemList[idx].namePosition, out itemList[idx].nameSize);
                RememberLayout(itemList[idx].desc.rectTransform, out itemList[idx].descPosition, out itemList[idx].descSize);
                RememberLayout(itemList[idx].icon.rectTransform, out itemList[idx].iconPosition, out itemList[idx].iconSize);
                RememberLayout(itemList[idx].nameForIcon.rectTransform, out itemList[idx].nameForIconPosition, out itemList[idx].nameForIconSize);
                RememberLayout(itemList[idx].descForIcon.rectTransform, out itemList[idx].descForIconPosition, out itemList[idx].descForIconSize);

                ++idx;
            }

            //다국어처리
            title.text = SingletonObject<DataText>.Instance.GetText("TEXT_HELP");
        }

        /// <summary>
        /// 외부에서 표시하고 싶은 헬프 테이블 데이터 설정
        /// </summary>
        /// <param name="contents_"></param>
        public void SetData( string contents_)
        {
            contents = contents_;
        }

        void Start()
        {
            updateItemList();
        }

        public override void OnEnable()
        {
            // Registers this popup with the PopupManager when one exists.
            if (null != SingletonObject<PopupManager>.Instance)
            {
                SingletonObject<PopupManager>.Instance.AddPopup(this);
            }

            // Rows are only refreshed once Awake has built itemList; before that there are no
            // widgets to fill.
            if ( itemList == null )
            {
                return;
            }

            updateItemList();
        }

        /// <summary>
        /// 리스트 갱신
        /// </summary>
        void updateItemList()
        {
            //시트 데이터에 맞게 다국어 처리
            int idx = 0;
            // Entries bind to rows in order, so the table is assumed to have at most
            // objList.Length entries. Row idx is switched on before it is filled.
            foreach (GameStruct.HelpData help_ in SingletonObject<DataGame>.Instance.CommonData.GetHelpData(contents))
            {
                objList[idx].SetActive(true);

                ItemWiget item_ = itemList[idx];
                // A non-zero IconImgType selects the icon layout: the sprite plus the NameForIcon
                // and DescForIcon labels. Zero selects the text-only Name and Desc layout. In both
                // cases the other set of elements is hidden.
                if ( (int)help_.IconImgType != 0 )
                {
                    item_.name.gameObject.SetActive(false);
                    item_.desc.gameObject.SetActive(false);

                    item_.icon.gameObject.SetActive(true);
                    item_.nameForIcon.gameObject.SetActive(true);
                    item_.descForIcon.gameObject.SetActive(true);
                    item_.icon.sprite = SingletonObject<DataGame>.Instance.GetItemIconSprite(help_.IconImgType, help_.IconImgDataId);
                    item_.nameForIcon.text = SingletonObject<DataText>.Instance.GetText(help_.NameAlias);
                    item_.descForIcon.text = SingletonObject<DataText>.Instance.GetText(help_.DescAlias);
                    ResizeToContent(item_, true);
                }
                else
                {
                    item_.name.gameObject.SetActive(true);
                    item_.desc.gameObject.SetActive(true);

                    item_.icon.gameObject.SetActive(false);
                    item_.nameForIcon.gameObject.SetActive(false);
                    item_.descForIcon.gameObject.SetActive(false);
                    item_.name.text = SingletonObject<DataText>.Instance.GetText(help_.NameAlias);
                    item_.desc.text = SingletonObject<DataText>.Instance.GetText(help_.DescAlias);
                    ResizeToContent(item_, false);
                }

                ++idx;
            }

            //표시 안되는 아이템 리스트들은 꺼주기.
            for (; idx < itemList.Length; ++idx)
            {
                // Rows past the last entry are hidden, counting on from where the entry loop
                // stopped. With an empty table, every row is hidden.
                objList[idx].SetActive(false);
            }

            if (objList.Length > 0 && objList[0] != null)
            {
                // Forces the rows' parent to recompute its layout now, so the new row heights take
                // effect in this frame. The parent is found through the first row.
                LayoutRebuilder.ForceRebuildLayoutImmediate(objList[0].transform.parent as RectTransform);
            }
        }

        private static void RememberLayout(RectTransform rect, out Vector2 position, out Vector2 size)
        {
            position = rect.anchoredPosition;
            size = rect.sizeDelta;
        }

        /// <summary>
        /// Grows a row to fit its body text while keeping the designed spacing. Positions are
        /// treated as centres relative to the row's centre, and the margins come from the baseline.
        /// For example, defaultHeight 100, a title at y 30 with height 20 and a body at y -10 with
        /// height 30 give a top margin of 10, a gap of 15 and a bottom margin of 25. A body
        /// measuring 60 then makes the row 10+20+15+60+25 = 130 high, with the title centre at 45
        /// and the body centre at -10.
        /// </summary>
        private static void ResizeToContent(ItemWiget widget, bool withIcon)
        {
            // Resetting first makes the measurement and the margins independent of whatever this
            // reused row showed before.
            RestoreLayout(widget);

            TextMeshProUGUI title = withIcon ? widget.nameForIcon : widget.name;
            TextMeshProUGUI body = withIcon ? widget.descForIcon : widget.desc;
            Vector2 titlePosition = withIcon ? widget.nameForIconPosition : widget.namePosition;
            Vector2 titleSize = withIcon ? widget.nameForIconSize : widget.nameSize;
            Vector2 bodyPosition = withIcon ? widget.descForIconPosition : widget.descPosition;
            Vector2 bodySize = withIcon ? widget.descForIconSize : widget.descSize;

            // Measures the text at the body's current width (at least 1) with unlimited height.
            // The body never shrinks below its designed height.
            float width = Mathf.Max(1f, body.rectTransform.rect.width);
            float measuredHeight = body.GetPreferredValues(body.text, width, float.PositiveInfinity).y;
            float bodyHeight = Mathf.Max(bodySize.y, Mathf.Ceil(measuredHeight));

            float titleTopMargin = widget.defaultHeight * 0.5f - (titlePosition.y + titleSize.y * 0.5f);
            float titleToBodyGap = titlePosition.y - titleSize.y * 0.5f - (bodyPosition.y + bodySize.y * 0.5f);
            float bodyBottomMargin = bodyPosition.y - bodySize.y * 0.5f + widget.defaultHeight * 0.5f;
            float contentHeight = titleTopMargin + titleSize.y + titleToBodyGap + bodyHeight + bodyBottomMargin;

            if (withIcon)
            {
                // With an icon, the row must also fit the icon plus its own baseline margins;
                // whichever height is taller wins.
                float iconTopMargin = widget.defaultHeight * 0.5f - (widget.iconPosition.y + widget.iconSize.y * 0.5f);
                float iconBottomMargin = widget.iconPosition.y - widget.iconSize.y * 0.5f + widget.defaultHeight * 0.5f;
                contentHeight = Mathf.Max(contentHeight, iconTopMargin + widget.iconSize.y + iconBottomMargin);
            }

            // Rounded up and never below the designed height, so short text keeps the original row
            // size.
            contentHeight = Mathf.Max(widget.defaultHeight, Mathf.Ceil(contentHeight));
            widget.root.sizeDelta = new Vector2(widget.root.sizeDelta.x, contentHeight);

            // The title keeps its top margin from the new top edge. The body is stacked below it
            // with the original gap and its new height.
            float titleCenterY = contentHeight * 0.5f - titleTopMargin - titleSize.y * 0.5f;
            title.rectTransform.anchoredPosition = new Vector2(titlePosition.x, titleCenterY);
            body.rectTransform.sizeDelta = new Vector2(bodySize.x, bodyHeight);
            body.rectTransform.anchoredPosition = new Vector2(
                bodyPosition.x,
                titleCenterY - titleSize.y * 0.5f - titleToBodyGap - bodyHeight * 0.5f);

            if (withIcon)
            {
                // The icon keeps its original distance from the row's top edge.
                float iconTopMargin = widget.defaultHeight * 0.5f - (widget.iconPosition.y + widget.iconSize.y * 0.5f);
                widget.icon.rectTransform.anchoredPosition = new Vector2(
                    widget.iconPosition.x,
                    contentHeight * 0.5f - iconTopMargin - widget.iconSize.y * 0.5f);
            }
        }

        /// <summary>
        /// Puts the row back to its default height and every element back to its recorded position
        /// and size, including elements that are hidden in the current layout.
        /// </summary>
        private static void RestoreLayout(ItemWiget widget)
        {
            widget.root.sizeDelta = new Vector2(widget.root.sizeDelta.x, widget.defaultHeight);
            RestoreRect(widget.name.rectTransform, widget.namePosition, widget.nameSize);
            RestoreRect(widget.desc.rectTransform, widget.descPosition, widget.descSize);
            RestoreRect(widget.icon.rectTransform, widget.iconPosition, widget.iconSize);
            RestoreRect(widget.nameForIcon.rectTransform, widget.nameForIconPosition, widget.nameForIconSize);
            RestoreRect(widget.descForIcon.rectTransform, widget.descForIconPosition, widget.descForIconSize);
        }

        private static void RestoreRect(RectTransform rect, Vector2 position, Vector2 size)
        {
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }

        /// <summary>
        /// Per-row element references plus the baseline layout captured in Awake.
        /// </summary>
        private class ItemWiget
        {
            public RectTransform root;
            public TextMeshProUGUI name;
            public TextMeshProUGUI desc;

            public Image icon;
            public TextMeshProUGUI nameForIcon;
            public TextMeshProUGUI descForIcon;

            public float defaultHeight;
            public Vector2 namePosition;
            public Vector2 nameSize;
            public Vector2 descPosition;
            public Vector2 descSize;
            public Vector2 iconPosition;
            public Vector2 iconSize;
            public Vector2 nameForIconPosition;
            public Vector2 nameForIconSize;
            public Vector2 descForIconPosition;
            public Vector2 descForIconSize;
        }
    }
}
