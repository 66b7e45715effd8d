/*
 * Shows a one-line label with the stage number, stage name and difficulty in a panel along the
 * bottom of the "Canvas Main" band image during league battles, while the pointer is over the
 * battle hover zone. Ensure attaches or creates the single instance under that canvas and aligns
 * it to the band; Awake builds or reuses the panel and starts hidden. Each frame, Update tests the
 * pointer against the hover zone's rect and records enter and exit times. It then applies a show
 * delay and a hide delay, and rebuilds the text only while shown and only when stage or difficulty
 * changed. Hover changes reach the battle box HUD both through NotifyHover and through this
 * polling.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using GameStruct;

namespace TordeTec
{
	/// <summary>
	/// 띠 위에 올리면 나타나는 스테이지명 1줄 툴팁.
	/// RawImage 띠 위에 배치되며, BattleHoverMainMenu의 HoverZone으로
	/// 포인터를 판정한다. 이 패널은 raycastTarget=false.
	/// </summary>
	public class BandStageTooltip : MonoBehaviour
	{
		/// <summary>
		/// Set in Awake and by Ensure; OnDestroy clears it only if it still points at this object.
		/// </summary>
		static BandStageTooltip _instance;

		/// <summary>
		/// Seconds, compared against Time.unscaledTime, so timescale changes do not stretch the
		/// delays.
		/// </summary>
		const float SHOW_DELAY = 0.15f;
		const float HIDE_DELAY = 0.2f;
		const float PANEL_W = 620f;
		const float PANEL_H = 48f;

		/// <summary>
		/// Indexed by difficulty minus one, so difficulty 1 reads the first key; the key goes
		/// through GameLogUI.L for display text.
		/// </summary>
		static readonly string[] DIFF_ALIAS = new string[]
		{
			"TEXT_DIFFICULTY_NORMAL",
			"TEXT_DIFFICULTY_HARD",
			"TEXT_DIFFICULTY_NIGHTMARE",
			"TEXT_DIFFICULTY_HELL",
			"TEXT_DIFFICULTY_INFERNO",
		};

		RectTransform _root;
		RectTransform _band;
		RectTransform _hoverZone;
		Canvas _hoverCanvas;
		GameObject _panel;
		TextMeshProUGUI _label;
		BattlePopupLayoutController _layout;
		bool _pointerOver;
		bool _visible;
		float _enterTime = -10f;
		float _exitTime = -10f;
		/// <summary>
		/// -1 is never a clamped stage (1..40), so it forces the next refresh to rebuild the text.
		/// </summary>
		int _cachedStage = -1;
		int _cachedDiff = -1;

		public static void Ensure()
		{
			GameObject canvas = FindCanvasMain();
			// Without a "Canvas Main" nothing is attached or created.
			if (null == canvas) return;

			if (null == _instance)
			{
				// Includes inactive objects; activating an inactive one runs its Awake, which also
				// sets _instance.
				BandStageTooltip scene = Object.FindFirstObjectByType<BandStageTooltip>(FindObjectsInactive.Include);
				if (null != scene)
				{
					if (!scene.gameObject.activeSelf) scene.gameObject.SetActive(true);
					_instance = scene;
				}
			}

			if (null != _instance)
			{
				// An existing instance is reparented, then its band, hover zone and anchor are
				// refreshed, because the canvas children may have changed.
				if (_instance.transform.parent != canvas.transform)
					_instance.transform.SetParent(canvas.transform, false);
				_instance._band = FindBand(canvas);
				_instance.bindHoverZone();
				_instance.applyAnchor();
				return;
			}

			// AddComponent runs Awake immediately, after SetParent, so Awake finds the band under
			// the canvas.
			var go = new GameObject("BandStageTooltip", typeof(RectTransform)) { layer = canvas.layer };
			go.transform.SetParent(canvas.transform, false);
			_instance = go.AddComponent<BandStageTooltip>();
		}

		/// <summary>배경(BattleHoverMainMenu) 호버 상태 갱신.</summary>
		public static void NotifyHover(bool on)
		{
			// The HUD is told about hover even when no tooltip instance exists.
			BattleRandomBoxHud.NotifyBattleAreaHover(on);
			if (null == _instance) return;
			_instance.setPointerOver(on);
		}

		static GameObject FindCanvasMain()
		{
			GameObject canvas = GameObject.Find("Canvas Main");
			if (null != canvas) return canvas;

			// GameObject.Find skips inactive objects, so this scans every loaded Canvas and keeps
			// the first named one that belongs to a valid scene.
			foreach (Canvas allCanvas in Resources.FindObjectsOfTypeAll<Canvas>())
			{
				GameObject candidate = allCanvas.gameObject;
				if (candidate.name != "Canvas Main") continue;
				if (candidate.scene.IsValid()) return candidate;
			}
			return null;
		}

		static RectTransform FindBand(GameObject canvas)
		{
			if (null == canvas) return null;
			// Only a direct child named "RawImage"; the as cast yields null if it is not a
			// RectTransform.
			return canvas.transform.Find("RawImage") as RectTransform;
		}

		void Awake()
		{
			_instance = this;
			_root = GetComponent<RectTransform>();
			_band = FindBand(transform.parent != null ? transform.parent.gameObject : null);
			bindHoverZone();
			applyAnchor();
			build();
			setVisible(false);
		}

		void OnDestroy()
		{
			if (_instance == this) _instance = null;
		}

		// ============================================================
		// 앵커를 RawImage 띠에 맞춘다.
		// ============================================================

		void applyAnchor()
		{
			if (null == _root) _root = GetComponent<RectTransform>();
			// Copies anchors, pivot, position and size so the root covers exactly the band's
			// rectangle.
			if (null != _band)
			{
				_root.anchorMin = _band.anchorMin;
				_root.anchorMax = _band.anchorMax;
				_root.pivot = _band.pivot;
				_root.anchoredPosition = _band.anchoredPosition;
				_root.sizeDelta = _band.sizeDelta;
				return;
			}
			// Without a band, the root falls back to a centered 720x256 rect.
			_root.anchorMin = _root.anchorMax = _root.pivot = new Vector2(0.5f, 0.5f);
			_root.anchoredPosition = Vector2.zero;
			_root.sizeDelta = new Vector2(720f, 256f);
		}

		// ============================================================
		// UI: 띠(RawImage) 하단에 가로로 긴 라벨 패널이 펼쳐진다.
		// ============================================================

		void build()
		{
			TMP_FontAsset font = GameLogUI.ResolveFont();
			Transform existingPanel = _root.Find("Panel");
			// An existing Panel with a Label is kept as laid out; only a missing font is filled
			// and wrapping is turned off. A Panel without a Label gets a second Panel created
			// beside it.
			if (null != existingPanel)
			{
				_panel = existingPanel.gameObject;
				Transform existingLabel = existingPanel.Find("Label");
				_label = null != existingLabel ? existingLabel.GetComponent<TextMeshProUGUI>() : null;
				if (null != _label)
				{
					if (null != font && null == _label.font) _label.font = font;
					_label.textWrappingMode = TextWrappingModes.NoWrap;
				}
				if (null != _label) return;
			}

			_panel = new GameObject("Panel", typeof(RectTransform), typeof(Image));
			_panel.layer = gameObject.layer;
			RectTransform panelRect = _panel.GetComponent<RectTransform>();
			panelRect.SetParent(_root, false);
			// Bottom-center anchor and pivot put the 620x48 panel on the band's lower edge.
			panelRect.anchorMin = panelRect.anchorMax = new Vector2(0.5f, 0f);
			panelRect.pivot = new Vector2(0.5f, 0f);
			panelRect.anchoredPosition = Vector2.zero;
			panelRect.sizeDelta = new Vector2(PANEL_W, PANEL_H);

			Image panelBg = _panel.GetComponent<Image>();
			panelBg.color = new Color32(15, 20, 36, 150);
			panelBg.raycastTarget = false;

			var labelGo = new GameObject("Label", typeof(RectTransform));
			labelGo.layer = gameObject.layer;
			_label = labelGo.AddComponent<TextMeshProUGUI>();
			RectTransform labelRect = _label.rectTransform;
			labelRect.SetParent(panelRect, false);
			labelRect.anchorMin = new Vector2(0f, 0f);
			labelRect.anchorMax = new Vector2(1f, 1f);
			labelRect.offsetMin = new Vector2(12f, 4f);
			labelRect.offsetMax = new Vector2(-12f, -4f);

			if (null != font) _label.font = font;
			_label.fontSize = 24f;
			// Long lines shrink from 24 down to 15 instead of wrapping.
			_label.enableAutoSizing = true;
			_label.fontSizeMin = 15f;
			_label.fontSizeMax = 24f;
			_label.textWrappingMode = TextWrappingModes.NoWrap;
			_label.alignment = TextAlignmentOptions.Center;
			_label.color = Color.white;
			// Raycasts are off on panel and label so the tooltip never blocks the hover zone
			// beneath it.
			_label.raycastTarget = false;
		}

		// ============================================================
		// Hover state follows the same HoverZone as BattleHoverMainMenu.
		// ============================================================

		void Update()
		{
			// Pointer state must be current before visibility is decided, and content is refreshed
			// only while shown.
			syncPointerFromHoverZone();
			bool visible = computeVisible();
			if (visible != _visible) setVisible(visible);
			if (_visible) refreshContent();
		}

		void syncPointerFromHoverZone()
		{
			if (null == _hoverZone) bindHoverZone();
			if (null == _hoverZone) return;

			Camera eventCamera = null;
			// Overlay canvases need a null camera for the screen-point test; other modes use the
			// canvas's world camera.
			if (null != _hoverCanvas && _hoverCanvas.renderMode != RenderMode.ScreenSpaceOverlay)
				eventCamera = _hoverCanvas.worldCamera;

			bool pointerOver = _hoverZone.gameObject.activeInHierarchy
				&& RectTransformUtility.RectangleContainsScreenPoint(_hoverZone, Input.mousePosition, eventCamera);
			// Only changes are forwarded, so the HUD hears once per enter or exit.
			if (pointerOver == _pointerOver) return;
			BattleRandomBoxHud.NotifyBattleAreaHover(pointerOver);
			setPointerOver(pointerOver);
		}

		void bindHoverZone()
		{
			BattleHoverMainMenu hover = Object.FindFirstObjectByType<BattleHoverMainMenu>(FindObjectsInactive.Include);
			_hoverZone = null != hover ? hover.GetComponent<RectTransform>() : null;
			_hoverCanvas = null != _hoverZone ? _hoverZone.GetComponentInParent<Canvas>(true) : null;
		}

		void setPointerOver(bool on)
		{
			// A repeated state keeps its first timestamp, so NotifyHover and polling together do
			// not restart the delay.
			if (_pointerOver == on) return;
			_pointerOver = on;
			if (on) _enterTime = Time.unscaledTime;
			else _exitTime = Time.unscaledTime;
		}

		bool computeVisible()
		{
			if (null == SingletonObject<Battle>.Instance
				|| BattleContentsType.LEAGUE != SingletonObject<Battle>.Instance.BattleContentsType)
				return false;
			if (BattleQuickMenu.IsOpen) return false;

			if (null == _layout)
				_layout = Object.FindFirstObjectByType<BattlePopupLayoutController>(FindObjectsInactive.Include);
			if (null != _layout && _layout.IsAnyMainPopupOpen()) return false;

			// Example: enter at t=10.00; at 10.10 elapsed is 0.10 < 0.15, so hidden; at 10.15
			// shown. Exit at 12.00 keeps it shown until 12.20. A tooltip not yet shown stays
			// hidden after exit.
			if (_pointerOver)
				return _visible || (Time.unscaledTime - _enterTime) >= SHOW_DELAY;
			return _visible && (Time.unscaledTime - _exitTime) < HIDE_DELAY;
		}

		void setVisible(bool on)
		{
			_visible = on;
			if (null != _panel && _panel.activeSelf != on) _panel.SetActive(on);
			// Resetting the cache makes every reopen rebuild the text from current data.
			if (on) _cachedStage = -1; // 펼칠 때마다 현재 스테이지로 갱신
		}

		void refreshContent()
		{
			if (null == SingletonObject<Battle>.Instance || null == SingletonObject<DataGame>.Instance) return;
			ClientStoredData stored = SingletonObject<DataGame>.Instance.clientStoredData;
			if (null == stored || null == stored.ReservedIntValues || stored.ReservedIntValues.Length < 2) return;

			// Slot 0 holds the stage and slot 1 the difficulty; the stage is clamped, e.g. 0
			// becomes 1 and 55 becomes 40.
			int stage = Mathf.Clamp(stored.ReservedIntValues[0], 1, 40);
			int diff = LeagueStage.ClampReleasedDifficulty(stored.ReservedIntValues[1]);
			if (stage == _cachedStage && diff == _cachedDiff) return;

			_cachedStage = stage;
			_cachedDiff = diff;
			// 번호, 스테이지명, 난이도를 한 줄로 표시한다.
			_label.text = LeagueStage.GetDisplay(stage) + "  " + LeagueStage.GetStageName(stage)
				+ " · " + GameLogUI.L(DIFF_ALIAS[diff - 1]);
		}
	}
}
