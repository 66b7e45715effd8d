/*
 * Drives the main lobby and battle overlay canvas. Awake caches the required canvas components and
 * hides the object, and Init, which runs once, subscribes to static player and battle events, sets
 * up the desktop battle area and world UI, then activates the object. While active, Update polls
 * rating, gold and diamonds each frame and rewrites labels only when a value changes, spawns a
 * click effect and runs Popup.Process. Battle events hide or restore the top frames and pick
 * music, and stage start and finish fade a world mask. SetLowMode swaps cameras, canvases and
 * sound volumes.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using TMPro;
using DG.Tweening;
using TordeTec;
using GameStruct;

namespace TordeTec
{
	/// <summary>
	/// RequireComponent makes Unity add these three components, so the GetComponent calls in Awake
	/// always find them.
	/// </summary>
	[RequireComponent(typeof(Canvas), typeof(CanvasGroup), typeof(UnityEngine.UI.GraphicRaycaster))]
	public class CanvasMain : MonoBehaviour
	{
		/// <summary>
		/// Set true only at the end of Init; a second Init call returns early, which keeps
		/// listeners and event handlers from being added twice.
		/// </summary>
		protected bool initialized;

		protected Canvas canvas;
		protected CanvasGroup canvasGroup;
		protected UnityEngine.UI.GraphicRaycaster rayCaster;

		public Battle battle;

		// UI - Top Frame.
		public Camera lobbyCamera;

		public UIWorld uiWorld;
		public GameObject uiTopFrame;
		public GameObject uiMoneyFrame;
		public Image imageWorldMask;
		public TextMeshProUGUI textGold;
		public TextMeshProUGUI textDia;
		public Image badgeOfRank;
		public TextMeshProUGUI textName;
		public TextMeshProUGUI textRating;

		public TextMeshProUGUI textLevel;
		public TextMeshProUGUI textExp;
		public Slider sliderExp;
		public Button btnPartyInfo;
		public GameObject popupItemAcquisition;
		public GameObject popupCharacterInfo;
		public UIMainMenu uiMainMenu;
		public Camera lowmodeCam;
		public Canvas lowmodeCnv;
		public Canvas contentCnv;

		/// <summary>
		/// Last displayed values, starting at -1 so that nonnegative amounts differ on the first
		/// Update and all three labels get written once.
		/// </summary>
		private double prevGold = -1;
		private double prevDia = -1;
		private int prevRating = -1;

		/// <summary>
		/// Lets BattleChanged skip restarting stage track 1 when the same non-league mode repeats.
		/// </summary>
		private BattleContentsType prevContentsType;


		void Awake()
		{
			Input.multiTouchEnabled = false;

			initialized = false;

			canvas = GetComponent<Canvas>();
			canvasGroup = GetComponent<CanvasGroup>();
			rayCaster = GetComponent<UnityEngine.UI.GraphicRaycaster>();

			prevContentsType = BattleContentsType.NONE;

			// Awake hides the object, so Update cannot run before Init has wired the events and
			// activated it.
			gameObject.SetActive(false);
		}

		public void Init()
		{
			if (initialized) return;

			if (btnPartyInfo != null)
			{
				btnPartyInfo.onClick.AddListener(() => {
					popupCharacterInfo.SetActive(true);
					SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
				});
			}

			// These are static events, so from here on they hold references to this instance.
			Player.NicknameChangedEvent += updateUI;
			Player.LeagueChangedEvent += updateUI;

			Battle.BattleChangedEvent += BattleChanged;
			Battle.StageStartEvent += StartStage;
			Battle.StageFinishedEvent += FinishStage;

			Player.SpecialReleaseEvent += showConfirmPopupByText;

			Player.ItemAcquisitionEvent += showAcquiredItems;

			// A zero-duration fade sets the mask fully opaque at once, so the world stays covered
			// until StartStage fades it out.
			imageWorldMask.gameObject.SetActive(true);
			imageWorldMask.DOFade(1f, 0f);

			setupDesktopBattleArea();

			uiWorld.Init(battle);
			wireStrayPopupZoneFollowers();
			// StartCoroutine fails on an inactive GameObject, so the object must be activated
			// before the two coroutines below start.
			gameObject.SetActive(true);
			StartCoroutine(uiWorld.WireUiSoundFeedbackNextFrame());
			StartCoroutine(uiWorld.ShowShortcutHintOnFirstRunNextFrame());

			updateUI();
			initialized = true;
		}

		/// <summary>
		/// Adds a PopupZoneFollower to the "Popup" child of the roots named "HelpPopup" and
		/// "ChangeLanguage".
		/// </summary>
		private static void wireStrayPopupZoneFollowers()
		{
			attachZoneFollower("HelpPopup");
			attachZoneFollower("ChangeLanguage");
		}

		private static void attachZoneFollower(string rootName)
		{
			// The search includes inactive objects, and the sort mode is None, so when several
			// roots share a name, which one is handled first is not fixed.
			Transform[] transforms = FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None);
			foreach (var t in transforms)
			{
				if (t.name != rootName)
				{
					continue;
				}

				if (!t.gameObject.scene.IsValid())
				{
					continue;
				}

				RectTransform popUpContent = t.Find("Popup") as RectTransform;
				if (popUpContent == null)
				{
					continue;
				}

				// The component is added only if absent, so calling this again does not stack
				// duplicates.
				if (popUpContent.GetComponent<PopupZoneFollower>() == null)
				{
					popUpContent.gameObject.AddComponent<PopupZoneFollower>();
				}

				// Returns after the first matching root that has a "Popup" child; any later roots
				// with the same name are left as they are.
				return;
			}
		}

		/// <summary>
		/// Turns off drawing, raycasts and interaction without deactivating the object, so Update
		/// keeps running while the canvas is hidden.
		/// </summary>
		public void OnOff(bool enable)
		{
			canvas.enabled = enable;
			rayCaster.enabled = enable;
			canvasGroup.interactable = enable;
		}

		public virtual void RefreshContents() { }

		private void BattleChanged(BattleContentsType type)
		{
			Popup.SetCanvas();

			// These modes hide both frames until some other mode shows them again. LEAGUE plays
			// the BGM keyed by the enemy party id every time, while the other two play track 1
			// only on a change of mode: HUNTING_NORMAL twice in a row plays it once, and
			// LEAGUE_USER after HUNTING_NORMAL plays it again.
			if (type == BattleContentsType.LEAGUE || type == BattleContentsType.LEAGUE_USER || type == BattleContentsType.HUNTING_NORMAL)
			{
				uiTopFrame.SetActive(false);
				uiMoneyFrame.SetActive(false);

				if (type == BattleContentsType.LEAGUE)
					SingletonObject<SoundManager>.Instance.PlayStageBGM(SingletonObject<Battle>.Instance.EnemyPartyId);
				else {
					if (prevContentsType != type)
						SingletonObject<SoundManager>.Instance.PlayStageBGM(1);
				}
			}
			else if (type == BattleContentsType.HUNTING_BOSS || type == BattleContentsType.PROMOTION || type == BattleContentsType.RAID || type == BattleContentsType.TOWER || type == BattleContentsType.DUNGEON || type == BattleContentsType.DEFENSIVE_BATTLE || type == BattleContentsType.DIMENSION_PLUNDER || type == BattleContentsType.EVENT_DUNGEON || type == BattleContentsType.DEVILS_WORLD)
			{
				// Boss-like modes hide the frames and restore them after two seconds through
				// ShowTopFrame; modes matched by neither branch leave the frames as they are.
				uiTopFrame.SetActive(false);
				uiMoneyFrame.SetActive(false);

				StartCoroutine(ShowTopFrame());
			}

			// Recorded for every type, including ones neither branch handles.
			prevContentsType = type;
		}

		private void showReinforcementLevelLimitNotification()
		{
		}

		private void showConfirmPopupByText(string text, NotificationType type)
		{
			// The UI refresh happens even when the text is empty; an empty text then shows no
			// panel.
			updateUI();

			if (text.Length == 0)
				return;

			var confirmPanel = SingletonObject<ResourceManager>.Instance.GetResource<GameObject>("NotificationPanel");
			var canvas = GameObject.Find("Canvas Top");

			// The panel is created under this transform, then moved under "Canvas Top" with
			// worldPositionStays false, so it keeps its prefab-local layout there. The local
			// canvas shadows the field.
			var consumePanel = Instantiate(confirmPanel, transform);
			consumePanel.transform.SetParent(canvas.transform, false);
			consumePanel.GetComponent<ConfirmPanel>().SetData(text, type);
		}

		private void showConfirmPopup(string textAlias, NotificationType type)
		{
			// Resolves the alias to localized text before reusing the text-based popup.
			showConfirmPopupByText(SingletonObject<DataText>.Instance.GetText(textAlias), type);
		}

		private void showAcquiredItems(List<RewardData> rewards)
		{
			popupItemAcquisition.GetComponent<ItemAcquisitionPopup>().Show(rewards);
		}

		IEnumerator ShowTopFrame()
		{
			yield return new WaitForSeconds(2f);

			uiTopFrame.SetActive(true);
			uiMoneyFrame.SetActive(true);
		}

		private void StartStage()
		{
			// The mask fades out over 0.4 seconds at stage start and back to opaque over 0.8
			// seconds at stage finish.
			imageWorldMask.DOFade(0f, 0.4f);
		}

		private void FinishStage()
		{
			imageWorldMask.DOFade(1f, 0.8f);
		}

		/// <summary>
		/// 전투 영역을 별도 창으로 분리/배치(실제 드래그는 OS가 윈도우를 옮김).
		/// </summary>
		private void setupDesktopBattleArea()
		{
			// The first RawImage showing a RenderTexture is taken as the battle view. If none
			// exists, the method returns and the move handles, menu relay and mask setup are all
			// skipped.
			RawImage rawImage = null;
			foreach (var ri in FindObjectsByType<RawImage>(FindObjectsInactive.Include, FindObjectsSortMode.None))
			{
				if (ri.texture is RenderTexture)
				{
					rawImage = ri;
					break;
				}
			}

			if (rawImage == null)
				return;

			// Both the battle view and the hover main menu get a window move handle if they lack
			// one, with disableOnZoomed turned off.
			var handle = rawImage.GetComponent<Kirurobo.UniWindowMoveHandle>();
			if (handle == null)
				handle = rawImage.gameObject.AddComponent<Kirurobo.UniWindowMoveHandle>();
			handle.disableOnZoomed = false;

			var mainMenu = FindFirstObjectByType<BattleHoverMainMenu>(FindObjectsInactive.Include);
			if (mainMenu != null)
			{
				var mmHandle = mainMenu.GetComponent<Kirurobo.UniWindowMoveHandle>();
				if (mmHandle == null)
					mmHandle = mainMenu.gameObject.AddComponent<Kirurobo.UniWindowMoveHandle>();
				mmHandle.disableOnZoomed = false;
			}

			DesktopPrefs.ApplyWindowPosLock();

			var hoverMenu = FindFirstObjectByType<BattleHoverMainMenu>(FindObjectsInactive.Include);
			if (hoverMenu != null)
			{
				AttachQuickMenuRelay(hoverMenu.gameObject);
			}

			// The mask is reparented to stretch over the battle view only and drawn last, so it
			// sits on top. With raycastTarget off it does not take clicks meant for the view
			// beneath.
			if (imageWorldMask != null)
			{
				imageWorldMask.raycastTarget = false;
				var maskRt = imageWorldMask.rectTransform;
				maskRt.SetParent(rawImage.rectTransform, false);
				maskRt.anchorMin = Vector2.zero;
				maskRt.anchorMax = Vector2.one;
				maskRt.offsetMin = Vector2.zero;
				maskRt.offsetMax = Vector2.zero;
				maskRt.localScale = Vector3.one;
				imageWorldMask.transform.SetAsLastSibling();
			}
		}

		private static void AttachQuickMenuRelay(GameObject target)
		{
			var relay = target.GetComponent<PointerClickRelay>();
			if (relay == null)
				relay = target.AddComponent<PointerClickRelay>();

			// Assigning, not adding, replaces any earlier right-click handler, so repeat calls
			// leave a single handler.
			relay.onRightClick = () => BattleQuickMenu.ToggleAtMouse();
		}

		private void updateUI()
		{
			if (badgeOfRank != null)
			{
				// Sets the badge sprite from the current league's icon in the "UI_LeagueIcon"
				// atlas.
				GameStruct.LeagueData league = SingletonObject<DataGame>.Instance.CommonData.GetLeagueByDataId(
					SingletonObject<Player>.Instance.GetCurrentLeagueId());

				badgeOfRank.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas(
					"UI_LeagueIcon", league.IconImg);
			}

			if (textName != null)
				textName.text = SingletonObject<Player>.Instance.UserName;
		}

		void Update()
		{
			// prevRating changes only when a league is found, so a missing league makes this
			// branch retry every frame.
			int newRating = SingletonObject<Player>.Instance.Storage.RankingProp.Rating;
			if (prevRating != newRating)
			{
				GameStruct.LeagueData league = SingletonObject<DataGame>.Instance.CommonData.GetLeagueByDataId(
					SingletonObject<Player>.Instance.GetCurrentLeagueId());

				if (league != null)
				{
					badgeOfRank.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas(
					"UI_LeagueIcon", league.IconImg);
					// For example, league name Gold and rating 1200 give
					// "<color=#D4D4D4>[Gold]</color> 1200pt".
					textRating.text = string.Format("<color=#D4D4D4>[{0}]</color> {1}pt", SingletonObject<DataGame>.Instance.GetLeagueName(league.DataId), newRating);
					prevRating = newRating;
				}
			}

			// Displayed gold adds FieldKillGoldDisplayDelta to stored gold. At 100000000 or more
			// it uses ToDamageString, so 99999999 goes through ToMoneyString and 100000000 through
			// ToDamageString.
			double newGold = SingletonObject<Player>.Instance.UserProperty.Gold
				+ SingletonObject<Player>.Instance.FieldKillGoldDisplayDelta;
			if (prevGold != newGold)
			{
				prevGold = newGold;
				if (newGold >= 100000000)
					textGold.text = newGold.ToDamageString();
				else
					textGold.text = newGold.ToMoneyString();
			}

			if (prevDia != SingletonObject<Player>.Instance.UserProperty.Diamond)
			{
				prevDia = SingletonObject<Player>.Instance.UserProperty.Diamond;
				textDia.text = SingletonObject<Player>.Instance.UserProperty.Diamond.ToMoneyString();
			}
			
            // On any left press, the screen point is converted into this canvas's local space
            // using lobbyCamera, and a pooled balloon effect is spawned there.
            if (Input.GetMouseButtonDown(0))
            {
                Vector2 localPos;
                RectTransformUtility.ScreenPointToLocalPointInRectangle
                (
                    transform.GetComponent<RectTransform>(),
                    Input.mousePosition, lobbyCamera, out localPos);

                Vector3 position = new Vector3(localPos.x, localPos.y, 0);

                SingletonObject<DataGame>.Instance.CreateEffectFromObjectPool(gameObject, "UIEffect/BalloonPopExplosion", 1.05f, position, 1f);
            }

            Popup.Process();
		}

		/// <summary>
		/// Both branches reset play info. Low mode swaps to the low-mode camera and canvas, turns
		/// off the main canvas input and mutes BGM and stored SFX. Leaving it restores BGM from the
		/// stored BGMVolume but sets SFX to 1 whatever it was before.
		/// </summary>
		public void SetLowMode(bool onoff)
		{
			if (onoff)
			{
				SingletonObject<Player>.Instance.ResetPlayInfo();
				lobbyCamera.gameObject.SetActive(false);
				lowmodeCam.gameObject.SetActive(true);
				lowmodeCnv.gameObject.SetActive(true);
				contentCnv.gameObject.SetActive(false);

				OnOff(false);
				SingletonObject<SoundManager>.Instance.SetBGMVolume(0);
				SingletonObject<DataGame>.Instance.clientStoredData.SFXVolume = 0;
			}
			else
			{
				SingletonObject<Player>.Instance.ResetPlayInfo();
				lobbyCamera.gameObject.SetActive(true);
				lowmodeCam.gameObject.SetActive(false);
				lowmodeCnv.gameObject.SetActive(false);
				contentCnv.gameObject.SetActive(true);

				OnOff(true);
				SingletonObject<SoundManager>.Instance.SetBGMVolume(SingletonObject<DataGame>.Instance.clientStoredData.BGMVolume);
				SingletonObject<DataGame>.Instance.clientStoredData.SFXVolume = 1;
			}
		}
	}
}
