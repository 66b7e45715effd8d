/*
 * Builds and runs a collapsible menu dock under the "Canvas Main" canvas during league battles.
 * Ensure finds that canvas, reuses or creates the single instance, and aligns it to the canvas's
 * "RawImage" band. Awake then finds by name, or creates, a root button, six menu chips in two
 * columns and a row of system buttons, all inside an Expand group. Each frame, Update handles
 * Escape, hides the dock outside league play, and decides whether to expand from popup state, the
 * pin flag and a raycast hover test with a short grace delay. Every 0.2 s it also refreshes chip
 * locks, highlights, badges and toggle icons. Chip clicks go to UIMainMenu.ChangeMenu, and
 * resolveRefs lazily caches the menu and layout references before they are used.
 */
using System.Collections.Generic;
using GameStruct;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TordeTec
{
	/// <summary>리그 전투 화면 Canvas Main에 붙는 접이식 메뉴 독(MenuDock).
	/// 접힘 상태에서는 루트 버튼만 보이고, 루트 버튼에 마우스를 올리거나 클릭하면 6메뉴 칩(UIMainMenu menuList Index 0~5와 1:1)과
	/// 시스템 버튼이 펼쳐진다. 칩을 누르면 UIMainMenu에 위임해 해당 메뉴를 연다.</summary>
	public class MenuDock : MonoBehaviour
	{
		/// <summary>메뉴 표시 순서(= UIMainMenu.menuList 인덱스 순서).</summary>
		private static readonly UIMainMenu.MenuType[] MENU_ORDER = new UIMainMenu.MenuType[]
		{
			UIMainMenu.MenuType.HERO,
			UIMainMenu.MenuType.INVENTORY,
			UIMainMenu.MenuType.GROWTH,
			UIMainMenu.MenuType.WORLD,
			UIMainMenu.MenuType.CONTENT,
			UIMainMenu.MenuType.RANKING,
		};

		/// <summary>라벨 원문(번역이 비었을 때 폴백).</summary>
		private static readonly string[] LABEL_FALLBACK = new string[]
		{
			"히어로", "인벤", "성장", "월드", "컨텐츠", "랭킹",
		};

		/// <summary>접힘 루트 버튼 배경색.</summary>
		private static readonly Color RootBgColor = new Color(0.08f, 0.09f, 0.14f, 0.96f);

		/// <summary>루트 클릭 고착 시 배경색.</summary>
		private static readonly Color RootBgPinned = new Color(0.22f, 0.24f, 0.36f, 0.98f);

		/// <summary>칩 배경색.</summary>
		private static readonly Color ChipBgColor = new Color(0.10f, 0.11f, 0.17f, 0.92f);

		/// <summary>컨텐츠 팝업 열림 시 칩 배경색.</summary>
		private static readonly Color ChipBgActive = new Color(0.20f, 0.22f, 0.33f, 0.95f);

		/// <summary>라벨 기본 색.</summary>
		private static readonly Color LabelColor = Color.white;

		/// <summary>컨텐츠 팝업 열림 시 라벨 색.</summary>
		private static readonly Color LabelActive = new Color(1f, 0.94f, 0f, 1f);

		/// <summary>잠금 시 라벨 색.</summary>
		private static readonly Color LabelLocked = new Color(0.55f, 0.55f, 0.60f, 1f);

		/// <summary>알림 배지 색(공용 스프라이트 없을 때 폴백).</summary>
		private static readonly Color BadgeRed = new Color(0.92f, 0.26f, 0.26f, 1f);

		/// <summary>이벤트 배지 색(공용 스프라이트 없을 때 폴백).</summary>
		private static readonly Color BadgeBlue = new Color(0.30f, 0.62f, 1f, 1f);

		/// <summary>칩 라벨 로케일 키(MENU_ORDER와 1:1).</summary>
		private static readonly string[] LABEL_ALIAS = new string[]
		{
			"TEXT_MENU_HERO",
			"TEXT_MENU_INVENTORY_SHORT",
			"TEXT_MENU_GROWTH",
			"TEXT_MENU_WORLD",
			"TEXT_MENU_CONTENTS",
			"TEXT_MENU_RANK",
		};

		/// <summary>
		/// The one live dock. Awake sets it, Ensure adopts a found one, and OnDestroy clears it
		/// only while it still points at the object being destroyed.
		/// </summary>
		private static MenuDock _instance;

		/// <summary>
		/// Per-chip arrays in MENU_ORDER order, filled by build. An entry can stay null when a
		/// reused chip lacks that child or component, so every reader null-checks it.
		/// </summary>
		private readonly Image[] _chipBg = new Image[MENU_ORDER.Length];
		private readonly GameObject[] _chipLock = new GameObject[MENU_ORDER.Length];
		private readonly TextMeshProUGUI[] _chipLabel = new TextMeshProUGUI[MENU_ORDER.Length];
		private readonly Image[] _chipBadge = new Image[MENU_ORDER.Length];
		/// <summary>
		/// Chip colors captured at build time, so refreshChips can return a chip to its authored
		/// look after an open-menu highlight ends.
		/// </summary>
		private readonly Color[] _chipBgScene = new Color[MENU_ORDER.Length];
		private readonly Color[] _chipLabelScene = new Color[MENU_ORDER.Length];
		/// <summary>
		/// Starting values only. build overwrites them with the root images' actual colors, which
		/// applyPinnedVisual restores on unpin.
		/// </summary>
		private Color _rootBgScene = new Color(1f, 1f, 1f, 0.96f);
		private Color _rootSymScene = new Color(1f, 1f, 1f, 0.92f);

		/// <summary>칩 영역을 마지막으로 마우스가 직접 가리킨 시각(unscaled).</summary>
		private float _lastHoverTime = -10f;

		/// <summary>포인터 raycast 결과 버퍼.</summary>
		private readonly List<RaycastResult> _raycastResults = new List<RaycastResult>();

		public static MenuDock Instance { get { return _instance; } }

		/// <summary>독이 펼쳐진 상태인지.</summary>
		public static bool IsExpanded { get { return null != _instance && _instance._expanded; } }

		/// <summary>이 씬 Canvas Main에 MenuDock가 없으면 만들고, 있으면 부모/밴드를 정합시킨다.</summary>
		public static void Ensure()
		{
			// With no canvas found, Ensure does nothing, even when an instance already exists.
			GameObject canvas = FindCanvasMain();
			if (null == canvas)
			{
				return;
			}

			if (null == _instance)
			{
				// The search includes inactive objects, so a dock left disabled is reactivated and
				// reused instead of a second one being created.
				MenuDock existing = Object.FindFirstObjectByType<MenuDock>(FindObjectsInactive.Include);
				if (null != existing)
				{
					// 비활성 상태로 남아 있는 인스턴스는 다시 켜서 재사용한다.
					if (!existing.gameObject.activeSelf)
					{
						existing.gameObject.SetActive(true);
					}

					_instance = existing;
				}
			}

			// The existing-instance path only reparents and re-anchors. build is not run again
			// here.
			if (null != _instance)
			{
				if (_instance.transform.parent != canvas.transform)
				{
					_instance.transform.SetParent(canvas.transform, false);
				}

				_instance._band = FindBand(canvas);
				_instance.applyAnchor();
				return;
			}

			// A new active object gets Awake inside AddComponent, so the parent must be set first
			// for Awake to find the band. The assignment below stores the same component again.
			GameObject go = new GameObject("MenuDock", typeof(RectTransform));
			go.transform.SetParent(canvas.transform, false);
			_instance = go.AddComponent<MenuDock>();
		}

		private static GameObject FindCanvasMain()
		{
			// GameObject.Find only returns active objects, hence the fallback scan below.
			GameObject found = GameObject.Find("Canvas Main");
			if (null != found)
			{
				return found;
			}

			// Find는 비활성 오브젝트를 찾지 못하므로 Resources로 폴백한다.
			Canvas[] canvases = Resources.FindObjectsOfTypeAll<Canvas>();
			for (int i = 0; i < canvases.Length; i++)
			{
				GameObject go = canvases[i].gameObject;
				if (go.name != "Canvas Main")
				{
					continue;
				}

				// FindObjectsOfTypeAll also returns prefab assets. Those have no valid scene, so
				// they are skipped and only a scene canvas is accepted.
				if (!go.scene.IsValid())
				{
					continue;
				}

				return go;
			}

			return null;
		}

		private static RectTransform FindBand(GameObject canvas)
		{
			if (null == canvas)
			{
				return null;
			}

			// Looks up a direct child named "RawImage". The as-cast yields null if that child is
			// not a RectTransform, and applyAnchor then uses its fallback.
			Transform t = canvas.transform.Find("RawImage");
			return t as RectTransform;
		}

		private void Awake()
		{
			_instance = this;
			_root = GetComponent<RectTransform>();
			// With no parent, FindBand gets null and applyAnchor falls back to the centered
			// default rect.
			_band = FindBand(null != transform.parent ? transform.parent.gameObject : null);
			applyAnchor();
			build();
			// force is needed because _expanded already starts false, so without it the Expand
			// group would never be hidden on start.
			setExpanded(false, true);
		}

		private void OnDestroy()
		{
			if (_instance == this)
			{
				_instance = null;
			}
		}

		/// <summary>
		/// Copies the band's anchors, pivot, position and size, so the dock rect covers exactly the
		/// band. The Column anchored to its bottom-right corner then sits just right of the band.
		/// </summary>
		private void applyAnchor()
		{
			if (null == _root)
			{
				_root = GetComponent<RectTransform>();
			}

			if (null != _band)
			{
				// RawImage와 동일한 앵커·크기를 상속해 레이아웃이 깨지지 않게 한다.
				_root.anchorMin = _band.anchorMin;
				_root.anchorMax = _band.anchorMax;
				_root.pivot = _band.pivot;
				_root.anchoredPosition = _band.anchoredPosition;
				_root.sizeDelta = _band.sizeDelta;
				return;
			}

			// 폴백: 밴드가 없으면 중앙 기준 720x256으로 자리만 잡아 둔다.
			_root.anchorMin = _root.anchorMax = new Vector2(0.5f, 0.5f);
			_root.pivot = new Vector2(0.5f, 0.5f);
			_root.anchoredPosition = Vector2.zero;
			_root.sizeDelta = new Vector2(720f, 256f);
		}

		/// <summary>밴드와 독 패널(Column) 사이 x 간격.</summary>
		public const float DOCK_GAP_X = 16f;
		/// <summary>루트 버튼 한 변 크기.</summary>
		public const float ROOT_SIZE = 68f;
		/// <summary>칩 크기.</summary>
		private const float CHIP_W = 110f;
		private const float CHIP_H = 48f;
		private const float CHIP_GAP = 6f;
		/// <summary>시스템 버튼 크기.</summary>
		private const float SYS_W = 44f;
		private const float SYS_H = 40f;
		private const float SYS_GAP = 6f;
		/// <summary>호버가 끝난 뒤 접힐 때까지의 유예(초).</summary>
		private const float HIDE_DELAY = 0.2f;
		/// <summary>칩 상태 갱신 주기(초).</summary>
		private const float REFRESH_INTERVAL = 0.2f;

		private RectTransform _root;
		private RectTransform _band;
		private GameObject _column;
		private GameObject _rootBtn;
		private Image _rootBg;
		private Image _rootSym;
		private Image _rootBadge;
		private GameObject _mailBadge;
		private CanvasGroup _expandGroup;
		private Sprite _badgeRedSprite;
		private Sprite _badgeBlueSprite;
		/// <summary>
		/// Stays false until every chip has received a localized label, so copyLabels is retried on
		/// later expansions.
		/// </summary>
		private bool _labelsCopied;
		private Image _sysTopmostIcon;
		private Image _sysMuteIcon;

		private UIMainMenu _uimm;
		private BattlePopupLayoutController _layout;

		private bool _pointerOver;
		private bool _pinnedOpen;
		// 고착 해제 직후 커서가 독 위에 남아 있어도 다시 호버 펼침되지 않게 하는 래치. 포인터가 독을 벗어나면 풀린다.
		private bool _suppressHoverUntilExit;
		/// <summary>
		/// Main-popup state from the previous frame, used by Update to detect the frame a popup
		/// closes.
		/// </summary>
		private bool _prevPopupOpen;
		private bool _expanded;
		private float _refreshTimer;
		/// <summary>
		/// Reused every frame by the hover raycast to avoid allocating a new PointerEventData.
		/// </summary>
		private PointerEventData _ped;

		/// <summary>루트 버튼, 6메뉴 칩, 시스템 버튼을 찾거나 만들어 연결한다.</summary>
		private void build()
		{
			// The font may be null, in which case labels keep whatever font they already have.
			TMP_FontAsset font = GameLogUI.ResolveFont();
			RectTransform column;
			// Each piece is first looked up by name, so a hierarchy authored in the scene is
			// reused and only missing parts are created.
			Transform existingColumn = _root.Find("Column");
			if (null != existingColumn)
			{
				column = (RectTransform)existingColumn;
				_column = existingColumn.gameObject;
			}
			else
			{
				GameObject columnGo = new GameObject("Column", typeof(RectTransform));
				column = columnGo.GetComponent<RectTransform>();
				column.SetParent(_root, false);
				// Anchored at the dock rect's bottom-right with a bottom-left pivot, so with
				// DOCK_GAP_X = 16 the column starts 16 units right of the band. Its width, 226,
				// equals two 110 chips plus a 6 gap.
				column.anchorMin = column.anchorMax = new Vector2(1f, 0f);
				column.pivot = new Vector2(0f, 0f);
				column.anchoredPosition = new Vector2(DOCK_GAP_X, 0f);
				column.sizeDelta = new Vector2(226f, ROOT_SIZE);
				_column = columnGo;
			}

			// The root button sits at the column origin. Its click toggles the pinned state.
			_rootBtn = makeButton(column, "Root", new Vector2(0f, 0f), new Vector2(ROOT_SIZE, ROOT_SIZE), RootBgColor, onClickRoot);
			_rootBg = _rootBtn.GetComponent<Image>();
			if (null != _rootBg)
			{
				_rootBgScene = _rootBg.color;
			}

			Transform sym = _rootBtn.transform.Find("Sym");
			if (null != sym)
			{
				_rootSym = sym.GetComponent<Image>();
			}
			else
			{
				GameObject symGo = new GameObject("Sym", typeof(RectTransform), typeof(Image));
				RectTransform symRt = symGo.GetComponent<RectTransform>();
				symRt.SetParent(_rootBtn.transform, false);
				symRt.anchorMin = Vector2.zero;
				symRt.anchorMax = Vector2.one;
				symRt.offsetMin = new Vector2(18f, 18f);
				symRt.offsetMax = new Vector2(-18f, -18f);
				_rootSym = symGo.GetComponent<Image>();
			}

			// Captured so unpinning can restore the glyph color. The glyph ignores raycasts so
			// clicks land on the button beneath it.
			_rootSymScene = _rootSym.color;
			_rootSym.raycastTarget = false;
			// Places the badge at (56,56), near the top-right corner of the 68-unit root square.
			_rootBadge = makeBadge(_rootBtn.transform as RectTransform, new Vector2(56f, 56f));

			// Expand shares the column's origin. Its children sit at positive y above the root
			// button, and its CanvasGroup shows or hides them together.
			RectTransform expand;
			Transform existingExpand = column.Find("Expand");
			if (null != existingExpand)
			{
				expand = (RectTransform)existingExpand;
				_expandGroup = existingExpand.GetComponent<CanvasGroup>();
				if (null == _expandGroup)
				{
					_expandGroup = existingExpand.gameObject.AddComponent<CanvasGroup>();
				}
			}
			else
			{
				GameObject expandGo = new GameObject("Expand", typeof(RectTransform));
				expand = expandGo.GetComponent<RectTransform>();
				expand.SetParent(column, false);
				expand.anchorMin = expand.anchorMax = new Vector2(0f, 0f);
				expand.pivot = new Vector2(0f, 0f);
				expand.anchoredPosition = Vector2.zero;
				expand.sizeDelta = new Vector2(226f, ROOT_SIZE);
				_expandGroup = expandGo.AddComponent<CanvasGroup>();
			}

			// 칩은 2열로 배치하고 첫 행이 가장 위에 온다.
			float topY = 76f + ((MENU_ORDER.Length + 1) / 2 - 1) * 54f;
			for (int i = 0; i < MENU_ORDER.Length; i++)
			{
				// The lambda must capture this per-iteration copy. The for variable i is shared by
				// every closure and would be 6 by the time any chip is clicked.
				int idx = i;
				int col = i % 2;
				int row = i / 2;
				// Column offset 116 = CHIP_W 110 + 6, so even indexes go left and odd indexes go
				// right.
				float x = col * 116f;
				float y = topY - row * 54f;
				GameObject chip = makeButton(expand, "Chip_" + MENU_ORDER[i].ToString(), new Vector2(x, y), new Vector2(CHIP_W, CHIP_H), ChipBgColor, () => onClickChip(idx));
				_chipBg[i] = chip.GetComponent<Image>();
				// Only authored chips can have a "Locked" child. For created chips the entry stays
				// null and locking shows only through the label color.
				Transform lockT = chip.transform.Find("Locked");
				_chipLock[i] = null != lockT ? lockT.gameObject : null;
				if (null != _chipBg[i])
				{
					_chipBgScene[i] = _chipBg[i].color;
				}

				TextMeshProUGUI label;
				Transform labelT = chip.transform.Find("Label");
				if (null != labelT)
				{
					label = labelT.GetComponent<TextMeshProUGUI>();
					// The resolved font is applied only to an authored label that has no font.
					if (null != font && null == label.font)
					{
						label.font = font;
					}
				}
				else
				{
					label = new GameObject("Label", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
					RectTransform labelRt = label.rectTransform;
					labelRt.SetParent(chip.transform, false);
					labelRt.anchorMin = Vector2.zero;
					labelRt.anchorMax = Vector2.one;
					labelRt.offsetMin = new Vector2(6f, 2f);
					labelRt.offsetMax = new Vector2(-6f, -2f);
					if (null != font)
					{
						label.font = font;
					}

					label.fontSize = 24f;
					label.enableAutoSizing = true;
					label.fontSizeMin = 14f;
					label.fontSizeMax = 24f;
					label.alignment = TextAlignmentOptions.Center;
					label.color = LabelColor;
					label.raycastTarget = false;
					// Korean fallback text until copyLabels succeeds on the first expansion.
					label.text = LABEL_FALLBACK[i];
				}

				_chipLabel[i] = label;
				_chipLabelScene[i] = label.color;
				// Badge near the chip's top-right corner, hidden until refreshChips shows it.
				_chipBadge[i] = makeBadge(chip.transform as RectTransform, new Vector2(94f, 36f));
			}

			// With six chips, sysY = 184 + 48 + 8 = 240, one row above the top chip row.
			float sysY = topY + CHIP_H + 8f;
			string[] sysNames = new string[] { "Button_Exit", "Button_Setting", "Button_Mail" };
			UnityAction[] sysActions = new UnityAction[] { TopFunctionBar.OpenExit, TopFunctionBar.OpenSetting, TopFunctionBar.OpenMail };
			for (int i = 0; i < 3; i++)
			{
				makeSysButton(expand, sysNames[i], i, sysY, sysActions[i]);
			}

			// The mail badge exists only if authored under Button_Mail. Otherwise it stays null
			// and refreshChips skips it.
			Transform mailBadge = expand.Find("Button_Mail/Badge");
			_mailBadge = null != mailBadge ? mailBadge.gameObject : null;
			// Indexes 3 and 4 place the toggles after Exit, Setting and Mail, at x 150 and 200.
			_sysTopmostIcon = makeSysButton(expand, "Button_Topmost", 3, sysY, onClickTopmost);
			_sysMuteIcon = makeSysButton(expand, "Button_Mute", 4, sysY, onClickMute);
			refreshSysToggles();
		}

		/// <summary>시스템 버튼을 찾거나 만들고 아이콘 Image를 돌려준다.</summary>
		private Image makeSysButton(Transform parent, string name, int index, float y, UnityAction onClick)
		{
			// A step of 50 is SYS_W 44 plus a 6 gap.
			float x = index * 50f;
			GameObject btn = makeButton(parent, name, new Vector2(x, y), new Vector2(SYS_W, SYS_H), new Color(0.08f, 0.09f, 0.14f, 0.92f), onClick);
			Image icon;
			Transform iconT = btn.transform.Find("Icon");
			if (null != iconT)
			{
				icon = iconT.GetComponent<Image>();
			}
			else
			{
				GameObject iconGo = new GameObject("Icon", typeof(RectTransform), typeof(Image));
				RectTransform iconRt = iconGo.GetComponent<RectTransform>();
				iconRt.SetParent(btn.transform, false);
				iconRt.anchorMin = Vector2.zero;
				iconRt.anchorMax = Vector2.one;
				iconRt.offsetMin = new Vector2(7f, 5f);
				iconRt.offsetMax = new Vector2(-7f, -5f);
				icon = iconGo.GetComponent<Image>();
			}

			icon.preserveAspect = true;
			icon.raycastTarget = false;
			// An icon without a sprite is shown as a faint white placeholder.
			if (null == icon.sprite)
			{
				icon.color = new Color(1f, 1f, 1f, 0.35f);
			}

			return icon;
		}

		/// <summary>이름으로 버튼을 찾아 리스너를 다시 연결하거나, 없으면 새로 만든다.</summary>
		private GameObject makeButton(Transform parent, string name, Vector2 pos, Vector2 size, Color bg, UnityAction onClick)
		{
			// A reused button keeps its authored position, size and color. Only its listener is
			// rebound, and pos, size and bg are used only for new buttons.
			Transform existing = parent.Find(name);
			if (null != existing)
			{
				Button existingBtn = existing.GetComponent<Button>();
				if (null == existingBtn)
				{
					existingBtn = existing.gameObject.AddComponent<Button>();
				}

				// No built-in transition, so every color change comes from this class.
				existingBtn.transition = Selectable.Transition.None;
				// RemoveAllListeners clears runtime listeners, so calling build again on the same
				// hierarchy does not stack duplicate callbacks.
				existingBtn.onClick.RemoveAllListeners();
				if (null != onClick)
				{
					existingBtn.onClick.AddListener(onClick);
				}

				return existing.gameObject;
			}

			GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
			RectTransform rt = go.GetComponent<RectTransform>();
			rt.SetParent(parent, false);
			rt.anchorMin = rt.anchorMax = new Vector2(0f, 0f);
			rt.pivot = new Vector2(0f, 0f);
			rt.anchoredPosition = pos;
			rt.sizeDelta = size;
			go.GetComponent<Image>().color = bg;
			Button btn = go.GetComponent<Button>();
			btn.transition = Selectable.Transition.None;
			if (null != onClick)
			{
				btn.onClick.AddListener(onClick);
			}

			return go;
		}

		/// <summary>부모 아래 Badge를 찾거나 만들고, 숨긴 상태로 돌려준다.</summary>
		private Image makeBadge(RectTransform parent, Vector2 pos)
		{
			// A "Badge" child without an Image is ignored and a new Badge is created beside it.
			Transform existing = parent.Find("Badge");
			if (null != existing)
			{
				Image existingImg = existing.GetComponent<Image>();
				if (null != existingImg)
				{
					existing.gameObject.SetActive(false);
					return existingImg;
				}
			}

			GameObject go = new GameObject("Badge", typeof(RectTransform), typeof(Image));
			RectTransform rt = go.GetComponent<RectTransform>();
			rt.SetParent(parent, false);
			rt.anchorMin = rt.anchorMax = new Vector2(0f, 0f);
			rt.pivot = new Vector2(0.5f, 0.5f);
			rt.anchoredPosition = pos;
			// The badge size reuses DOCK_GAP_X, giving a 16x16 dot.
			rt.sizeDelta = new Vector2(DOCK_GAP_X, DOCK_GAP_X);
			Image img = go.GetComponent<Image>();
			img.color = BadgeRed;
			img.raycastTarget = false;
			go.SetActive(false);
			return img;
		}

		private void resolveBadgeSprites()
		{
			if (null == SingletonObject<ResourceManager>.Instance)
			{
				return;
			}

			// Each sprite is cached once found and looked up again on later calls while still
			// null.
			if (null == _badgeRedSprite)
			{
				_badgeRedSprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_CommonIcon", "notify_small_dot");
			}

			if (null == _badgeBlueSprite)
			{
				_badgeBlueSprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_CommonIcon", "notify_small_dot_blue");
			}
		}

		/// <summary>배지에 공용 스프라이트를 입히고, 없으면 폴백 색을 쓴다.</summary>
		private void applyBadgeVisual(Image badge, bool red)
		{
			if (null == badge)
			{
				return;
			}

			resolveBadgeSprites();
			Sprite sprite = red ? _badgeRedSprite : _badgeBlueSprite;
			if (null != sprite)
			{
				// A white tint lets the sprite show its own colors. Without a sprite, the flat
				// fallback color is used instead.
				badge.sprite = sprite;
				badge.color = Color.white;
				return;
			}

			badge.color = red ? BadgeRed : BadgeBlue;
		}

		private void onClickRoot()
		{
			// Unpinning sets the latch, so a cursor still resting on the root does not keep the
			// dock open through hover.
			_pinnedOpen = !_pinnedOpen;

			// 고착 해제(pinnedOpen false)면, 커서가 루트 위에 그대로 남아 있어도 다시 호버 펼침으로 오르지 않게 래치를 건다.
			if (!_pinnedOpen)
			{
				_suppressHoverUntilExit = true;
			}

			applyPinnedVisual();
			playSfx();
		}

		/// <summary>6메뉴 칩 클릭: UIMainMenu.ChangeMenu에 그대로 위임한다.</summary>
		private void onClickChip(int idx)
		{
			// References are resolved lazily. With no suitable UIMainMenu the click is ignored and
			// no sound plays.
			resolveRefs();
			if (null == _uimm)
			{
				return;
			}

			playSfx();
			// idx is a MENU_ORDER index, which matches the order of UIMainMenu.menuList.
			_uimm.ChangeMenu(MENU_ORDER[idx], false);
		}

		private void onClickTopmost()
		{
			DesktopPrefs.ToggleAlwaysOnTop();
			refreshSysToggles();
			playSfx();
		}

		private void onClickMute()
		{
			DesktopPrefs.ToggleMuted();
			refreshSysToggles();
			playSfx();
		}

		private void refreshSysToggles()
		{
			applySceneToggleIcon(_sysTopmostIcon, DesktopPrefs.GetAlwaysOnTop());
			// The mute toggle shows its "on" icon when sound is not muted.
			applySceneToggleIcon(_sysMuteIcon, !DesktopPrefs.GetMuted());
		}

		/// <summary>토글 버튼의 Icon_On/Icon_Off를 상태에 맞춰 켜고 끈다. 둘 중 하나라도 있으면 기본 아이콘은 숨긴다.</summary>
		private static void applySceneToggleIcon(Image legacyIcon, bool state)
		{
			// legacyIcon is the button's "Icon" image, so its parent is the button that holds the
			// Icon_On/Icon_Off variants.
			if (null == legacyIcon || null == legacyIcon.transform.parent)
			{
				return;
			}

			Transform parent = legacyIcon.transform.parent;
			Transform on = parent.Find("Icon_On");
			Transform off = parent.Find("Icon_Off");
			if (null != on)
			{
				on.gameObject.SetActive(state);
			}

			if (null != off)
			{
				off.gameObject.SetActive(!state);
			}

			if ((null != on || null != off) && legacyIcon.gameObject.activeSelf)
			{
				legacyIcon.gameObject.SetActive(false);
			}
		}

		/// <summary>이벤트 시스템 첫 raycast hit가 패널(Column) 하위면 true. EventSystem 미존재 시 false.</summary>
		private bool pointerActuallyOverDock()
		{
			EventSystem es = EventSystem.current;
			if (null == es || null == _column)
			{
				return false;
			}

			if (null == _ped)
			{
				_ped = new PointerEventData(es);
			}

			// Uses the legacy Input mouse position in screen space.
			_ped.position = (Vector2)Input.mousePosition;
			_raycastResults.Clear();
			// RaycastAll sorts the results, so index 0 is the topmost hit. A popup drawn over the
			// dock therefore counts as not hovering.
			es.RaycastAll(_ped, _raycastResults);
			if (_raycastResults.Count == 0)
			{
				return false;
			}

			GameObject hit = _raycastResults[0].gameObject;
			// IsChildOf is also true for the column itself, not just its descendants.
			return null != hit && hit.transform.IsChildOf(_column.transform);
		}

		/// <summary>ESC: 수량 선택 팝업, 일반 팝업, 메인 팝업 순으로 먼저 닫고, 없으면 독 고착을 해제한다.</summary>
		private void handleEscape()
		{
			// Escape closes one layer per press, from the innermost popup outward.
			if (QuantityPickerPopup.IsOpen)
			{
				QuantityPickerPopup.CloseIfOpen();
				return;
			}

			if (null != SingletonObject<PopupManager>.Instance && SingletonObject<PopupManager>.Instance.GetPopupCount() > 0)
			{
				SingletonObject<PopupManager>.Instance.ClosePopup();
				return;
			}

			resolveRefs();
			if (null != _layout && _layout.IsAnyMainPopupOpen())
			{
				_layout.CloseAllMainPopups();
				return;
			}

			// When the dock is neither pinned nor expanded, Escape does nothing further.
			if (_pinnedOpen || _expanded)
			{
				_pinnedOpen = false;

				// 커서가 독 위에 그대로 남아도 다시 펼쳐지지 않게 래치.
				_suppressHoverUntilExit = true;
				applyPinnedVisual();
			}
		}

		private void Update()
		{
			// Escape is ignored entirely while the league UI is locked.
			if (!PopupManager.IsLeagueUiLocked && Input.GetKeyDown(KeyCode.Escape))
			{
				handleEscape();
			}

			// isLeague is also false while the league UI is locked, so the column is hidden then
			// too.
			bool league = isLeague();
			if (null != _column && _column.activeSelf != league)
			{
				_column.SetActive(league);
			}

			// Outside league play all interaction state is reset and the group is force-collapsed
			// every frame.
			if (!league)
			{
				_pinnedOpen = false;
				_pointerOver = false;
				_suppressHoverUntilExit = false;
				applyPinnedVisual();
				setExpanded(false, true);
				return;
			}

			resolveRefs();

			bool anyOpen = null != _layout && _layout.IsAnyMainPopupOpen();

			// 메인 팝업이 닫힌 순간 고착을 풀고, 남은 호버로 다시 펼쳐지지 않게 유예도 리셋한다.
			if (_prevPopupOpen && !anyOpen && _pinnedOpen)
			{
				_pinnedOpen = false;
				_suppressHoverUntilExit = true;
				_lastHoverTime = Time.unscaledTime - HIDE_DELAY - 1f;
				applyPinnedVisual();
			}

			_prevPopupOpen = anyOpen;

			bool actualHover = pointerActuallyOverDock();
			// The latch lasts only until the pointer leaves the dock. If it was set, the grace
			// window is expired so the dock collapses at once rather than after the delay.
			if (!actualHover)
			{
				// 포인터가 독을 벗어났으니 래치를 해제한다.
				if (_suppressHoverUntilExit)
				{
					_lastHoverTime = Time.unscaledTime - HIDE_DELAY - 1f;
				}

				_suppressHoverUntilExit = false;
			}

			bool strictHover = actualHover && !_suppressHoverUntilExit;
			if (strictHover)
			{
				_lastHoverTime = Time.unscaledTime;
			}

			_pointerOver = strictHover;
			// The dock stays open for HIDE_DELAY after the pointer leaves. Leaving at t=5.00 keeps
			// it expanded until just before 5.20.
			bool hoverExpand = strictHover || (!_suppressHoverUntilExit && Time.unscaledTime - _lastHoverTime < HIDE_DELAY);
			// An open main popup or the pin keeps the dock expanded regardless of hover.
			bool showExpanded = (anyOpen || _pinnedOpen) || hoverExpand;

			setExpanded(showExpanded, false);

			// Unscaled time keeps refreshes running when timeScale is 0.
			_refreshTimer += Time.unscaledDeltaTime;
			if (_refreshTimer >= REFRESH_INTERVAL)
			{
				_refreshTimer = 0f;
				refreshChips();
				refreshSysToggles();
			}
		}

		/// <summary>리그 전투이고 리그 UI가 잠겨 있지 않을 때만 독을 보인다.</summary>
		private bool isLeague()
		{
			if (null == SingletonObject<Battle>.Instance)
			{
				return false;
			}

			BattleContentsType t = SingletonObject<Battle>.Instance.BattleContentsType;
			return BattleContentsType.LEAGUE == t && !PopupManager.IsLeagueUiLocked;
		}

		/// <summary>펼침/접힘을 Expand 그룹에 적용하고, 처음 펼칠 때 칩 라벨을 채운다.</summary>
		private void setExpanded(bool on, bool force)
		{
			// Repeated calls with the same state are cheap. force re-applies the group anyway.
			if (!force && _expanded == on)
			{
				return;
			}

			_expanded = on;
			applyGroup(_expandGroup, on);

			// Label copying is retried on each expansion until every chip has a translation.
			if (on && !_labelsCopied)
			{
				copyLabels();
			}
		}

		private static void applyGroup(CanvasGroup g, bool on)
		{
			if (null == g)
			{
				return;
			}

			// SetActive 대신 투명도와 상호작용으로 숨긴다.
			float a = on ? 1f : 0f;
			// The early return on matching alpha means the interactable and raycast flags are
			// written only when the alpha changes.
			if (g.alpha == a)
			{
				return;
			}

			// Hiding through the CanvasGroup keeps the objects active, so name lookups and cached
			// references stay valid. blocksRaycasts false lets clicks pass through.
			g.alpha = a;
			g.interactable = on;
			g.blocksRaycasts = on;
		}

		/// <summary>루트 버튼 배경/글리프 색을 고착 상태에 맞춘다.</summary>
		private void applyPinnedVisual()
		{
			if (null != _rootBg)
			{
				_rootBg.color = _pinnedOpen ? RootBgPinned : _rootBgScene;
			}

			if (null != _rootSym)
			{
				// While pinned, the glyph takes the yellow active label color.
				_rootSym.color = _pinnedOpen ? LabelActive : _rootSymScene;
			}
		}

		/// <summary>칩 라벨에 로케일 텍스트를 채운다. 번역이 없으면 원문을 쓰고 다음 펼침에서 다시 시도한다.</summary>
		private void copyLabels()
		{
			resolveRefs();
			bool allCopied = true;
			for (int i = 0; i < MENU_ORDER.Length; i++)
			{
				if (null == _chipLabel[i])
				{
					allCopied = false;
					continue;
				}

				TextMeshProUGUI label = _chipLabel[i];
				// Authored labels without auto sizing get it, keeping their current size as the
				// maximum and shrinking to 10.
				if (!label.enableAutoSizing)
				{
					label.fontSizeMax = label.fontSize;
					label.fontSizeMin = 10f;
					label.enableAutoSizing = true;
				}

				string text = GameLogUI.L(LABEL_ALIAS[i]);
				// An empty result, or the key itself coming back from L, is treated as a missing
				// translation.
				if (!string.IsNullOrEmpty(text) && text != LABEL_ALIAS[i])
				{
					label.text = text;
				}
				else
				{
					label.text = LABEL_FALLBACK[i];
					allCopied = false;
				}
			}

			_labelsCopied = allCopied;
		}

		/// <summary>칩 잠금/열림/배지 상태와 루트·우편 배지를 갱신한다.</summary>
		private void refreshChips()
		{
			// The mail badge needs an authenticated ApiClient and claimable mail at the current
			// UTC time. The ?. chain passes null when the player, storage or mail list is missing.
			bool mailReady = null != ApiClient.Instance
				&& ApiClient.Instance.IsAuthenticated
				&& MailboxAvailability.HasClaimable(SingletonObject<Player>.Instance?.Storage?.MailList?.Values, System.DateTime.UtcNow);
			if (null != _mailBadge && _mailBadge.activeSelf != mailReady)
			{
				_mailBadge.SetActive(mailReady);
			}

			bool anyAlert = mailReady;
			// true selects the red sprite for the root badge. With mail ready, the root is red
			// whatever the chips show.
			bool sawEvent = true;
			AchievementDataId tutorialLockProgress = UIMainMenu.GetTutorialLockProgress();

			for (int i = 0; i < MENU_ORDER.Length; i++)
			{
				bool locked = UIMainMenu.IsMenuLocked(MENU_ORDER[i], tutorialLockProgress);
				if (null != _chipLock[i] && _chipLock[i].activeSelf != locked)
				{
					_chipLock[i].SetActive(locked);
				}

				bool hasNotify, hasEvent;
				UIMainMenu.GetNotificationState(MENU_ORDER[i], out hasNotify, out hasEvent);

				bool open = null != _layout && _layout.IsMenuOpen(MENU_ORDER[i]);
				if (null != _chipLabel[i])
				{
					// A locked state overrides the open highlight for the label, while the
					// background reflects only whether the menu is open.
					_chipLabel[i].color = locked ? LabelLocked : (open ? LabelActive : _chipLabelScene[i]);
				}
				if (null != _chipBg[i])
				{
					_chipBg[i].color = open ? ChipBgActive : _chipBgScene[i];
				}

				if (null != _chipBadge[i])
				{
					bool show = hasNotify || hasEvent;
					if (_chipBadge[i].gameObject.activeSelf != show)
					{
						_chipBadge[i].gameObject.SetActive(show);
					}
					if (show)
					{
						// Red when the menu has a notification, blue when it only has an event.
						applyBadgeVisual(_chipBadge[i], hasNotify);
					}

					// Only the first chip with a badge sets the root color when no mail is ready.
					// If chip 0 has only an event and chip 2 has a notification, the root stays
					// blue.
					if (show && !anyAlert)
					{
						anyAlert = true;
						sawEvent = hasNotify;
					}
				}
			}

			if (null != _rootBadge)
			{
				if (_rootBadge.gameObject.activeSelf != anyAlert)
				{
					_rootBadge.gameObject.SetActive(anyAlert);
				}

				if (anyAlert)
				{
					applyBadgeVisual(_rootBadge, sawEvent);
				}
			}
		}

		/// <summary>UIMainMenu(6메뉴)와 BattlePopupLayoutController 참조를 찾는다. 활성 UIMainMenu를 우선한다.</summary>
		private void resolveRefs()
		{
			if (null == _uimm)
			{
				UIMainMenu[] menus = Object.FindObjectsByType<UIMainMenu>(FindObjectsInactive.Include, FindObjectsSortMode.None);
				for (int i = 0; i < menus.Length; i++)
				{
					UIMainMenu menu = menus[i];
					// Only a UIMainMenu whose menuList has exactly six entries can back the chips.
					if (null == menu.menuList || menu.menuList.Length != MENU_ORDER.Length)
					{
						continue;
					}

					if (!menu.gameObject.scene.IsValid())
					{
						continue;
					}

					// Each valid candidate is kept, but the loop stops at the first active one. An
					// inactive menu is used only when no active one is found.
					_uimm = menu;
					if (menu.gameObject.activeInHierarchy)
					{
						break;
					}
				}
			}

			if (null == _layout)
			{
				// Both references are cached and searched again only after they become null, for
				// example when their objects are destroyed.
				_layout = Object.FindFirstObjectByType<BattlePopupLayoutController>(FindObjectsInactive.Include);
			}
		}

		private void playSfx()
		{
			if (null != SingletonObject<SoundManager>.Instance)
			{
				SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
			}
		}
	}
}
