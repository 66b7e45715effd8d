/*
 * Manages the battle scene's main popups as two mutually exclusive groups, sets tab highlights
 * from which popups are active, and closes a status popup when a small popup closes. Every open
 * and close goes through the private SetActive helper, which ignores null or unchanged objects and
 * closes the status popup when the hero or inventory popup is hidden. Most public operations then
 * call RefreshTabs so the highlights match. Opening a small popup closes the other small one and
 * every large one, while opening a large popup leaves small popups alone and raises it to the top.
 * Menu input and league results are ignored while PopupManager.IsLeagueUiLocked is set.
 */
namespace TordeTec {
	using System;
	using UnityEngine;

	// 메인 전투씬 팝업 레이아웃 제어.
	// - 소형 팝업(히어로/인벤토리)은 상호배타
	// - 대형 팝업(성장/월드/콘텐츠/랭킹)은 별도 레이어·상호배타
	public class BattlePopupLayoutController : MonoBehaviour {
		/// <summary>
		/// Starts as DRUMMER and changes only through SetSelectedClass, which ignores values
		/// outside the enum range DRUMMER to VOCALIST.
		/// </summary>
		public GameStruct.CreatureType SelectedClass { get; private set; } = GameStruct.CreatureType.DRUMMER;

		[Header("소형 팝업 (상호배타) — 각자 화면 중앙 정렬")]
		[SerializeField]
		GameObject heroPopup;
		[SerializeField]
		GameObject inventoryPopup;

		[Header("대형 팝업 (상호배타) — 소형 위 레이어")]
		[SerializeField]
		GameObject growthPopup;
		[SerializeField]
		GameObject worldPopup;
		[SerializeField]
		GameObject contentPopup;
		[SerializeField]
		GameObject rankingPopup;

		/// <summary>
		/// RefreshTabs fills slots 0 to 5 in the order hero, inventory, growth, world, content,
		/// ranking; slots that are missing or null are skipped.
		/// </summary>
		[Header("탭 하이라이트(선택) — 인덱스 = UIMainMenu.MenuType(HERO/INVENTORY/GROWTH/WORLD)")]
		[SerializeField]
		GameObject[] tabSelected;

		[Header("StatusPopup — 히어로/인벤토리 닫힐 때 함께 닫음 (비우면 자동 탐색)")]
		[SerializeField]
		StatusPopup statusPopup;

		[Header("최상단 기능바(게임종료/설정/우편) — 소형 팝업(히어로/인벤) 열렸을 때만 표시")]
		[SerializeField]
		GameObject topFunctionBar;

		public void SetSelectedClass(GameStruct.CreatureType type) {
			if (type >= GameStruct.CreatureType.DRUMMER && type <= GameStruct.CreatureType.VOCALIST) {
				SelectedClass = type;
			}
		}

		/// <summary>
		/// Opens the content popup exclusively only if it is not already active, then hands the
		/// result to its ContentHubPopup if it has one; an already-open popup is not raised again.
		/// </summary>
		public void ShowLeagueResult(string result, bool rematch, DateTime? day) {
			if (PopupManager.IsLeagueUiLocked) return;
			var pop = contentPopup;
			if (null == pop) return;
			if (!pop.activeSelf) OpenLargeExclusive(pop);
			var hub = pop.GetComponent<ContentHubPopup>();
			if (null != hub) hub.ShowResult(result, rematch, day);
		}

		/// <summary>
		/// Hides all six popups no matter how the scene was saved; hiding an active hero or
		/// inventory popup here also closes the status popup.
		/// </summary>
		void Awake() {
			SetActive(heroPopup, false);
			SetActive(inventoryPopup, false);
			SetActive(growthPopup, false);
			SetActive(worldPopup, false);
			SetActive(contentPopup, false);
			SetActive(rankingPopup, false);
			RefreshTabs();
		}

		// UIMainMenu 버튼 콜백 단일 진입
		public void OnMenuButton(UIMainMenu.MenuType type) {
			if (PopupManager.IsLeagueUiLocked) return;
			switch (type) {
			case UIMainMenu.MenuType.HERO:
				OnSmallButton(heroPopup, inventoryPopup);
				break;
			case UIMainMenu.MenuType.INVENTORY:
				// Only the inventory is blocked during automation, with a notification; the hero
				// popup still opens.
				if (AutomationMode.IsOn || AutomationPopup.IsOpen) {
					Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_AUTOMATION_INVENTORY_LOCKED"), 0f, false);
					return;
				}
				OnSmallButton(inventoryPopup, heroPopup);
				break;
			case UIMainMenu.MenuType.GROWTH:
				OpenLargeExclusive(growthPopup);
				break;
			case UIMainMenu.MenuType.WORLD:
				OpenLargeExclusive(worldPopup);
				break;
			case UIMainMenu.MenuType.CONTENT:
				OpenLargeExclusive(contentPopup);
				break;
			case UIMainMenu.MenuType.RANKING:
				OpenLargeExclusive(rankingPopup);
				break;
			}
		}

		/// <summary>
		/// keepLarge must be read before CloseLarge runs: with growth open and hero closed, growth
		/// closes and hero opens; with hero already open and nothing large, hero toggles shut; with
		/// hero and a large popup both open, hero stays open.
		/// </summary>
		void OnSmallButton(GameObject target, GameObject other) {
			if (null == target) return;
			// 큰 팝업이 열려 있었으면 큰 건 닫고 소형은 무조건 연다, 아니면 소형만 토글
			bool keepLarge = IsLargeOpen();
			SetActive(other, false);
			CloseLarge();
			bool toOpen = keepLarge || !target.activeSelf;
			SetActive(target, toOpen);
			RefreshTabs();
		}

