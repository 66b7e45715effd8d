/*
 * A Unity popup lets the player reorder the heroes and choose which of them take part in stages,
 * then sends the result to a server. It builds its own UI hierarchy in code when the children are
 * missing and otherwise finds them by name, so EnsureStructure must run before Wire and Refresh.
 * Each time it is enabled it copies the stored order and inactive bitmask into working fields.
 * MoveVisible and Toggle edit only those copies, and Refresh rebuilds every row after each change.
 * Confirm hands the working state to ApiClient, and Update redraws whenever the in-flight save
 * flag flips so the buttons lock and unlock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameStruct;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    /// <summary>Popup for hero order and stage participation.</summary>
    public sealed class HeroFormationPopup : MonoBehaviour
    {
        private const float FrameWidth = 640f;
        private const float FrameHeight = 900f;
        /// <summary>
        /// RowHeight plus RowGap gives a 94-unit pitch between rows, so row i sits at y = -94*i;
        /// five rows span 4*94+86 = 462 units, which fits inside the 470-high Rows area.
        /// </summary>
        private const float RowHeight = 86f;
        private const float RowGap = 8f;
        /// <summary>
        /// Open uses this cached popup first and scans the loaded objects only when it is null.
        /// </summary>
        private static HeroFormationPopup instance;

        private TMP_FontAsset font;
        private RectTransform frame;
        private RectTransform rows;
        private GameObject rowTemplate;
        private TextMeshProUGUI title;
        private TextMeshProUGUI summary;
        private TextMeshProUGUI orderHint;
        private TextMeshProUGUI notice;
        private Button backdropButton;
        private Button closeButton;
        private Button cancelButton;
        private Button confirmButton;
        private TextMeshProUGUI cancelLabel;
        private TextMeshProUGUI confirmLabel;
        /// <summary>
        /// Wire runs from both Awake and OnEnable, so this flag keeps listeners from being added
        /// more than once.
        /// </summary>
        private bool wired;

        /// <summary>
        /// This holds every hero, including locked ones that are not shown, so Confirm sends their
        /// positions unchanged.
        /// </summary>
        private List<CreatureType> workingOrder = new List<CreatureType>();
        /// <summary>
        /// Bit (type - 1) set means that hero sits out; a type of 3 uses bit 2 (value 4).
        /// </summary>
        private byte workingInactiveMask;
        /// <summary>
        /// This is the value of saving at the last Refresh; Update compares it with the live flag.
        /// </summary>
        private bool displayedSaving;
        /// <summary>
        /// Rows cloned from the template; Refresh destroys them and rebuilds them every time.
        /// </summary>
        private readonly List<GameObject> liveRows = new List<GameObject>();

        /// <summary>
        /// This is true only while ApiClient exists and reports a formation save in flight.
        /// </summary>
        private bool saving { get { return ApiClient.Instance != null && ApiClient.Instance.FormationSaveInFlight; } }
        /// <summary>
        /// A lookup that is empty or returns the alias itself counts as a missing key, so the
        /// fallback text is used.
        /// </summary>
        private static string L(string alias, string fallback) { if (SingletonObject<DataText>.Instance == null) return fallback; string value = SingletonObject<DataText>.Instance.GetText(alias); return string.IsNullOrEmpty(value) || value == alias ? fallback : value; }
        /// <summary>
        /// Same as L, but when the table gives nothing usable the fallback is formatted with args
        /// through string.Format.
        /// </summary>
        private static string F(string alias, string fallback, params object[] args) { if (SingletonObject<DataText>.Instance != null) { string value = SingletonObject<DataText>.Instance.GetTextValue(alias, args); if (!string.IsNullOrEmpty(value) && value != alias) return value; } return string.Format(fallback, args); }

        /// <summary>
        /// Resources.FindObjectsOfTypeAll also returns inactive objects and assets, so the
        /// scene.IsValid check keeps only popups that live in a loaded scene; with none found, Open
        /// does nothing.
        /// </summary>
        public static void Open()
        {
            HeroFormationPopup popup = instance;
            if (popup == null)
            {
                foreach (HeroFormationPopup candidate in Resources.FindObjectsOfTypeAll<HeroFormationPopup>())
                {
                    if (candidate.gameObject.scene.IsValid()) { popup = candidate; break; }
                }
            }
            if (popup == null) return;
            instance = popup;
            popup.gameObject.SetActive(true);
            // Moving the popup to the last sibling draws it above the other UI under the same
            // parent.
            popup.transform.SetAsLastSibling();
            UISoundFeedback.NotifyPopupOpened(popup.transform);
        }

        public void Show() { Open(); }
        public void Hide() { gameObject.SetActive(false); }

        /// <summary>
        /// EnsureStructure can be repeated: it reuses named children and creates only what is
        /// missing.
        /// </summary>
        private void Awake()
        {
            instance = this;
            EnsureStructure();
            Wire();
        }

        private void OnEnable()
        {
            instance = this;
            EnsureStructure();
            Wire();
            PopupZone.RegisterBounds(this, 0f, 320f);
            // Reloading on every enable discards unsaved edits from the previous time the popup
            // was open.
            LoadWorkingProfile();
            Refresh();
        }

        private void Update()
        {
            // Save completion arrives asynchronously, so Update polls the flag and redraws only
            // when it changes.
            if (displayedSaving != saving) Refresh();
        }

        private void OnDisable()
        {
            PopupZone.UnregisterBounds(this);
        }

        private void OnDestroy()
        {
            // The cache is cleared only when it points to this copy, so destroying a different
            // copy keeps the live reference.
            if (instance == this) instance = null;
        }

        private void EnsureStructure()
        {
            // The font is resolved before any builder runs, because MakeText applies it to each
            // label.
            font = GameLogUI.ResolveFont();
            // The root is stretched to fill its parent, so the backdrop can cover the whole
            // screen.
            RectTransform root = transform as RectTransform;
            if (root != null)
            {
                root.anchorMin = Vector2.zero;
                root.anchorMax = Vector2.one;
                root.offsetMin = Vector2.zero;
                root.offsetMax = Vector2.zero;
                root.localScale = Vector3.one;
            }

            // The backdrop is a faint full-screen click catcher; Wire makes a click on it hide the
            // popup.
            Transform backdropTransform = transform.Find("Backdrop");
            if (backdropTransform == null)
            {
                GameObject backdrop = new GameObject("Backdrop", typeof(RectTransform), typeof(Image), typeof(Button));
                RectTransform backdropRect = (RectTransform)backdrop.transform;
                backdropRect.SetParent(transform, false);
                backdropRect.anchorMin = Vector2.zero;
                backdropRect.anchorMax = Vector2.one;
                backdropRect.offsetMin = Vector2.zero;
                backdropRect.offsetMax = Vector2.zero;
                Graphic graphic = backdrop.GetComponent<Image>();
                graphic.color = new Color(0f, 0f, 0f, 0.12f);
                graphic.raycastTarget = true;
                backdropButton = backdrop.GetComponent<Button>();
                backdropButton.transition = Selectable.Transition.None;
                backdropTransform = backdrop.transform;
            }
            else
            {
                backdropButton = backdropTransform.GetComponent<Button>();
            }

            // The frame and its static contents are built only when no Frame child exists, so a
            // prebuilt frame must already hold the named children looked up below.
            frame = transform.Find("Frame") as RectTransform;
            if (frame == null)
            {
                GameObject frameObject = new GameObject("Frame", typeof(RectTransform));
                frame = (RectTransform)frameObject.transform;
                frame.SetParent(transform, false);
                frame.anchorMin = frame.anchorMax = new Vector2(0.5f, 0.5f);
                frame.pivot = new Vector2(0.5f, 0.5f);
                frame.sizeDelta = new Vector2(FrameWidth, FrameHeight);
                frameObject.AddComponent<PopupZoneFollower>();
                DeskPopupFrame.Build(frameObject, L("TEXT_HERO_FORMATION_TITLE", "히어로 대열 변경"), new Vector2(FrameWidth, FrameHeight), font, null);
                BuildStaticContents();
            }

            // This adds the follower when a prebuilt frame lacks one.
            PopupZoneFollower follower = frame.GetComponent<PopupZoneFollower>() ?? frame.gameObject.AddComponent<PopupZoneFollower>();
            follower.SetZoneOffset(new Vector2(0f, 6f));
            // As first sibling the backdrop draws behind the frame and receives only clicks that
            // land outside it.
            backdropTransform.SetAsFirstSibling();

            // These lookups go by path; a missing child leaves its field null, and later code
            // skips null fields.
            title = FindText(frame, "TitleBanner/Title");
            summary = FindText(frame, "Summary");
            orderHint = FindText(frame, "OrderHint");
            notice = FindText(frame, "Notice");
            rows = frame.Find("Rows") as RectTransform;
            // The row template is looked for only directly under Rows.
            rowTemplate = rows != null && rows.Find("RowTemplate") != null ? rows.Find("RowTemplate").gameObject : null;
            closeButton = FindButton(frame, "Close");
            cancelButton = FindButton(frame, "Button_Cancel");
            confirmButton = FindButton(frame, "Button_Confirm");
            cancelLabel = cancelButton != null ? cancelButton.GetComponentInChildren<TextMeshProUGUI>(true) : null;
            confirmLabel = confirmButton != null ? confirmButton.GetComponentInChildren<TextMeshProUGUI>(true) : null;
        }

        private void BuildStaticContents()
        {
            // Place anchors to the frame's top center, so y values are distances down from the top
            // edge.
            MakeText(frame, "Summary", "", 25f, new Vector2(0f, -105f), new Vector2(540f, 38f), new Color(1f, .87f, .55f, 1f));
            MakeText(frame, "OrderHint", "", 20f, new Vector2(0f, -146f), new Vector2(540f, 30f), new Color(.78f, .78f, .82f, 1f));

            GameObject rowsObject = new GameObject("Rows", typeof(RectTransform));
            rows = (RectTransform)rowsObject.transform;
            rows.SetParent(frame, false);
            rows.anchorMin = rows.anchorMax = new Vector2(0.5f, 1f);
            rows.pivot = new Vector2(0.5f, 1f);
            rows.anchoredPosition = new Vector2(0f, -184f);
            rows.sizeDelta = new Vector2(570f, 470f);
            rowTemplate = BuildRowTemplate(rows);
            // The template stays hidden; Refresh activates each clone.
            rowTemplate.SetActive(false);

            MakeText(frame, "Notice", "", 19f, new Vector2(0f, -704f), new Vector2(540f, 92f), new Color(.85f, .82f, .75f, 1f));

            // Button labels stay empty here; Refresh fills them from the text table.
            cancelButton = DeskPopupFrame.MakeButton(frame, "", font, null);
            cancelButton.name = "Button_Cancel";
            Place(cancelButton.transform as RectTransform, new Vector2(-135f, -812f), new Vector2(220f, 58f));
            confirmButton = DeskPopupFrame.MakeButton(frame, "", font, null);
            confirmButton.name = "Button_Confirm";
            Place(confirmButton.transform as RectTransform, new Vector2(135f, -812f), new Vector2(220f, 58f));
        }

        private GameObject BuildRowTemplate(RectTransform parent)
        {
            GameObject row = new GameObject("RowTemplate", typeof(RectTransform), typeof(Image));
            RectTransform rowRect = (RectTransform)row.transform;
            rowRect.SetParent(parent, false);
            rowRect.anchorMin = rowRect.anchorMax = new Vector2(0.5f, 1f);
            rowRect.pivot = new Vector2(0.5f, 1f);
            rowRect.sizeDelta = new Vector2(570f, RowHeight);
            Graphic background = row.GetComponent<Image>();
            background.color = new Color(.075f, .07f, .08f, .82f);

            // Refresh finds these children by name (Position, HeroIcon, HeroName, HeroLevel,
            // Button_Up, Button_Down, Button_State), so renaming any of them disconnects it.
            MakeText(rowRect, "Position", "1", 25f, new Vector2(-265f, -43f), new Vector2(42f, 42f), Color.white);
            GameObject iconObject = new GameObject("HeroIcon", typeof(RectTransform), typeof(Image));
            iconObject.transform.SetParent(rowRect, false);
            Place(iconObject.transform as RectTransform, new Vector2(-214f, -43f), new Vector2(68f, 68f));
            iconObject.GetComponent<Image>().preserveAspect = true;
            iconObject.GetComponent<Image>().raycastTarget = false;

            TextMeshProUGUI name = MakeText(rowRect, "HeroName", "Hero", 23f, new Vector2(-105f, -26f), new Vector2(145f, 46f), Color.white);
            name.enableAutoSizing = true; name.fontSizeMin = 18f; name.fontSizeMax = 23f;
            MakeText(rowRect, "HeroLevel", "Lv.1", 18f, new Vector2(-105f, -69f), new Vector2(145f, 22f), new Color(.76f, .76f, .8f, 1f));

            // The template buttons get no listeners; Refresh adds them to each clone with that
            // row's index and hero.
            BuildArrowButton(rowRect, "Button_Up", new Vector2(36f, -43f), true);
            BuildArrowButton(rowRect, "Button_Down", new Vector2(94f, -43f), false);
            Button state = DeskPopupFrame.MakeButton(rowRect, "", font, null);
            state.name = "Button_State";
            Place(state.transform as RectTransform, new Vector2(208f, -43f), new Vector2(150f, 54f));
            return row;
        }

        /// <summary>
        /// The arrow buttons use the prev and next icons turned a quarter turn, so that they point
        /// along the vertical list.
        /// </summary>
        private void BuildArrowButton(RectTransform parent, string name, Vector2 position, bool up)
        {
            GameObject button = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            button.transform.SetParent(parent, false);
            Place(button.transform as RectTransform, position, new Vector2(50f, 50f));
            Image image = button.GetComponent<Image>();
            image.sprite = DeskPopupFrame.GetUiSprite(up ? "icon_white_arrow_prev" : "icon_white_arrow_next");
            image.preserveAspect = true;
            image.color = Color.white;
            ((RectTransform)button.transform).localEulerAngles = new Vector3(0f, 0f, -90f);
        }

        private void Wire()
        {
            if (wired) return;
            if (backdropButton != null) backdropButton.onClick.AddListener(Hide);
            if (closeButton != null) closeButton.onClick.AddListener(Hide);
            if (cancelButton != null) cancelButton.onClick.AddListener(Hide);
            if (confirmButton != null) confirmButton.onClick.AddListener(Confirm);
            wired = true;
        }

        private void LoadWorkingProfile()
        {
            PropertyStorage storage = Player.Instance != null ? Player.Instance.Storage : null;
            // Without a player or a stored order, the canonical order is used instead.
            workingOrder = storage != null && storage.HeroFormationOrder != null
                ? new List<CreatureType>(storage.HeroFormationOrder) : PropertyStorage.CanonicalHeroFormationOrder();
            // A list that does not hold five entries is normalized by passing it through a fresh
            // PropertyStorage's SetHeroFormation with a mask of 0; the real mask is read just
            // below.
            if (workingOrder.Count != 5)
            {
                PropertyStorage normalized = new PropertyStorage(true);
                normalized.SetHeroFormation(workingOrder.Select(type => (int)type), 0);
                workingOrder = normalized.HeroFormationOrder;
            }
            // Without storage every hero starts active.
            workingInactiveMask = storage != null ? storage.HeroInactiveMask : (byte)0;
        }

        /// <summary>
        /// This returns the working order filtered to unlocked classes, or the full order when
        /// there is no Player; row indices in the UI refer to this list, not to workingOrder.
        /// </summary>
        private List<CreatureType> VisibleOrder()
        {
            List<CreatureType> visible = new List<CreatureType>();
            foreach (CreatureType type in workingOrder)
                if (Player.Instance == null || Player.Instance.IsClassUnlocked(type)) visible.Add(type);
            return visible;
        }

        private void Refresh()
        {
            // The flag is recorded here so Update triggers again only on the next change.
            displayedSaving = saving;
            if (title != null) title.text = L("TEXT_HERO_FORMATION_TITLE", "히어로 대열 변경");
            if (orderHint != null) orderHint.text = L("TEXT_HERO_FORMATION_ORDER_HINT", "위쪽이 앞열, 아래쪽이 후열입니다.");
            if (notice != null) notice.text = L("TEXT_HERO_FORMATION_NOTICE", "변경 사항은 다음 스테이지부터 적용됩니다.\n현재 출전 중인 히어로만 경험치를 획득합니다.");
            if (cancelLabel != null) cancelLabel.text = L("TEXT_CANCEL", "취소");
            if (confirmLabel != null) confirmLabel.text = L("TEXT_OK", "확인");
            if (confirmButton != null) confirmButton.interactable = !saving;
            if (cancelButton != null) cancelButton.interactable = true;
            // Destroy takes effect at the end of the frame, so the list is cleared at once to keep
            // old rows out of the new set.
            for (int i = 0; i < liveRows.Count; i++) if (liveRows[i] != null) Destroy(liveRows[i]);
            liveRows.Clear();

            List<CreatureType> visible = VisibleOrder();
            int activeCount = visible.Count(type => !IsInactive(type));
            // Only visible heroes are counted, for example "3 / 4" when one of four unlocked
            // heroes sits out.
            if (summary != null) summary.text = F("TEXT_HERO_FORMATION_SUMMARY", "출전 {0} / {1}", activeCount, visible.Count);
            // The summary and labels are still set when the row container or template is missing.
            if (rows == null || rowTemplate == null) return;

            for (int i = 0; i < visible.Count; i++)
            {
                // A for-loop variable is shared by every lambda, so the index is copied for each
                // row's closure.
                int visibleIndex = i;
                CreatureType type = visible[i];
                GameObject row = Instantiate(rowTemplate, rows, false);
                row.name = "Row_" + type;
                row.SetActive(true);
                ((RectTransform)row.transform).anchoredPosition = new Vector2(0f, -i * (RowHeight + RowGap));
                SetText(row.transform, "Position", (i + 1).ToString());

                // The hero ID comes from the type: type 1 gives 1, type 2 gives 101, type 3 gives
                // 201.
                int heroID = ((int)type - 1) * 100 + 1;
                HeroStatusProperty hero = Player.Instance != null && Player.Instance.Storage != null
                    ? Player.Instance.Storage.GetHeroStatus(type, heroID) : null;
                CreatureData data = DataGame.Instance != null && DataGame.Instance.CommonData != null
                    ? DataGame.Instance.CommonData.GetCreature(heroID) : null;
                // Without creature data or a text table, the enum name is shown.
                SetText(row.transform, "HeroName", data != null && DataText.Instance != null ? DataText.Instance.GetText(data.NameAlias) : type.ToString());
                SetText(row.transform, "HeroLevel", "Lv." + (hero != null ? hero.Level : 1));
                Image icon = FindImage(row.transform, "HeroIcon");
                if (icon != null && data != null && ResourceManager.Instance != null)
                    icon.sprite = ResourceManager.Instance.GetSpriteFromAtlas("UI_HeroStanding", data.IconImg);

                Button up = FindButton(row.transform, "Button_Up");
                Button down = FindButton(row.transform, "Button_Down");
                Button active = FindButton(row.transform, "Button_State");
                // Up is disabled on the first row and down on the last; both are disabled while a
                // save is in flight.
                if (up != null) { up.interactable = !saving && i > 0; up.onClick.AddListener(() => MoveVisible(visibleIndex, -1)); }
                if (down != null) { down.interactable = !saving && i + 1 < visible.Count; down.onClick.AddListener(() => MoveVisible(visibleIndex, 1)); }
                if (active != null)
                {
                    bool inactive = IsInactive(type);
                    TextMeshProUGUI label = active.GetComponentInChildren<TextMeshProUGUI>(true);
                    if (label != null) label.text = L(inactive ? "TEXT_HERO_FORMATION_INACTIVE" : "TEXT_HERO_FORMATION_ACTIVE", inactive ? "미출전" : "출전");
                    active.interactable = !saving;
                    // The toggle captures this row's hero type, not its index, so it stays correct
                    // whatever the order.
                    active.onClick.AddListener(() => Toggle(type));
                }
                liveRows.Add(row);
            }
        }

        /// <summary>
        /// MoveVisible swaps two visible heroes in workingOrder, and hidden heroes keep their
        /// slots. With [A,B,C] and B locked, visible is [A,C]; moving C up (index 1, delta -1)
        /// gives [C,B,A].
        /// </summary>
        private void MoveVisible(int index, int delta)
        {
            List<CreatureType> visible = VisibleOrder();
            int target = index + delta;
            // Indices are checked against a freshly computed visible list; an out-of-range move
            // does nothing.
            if (index < 0 || target < 0 || index >= visible.Count || target >= visible.Count) return;
            int firstWorkingIndex = workingOrder.IndexOf(visible[index]);
            int secondWorkingIndex = workingOrder.IndexOf(visible[target]);
            CreatureType temp = workingOrder[firstWorkingIndex];
            workingOrder[firstWorkingIndex] = workingOrder[secondWorkingIndex];
            workingOrder[secondWorkingIndex] = temp;
            Refresh();
        }

        /// <summary>
        /// Types 1 to 5 map to bits 0 to 4; any other type always counts as active.
        /// </summary>
        private bool IsInactive(CreatureType type)
        {
            int hero = (int)type - 1;
            return hero >= 0 && hero < 5 && (workingInactiveMask & (1 << hero)) != 0;
        }

        private void Toggle(CreatureType type)
        {
            int hero = (int)type - 1;
            if (hero < 0 || hero >= 5) return;
            // Turning off the last active visible hero is refused with a notice.
            if (!IsInactive(type) && VisibleOrder().Count(t => !IsInactive(t)) <= 1)
            {
                Popup.Notification(L("TEXT_HERO_FORMATION_EMPTY", "최소 1명의 히어로가 출전해야 합니다."), 0f, false);
                return;
            }
            // XOR flips only this hero's bit.
            workingInactiveMask ^= (byte)(1 << hero);
            Refresh();
        }

        private void Confirm()
        {
            // A second confirm while a save is in flight is ignored.
            if (saving) return;
            // The mask may come straight from storage with every visible hero inactive, so this is
            // checked again here.
            if (VisibleOrder().All(IsInactive))
            {
                Popup.Notification(L("TEXT_HERO_FORMATION_EMPTY", "최소 1명의 히어로가 출전해야 합니다."), 0f, false);
                return;
            }
            if (!OnlineMode.Enabled || ApiClient.Instance == null)
            {
                Popup.Notification(L("TEXT_NONE_CONNECTED_SERVER_BODY", "서버에 연결할 수 없습니다."), 0f, false);
                return;
            }
            // The full working order, locked heroes included, is sent as integer type values.
            List<int> formation = workingOrder.Select(type => (int)type).ToList();
            // A false return means the request was not started; the callback later reports whether
            // the save was confirmed.
            if (!ApiClient.Instance.SaveDesiredFormation(formation, workingInactiveMask, saved =>
            {
                // Unity's overloaded null check catches a popup destroyed before the callback
                // runs.
                if (this == null) return;
                // Reloading from storage and redrawing makes an open popup show what storage holds
                // after the request.
                if (gameObject.activeInHierarchy) { LoadWorkingProfile(); Refresh(); }
                Popup.Notification(saved
                    ? L("TEXT_HERO_FORMATION_SAVED", "다음 스테이지부터 새 대열이 적용됩니다.")
                    : L("TEXT_HERO_FORMATION_SAVE_UNCONFIRMED", "저장 결과를 확인하지 못했습니다. 대열을 다시 확인해 주세요."), 0f, false);
                // The popup closes only on a confirmed save; an unconfirmed result leaves it open
                // for checking.
                if (saved) gameObject.SetActive(false);
            })) Popup.Notification(L("TEXT_HERO_FORMATION_SAVE_FAILED", "대열을 저장하지 못했습니다."), 0f, false);
            // Redrawing right after the request starts lets the in-flight flag disable the buttons
            // at once.
            Refresh();
        }

        /// <summary>
        /// The labels are centered, wrap normally and ignore raycasts, so they never block the
        /// clicks under them.
        /// </summary>
        private TextMeshProUGUI MakeText(Transform parent, string name, string text, float size, Vector2 position, Vector2 dimensions, Color color)
        {
            GameObject obj = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            RectTransform rt = (RectTransform)obj.transform;
            rt.SetParent(parent, false);
            Place(rt, position, dimensions);
            TextMeshProUGUI label = obj.GetComponent<TextMeshProUGUI>();
            if (font != null) label.font = font;
            label.text = text; label.fontSize = size; label.color = color;
            label.alignment = TextAlignmentOptions.Center;
            label.textWrappingMode = TextWrappingModes.Normal;
            label.raycastTarget = false;
            return label;
        }

        /// <summary>
        /// The anchor is the parent's top center but the pivot is the rect's center, so position
        /// places the rect's center; (0,-105) centers it 105 units below the top edge.
        /// </summary>
        private static void Place(RectTransform rt, Vector2 position, Vector2 dimensions)
        {
            if (rt == null) return;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = position;
            rt.sizeDelta = dimensions;
            rt.localScale = Vector3.one;
        }

        /// <summary>
        /// These helpers return null when either the root or the child at path is missing.
        /// </summary>
        private static TextMeshProUGUI FindText(Transform root, string path) { Transform t = root != null ? root.Find(path) : null; return t != null ? t.GetComponent<TextMeshProUGUI>() : null; }
        private static Image FindImage(Transform root, string path) { Transform t = root != null ? root.Find(path) : null; return t != null ? t.GetComponent<Image>() : null; }
        private static Button FindButton(Transform root, string path) { Transform t = root != null ? root.Find(path) : null; return t != null ? t.GetComponent<Button>() : null; }
        /// <summary>
        /// A null value is written as an empty string.
        /// </summary>
        private static void SetText(Transform root, string path, string value) { TextMeshProUGUI label = FindText(root, path); if (label != null) label.text = value ?? ""; }
    }
}
