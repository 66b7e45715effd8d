/*
 * Drives a market storage window that opens beside the inventory window, with a sell tab of slots
 * offered for trade and a receive tab of bought assets and settlements waiting to be collected. A
 * single static instance is found or built on the first Open, and RenderGrid rebuilds everything
 * on screen from the last server snapshot in _view, which Refresh fetches asynchronously through
 * the Player singleton. A deposit starts as a local pending cell from a drag-drop and is uploaded
 * only after its V chip is pressed. Withdrawals go through the X button on each cell, with a
 * confirmation step for bought gear. A shared _busy flag lets only one request run at a time, and
 * Update ticks the cooldown and unlock countdowns once per second, fetching again when a lock
 * expires.
 */
using System;
using System.Collections.Generic;
using TMPro;
using DG.Tweening;
using GameStruct;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    /// <summary>
    /// 자판기 보관함(Vessel) UI.
    /// 인벤토리 창 오른쪽에 인접해 뜨는 창.
    /// 판매 탭(0): 인벤에서 옮겨 마켓에 올리는 슬롯 / 수령 탭(1): 구매한 자산 수령 전용.
    /// </summary>
    public class TradeVesselPopup : MonoBehaviour
    {
        /// <summary>
        /// Single shared window. Open reuses an existing scene object or creates one, and the
        /// static entry points do nothing while it is null or hidden.
        /// </summary>
        private static TradeVesselPopup _instance;
        private TMP_FontAsset _font;
        private RectTransform _panel, _body, _grid;
        private TextMeshProUGUI _title, _slotsHeader, _guide, _emptyHint;
        private GameObject _accessMask;
        private TextMeshProUGUI _accessMessage;
        private static readonly Color BgColor = new Color(0.090f, 0.090f, 0.120f, 0.98f);
        private static readonly Color BorderColor = new Color(0.22f, 0.32f, 0.45f, 1f);
        private static readonly Color EmptySlotColor = new Color(0.12f, 0.13f, 0.17f, 1f);
        private static readonly Color HintColor = new Color(0.62f, 0.68f, 0.78f, 1f);
        private static readonly Color TabOnColor = Color.white, TabOffColor = new Color(0.62f, 0.62f, 0.64f, 1f);
        private static readonly Color XColor = new Color(0.62f, 0.20f, 0.20f, 1f);
        /// <summary>
        /// Grade frame sprite names, indexed by grade tier minus one, so tiers 1 to 8 map to
        /// entries 0 to 7. The first entry also serves as the plain frame for empty, locked and
        /// pending cells.
        /// </summary>
        private static readonly string[] GradeFrame = { "ItemFrame03_Gray", "ItemFrame03_Green", "ItemFrame03_Blue", "ItemFrame03_Orange", "ItemFrame03_Red", "ItemFrame03_Purple", "ItemFrame03_Yellow", "ItemFrame03_Hologram" };
        /// <summary>
        /// Fallback window size, used when no inventory window is found and when the frame is first
        /// laid out.
        /// </summary>
        private const float W = 640f, H = 900f;
        /// <summary>
        /// Horizontal shift from the inventory window's anchored position. With a 640-wide
        /// inventory and a centred pivot, the centres are 680 apart and the windows are separated
        /// by a 40-pixel gap.
        /// </summary>
        private const float SIDE_OFFSET = 680f;
        private const int GRID_COLS = 5;
        /// <summary>
        /// Grid cell edge in pixels. Five columns of 104 with 12 spacing and 10 padding on each
        /// side take 588 pixels, which fits inside the 600-wide body.
        /// </summary>
        private const float CELL = 104f;
        private Button _tabSell, _tabReceived;

        private VesselViewDto _view;       // 마지막 스냅샷 (팔 슬롯 + 받은 자산)
        private int _tab;                  // 0 = 팔 슬롯(기본), 1 = 받은 자산
        private bool _sellRestricted;      // 판매 제한
        private bool _fullRestricted;      // 전체 제한 — 판매/회수 전부 거절
        private bool _busy;                // 요청 진행 중
        private bool _lastFetchFailed;     // 마지막 스냅샷 요청 실패
        /// <summary>
        /// Open binding confirmation for a bought-gear withdraw. OnDisable destroys it if the
        /// window closes first.
        /// </summary>
        private GameObject _withdrawConfirm;
        /// <summary>
        /// True while a snapshot fetch is outstanding. Refresh refuses to start another until the
        /// callback clears it.
        /// </summary>
        private bool _refreshInFlight;
        /// <summary>
        /// Identity of an asset whose withdrawal was rejected as not owned. It is kept so the next
        /// snapshot can tell whether the asset is still listed, even under a different id.
        /// </summary>
        private sealed class OwnershipCheckTarget
        {
            public string SteamAssetId;
            public int AssetKind;
            public long GearInstanceId;
            public int ItemType;
            public int ItemId;
            public bool IsPurchased;
        }
        /// <summary>
        /// Set while an ownership check waits for a snapshot. While it is set, the fetch callback
        /// reports the result to the user.
        /// </summary>
        private OwnershipCheckTarget _ownershipCheck;
        /// <summary>
        /// Set when an ownership check starts while a fetch is already in flight. That fetch's
        /// answer predates the rejection, so the callback fetches once more instead of trusting it.
        /// </summary>
        private bool _ownershipCheckNeedsFreshFetch;
        /// <summary>
        /// Server time from the last snapshot, paired with the local realtime it arrived at.
        /// CurrentServerUtc extrapolates from this pair so countdowns do not depend on the local
        /// clock.
        /// </summary>
        private bool _hasServerClock;
        private DateTime _serverUtcAtReceipt;
        private double _serverRealtimeAtReceipt;
        /// <summary>
        /// Minimum wait between unlock-triggered fetches. Without it, a lock the server still
        /// reports after its expiry would cause a fetch every second.
        /// </summary>
        private const double UNLOCK_REFRESH_BACKOFF_SECONDS = 30d;
        /// <summary>
        /// Next allowed unlock refresh per free slot number. RefreshCooldownVisuals reads only
        /// indices 1 to 4, so index 0 is never used.
        /// </summary>
        private readonly double[] _nextFreeSlotRefreshRealtime = new double[5];
        /// <summary>
        /// Single backoff deadline shared by all lease-locked slots.
        /// </summary>
        private double _nextLeaseRefreshRealtime;
        /// <summary>
        /// A drop waiting for its V or X chip. Gear carries an instance id; materials carry type,
        /// id and bag slot. confirmed turns true once the upload is requested and stays until the
        /// next fetch callback discards the drop.
        /// </summary>
        private sealed class PendingDeposit
        {
            public bool isGear; public long gearInstanceId;
            public ItemType itemType; public int itemId; public int bagSlot;
            public bool confirmed; // 확인 버튼을 누른 후 업로드 중
        }
        private PendingDeposit _pending;   // 예약 적재(V=확인 업로드 / X=취소)
        /// <summary>
        /// Gear needs a grade index of at least 4 to be deposited; below that, DepositBlockAlias
        /// returns the grade error.
        /// </summary>
        private const int MIN_GEAR_TRADE_GRADE_IDX = 4;
        /// <summary>
        /// Per-cell state kept after rendering. RefreshCooldownVisuals walks these entries to
        /// update countdown strips and X colours, and OnClickX reads the asset id and cooldown from
        /// them.
        /// </summary>
        private sealed class Cell
        {
            public GameObject cdStrip;
            public TextMeshProUGUI cdLabel;
            public GameObject xBtn; public Button xButton; public Image xImage;
            public System.DateTime? cooldownUntil;
            public string assetId;
            public bool isFreeSlotLock;            // 무료 슬롯 잠금 — 풀리면 새로고침
            public int freeSlotNumber;             // 잠금 슬롯 번호(1/2)
            public bool isLeaseLock;              // 임대 잠금
        }
        /// <summary>
        /// Rebuilt on every RenderGrid. Only asset cells and locked slots are added, so pending,
        /// settlement and bundle cells get no countdown.
        /// </summary>
        private readonly List<Cell> _cells = new List<Cell>();
        /// <summary>
        /// Unscaled time at which the next once-per-second countdown pass may run.
        /// </summary>
        private float _nextCooldownVisualRefresh;
        /// <summary>
        /// Guards BuildFrame so a reused scene object is wired only once.
        /// </summary>
        private bool _frameBuilt;
        /// <summary>
        /// Finds the inventory window first so this window can sit beside it. It then looks for an
        /// existing vessel window in the scene, including inactive ones, before building a new one
        /// under the inventory's parent or the top canvas. After closing the cube popup and showing
        /// the window, SetTab(0) renders at once from the previous snapshot and Refresh fetches a
        /// new one.
        /// </summary>
        public static void Open()
        {
            var inv = UnityEngine.Object.FindFirstObjectByType<InventoryPopup>(FindObjectsInactive.Include);
            if (_instance == null)
            {
                _instance = UnityEngine.Object.FindFirstObjectByType<TradeVesselPopup>(FindObjectsInactive.Include);
                if (_instance != null) _instance.BuildFrame();
            }
            if (_instance == null)
            {
                Transform parent = inv != null ? inv.transform.parent : null;
                if (parent == null) { var c = FindTopCanvas(); if (c != null) parent = c.transform; }
                // Without a parent there is nowhere to attach the window, so the call ends with a
                // notification and _instance stays null.
                if (parent == null) { Popup.Notification("팝업 부모를 찾을 수 없습니다.", 0f); return; }
                var go = new GameObject("TradeVesselPopup", typeof(RectTransform));
                go.transform.SetParent(parent, false);
                _instance = go.AddComponent<TradeVesselPopup>();
                _instance.BuildFrame();
            }
            CubePopup.CloseIfOpen();
            _instance.PositionBesideInventory(inv);          // 인벤토리 오른쪽에 인접 배치
            _instance.gameObject.SetActive(true);
            // Being the last sibling draws this window above the others under the same parent.
            _instance.transform.SetAsLastSibling();
            _instance.SetTab(0);
            _instance.Refresh();
            UISoundFeedback.NotifyPopupOpened(_instance.transform);
        }
        public static void Toggle()
        {
            if (IsOpen) CloseIfOpen();
            else Open();
        }
        public static bool IsOpen => _instance != null && _instance.gameObject.activeSelf;
        /// <summary>
        /// The tooltip lives outside this object, so it is hidden first; otherwise it would stay on
        /// screen after the window hides.
        /// </summary>
        public static void CloseIfOpen()
        {
            if (_instance != null) { HideTip(); _instance.gameObject.SetActive(false); }
        }
        /// <summary>
        /// Called from outside when a trade restriction becomes known, so the sell tab blocks at
        /// once without waiting for a snapshot. The pending drop is discarded, and the next
        /// successful fetch replaces the flag with the server's value.
        /// </summary>
        public static void NotifyTradeRestriction()
        {
            if (_instance == null) return;
            _instance._sellRestricted = true;
            _instance._pending = null;
            if (_instance.gameObject.activeSelf) _instance.RenderGrid();
        }

        /// <summary>
        /// Copies the inventory window's anchors, pivot and size so both windows follow the same
        /// layout rules, then shifts right by SIDE_OFFSET. Without an inventory window, the window
        /// gets centre anchors, the default size and the same offset.
        /// </summary>
        private void PositionBesideInventory(InventoryPopup inv)
        {
            var mine = (RectTransform)transform;
            if (inv != null)
            {
                var src = (RectTransform)inv.transform;
                mine.anchorMin = src.anchorMin;
                mine.anchorMax = src.anchorMax;
                mine.pivot = src.pivot;
                mine.sizeDelta = src.sizeDelta;
                mine.anchoredPosition = src.anchoredPosition + new Vector2(SIDE_OFFSET, 0f);
            }
            else
            {
                mine.anchoredPosition = new Vector2(SIDE_OFFSET, 0f);
                mine.sizeDelta = new Vector2(W, H);
                mine.pivot = mine.anchorMin = mine.anchorMax = new Vector2(0.5f, 0.5f);
            }
        }
        /// <summary>
        /// Uploads a gear item once access, the busy flag and free space all pass. _busy stays set
        /// until the callback runs OnActionDone, which fetches a new snapshot whatever the result.
        /// </summary>
        public static void RequestDepositGear(long instanceId)
        {
            // Does nothing unless the window is open, so no deposit can start from a hidden
            // window.
            if (!IsOpen || SingletonObject<Player>.Instance == null) return;
            if (!_instance.EnsureSellAccess()) return;
            if (_instance._busy) { Popup.Notification(Text("TEXT_VESSEL_BUSY"), 0f); return; }
            if (_instance.VesselFull()) { Popup.Notification(Text("TEXT_MARKET_ERR_FULL"), 0f); return; }
            _instance._busy = true;
            // The callback goes through _instance, so it acts on whatever window is current when
            // the answer returns.
            SingletonObject<Player>.Instance.MarketDepositGear(instanceId, ok => _instance.OnActionDone());
        }
        /// <summary>
        /// A material deposit always sends exactly one trade bundle taken from bag container 0.
        /// </summary>
        public static void RequestDepositItem(ItemType type, int itemId, int bagSlot)
        {
            if (!IsOpen || SingletonObject<Player>.Instance == null) return;
            if (!_instance.EnsureSellAccess()) return;
            if (_instance._busy) { Popup.Notification(Text("TEXT_VESSEL_BUSY"), 0f); return; }
            if (_instance.VesselFull()) { Popup.Notification(Text("TEXT_MARKET_ERR_FULL"), 0f); return; }
            // A negative bag slot skips the lock check, but then counts as zero units and fails
            // the full-stack test below.
            if (bagSlot >= 0 && SingletonObject<Player>.Instance.IsItemCellLocked(0, bagSlot))
            { Popup.Notification(Text("TEXT_ITEM_STACK_LOCKED"), 0f); return; }
            long unitsAvailable = bagSlot >= 0 ? SingletonObject<Player>.Instance.GetCellUnitsAt(0, bagSlot) : 0L;
            // The stack must hold at least one full bundle. For example, with a bundle size of 100
            // and 80 units in the slot, the deposit is refused.
            if (unitsAvailable < CoinChestRules.TradeBundleSize(type, itemId))
            { Popup.Notification(Text("TEXT_VESSEL_NEED_FULLSTACK"), 0f); return; }
            _instance._busy = true;
            SingletonObject<Player>.Instance.MarketDepositMaterial(type, itemId, CoinChestRules.TradeBundleSize(type, itemId), ok => _instance.OnActionDone());
        }
        /// <summary>
        /// Sends a withdraw for one asset id. A MARKET_ASSET_NOT_OWNED failure keeps _busy set and
        /// starts an ownership check, which fetches the vessel and tells the user whether the asset
        /// is still listed. Any other outcome clears _busy and refreshes.
        /// </summary>
        private void RequestWithdraw(OwnershipCheckTarget target)
        {
            if (SingletonObject<Player>.Instance == null || target == null || string.IsNullOrEmpty(target.SteamAssetId)) return;
            if (!EnsureWithdrawAccess()) return;
            if (_busy) { Popup.Notification(Text("TEXT_VESSEL_BUSY"), 0f); return; }
            _busy = true;
            SingletonObject<Player>.Instance.MarketWithdrawDetailed(target.SteamAssetId, (ok, errorCode) =>
            {
                // Destroyed Unity objects compare equal to null, so a callback that arrives after
                // the window is destroyed does nothing.
                if (this == null) return;
                if (!ok && string.Equals(errorCode, "MARKET_ASSET_NOT_OWNED", StringComparison.Ordinal))
                    BeginOwnershipStatusRefresh(target);
                else OnActionDone();
            });
        }
        /// <summary>
        /// Bought gear is withdrawn only after the user accepts the binding notice. Only one
        /// confirmation can be open at a time, tracked by _withdrawConfirm.
        /// </summary>
        private void ConfirmPurchasedGearWithdraw(OwnershipCheckTarget target)
        {
            if (!EnsureWithdrawAccess()) return;
            if (_busy) { Popup.Notification(Text("TEXT_VESSEL_BUSY"), 0f); return; }
            // A second click while the dialog is open is ignored.
            if (_withdrawConfirm != null) return;
            HideTip(); // 툴팁이 확인 팝업 뒤에 남지 않도록
            _withdrawConfirm = ShowBindingNotice(Text("TEXT_VESSEL_TAB_RECEIVED"), Text("TEXT_VESSEL_PURCHASE_BIND_NOTICE") + "\n\n" + Text("TEXT_VESSEL_RECEIVE_CONFIRM"), () =>
            {
                _withdrawConfirm = null;
                // If the window was closed or destroyed while the dialog was up, no withdraw is
                // sent.
                if (this != null && gameObject.activeInHierarchy) RequestWithdraw(target);
            });
        }
        /// <summary>
        /// Wraps the shared OK/Cancel popup. It adds a PopupZoneFollower to the BG child when
        /// missing and lets the body text shrink from 28 to 18 points to fit. Returns the popup
        /// object, or null when none was created.
        /// </summary>
        private static GameObject ShowBindingNotice(string title, string body, Action onConfirm)
        {
            var confirm = Popup.ShowOKCancel(new Vector2(W, 430f), title, body, TMPro.TextAlignmentOptions.Center, onConfirm, () => { });
            if (confirm == null) return null;
            var bg = confirm.transform.Find("BG") as RectTransform;
            if (bg != null && bg.GetComponent<PopupZoneFollower>() == null) bg.gameObject.AddComponent<PopupZoneFollower>();
            var text = confirm.transform.Find("BG/Content")?.GetComponent<TextMeshProUGUI>();
            if (text != null) { text.enableAutoSizing = true; text.fontSize = text.fontSizeMax = 28f; text.fontSizeMin = 18f; text.margin = new Vector4(16f, 4f, 16f, 4f); }
            return confirm;
        }
        /// <summary>
        /// Common end of deposit and withdraw requests. It clears _busy and fetches again only
        /// while the window is visible, since OnDisable has already reset the state otherwise.
        /// </summary>
        private void OnActionDone()
        {
            _busy = false;
            if (gameObject.activeSelf) Refresh();
        }
        /// <summary>
        /// Starts or queues the fetch for an ownership check, keeping _busy set so no other request
        /// runs until the answer is shown. If a fetch is in flight, its result was taken before the
        /// rejection, so a fresh fetch is requested when it lands. If no fetch can start, the check
        /// ends at once with the failure message.
        /// </summary>
        private void BeginOwnershipStatusRefresh(OwnershipCheckTarget target)
        {
            if (!gameObject.activeSelf) { _busy = false; return; }
            _ownershipCheck = target;
            _busy = true;
            if (_refreshInFlight) { _ownershipCheckNeedsFreshFetch = true; return; }
            _ownershipCheckNeedsFreshFetch = false;
            if (!Refresh(true)) CompleteOwnershipStatusRefresh(null);
        }
        private static OwnershipCheckTarget OwnershipTargetFromAsset(VesselAssetDto dto)
        {
            return new OwnershipCheckTarget
            {
                SteamAssetId = dto.SteamAssetId, AssetKind = dto.AssetKind, GearInstanceId = dto.GearInstanceId,
                ItemType = dto.ItemType, ItemId = dto.ItemId, IsPurchased = dto.IsPurchased
            };
        }
        /// <summary>
        /// Matches first by asset id. Failing that, gear (kind 1) matches by a nonzero instance id,
        /// and materials (kind 2) by type, id and bought flag, so an asset relisted under a new id
        /// still counts as present. Any other kind, or a null list, counts as absent.
        /// </summary>
        private static bool OwnershipTargetStillPresent(OwnershipCheckTarget target, List<VesselAssetDto> assets)
        {
            if (assets == null) return false;
            if (assets.Exists(a => a != null && a.SteamAssetId == target.SteamAssetId)) return true;
            if (target.AssetKind == 1)
                return target.GearInstanceId != 0 && assets.Exists(a => a != null && a.AssetKind == 1 && a.GearInstanceId == target.GearInstanceId);
            if (target.AssetKind == 2)
                return assets.Exists(a => a != null && a.AssetKind == 2 && a.ItemType == target.ItemType && a.ItemId == target.ItemId && a.IsPurchased == target.IsPurchased);
            return false;
        }
        /// <summary>
        /// Ends the ownership check by clearing all of its state and _busy before any early return.
        /// It then shows the refresh failure when the snapshot is null, otherwise a message saying
        /// whether the asset is still present.
        /// </summary>
        private void CompleteOwnershipStatusRefresh(VesselViewDto view)
        {
            var target = _ownershipCheck; _ownershipCheck = null; _ownershipCheckNeedsFreshFetch = false; _busy = false;
            if (!gameObject.activeSelf || target == null || string.IsNullOrEmpty(target.SteamAssetId)) return;
            if (view == null) { Popup.Notification(Text("TEXT_VESSEL_ASSET_REFRESH_FAILED"), 0f); return; }
            Popup.Notification(Text(OwnershipTargetStillPresent(target, view.Assets) ? "TEXT_VESSEL_ASSET_MARKET_CHECK" : "TEXT_VESSEL_ASSET_REMOVED"), 0f);
        }

        /// <summary>
        /// Closing discards every transient request state, including an open withdraw confirmation,
        /// so reopening starts clean. A request already sent still runs its callback, which checks
        /// activeSelf before acting.
        /// </summary>
        private void OnDisable()
        {
            _busy = false;
            _pending = null;
            _ownershipCheck = null; _ownershipCheckNeedsFreshFetch = false;
            if (_withdrawConfirm != null) Destroy(_withdrawConfirm);
            _withdrawConfirm = null;
            HideTip();
        }
        /// <summary>
        /// Returns true only when a fetch was started. When the market is off or there is no
        /// authenticated session, it clears the snapshot and restriction flags, renders the grid
        /// empty so the access mask can show the reason, and returns false.
        /// </summary>
        private bool Refresh(bool suppressFetchErrorToast = false)
        {
            // A fetch already in flight is not duplicated; callers that need a fresh answer handle
            // the false return.
            if (_refreshInFlight || SingletonObject<Player>.Instance == null) return false;
            if (!ApiConfig.MarketEnabled || !HasOnlineMarketSession())
            {
                _view = null; _lastFetchFailed = false; _sellRestricted = _fullRestricted = false;
                RenderGrid();
                return false;
            }
            _refreshInFlight = true;
            SingletonObject<Player>.Instance.MarketFetchVessel(view =>
            {
                if (this == null) return;
                _refreshInFlight = false;
                // _refreshInFlight is cleared before this check, so a window reopened later can
                // still fetch even if this answer is ignored.
                if (!gameObject.activeSelf) return;
                // A null snapshot keeps the previous _view on screen and only adds the fetch
                // failure note to the header.
                _lastFetchFailed = view == null;
                if (view != null)
                {
                    _view = view;
                    _sellRestricted = view.SellRestricted;
                    _fullRestricted = view.FullRestricted;
                    MarketRestrictionHud.SetRestricted(_sellRestricted || _fullRestricted);
                    CaptureServerClock(view.ServerUtcNow);
                }
                // A confirmed drop has been sent, so the snapshot now shows it as stored, pending
                // or absent. Keeping the local cell would show it twice. This runs whether or not
                // the fetch succeeded.
                if (_pending != null && _pending.confirmed) _pending = null;
                RenderGrid();
                // Chained fetch for an ownership check that began mid-fetch. Its error toast is
                // suppressed because CompleteOwnershipStatusRefresh reports failure itself.
                if (_ownershipCheckNeedsFreshFetch)
                {
                    _ownershipCheckNeedsFreshFetch = false;
                    if (!Refresh(suppressFetchErrorToast: true)) CompleteOwnershipStatusRefresh(null);
                }
                else if (_ownershipCheck != null) CompleteOwnershipStatusRefresh(view);
            }, !suppressFetchErrorToast);
            return true;
        }

        /// <summary>
        /// Stores the server time together with the local realtime it arrived at. A default value
        /// is ignored, a local time is converted, and an unspecified kind is taken as UTC, so later
        /// arithmetic compares like with like.
        /// </summary>
        private void CaptureServerClock(DateTime serverUtcNow)
        {
            if (serverUtcNow == default(DateTime)) return;
            if (serverUtcNow.Kind == DateTimeKind.Local) serverUtcNow = serverUtcNow.ToUniversalTime();
            else if (serverUtcNow.Kind == DateTimeKind.Unspecified) serverUtcNow = DateTime.SpecifyKind(serverUtcNow, DateTimeKind.Utc);
            _serverUtcAtReceipt = serverUtcNow;
            _serverRealtimeAtReceipt = Time.realtimeSinceStartupAsDouble;
            _hasServerClock = true;
        }
        /// <summary>
        /// Estimates current server time by adding the local realtime elapsed since the last
        /// snapshot. If the snapshot said T at realtime 100.0 s, then at realtime 165.5 s this
        /// returns T plus 65.5 s. Before any snapshot it falls back to the local UTC clock.
        /// </summary>
        private DateTime CurrentServerUtc()
        {
            if (!_hasServerClock) return DateTime.UtcNow;
            double elapsed = Math.Max(0d, Time.realtimeSinceStartupAsDouble - _serverRealtimeAtReceipt);
            return _serverUtcAtReceipt.AddSeconds(elapsed);
        }

        /// <summary>
        /// Switching tabs drops any pending drop. The active tab's button is bright and
        /// non-interactive while the other is dimmed, so the current tab cannot be clicked again.
        /// </summary>
        private void SetTab(int tab)
        {
            _tab = tab;
            _pending = null;
            if (_tabSell != null) { _tabSell.interactable = (tab != 0); SetImgColor(_tabSell, tab == 0 ? TabOnColor : TabOffColor); }
            if (_tabReceived != null) { _tabReceived.interactable = (tab != 1); SetImgColor(_tabReceived, tab == 1 ? TabOnColor : TabOffColor); }
            RenderGrid();
        }
        /// <summary>
        /// Destroys and rebuilds every grid cell from _view, _tab and _pending. The sell tab fills
        /// slots 1 to maxSlots in a fixed priority: closed trial free slots, listed assets,
        /// server-side pending deposits, bundle-occupied slots, lease-locked slots, the local
        /// pending drop, then empty cells. Anything left over is appended after the last slot, so
        /// every entry in the snapshot gets a cell.
        /// </summary>
        private void RenderGrid()
        {
            HideTip(); // 셀이 파괴되므로 툴팁을 먼저 닫음
            _cells.Clear();
            // Every old cell object is destroyed, including pending and locked cells, before new
            // ones are made.
            for (int i = _grid.childCount - 1; i >= 0; i--) Destroy(_grid.GetChild(i).gameObject);
            var assets = _view != null && _view.Assets != null ? _view.Assets : new List<VesselAssetDto>();
            // Without a snapshot, two slots are shown.
            int limit = _view != null ? _view.SlotLimit : 2;
            int cells = 0;

            if (_tab == 0)  // 판매 탭
            {
                int slotsUsed = _view != null ? _view.SlotsUsed : 0;
                // A drop is shown only when a slot is free; with a limit of 4 and 4 slots used, it
                // is discarded here.
                if (_pending != null && limit - slotsUsed <= 0) _pending = null;
                var listed = new List<VesselAssetDto>();
                // Bought assets belong to the receive tab and are left out of the sell slots.
                foreach (var a in assets) if (!a.IsPurchased) listed.Add(a);   // 구매한 건 수령 탭
                // Each lock entry expands into one box per slot it covers, all carrying that
                // entry's expiry.
                var locked = new List<DateTime>();
                if (_view != null && _view.SlotLocks != null)
                    foreach (var lk in _view.SlotLocks)                          // 잠긴 슬롯당 박스 하나
                        for (int k = 0; k < lk.SlotCount; k++) locked.Add(lk.ExpiresAtUtc);
                var deposits = _view != null && _view.PendingDeposits != null ? _view.PendingDeposits : new List<PendingDepositDto>();
                int li = 0, di = 0;
                // Slots the server counts as used but that match no listed asset, lock or pending
                // deposit are shown as bundle-occupied. With 5 used, 2 listed, 1 locked and none
                // pending, 2 such cells appear; the count is never negative.
                int occupiedCount = Mathf.Max(0, slotsUsed - listed.Count - locked.Count - deposits.Count);
                bool dynamicPaid = _view != null && _view.MaxSlotCount > 0;
                // With the dynamic layout, the slot count comes from the server; otherwise it is
                // the limit, with a minimum of 2.
                int maxSlots = dynamicPaid ? _view.MaxSlotCount : Mathf.Max(2, limit);
                // Trial free slots number 4 only when the snapshot says so, otherwise 2. Half of
                // them use the first unlock time and half the second.
                int trialFreeSlots = dynamicPaid && _view.FreeSlotCount == 4 ? 4 : 2;
                int perKindFree = trialFreeSlots / 2;
                // Without the dynamic layout, all free slots count as open, so the locked branch
                // below never runs and never reads a null _view.
                int freeSlotsOpen = dynamicPaid ? Mathf.Clamp(_view.FreeSlotsUnlocked, 0, trialFreeSlots) : 2;
                int freeIdx = 0;
                bool pendingShown = false;
                // Worked case: MaxSlotCount 6, FreeSlotCount 4 and FreeSlotsUnlocked 1 give
                // trialFreeSlots 4 and perKindFree 2. Slot 1 takes content, slot 2 is locked until
                // FreeSlot1UnlockUtc, slots 3 and 4 until FreeSlot2UnlockUtc, and slots 5 and 6
                // take content.
                for (int n = 1; n <= maxSlots; n++)
                {
                    // Closed trial slots up to perKindFree use the first unlock time; later ones
                    // use the second.
                    if (n <= trialFreeSlots && n > freeSlotsOpen)
                    { var unlockAt = n <= perKindFree ? _view.FreeSlot1UnlockUtc : _view.FreeSlot2UnlockUtc; MakeLockedFreeSlot(n, unlockAt); }
                    else if (freeIdx < listed.Count) { MakeCell(listed[freeIdx++]); cells++; }
                    else if (di < deposits.Count) { MakeDepositPendingCell(deposits[di++]); cells++; }
                    else if (occupiedCount > 0) { MakeOccupiedBundleSlot(); occupiedCount--; }
                    else if (li < locked.Count) MakeLockedFreeSlot(0, locked[li++], isLeaseLock: true);
                    else if (_pending != null && !pendingShown) { MakePendingCell(); pendingShown = true; }
                    else MakeEmptyCell();
                }
                // Content beyond maxSlots still gets cells after the fixed slots.
                while (freeIdx < listed.Count) { MakeCell(listed[freeIdx++]); cells++; }
                while (di < deposits.Count) { MakeDepositPendingCell(deposits[di++]); cells++; }
                while (occupiedCount-- > 0) MakeOccupiedBundleSlot();
                while (li < locked.Count) MakeLockedFreeSlot(0, locked[li++], isLeaseLock: true);
                // The header shows used over limit, such as 3 / 6, followed by the fetch failure
                // note when the last fetch failed.
                var label = Text("TEXT_VESSEL_SLOTS") + "  " + slotsUsed + " / " + limit;
                if (_lastFetchFailed) label += "   " + Text("TEXT_VESSEL_FETCH_FAILED");
                _slotsHeader.text = label;
            }
            else  // 수령 탭: 구매한 자산 + 정산 대기
            {
                // The receive tab lists bought assets first, then pending settlements, and the
                // header shows their combined count.
                foreach (var a in assets)
                    if (a.IsPurchased) { MakeCell(a); cells++; }
                if (_view != null && _view.PendingSettlements != null)
                    foreach (var p in _view.PendingSettlements) { MakeSettlementPendingCell(p); cells++; }
                _slotsHeader.text = Text("TEXT_VESSEL_TAB_RECEIVED") + "  " + cells;
            }
            // The empty hint belongs to the receive tab only.
            if (_emptyHint != null) _emptyHint.gameObject.SetActive(_tab == 1 && cells == 0);
            RefreshGuide();
            // A forced pass fills the new countdown labels at once. Unlock refreshes are
            // disallowed here, because rendering also runs inside the fetch callback and must
            // never start a fetch itself.
            RefreshCooldownVisuals(true, false);
            UISoundFeedback.WireButtons(_grid);
            // Runs last so the mask, when shown, is moved above the freshly built cells.
            RefreshAccessMask();
        }

        /// <summary>
        /// Builds one asset cell. Gear (kind 1) gets a grade frame and a gear icon; other kinds get
        /// an item icon and a quantity badge when above 1. On the sell tab it adds a hidden
        /// countdown strip, plus a market status band when the asset cannot be withdrawn. Every
        /// cell gets a hover-only X or receive button and a tooltip, and is registered in _cells.
        /// </summary>
        private void MakeCell(VesselAssetDto a)
        {
            bool tap = a.AssetKind == 1;
            if (SingletonObject<DataGame>.Instance != null) _ = SingletonObject<DataGame>.Instance.CommonData;
            int gradeIdx = -1;
            Sprite icon = null;
            if (tap)
            {
                // Grade tiers 1 to 8 select a frame; any other value falls back to the plain
                // background colour.
                gradeIdx = (a.GradeTier >= 1 && a.GradeTier <= 8) ? a.GradeTier - 1 : -1;
                icon = SingletonObject<DataGame>.Instance != null ? SingletonObject<DataGame>.Instance.GetItemIconSprite(ItemType.Gear, a.GearId) : null;
            }
            else
            {
                var it = (ItemType)a.ItemType;
                icon = SingletonObject<DataGame>.Instance != null ? SingletonObject<DataGame>.Instance.GetItemIconSprite(it, a.ItemId) : null;
            }
            var go = new GameObject("Cell", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(_grid, false);
            var root = (RectTransform)go.transform;
            var bg = go.GetComponent<Image>();
            bg.raycastTarget = true;
            var gradeFrame = gradeIdx >= 0 && SingletonObject<ResourceManager>.Instance != null
                ? SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_Frame", GradeFrame[gradeIdx])
                : null;
            if (gradeFrame != null)
            {
                bg.sprite = gradeFrame;
            }
            else
            {
                bg.color = EmptySlotColor;
            }
            if (icon != null)
            {
                var iconGo = new GameObject("Art", typeof(RectTransform), typeof(Image));
                iconGo.transform.SetParent(root, false);
                var iconRt = (RectTransform)iconGo.transform;
                iconRt.anchorMin = Vector2.zero; iconRt.anchorMax = Vector2.one;
                iconRt.offsetMin = new Vector2(10f, 10f); iconRt.offsetMax = new Vector2(-10f, -10f);
                var iconImg = iconGo.GetComponent<Image>();
                iconImg.sprite = icon; iconImg.preserveAspect = true;
                iconImg.raycastTarget = false;
            }
            // cooldownUntil drives both the countdown strip and the withdraw refusal in OnClickX.
            var cell = new Cell { assetId = a.SteamAssetId, cooldownUntil = a.CooldownUntilUtc };
            if (!tap && a.Quantity > 1)
            {
                // Quantity badge in the bottom-right corner, such as x50.
                var q = MakeText(root, "Qty", "x" + a.Quantity, 18, new Vector2(-6f, 6f), new Vector2(98f, 22f));
                q.alignment = TextAlignmentOptions.BottomRight;
                q.rectTransform.anchorMin = q.rectTransform.anchorMax = new Vector2(1f, 0f);
                q.rectTransform.pivot = new Vector2(1f, 0f);
                q.rectTransform.anchoredPosition = new Vector2(-4f, 4f);
                q.fontStyle = FontStyles.Bold;
                q.raycastTarget = false;
            }
            if (_tab == 0)
            {
                // 쿨다운 표시 띠 — 셀 하단
                var strip = new GameObject("CD", typeof(RectTransform), typeof(Image));
                strip.transform.SetParent(root, false);
                var stripRt = (RectTransform)strip.transform;
                stripRt.anchorMin = new Vector2(0f, 0f); stripRt.anchorMax = new Vector2(1f, 0f);
                stripRt.pivot = new Vector2(0.5f, 0f);
                stripRt.offsetMin = Vector2.zero; stripRt.offsetMax = new Vector2(0f, 24f);
                stripRt.anchoredPosition = Vector2.zero;
                strip.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.62f);
                strip.GetComponent<Image>().raycastTarget = false;
                var cd = MakeText(stripRt, "T", "", 13, Vector2.zero, Vector2.zero);
                cd.rectTransform.anchorMin = Vector2.zero; cd.rectTransform.anchorMax = Vector2.one;
                cd.rectTransform.offsetMin = Vector2.zero; cd.rectTransform.offsetMax = Vector2.zero;
                cd.alignment = TextAlignmentOptions.Center;
                cd.color = new Color(1f, 0.85f, 0.55f, 1f);
                ConfigureCooldownLabel(cd);
                cell.cdStrip = strip; cell.cdLabel = cd;
                // Starts hidden; RefreshCooldownVisuals shows it only while the cooldown has not
                // passed.
                strip.SetActive(false);
            }
            // Assets the snapshot marks as not withdrawable get a band with the market pending
            // text. It sits 27 to 49 pixels above the bottom, just over the 24-pixel countdown
            // strip.
            if (_tab == 0 && a.CanWithdraw == false)
            {
                var mk = new GameObject("MarketStatus", typeof(RectTransform), typeof(Image));
                mk.transform.SetParent(root, false);
                var mkRt = (RectTransform)mk.transform;
                mkRt.anchorMin = new Vector2(0f, 0f); mkRt.anchorMax = new Vector2(1f, 0f);
                mkRt.pivot = new Vector2(0.5f, 0f);
                mkRt.offsetMin = new Vector2(3f, 27f); mkRt.offsetMax = new Vector2(-3f, 49f);
                var mkImg = mk.GetComponent<Image>();
                mkImg.color = new Color(0f, 0f, 0f, 0.68f);
                mkImg.raycastTarget = false;
                var mkLabel = MakeText(mkRt, "T", Text("TEXT_VESSEL_MARKET_PENDING"), 11, Vector2.zero, Vector2.zero);
                mkLabel.rectTransform.anchorMin = Vector2.zero; mkLabel.rectTransform.anchorMax = Vector2.one;
                mkLabel.rectTransform.offsetMin = Vector2.zero; mkLabel.rectTransform.offsetMax = Vector2.zero;
                mkLabel.alignment = TextAlignmentOptions.Center;
                mkLabel.fontStyle = FontStyles.Bold;
                mkLabel.color = new Color(1f, 0.84f, 0.42f, 1f);
                mkLabel.raycastTarget = false;
            }
            // The click and hover closures below hold this cell and this asset, so each button
            // acts on its own entry.
            var captured = cell;
            var xGo = new GameObject("X", typeof(RectTransform), typeof(Image), typeof(Button));
            xGo.transform.SetParent(root, false);
            var xRt = (RectTransform)xGo.transform;
            xRt.pivot = new Vector2(1f, 1f); xRt.anchorMin = xRt.anchorMax = new Vector2(1f, 1f);
            // The receive tab uses a wider 64-pixel button so its receive label fits; the sell tab
            // shows a 30-pixel X.
            xRt.sizeDelta = new Vector2(_tab == 1 ? 64f : 30f, 30f);
            xRt.anchoredPosition = new Vector2(-2f, -2f);
            cell.xImage = xGo.GetComponent<Image>();
            cell.xImage.color = XColor;
            var xt = MakeText(xRt, "T", _tab == 1 ? Text("TEXT_RECEIVE") : "X", _tab == 1 ? 15 : 20, Vector2.zero, Vector2.zero);
            xt.enableAutoSizing = true; xt.fontSizeMin = 9f; xt.fontSizeMax = _tab == 1 ? 15f : 20f;
            xt.rectTransform.anchorMin = Vector2.zero; xt.rectTransform.anchorMax = Vector2.one;
            xt.rectTransform.offsetMin = Vector2.zero; xt.rectTransform.offsetMax = Vector2.zero;
            xt.alignment = TextAlignmentOptions.Center;
            xt.fontStyle = FontStyles.Bold;
            cell.xBtn = xGo;
            cell.xButton = xGo.GetComponent<Button>();
            cell.xButton.onClick.AddListener(() => OnClickX(captured));
            // The button is visible only while the pointer is over the cell.
            xGo.SetActive(false);
            var hover = go.AddComponent<PointerHoverRelay>();
            hover.onlyFullExit = true;
            var assetRef = a;
            // Hovering shows the X or receive button and the asset tooltip; leaving hides both.
            hover.onEnter = () => { if (captured.xBtn != null) captured.xBtn.SetActive(true); ShowTip(assetRef, root); };
            hover.onExit = () => { if (captured.xBtn != null) captured.xBtn.SetActive(false); HideTip(); };
            _cells.Add(cell);
        }

        /// <summary>
        /// Empty slot drawn with the plain frame. It takes no raycasts and is not added to _cells.
        /// </summary>
        private void MakeEmptyCell()
        {
            var go = new GameObject("Empty", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(_grid, false);
            var img = go.GetComponent<Image>();
            var frame = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_Frame", GradeFrame[0]);
            if (frame != null)
            {
                img.sprite = frame;
                img.color = Color.white;
            }
            else
            {
                img.color = EmptySlotColor;
            }
            img.raycastTarget = false;
        }
        /// <summary>구매 정산 대기 셀</summary>
        private void MakeSettlementPendingCell(PendingSettlementDto p)
        {
            var go = new GameObject("SettlementPending", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(_grid, false);
            var rt = (RectTransform)go.transform;
            var img = go.GetComponent<Image>();
            var frame = SingletonObject<ResourceManager>.Instance != null
                ? SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_Frame", GradeFrame[0]) : null;
            if (frame != null) img.sprite = frame;
            img.color = new Color(0.52f, 0.55f, 0.64f, 1f);
            img.raycastTarget = true;
            Sprite icon = null;
            if (SingletonObject<DataGame>.Instance != null && p != null)
            {
                // Settlement ids are nullable, so an icon is looked up only when the ids it needs
                // are present.
                if (p.AssetKind == 1 && p.GearId.HasValue) icon = SingletonObject<DataGame>.Instance.GetItemIconSprite(ItemType.Gear, p.GearId.Value);
                else if (p.AssetKind == 2 && p.ItemType.HasValue && p.ItemId.HasValue) icon = SingletonObject<DataGame>.Instance.GetItemIconSprite((ItemType)p.ItemType.Value, p.ItemId.Value);
            }
            if (icon != null)
            {
                var iconGo = new GameObject("Art", typeof(RectTransform), typeof(Image));
                iconGo.transform.SetParent(rt, false);
                var iconRt = (RectTransform)iconGo.transform;
                iconRt.anchorMin = Vector2.zero; iconRt.anchorMax = Vector2.one;
                iconRt.offsetMin = new Vector2(14f, 28f); iconRt.offsetMax = new Vector2(-14f, -8f);
                var iconImg = iconGo.GetComponent<Image>();
                iconImg.sprite = icon; iconImg.preserveAspect = true;
                iconImg.raycastTarget = false;
                iconImg.color = new Color(1f, 1f, 1f, 0.45f);
            }
            var shade = new GameObject("Shade", typeof(RectTransform), typeof(Image));
            shade.transform.SetParent(rt, false);
            var shadeRt = (RectTransform)shade.transform;
            shadeRt.anchorMin = Vector2.zero; shadeRt.anchorMax = Vector2.one;
            shadeRt.offsetMin = Vector2.zero; shadeRt.offsetMax = Vector2.zero;
            shade.GetComponent<Image>().color = new Color(0.05f, 0.07f, 0.12f, 0.52f);
            shade.GetComponent<Image>().raycastTarget = false;
            var info = MakeText(rt, "Pending", Text("TEXT_VESSEL_SETTLEMENT_PENDING"), 14, Vector2.zero, Vector2.zero);
            info.rectTransform.anchorMin = Vector2.zero; info.rectTransform.anchorMax = Vector2.one;
            info.rectTransform.offsetMin = new Vector2(4f, 4f); info.rectTransform.offsetMax = new Vector2(-4f, -4f);
            info.alignment = TextAlignmentOptions.Center;
            info.fontStyle = FontStyles.Bold;
            info.color = new Color(1f, 0.86f, 0.46f, 1f);
            // Hover tooltip explaining the pending state.
            go.AddComponent<DeskTooltipTrigger>().SetText("TEXT_VESSEL_SETTLEMENT_PENDING_TOOLTIP", true, null);
        }

        /// <summary>서버에서 처리 중인 적재 자산 셀</summary>
        private void MakeDepositPendingCell(PendingDepositDto p)
        {
            // Looks like a settlement cell without the shade. This DTO uses plain ids where zero
            // or less means unknown, and no icon is drawn in that case.
            var go = new GameObject("DepositPending", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(_grid, false);
            var rt = (RectTransform)go.transform;
            var img = go.GetComponent<Image>();
            var frame = SingletonObject<ResourceManager>.Instance != null
                ? SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_Frame", GradeFrame[0]) : null;
            if (frame != null) img.sprite = frame;
            img.color = new Color(0.52f, 0.55f, 0.64f, 1f);
            img.raycastTarget = true;
            Sprite icon = null;
            if (SingletonObject<DataGame>.Instance != null && p != null)
            {
                if (p.AssetKind == 1 && p.GearId > 0) icon = SingletonObject<DataGame>.Instance.GetItemIconSprite(ItemType.Gear, p.GearId);
                else if (p.AssetKind == 2 && p.ItemType > 0 && p.ItemId > 0) icon = SingletonObject<DataGame>.Instance.GetItemIconSprite((ItemType)p.ItemType, p.ItemId);
            }
            if (icon != null)
            {
                var iconGo = new GameObject("Art", typeof(RectTransform), typeof(Image));
                iconGo.transform.SetParent(rt, false);
                var iconRt = (RectTransform)iconGo.transform;
                iconRt.anchorMin = Vector2.zero; iconRt.anchorMax = Vector2.one;
                iconRt.offsetMin = new Vector2(14f, 28f); iconRt.offsetMax = new Vector2(-14f, -8f);
                var iconImg = iconGo.GetComponent<Image>();
                iconImg.sprite = icon; iconImg.preserveAspect = true;
                iconImg.raycastTarget = false;
                iconImg.color = new Color(1f, 1f, 1f, 0.45f);
            }
            var info = MakeText(rt, "Pending", Text("TEXT_VESSEL_SETTLEMENT_PENDING"), 14, Vector2.zero, Vector2.zero);
            info.rectTransform.anchorMin = Vector2.zero; info.rectTransform.anchorMax = Vector2.one;
            info.rectTransform.offsetMin = new Vector2(4f, 4f); info.rectTransform.offsetMax = new Vector2(-4f, -4f);
            info.alignment = TextAlignmentOptions.Center;
            info.fontStyle = FontStyles.Bold;
            info.color = new Color(1f, 0.86f, 0.46f, 1f);
            go.AddComponent<DeskTooltipTrigger>().SetText("TEXT_VESSEL_SETTLEMENT_PENDING_TOOLTIP", true, null);
        }

        /// <summary>
        /// Placeholder for a slot the server counts as used without a matching asset, shown with
        /// the bundle label and tooltip.
        /// </summary>
        private void MakeOccupiedBundleSlot()
        {
            var go = new GameObject("MaterialBundleSlot", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(_grid, false);
            go.GetComponent<Image>().color = EmptySlotColor;
            var label = MakeText((RectTransform)go.transform, "Occupied", Text("TEXT_VESSEL_BUNDLE_SLOT"), 15, Vector2.zero, Vector2.zero);
            label.rectTransform.anchorMin = Vector2.zero; label.rectTransform.anchorMax = Vector2.one;
            label.rectTransform.offsetMin = new Vector2(4f, 4f); label.rectTransform.offsetMax = new Vector2(-4f, -4f);
            label.alignment = TextAlignmentOptions.Center;
            go.AddComponent<DeskTooltipTrigger>().SetText("TEXT_VESSEL_BUNDLE_SLOT_TOOLTIP", true, null);
        }

        /// <summary>잠금 슬롯(무료/임대) — 하단에 해금까지 남은 시간 표시</summary>
        private void MakeLockedFreeSlot(int slotNumber, DateTime unlockUtc, bool isLeaseLock = false)
        {
            // Lease locks use one object name and the lease text, while free-slot locks show their
            // slot number. The cell is registered in _cells with its unlock time, so its strip
            // counts down and an expired lock triggers a refresh.
            var go = new GameObject(isLeaseLock ? "LeaseSlotLocked" : "FreeSlotLocked_" + slotNumber, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(_grid, false);
            var rt = (RectTransform)go.transform;
            var img = go.GetComponent<Image>();
            var frame = SingletonObject<ResourceManager>.Instance != null
                ? SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_Frame", GradeFrame[0]) : null;
            if (frame != null) { img.sprite = frame; img.color = new Color(0.48f, 0.48f, 0.52f, 1f); }
            else img.color = new Color(0.08f, 0.08f, 0.1f, 1f);
            img.raycastTarget = true;
            var shade = new GameObject("Shade", typeof(RectTransform), typeof(Image));
            shade.transform.SetParent(rt, false);
            var shadeRt = (RectTransform)shade.transform;
            shadeRt.anchorMin = Vector2.zero; shadeRt.anchorMax = Vector2.one;
            shadeRt.offsetMin = new Vector2(5f, 5f); shadeRt.offsetMax = new Vector2(-5f, -5f);
            shade.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.58f);
            shade.GetComponent<Image>().raycastTarget = false;
            // Free-slot text reads like #2 followed by the locked label. It is raised 24 pixels to
            // clear the countdown strip.
            var icon = MakeText(rt, "Locked", isLeaseLock ? Text("TEXT_VESSEL_LEASE_SLOT") : ("#" + slotNumber + "\n" + Text("TEXT_VESSEL_SLOT_LOCKED")), 15, Vector2.zero, Vector2.zero);
            icon.rectTransform.anchorMin = Vector2.zero; icon.rectTransform.anchorMax = Vector2.one;
            icon.rectTransform.offsetMin = new Vector2(4f, 24f); icon.rectTransform.offsetMax = new Vector2(-4f, -4f);
            icon.alignment = TextAlignmentOptions.Center;
            icon.color = new Color(0.76f, 0.78f, 0.84f, 1f);
            icon.fontStyle = FontStyles.Bold;

            var stripGo = new GameObject("UnlockCD", typeof(RectTransform), typeof(Image));
            stripGo.transform.SetParent(rt, false);
            var stripRt = (RectTransform)stripGo.transform;
            stripRt.anchorMin = new Vector2(0f, 0f); stripRt.anchorMax = new Vector2(1f, 0f);
            stripRt.pivot = new Vector2(0.5f, 0f);
            stripRt.offsetMin = Vector2.zero; stripRt.offsetMax = new Vector2(0f, 24f);
            stripRt.anchoredPosition = Vector2.zero;
            stripGo.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.78f);
            stripGo.GetComponent<Image>().raycastTarget = false;
            var cdLabel = MakeText(stripRt, "T", "", 13, Vector2.zero, Vector2.zero);
            cdLabel.rectTransform.anchorMin = Vector2.zero; cdLabel.rectTransform.anchorMax = Vector2.one;
            cdLabel.rectTransform.offsetMin = Vector2.zero; cdLabel.rectTransform.offsetMax = Vector2.zero;
            cdLabel.alignment = TextAlignmentOptions.Center;
            cdLabel.color = new Color(1f, 0.78f, 0.34f, 1f);
            ConfigureCooldownLabel(cdLabel);

            // Free slot 1 gets its own tooltip; any other free slot number gets the second one.
            go.AddComponent<DeskTooltipTrigger>().SetText(isLeaseLock ? "TEXT_VESSEL_LEASE_SLOT_TOOLTIP" : (slotNumber == 1 ? "TEXT_VESSEL_FREE_SLOT_1_TOOLTIP" : "TEXT_VESSEL_FREE_SLOT_2_TOOLTIP"), true, null);
            _cells.Add(new Cell { cdStrip = stripGo, cdLabel = cdLabel, cooldownUntil = unlockUtc, isFreeSlotLock = !isLeaseLock, isLeaseLock = isLeaseLock, freeSlotNumber = slotNumber });
        }

        /// <summary>
        /// 적재 불가 사유 텍스트 키 — null이면 적재 가능
        /// </summary>
        public static string DepositBlockAlias(long instanceId)
        {
            // Checks run in a fixed order, so equipped takes precedence over locked, bound,
            // enhanced and grade. Gear not found in storage returns null, so this check does not
            // block it.
            var player = SingletonObject<Player>.Instance;
            var ge = player != null && player.Storage != null ? player.Storage.GetGearInstance(instanceId) : null;
            if (ge == null) return null;
            if (ge.EquippedCreatureType != CreatureType._None_) return "TEXT_MARKET_ERR_EQUIPPED";
            if (ge.Locked) return "TEXT_MARKET_ERR_LOCKED";
            if (ge.Bound) return "TEXT_MARKET_ERR_BOUND";
            // Any socket, awakening or enchant counts as enhanced, with null lists treated as
            // empty.
            if ((ge.Sockets != null && ge.Sockets.Count > 0) || (ge.Awakens != null && ge.Awakens.Count > 0) || (ge.Enchants != null && ge.Enchants.Count > 0))
                return "TEXT_MARKET_ERR_ENHANCED";
            int gi = GearGradeIdx(ge);
            // For example, a grade index of 3 is refused and 4 passes.
            if (gi < 0 || gi < MIN_GEAR_TRADE_GRADE_IDX) return "TEXT_MARKET_ERR_GRADE";
            return null;
        }
        private static int GearGradeIdx(GearInstanceProperty g)
        {
            return GearDomainRules.InstanceGradeIndex(g);
        }
        private static int GradeIndexOf(string gradeToken)
        {
            switch (gradeToken)
            {
                case "COMMON": return 0;
                case "UNCOMMON": return 1;
                case "MAGIC": return 2;
                case "RARE": return 3;
                case "EPIC": return 4;
                case "LEGENDARY": return 5;
                case "MYTHIC": return 6;
                case "ETERNAL": return 7;
                default: return -1;
            }
        }

        /// <summary>
        /// Full when used slots reach the limit. A negative limit counts as zero, and without a
        /// snapshot the vessel is never considered full.
        /// </summary>
        private bool VesselFull()
        {
            return _view != null && (_view.SlotsUsed >= Mathf.Max(0, _view.SlotLimit));
        }

        /// <summary>
        /// 보관함에 드롭 — 예약 적재 셀 생성. 확인(V)=업로드 / 취소(X)=원복.
        /// </summary>
        public void HandleExternalDrop(DragSlot src)
        {
            // A drag with no item type but a positive instance id is gear; anything with an item
            // type is a material. Either way, only a local pending cell is created, after the same
            // checks the upload makes, switching to the sell tab if needed. A drop matching
            // neither shape is ignored.
            if (src == null || SingletonObject<Player>.Instance == null) return;
            if (!EnsureSellAccess()) return;
            if (_busy) { Popup.Notification(Text("TEXT_VESSEL_BUSY"), 0f); return; }
            if (src.itemType == ItemType._NONE_ && src.instanceId > 0)
            {
                string blockAlias = DepositBlockAlias(src.instanceId);
                if (blockAlias != null) { Popup.Notification(Text(blockAlias), 0f); return; }
                if (VesselFull()) { Popup.Notification(Text("TEXT_MARKET_ERR_FULL"), 0f); return; }
                if (_tab != 0) SetTab(0);
                _pending = new PendingDeposit { isGear = true, gearInstanceId = src.instanceId };
                RenderGrid();
            }
            else if (src.itemType != ItemType._NONE_)
            {
                // Materials must come from container 0 and a valid slot, and must hold at least
                // one full bundle.
                if (src.container != 0 || src.slot < 0 ||
                    SingletonObject<Player>.Instance.GetCellUnitsAt(0, src.slot) < CoinChestRules.TradeBundleSize(src.itemType, src.itemId))
                { Popup.Notification(Text("TEXT_VESSEL_NEED_FULLSTACK"), 0f); return; }
                if (VesselFull()) { Popup.Notification(Text("TEXT_MARKET_ERR_FULL"), 0f); return; }
                if (_tab != 0) SetTab(0);
                _pending = new PendingDeposit { isGear = false, itemType = src.itemType, itemId = src.itemId, bagSlot = src.slot };
                RenderGrid();
            }
        }
        /// <summary>
        /// Draws the local drop with its frame and icon at slight transparency. The V/X bar appears
        /// only before confirmation; afterwards the cell just waits for the next snapshot.
        /// </summary>
        private void MakePendingCell()
        {
            var p = _pending;
            if (p == null) return;
            Sprite icon = null;
            int gradeIdx = -1;
            if (p.isGear)
            {
                var ge = SingletonObject<Player>.Instance != null ? SingletonObject<Player>.Instance.Storage.GetGearInstance(p.gearInstanceId) : null;
                // Gear that is no longer in storage cancels the drop silently, and no cell is
                // drawn.
                if (ge == null) { _pending = null; return; }
                gradeIdx = GearGradeIdx(ge);
                icon = SingletonObject<DataGame>.Instance != null ? SingletonObject<DataGame>.Instance.GetItemIconSprite(ItemType.Gear, ge.GearId) : null;
            }
            else
            {
                icon = SingletonObject<DataGame>.Instance != null ? SingletonObject<DataGame>.Instance.GetItemIconSprite(p.itemType, p.itemId) : null;
            }
            var go = new GameObject("Pending", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(_grid, false);
            var rt = (RectTransform)go.transform;
            var bg = go.GetComponent<Image>();
            bg.raycastTarget = true;
            var pendingFrame = gradeIdx >= 0 && SingletonObject<ResourceManager>.Instance != null
                ? SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_Frame", GradeFrame[gradeIdx])
                : null;
            if (pendingFrame != null)
            {
                bg.sprite = pendingFrame;
                bg.color = new Color(1f, 1f, 1f, 0.85f);
            }
            else
            {
                bg.color = EmptySlotColor;
            }
            if (icon != null)
            {
                var iconGo = new GameObject("Art", typeof(RectTransform), typeof(Image));
                iconGo.transform.SetParent(rt, false);
                var iconRt = (RectTransform)iconGo.transform;
                iconRt.anchorMin = Vector2.zero; iconRt.anchorMax = Vector2.one;
                iconRt.offsetMin = new Vector2(10f, 10f); iconRt.offsetMax = new Vector2(-10f, -10f);
                var iconImg = iconGo.GetComponent<Image>();
                iconImg.sprite = icon; iconImg.preserveAspect = true;
                iconImg.raycastTarget = false;
                iconImg.color = new Color(1f, 1f, 1f, 0.9f);
            }
            if (!p.isGear)
            {
                var q = MakeText(rt, "Qty", "x" + CoinChestRules.TradeBundleSize(p.itemType, p.itemId), 18, Vector2.zero, new Vector2(98f, 22f));
                q.alignment = TextAlignmentOptions.BottomRight;
                q.rectTransform.anchorMin = q.rectTransform.anchorMax = new Vector2(1f, 0f);
                q.rectTransform.pivot = new Vector2(1f, 0f);
                q.rectTransform.anchoredPosition = new Vector2(-4f, 32f);  // 확인 바 위
                q.fontStyle = FontStyles.Bold;
                q.raycastTarget = false;
            }
            if (!p.confirmed)
            {
                var bar = new GameObject("Confirm", typeof(RectTransform), typeof(Image));
                bar.transform.SetParent(rt, false);
                var bRt = (RectTransform)bar.transform;
                bRt.anchorMin = new Vector2(0f, 0f); bRt.anchorMax = new Vector2(1f, 0f);
                bRt.pivot = new Vector2(0.5f, 0f);
                bRt.offsetMin = Vector2.zero; bRt.offsetMax = new Vector2(0f, 30f);
                bRt.anchoredPosition = Vector2.zero;
                bar.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.66f);
                bar.GetComponent<Image>().raycastTarget = false;
                // The two chips sit at 27% and 73% of the bar width.
                MakeConfirmChip(bRt, "V", new Color(0.20f, 0.55f, 0.25f, 1f), new Vector2(0.27f, 0.5f), ConfirmPending);
                MakeConfirmChip(bRt, "X", new Color(0.62f, 0.20f, 0.20f, 1f), new Vector2(0.73f, 0.5f), CancelPending);
            }
        }
        /// <summary>
        /// Small 42 by 24 button centred on the given anchor of the bar.
        /// </summary>
        private void MakeConfirmChip(RectTransform parent, string label, Color col, Vector2 anchor, Action onClick)
        {
            var go = new GameObject(label, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(42f, 24f);
            rt.anchoredPosition = Vector2.zero;
            go.GetComponent<Image>().color = col;
            go.GetComponent<Button>().onClick.AddListener(() => onClick());
            var txt = MakeText(rt, "T", label, 18, Vector2.zero, Vector2.zero);
            txt.rectTransform.anchorMin = Vector2.zero; txt.rectTransform.anchorMax = Vector2.one;
            txt.rectTransform.offsetMin = Vector2.zero; txt.rectTransform.offsetMax = Vector2.zero;
            txt.alignment = TextAlignmentOptions.Center;
            txt.fontStyle = FontStyles.Bold;
        }

        /// <summary>
        /// Re-checks the drop before uploading, because the item's state may have changed since it
        /// was dropped; a failed check discards the drop. Marking it confirmed and rendering
        /// removes the V/X bar before the static request runs its own access, busy and space
        /// checks.
        /// </summary>
        private void ConfirmPending()
        {
            var p = _pending;
            // The pending cell can outlive its data, so a click without a drop just redraws the
            // grid.
            if (p == null) { RenderGrid(); return; }
            if (_busy) { Popup.Notification(Text("TEXT_VESSEL_BUSY"), 0f); return; }
            if (p.isGear)
            {
                string blockAlias = DepositBlockAlias(p.gearInstanceId);
                if (blockAlias != null) { _pending = null; RenderGrid(); Popup.Notification(Text(blockAlias), 0f); return; }
                p.confirmed = true;
                RenderGrid();
                RequestDepositGear(p.gearInstanceId);
            }
            else
            {
                // Units are read again from the bag slot; a slot that no longer holds a full
                // bundle cancels the drop.
                long unitsAvailable = p.bagSlot >= 0 && SingletonObject<Player>.Instance != null ? SingletonObject<Player>.Instance.GetCellUnitsAt(0, p.bagSlot) : 0L;
                if (unitsAvailable < CoinChestRules.TradeBundleSize(p.itemType, p.itemId))
                { _pending = null; RenderGrid(); Popup.Notification(Text("TEXT_VESSEL_NEED_FULLSTACK"), 0f); return; }
                p.confirmed = true;
                RenderGrid();
                RequestDepositItem(p.itemType, p.itemId, p.bagSlot);
            }
        }
        /// <summary>
        /// Cancelling only drops the local reservation; nothing has been sent.
        /// </summary>
        private void CancelPending()
        {
            _pending = null;
            RenderGrid();
        }

        // ===== X버튼: 회수 =====
        private void OnClickX(Cell cell)
        {
            // Withdraw entry point. While the cooldown, judged by server time, has not passed, the
            // withdraw is refused with the remaining time. Otherwise the asset is looked up in the
            // current snapshot by id, and if it is gone a fetch starts instead. Bought gear needs
            // the binding confirmation; everything else is sent at once.
            if (cell == null) return;
            var now = CurrentServerUtc();
            if (cell.cooldownUntil.HasValue && now < cell.cooldownUntil.Value)
            {
                var left = FormatSpan(cell.cooldownUntil.Value - now);
                // @0 in the text is replaced by the formatted remaining time, such as 4:07.
                Popup.Notification(Text("TEXT_VESSEL_WITHDRAW_WAIT").Replace("@0", left), 0f);
                return;
            }
            // Cells keep only the id, so the asset is read from the latest snapshot to withdraw
            // with current data.
            var fromView = _view != null && _view.Assets != null ? _view.Assets.Find(a => a.SteamAssetId == cell.assetId) : null;
            if (fromView == null) { Refresh(); return; }
            var target = OwnershipTargetFromAsset(fromView);
            if (fromView.AssetKind == 1 && fromView.IsPurchased) ConfirmPurchasedGearWithdraw(target);
            else RequestWithdraw(target);
        }

        /// <summary>
        /// Per-frame tick, throttled inside to one pass per second. It is the only caller allowed
        /// to start unlock refreshes.
        /// </summary>
        private void Update()
        {
            RefreshCooldownVisuals(false, true);
        }
        /// <summary>
        /// Updates countdown strips and X colours for every registered cell. When allowed, the
        /// first expired lease or free-slot lock whose backoff has passed starts a fetch and ends
        /// the pass. The backoff is set only if Refresh actually started, so while a fetch is busy
        /// the lock retries the next second.
        /// </summary>
        private void RefreshCooldownVisuals(bool force, bool allowUnlockRefresh)
        {
            if (_cells.Count == 0) return;
            if (!force && Time.unscaledTime < _nextCooldownVisualRefresh) return;
            _nextCooldownVisualRefresh = Time.unscaledTime + 1f;
            var now = CurrentServerUtc();
            double realtimeNow = Time.realtimeSinceStartupAsDouble;
            for (int ci = 0; ci < _cells.Count; ci++)
            {
                var cell = _cells[ci];
                if (cell == null) continue;
                // Active means the cooldown or unlock time is still ahead of the estimated server
                // time.
                bool active = cell.cooldownUntil.HasValue && now < cell.cooldownUntil.Value;
                // 잠금이 풀리면 새로고침(백오프 적용)
                if (allowUnlockRefresh && cell.isLeaseLock && !active && realtimeNow >= _nextLeaseRefreshRealtime && Refresh())
                {
                    // All lease locks share one deadline, so several expired leases cause at most
                    // one fetch every 30 seconds.
                    _nextLeaseRefreshRealtime = realtimeNow + UNLOCK_REFRESH_BACKOFF_SECONDS;
                    return;
                }
                if (allowUnlockRefresh && cell.isFreeSlotLock && !active && cell.freeSlotNumber >= 1 && cell.freeSlotNumber < _nextFreeSlotRefreshRealtime.Length
                    && realtimeNow >= _nextFreeSlotRefreshRealtime[cell.freeSlotNumber] && Refresh())
                {
                    // Each free slot number has its own 30-second deadline.
                    _nextFreeSlotRefreshRealtime[cell.freeSlotNumber] = realtimeNow + UNLOCK_REFRESH_BACKOFF_SECONDS;
                    return;
                }
                if (cell.cdStrip != null)
                {
                    // Lease-lock strips stay visible after expiry, reading 0:00, until a new
                    // snapshot removes them. Other strips hide once their time has passed.
                    if (active || cell.isLeaseLock)
                    {
                        if (!cell.cdStrip.activeSelf) cell.cdStrip.SetActive(true);
                        if (cell.cdLabel != null) cell.cdLabel.text = FormatSpan(cell.cooldownUntil.Value > now ? cell.cooldownUntil.Value - now : TimeSpan.Zero);
                    }
                    else if (cell.cdStrip.activeSelf)
                    {
                        cell.cdStrip.SetActive(false);
                    }
                }
                // The X turns grey while the cooldown is active.
                if (cell.xImage != null) cell.xImage.color = active ? new Color(0.34f, 0.34f, 0.38f, 1f) : XColor;
            }
        }

        // ===================== 바로가기 =====================
        private void OpenWarehouse()
        {
            Application.OpenURL("steam://url/CommunityInventory");
        }
        private void OpenSteamMarket()
        {
            // Shows the binding notice first; the market page opens only when the user confirms.
            ShowBindingNotice(Text("TEXT_VESSEL_SC_MARKET"), Text("TEXT_VESSEL_PURCHASE_BIND_NOTICE"), () =>
                Application.OpenURL("steam://url/CommunityMarketApp/4952980"));
        }
        private void OpenExtract()
        {
            // Hands off to the cube popup on the MAGETOWER building.
            CubePopup.Open(CubePopup.Building.MAGETOWER);
        }

        // ===================== 툴팁 =====================
        private void ShowTip(VesselAssetDto a, RectTransform target)
        {
            // A gear tooltip builds a temporary GearInstanceProperty from the DTO. It uses the
            // backend base stat and options when the base stat is above zero; otherwise it uses
            // the grade profile's minimum and passes the profile's maximum as the top of the
            // range. With neither, no tooltip appears. Other kinds show an item tooltip only when
            // ItemTooltip supports the type.
            ItemTooltip.Ensure();
            if (ItemTooltip.Instance == null || a == null) return;
            if (a.AssetKind == 1)  // 기어 — 기어 툴팁
            {
                var cd = SingletonObject<DataGame>.Instance != null ? SingletonObject<DataGame>.Instance.CommonData : null;
                var gd = cd != null ? cd.GetGearData(a.GearId) : null;
                if (gd == null) return;
                bool hasBackendBase = a.BaseStatValue > 0;
                var profile = cd.GetGearGradeProfile(gd.SlotType, gd.CreatureType, a.GradeTier);
                if (!hasBackendBase && profile == null) return;
                var g = new GearInstanceProperty
                {
                    InstanceId = a.GearInstanceId,
                    GearId = a.GearId,
                    Level = a.Level,
                    GradeTier = a.GradeTier,
                    BaseStat = gd.BaseStat,
                    BaseStatValue = hasBackendBase ? a.BaseStatValue : profile.BaseMin,
                    EquippedCreatureType = CreatureType._None_
                };
                if (hasBackendBase)
                    g.Options = a.Options;
                // Zero is passed as the top of the range when the backend supplied the real value.
                double fullMax = hasBackendBase ? 0 : profile.BaseMax;
                ItemTooltip.Instance.ShowGear(g, target, null, true,
                    fullMax,
                    a.IsPurchased ? Text("TEXT_VESSEL_PURCHASE_BIND_NOTICE") : null,
                    a.IsPurchased, false);
                return;
            }
            var it = (ItemType)a.ItemType;
            if (ItemTooltip.IsSupported(it)) ItemTooltip.Instance.ShowItem(it, a.ItemId, target, false, true);
        }
        /// <summary>
        /// Static because the tooltip is shared. It is called before cells are destroyed and before
        /// the window hides.
        /// </summary>
        private static void HideTip()
        {
            if (ItemTooltip.Instance != null) ItemTooltip.Instance.Hide();
        }

        // ===================== 프레임 =====================
        private void BuildFrame()
        {
            // Builds or adopts the window layout. Each part is first looked up by name among
            // existing children, so a hand-placed scene object keeps its layout, and is built in
            // code only when missing. Buttons found this way have their listeners replaced. It
            // ends by attaching the drop target and pointing it at this window.
            if (_frameBuilt) return;
            _frameBuilt = true;
            var frame = (RectTransform)transform;
            frame.anchorMin = frame.anchorMax = frame.pivot = new Vector2(0.5f, 0.5f);
            frame.anchoredPosition = Vector2.zero;
            frame.sizeDelta = new Vector2(W, H);
            // The font comes from the game log UI, or else from any text already in the scene;
            // without either, texts keep the TextMeshPro default.
            _font = GameLogUI.ResolveFont();
            if (_font == null)
            {
                var firstText = GameObject.FindFirstObjectByType<TextMeshProUGUI>();
                if (firstText != null) _font = firstText.font;
            }
            var handle = DeskPopupFrame.Build(gameObject, Text("TEXT_TRADE_VESSEL"), new Vector2(W, H), _font, () => CloseIfOpen());
            _panel = frame;
            _title = handle.title;
            DeskPopupFrame.AddHelpButton(handle, "vessel");

            // 탭 버튼
            _tabSell = FocButton("TabSell", Text("TEXT_VESSEL_TAB_SELL"), () => SetTab(0));
            if (_tabSell == null)
            {
                _tabSell = MakeButton(_panel, "TabSell", Text("TEXT_VESSEL_TAB_SELL"), 24, () => SetTab(0));
                var trt = (RectTransform)_tabSell.transform;
                AnchorTop(trt); trt.sizeDelta = new Vector2(180f, 48f); trt.anchoredPosition = new Vector2(-95f, -100f);
            }
            _tabReceived = FocButton("TabReceived", Text("TEXT_VESSEL_TAB_RECEIVED"), () => SetTab(1));
            if (_tabReceived == null)
            {
                _tabReceived = MakeButton(_panel, "TabReceived", Text("TEXT_VESSEL_TAB_RECEIVED"), 24, () => SetTab(1));
                var trt = (RectTransform)_tabReceived.transform;
                AnchorTop(trt); trt.sizeDelta = new Vector2(180f, 48f); trt.anchoredPosition = new Vector2(95f, -100f);
            }
            var slotsTr = transform.Find("Slots");
            _slotsHeader = slotsTr != null ? slotsTr.GetComponent<TextMeshProUGUI>() : null;
            if (_slotsHeader == null)
            {
                _slotsHeader = MakeText(_panel, "Slots", "", 22, new Vector2(0f, -156f), new Vector2(592f, 30f));
                AnchorTop(_slotsHeader.rectTransform);
                _slotsHeader.alignment = TextAlignmentOptions.Center;
                _slotsHeader.color = new Color(0.85f, 0.85f, 0.6f, 1f);
            }

            var bodyTr = transform.Find("Body");
            if (bodyTr != null)
            {
                _body = (RectTransform)bodyTr;
                // A found Body is expected to hold a Grid child, and its existing scroll and
                // layout settings are kept as they are.
                _grid = bodyTr.Find("Grid") as RectTransform;
            }
            else
            {
                var bodyGo = new GameObject("Body", typeof(RectTransform), typeof(RectMask2D), typeof(ScrollRect));
                bodyGo.transform.SetParent(_panel, false);
                _body = (RectTransform)bodyGo.transform;
                AnchorTop(_body);
                // The body is a clipped, vertically scrolling viewport, 600 by 540, starting 190
                // pixels below the top.
                _body.sizeDelta = new Vector2(600f, 540f);
                _body.anchoredPosition = new Vector2(0f, -190f);
                var gridGo = new GameObject("Grid", typeof(RectTransform), typeof(GridLayoutGroup), typeof(ContentSizeFitter));
                gridGo.transform.SetParent(_body, false);
                _grid = (RectTransform)gridGo.transform;
                _grid.anchorMin = new Vector2(0f, 1f); _grid.anchorMax = new Vector2(1f, 1f);
                _grid.pivot = new Vector2(0.5f, 1f);
                _grid.offsetMin = new Vector2(0f, 0f); _grid.offsetMax = new Vector2(0f, 0f);
                var grid = gridGo.GetComponent<GridLayoutGroup>();
                grid.cellSize = new Vector2(CELL, CELL);
                grid.spacing = new Vector2(12f, 12f);
                grid.padding = new RectOffset(10, 10, 4, 4);
                grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                // Five fixed columns; rows grow with the content because the fitter sizes the grid
                // to its preferred height.
                grid.constraintCount = 5;
                gridGo.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
                var scroll = bodyGo.GetComponent<ScrollRect>();
                scroll.content = _grid;
                scroll.viewport = _body;
                scroll.horizontal = false; scroll.vertical = true;
                scroll.scrollSensitivity = 28f;
                scroll.movementType = ScrollRect.MovementType.Clamped;
            }
            // Built after the body so the mask can copy the body's rectangle.
            BuildAccessMask();

            var emptyTr = transform.Find("EmptyHint");
            _emptyHint = emptyTr != null ? emptyTr.GetComponent<TextMeshProUGUI>() : null;
            if (_emptyHint == null)
            {
                _emptyHint = MakeText(_panel, "EmptyHint", Text("TEXT_VESSEL_RECEIVED_EMPTY"), 22, new Vector2(0f, -420f), new Vector2(560f, 80f));
                AnchorTop(_emptyHint.rectTransform);
                _emptyHint.alignment = TextAlignmentOptions.Center;
                _emptyHint.color = HintColor;
            }
            else
            {
                _emptyHint.text = Text("TEXT_VESSEL_RECEIVED_EMPTY");
            }
            // Hidden until RenderGrid finds the receive tab empty.
            _emptyHint.gameObject.SetActive(false);

            // 하단 3버튼
            var btnWh = FocButton("ScWarehouse", Text("TEXT_VESSEL_SC_WAREHOUSE"), OpenWarehouse);
            if (btnWh == null)
            {
                btnWh = MakeButton(_panel, "ScWarehouse", Text("TEXT_VESSEL_SC_WAREHOUSE"), 22, OpenWarehouse);
                // Bottom buttons sit at x -196, 0 and 196, each 186 wide, leaving 10 pixels
                // between neighbours.
                PlaceBottomButton((RectTransform)btnWh.transform, -196f);
            }
            var btnMarket = FocButton("ScMarket", Text("TEXT_VESSEL_SC_MARKET"), OpenSteamMarket);
            if (btnMarket == null)
            {
                btnMarket = MakeButton(_panel, "ScMarket", Text("TEXT_VESSEL_SC_MARKET"), 22, OpenSteamMarket);
                PlaceBottomButton((RectTransform)btnMarket.transform, 0f);
            }
            var btnExtract = FocButton("ScExtract", Text("TEXT_VESSEL_SC_EXTRACT"), OpenExtract);
            if (btnExtract == null)
            {
                btnExtract = MakeButton(_panel, "ScExtract", Text("TEXT_VESSEL_SC_EXTRACT"), 22, OpenExtract);
                PlaceBottomButton((RectTransform)btnExtract.transform, 196f);
            }

            var guideTr = transform.Find("Guide");
            _guide = guideTr != null ? guideTr.GetComponent<TextMeshProUGUI>() : null;
            if (_guide == null)
            {
                _guide = MakeText(_panel, "Guide", "", 18, new Vector2(0f, 14f), new Vector2(592f, 76f));
                var grt = _guide.rectTransform;
                grt.pivot = grt.anchorMin = grt.anchorMax = new Vector2(0.5f, 0f);
                // Guide text is bottom-anchored, 12 pixels above the window's lower edge.
                grt.anchoredPosition = new Vector2(0f, 12f);
                _guide.alignment = TextAlignmentOptions.Center;
                _guide.color = HintColor;
            }
            RefreshGuide();

            var dropTarget = gameObject.GetComponent<VesselDropTarget>();
            if (dropTarget == null)
            {
                dropTarget = gameObject.AddComponent<VesselDropTarget>();
            }
            // Set every time, so a reused drop target refers to this instance.
            dropTarget.owner = this;
        }

        /// <summary>
        /// The receive tab shows the binding notice; the sell tab shows three guide lines.
        /// </summary>
        private void RefreshGuide()
        {
            if (_guide == null) return;
            _guide.text = _tab == 1
                ? Text("TEXT_VESSEL_PURCHASE_BIND_NOTICE")
                : Text("TEXT_VESSEL_GUIDE_1") + "\n" + Text("TEXT_VESSEL_GUIDE_2") + "\n" + Text("TEXT_VESSEL_GUIDE_3");
        }

        /// <summary>
        /// Online mode, a client instance and authentication are all required before any market
        /// call.
        /// </summary>
        private static bool HasOnlineMarketSession()
        {
            return OnlineMode.Enabled && ApiClient.Instance != null && ApiClient.Instance.IsAuthenticated;
        }
        /// <summary>
        /// Gate for selling and depositing. After the market switch and session checks, either
        /// restriction flag blocks, and the first failing reason is shown.
        /// </summary>
        private bool EnsureSellAccess()
        {
            string alias = null;
            if (!ApiConfig.MarketEnabled) alias = "TEXT_MARKET_ERR_NOT_READY";
            else if (!HasOnlineMarketSession()) alias = "TEXT_VESSEL_OFFLINE";
            else if (_sellRestricted || _fullRestricted) alias = "TEXT_MARKET_ERR_RESTRICTED";
            if (alias == null) return true;
            Popup.Notification(Text(alias), 0f);
            return false;
        }
        /// <summary>
        /// Withdrawing is blocked only by the full restriction, so a sell-restricted user can still
        /// take assets out.
        /// </summary>
        private bool EnsureWithdrawAccess()
        {
            string alias = null;
            if (!ApiConfig.MarketEnabled) alias = "TEXT_MARKET_ERR_NOT_READY";
            else if (!HasOnlineMarketSession()) alias = "TEXT_VESSEL_OFFLINE";
            else if (_fullRestricted) alias = "TEXT_MARKET_ERR_RESTRICTED";
            if (alias == null) return true;
            Popup.Notification(Text(alias), 0f);
            return false;
        }
        /// <summary>
        /// Creates a dimmed overlay matching the body's rectangle, with a lock icon and a message;
        /// its raycasts stop clicks from reaching the cells. An existing AccessMask child is
        /// reused, with its first text as the message.
        /// </summary>
        private void BuildAccessMask()
        {
            if (_body == null || _panel == null) return;
            var existing = transform.Find("AccessMask");
            if (existing != null)
            {
                _accessMask = existing.gameObject;
                _accessMessage = existing.GetComponentInChildren<TextMeshProUGUI>(true);
                return;
            }
            var maskGo = new GameObject("AccessMask", typeof(RectTransform), typeof(Image));
            maskGo.transform.SetParent(_panel, false);
            var maskRt = (RectTransform)maskGo.transform;
            maskRt.anchorMin = _body.anchorMin; maskRt.anchorMax = _body.anchorMax;
            maskRt.pivot = _body.pivot; maskRt.anchoredPosition = _body.anchoredPosition;
            maskRt.sizeDelta = _body.sizeDelta;
            var mask = maskGo.GetComponent<Image>();
            mask.color = new Color(0.025f, 0.025f, 0.035f, 0.86f);
            mask.raycastTarget = true;  // 제한 중에는 그리드 입력 차단
            var lockGo = new GameObject("Lock", typeof(RectTransform), typeof(Image));
            lockGo.transform.SetParent(maskRt, false);
            var lockRt = (RectTransform)lockGo.transform;
            lockRt.pivot = lockRt.anchorMin = lockRt.anchorMax = new Vector2(0.5f, 0.5f);
            lockRt.sizeDelta = new Vector2(72f, 72f); lockRt.anchoredPosition = new Vector2(0f, 48f);
            var lockImg = lockGo.GetComponent<Image>();
            lockImg.sprite = SingletonObject<ResourceManager>.Instance != null ? SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_CommonIcon", "Lock32x32") : null;
            // The lock image is disabled when the sprite is missing, so no plain white square is
            // drawn.
            lockImg.enabled = lockImg.sprite != null; lockImg.preserveAspect = true; lockImg.raycastTarget = false;
            _accessMessage = MakeText(maskRt, "Message", "", 24, new Vector2(0f, -48f), new Vector2(500f, 150f));
            _accessMessage.alignment = TextAlignmentOptions.Center;
            _accessMessage.color = Color.white;
            _accessMessage.fontStyle = FontStyles.Bold;
            _accessMask = maskGo;
            _accessMask.SetActive(false);
        }
        /// <summary>
        /// Uses the same reason order as the access checks, except that the sell restriction masks
        /// only the sell tab while the full restriction masks both tabs.
        /// </summary>
        private void RefreshAccessMask()
        {
            if (_accessMask == null) return;
            string alias = null;
            if (!ApiConfig.MarketEnabled) alias = "TEXT_MARKET_ERR_NOT_READY";
            else if (!HasOnlineMarketSession()) alias = "TEXT_VESSEL_OFFLINE";
            else if (_fullRestricted || (_tab == 0 && _sellRestricted)) alias = "TEXT_MARKET_ERR_RESTRICTED";
            bool show = alias != null;
            if (_accessMessage != null) _accessMessage.text = show ? Text(alias) : "";
            _accessMask.SetActive(show);
            // Moving it last puts the mask above the grid cells built earlier.
            if (show) _accessMask.transform.SetAsLastSibling();
        }

        /// <summary>
        /// 씬에 미리 배치된 버튼이 있으면 재사용
        /// </summary>
        private Button FocButton(string name, string label, Action onClick)
        {
            // Reuses a scene button with the given name. Listeners are cleared before the new one
            // is added, so repeated builds do not stack handlers, and its first text child takes
            // the label. Returns null when no such button exists, which tells the caller to build
            // one.
            var tr = transform.Find(name);
            if (tr == null) return null;
            var b = tr.GetComponent<Button>();
            if (b == null) return null;
            b.onClick.RemoveAllListeners();
            if (onClick != null) b.onClick.AddListener(() => onClick());
            var tmp = tr.GetComponentInChildren<TextMeshProUGUI>(true);
            if (tmp != null && label != null) tmp.text = label;
            return b;
        }
        /// <summary>
        /// Bottom-anchored 186 by 50 button, 100 pixels above the lower edge, tinted with the
        /// inactive tab colour.
        /// </summary>
        private void PlaceBottomButton(RectTransform r, float x)
        {
            r.pivot = r.anchorMin = r.anchorMax = new Vector2(0.5f, 0f);
            r.sizeDelta = new Vector2(186f, 50f);
            r.anchoredPosition = new Vector2(x, 100f);
            var img = r.GetComponent<Image>();
            if (img != null) img.color = TabOffColor;
        }

        /// <summary>
        /// Localized text lookup; without the text table, the alias itself is returned.
        /// </summary>
        private static string Text(string alias) => SingletonObject<DataText>.Instance != null ? SingletonObject<DataText>.Instance.GetText(alias) : alias;
        private static void ConfigureCooldownLabel(TextMeshProUGUI label)
        {
            // Cooldown labels use wide boxes with dynamic digits, so one frame
            // could wrap after the cell ignored the generated preferred width.
            if (label == null) return;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Overflow;
        }
        /// <summary>
        /// Examples: 1 day 2 h 3 m 4 s gives D-1 02:03:04, 1 h 5 m gives 1:05:00, 4 m 7 s gives
        /// 4:07, and zero gives 0:00.
        /// </summary>
        private static string FormatSpan(TimeSpan t)
        {
            if (t.TotalDays >= 1.0)
                return $"D-{(int)t.TotalDays} {t.Hours:00}:{t.Minutes:00}:{t.Seconds:00}";
            if (t.TotalHours >= 1.0)
                return $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}";
            return $"{t.Minutes}:{t.Seconds:00}";
        }
        private static void SetImgColor(Button b, Color c)
        {
            var img = b.GetComponent<Image>();
            if (img != null) img.color = c;
        }
        /// <summary>
        /// Prefers a root canvas named Canvas Popup; otherwise picks the root canvas with the
        /// highest sorting order. FindObjectsOfTypeAll also returns assets and hidden objects, so
        /// canvases with hide flags or outside a valid scene are skipped.
        /// </summary>
        private static Canvas FindTopCanvas()
        {
            Canvas best = null;
            var all = Resources.FindObjectsOfTypeAll<Canvas>();
            foreach (var c in all)
            {
                if (c == null || !c.isRootCanvas || c.hideFlags != HideFlags.None || !c.gameObject.scene.IsValid()) continue;
                if (c.name == "Canvas Popup") return c;
                if (best == null || c.sortingOrder > best.sortingOrder) best = c;
            }
            return best;
        }

        // ===================== 빌더 =====================
        private Button MakeButton(RectTransform parent, string name, string label, int fontSize, Action onClick)
        {
            // Button styled by the shared frame, with a stretched, centred label when one is
            // given.
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            var btn = go.GetComponent<Button>();
            DeskPopupFrame.StyleButton(btn);
            if (onClick != null) btn.onClick.AddListener(() => onClick());
            if (!string.IsNullOrEmpty(label))
            {
                var txt = MakeText((RectTransform)btn.transform, "T", label, fontSize, Vector2.zero, Vector2.zero);
                var trt = txt.rectTransform;
                trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one;
                trt.offsetMin = Vector2.zero; trt.offsetMax = Vector2.zero;
                txt.alignment = TextAlignmentOptions.Center;
            }
            return btn;
        }

        /// <summary>
        /// Text object with the window font, white, non-raycasting and top-left aligned. A zero
        /// size leaves the default size so callers can set anchors and offsets afterwards.
        /// </summary>
        private TextMeshProUGUI MakeText(RectTransform parent, string name, string text, int fontSize, Vector2 pos, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<TextMeshProUGUI>();
            if (_font != null) t.font = _font;
            t.text = text; t.fontSize = fontSize;
            t.color = Color.white;
            t.raycastTarget = false;
            t.enableWordWrapping = true;
            t.alignment = TextAlignmentOptions.TopLeft;
            var trt = t.rectTransform;
            if (size != Vector2.zero) trt.sizeDelta = size;
            trt.anchoredPosition = pos;
            return t;
        }

        /// <summary>
        /// Pins the rect to the top centre of its parent, so anchored y values count downward from
        /// the top.
        /// </summary>
        private static void AnchorTop(RectTransform rt)
        {
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
        }

        private static Color Hex(string hex)
        {
            ColorUtility.TryParseHtmlString(hex, out Color c);
            return c;
        }
    }
}