		/// <summary>
		/// Passing null, or an object that is not one of the four, closes every large popup and
		/// opens none.
		/// </summary>
		void OpenLargeExclusive(GameObject popup) {
			SetActive(growthPopup, popup == growthPopup);
			SetActive(worldPopup, popup == worldPopup);
			SetActive(contentPopup, popup == contentPopup);
			SetActive(rankingPopup, popup == rankingPopup);
			// 대형 팝업은 형제 순서 최상단으로 — Canvas는 형제 순서로 그리므로 소형 팝업 위에 그려짐
			if (null != popup && popup.activeSelf) {
				popup.transform.SetAsLastSibling();
			}
			RefreshTabs();
		}

		// 열려 있는 소형 팝업 Rect (없으면 null)
		public RectTransform GetOpenSmallPopupRect() {
			if (null != heroPopup && heroPopup.activeSelf) return heroPopup.transform as RectTransform;
			if (null != inventoryPopup && inventoryPopup.activeSelf) return inventoryPopup.transform as RectTransform;
			return null;
		}

		// 인벤토리 팝업 Rect — 열림 여부와 무관
		public RectTransform GetSmallPopupAnchorRect() {
			if (null != inventoryPopup) return inventoryPopup.transform as RectTransform;
			return null;
		}

		// 소형/대형 팝업 닫기 (✕ 버튼)
		public void CloseHero() { SetActive(heroPopup, false); RefreshTabs(); }
		public void CloseInventory() { SetActive(inventoryPopup, false); RefreshTabs(); }
		public void CloseGrowth() { SetActive(growthPopup, false); RefreshTabs(); }
		public void CloseWorld() { SetActive(worldPopup, false); RefreshTabs(); }
		public void CloseContent() { SetActive(contentPopup, false); RefreshTabs(); }
		public void CloseRanking() { SetActive(rankingPopup, false); RefreshTabs(); }

		public void CloseAllMainPopups() {
			SetActive(heroPopup, false);
			SetActive(inventoryPopup, false);
			SetActive(growthPopup, false);
			SetActive(worldPopup, false);
			SetActive(contentPopup, false);
			SetActive(rankingPopup, false);
			RefreshTabs();
		}

		/// <summary>
		/// Does not refresh tabs, so its caller must call RefreshTabs afterward.
		/// </summary>
		void CloseLarge() {
			SetActive(growthPopup, false);
			SetActive(worldPopup, false);
			SetActive(contentPopup, false);
			SetActive(rankingPopup, false);
		}

		bool IsLargeOpen() {
			return (null != growthPopup && growthPopup.activeSelf)
				|| (null != worldPopup && worldPopup.activeSelf)
				|| (null != contentPopup && contentPopup.activeSelf)
				|| (null != rankingPopup && rankingPopup.activeSelf);
		}

		public bool IsSmallPopupOpen() {
			return (null != heroPopup && heroPopup.activeSelf)
				|| (null != inventoryPopup && inventoryPopup.activeSelf);
		}

		public bool IsAnyMainPopupOpen() {
			return IsSmallPopupOpen() || IsLargeOpen();
		}

		public bool IsMenuOpen(UIMainMenu.MenuType type) {
			switch (type) {
			case UIMainMenu.MenuType.HERO: return null != heroPopup && heroPopup.activeSelf;
			case UIMainMenu.MenuType.INVENTORY: return null != inventoryPopup && inventoryPopup.activeSelf;
			case UIMainMenu.MenuType.GROWTH: return null != growthPopup && growthPopup.activeSelf;
			case UIMainMenu.MenuType.WORLD: return null != worldPopup && worldPopup.activeSelf;
			case UIMainMenu.MenuType.CONTENT: return null != contentPopup && contentPopup.activeSelf;
			case UIMainMenu.MenuType.RANKING: return null != rankingPopup && rankingPopup.activeSelf;
			default: return false;
			}
		}

		void RefreshTabs() {
			// 최상단 기능바는 항상 숨김
			if (null != topFunctionBar) topFunctionBar.SetActive(false);
			if (null == tabSelected) return;
			SetTab(0, heroPopup);
			SetTab(1, inventoryPopup);
			SetTab(2, growthPopup);
			SetTab(3, worldPopup);
			SetTab(4, contentPopup);
			SetTab(5, rankingPopup);
		}

		void SetTab(int idx, GameObject popup) {
			if (null == tabSelected || idx < 0 || idx >= tabSelected.Length) return;
			if (null == tabSelected[idx]) return;
			tabSelected[idx].SetActive(null != popup && popup.activeSelf);
		}

		/// <summary>
		/// Only an actual change from active to inactive on the hero or inventory popup closes the
		/// status popup.
		/// </summary>
		void SetActive(GameObject go, bool active) {
			if (null == go || go.activeSelf == active) return;
			go.SetActive(active);
			if (!active) {
				if (go == heroPopup || go == inventoryPopup) CloseStatusPopup();
			}
		}

		void CloseStatusPopup() {
			// Searches once, including inactive objects, and caches the result in the serialized
			// field for later calls.
			if (null == statusPopup) statusPopup = FindFirstObjectByType<StatusPopup>(FindObjectsInactive.Include);
			if (null != statusPopup && statusPopup.gameObject.activeSelf) statusPopup.gameObject.SetActive(false);
		}
	}
}
