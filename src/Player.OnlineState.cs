/*
 * Keeps the player's local state in line with server snapshots and runs online and market actions
 * against the API. refreshStateRoutine fetches the full player state with up to three attempts and
 * passes it to applyServerSnapshot. That method rebuilds the property storage and applies
 * progression, and only then broadcasts change events through raiseGuardedEach, where a throwing
 * subscriber is counted by recordSnapshotFault instead of stopping the rest. Action responses that
 * carry a state snapshot are applied directly after bumping _refreshSeq, so an older GET still in
 * flight is discarded, and they fall back to a full reload when the snapshot is missing or
 * rejected. Market actions keep one request id per operation key until the server gives a definite
 * answer, retry transient failures with that same id and reload state afterwards, all under a
 * blocking-loading lease.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using FreeNet;
using GameStruct;
using DG.Tweening;
using UnityEngine.EventSystems;

namespace TordeTec
{
    /// <summary>
    /// 온라인 모드 상태 동기화·온라인 액션·거래소 전용 partial 파일.
    /// </summary>
    public partial class Player : SingletonObject<Player>
    {
        // ==================== Refresh & Apply ====================

        IEnumerator refreshStateRoutine(Action onDone = null, bool includeSelection = false,
            int? includeSelectionLeaguePreviewGeneration = null,
            int? settleLeaguePreviewGeneration = null,
            bool refreshDlc = false, Action<bool> onSettled = null,
            long? expectedSession = null)
        {
            // Bails out before any request when the session is revoked or the caller's session is
            // no longer current. Both callbacks still fire, with onSettled reporting false, so a
            // caller waiting on them is not left hanging.
            if (ApiClient.SessionRevoked ||
                (expectedSession.HasValue && !ApiClient.Instance.IsCurrentSession(expectedSession.Value)))
            {
                if (onDone != null) onDone();
                if (onSettled != null) onSettled(false);
                yield break;
            }

            // Each run claims a new sequence number. A later refresh, or an action snapshot that
            // bumps _refreshSeq, makes this run stale, and that is checked after every await
            // below.
            int seq = ++_refreshSeq;
            ApiResult<ServerPlayerStateDto> res = null;
            bool applied = false;

            // Up to three fetch attempts. The realtime waits are 0.5s after the first and 1.0s
            // after the second (0.5f * attempt), so backoff adds at most 1.5s.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                res = null;
                // DLC ownership refresh is asked for only on the first attempt; retries just
                // re-read state.
                bool shouldRefreshDlc = refreshDlc && attempt == 1;
                yield return ApiClient.Instance.GetPlayerState(shouldRefreshDlc, r => { res = r; }, expectedSession);

                // After the await, a newer refresh or a session change means another routine owns
                // the result. This run reports not settled and exits without applying anything.
                if (seq != _refreshSeq ||
                    (expectedSession.HasValue && !ApiClient.Instance.IsCurrentSession(expectedSession.Value)))
                {
                    if (onDone != null) onDone();
                    if (onSettled != null) onSettled(false);
                    yield break; // 더 최신 재로드가 시작됨
                }

                if (res != null && res.Ok && res.Data != null)
                {
                    // Selection is applied only if the caller's league preview generation still
                    // matches the current one. For example, a request made at generation 4 while
                    // _leagueExpPreviewGeneration is now 5 drops selection for this apply.
                    bool applyIncludeSelection = includeSelection &&
                        (!includeSelectionLeaguePreviewGeneration.HasValue ||
                         includeSelectionLeaguePreviewGeneration.Value == _leagueExpPreviewGeneration);
                    try
                    {
                        bool snapshotApplied = applyServerSnapshot(res.Data, applyIncludeSelection,
                            settleLeaguePreviewGeneration);
                        // A snapshot skipped as stale still counts as success when selection was
                        // not requested. Only a rejected apply that includes selection forces
                        // another attempt.
                        applied = snapshotApplied || !applyIncludeSelection;
                        if (!applied && attempt < 3)
                            Debug.LogWarning("[OnlineState] selection rollback snapshot stale — retrying current state");
                    }
                    catch (Exception e)
                    {
                        // Clears the settlement marker for this generation so a failed apply does
                        // not leave it marked; the next attempt may set it again.
                        if (settleLeaguePreviewGeneration.HasValue)
                            clearLeagueKillDisplaySettlementMarker(settleLeaguePreviewGeneration.Value);
                        Debug.LogError($"[OnlineState] 스냅샷 적용 예외({attempt}/3) 재시도: {e}");
                    }
                    if (applied) break;
                }
                else if (attempt < 3)
                {
                    Debug.LogWarning($"[OnlineState] 재로드 실패({attempt}/3) 재시도: {(res == null ? "null" : res.ErrorCode)}");
                }

                // No wait follows the final attempt.
                if (attempt < 3)
                    yield return new WaitForSecondsRealtime(0.5f * attempt);
            }

            // After three unsuccessful attempts onDone still runs so the UI refreshes, but
            // onSettled receives false.
            if (!applied)
            {
                // 끝내 실패 — onDone(UI 새로고침)은 그대로 호출
                Debug.LogError("[OnlineState] 상태 재로드 최종 실패 → 로컬 유령 상태 잔존 가능(다음 액션/재부팅 시 정정): "
                    + (res == null ? "null" : res.Ok ? "apply_failed" : res.ErrorCode));
                if (onDone != null) onDone();
                if (onSettled != null) onSettled(false);
                yield break;
            }
            // The DLC refresh timestamp is updated on every successful apply, even when refreshDlc
            // was false.
            _lastDlcOwnershipRefreshRealtime = Time.realtimeSinceStartup;
            if (onDone != null) onDone();
            if (onSettled != null) onSettled(true);
        }

        /// <summary>자동화 설정 변경 통지(서버 스냅샷 적용 후).</summary>
        public static event Action AutomationConfigChangedEvent;

        /// <summary>
        /// Returns false only for a null dto or one older than the last applied version; otherwise
        /// it replaces the storage and returns true. Exceptions from building or normalizing the
        /// storage reach the caller. The version guard ignores non-positive versions: with v12
        /// applied, v11 is skipped, while v0 is applied but leaves the recorded version at 12.
        /// </summary>
        bool applyServerSnapshot(ServerPlayerStateDto dto, bool includeSelection,
            int? settleLeaguePreviewGeneration = null)
        {
            if (dto == null) return false;
            // 구식 스냅샷(이미 적용한 dataVersion보다 낮음) 방어 폐기 —
            // 뒤늦은 낡은 스냅샷이 더 새 상태를 되덮지 않게 한다.
            if (dto.DataVersion > 0 && dto.DataVersion < _lastServerStateVersion)
            {
                Debug.Log($"[OnlineState] 구식 스냅샷 스킵 v{dto.DataVersion} < v{_lastServerStateVersion}");
                return false;
            }

            // 인벤 적용이 서버 레이아웃을 덮어쓰기 전에 미전송 로컬 정렬 보존.
            List<InventorySlotProperty> preservedInvLayout =
                ((_layoutDirtyOnline || _layoutSubmitRunning) && propStorage != null)
                    ? propStorage.InventoryLayout : null;
            // Presets are read before the storage swap. Stage skills are cancelled only when the
            // incoming StageSelectionRevision is strictly greater, e.g. 3 to 4, but not 4 to 4.
            HeroSkillPresets previousPresets = propStorage?.SkillPresets;
            bool cancelStageSkills = previousPresets != null && dto.SkillPresets != null &&
                dto.SkillPresets.StageSelectionRevision > previousPresets.StageSelectionRevision;
            // 적용 중에도 이벤트 구독자가 변경을 관찰할 수 있으므로,
            // 전체 storage 교체가 끝난 뒤에만 변경 이벤트를 방송한다.
            var storage = ServerStateMapper.BuildStorage(dto);
            {
                // The server's gold passes through drawWallet.Reconcile with the user number and
                // data version, and the result replaces the confirmed value before the storage is
                // published.
                var confirmed = storage.UserProp.Gold;
                storage.UserProp.Gold = drawWallet.Reconcile(
                    storage.UserProp.UserNo, dto.DataVersion, confirmed);
            }
            // 로컬 정렬 보존.
            if (preservedInvLayout != null)
                storage.InventoryLayout = preservedInvLayout;
            // Normalization runs on the new storage before it is assigned, so propStorage is never
            // set to an unnormalized storage here.
            NormalizeAfterLoad(storage);
            if (cancelStageSkills)
            {
                // Runs while propStorage still holds the previous storage, so the "before"
                // subscribers and SkillManager act on the old presets.
                raiseGuardedEach("StagePresetBefore", StagePresetDeactivatingEvent, h => h.Invoke());
                if (SingletonObject<SkillManager>.Instance != null)
                    SingletonObject<SkillManager>.Instance.CancelForStagePreset();
            }
            // From here on, every read of propStorage sees the snapshot.
            propStorage = storage;
            // 보존된 정렬 정산. 정산 실패가 상태 적용 전체를 중단시키지 않도록 격리한다.
            if (preservedInvLayout != null)
            {
                // Runs only when a local layout was carried over, after the new storage is in
                // place. A throw is counted and the apply goes on.
                try { ReconcileInventoryLayout(); }
                catch (Exception e) { recordSnapshotFault("InventoryLayoutReconcile", e); }
            }
            // Isolated the same way, so a fault here does not stop progression or events below.
            try { PruneInventoryNewMarks(); }
            catch (Exception e) { recordSnapshotFault("InventoryNewMarks", e); }
            InvalidateRuneBonus();

            // The includeSelection flag from the caller is passed straight through to progression.
            ServerStateMapper.ApplyProgression(dto.User, includeSelection);

            // 레벨업 등으로 서버가 stage를 앞당겼을 때 로컬 선택값도 동기
            rememberServerSelection(dto.User);
            // The marker is set only for the given generation; refreshStateRoutine clears it again
            // if this method throws afterwards.
            if (settleLeaguePreviewGeneration.HasValue)
                markLeagueKillDisplayForSettlement(settleLeaguePreviewGeneration.Value);

            CaptureFieldExpBases(true);

            AutomationConfig = dto.AutomationConfig;
            AutomationConfirmedHash = dto.AutomationConfirmedHash;
            ApplyDlcOwnershipHints(dto.AutomationOwnership, dto.SpacePackOwnership, dto.SupporterOwnership);

            // The version is recorded only after all state is replaced and only when positive. A
            // throw earlier leaves it unchanged, so the same version can be applied again on
            // retry.
            if (dto.DataVersion > 0) _lastServerStateVersion = dto.DataVersion;

            // ---------- 모든 상태 교체 완료 → 구독자용 변경 이벤트 방송 ----------
            raiseGuardedEach("AutomationConfig", AutomationConfigChangedEvent, h => h.Invoke());
            // Each event is raised through raiseGuardedEach with its own tag, so fault counts are
            // kept per event.
            raiseGuardedEach("Inventory", InventoryChangedEvent, h => h.Invoke());
            raiseGuardedEach("Warehouse", WarehouseChangedEvent, h => h.Invoke());
            raiseGuardedEach("RandomBoxStash", RandomBoxStashChangedEvent, h => h.Invoke());
            raiseGuardedEach("Mail", MailChangedEvent, h => h.Invoke());
            try
            {
                // A direct call rather than an event, so it gets its own try block under the
                // "MailNotification" tag.
                if (SingletonObject<ContentsNotification>.Instance != null)
                    SingletonObject<ContentsNotification>.Instance
                        .UpdateNotification(NotificationType.MAIL_REMAINED);
            }
            catch (Exception e) { recordSnapshotFault("MailNotification", e); }
            // Raised with WALLET_GOLD and an amount of 0, since the snapshot reports no specific
            // acquisition.
            raiseGuardedEach("Money", MoneyAcquiredEvent, h => h.Invoke(ItemType.WALLET_GOLD, 0));
            // PropertyStorage가 통째로 교체되어 캡처해 둔 룬 참조가 낡으므로 구독자가 갱신
            raiseGuardedEach("Rune", RuneChangedEvent, h => h.Invoke());
            raiseGuardedEach("Pet", PetChangedEvent, h => h.Invoke());
            raiseGuardedEach("EquippedPet", EquippedPetChangedEvent, h => h.Invoke());
            raiseGuardedEach("Equipment", EquipmentChangedEvent, h => h.Invoke(EquipmentType.PICKAXE));
            raiseGuardedEach("Ability", AbilityChangedEvent, h => h.Invoke());
            raiseGuardedEach("SkillSlot", SkillSlotChangedEvent, h => h.Invoke());
            raiseGuardedEach("HeroSkillLevelUp", HeroSkillLevelUpEvent, h => h.Invoke());
            raiseGuardedEach("SkillLevelUp", SkillLevelUpEvent, h => h.Invoke(0));

            // Covers every CreatureType from MAIN to SPIRIT inclusive; each lambda gets its own
            // copy of the loop value.
            for (CreatureType type = CreatureType.MAIN; type <= CreatureType.SPIRIT; type++)
            {
                var captured = type;
                raiseGuardedEach("HeroChanged", HeroChangedEvent, h => h.Invoke(captured));
            }
            // The activated event comes last, after every other event, pairing with the "before"
            // event raised ahead of the swap.
            if (cancelStageSkills)
                raiseGuardedEach("StagePreset", StagePresetActivatedEvent, h => h.Invoke());
            return true;
        }

        /// <summary>
        /// Applies a snapshot carried by an action response. When it is null, stale or throws, it
        /// falls back to a full refreshStateRoutine, which then reports onSettled itself.
        /// </summary>
        public IEnumerator ApplyServerActionSnapshot(ServerPlayerStateDto carried,
            Action<bool> onSettled = null, long? expectedSession = null)
        {
            // A stale session settles as false without touching state or starting a reload.
            if (expectedSession.HasValue &&
                !ApiClient.Instance.IsCurrentSession(expectedSession.Value))
            {
                if (onSettled != null)
                    onSettled(false);
                yield break;
            }

            bool refreshNeeded = carried == null;
            if (carried != null)
            {
                // A typed action response has ordering authority over an older
                // GET that is already in flight: invalidate that read before
                // applying the response snapshot.
                _refreshSeq++;
                try
                {
                    // A false result means the snapshot was older than the applied version, which
                    // also triggers the fallback GET.
                    if (!applyServerSnapshot(carried, includeSelection: false))
                        refreshNeeded = true;
                }
                catch (Exception e)
                {
                    refreshNeeded = true;
                    Debug.LogError(
                        "[OnlineState] typed action state apply failed (authoritative GET fallback): "
                        + e);
                }
            }

            if (refreshNeeded)
            {
                // onSettled is handed to the reload so it is invoked once, by that routine, and
                // not again here.
                yield return refreshStateRoutine(
                    onDone: null,
                    includeSelection: false,
                    settleLeaguePreviewGeneration: null,
                    onSettled: onSettled,
                    expectedSession: expectedSession);
                yield break;
            }
            if (onSettled != null) onSettled(true);
        }

        /// <summary>
        /// Counts faults per tag in a dictionary that outlives a single snapshot. It logs the first
        /// fault in full, stays silent for counts 2 to 99, and warns at 100, 200 and so on.
        /// </summary>
        static void recordSnapshotFault(string tag, Exception e)
        {
            _snapshotEventFaults.TryGetValue(tag, out int count);
            _snapshotEventFaults[tag] = ++count;
            if (count == 1)
                Debug.LogError($"[OnlineState] snapshot auxiliary/subscriber threw ({tag}): {e}");
            else if (count % 100 == 0)
                Debug.LogWarning($"[OnlineState] snapshot auxiliary/subscriber still throwing ({tag}) x{count}");
        }

        /// <summary>
        /// Walks the invocation list so each subscriber is invoked on its own; one that throws does
        /// not skip those after it.
        /// </summary>
        static void raiseGuardedEach<THandler>(
            string tag, THandler ev, Action<THandler> invoke) where THandler : Delegate
        {
            if (ev == null || invoke == null) return;
            foreach (var raw in ev.GetInvocationList())
            {
                try { invoke((THandler)raw); }
                catch (Exception e) { recordSnapshotFault(tag, e); }
            }
        }

        // ==================== Actions (single in-flight + reqId + single reload) ====================

        // Tags of the online actions in flight, one slot per tag (the mod reads it by name).
        private readonly HashSet<string> _onlineActionsInFlight = new HashSet<string>();

        /// <summary>
        /// Returns false without starting anything when a skill preset selection is pending,
        /// ApiClient is missing, call is null, or the same tag is already in flight. An empty tag
        /// falls back to "OnlineAction", so all untagged actions share one slot. On success the tag
        /// stays in the set when this method returns.
        /// </summary>
        bool submitOnlineAction(Func<string, Action<ApiResult<JObject>>, IEnumerator> call,
            string tag, Action<JObject> onOk = null, bool blockingLoading = false,
            RectTransform blockingLoadingTarget = null)
        {
            if (SkillPresetSelectionPending || ApiClient.Instance == null || call == null) return false;
            string actionTag = string.IsNullOrEmpty(tag) ? "OnlineAction" : tag;
            if (!_onlineActionsInFlight.Add(actionTag)) // 동일 태그 요청 중 무시
            {
                Debug.Log($"[Online:{actionTag}] duplicate click ignored while request is in flight");
                return false;
            }
            // A fresh request id is made for every accepted submission and handed to
            // runOnlineActionWithReplay.
            string reqId = ApiClient.NewRequestId();
            try
            {
                NotifyOnlineActionState(actionTag, true, false);
                var routine = runOnlineActionWithReplay(reqId, call, actionTag, onOk);
                if (blockingLoading)
                    routine = withBlockingLoading(routine, blockingLoadingTarget);
                // The coroutine is hosted on the ApiClient instance, not on this object.
                ApiClient.Instance.StartCoroutine(routine);
            }
            catch
            {
                // If building or starting the routine throws, the tag is released and the UI is
                // told the action stopped before the exception is rethrown.
                _onlineActionsInFlight.Remove(actionTag);
                NotifyOnlineActionState(actionTag, false, false);
                throw;
            }
            return true;
        }

        /// <summary>
        /// Subscriber exceptions are only logged as warnings, so a UI handler cannot break action
        /// bookkeeping.
        /// </summary>
        static void NotifyOnlineActionState(string tag, bool running, bool success)
        {
            try { OnlineActionStateChanged?.Invoke(tag, running, success); }
            catch (Exception e)
            {
                Debug.LogWarning($"[Online:{tag}] UI lifecycle subscriber failed: {e.Message}");
            }
        }

        /// <summary>재시도 가치가 있는 온라인 액션 실패(네트워크/파싱/0/409/429/5xx)인지 판정</summary>
        static bool IsRetriableOnlineFailure<T>(ApiResult<T> result)
        {
            // A null result counts as retriable. Examples: status 0, 409, 429 or 503 give true,
            // and a 404 whose code lacks the NETWORK_ or PARSE_ERROR prefix gives false.
            if (result == null) return true;
            if (result.Ok) return false;
            string code = result.ErrorCode ?? "";
            return code.StartsWith("NETWORK_") || code.StartsWith("PARSE_ERROR")
                || result.HttpStatus == 0 || result.HttpStatus == 409 || result.HttpStatus == 429
                || result.HttpStatus >= 500;
        }

        /// <summary>
        /// Makes a single call with no retry. On failure onDone gets (res, null) and no reload is
        /// made. On success state is applied before onDone, which gets the "result" node when
        /// present.
        /// </summary>
        public IEnumerator RunOnlineActionAwait(string reqId,
            Func<string, Action<ApiResult<JObject>>, IEnumerator> call, string tag,
            Action<ApiResult<JObject>, JObject> onDone)
        {
            ApiResult<JObject> res = null;
            yield return call(reqId, r => { res = r; });

            if (res == null || !res.Ok)
            {
                Debug.LogError($"[Online:{tag}] 실패: {(res == null ? "null" : res.ErrorCode)}");
                try { onDone?.Invoke(res, null); } catch { }
                yield break;
            }

            // 동봉 state가 있으면 먼저 적용하고, 누락/파싱 실패/적용 실패 시 전수 재로드로 폴백
            JObject resultNode = null;
            ServerPlayerStateDto snap = null;
            // The "result" node is read only when "state" is a JObject; otherwise onDone receives
            // the whole Data object.
            if (res.Data != null && res.Data["state"] is JObject stateNode)
            {
                resultNode = res.Data["result"] as JObject;
                try { snap = stateNode.ToObject<ServerPlayerStateDto>(); }
                catch (Exception e)
                {
                    Debug.LogWarning($"[Online:{tag}] 동봉 state 파싱 실패(재로드 폴백): {e.Message}");
                }
            }

            if (snap != null)
            {
                // Bumped before applying, for the same ordering reason as in
                // ApplyServerActionSnapshot.
                _refreshSeq++;
                bool refreshNeeded = false;
                try
                {
                    if (!applyServerSnapshot(snap, includeSelection: false))
                        refreshNeeded = true;
                }
                catch (Exception e)
                {
                    refreshNeeded = true;
                    Debug.LogError($"[Online:{tag}] 동봉 state 적용 실패(정본 재로드 폴백): {e}");
                }
                // The reload runs without a session check or callbacks, and onDone waits until it
                // finishes.
                if (refreshNeeded) yield return refreshStateRoutine(null);
            }
            else yield return refreshStateRoutine(null);

            // Exceptions from onDone are swallowed, as on the failure path.
            try { onDone?.Invoke(res, resultNode ?? res.Data); } catch { }
        }

        // ==================== Market (거래소) ====================

        /// <summary>거래소 사용 가능 여부 — 거래소 활성 + 온라인 모드 + 인증 완료</summary>
        public bool IsMarketAvailable()
        {
            // All four must hold; a missing ApiClient instance short-circuits before
            // IsAuthenticated is read.
            return ApiConfig.MarketEnabled && OnlineMode.Enabled && ApiClient.Instance != null
                && ApiClient.Instance.IsAuthenticated;
        }

        private void ApplyMarketTradeRestriction()
        {
            TradeVesselPopup.NotifyTradeRestriction();
            MarketRestrictionHud.SetRestricted(true);
        }

        /// <summary>
        /// The key "dg:" plus the instance id ties retries of the same gear to one pending request
        /// id.
        /// </summary>
        public void MarketDepositGear(long instanceId, System.Action<bool> onDone = null)
        {
            submitMarketAction("dg:" + instanceId,
                (rid, cb) => ApiClient.Instance.MarketDepositGear(instanceId, rid, cb),
                "MarketDepositGear", "TEXT_VESSEL_DEPOSITED", (ok, _) => {
                // The achievement is credited only when the server accepted the deposit.
                if (ok) SteamAchievements.OnMarketListed(); // actual server listing result
                onDone?.Invoke(ok);
            });
        }

        public void MarketDepositMaterial(GameStruct.ItemType type, int itemId, int quantity,
            System.Action<bool> onDone = null)
        {
            // The key holds type, item id and quantity; e.g. type 3, item 17, quantity 5 gives
            // "dm:3:17:5", and a different quantity gets its own request id.
            submitMarketAction("dm:" + (int)type + ":" + itemId + ":" + quantity,
                (rid, cb) => ApiClient.Instance.MarketDepositMaterial((int)type, itemId, quantity, rid, cb),
                "MarketDepositMaterial", "TEXT_VESSEL_DEPOSITED", (ok, _) => {
                if (ok) SteamAchievements.OnMarketListed(); // actual server listing result
                onDone?.Invoke(ok);
            });
        }

        /// <summary>
        /// Shares the "wd:" key with MarketWithdrawDetailed, so both reuse one pending id for the
        /// same asset.
        /// </summary>
        public void MarketWithdraw(string steamAssetId, System.Action<bool> onDone = null)
        {
            submitMarketAction("wd:" + steamAssetId,
                (rid, cb) => ApiClient.Instance.MarketWithdraw(steamAssetId, rid, cb),
                "MarketWithdraw", "TEXT_VESSEL_WITHDRAWN", (ok, _) => onDone?.Invoke(ok));
        }

        public void MarketWithdrawDetailed(string steamAssetId, System.Action<bool, string> onDone = null)
        {
            // Passes the error code back and defers the not-owned notice so the caller can show
            // its own message.
            submitMarketAction("wd:" + steamAssetId,
                (rid, cb) => ApiClient.Instance.MarketWithdraw(steamAssetId, rid, cb),
                "MarketWithdraw", "TEXT_VESSEL_WITHDRAWN", (ok, code) => onDone?.Invoke(ok, code),
                deferAssetNotOwnedNotice: true);
        }

        /// <summary>
        /// When the market is unavailable, onDone gets null at once and no coroutine or loading
        /// overlay starts.
        /// </summary>
        public void MarketFetchVessel(System.Action<VesselViewDto> onDone, bool notifyError = true)
        {
            if (!IsMarketAvailable())
            {
                onDone?.Invoke(null);
                return;
            }
            ApiClient.Instance.StartCoroutine(withBlockingLoading(
                marketFetchRoutine(onDone, notifyError)));
        }

        /// <summary>
        /// Makes one attempt. A popup appears only when notifyError is set and the server answered
        /// with a failure; a null result, or Ok with no data, yields null silently.
        /// </summary>
        private IEnumerator marketFetchRoutine(System.Action<VesselViewDto> onDone, bool notifyError)
        {
            ApiResult<VesselViewDto> res = null;
            yield return ApiClient.Instance.MarketMine(r => { res = r; });

            if (res == null || !res.Ok || res.Data == null)
            {
                Debug.LogWarning($"[Market:Mine] 실패: {(res == null ? "null" : res.ErrorCode)}");
                if (notifyError && res != null && !res.Ok)
                    Popup.Notification(MarketErrorText(res.ErrorCode));
                onDone?.Invoke(null);
                yield break;
            }

            // Achievement facts are reported before the caller receives the data.
            SteamAchievements.OnMarketFacts(res.Data.HasListed, res.Data.HasSold, res.Data.HasBought);
            onDone?.Invoke(res.Data);
        }

        // ---- 중개 액션 코어: 멱등 reqId(로컬 보존 → 끝까지 재시도) + 액션별 단일 리로드 ----

        private void submitMarketAction(string opKey,
            System.Func<string, System.Action<ApiResult<JObject>>,
                System.Collections.IEnumerator> call,
            string tag, string successAlias, System.Action<bool, string> onDone,
            bool deferAssetNotOwnedNotice = false)
        {
            // Unavailability shows the offline text and settles as (false, null) without reserving
            // a request id.
            if (!IsMarketAvailable())
            {
                Popup.Notification(GetMarketText("TEXT_VESSEL_OFFLINE"));
                onDone?.Invoke(false, null);
                return;
            }
            // An id already stored for this key is reused, so pressing again after exhausted
            // transient retries resends the same id; a new one is made only when none is pending.
            if (!_pendingMarketReqId.TryGetValue(opKey, out string reqId) || string.IsNullOrEmpty(reqId))
            {
                reqId = ApiClient.NewRequestId();
                _pendingMarketReqId[opKey] = reqId; // 실패해도 보존 — 같은 reqId로 끝까지 재시도
            }
            ApiClient.Instance.StartCoroutine(withBlockingLoading(
                marketActionRoutine(opKey, reqId, call, tag, successAlias, onDone,
                    deferAssetNotOwnedNotice)));
        }

        /// <summary>
        /// 코루틴을 ApiClient 전역 로딩 오버레이 lease로 감싼다 — 완료/중단 시 Release.
        /// </summary>
        private static IEnumerator withBlockingLoading(IEnumerator inner, RectTransform target = null)
        {
            // Because this is an iterator, the lease is taken on the first MoveNext, when the
            // coroutine starts, not when withBlockingLoading is called.
            ApiClient.BlockingLoadingLease lease = ApiClient.AcquireBlockingLoadingLease(target);
            try
            {
                // Pumping inner by hand forwards each of its yields, including nested enumerators
                // and waits, to the scheduler as this iterator's own.
                while (inner.MoveNext())
                    yield return inner.Current;
            }
            finally
            {
                // The finally runs when inner ends or throws, or when this iterator is disposed.
                // Inner is disposed first, and the lease is released even if that Dispose throws.
                try
                {
                    // Disposing a generator cancels its remaining delayed continuation.
                    if (inner is IDisposable disposableInner) disposableInner.Dispose();
                }
                finally { ApiClient.ReleaseBlockingLoadingLease(lease); }
            }
        }

        /// <summary>
        /// Tries the call up to four times with the same reqId. Each retry delay is max(0.5 ×
        /// attempt, RetryAfter) plus jitter in [0, 0.35), clamped to [0.5, STORAGE_SYNC_INTERFAL].
        /// For example, attempt 2 with no RetryAfter waits 1.0 to 1.35s, and a RetryAfter of 3
        /// gives 3.0 to 3.35s unless the cap is lower.
        /// </summary>
        private IEnumerator marketActionRoutine(string opKey, string reqId,
            System.Func<string, System.Action<ApiResult<JObject>>,
                System.Collections.IEnumerator> call,
            string tag, string successAlias, System.Action<bool, string> onDone,
            bool deferAssetNotOwnedNotice)
        {
            ApiResult<JObject> res = null;
            // Bounded same-reqId retry for TRANSIENT failures only; definitive rejects
            // return immediately.
            for (int attempt = 1; attempt <= 4; attempt++)
            {
                res = null;
                yield return call(reqId, r => { res = r; });
                // Stops at the first success or the first failure that is not transient.
                if ((res != null && res.Ok) || !IsTransientFailure(res)) break;
                if (attempt < 4)
                {
                    Debug.LogWarning($"[Market:{tag}] 일시 실패({attempt}/4) 같은 reqId 재시도: {(res == null ? "null" : res.ErrorCode)}");
                    float retryAfter = res != null ? (float)res.RetryAfterSeconds : 0f;
                    float delay = UnityEngine.Mathf.Clamp(
                        UnityEngine.Mathf.Max(0.5f * attempt, retryAfter) + UnityEngine.Random.Range(0f, .35f),
                        .5f, Player.STORAGE_SYNC_INTERFAL);
                    yield return new WaitForSecondsRealtime(delay);
                }
            }
            if (res == null || !res.Ok)
            {
                // Transient failures that outlast the retries keep the reqId, show a toast and
                // reload state before reporting failure.
                if (IsTransientFailure(res))
                {
                    // 소진: reqId 보존 — 토스트 후 재조회로 진실 수렴
                    Debug.LogWarning($"[Market:{tag}] 일시적 실패 소진 — reqId 보존 + 상태 재조회: {(res == null ? "null" : res.ErrorCode)}");
                    Popup.Notification(GetMarketText("TEXT_MARKET_ERR_TRANSIENT"));
                    yield return refreshStateRoutine(null);
                }
                else
                {
                    // A definite rejection drops the reqId, so the next attempt for this key gets
                    // a fresh one.
                    _pendingMarketReqId.Remove(opKey); // 명확한 실패만 포기
                    string code = res == null ? null : res.ErrorCode;
                    Debug.LogWarning($"[Market:{tag}] 실패: {code ?? "null"}");
                    // 미보유 거절 안내는 지연 요청한 호출자가 직접 띄운다
                    if (!(deferAssetNotOwnedNotice && code == "MARKET_ASSET_NOT_OWNED"))
                        Popup.Notification(MarketErrorText(code));
                }
                // The raw error code is passed on, or null when there was no result.
                onDone?.Invoke(false, res == null ? null : res.ErrorCode);
                yield break;
            }
            // 응답으로 실제 처리 확인된 reqId만 폐기(이중 차감 방지)
            _pendingMarketReqId.Remove(opKey);
            if (!string.IsNullOrEmpty(successAlias))
                Popup.Notification(GetMarketText(successAlias));
            yield return refreshStateRoutine(null);
            onDone?.Invoke(true, null);
        }

        /// <summary>재시도 가치가 있는 일시적 실패(네트워크/5xx/파싱/503 busy)인지 판정</summary>
        private static bool IsTransientFailure(ApiResult<JObject> res)
        {
            // Stricter than IsRetriableOnlineFailure: 409, 429 and status 0 are not transient
            // here. A 503 counts only with one of the four listed codes, while other 5xx always
            // count; e.g. 502 gives true, and 503 with any other code gives false.
            if (res == null) return true;
            if (res.Ok) return false;
            string c = res.ErrorCode ?? "";
            if (c.StartsWith("NETWORK_") || c.StartsWith("PARSE_ERROR")) return true;
            if (res.HttpStatus == 503)
                return c == "MARKET_SYNC_BUSY" || c == "MARKET_SYNC_UNAVAILABLE"
                    || c == "MARKET_STEAM_UNAVAILABLE" || c == "MARKET_DEPOSIT_PENDING";
            return res.HttpStatus >= 500 && res.HttpStatus < 600;
        }

    }
}
