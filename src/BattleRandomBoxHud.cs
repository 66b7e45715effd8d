/*
 * Draws a HUD strip under "Canvas Main" that shows one column per random-box kind the player
 * holds, in PRIORITY order (ActBoss, StageBoss, Normal). Each column has an icon, capacity dots, a
 * hidden auto-open toggle and, when the inventory is full, a badge. Refresh destroys and rebuilds
 * every column and background frame from the Player storage. It records each kind's world-space
 * icon and frame centres, which the loot burst, the charge effect and the opened-box reveal ghosts
 * later read. Update expires reveals, rebuilds when the box total changes, runs the per-kind
 * auto-open timers and recomputes hover and opacity. Ensure creates or re-parents the single
 * instance; Awake subscribes to the Player events and OnDestroy unsubscribes them.
 */
using System;
using System.Collections.Generic;
using TMPro;
using Context;
using FreeNet;
using GameStruct;
using BrateBex;
using PigSave;
using Spine;
using Spine.Unity;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace TordeTec
{
	public class BattleRandomBoxHud : MonoBehaviour
	{
		/// <summary>
		/// Passed unchanged from BurstLoot to BattleLootBurst.Spawn; none of its fields are read
		/// here.
		/// </summary>
		public struct LootIconInfo
		{
			public GameStruct.ItemType Type;

			public int Id;

			public int GearGradeIdx;
		}

		/// <summary>
		/// Set in Awake and cleared in OnDestroy only when it still points at the instance being
		/// destroyed, so a newer instance is never cleared by an older one.
		/// </summary>
		private static BattleRandomBoxHud _instance;

		/// <summary>
		/// Gives the left-to-right slot order in Refresh and the search order in
		/// firstVisibleBoxKind. The int value of each kind is also the index into every
		/// three-element per-kind array in this class.
		/// </summary>
		private static readonly RandomBoxKind[] PRIORITY = new RandomBoxKind[3]
		{
			RandomBoxKind.ActBoss,
			RandomBoxKind.StageBoss,
			RandomBoxKind.Normal
		};

		/// <summary>
		/// Sprite names in the "UI_Item" atlas, used only when the closed art template is missing
		/// or its Image has no sprite; kinds not in the map fall back to "box01".
		/// </summary>
		private static readonly Dictionary<RandomBoxKind, string> ICON = new Dictionary<RandomBoxKind, string>
		{
			{ RandomBoxKind.Normal, "box01" },
			{ RandomBoxKind.StageBoss, "box02" },
			{ RandomBoxKind.ActBoss, "box03" }
		};

		/// <summary>
		/// Opened-box sprite names, used by showOpenedBox when the "Opened" art template gives no
		/// sprite.
		/// </summary>
		private static readonly Dictionary<RandomBoxKind, string> OPEN_ICON = new Dictionary<RandomBoxKind, string>
		{
			{ RandomBoxKind.Normal, "box01_open" },
			{ RandomBoxKind.StageBoss, "box02_open" },
			{ RandomBoxKind.ActBoss, "box03_open" }
		};

		private const float ICON_SIZE = 128f;

		private const float FRAME_ICON_SIZE = 64f;
		private const float COLUMN_SPACING = 100f;
		private const float DOT_SIZE = 9f;
		private const float DOT_SPACING = 12f;
		private const float DOT_TOP_GAP = 2f;
		private const float FRAME_PAD_X = 12f;
		private const float FRAME_PAD_TOP = 6f;
		private const float FRAME_PAD_BOTTOM = 3f;
		private const float TOOLTIP_GAP_ABOVE_FRAME = 8f;
		/// <summary>
		/// Matches the 0.65 seconds that showOpenedBox adds to Time.unscaledTime for each reveal.
		/// </summary>
		private const float OPEN_REVEAL_SECONDS = 0.65f;
		/// <summary>
		/// Matches the 0.5 seconds that observeAutoOpenArrivals adds when a kind's count rises from
		/// zero.
		/// </summary>
		private const float FIRST_AUTO_OPEN_VISIBILITY_SECONDS = 0.5f;
		private const float HUD_OFFSET_X = -32f;
		private const float BOX_BELOW_GAP = -64f;
		/// <summary>
		/// This object's own RectTransform; applyAnchor copies the band's rect onto it, so the
		/// columns are laid out relative to the band.
		/// </summary>
		private RectTransform _root;

		/// <summary>
		/// The canvas child "RawImage", looked up again on every Ensure; null leaves the root
		/// centred on the canvas.
		/// </summary>
		private RectTransform _band;

		/// <summary>
		/// Generated once in Awake and shared by every capacity dot and toggle; it is white, so
		/// each Image's color tints it.
		/// </summary>
		private Sprite _dotSprite;

		private const string BOX_CHARGE_EFFECT = "UIEffect/MagicChargeYellow";

		private const float BOX_CHARGE_SCALE = 1f;

		/// <summary>
		/// At most one pooled charge effect exists at a time; startBoxCharge does nothing while
		/// this is set.
		/// </summary>
		private GameObject _boxChargeEffect;

		/// <summary>
		/// Column roots from the last Refresh, destroyed at the start of the next Refresh.
		/// </summary>
		private readonly List<GameObject> _columns = new List<GameObject>();

		private readonly List<GameObject> _bgFrames = new List<GameObject>();

		/// <summary>
		/// World-space icon centre per kind, written by buildColumn and syncOpenRevealLayout.
		/// Refresh does not clear it, so a kind that lost its column keeps its last position.
		/// Vector3.zero counts as "not laid out", and readers then fall back to the root's origin.
		/// </summary>
		private readonly Vector3[] _colCenterWorld = new Vector3[3];

		/// <summary>
		/// World-space frame centre per kind, written by buildBackgroundFrames and
		/// syncOpenRevealLayout, with the same zero-means-unset rule.
		/// </summary>
		private readonly Vector3[] _colFrameCenterWorld = new Vector3[3];

		/// <summary>
		/// Closed-icon Images by kind; nulled on each Refresh and disabled while that kind's reveal
		/// plays so only the opened ghost shows.
		/// </summary>
		private readonly Image[] _boxIcons = new Image[3];

		/// <summary>
		/// Opened-box images, created once per kind and reused. They are not in _columns, so
		/// Refresh leaves them in place.
		/// </summary>
		private readonly GameObject[] _openRevealGhosts = new GameObject[3];

		private readonly GameObject[] _openRevealFrameGhosts = new GameObject[3];

		/// <summary>
		/// Unscaled-time deadline of each kind's reveal; 0 means no reveal, and updateOpenedBoxes
		/// resets expired entries to 0.
		/// </summary>
		private readonly float[] _openRevealUntil = new float[3];

		/// <summary>
		/// Sum of box counts at the last completed Refresh. Update rebuilds whenever the live total
		/// differs, and the starting -1 differs from any non-negative total.
		/// </summary>
		private int _renderedBoxTotal = -1;

		private CanvasGroup _group;

		/// <summary>
		/// Set by the column hover relays, then overwritten each Update by a raycast in
		/// pointerOverSelf.
		/// </summary>
		private bool _hovered;

		private bool _hasBoxes;

		/// <summary>
		/// Set from outside through NotifyBattleAreaHover; like _hovered it forces full opacity in
		/// applyAlpha.
		/// </summary>
		private bool _bandHovered;

		/// <summary>
		/// Scaled seconds gathered toward each kind's auto-open interval. Update caps it at the
		/// interval and resets it after a successful open or while the kind is locked or disabled.
		/// </summary>
		private readonly float[] _autoOpenTimer = new float[3];

		/// <summary>
		/// Unscaled time before which Update will not auto-open a kind; 0 removes the delay.
		/// </summary>
		private readonly float[] _autoOpenNotBefore = new float[3];

		/// <summary>
		/// Last count seen per kind. The starting -1 means the first observation is never treated
		/// as a rise from zero.
		/// </summary>
		private readonly int[] _observedBoxCounts = new int[3] { -1, -1, -1 };

		/// <summary>
		/// Toggle objects by kind, rebuilt with the columns. Clearing the map in Refresh matches
		/// the columns, and the toggles under them, being destroyed.
		/// </summary>
		private readonly Dictionary<int, GameObject> _toggleBtns = new Dictionary<int, GameObject>();

		private readonly Dictionary<int, Image> _toggleImgs = new Dictionary<int, Image>();

		/// <summary>
		/// Kind whose tooltip is showing, or -1 when hidden; updateAutoOpenTip reads it as both the
		/// kind and the _autoOpenTimer index.
		/// </summary>
		private int _tipKind = -1;

		/// <summary>
		/// Parented to the root's parent rather than the root, so Refresh leaves it alone;
		/// OnDestroy destroys it explicitly.
		/// </summary>
		private GameObject _tipGo;

		private Image _tipBg;

		private TextMeshProUGUI _tipText;

		/// <summary>
		/// buildColumn draws at most this many dots (the literal 10), five per row, no matter how
		/// large the capacity is.
		/// </summary>
		private const int DOT_MAX_VISIBLE = 10;

		private const int DOT_PER_ROW = 5;

		private const float DOT_ROW_SPACING = 11f;

		private const float TOGGLE_SIZE = 22f;

		private static readonly Color DOT_HELD = new Color(0.06f, 0.06f, 0.08f, 1f);

		private static readonly Color DOT_EMPTY = new Color(1f, 1f, 1f, 1f);

		/// <summary>
		/// Colours dots for boxes held beyond the first ten, drawn over the same dots again from
		/// the left.
		/// </summary>
		private static readonly Color DOT_WRAP = new Color(0.25f, 0.55f, 1f, 1f);

		private static readonly Color TOGGLE_ON = new Color(0.3f, 0.85f, 0.35f, 1f);

		private static readonly Color TOGGLE_OFF = new Color(0.85f, 0.3f, 0.3f, 1f);

		/// <summary>
		/// Border colour of the inventory-full badge, indexed by kind and clamped to the array
		/// bounds.
		/// </summary>
		private static readonly Color[] FULL_ACCENT = new Color[3]
		{
			new Color(0.25f, 0.55f, 1f, 1f),
			new Color(0.9f, 0.25f, 0.25f, 1f),
			new Color(0.75f, 0.3f, 0.9f, 1f)
		};

		/// <summary>
		/// Local shift of the opened sprite from the closed icon's centre, used when either art
		/// template is missing. Each pair is doubled, so Normal gives (-10, 12).
		/// </summary>
		private static Vector2 fallbackOpenArtOffset(RandomBoxKind kind)
		{
			return kind switch
			{
				RandomBoxKind.Normal => new Vector2(-5f, 6f), 
				RandomBoxKind.StageBoss => new Vector2(-3.5f, 7f), 
				RandomBoxKind.ActBoss => new Vector2(-3.5f, 6.5f), 
				_ => Vector2.zero, 
			} * 2f;
		}

		/// <summary>
		/// Child names under "ArtTemplates"; any kind other than StageBoss and ActBoss uses the
		/// Normal_Silver templates.
		/// </summary>
		private static string artTemplateKindName(RandomBoxKind kind)
		{
			return kind switch
			{
				RandomBoxKind.StageBoss => "StageBoss_Gold", 
				RandomBoxKind.ActBoss => "ActBoss_Purple", 
				_ => "Normal_Silver", 
			};
		}

		/// <summary>
		/// Looks up a path such as "ArtTemplates/ActBoss_Purple/Opened" under the root. It returns
		/// null when the root is unset, the child is absent or the child has no RectTransform.
		/// </summary>
		private RectTransform findArtTemplate(RandomBoxKind kind, bool opened)
		{
			if (null == _root)
			{
				return null;
			}
			return _root.Find("ArtTemplates/" + artTemplateKindName(kind) + "/" + (opened ? "Opened" : "Closed")) as RectTransform;
		}

		/// <summary>
		/// Offset of the Opened template from the Closed one in local position, dropping z. Both
		/// must exist, or the hard-coded fallback is used.
		/// </summary>
		private Vector2 openedArtOffset(RandomBoxKind kind)
		{
			RectTransform rectTransform = findArtTemplate(kind, opened: false);
			RectTransform rectTransform2 = findArtTemplate(kind, opened: true);
			if (null != rectTransform && null != rectTransform2)
			{
				return rectTransform2.localPosition - rectTransform.localPosition;
			}
			return fallbackOpenArtOffset(kind);
		}

		/// <summary>
		/// Online-only entry point that attaches the HUD to the current "Canvas Main". With no
		/// canvas it only refreshes an existing instance. Otherwise it adopts an instance found
		/// anywhere, including inactive ones, or creates a new one. Either way it re-parents the
		/// instance, rebinds the band and rebuilds.
		/// </summary>
		public static void Ensure()
		{
			if (!OnlineMode.Enabled)
			{
				return;
			}
			GameObject gameObject = FindCanvasMain();
			if (null == gameObject)
			{
				if (null != _instance)
				{
					_instance.Refresh();
				}
				return;
			}
			if (null == _instance)
			{
				// FindObjectsInactive.Include also finds a disabled HUD. Activating it runs its
				// Awake if it has never woken, and Awake assigns _instance as well.
				BattleRandomBoxHud battleRandomBoxHud = UnityEngine.Object.FindFirstObjectByType<BattleRandomBoxHud>(FindObjectsInactive.Include);
				if (null != battleRandomBoxHud)
				{
					if (!battleRandomBoxHud.gameObject.activeSelf)
					{
						battleRandomBoxHud.gameObject.SetActive(value: true);
					}
					_instance = battleRandomBoxHud;
				}
			}
			if (null != _instance)
			{
				// worldPositionStays false keeps the local anchor settings that applyAnchor is
				// about to overwrite from the band anyway.
				if (_instance.transform.parent != gameObject.transform)
				{
					_instance.transform.SetParent(gameObject.transform, worldPositionStays: false);
				}
				_instance._band = FindBand(gameObject);
				_instance.applyAnchor();
				_instance.Refresh();
				return;
			}
			// AddComponent on this active object runs Awake at once. Awake lays out with no band
			// (centred) and refreshes, so the band is set and the anchor reapplied just after.
			GameObject obj = new GameObject("BattleRandomBoxHud", typeof(RectTransform));
			obj.transform.SetParent(gameObject.transform, worldPositionStays: false);
			_instance = obj.AddComponent<BattleRandomBoxHud>();
			_instance._band = FindBand(gameObject);
			_instance.applyAnchor();
			_instance.Refresh();
		}

		/// <summary>
		/// GameObject.Find returns only active objects. The fallback scans every loaded Canvas,
		/// including inactive ones, and the scene.IsValid check skips prefab or asset canvases that
		/// are not in a scene.
		/// </summary>
		private static GameObject FindCanvasMain()
		{
			GameObject gameObject = GameObject.Find("Canvas Main");
			if (null != gameObject)
			{
				return gameObject;
			}
			Canvas[] array = Resources.FindObjectsOfTypeAll<Canvas>();
			foreach (Canvas canvas in array)
			{
				GameObject gameObject2 = canvas.gameObject;
				if (!(gameObject2.name != "Canvas Main") && gameObject2.scene.IsValid())
				{
					return gameObject2;
				}
			}
			return null;
		}

		/// <summary>
		/// Transform.Find with a plain name checks direct children only, so the band must sit right
		/// under the canvas.
		/// </summary>
		private static RectTransform FindBand(GameObject canvas)
		{
			if (null == canvas)
			{
				return null;
			}
			return canvas.transform.Find("RawImage") as RectTransform;
		}

		/// <summary>
		/// Copies the band's anchors, pivot, position and size so the root covers exactly the
		/// band's rect. Without a band the root is centred at the canvas middle and keeps its
		/// current size.
		/// </summary>
		private void applyAnchor()
		{
			if (null == _root)
			{
				_root = base.GetComponent<RectTransform>();
			}
			if (null != _band)
			{
				_root.anchorMin = _band.anchorMin;
				_root.anchorMax = _band.anchorMax;
				_root.pivot = _band.pivot;
				_root.anchoredPosition = _band.anchoredPosition;
				_root.sizeDelta = _band.sizeDelta;
			}
			else
			{
				_root.anchorMax = (_root.anchorMin = new Vector2(0.5f, 0.5f));
				_root.pivot = new Vector2(0.5f, 0.5f);
				_root.anchoredPosition = Vector2.zero;
			}
		}

		/// <summary>
		/// _root and _group must exist, and the dot sprite must be made, before Refresh:
		/// buildColumn uses the sprite and applyAlpha returns early without the group.
		/// </summary>
		private void Awake()
		{
			_instance = this;
			_root = GetComponent<RectTransform>();
			applyAnchor();
			_group = base.gameObject.AddComponent<CanvasGroup>();
			_dotSprite = makeDotSprite();
			Player.RandomBoxStashChangedEvent += Refresh;
			Player.InventoryChangedEvent += onInventoryChanged;
			Player.OnlineBoxOpenStateChanged += onOnlineBoxOpenStateChanged;
			Refresh();
		}

		/// <summary>
		/// An inventory change can set or clear the full badge, which is only drawn during a
		/// rebuild.
		/// </summary>
		private void onInventoryChanged()
		{
			Refresh();
		}

		/// <summary>
		/// Reapplies opacity and input blocking without rebuilding any columns.
		/// </summary>
		public static void RefreshAlpha()
		{
			if (null != _instance)
			{
				_instance.applyAlpha();
			}
		}

		/// <summary>
		/// Opacity rules, in order. A league UI lock hides the HUD, blocks no input and closes the
		/// tip. No boxes and no running reveal also hide it. A reveal alone makes it visible but
		/// not clickable. Otherwise it is fully opaque while revealing or hovered, 0 when the
		/// hover-only setting is on, and else the stored LootBoxAlpha clamped to 0.1..1 (a stored
		/// 0.05 shows as 0.1). Without client data the alpha is 1.
		/// </summary>
		private void applyAlpha()
		{
			if (null == _group)
			{
				return;
			}
			if (PopupManager.IsLeagueUiLocked)
			{
				_group.alpha = 0f;
				_group.blocksRaycasts = (_group.interactable = false);
				hideAutoOpenTip();
				return;
			}
			bool flag = hasActiveOpenReveal();
			if (!_hasBoxes && !flag)
			{
				_group.alpha = 0f;
				_group.blocksRaycasts = false;
				_group.interactable = false;
				return;
			}
			_group.blocksRaycasts = _hasBoxes;
			_group.interactable = _hasBoxes;
			ClientStoredData obj = ((null != SingletonObject<DataGame>.Instance) ? SingletonObject<DataGame>.Instance.clientStoredData : null);
			float a = ((obj != null) ? Mathf.Clamp(obj.LootBoxAlpha, 0.1f, 1f) : 1f);
			bool num = obj != null && obj.LootBoxHoverOnly;
			_group.alpha = (flag || _hovered || _bandHovered) ? 1f : (num ? 0f : a);
		}

		/// <summary>
		/// True while any kind's reveal deadline lies ahead of the current unscaled time.
		/// </summary>
		private bool hasActiveOpenReveal()
		{
			float unscaledTime = Time.unscaledTime;
			for (int i = 0; i < _openRevealUntil.Length; i++)
			{
				if (_openRevealUntil[i] > unscaledTime)
				{
					return true;
				}
			}
			return false;
		}

		private void setHovered(bool hovered)
		{
			_hovered = hovered;
			applyAlpha();
		}

		public static void NotifyBattleAreaHover(bool on)
		{
			if (null != _instance)
			{
				_instance.setBandHovered(on);
			}
		}

		private void setBandHovered(bool on)
		{
			_bandHovered = on;
			applyAlpha();
		}

		/// <summary>
		/// Ignored when there is no instance or the icon list is null or empty.
		/// </summary>
		public static void BurstLoot(RandomBoxKind kind, List<LootIconInfo> icons, bool wide)
		{
			if (!(null == _instance) && icons != null && icons.Count != 0)
			{
				_instance.doBurstLoot(kind, icons, wide);
			}
		}

		/// <summary>
		/// Plays the opened-box reveal first, because when the last box of a kind was opened that
		/// call rebuilds the layout and moves the kind's stored centre. The burst and both pooled
		/// effects then start from that centre, converted to root-local space for the effects, with
		/// the pillar 22 units higher.
		/// </summary>
		private void doBurstLoot(RandomBoxKind kind, List<LootIconInfo> icons, bool wide)
		{
			showOpenedBox(kind);
			int num = (int)kind;
			Vector3 vector = ((num >= 0 && num < _colCenterWorld.Length) ? _colCenterWorld[num] : Vector3.zero);
			if (vector == Vector3.zero && null != _root)
			{
				vector = _root.TransformPoint(Vector3.zero);
			}
			BattleLootBurst.Spawn(vector, icons, wide);
			if (null != _root && null != SingletonObject<DataGame>.Instance)
			{
				Vector3 center = _root.InverseTransformPoint(vector);
				SingletonObject<DataGame>.Instance.CreateEffectFromObjectPool(_root.gameObject, "UIEffect/BalloonPopExplosion", 1.05f, center, 1f);
				SingletonObject<DataGame>.Instance.CreateEffectFromObjectPool(_root.gameObject, "UIEffect/MagicPillarBlastYellow", 1.6f, center + new Vector3(0f, 22f, 0f), 0.35f);
			}
		}

		/// <summary>
		/// Shared result buffer, cleared before each raycast so repeated calls do not allocate.
		/// </summary>
		private static readonly List<RaycastResult> _rayBuf = new List<RaycastResult>();

		private PointerEventData _ped;

		/// <summary>
		/// Raycasts every UI module at the mouse and reports whether any hit is this HUD or one of
		/// its descendants. The tooltip sits under the parent, so hovering only the tooltip does
		/// not count.
		/// </summary>
		private bool pointerOverSelf()
		{
			EventSystem current = EventSystem.current;
			if (null == current)
			{
				return false;
			}
			if (_ped == null)
			{
				_ped = new PointerEventData(current);
			}
			_ped.position = Input.mousePosition;
			_rayBuf.Clear();
			current.RaycastAll(_ped, _rayBuf);
			for (int i = 0; i < _rayBuf.Count; i++)
			{
				GameObject gameObject = _rayBuf[i].gameObject;
				if (null == gameObject)
				{
					continue;
				}
				for (Transform transform = gameObject.transform; null != transform; transform = transform.parent)
				{
					if (transform == base.transform)
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Removes the static Player event handlers so they no longer call into a destroyed object.
		/// It also returns the charge effect to the pool and destroys the reveal ghosts and the
		/// tooltip, which lives outside this transform.
		/// </summary>
		private void OnDestroy()
		{
			Player.RandomBoxStashChangedEvent -= Refresh;
			Player.InventoryChangedEvent -= onInventoryChanged;
			Player.OnlineBoxOpenStateChanged -= onOnlineBoxOpenStateChanged;
			stopBoxCharge();
			for (int i = 0; i < _openRevealGhosts.Length; i++)
			{
				if (null != _openRevealGhosts[i])
				{
					UnityEngine.Object.Destroy(_openRevealGhosts[i]);
				}
				if (null != _openRevealFrameGhosts[i])
				{
					UnityEngine.Object.Destroy(_openRevealFrameGhosts[i]);
				}
			}
			if (null != _tipGo)
			{
				UnityEngine.Object.Destroy(_tipGo);
			}
			if (_instance == this)
			{
				_instance = null;
			}
		}

		/// <summary>
		/// Full rebuild. It clears everything from the last pass, stamps arrivals, and collects two
		/// lists in PRIORITY order: kinds that hold boxes, and layout kinds that hold boxes or are
		/// mid-reveal. Columns are built only for held kinds, but each takes its slot from its
		/// index in the layout list, so a kind whose last box is being revealed keeps its slot
		/// until the reveal ends. Example: ActBoss revealing with no boxes and Normal holding 3
		/// gives two slots, with Normal at x = 18 and the ActBoss ghost at x = -82.
		/// </summary>
		public void Refresh()
		{
			if (null == _root)
			{
				return;
			}
			for (int i = 0; i < _boxIcons.Length; i++)
			{
				_boxIcons[i] = null;
			}
			for (int j = 0; j < _columns.Count; j++)
			{
				if (null != _columns[j])
				{
					UnityEngine.Object.Destroy(_columns[j]);
				}
			}
			_columns.Clear();
			for (int k = 0; k < _bgFrames.Count; k++)
			{
				if (null != _bgFrames[k])
				{
					UnityEngine.Object.Destroy(_bgFrames[k]);
				}
			}
			_bgFrames.Clear();
			_toggleBtns.Clear();
			_toggleImgs.Clear();
			hideAutoOpenTip();
			// Cleared because the column objects that set it are replaced below; Update recomputes
			// it from a raycast every frame.
			_hovered = false;
			Player instance = SingletonObject<Player>.Instance;
			if (null == instance || instance.Storage == null)
			{
				_hasBoxes = false;
				applyAlpha();
				return;
			}
			// Run before counts are read so a kind that just went from zero to positive gets its
			// half-second auto-open delay in this same pass.
			observeAutoOpenArrivals(instance);
			PropertyStorage storage = instance.Storage;
			bool num = instance.IsInventoryFull();
			List<RandomBoxKind> list = new List<RandomBoxKind>();
			List<RandomBoxKind> list2 = new List<RandomBoxKind>();
			float unscaledTime = Time.unscaledTime;
			for (int l = 0; l < PRIORITY.Length; l++)
			{
				RandomBoxKind randomBoxKind = PRIORITY[l];
				int num2 = (int)randomBoxKind;
				bool flag = storage.GetRandomBoxCount(num2) > 0;
				// Kinds outside the three array slots never count as revealing.
				bool flag2 = num2 >= 0 && num2 < _openRevealUntil.Length && _openRevealUntil[num2] > unscaledTime;
				if (flag)
				{
					list.Add(randomBoxKind);
				}
				if (flag || flag2)
				{
					list2.Add(randomBoxKind);
				}
			}
			int count = list2.Count;
			for (int m = 0; m < list2.Count; m++)
			{
				RandomBoxKind kind = list2[m];
				int count2 = storage.GetRandomBoxCount((int)kind);
				if (count2 > 0)
				{
					int randomBoxCapacity = storage.GetRandomBoxCapacity((int)kind);
					buildColumn(kind, count2, randomBoxCapacity, m, count, num);
				}
			}
			// Frames are built after the columns and placed first among siblings, so they draw
			// behind them.
			buildBackgroundFrames(list, list2);
			syncOpenRevealLayout(list2);
			_hasBoxes = list.Count > 0;
			// Recording the total here stops Update from calling Refresh again until a count
			// changes.
			_renderedBoxTotal = currentBoxTotal();
			applyAlpha();
		}

		/// <summary>
		/// Sum of all three kinds' counts, or 0 without a player or storage; Update compares it to
		/// _renderedBoxTotal.
		/// </summary>
		private int currentBoxTotal()
		{
			Player instance = SingletonObject<Player>.Instance;
			if (null == instance || instance.Storage == null)
			{
				return 0;
			}
			int num = 0;
			for (int i = 0; i < PRIORITY.Length; i++)
			{
				num += instance.Storage.GetRandomBoxCount((int)PRIORITY[i]);
			}
			return num;
		}

		/// <summary>
		/// Centres slotCount slots 100 units apart around x = -32. With 3 slots, indices 0, 1 and 2
		/// give -132, -32 and 68; with one slot the result is -32.
		/// </summary>
		private static float layoutSlotX(int slotIndex, int slotCount)
		{
			return -32f + ((float)slotIndex - (float)(slotCount - 1) * 0.5f) * 100f;
		}

		/// <summary>
		/// Draws an 88 by 95 backing panel (86 plus 6 and 3 of padding) behind each held kind at
		/// its layout slot. The pivot is at the bottom and y is -64 + 97 - 86 - 3 = -56 below the
		/// root's top centre, so the panel spans y -56 to 39, matching the click target that rises
		/// 6 above the column top at 33.
		/// </summary>
		private void buildBackgroundFrames(List<RandomBoxKind> visibleKinds, List<RandomBoxKind> layoutKinds)
		{
			int num = visibleKinds?.Count ?? 0;
			int num2 = layoutKinds?.Count ?? 0;
			if (num <= 0 || num2 <= 0)
			{
				return;
			}
			float num3 = 97f;
			float y = 86f;
			float num4 = 88f;
			float num5 = y + 6f + 3f;
			float y2 = -64f + num3 - y - 3f;
			for (int i = 0; i < num; i++)
			{
				RandomBoxKind randomBoxKind = visibleKinds[i];
				int num6 = layoutKinds.IndexOf(randomBoxKind);
				if (num6 < 0)
				{
					continue;
				}
				float x = layoutSlotX(num6, num2);
				GameObject gameObject = new GameObject("BgFrame_" + randomBoxKind, typeof(RectTransform), typeof(Image));
				RectTransform component = gameObject.GetComponent<RectTransform>();
				component.SetParent(_root, worldPositionStays: false);
				component.anchorMax = (component.anchorMin = new Vector2(0.5f, 1f));
				component.pivot = new Vector2(0.5f, 0f);
				component.anchoredPosition = new Vector2(x, y2);
				component.sizeDelta = new Vector2(num4, num5);
				int num7 = (int)randomBoxKind;
				if (num7 >= 0 && num7 < _colFrameCenterWorld.Length)
				{
					// Frame centre is half the height up from the bottom pivot, local (0, 47.5),
					// stored in world space for the reveal ghosts.
					_colFrameCenterWorld[num7] = component.TransformPoint(new Vector3(0f, num5 * 0.5f, 0f));
				}
				Image component2 = gameObject.GetComponent<Image>();
				Sprite spriteFromAtlas = ((null != SingletonObject<ResourceManager>.Instance) ? SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_CommonIcon", "box_pan") : null);
				if (null != spriteFromAtlas)
				{
					component2.sprite = spriteFromAtlas;
					component2.type = Image.Type.Sliced;
					component2.color = Color.white;
				}
				else
				{
					component2.color = new Color(0.46f, 0.47f, 0.5f, 0.85f);
				}
				component2.raycastTarget = false;
				// Without the atlas sprite, a lighter inset panel 2 units inside the gray one
				// gives a plain bordered look.
				if (null == spriteFromAtlas)
				{
					GameObject gameObject2 = new GameObject("Bg", typeof(RectTransform), typeof(Image));
					RectTransform component3 = gameObject2.GetComponent<RectTransform>();
					component3.SetParent(component, worldPositionStays: false);
					component3.anchorMin = Vector2.zero;
					component3.anchorMax = Vector2.one;
					component3.offsetMin = new Vector2(2f, 2f);
					component3.offsetMax = new Vector2(-2f, -2f);
					Image component4 = gameObject2.GetComponent<Image>();
					component4.color = new Color(0.64f, 0.65f, 0.68f, 0.86f);
					component4.raycastTarget = false;
				}
				component.SetAsFirstSibling();
				_bgFrames.Add(gameObject);
			}
		}

		/// <summary>
		/// Turns an offset from the root's top centre, the anchor that columns and frames use, into
		/// a world point regardless of the root's pivot. With pivot (0.5, 0.5) and height 200, y =
		/// 5 maps to local y 105.
		/// </summary>
		private Vector3 topCenterAnchoredWorld(float x, float y)
		{
			if (null == _root)
			{
				return Vector3.zero;
			}
			Vector2 pivot = _root.pivot;
			Rect rect = _root.rect;
			return _root.TransformPoint(new Vector3((0.5f - pivot.x) * rect.width + x, (1f - pivot.y) * rect.height + y, 0f));
		}

		/// <summary>
		/// Icon centre for a slot without a column: column top 33 minus 32 gives y = 1, the same
		/// spot as buildColumn's fallback icon.
		/// </summary>
		private Vector3 boxCenterWorldAtSlot(float x)
		{
			float num = 97f;
			return topCenterAnchoredWorld(x, -64f + num - 32f);
		}

		/// <summary>
		/// Frame centre for a slot without a frame: bottom -56 plus half of 95 gives y = -8.5.
		/// </summary>
		private Vector3 frameCenterWorldAtSlot(float x)
		{
			float num = 97f;
			float num2 = 86f;
			float num3 = num2 + 6f + 3f;
			float num4 = -64f + num - num2 - 3f;
			return topCenterAnchoredWorld(x, num4 + num3 * 0.5f);
		}

		/// <summary>
		/// After a rebuild, moves each mid-reveal kind's ghosts to its current slot. A kind that
		/// still holds boxes keeps the centres its new column just stored. An emptied kind, or one
		/// never laid out, gets positions computed from its slot index, and those are written back
		/// into the centre arrays. The frame ghost shows only for emptied kinds, since held kinds
		/// already got a real frame.
		/// </summary>
		private void syncOpenRevealLayout(List<RandomBoxKind> layoutKinds)
		{
			if (layoutKinds == null || layoutKinds.Count == 0 || null == _root)
			{
				return;
			}
			PropertyStorage propertyStorage = ((null != SingletonObject<Player>.Instance) ? SingletonObject<Player>.Instance.Storage : null);
			if (propertyStorage == null)
			{
				return;
			}
			float unscaledTime = Time.unscaledTime;
			for (int num = layoutKinds.Count, i = 0; i < num; i++)
			{
				RandomBoxKind kind = layoutKinds[i];
				int num2 = (int)kind;
				if (num2 < 0 || num2 >= _openRevealUntil.Length || !(_openRevealUntil[num2] > unscaledTime))
				{
					continue;
				}
				bool num3 = propertyStorage.GetRandomBoxCount(num2) > 0;
				float x = layoutSlotX(i, num);
				Vector3 vector = ((num3 && _colCenterWorld[num2] != Vector3.zero) ? _colCenterWorld[num2] : boxCenterWorldAtSlot(x));
				Vector3 vector2 = ((num3 && _colFrameCenterWorld[num2] != Vector3.zero) ? _colFrameCenterWorld[num2] : frameCenterWorldAtSlot(x));
				_colCenterWorld[num2] = vector;
				_colFrameCenterWorld[num2] = vector2;
				GameObject gameObject = _openRevealGhosts[num2];
				if (null != gameObject)
				{
					RectTransform component = gameObject.GetComponent<RectTransform>();
					component.position = vector;
					// The opened-art offset is in the root's local space because the ghost is a
					// child of the root.
					component.localPosition += (Vector3)openedArtOffset(kind);
					gameObject.SetActive(value: true);
					// Moved last so the opened image draws over the newly built columns.
					gameObject.transform.SetAsLastSibling();
				}
				GameObject gameObject2 = _openRevealFrameGhosts[num2];
				if (null != gameObject2)
				{
					gameObject2.SetActive(!num3);
					if (!num3)
					{
						gameObject2.GetComponent<RectTransform>().position = vector2;
						gameObject2.transform.SetAsFirstSibling();
					}
				}
			}
		}

		/// <summary>
		/// Builds one 64 by 97 column anchored at the root's top centre with its top at y 33. It
		/// holds a closed icon (cloned art template or a 128 by 128 fallback 32 below the top), an
		/// invisible 88 by 95 click target over the frame area, up to ten capacity dots, the
		/// auto-open toggle and, when invenFull, the badge. Left click opens one box and right
		/// click opens all of that kind.
		/// </summary>
		private void buildColumn(RandomBoxKind kind, int count, int cap, int colIndex, int nCols, bool invenFull)
		{
			int num = 64;
			float num2 = 97f;
			GameObject gameObject = new GameObject("Box_" + kind, typeof(RectTransform));
			RectTransform component = gameObject.GetComponent<RectTransform>();
			component.SetParent(_root, worldPositionStays: false);
			component.anchorMax = (component.anchorMin = new Vector2(0.5f, 1f));
			component.pivot = new Vector2(0.5f, 1f);
			float num3 = layoutSlotX(colIndex, nCols);
			component.anchoredPosition = new Vector2(num3, -64f + num2);
			component.sizeDelta = new Vector2(num, num2);
			_columns.Add(gameObject);
			RandomBoxKind capturedKind = kind;
			PointerHoverRelay pointerHoverRelay = gameObject.AddComponent<PointerHoverRelay>();
			pointerHoverRelay.onlyFullExit = true;
			pointerHoverRelay.onEnter = delegate
			{
				setHovered(hovered: true);
				setToggleVisible(capturedKind, visible: true);
			};
			pointerHoverRelay.onExit = delegate
			{
				setHovered(hovered: false);
				setToggleVisible(capturedKind, visible: false);
				hideAutoOpenTip();
			};
			RectTransform rectTransform = findArtTemplate(kind, opened: false);
			// The template clone keeps its own layout; only the fallback image gets explicit
			// anchors and size below.
			GameObject gameObject2 = ((null != rectTransform) ? UnityEngine.Object.Instantiate(rectTransform.gameObject, component, worldPositionStays: false) : new GameObject("Icon", typeof(RectTransform), typeof(Image)));
			gameObject2.name = "Icon";
			RectTransform component2 = gameObject2.GetComponent<RectTransform>();
			if (null == rectTransform)
			{
				component2.SetParent(component, worldPositionStays: false);
				component2.anchorMax = (component2.anchorMin = new Vector2(0.5f, 1f));
				component2.pivot = new Vector2(0.5f, 0.5f);
				component2.anchoredPosition = new Vector2(0f, -32f);
				component2.sizeDelta = new Vector2(128f, 128f);
			}
			gameObject2.SetActive(value: true);
			Image image = gameObject2.GetComponent<Image>();
			if (null == image)
			{
				image = gameObject2.AddComponent<Image>();
			}
			string value = (ICON.ContainsKey(kind) ? ICON[kind] : "box01");
			// An atlas sprite is looked up only when the clone carries none, so template art takes
			// precedence.
			if (null == image.sprite && null != SingletonObject<ResourceManager>.Instance)
			{
				image.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_Item", value);
			}
			image.raycastTarget = false;
			image.preserveAspect = true;
			int num4 = (int)kind;
			if (num4 >= 0 && num4 < _boxIcons.Length)
			{
				_boxIcons[num4] = image;
				// A rebuild during a reveal must not show the closed icon under the opened ghost;
				// updateOpenedBoxes enables it again when the reveal ends.
				if (_openRevealUntil[num4] > Time.unscaledTime)
				{
					image.enabled = false;
				}
			}
			// This world point is where the loot burst, the charge effect and the opened ghost are
			// placed for this kind.
			_colCenterWorld[(int)kind] = component2.TransformPoint(Vector3.zero);
			GameObject gameObject3 = new GameObject("OpenHitTarget", typeof(RectTransform), typeof(Image), typeof(Button));
			RectTransform component3 = gameObject3.GetComponent<RectTransform>();
			component3.SetParent(component, worldPositionStays: false);
			component3.anchorMax = (component3.anchorMin = new Vector2(0.5f, 1f));
			component3.pivot = new Vector2(0.5f, 1f);
			// Starts 6 above the column top, the same area as the background frame, so the whole
			// panel is clickable.
			component3.anchoredPosition = new Vector2(0f, 6f);
			float a = 86f;
			component3.sizeDelta = new Vector2(88f, a + 6f + 3f);
			Graphic obj = gameObject3.GetComponent<Image>();
			obj.color = Color.clear;
			obj.raycastTarget = true;
			Button component4 = gameObject3.GetComponent<Button>();
			// The transparent hit Image receives the raycasts; with Transition.None the icon set
			// as target graphic is never tinted.
			component4.targetGraphic = image;
			component4.transition = Selectable.Transition.None;
			component4.onClick.AddListener(delegate
			{
				onClickBox(capturedKind);
			});
			gameObject3.AddComponent<PointerClickRelay>().onRightClick = delegate
			{
				onBatchOpenBox(capturedKind);
			};
			// Shows min(cap, 10) dots in rows of five, each row centred by half its width. A dot
			// is blue when its index is below count - 10, dark when below count, and white
			// otherwise. With cap 8 and count 4, the second row has 3 dots at x -12, 0 and 12, and
			// dots 0-3 are dark. With cap 10 and count 13, dots 0-2 are blue and 3-9 dark. A cap
			// of 0 draws no dots.
			int num5 = ((cap < 10) ? cap : 10);
			for (int num6 = 0; num6 < num5; num6++)
			{
				int num7 = num6 / 5;
				int num8 = num6 % 5;
				int num9 = (((num7 + 1) * 5 <= num5) ? 5 : (num5 - num7 * 5));
				float num10 = (float)(num9 - 1) * 12f;
				GameObject gameObject4 = new GameObject("Dot" + num6, typeof(RectTransform), typeof(Image));
				RectTransform component5 = gameObject4.GetComponent<RectTransform>();
				component5.SetParent(component, worldPositionStays: false);
				component5.anchorMax = (component5.anchorMin = new Vector2(0.5f, 1f));
				component5.pivot = new Vector2(0.5f, 1f);
				component5.anchoredPosition = new Vector2((float)num8 * 12f - num10 * 0.5f, -(66f + (float)num7 * 11f));
				component5.sizeDelta = new Vector2(9f, 9f);
				Image image2 = gameObject4.GetComponent<Image>();
				image2.sprite = _dotSprite;
				image2.raycastTarget = false;
				image2.color = ((count - 10 > num6) ? DOT_WRAP : ((num6 < count) ? DOT_HELD : DOT_EMPTY));
			}
			buildAutoOpenToggle(component, kind);
			if (invenFull)
			{
				buildFullBadge(component, kind);
			}
		}

		/// <summary>
		/// Asks the server to open one box of this kind. A full inventory shows the localized
		/// notice and sends nothing, and the click sound plays only when the request is accepted.
		/// </summary>
		private void onClickBox(RandomBoxKind kind)
		{
			if (!OnlineMode.Enabled || null == SingletonObject<Player>.Instance)
			{
				return;
			}
			Player instance = SingletonObject<Player>.Instance;
			if (instance.IsInventoryFull())
			{
				if (null != SingletonObject<DataText>.Instance)
				{
					Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_INVENTORY_FULL"), 0f, showEffect: false);
				}
				return;
			}
			if (instance.OpenRandomBoxOnline((int)kind, 1) && null != SingletonObject<SoundManager>.Instance)
			{
				SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
			}
		}

		/// <summary>
		/// Like onClickBox but requests the kind's whole current count at once, and does nothing
		/// when the count is zero or storage is missing.
		/// </summary>
		private void onBatchOpenBox(RandomBoxKind kind)
		{
			if (!OnlineMode.Enabled || null == SingletonObject<Player>.Instance)
			{
				return;
			}
			Player instance = SingletonObject<Player>.Instance;
			if (instance.Storage == null || instance.Storage.GetRandomBoxCount((int)kind) <= 0)
			{
				return;
			}
			if (instance.IsInventoryFull())
			{
				if (null != SingletonObject<DataText>.Instance)
				{
					Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_INVENTORY_FULL"), 0f, showEffect: false);
				}
				return;
			}
			if (instance.OpenRandomBoxOnline((int)kind, instance.Storage.GetRandomBoxCount((int)kind)) && null != SingletonObject<SoundManager>.Instance)
			{
				SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
			}
		}

		/// <summary>
		/// Starts the charge effect when an online open begins and stops it when it ends. A
		/// negative kind means no specific kind, so the first held kind in priority order is used.
		/// </summary>
		private void onOnlineBoxOpenStateChanged(int kind, bool running)
		{
			if (running)
			{
				if (kind >= 0)
				{
					startBoxCharge((RandomBoxKind)kind);
				}
				else
				{
					startBoxCharge(firstVisibleBoxKind());
				}
			}
			else
			{
				stopBoxCharge();
			}
		}

		/// <summary>
		/// First kind in PRIORITY order with boxes, or Normal when none are held or storage is
		/// missing.
		/// </summary>
		private RandomBoxKind firstVisibleBoxKind()
		{
			PropertyStorage propertyStorage = ((null != SingletonObject<Player>.Instance) ? SingletonObject<Player>.Instance.Storage : null);
			if (propertyStorage != null)
			{
				for (int i = 0; i < PRIORITY.Length; i++)
				{
					if (propertyStorage.GetRandomBoxCount((int)PRIORITY[i]) > 0)
					{
						return PRIORITY[i];
					}
				}
			}
			return RandomBoxKind.Normal;
		}

		/// <summary>
		/// Spawns one pooled charge effect 22 units above the kind's icon centre in root-local
		/// space, or above the root origin if the kind was never laid out. The prefab is loaded
		/// only to copy its rotation and scale onto the pooled copy. Nothing happens when an effect
		/// already runs, the kind is outside 0..2, or the pool, resource manager, prefab or pooled
		/// object is missing.
		/// </summary>
		private void startBoxCharge(RandomBoxKind kind)
		{
			if (!(null != _boxChargeEffect) && !(null == _root) && !(null == SingletonObject<ObjectPool>.Instance) && !(null == SingletonObject<ResourceManager>.Instance))
			{
				int num = (int)kind;
				if (num >= 0 && num < _colCenterWorld.Length)
				{
					Vector3 vector = _colCenterWorld[num];
					if (vector == Vector3.zero)
					{
						vector = _root.TransformPoint(Vector3.zero);
					}
					GameObject resource = SingletonObject<ResourceManager>.Instance.GetResource<GameObject>("UIEffect/MagicChargeYellow");
					if (!(null == resource))
					{
						GameObject @object = SingletonObject<ObjectPool>.Instance.GetObject("UIEffect/MagicChargeYellow", null, true);
						if (!(null == @object))
						{
							Vector3 localPosition = _root.InverseTransformPoint(vector) + new Vector3(0f, 22f, 0f);
							@object.transform.SetParent(_root, worldPositionStays: false);
							@object.transform.localPosition = localPosition;
							@object.transform.localRotation = resource.transform.localRotation;
							@object.transform.localScale = resource.transform.localScale * 1f;
							_boxChargeEffect = @object;
						}
					}
				}
			}
		}

		/// <summary>
		/// The field is cleared before release so a later startBoxCharge can spawn again. Particles
		/// are stopped and cleared so a reused pool object does not start with leftover particles.
		/// </summary>
		private void stopBoxCharge()
		{
			GameObject boxChargeEffect = _boxChargeEffect;
			_boxChargeEffect = null;
			if (null == boxChargeEffect)
			{
				return;
			}
			ParticleSystem component = boxChargeEffect.GetComponent<ParticleSystem>();
			if (null != component)
			{
				component.Stop(withChildren: true, ParticleSystemStopBehavior.StopEmittingAndClear);
			}
			if (null != SingletonObject<ObjectPool>.Instance)
			{
				SingletonObject<ObjectPool>.Instance.ReleaseObject(boxChargeEffect);
			}
			else
			{
				UnityEngine.Object.Destroy(boxChargeEffect);
			}
		}

		/// <summary>
		/// Shows the opened sprite in place of the closed icon for 0.65 seconds. The sprite comes
		/// from the Opened template, then from the atlas; with neither there is no reveal at all.
		/// When the last box of the kind was opened, it also shows the frame ghost and rebuilds.
		/// The deadline is set before that Refresh so the kind keeps its slot, and the ghost exists
		/// by then so syncOpenRevealLayout can move it.
		/// </summary>
		private void showOpenedBox(RandomBoxKind kind)
		{
			int num = (int)kind;
			if (num < 0 || num >= _openRevealGhosts.Length || null == _root)
			{
				return;
			}
			RectTransform rectTransform = findArtTemplate(kind, opened: true);
			string value = (OPEN_ICON.ContainsKey(kind) ? OPEN_ICON[kind] : "box01_open");
			Image image = ((null != rectTransform) ? rectTransform.GetComponent<Image>() : null);
			Sprite sprite = ((null != image) ? image.sprite : null);
			if (null == sprite && null != SingletonObject<ResourceManager>.Instance)
			{
				sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_Item", value);
			}
			if (null == sprite)
			{
				return;
			}
			_openRevealUntil[num] = Time.unscaledTime + 0.65f;
			if (null != _boxIcons[num])
			{
				_boxIcons[num].enabled = false;
			}
			bool num2 = null != SingletonObject<Player>.Instance && SingletonObject<Player>.Instance.Storage != null && SingletonObject<Player>.Instance.Storage.GetRandomBoxCount(num) > 0;
			if (!num2)
			{
				showOpenedFrame(kind);
			}
			else if (null != _openRevealFrameGhosts[num])
			{
				_openRevealFrameGhosts[num].SetActive(value: false);
			}
			GameObject gameObject = _openRevealGhosts[num];
			if (null == gameObject)
			{
				// The ghost is created once per kind and then only re-sprited and moved on later
				// reveals.
				gameObject = ((null != rectTransform) ? UnityEngine.Object.Instantiate(rectTransform.gameObject, _root, worldPositionStays: false) : new GameObject("OpenedBox_" + kind, typeof(RectTransform), typeof(Image)));
				gameObject.name = "OpenedBox_" + kind;
				RectTransform component = gameObject.GetComponent<RectTransform>();
				if (null == rectTransform)
				{
					component.SetParent(_root, worldPositionStays: false);
					component.sizeDelta = new Vector2(128f, 128f);
				}
				component.anchorMax = (component.anchorMin = new Vector2(0.5f, 0.5f));
				component.pivot = new Vector2(0.5f, 0.5f);
				Image image2 = gameObject.GetComponent<Image>();
				if (null == image2)
				{
					image2 = gameObject.AddComponent<Image>();
				}
				image2.raycastTarget = false;
				image2.preserveAspect = true;
				_openRevealGhosts[num] = gameObject;
			}
			gameObject.GetComponent<Image>().sprite = sprite;
			Vector3 vector = _colCenterWorld[num];
			if (vector == Vector3.zero)
			{
				vector = _root.TransformPoint(Vector3.zero);
			}
			RectTransform component2 = gameObject.GetComponent<RectTransform>();
			component2.position = vector;
			component2.localPosition += (Vector3)openedArtOffset(kind);
			gameObject.SetActive(value: true);
			gameObject.transform.SetAsLastSibling();
			// Rebuild only when the kind emptied, since its column must now give way to the ghost
			// and frame ghost.
			if (!num2)
			{
				Refresh();
			}
			applyAlpha();
		}

		private void showOpenedFrame(RandomBoxKind kind)
		{
			int num = (int)kind;
			if (num < 0 || num >= _openRevealFrameGhosts.Length || null == _root)
			{
				return;
			}
			float num2 = 86f;
			float num3 = 88f;
			float num4 = num2 + 6f + 3f;
			GameObject gameObject = _openRevealFrameGhosts[num];
			if (null == gameObject)
			{
				gameObject = new GameObject("OpenedBoxFrame_" + kind, typeof(RectTransform), typeof(Image));
				RectTransform component = gameObject.GetComponent<RectTransform>();
				component.SetParent(_root, worldPositionStays: false);
				component.pivot = (component.anchorMin = (component.anchorMax = new Vector2(0.5f, 0.5f)));
				Image component2 = gameObject.GetComponent<Image>();
				Sprite spriteFromAtlas = ((null != SingletonObject<ResourceManager>.Instance) ? SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_CommonIcon", "box_pan") : null);
				if (null != spriteFromAtlas)
				{
					component2.sprite = spriteFromAtlas;
					component2.type = Image.Type.Sliced;
					component2.color = Color.white;
				}
				else
				{
					component2.color = new Color(0.64f, 0.65f, 0.68f, 0.86f);
				}
				component2.raycastTarget = false;
				_openRevealFrameGhosts[num] = gameObject;
			}
			gameObject.GetComponent<RectTransform>().sizeDelta = new Vector2(num3, num4);
			Vector3 vector = _colFrameCenterWorld[num];
			if (vector == Vector3.zero)
			{
				Vector3 vector2 = _colCenterWorld[num];
				float num5 = 97f;
				float num6 = -64f + num5 - num2 - 3f + num4 * 0.5f;
				float num7 = -64f + num5 - 32f;
				vector = vector2 + _root.TransformVector(new Vector3(0f, num6 - num7, 0f));
			}
			gameObject.GetComponent<RectTransform>().position = vector;
			gameObject.SetActive(value: true);
			// Placed first among siblings so the frame draws behind the opened ghost.
			gameObject.transform.SetAsFirstSibling();
		}

		/// <summary>
		/// Ends each expired reveal by zeroing its deadline, hiding both ghosts and re-enabling the
		/// closed icon. A rebuild runs if any expired kind now holds no boxes, or storage is
		/// missing, so its reserved slot closes up.
		/// </summary>
		private void updateOpenedBoxes()
		{
			float unscaledTime = Time.unscaledTime;
			bool flag = false;
			PropertyStorage propertyStorage = ((null != SingletonObject<Player>.Instance) ? SingletonObject<Player>.Instance.Storage : null);
			for (int i = 0; i < _openRevealUntil.Length; i++)
			{
				if (!(_openRevealUntil[i] <= 0f) && !(unscaledTime < _openRevealUntil[i]))
				{
					_openRevealUntil[i] = 0f;
					if (null != _openRevealGhosts[i])
					{
						_openRevealGhosts[i].SetActive(value: false);
					}
					if (null != _openRevealFrameGhosts[i])
					{
						_openRevealFrameGhosts[i].SetActive(value: false);
					}
					if (null != _boxIcons[i])
					{
						_boxIcons[i].enabled = true;
					}
					if (propertyStorage == null || propertyStorage.GetRandomBoxCount(i) <= 0)
					{
						flag = true;
					}
				}
			}
			if (flag)
			{
				Refresh();
			}
		}

		/// <summary>
		/// Detects each kind's count rising from exactly zero and blocks auto-open for the next 0.5
		/// unscaled seconds, so a new box is seen before it opens. A count that rises from 0 to 1
		/// at t = 10 cannot auto-open before 10.5. An empty kind clears the delay.
		/// </summary>
		private void observeAutoOpenArrivals(Player pl)
		{
			if (null == pl || pl.Storage == null)
			{
				return;
			}
			float unscaledTime = Time.unscaledTime;
			for (int i = 0; i < PRIORITY.Length; i++)
			{
				int num = (int)PRIORITY[i];
				int randomBoxCount = pl.Storage.GetRandomBoxCount(num);
				if (_observedBoxCounts[num] == 0 && randomBoxCount > 0)
				{
					_autoOpenNotBefore[num] = unscaledTime + 0.5f;
				}
				else if (randomBoxCount <= 0)
				{
					_autoOpenNotBefore[num] = 0f;
				}
				_observedBoxCounts[num] = randomBoxCount;
			}
		}

		/// <summary>
		/// Maps a kind to its unlock rune effect; any kind other than Normal and StageBoss maps to
		/// the ActBoss effect.
		/// </summary>
		private static RuneEffectType autoOpenUnlock(RandomBoxKind k)
		{
			return (k == RandomBoxKind.Normal) ? RuneEffectType.AutoOpenNormalBox : ((k != RandomBoxKind.StageBoss) ? RuneEffectType.AutoOpenActBossBox : RuneEffectType.AutoOpenStageBossBox);
		}

		/// <summary>
		/// Maps a kind to its per-kind interval reduction rune effect, with the same ActBoss
		/// default.
		/// </summary>
		private static RuneEffectType autoOpenReduce(RandomBoxKind k)
		{
			return (k == RandomBoxKind.Normal) ? RuneEffectType.AutoOpenNormalBoxReduce : ((k != RandomBoxKind.StageBoss) ? RuneEffectType.AutoOpenActBossBoxReduce : RuneEffectType.AutoOpenStageBossBoxReduce);
		}

		/// <summary>
		/// Text key of the kind's display name, used at the start of the tooltip.
		/// </summary>
		private static string autoOpenBoxNameAlias(RandomBoxKind k)
		{
			return (k == RandomBoxKind.Normal) ? "TEXT_CHEST_KIND_NORMAL" : ((k != RandomBoxKind.StageBoss) ? "TEXT_CHEST_KIND_ACT_BOSS" : "TEXT_CHEST_KIND_STAGE_BOSS");
		}

		/// <summary>
		/// Per-frame driver, only online with a player and storage. Under the league lock it only
		/// reapplies alpha. Otherwise it ends expired reveals, stamps arrivals, rebuilds when the
		/// box total changes, runs auto-open for each kind, refreshes the tooltip text and
		/// recomputes hover and alpha.
		/// </summary>
		private void Update()
		{
			if (!OnlineMode.Enabled || null == SingletonObject<Player>.Instance || SingletonObject<Player>.Instance.Storage == null)
			{
				return;
			}
			if (PopupManager.IsLeagueUiLocked)
			{
				applyAlpha();
				return;
			}
			Player instance = SingletonObject<Player>.Instance;
			updateOpenedBoxes();
			observeAutoOpenArrivals(instance);
			if (currentBoxTotal() != _renderedBoxTotal)
			{
				Refresh();
			}
			RandomBoxKind[] pRIORITY = PRIORITY;
			foreach (RandomBoxKind kind in pRIORITY)
			{
				int num = (int)kind;
				if (!isAutoOpenUnlocked(instance, kind))
				{
					_autoOpenTimer[num] = 0f;
					continue;
				}
				if (isAutoOpenDisabled(kind))
				{
					_autoOpenTimer[num] = 0f;
					continue;
				}
				float num2 = autoOpenInterval(instance, kind);
				// The timer runs on scaled deltaTime and is capped at the interval, so a waiting
				// kind retries every frame without storing extra time. The arrival delay, by
				// contrast, is measured in unscaled time.
				_autoOpenTimer[num] = Mathf.Min(num2, _autoOpenTimer[num] + Time.deltaTime);
				// The server request is the last condition, so it is sent only when boxes exist,
				// no open is running, the arrival delay and timer have passed, the inventory has
				// room and automation does not hold exclusive writes. All boxes of the kind are
				// requested when both mod settings AutoOpenBoxes and AutoOpenBatch are on, else
				// one. The timer resets only when the request is accepted.
				if (instance.Storage.GetRandomBoxCount(num) > 0 && !instance.IsBoxOpenRunning && !(Time.unscaledTime < _autoOpenNotBefore[num]) && !(_autoOpenTimer[num] < num2) && !instance.IsInventoryFull() && !AutomationMode.IsWriteExclusive && instance.OpenRandomBoxOnline((int)kind, BrateBex.ModSettings.AutoOpenBoxes && BrateBex.ModSettings.AutoOpenBatch ? instance.Storage.GetRandomBoxCount(num) : 1))
				{
					_autoOpenTimer[num] = 0f;
				}
			}
			updateAutoOpenTip();
			if (null != _group)
			{
				// Raycasts are enabled before pointerOverSelf so the HUD's own graphics can be hit
				// even when applyAlpha had turned them off; the applyAlpha call after restores the
				// proper value.
				_group.blocksRaycasts = true;
				_hovered = pointerOverSelf();
			}
			applyAlpha();
		}

		/// <summary>
		/// The AutoOpenBoxes mod setting unlocks every kind; otherwise the rune bonus and
		/// automation benefits decide through RandomBoxAutoOpenRules.
		/// </summary>
		private static bool isAutoOpenUnlocked(Player pl, RandomBoxKind kind)
		{
			if (BrateBex.ModSettings.AutoOpenBoxes)
			{
				return true;
			}
			return RandomBoxAutoOpenRules.IsUnlocked(pl.GetRuneBonus(autoOpenUnlock(kind)), Player.HasAutomationBoxBenefits);
		}

		/// <summary>
		/// The AutoOpenBoxes mod setting returns its configured interval directly. Otherwise the
		/// shared reduction is the all-box bonus plus ten times the major bonus, so 2 and 0.5 give
		/// 7, and it is passed with the per-kind unlock and reduction bonuses to
		/// RandomBoxAutoOpenRules.
		/// </summary>
		private static float autoOpenInterval(Player pl, RandomBoxKind kind)
		{
			if (BrateBex.ModSettings.AutoOpenBoxes)
			{
				return BrateBex.ModSettings.AutoOpenInterval;
			}
			double bonus = pl.GetRuneBonus(RuneEffectType.AutoOpenAllBoxReduce) + pl.GetRuneBonus(RuneEffectType.AutoOpenAllBoxReduceMajor) * 10.0;
			return RandomBoxAutoOpenRules.IntervalSeconds((null != SingletonObject<DataGame>.Instance) ? SingletonObject<DataGame>.Instance.CommonData : null, kind, pl.GetRuneBonus(autoOpenUnlock(kind)), pl.GetRuneBonus(autoOpenReduce(kind)), bonus, Player.HasAutomationBoxBenefits);
		}

		/// <summary>
		/// Reads bit 1 &lt;&lt; kind of the stored mask, so ActBoss is bit value 4. The
		/// AutoOpenBoxes mod setting ignores the mask and reports every kind enabled.
		/// </summary>
		private bool isAutoOpenDisabled(RandomBoxKind kind)
		{
			if (BrateBex.ModSettings.AutoOpenBoxes)
			{
				return false;
			}
			ClientStoredData obj = ((null != SingletonObject<DataGame>.Instance) ? SingletonObject<DataGame>.Instance.clientStoredData : null);
			return obj != null && 0 != (obj.LootBoxAutoOpenDisabledMask & (1 << (int)kind));
		}

		/// <summary>
		/// Sets or clears the kind's bit and saves the client data at once; does nothing when the
		/// data is missing.
		/// </summary>
		private void setAutoOpenDisabled(RandomBoxKind kind, bool disabled)
		{
			DataGame instance = SingletonObject<DataGame>.Instance;
			if (null == instance || instance.clientStoredData == null)
			{
				return;
			}
			if (disabled)
			{
				instance.clientStoredData.LootBoxAutoOpenDisabledMask |= 1 << (int)kind;
			}
			else
			{
				instance.clientStoredData.LootBoxAutoOpenDisabledMask &= ~(1 << (int)kind);
			}
			instance.SaveClientStoredData();
		}

		/// <summary>
		/// Adds a 22 by 22 round "A" button at (30, -6) from the column top, coloured by the stored
		/// disabled flag and hidden until the column is hovered. A click flips and saves the flag,
		/// recolours the button, updates an open tooltip for that kind and plays a sound. Hovering
		/// the button shows its tooltip.
		/// </summary>
		private void buildAutoOpenToggle(RectTransform colRt, RandomBoxKind kind)
		{
			GameObject gameObject = new GameObject("AutoOpenToggle", typeof(RectTransform), typeof(Image), typeof(Button));
			RectTransform rt = gameObject.GetComponent<RectTransform>();
			rt.SetParent(colRt, worldPositionStays: false);
			rt.anchorMax = (rt.anchorMin = new Vector2(0.5f, 1f));
			rt.pivot = new Vector2(0.5f, 0.5f);
			rt.anchoredPosition = new Vector2(30f, -6f);
			rt.sizeDelta = new Vector2(22f, 22f);
			Image image = gameObject.GetComponent<Image>();
			image.sprite = _dotSprite;
			image.raycastTarget = true;
			image.color = (isAutoOpenDisabled(kind) ? TOGGLE_OFF : TOGGLE_ON);
			GameObject gameObject2 = new GameObject("Label", typeof(RectTransform));
			RectTransform component = gameObject2.GetComponent<RectTransform>();
			component.SetParent(rt, worldPositionStays: false);
			component.anchorMin = Vector2.zero;
			component.anchorMax = Vector2.one;
			component.offsetMax = (component.offsetMin = Vector2.zero);
			TextMeshProUGUI textMeshProUGUI = gameObject2.AddComponent<TextMeshProUGUI>();
			textMeshProUGUI.text = "A";
			textMeshProUGUI.fontSize = 13f;
			textMeshProUGUI.fontStyle = FontStyles.Bold;
			textMeshProUGUI.alignment = TextAlignmentOptions.Center;
			textMeshProUGUI.color = Color.white;
			textMeshProUGUI.raycastTarget = false;
			RandomBoxKind kindCaptured = kind;
			Button button = gameObject.GetComponent<Button>();
			button.transition = Selectable.Transition.None;
			button.onClick.AddListener(delegate
			{
				setAutoOpenDisabled(kindCaptured, !isAutoOpenDisabled(kindCaptured));
				if (_toggleImgs.TryGetValue((int)kindCaptured, out var value) && null != value)
				{
					value.color = (isAutoOpenDisabled(kindCaptured) ? TOGGLE_OFF : TOGGLE_ON);
				}
				if (_tipKind == (int)kindCaptured)
				{
					updateAutoOpenTip();
				}
				if (null != SingletonObject<SoundManager>.Instance)
				{
					SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
				}
			});
			PointerHoverRelay pointerHoverRelay = gameObject.AddComponent<PointerHoverRelay>();
			pointerHoverRelay.onEnter = delegate
			{
				showAutoOpenTip(kindCaptured, rt);
			};
			pointerHoverRelay.onExit = delegate
			{
				hideAutoOpenTip();
			};
			gameObject.SetActive(value: false);
			_toggleBtns[(int)kind] = gameObject;
			_toggleImgs[(int)kind] = image;
		}

		/// <summary>
		/// Shows or hides the toggle of a kind, if that kind has a column.
		/// </summary>
		private void setToggleVisible(RandomBoxKind kind, bool visible)
		{
			if (_toggleBtns.TryGetValue((int)kind, out var value) && null != value)
			{
				value.SetActive(visible);
			}
		}

		/// <summary>
		/// Creates the tooltip on first use and places it so its bottom-centre pivot sits at the
		/// toggle's world x. Its height is the root rect's top plus -64 + 97 + 6 + 8 = 47, which
		/// puts it 8 units above the frame top at 39. It returns without showing when the root's
		/// parent is not a RectTransform.
		/// </summary>
		private void showAutoOpenTip(RandomBoxKind kind, RectTransform anchor)
		{
			if (null == _tipGo)
			{
				_tipGo = new GameObject("AutoOpenTip", typeof(RectTransform), typeof(Image));
				RectTransform rectTransform = _tipGo.GetComponent<RectTransform>();
				rectTransform.SetParent(_root.parent, worldPositionStays: false);
				rectTransform.anchorMax = (rectTransform.anchorMin = new Vector2(0.5f, 0.5f));
				rectTransform.pivot = new Vector2(0.5f, 0f);
				_tipBg = _tipGo.GetComponent<Image>();
				_tipBg.color = new Color(0.08f, 0.08f, 0.1f, 0.92f);
				_tipBg.raycastTarget = false;
				GameObject gameObject = new GameObject("Text", typeof(RectTransform));
				RectTransform component = gameObject.GetComponent<RectTransform>();
				component.SetParent(rectTransform, worldPositionStays: false);
				component.anchorMin = Vector2.zero;
				component.anchorMax = Vector2.one;
				component.offsetMax = (component.offsetMin = Vector2.zero);
				_tipText = gameObject.AddComponent<TextMeshProUGUI>();
				TMP_FontAsset tMP_FontAsset = GameLogUI.ResolveFont();
				if (null != tMP_FontAsset)
				{
					_tipText.font = tMP_FontAsset;
				}
				_tipText.fontSize = 14f;
				_tipText.alignment = TextAlignmentOptions.Center;
				_tipText.color = Color.white;
				_tipText.raycastTarget = false;
			}
			_tipKind = (int)kind;
			RectTransform component2 = _tipGo.GetComponent<RectTransform>();
			RectTransform rectTransform2 = _root.parent as RectTransform;
			if (null == rectTransform2)
			{
				return;
			}
			if (component2.parent != rectTransform2)
			{
				component2.SetParent(rectTransform2, worldPositionStays: false);
			}
			float num = 97f;
			float y = _root.rect.yMax + -64f + num + 6f + 8f;
			Vector3 vector = anchor.TransformPoint(Vector3.zero);
			Vector3 vector2 = _root.TransformPoint(new Vector3(0f, y, 0f));
			Vector3 vector3 = rectTransform2.InverseTransformPoint(new Vector3(vector.x, vector2.y, vector.z));
			component2.anchoredPosition = new Vector2(vector3.x, vector3.y);
			_tipGo.SetActive(value: true);
			_tipGo.transform.SetAsLastSibling();
			// Fills the text and sets the size right away, so the first frame shows the right
			// content.
			updateAutoOpenTip();
		}

		/// <summary>
		/// Also resets _tipKind, which stops updateAutoOpenTip and the toggle's refresh.
		/// </summary>
		private void hideAutoOpenTip()
		{
			_tipKind = -1;
			if (null != _tipGo)
			{
				_tipGo.SetActive(value: false);
			}
		}

		/// <summary>
		/// Rebuilds the tooltip text each frame: kind name with locked, on or off; while on, the
		/// remaining wait as m:ss; and a benefits line when automation benefits apply. Remaining
		/// time is interval minus timer, floored at zero, so 125.4 seconds shows as 2:05. The mesh
		/// is forced to update so the preferred sizes match new text before the background is sized
		/// with 16 by 8 padding, which happens only when the text changes.
		/// </summary>
		private void updateAutoOpenTip()
		{
			if (_tipKind < 0 || null == _tipGo || !_tipGo.activeSelf || null == _tipText)
			{
				return;
			}
			// Keeps the tooltip last among its siblings so other canvas children added later do
			// not cover it.
			if (_tipGo.transform.GetSiblingIndex() != _tipGo.transform.parent.childCount - 1)
			{
				_tipGo.transform.SetAsLastSibling();
			}
			Player instance = SingletonObject<Player>.Instance;
			if (null == instance || null == SingletonObject<DataText>.Instance)
			{
				return;
			}
			RandomBoxKind kind = (RandomBoxKind)_tipKind;
			string text = SingletonObject<DataText>.Instance.GetText(autoOpenBoxNameAlias(kind));
			string text2;
			if (!isAutoOpenUnlocked(instance, kind))
			{
				text2 = text + " " + SingletonObject<DataText>.Instance.GetText("TEXT_CHEST_AUTO_LOCKED");
			}
			else
			{
				bool flag = isAutoOpenDisabled(kind);
				text2 = text + " " + SingletonObject<DataText>.Instance.GetText(flag ? "TEXT_CHEST_AUTO_OFF" : "TEXT_CHEST_AUTO_ON");
				if (!flag)
				{
					float num = autoOpenInterval(instance, kind) - _autoOpenTimer[_tipKind];
					if (num < 0f)
					{
						num = 0f;
					}
					int num2 = (int)((double)num / 60.0);
					int num3 = (int)((double)num % 60.0);
					text2 = text2 + "\n" + SingletonObject<DataText>.Instance.GetTextValue("TEXT_CHEST_AUTO_REMAIN", $"{num2}:{num3:00}");
				}
			}
			if (Player.HasAutomationBoxBenefits)
			{
				text2 = text2 + "\n" + SingletonObject<DataText>.Instance.GetText("TEXT_CHEST_AUTO_DLC_BONUS");
			}
			if (_tipText.text != text2)
			{
				_tipText.text = text2;
				_tipText.ForceMeshUpdate();
				_tipGo.GetComponent<RectTransform>().sizeDelta = new Vector2(_tipText.preferredWidth + 16f, _tipText.preferredHeight + 8f);
			}
		}

		/// <summary>
		/// Draws a 72 by 34 "INVEN FULL" label centred on the icon. The accent colour shows as a
		/// 2-unit border around the dark inset panel.
		/// </summary>
		private void buildFullBadge(RectTransform colRt, RandomBoxKind kind)
		{
			Color color = FULL_ACCENT[Mathf.Clamp((int)kind, 0, FULL_ACCENT.Length - 1)];
			GameObject gameObject = new GameObject("InvenFull", typeof(RectTransform), typeof(Image));
			RectTransform component = gameObject.GetComponent<RectTransform>();
			component.SetParent(colRt, worldPositionStays: false);
			component.anchorMax = (component.anchorMin = new Vector2(0.5f, 1f));
			component.pivot = new Vector2(0.5f, 0.5f);
			component.anchoredPosition = new Vector2(0f, -32f);
			component.sizeDelta = new Vector2(72f, 34f);
			Graphic component2 = gameObject.GetComponent<Image>();
			component2.color = color;
			component2.raycastTarget = false;
			GameObject gameObject2 = new GameObject("Bg", typeof(RectTransform), typeof(Image));
			RectTransform component3 = gameObject2.GetComponent<RectTransform>();
			component3.SetParent(component, worldPositionStays: false);
			component3.anchorMin = Vector2.zero;
			component3.anchorMax = Vector2.one;
			component3.offsetMin = new Vector2(2f, 2f);
			component3.offsetMax = new Vector2(-2f, -2f);
			gameObject2.GetComponent<Image>().color = new Color(0.07f, 0.07f, 0.09f, 0.95f);
			gameObject2.GetComponent<Image>().raycastTarget = false;
			GameObject gameObject3 = new GameObject("Text", typeof(RectTransform));
			RectTransform component4 = gameObject3.GetComponent<RectTransform>();
			component4.SetParent(component, worldPositionStays: false);
			component4.anchorMin = Vector2.zero;
			component4.anchorMax = Vector2.one;
			component4.offsetMax = (component4.offsetMin = Vector2.zero);
			TextMeshProUGUI textMeshProUGUI = gameObject3.AddComponent<TextMeshProUGUI>();
			textMeshProUGUI.text = "INVEN FULL";
			textMeshProUGUI.fontSize = 12f;
			textMeshProUGUI.fontStyle = FontStyles.Bold;
			textMeshProUGUI.alignment = TextAlignmentOptions.Center;
			textMeshProUGUI.color = Color.white;
			textMeshProUGUI.raycastTarget = false;
		}

		/// <summary>
		/// Builds a 16 by 16 white disc at 100 pixels per unit. The centre is 7.5 and the radius 7,
		/// and alpha is clamped to 7 - distance + 0.5, which gives a one-pixel soft edge: a pixel 7
		/// units out gets alpha 0.5.
		/// </summary>
		private Sprite makeDotSprite()
		{
			int num = 16;
			Texture2D texture2D = new Texture2D(num, num, TextureFormat.RGBA32, mipChain: false)
			{
				filterMode = FilterMode.Bilinear
			};
			Texture2D texture2D2 = texture2D;
			float num2 = (float)(num - 1) * 0.5f;
			float num3 = (float)num * 0.5f - 1f;
			for (int i = 0; i < num; i++)
			{
				for (int j = 0; j < num; j++)
				{
					float num4 = Mathf.Sqrt(((float)j - num2) * ((float)j - num2) + ((float)i - num2) * ((float)i - num2));
					float a = Mathf.Clamp01(num3 - num4 + 0.5f);
					texture2D2.SetPixel(j, i, new Color(1f, 1f, 1f, a));
				}
			}
			texture2D2.Apply();
			return Sprite.Create(texture2D2, new Rect(0f, 0f, num, num), new Vector2(0.5f, 0.5f), 100f);
		}
	}
}
