/*
 * Covers the online side of the player: login boot, offline rewards, DLC ownership hints, and
 * league stage attempts and clears. `applyServerStateAndBoot` rebuilds local storage from the
 * login payload and then calls `initGame`. Offline rewards arrive either with the login response
 * or from a claim whose request id is saved before the call, and that id is removed only once the
 * outcome is settled. League battles go through the `_leagueStage` session: prepare, confirm, then
 * submit the clear or abandon. `_leagueClearInFlightCount` counts running clear submissions.
 * `BeginLeagueExpStage` resets the EXP and gold preview fields, and
 * `rebuildActiveLeagueExpPreviewFromCurrentState` rebuilds the per-hero preview from them.
 */
using DG.Tweening;
using GameStruct;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace TordeTec
{
    public partial class Player : SingletonObject<Player>
    {
        /// <summary>데이터 불일치·업데이트 필요로 세션이 폐기된 동안 업데이트 안내 팝업을 띄워 두고, 닫히면 다시 만든다.</summary>
        private IEnumerator showDataFingerprintPopupUntilQuit()
        {
            // Makes sure a repeated popup creation failure is logged only once per run of the
            // routine, even though creation is retried on every poll.
            bool loggedCreateFailure = false;
            try
            {
                // The condition is checked again on each pass. The loop ends once the session is
                // no longer revoked or the terminal code changes to another value, and the finally
                // block then clears the tracking fields.
                while (ApiClient.SessionRevoked &&
                    (ApiClient.TerminalAuthCode == "DATA_FINGERPRINT_MISMATCH" ||
                     ApiClient.TerminalAuthCode == "CLIENT_UPDATE_REQUIRED"))
                {
                    // A new popup is attempted only when none is tracked and the text table
                    // exists; otherwise the loop just keeps waiting.
                    if (_dataFingerprintPopup == null && SingletonObject<DataText>.Instance != null)
                    {
                        try
                        {
                            string title = SingletonObject<DataText>.Instance.GetText("TEXT_NOTMATCH_VERSION_TITLE");
                            string message = SingletonObject<DataText>.Instance.GetText("TEXT_NOTMATCH_VERSION_CONTENT_1");
                            // If `GetText` returns an empty string or the key itself, no localized
                            // text was found, so fixed English text is used instead.
                            if (string.IsNullOrEmpty(title) || title == "TEXT_NOTMATCH_VERSION_TITLE")
                                title = "Update required";
                            if (string.IsNullOrEmpty(message) || message == "TEXT_NOTMATCH_VERSION_CONTENT_1")
                                message = "A required game update is available. Please install the latest version from Steam.";

                            // Confirming quits the application. The cancel action is null, so
                            // cancelling runs no callback here.
                            _dataFingerprintPopup = Popup.ShowOKCancel(
                                Popup.DefaultSize,
                                title,
                                message,
                                TextAlignmentOptions.Center,
                                () => Application.Quit(),
                                null,
                                "TEXT_APP_CLOSE_TITLE",
                                "TEXT_CANCEL",
                                false);
                        }
                        catch (Exception ex)
                        {
                            if (!loggedCreateFailure)
                            {
                                loggedCreateFailure = true;
                                Debug.LogError("[Online] update-required popup creation failed; retrying: " + ex);
                            }
                        }
                    }
                    // While no popup exists, polls every 0.1 s of unscaled real time, so a paused
                    // time scale does not stall it. Once a popup exists, it rechecks every frame.
                    yield return _dataFingerprintPopup == null
                        ? new WaitForSecondsRealtime(0.1f)
                        : null;
                }
            }
            finally
            {
                // Runs when the loop exits or the iterator is disposed, so both fields read null
                // after the routine ends.
                _dataFingerprintPopup = null;
                _dataFingerprintPopupRoutine = null;
            }
        }

        // 오프라인 보상 claim 실패가 "결과 불확정"인지 판정한다. 응답 없음(HTTP 0/타임아웃/파싱)이나
        // 5xx 등은 결과 불확정으로 보고 offline-claim-id를 지우지 않는다(이중 지급 방지 — 다음 부팅에 재시도).
        // 서버 오류 코드가 붙은 400/401/403/404/422만 결과 확정으로 본다.
        private static bool isIndeterminateClaimFailure(ApiResult<JObject> res)
        {
            // A null result means the callback never delivered a result.
            if (res == null) return true;                              // 코루틴 예외 등 — 안전 측 재시도
            if (res.Ok) return false;
            string code = res.ErrorCode ?? "";
            bool serverCoded =
                code.Length > 0 && !code.StartsWith("NETWORK_") &&     // HTTP 0 → NETWORK_... 코드
                !code.StartsWith("PARSE_ERROR") &&
                !code.StartsWith("HTTP_");                             // status 없는 실패 방어
            // Worked cases: status 422 with a non-empty code that has none of the excluded
            // prefixes is settled (returns false). Status 500 with any code is unsettled. Status
            // 404 with a NETWORK_ code is also unsettled, because the code shows no server answer
            // arrived.
            bool serverDeterminate =
                res.HttpStatus == 400 || res.HttpStatus == 401 ||
                res.HttpStatus == 403 || res.HttpStatus == 404 || res.HttpStatus == 422;
            return !(serverCoded && serverDeterminate);
        }

        /// <summary>
        /// Asks the server for offline rewards under a persisted request id. If the previous
        /// outcome was unsettled, the next boot reuses the same id instead of minting a new one.
        /// </summary>
        private IEnumerator claimOfflineRoutine()
        {
            // claim 봉투 id는 claim 전에 영속하고, 결과가 확정된 경우에만 지운다.
            // 결과 불확정 실패 시에는 id를 유지해 다음 부팅에 재시도된다(상세: isIndeterminateClaimFailure 주석).
            ApiResult<JObject> res = null;
            string claimRequestId = SteamAchievements.LoadOfflineClaimRequestId();
            if (string.IsNullOrEmpty(claimRequestId))
            {
                claimRequestId = ApiClient.NewRequestId();
                // If the new id cannot be saved, no claim is sent at all, because an id that was
                // never stored could not be replayed later.
                if (!SteamAchievements.StoreOfflineClaimRequestId(claimRequestId))
                {
                    Debug.LogWarning("[OnlineOffline] claim 봉투 id 영속 실패 — 이번 부팅 claim 보류");
                    yield break;
                }
            }
            // `res` stays null unless the `OfflineClaim` callback runs, and
            // `isIndeterminateClaimFailure` treats null as unsettled.
            yield return ApiClient.Instance.OfflineClaim(claimRequestId, r => { res = r; });
            if (isIndeterminateClaimFailure(res)) yield break;            // 결과 불확정 → id 유지, 다음 부팅 replay
            // Reaching this point with a failed result means a server-coded rejection with a
            // settled status, so the id is spent.
            if (!res.Ok)
            {
                Debug.LogWarning("[OnlineOffline] /offline/claim 거부: " + res.ErrorCode);
                SteamAchievements.ClearOfflineClaimRequestId();          // 결과 확정 → 무효/소진형
                yield break;
            }
            // 보상 필드가 빠진 2xx 본문은 "0 보상 + 성공"으로 취급하지 않는다(결과 불확정 — id 유지).
            JToken goldTok = res.Data != null ? res.Data["GoldGained"] : null;
            JToken expTok = res.Data != null ? res.Data["ExpGranted"] : null;
            // Both reward fields must be present. A body missing either one keeps the id, instead
            // of being read as zero rewards.
            if (goldTok == null || expTok == null)
            {
                Debug.LogWarning("[OnlineOffline] /offline/claim 2xx 본문 불완전 — id 유지(다음 부팅 replay)");
                yield break;
            }
            long goldGained = (long)goldTok;
            long expGranted = (long)expTok;
            Debug.Log($"[OnlineOffline] 오프라인 보상 gold={goldGained} exp={expGranted}");
            // Only a non-zero reward refreshes state and shows the popup, and the refresh routine
            // finishes before the popup is built.
            if (goldGained > 0 || expGranted > 0)
            {
                yield return refreshStateRoutine();
                presentOfflineRewardPopup(res.Data, goldGained, expGranted, claimRequestId);
            }
            // 골드 보상이 없거나 업적 집계가 영속된 뒤에만 id를 지운다.
            if (goldGained <= 0 || _achOfflineCountedDurable)
            {
                // If gold was granted but the achievement count is not yet durable, the id is
                // kept, so the next boot claims again with the same id.
                SteamAchievements.ClearOfflineClaimRequestId();
            }
        }

        private void presentOfflineRewardFromLogin(LoginResponseDto login)
        {
            // Uses the offline block delivered with the login response, so no separate claim
            // request is made here.
            var off = login?.offline;
            // 리그 방어 결과도 오프라인 보상창에 합친다.
            // offline 객체가 null이어도 결과가 있으면 표시한다.
            bool hasTorrent = login?.leagueDefense?.HasResults == true;
            if (hasTorrent)
            {
                // The copy constructor is used so that adding the LeagueDefense key changes a new
                // object, not the login DTO's own offline object.
                off = off == null ? new JObject() : new JObject(off);
                off["LeagueDefense"] = JObject.FromObject(login.leagueDefense);
            }
            if (off == null)
            {
                Debug.Log("[OnlineOffline] 로그인 정산 오프라인 보상 없음(offline=null)");
                return;
            }
            long gold = 0, exp = 0;
            JToken goldTok = off["GoldGained"];
            if (goldTok != null) gold = (long)goldTok;
            JToken expTok = off["ExpGranted"];
            if (expTok != null) exp = (long)expTok;
            Debug.Log($"[OnlineOffline] 로그인 정산 오프라인 보상 gold={gold} exp={exp}");
            // The popup is considered when gold, EXP, mastery EXP or league defense results are
            // present; a missing mastery field counts as 0. The ACK is sent only if the popup was
            // actually shown now.
            if ((gold > 0 || exp > 0 || ((long?)off["MasteryExpGranted"]).GetValueOrDefault() > 0 || hasTorrent) &&
                presentOfflineRewardPopup(off, gold, exp))
            {
                // If the popup was deferred, `OfflineRewardNeedsPopup` stays set and no ACK is
                // sent yet.
                AckOfflineRewardShown();
            }
        }

        /// <summary>오프라인 보상을 표시했다는 ACK를 서버에 보낸다. 업적 집계가 영속되기 전에는 보류한다.</summary>
        public void AckOfflineRewardShown()
        {
            // Does nothing unless online mode and field authority are on and an `ApiClient`
            // instance exists.
            if (!OnlineMode.Enabled || !ApiConfig.FieldAuthorityEnabled || (UnityEngine.Object)null == (UnityEngine.Object)ApiClient.Instance)
                return;

            // Until the achievement count is durable, no ACK is sent; per the log text, the reward
            // is shown again on the next login.
            if (!_achOfflineCountedDurable)
            {
                Debug.LogWarning("[OnlineOffline] 업적 집계 미영속 — offline-ack 보류(다음 로그인 재표시)");
                return;
            }
            // Each ACK uses a fresh request id. A failure is only logged and nothing is retried
            // here.
            StartCoroutine(ApiClient.Instance.FieldOfflineAck(ApiClient.NewRequestId(), r =>
            {
                if (r == null || !r.Ok)
                    Debug.LogWarning("[OnlineOffline] offline-ack 실패(무해 — 다음 로그인에 재표시): " + (r != null ? r.ErrorCode : "null"));
            }));
        }

        private bool presentOfflineRewardPopup(JObject data, long gold, long exp, string rewardIdFallback = null)
        {
            // `rewardIdFallback` is passed only by the claim path, which supplies its claim
            // request id.
            buildOfflineRewardFromServer(data, gold, exp, rewardIdFallback);
            // 튜토리얼(의뢰) 종료 후에만 표시하고, 표시하지 못하면 연기 상태를 유지한다.
            OfflineRewardNeedsPopup = true;
            if (IsTutorialQuestFinished())
            {
                UIWorld uiw = UnityEngine.Object.FindObjectOfType<UIWorld>();
                // `ShowOfflineReward` reports whether it displayed. Only a true result clears the
                // deferral flag and makes this method return true.
                if (uiw != null && uiw.ShowOfflineReward(offlineReward))
                {
                    OfflineRewardNeedsPopup = false;
                    return true;
                }
            }
            return false;
        }

        /// <summary>서버가 알려 준 자동화 DLC 보유 힌트로 상자 자동 개봉 혜택 여부를 판단한다.</summary>
        public static bool HasAutomationBoxBenefits =>
            RandomBoxAutoOpenRules.HasDlcBenefit(AutomationPopup.IsDevBuild, AutomationOwnershipHint);
        public static event Action DlcOwnershipHintChangedEvent;

        // Whether applying the hint would change it, by the rule ApplyDlcOwnershipHints follows.
        private static bool ownershipHintChanged(string current, string incoming)
        {
            // Only "owned" or "notOwned" count as a change. Null or any other incoming value never
            // does, whatever the current value is.
            return (incoming == "owned" || incoming == "notOwned") && current != incoming;
        }

        /// <summary>서버 소유권 힌트("owned"/"notOwned")를 적용하고, 바뀐 경우 이벤트를 알린다.</summary>
        public static void ApplyDlcOwnershipHints(string automation, string spacePack, string supporter)
        {
            // Each of the three hints is handled on its own; a value other than "owned" or
            // "notOwned" leaves that hint as it is. The event fires at most once per call, even if
            // all three hints change.
            bool changed = false;
            if (automation == "owned" || automation == "notOwned")
            {
                if (AutomationOwnershipHint != automation)
                {
                    AutomationOwnershipHint = automation;
                    changed = true;
                }
            }
            if (spacePack == "owned" || spacePack == "notOwned")
            {
                if (SpacePackOwnershipHint != spacePack)
                {
                    SpacePackOwnershipHint = spacePack;
                    changed = true;
                }
            }
            if (supporter == "owned" || supporter == "notOwned")
            {
                if (SupporterOwnershipHint != supporter)
                {
                    SupporterOwnershipHint = supporter;
                    changed = true;
                }
            }
            if (changed)
            {
                try
                {
                    // An exception thrown by a subscriber is swallowed, so the hints already
                    // applied stay in place.
                    DlcOwnershipHintChangedEvent?.Invoke();
                }
                catch { }
            }
        }

        public static bool IsSpacePackOwnedHint()
        {
            // The dev override that forces "not owned" wins even in a dev build.
            if (DevForceSpacePackNotOwned) return false;
            return AutomationPopup.IsDevBuild || SpacePackOwnershipHint == "owned";
        }

        private void rememberServerSelection(ServerUserDto user)
        {
            // Both stage and difficulty must be at least 1. Otherwise the previously remembered
            // selection and its known flag are left untouched.
            if (user == null || user.SelectedStage < 1 || user.SelectedDifficulty < 1)
                return; // 부분 페이로드는 마지막 유효 값을 유지한다.
            _serverSelectedStage = user.SelectedStage;
            _serverSelectedDifficulty = user.SelectedDifficulty;
            _serverSelectionKnown = true;
        }

        /// <summary>로그인 응답의 서버 상태를 런타임에 적용하고 게임을 시작한다.</summary>
        private void applyServerStateAndBoot(LoginResponseDto login)
        {
            // Once `connectSuccessReceived` is set, later login responses are ignored, so state is
            // applied and the game booted at most once.
            if (connectSuccessReceived) return;
            // Uses 0 when the response or its state is missing.
            _lastServerStateVersion = login?.state != null ? login.state.DataVersion : 0L;
            drawWallet.Reset();
            // Unlike `ApplyDlcOwnershipHints`, these lines assign the values directly, including
            // null or other strings, and raise no change event.
            AutomationOwnershipHint = login?.automationOwnership;
            SpacePackOwnershipHint = login?.spacePackOwnership;
            SupporterOwnershipHint = login?.supporterOwnership;
            MarketRestrictionHud.SetRestricted(login != null && login.marketSellRestricted);
            if (login != null && login.marketSellRestricted)
                TradeVesselPopup.NotifyTradeRestriction();
            // Records the current realtime clock as the time of the last DLC ownership refresh.
            _lastDlcOwnershipRefreshRealtime = Time.realtimeSinceStartup;
            // serverProp 기본값(Level=1/No=1)
            serverProp = new ServerProperty();
            serverProp.ServerLevel = 1;
            serverProp.ServerNo = 1;
            serverMergerProp = new ServerMergerReservationProperty();
            SingletonObject<DataPlay>.Instance.BattleKey = 0L;
            SingletonObject<DataServer>.Instance.SetServerTime(DateTime.Now);

            BinaryLog.SuppressSave = true;

            // From here on, `login` and `login.state` are dereferenced without checks, so this
            // step needs a response that carries state.
            var state = login.state;
            propStorage = ServerStateMapper.BuildStorage(state);
            NormalizeAfterLoad(propStorage);
            InvalidateRuneBonus();
            AutomationConfig = state.AutomationConfig;
            AutomationConfirmedHash = state.AutomationConfirmedHash;
            lastUpdatedTime = Storage.UserProp.LastUpdated;

            // 서버 정보 동기화
            Storage.UserProp.ServerLevel = serverProp.ServerLevel;
            Storage.UserProp.ServerNo = serverProp.ServerNo;
            ServerStateMapper.ApplyProgression(state.User, true);
            // Remembered after progression is applied, and kept only if the user payload carries
            // both a stage and a difficulty.
            rememberServerSelection(state.User);

            CaptureFieldExpBases(false);
            SteamAchievements.ApplyInitialServerCounters(this);
            SingletonObject<DataGame>.Instance.clientStoredData.PropertyStorageVer = 26;
            SingletonObject<DataGame>.Instance.SaveClientStoredData();

            // `initGame` runs last, after storage, progression, EXP bases and achievement counters
            // have all been set from the server state.
            initGame();

        }

        /// <summary>
        /// True only while the current attempt's stage is an act boss stage.
        /// </summary>
        public bool IsActBossBattleActive =>
            _leagueStage.Current != null && LeagueStage.IsActBossStage(_leagueStage.Current.Stage);

        /// <summary>
        /// A counter rather than a flag, so overlapping submissions each hold it until their own
        /// routine ends.
        /// </summary>
        public bool LeagueClearInFlight => _leagueClearInFlightCount > 0;
        public long ServerStateVersion => _lastServerStateVersion;

        // 관측값은 잠긴 영웅·비활성 영웅·비어 있는 영웅 슬롯을 제외한다.
        public BattleStaticObservation CaptureDesiredLeaguePower()
        {
            var projection = Storage.LeagueSkillProjection();
            var heroes = new List<BattleObservationHero>();
            BattleParameterCalculator calculator = new BattleParameterCalculator();
            // Heroes are visited in the normalized formation order, so the observation's hero list
            // follows that order.
            foreach (CreatureType type in HeroFormation.NormalizeOrder(projection.HeroFormationOrder))
            {
                HeroStatusProperty hero = projection.GetEquippedHero(type);
                if (projection.IsHeroInactive(type) ||
                    !IsClassUnlocked(type) ||
                    hero == null)
                {
                    continue;
                }
                // When the total relic level is 0, the default bonus is used and no rule object is
                // built.
                heroes.Add(new BattleObservationHero
                {
                    Type = type,
                    Param = calculator.Calculate(hero, projection, new BattleFormula(), null),
                    Relics = RelicRules.Total(projection.RelicLevels) == 0
                        ? default(RelicContextBonus)
                        : new RelicRules(key => SingletonObject<DataGame>.Instance.CommonData.GetRuleServer(key))
                            .Resolve(projection.RelicLevels)
                });
            }
            return BattleObservationCalculator.Compute(heroes);
        }
        /// <summary>
        /// Returns true, after showing a notice, when the change must be blocked. With gear id 0,
        /// any change is blocked during an act boss battle. With a gear id, only gear that exists
        /// and is equipped on a hero is blocked.
        /// </summary>
        public bool RejectActBossChange(long enhancedGearId = 0L)
        {
            if (!IsActBossBattleActive) return false;
            if (enhancedGearId != 0L)
            {
                var gear = Storage.GetGearInstance(enhancedGearId);
                // 영웅에 장착되지 않은 장비는 막지 않는다.
                if (gear == null || gear.EquippedCreatureType == CreatureType.None)
                    return false;
            }
            Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_ACT_BOSS_CHANGE_BLOCKED"));
            return true;
        }

        private void ReleaseActBossAttempt(LeagueStageSession.Attempt attempt)
        {
            // Acts only on act boss attempts that have a token, and only when an `ApiClient`
            // exists. The abandon request runs as a coroutine on `ApiClient.Instance`.
            if (attempt == null || !LeagueStage.IsActBossStage(attempt.Stage) ||
                string.IsNullOrEmpty(attempt.Token) || ApiClient.Instance == null) return;
            ApiClient.Instance.StartCoroutine(ApiClient.Instance.AbandonBattle(attempt.Token));
        }

        public bool LeagueAttemptInProgress => _leagueStage.Current != null;
        public bool LeagueStartBlocked => _leagueStage.StartBlocked;
        /// <summary>진행 중인 리그 시도의 편성. 시도가 없으면 null.</summary>
        public ActiveStageFormation ActiveLeagueFormation => _leagueStage.Current?.Formation;
        /// <summary>
        /// When the attempt has a start observation, the relic levels snapshotted with the attempt
        /// are used; otherwise the current stored levels are used.
        /// </summary>
        public byte[] ActiveBattleRelicLevels => _leagueStage.Current?.StartObservation == null
            ? Storage.RelicLevels
            : _leagueStage.Current.RelicLevels;

        /// <summary>
        /// Returns the session's enumerator without running it, so the caller has to start it as a
        /// coroutine.
        /// </summary>
        public IEnumerator PrepareLeagueBattle(int stage, int difficulty, Action<bool> onReady)
        {
            // 외부 저장·전투·전환 규칙은 세션 클래스로 격리하고 Player는 서버 요청 근거만 제공한다.
            return _leagueStage.Prepare(new LeagueStageSource(this), stage, difficulty, onReady);
        }

        public bool ConfirmLeagueBattleObservation(BattleStaticObservation observation)
        {
            // On failure, logs the session's reason along with the expected and actual parameter
            // digests for comparison.
            bool confirmed = _leagueStage.Confirm(new LeagueStageSource(this), observation);
            if (!confirmed)
                UnityEngine.Debug.LogWarning("BATTLE_START_CONFIRM_FAILED reason=" + _leagueStage.ConfirmationFailure +
                    " expectedDigest=" + _leagueStage.Current?.StartObservation?.ParamDigest +
                    " actualDigest=" + observation?.ParamDigest);
            return confirmed;
        }

        public void AbandonLeagueBattleObservation()
        {
            // `Current` is read before `Cancel`, so the act boss attempt is released with its
            // token before the session drops it.
            ReleaseActBossAttempt(_leagueStage.Current);
            _leagueStage.Cancel();
        }

        public void SubmitLeagueClear(
            int stage, int difficulty, long kills, double elapsedSeconds, int achToken = 0,
            BattleStaticObservation clearObservation = null)
        {
            // The attempt is kept for the audit only if it matches the submitted stage and
            // difficulty. Otherwise null is passed and the release and completion steps are
            // skipped.
            var auditAttempt = _leagueStage.Current;
            if (auditAttempt != null && (auditAttempt.Stage != stage || auditAttempt.Difficulty != difficulty))
                auditAttempt = null;
            // Captures the preview generation now. A later `BeginLeagueExpStage` increments it, so
            // the kill display of this clear can still be discarded by its own generation.
            int submittedPreviewGeneration = _leagueExpPreviewGeneration;
            // Incremented before the routine starts. If `StartCoroutine` throws, the catch block
            // undoes it and rethrows.
            _leagueClearInFlightCount++;
            try
            {
                // 코루틴 시작이 실패하면 진행 중 카운트를 되돌린다.
                ApiClient.Instance.StartCoroutine(
                    submitClearTrackedRoutine(
                        stage, difficulty, kills, elapsedSeconds, achToken, submittedPreviewGeneration, auditAttempt, clearObservation));
            }
            catch
            {
                _leagueClearInFlightCount--;
                throw;
            }
        }

        private IEnumerator submitClearTrackedRoutine(
            int stage, int difficulty, long kills, double elapsedSeconds, int achToken, int previewGeneration,
            LeagueStageSession.Attempt auditAttempt, BattleStaticObservation clearObservation)
        {
            try
            {
                yield return submitLeagueClearRoutine(
                    auditAttempt, achToken, stage, difficulty, elapsedSeconds, kills, clearObservation, previewGeneration);
            }
            finally
            {
                // These steps run whether the submit routine finishes, throws or is disposed. The
                // decrement is guarded so the counter never goes below zero.
                discardLeagueKillDisplay(previewGeneration, true);
                if (_leagueClearInFlightCount > 0) _leagueClearInFlightCount--;
                if (auditAttempt != null)
                {
                    ReleaseActBossAttempt(auditAttempt);
                    // Completes the same attempt captured at submit time, even if a newer attempt
                    // started in the meantime.
                    _leagueStage.Complete(auditAttempt);
                }
            }
        }

        /// <summary>
        /// Worked cases: "12.7" gives 12; "-3", "0" and "NaN" give 0; "1e30" and infinity give
        /// `long.MaxValue`. Any exception also gives 0.
        /// </summary>
        private static long ParseClearGoldGained(JObject grant)
        {
            try
            {
                if (grant == null) return 0L;
                // Accepts either PascalCase or camelCase keys.
                JToken gold = grant["GoldGained"] ?? grant["goldGained"];  // 경로별 케이스 이원화 방어
                if (gold == null) return 0L;
                double raw;
                if (!double.TryParse(gold.ToString(),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out raw) ||
                    double.IsNaN(raw) || raw <= 0.0)
                    return 0L;
                return raw >= long.MaxValue ? long.MaxValue : (long)Math.Floor(raw);
            }
            catch
            {
                return 0L;
            }
        }

        /// <summary>
        /// Returns null, not 0, when the field is missing, not an integer (for example "12.5") or
        /// negative. `AddLeagueClearLog` then leaves the EXP segment out of the message.
        /// </summary>
        private static long? ParseClearExpGained(JObject grant, bool mastery = false)
        {
            JToken exp = mastery
                ? grant?["MasteryExpGained"] ?? grant?["masteryExpGained"]
                : grant?["ExpGained"] ?? grant?["expGained"];
            if (exp == null) return null;
            if (!long.TryParse(exp.ToString(), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out long arrived)
                || arrived < 0) return null;
            return arrived;
        }

        /// <summary>
        /// Snapshots the counts of box kinds 0, 1 and 2. Returns null if there is no storage or
        /// reading the counts throws.
        /// </summary>
        private int[] CaptureRandomBoxStashCounts()
        {
            try
            {
                if (Storage == null) return null;
                return new int[] {
                    Storage.GetRandomBoxCount(0),
                    Storage.GetRandomBoxCount(1),
                    Storage.GetRandomBoxCount(2)
                };
            }
            catch
            {
                return null;
            }
        }

        private void AddOnlineBoxAcquireLogLines(int kind, int count)
        {
            if (count <= 0 || SingletonObject<DataText>.Instance == null) return;
            // Writes one log line per box. For example, a count of 200 writes 64 lines, and 0 or
            // negative writes none.
            if (count > 64) count = 64; // cap pathological values.
            string message = SingletonObject<DataText>.Instance.GetTextValue(
                "TEXT_LOG_BOX_ACQUIRE", new object[] { logBoxKindName(kind) });
            if (string.IsNullOrEmpty(message)) return;
            for (int i = 0; i < count; i++)
                GameLog.Add(GameLogCategory.BoxAcquire, message);
        }

        /// <summary>
        /// Needs an array of at least three entries. All three are parsed as non-negative integers
        /// before any line is logged, so a malformed entry returns false with nothing written.
        /// </summary>
        private bool TryAddOnlineBoxAcquireLogs(JObject grant)
        {
            try
            {
                if (grant == null) return false;
                JToken boxesToken = grant["BoxesAdded"] ?? grant["boxesAdded"];
                var boxes = boxesToken as JArray;
                if (boxes == null || boxes.Count < 3) return false;
                int[] added = new int[3];
                for (int i = 0; i < added.Length; i++)
                {
                    if (!int.TryParse(boxes[i].ToString(), System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out added[i]) || added[i] < 0)
                        return false;
                }
                for (int kind = 0; kind < added.Length; kind++)
                    AddOnlineBoxAcquireLogLines(kind, added[kind]);
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[OnlineClear] box acquire log skipped: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Logs the difference between the passed-in snapshot and a fresh one. For example, before
        /// {2,0,1} and after {5,0,0} logs three kind-0 lines and none for the others, since
        /// negative deltas are skipped.
        /// </summary>
        private void AddOnlineBoxAcquireLogsFromStashDelta(int[] before)
        {
            try
            {
                int[] after = CaptureRandomBoxStashCounts();
                if (before == null || after == null || before.Length < 3 || after.Length < 3) return;
                for (int kind = 0; kind < 3; kind++)
                    AddOnlineBoxAcquireLogLines(kind, after[kind] - before[kind]);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[OnlineClear] box acquire delta log skipped: " + ex);
            }
        }

        public void AddLeagueClearLog(int stage, double elapsedSeconds, long goldGained,
            long? expGained = null, long? masteryExpGained = null)
        {
            if (SingletonObject<DataText>.Instance == null) return;
            // NaN, infinity and negative values become 0 seconds.
            double safeElapsed = double.IsNaN(elapsedSeconds) || double.IsInfinity(elapsedSeconds)
                ? 0.0 : Math.Max(0.0, elapsedSeconds);
            TimeSpan elapsed = TimeSpan.FromSeconds(safeElapsed);
            // For example, 75.5 s shows as 1:15.50 and 3725 s as 1:02:05.00.
            string elapsedDisplay = elapsed.TotalHours >= 1.0
                ? elapsed.ToString("h\\:mm\\:ss\\.ff", System.Globalization.CultureInfo.InvariantCulture)
                : elapsed.ToString("m\\:ss\\.ff", System.Globalization.CultureInfo.InvariantCulture);
            string clear = SingletonObject<DataText>.Instance.GetTextValue(
                "TEXT_LOG_STAGE_CLEAR", new object[] { LeagueStage.GetDisplay(stage) });
            // The EXP segment appears whenever a value is given, even 0. The mastery segment
            // appears only when mastery EXP is above 0.
            string message = clear + " · " + elapsedDisplay + " · " +
                CoinText.Amount("+" + UIUtil.ToCommaString(goldGained)) +
                (expGained.HasValue ? " · +" + UIUtil.ToCommaString(expGained.Value) + " EXP" : "") +
                (masteryExpGained.GetValueOrDefault() > 0
                    ? " · " + SingletonObject<DataText>.Instance.GetTextValue(
                        "TEXT_MASTERY_EXP_GAIN",
                        new object[] { masteryExpGained.Value.ToString("N0") })
                    : "");
            GameLog.Add(GameLogCategory.StageClear, message);
        }

        /// <summary>
        /// Treats as unconfirmed a null result, a NETWORK_ or PARSE_ERROR code, status 0 or 408, or
        /// any 5xx status. Any other failure, such as 400 with or without a code, counts as a
        /// confirmed rejection.
        /// </summary>
        private static bool IsLeagueClearOutcomeUnconfirmed(ApiResult<ClearResponseDto> result)
        {
            if (result == null) return true;
            if (result.Ok) return false;
            string code = result.ErrorCode ?? "";
            return code.StartsWith("NETWORK_", StringComparison.Ordinal) ||
                code.StartsWith("PARSE_ERROR", StringComparison.Ordinal) ||
                result.HttpStatus == 0 || result.HttpStatus == 408 ||
                result.HttpStatus >= 500;
        }

        private static string LeagueClearRewardReasonAlias(string code)
        {
            string value = string.IsNullOrWhiteSpace(code) ? "" : code.Trim();
            // The order matters: CHEAT_RATE and CHEAT_STAGE_LOCKED are checked before the general
            // CHEAT_ prefix. A null or blank code falls through to the server reason.
            if (value == "CHEAT_RATE") return "TEXT_LOG_STAGE_REWARD_REASON_RATE";
            if (value == "CHEAT_STAGE_LOCKED" || value.StartsWith("REJECT_", StringComparison.Ordinal))
                return "TEXT_LOG_STAGE_REWARD_REASON_SYNC";
            if (value.StartsWith("CHEAT_", StringComparison.Ordinal))
                return "TEXT_LOG_STAGE_REWARD_REASON_VALIDATION";
            return "TEXT_LOG_STAGE_REWARD_REASON_SERVER";
        }

        private void AddLeagueClearRewardRejectedLog(int stage, string code)
        {
            // The mod hook is called before the text-table check, so it runs even when no log line
            // can be built.
            BrateBex.ModSettings.OnClearRejected(stage, code);
            if (SingletonObject<DataText>.Instance == null) return;
            string reason = SingletonObject<DataText>.Instance.GetText(LeagueClearRewardReasonAlias(code));
            string message = SingletonObject<DataText>.Instance.GetTextValue(
                "TEXT_LOG_STAGE_REWARD_REJECTED",
                new object[] { LeagueStage.GetDisplay(stage), reason });
            if (!string.IsNullOrEmpty(message))
                GameLog.Add(GameLogCategory.StageFail, message);
        }

        private void AddLeagueClearRewardUnconfirmedLog(int stage)
        {
            // As with rejections, the mod hook is called before the text-table check.
            BrateBex.ModSettings.OnClearUnconfirmed(stage);
            if (SingletonObject<DataText>.Instance == null) return;
            string message = SingletonObject<DataText>.Instance.GetTextValue(
                "TEXT_LOG_STAGE_REWARD_UNCONFIRMED",
                new object[] { LeagueStage.GetDisplay(stage) });
            if (!string.IsNullOrEmpty(message))
                GameLog.Add(GameLogCategory.StageFail, message);
        }

        /// <summary>리그 스테이지 시작 시 EXP·골드 미리보기 상태를 초기화하고 현재 상태로 다시 만든다.</summary>
        public void BeginLeagueExpStage(int stage, int difficulty)
        {
            // Clears every accumulator from the previous stage. Incrementing the generation
            // separates clears submitted earlier, which hold the old generation, from this stage.
            _leagueExpPreviewSettlementGeneration = null;
            _leagueExpPreviewGeneration++;
            _leagueExpPreviewMembers.Clear();
            _leagueExpPreviewRawTotal = 0.0;
            _leagueExpPreviewPartyCount = 0;
            _leagueGoldPreviewRawTotal = 0.0;
            _leagueGoldPreviewWhole = 0L;
            _leaguePreviewUsesKillCounts = false;
            _leaguePreviewNormalKills = 0L;
            _leaguePreviewStageBossKills = 0L;
            _leaguePreviewActBossKills = 0L;
            _fieldKillGoldDisplayDelta = 0L;
            // Stage and difficulty values below 1 are clamped to 1.
            _leagueExpPreviewStage = stage < 1 ? 1 : stage;
            _leagueExpPreviewDifficulty = difficulty < 1 ? 1 : difficulty;
            // Without storage, the preview stays inactive and the display maps are not cleared.
            _leagueExpPreviewActive = Storage != null;
            if (!_leagueExpPreviewActive) return;
            // Clearing both maps means the rebuild starts from each hero's stored EXP, with no
            // value preserved from before.
            _displayExpByType.Clear();
            _authoritativeDisplayExpByType.Clear();
            rebuildActiveLeagueExpPreviewFromCurrentState();
        }

        /// <summary>Rebases the current stage's pending presentation after server state changes.</summary>
        private void rebuildActiveLeagueExpPreviewFromCurrentState()
        {
            _leagueExpPreviewMembers.Clear();
            _leagueExpPreviewPartyCount = 0;
            if (!_leagueExpPreviewActive || Storage == null) return;
            // In kill-count mode, the raw totals are recalculated, and the whole-gold preview
            // becomes the field gold display delta.
            if (_leaguePreviewUsesKillCounts)
            {
                recalculateOnlineLeagueKillRawTotals();
                _leagueGoldPreviewWhole = floorLeaguePreview(_leagueGoldPreviewRawTotal);
                _fieldKillGoldDisplayDelta = _leagueGoldPreviewWhole;
            }
            // Walks every enum value from Knight through Rogue. The class id follows (value − 1) ×
            // 100 + 1; for example, value 3 gives 201.
            for (CreatureType type = CreatureType.Knight; (int)type <= (int)CreatureType.Rogue; type++)
            {
                int classId = ((int)type - 1) * 100 + 1;
                HeroStatusProperty hero = Storage.GetHeroStatus(type, classId);
                if (hero == null) continue;
                double baseExp = hero.Exp;
                // Keeps the higher of the stored EXP and the last authoritative display value, so
                // a rebuild from older state never lowers the displayed EXP.
                if (_authoritativeDisplayExpByType.TryGetValue(type, out double preserved) && preserved > baseExp)
                    baseExp = preserved;
                _authoritativeDisplayExpByType[type] = baseExp;
                _displayExpByType[type] = baseExp;
                // Online, only heroes in the active attempt's formation count. Offline, a hero
                // counts if its class is unlocked, it is active, and it has an equipped hero.
                bool eligibleVisiblePreview = OnlineMode.Enabled
                    ? ActiveLeagueFormation != null && ActiveLeagueFormation.Contains(type)
                    : IsClassUnlocked(type) && !Storage.IsHeroInactive(type) &&
                        Storage.GetEquippedHero(type) != null;
                if (!eligibleVisiblePreview)
                    continue;
                _leagueExpPreviewPartyCount++;
                _leagueExpPreviewMembers[type] = new LeagueExpPreviewMember
                {
                    BaseExp = baseExp,
                    OverlevelMult = GetOverlevelExpMult(type,
                        _leagueExpPreviewStage, _leagueExpPreviewDifficulty)
                };
            }
            // With no eligible members, nothing is split, which also avoids dividing by zero.
            if (_leagueExpPreviewPartyCount <= 0) return;
            foreach (var pair in _leagueExpPreviewMembers)
            {
                HeroStatusProperty hero = Storage.GetHeroStatus(pair.Key, ((int)pair.Key - 1) * 100 + 1);
                if (hero == null || hero.Level >= 100) continue;
                // For example, a raw total of 300 split across 3 members with a multiplier of 1.5
                // gives 150 preview EXP on top of the base. Heroes at level 100 or above are
                // skipped.
                double raw = _leagueExpPreviewRawTotal / _leagueExpPreviewPartyCount *
                    pair.Value.OverlevelMult;
                pair.Value.PreviewWholeExp = floorLeaguePreview(raw);
                applyDisplayedExp(pair.Key, hero, pair.Value.BaseExp + raw);
            }
        }
    }
}
