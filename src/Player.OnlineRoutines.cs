/*
 * Runs server-backed player actions as coroutines and reconciles local state with the server's
 * answer. Each request is sent with one request id, replayed up to four times while the failure is
 * retriable, with longer real-time waits each time, and then either the state snapshot in the
 * response is applied or a full state refresh is run. Online actions and box opening reset their
 * running markers and notify listeners in finally blocks. League clear submission checks the
 * attempt's audit data, then settles achievements, local state, box logs and reward logs by
 * whether the server confirmed, rejected or left the outcome unconfirmed.
 */
using System;
using TMPro;
using System.Numerics;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.IO.Compression;
using I2.Loc;
using DG.Tweening;
using GameStruct;
using Random = UnityEngine.Random;
using UnityEngine.UI;
using AccountSystem;
using LorviLix.Steam;
using FreeNet;
using UnityEngine.Networking;
using Newtonsoft.Json.Linq;

namespace TordeTec
{
    public partial class Player : SingletonObject<Player>
    {
        /// <summary>
        /// Builds a response callback that sets the synthesis feedback tier by comparing the grade
        /// of the granted material with the input grade. For example, with inputGrade 3, a result
        /// of grade 5 or more gives tier 2, grade 4 gives tier 1, and grade 3 or lower gives tier
        /// 0.
        /// </summary>
        private Action<JObject> synthesisResultHandler(GameStruct.ItemType type, int inputGrade)
        {
            return jo =>
            {
                // Both casings of the field name are accepted; a missing, unparsable or
                // non-positive id sends no notification.
                JToken resultToken = jo?["ResultId"] ?? jo?["resultId"];
                if (resultToken != null && int.TryParse(resultToken.ToString(), out int resultId) && resultId > 0)
                {
                    int grade = GetMaterialGradeIndex(type, resultId);
                    int tier = grade >= inputGrade + 2 ? 2 : grade > inputGrade ? 1 : 0;
                    CubePopup.NotifySynthesisResultMaterial(type, resultId, tier);
                }
            };
        }

        /// <summary>
        /// Generic wrapper for one online action: call receives the request id and a result
        /// callback, and the same reqId is passed on every attempt, which the warning log calls
        /// replaying. The finally block always clears this tag's in-flight entry, so callers can
        /// start the same tag again afterwards.
        /// </summary>
        private IEnumerator runOnlineActionWithReplay(string reqId, Func<string, Action<ApiResult<JObject>>, IEnumerator> call, string tag, Action<JObject> onOk)
        {
            bool succeeded = false;
            try
            {
                ApiResult<JObject> completed = null;
                JObject completedNode = null;
                // Stops at the first success or at a failure that IsRetriableOnlineFailure does
                // not class as retriable. Waits are 0.5s, 1.0s and 1.5s after attempts 1 to 3,
                // with none after the fourth, and they use real time so a paused timeScale does
                // not stall them.
                for (int attempt = 1; attempt <= 4; attempt++)
                {
                    // Reset on each attempt so a callback that never fires leaves null and is
                    // treated as a failure, not as the previous attempt's result.
                    completed = null;
                    completedNode = null;
                    yield return RunOnlineActionAwait(reqId, call, tag, (res, resultNode) =>
                    {
                        completed = res;
                        completedNode = resultNode;
                    });
                    if ((completed != null && completed.Ok) || !IsRetriableOnlineFailure(completed))
                        break;
                    if (attempt < 4)
                    {
                        Debug.LogWarning("[Online:" + tag + "] indeterminate response; replaying requestId (" + attempt + "/4)");
                        yield return new WaitForSecondsRealtime(0.5f * attempt);
                    }
                }

                succeeded = completed != null && completed.Ok;
                if (succeeded && onOk != null)
                {
                    // An exception in onOk is only logged: the server already accepted the action,
                    // so it still counts as succeeded.
                    try
                    {
                        onOk(completedNode);
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning("[Online:" + tag + "] 응답 검사 실패(무해): " + e.Message);
                    }
                }

                if (!succeeded)
                {
                    // With a revoked session there is no refresh and no popup; the finally block
                    // still reports the action as failed.
                    if (ApiClient.SessionRevoked)
                        yield break;

                    // Reloads the authoritative state first so the local view matches the server
                    // before the failure message appears.
                    yield return refreshStateRoutine(null, false, null, null, false, null, null);

                    string message = "요청 처리에 실패했습니다. 현재 상태를 다시 불러왔습니다.";
                    if (SingletonObject<DataText>.Instance != null)
                    {
                        // Picks a text key from the error code, some of them only for specific
                        // tags; any code not listed keeps this generic key.
                        string key = "TEXT_CUBE_MSG_ACTION_FAILED";
                        string errorCode = completed != null ? completed.ErrorCode : null;
                        if (errorCode == "ACT_BOSS_CHANGE_BLOCKED")
                            key = "TEXT_ACT_BOSS_CHANGE_BLOCKED";
                        else if (errorCode == "CUBE_QUOTE_CHANGED")
                            key = "TEXT_NOTMATCH_VERSION_CONTENT_1";
                        else if (tag == "Extract" && errorCode == "INSUFFICIENT_GOLD")
                            key = "TEXT_NOT_ENOUGH_GOLD";
                        else if (tag == "Enchant" && errorCode == "NO_FREE_SLOT")
                            key = "TEXT_CUBE_MSG_ENCHANT_KIND_FULL";
                        else if (tag == "BuyOrb")
                        {
                            switch (errorCode)
                            {
                                case "RUNE_PRICE_CHANGED":
                                    key = "TEXT_RUNE_PRICE_CHANGED";
                                    break;
                                case "AUTOMATION_OWNERSHIP_UNKNOWN":
                                    key = "TEXT_ORB_DLC_CHECK_PENDING";
                                    break;
                                case "INSUFFICIENT_GOLD":
                                    key = "TEXT_NOT_ENOUGH_GOLD";
                                    break;
                            }
                        }
                        else if (tag == "ActivatePet")
                        {
                            switch (errorCode)
                            {
                                case "PET_KILL_GATE":
                                    key = "TEXT_PET_ERR_KILL_GATE";
                                    break;
                                case "INSUFFICIENT_GOLD":
                                    key = "TEXT_NOT_ENOUGH_GOLD";
                                    break;
                                case "ALREADY_OWNED":
                                    key = "TEXT_PET_ERR_ALREADY_OWNED";
                                    break;
                                case "PET_PRICE_CHANGED":
                                    key = "TEXT_NOTMATCH_VERSION_CONTENT_1";
                                    break;
                            }
                        }

                        string text = SingletonObject<DataText>.Instance.GetText(key);
                        // GetText returning empty or the key itself is treated as a missing
                        // translation, and the built-in message is kept.
                        if (!string.IsNullOrEmpty(text) && text != key)
                            message = text;
                    }
                    Popup.Notification(message, 0f, false);
                }
            }
            finally
            {
                _onlineActionsInFlight.Remove(tag);
                // succeeded stays false on every early exit, such as the revoked-session break, so
                // listeners get a failed state.
                NotifyOnlineActionState(tag, false, succeeded);
            }
        }

        /// <summary>
        /// A kind of 0 or more opens count boxes of that kind in one request. A negative kind opens
        /// every stored box of kinds 0 to 2, one request per kind that has any, and skips a kind
        /// with a zero count.
        /// </summary>
        private IEnumerator openOnlineBoxesRoutine(int kind, int count)
        {
            List<OpenBoxGrantDto> grants = new List<OpenBoxGrantDto>();
            bool anyOpened = false;
            bool needsRefresh = false;
            // Only a successful response writes this, so after a batch it holds the snapshot from
            // the last kind that opened.
            ServerPlayerStateDto state = null;
            bool stateNotified = false;
            try
            {
                if (kind >= 0)
                {
                    ApiResult<OpenBoxResponseDto> result = null;
                    yield return openBoxWithReplay(kind, count, r => result = r);
                    if (result == null || !result.Ok)
                    {
                        Debug.LogError("[OnlineBox] /box/open 실패(kind=" + kind + "): " + (result != null ? result.ErrorCode : "null"));
                        // On the single-kind path, only a retriable failure forces a refresh; a
                        // definite rejection leaves local state as it is.
                        needsRefresh = IsRetriableOnlineFailure(result);
                        if (result != null && result.ErrorCode == "INVENTORY_FULL" && SingletonObject<DataText>.Instance != null)
                            Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_INVENTORY_FULL"), 0f, false);
                    }
                    else
                    {
                        anyOpened = true;
                        state = result.Data != null ? result.Data.state : null;
                        collectOnlineBoxGrant(kind, result.Data, grants);
                    }
                }
                else
                {
                    for (int boxKind = 0; boxKind < 3; boxKind++)
                    {
                        // A null Storage gives a count of 0, so every kind is skipped and nothing
                        // is sent.
                        int boxCount = Storage == null ? 0 : Storage.GetRandomBoxCount(boxKind);
                        if (boxCount <= 0)
                            continue;

                        ApiResult<OpenBoxResponseDto> result = null;
                        yield return openBoxWithReplay(boxKind, boxCount, r => result = r);
                        if (result == null || !result.Ok)
                        {
                            Debug.LogError("[OnlineBox] /box/open 일괄 실패(kind=" + boxKind + "): " + (result != null ? result.ErrorCode : "null"));
                            if (IsRetriableOnlineFailure(result))
                                needsRefresh = true;
                        }
                        else
                        {
                            anyOpened = true;
                            state = result.Data != null ? result.Data.state : null;
                            collectOnlineBoxGrant(boxKind, result.Data, grants);
                        }
                    }
                }

                // Reported before any refresh so the UI leaves its opening state without waiting;
                // stateNotified stops the finally block from sending it twice.
                NotifyOnlineBoxOpenState(kind, false);
                stateNotified = true;

                // A full refresh runs when any retriable failure happened, or when a box opened
                // but the last successful response had no snapshot to apply.
                if (needsRefresh || (anyOpened && state == null))
                {
                    yield return refreshStateRoutine(null, false, null, null, false, null, null);
                }
                else if (anyOpened)
                {
                    // applyServerSnapshot returning false and applyServerSnapshot throwing both
                    // fall back to the same full refresh.
                    bool fallback = false;
                    try
                    {
                        _refreshSeq++;
                        if (!applyServerSnapshot(state, false, null))
                            fallback = true;
                    }
                    catch (Exception e)
                    {
                        fallback = true;
                        Debug.LogError("[OnlineBox] 동봉 state 적용 실패 — GET 폴백: " + e);
                    }
                    if (fallback)
                        yield return refreshStateRoutine(null, false, null, null, false, null, null);
                }

                if (anyOpened)
                {
                    // Grant feedback and the batch event fire only if at least one request
                    // succeeded; subscriber exceptions are logged and go no further.
                    applyOnlineBoxGrantFeedback(grants);
                    try
                    {
                        OnlineBoxBatchApplied?.Invoke();
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning("[OnlineBox] batch-applied 구독자 예외(무해): " + e.Message);
                    }
                }
            }
            finally
            {
                // Cleared on every exit path so a later open is not blocked.
                _boxOpenRunning = false;
                if (!stateNotified)
                    NotifyOnlineBoxOpenState(kind, false);
            }
        }

        /// <summary>
        /// Submits a league stage clear and settles the result. The stash counts taken first let
        /// box acquisition logs be rebuilt from the change in counts when the grant cannot be
        /// logged directly.
        /// </summary>
        private IEnumerator submitLeagueClearRoutine(GameStruct.LeagueStageSession.Attempt auditAttempt, int achToken, int stage, int difficulty, double elapsedSeconds, long kills, GameStruct.BattleStaticObservation clearObservation, int previewGeneration)
        {
            ApiResult<ClearResponseDto> res = null;
            int[] stashBefore = CaptureRandomBoxStashCounts();
            // A missing start observation, an empty token or a session that is no longer current
            // rejects the pending achievement and returns without contacting the server.
            if (auditAttempt?.StartObservation == null || string.IsNullOrEmpty(auditAttempt.Token) || !ApiClient.Instance.IsCurrentSession(auditAttempt.Session))
            {
                SteamAchievements.OnLeagueClearRejected(achToken);
                yield break;
            }

            // One id for all attempts of this clear.
            string requestId = ApiClient.NewRequestId();
            int[] reserved = SingletonObject<DataGame>.Instance.clientStoredData.ReservedIntValues;
            // Both values are read only when the array has at least two entries; a null array or
            // one with a single entry sends 0 and 0.
            int reservedFirst = reserved != null && reserved.Length > 1 ? reserved[0] : 0;
            int reservedSecond = reserved != null && reserved.Length > 1 ? reserved[1] : 0;

            // Same schedule as the action wrapper: up to four attempts with 0.5s, 1.0s and 1.5s
            // waits in real time.
            for (int attempt = 1; attempt <= 4; attempt++)
            {
                res = null;
                yield return ApiClient.Instance.ClearStage(stage, difficulty, elapsedSeconds, kills, reservedFirst, reservedSecond, requestId, auditAttempt.Token, clearObservation, auditAttempt.Session, r => res = r);
                if ((res != null && res.Ok) || !IsRetriableOnlineFailure(res))
                    break;
                if (attempt < 4)
                    yield return new WaitForSecondsRealtime(0.5f * attempt);
            }

            if (res == null || !res.Ok)
            {
                // A null response is logged in the reward log as NO_RESPONSE;
                // IsLeagueClearOutcomeUnconfirmed decides whether the log reports an unconfirmed
                // reward or a rejected one.
                string failCode = res == null ? "NO_RESPONSE" : res.ErrorCode;
                bool unconfirmed = IsLeagueClearOutcomeUnconfirmed(res);
                Debug.LogError("[OnlineClear] /battle/clear 실패: " + (res == null ? "null" : res.ErrorCode) + " → 상태 재로드로 로컬 되돌림");
                SteamAchievements.OnLeagueClearRejected(achToken);
                // The refresh reverts local progress for this preview generation, and only then
                // are stash deltas logged, so they compare against the reloaded counts.
                yield return refreshStateRoutine(null, true, previewGeneration, previewGeneration, false, null, null);
                AddOnlineBoxAcquireLogsFromStashDelta(stashBefore);
                if (unconfirmed)
                    AddLeagueClearRewardUnconfirmedLog(stage);
                else
                    AddLeagueClearRewardRejectedLog(stage, failCode);
                yield break;
            }

            bool reload = false;
            bool revert = false;
            bool confirmed = false;
            bool refreshDlc = false;
            bool boxLogsAdded = false;
            string rejectCode = null;

            // A successful HTTP result can still carry a rejected flag; that path reloads with
            // revert, as a transport failure does, but logs the server's code.
            if (res.Data != null && res.Data.rejected)
            {
                Debug.LogWarning("[OnlineClear] 서버 거부: " + res.Data.code + " → 상태 재로드로 로컬 되돌림");
                SteamAchievements.OnLeagueClearRejected(achToken);
                reload = true;
                revert = true;
                rejectCode = res.Data.code;
            }
            else
            {
                confirmed = true;
                SteamAchievements.OnLeagueClearConfirmed(achToken, stage, difficulty);
                // When the grant cannot be logged, the stash delta check below runs instead.
                boxLogsAdded = TryAddOnlineBoxAcquireLogs(res.Data != null ? res.Data.grant : null);
                if (res.Data == null || res.Data.state == null)
                {
                    reload = true;
                }
                else
                {
                    _refreshSeq++;
                    try
                    {
                        if (!applyServerSnapshot(res.Data.state, false, previewGeneration))
                            reload = true;
                    }
                    catch (Exception e)
                    {
                        // Only the exception path clears the kill display settlement marker before
                        // falling back to a reload.
                        clearLeagueKillDisplaySettlementMarker(previewGeneration);
                        reload = true;
                        Debug.LogError("[OnlineClear] 동봉 state 적용 실패 → 정본 재로드 폴백: " + e);
                    }
                }
                // The DLC ownership check runs only when the snapshot applied without a reload and
                // a check is due.
                if (!reload && IsDlcOwnershipRefreshDue())
                    refreshDlc = true;
            }

            if (reload)
                yield return refreshStateRoutine(null, revert, revert ? (int?)previewGeneration : null, previewGeneration, false, null, null);
            else if (refreshDlc)
                yield return refreshDlcOwnershipRoutine();

            if (!boxLogsAdded)
                AddOnlineBoxAcquireLogsFromStashDelta(stashBefore);
            if (rejectCode != null)
                AddLeagueClearRewardRejectedLog(stage, rejectCode);
            if (res.Data != null && res.Data.noticeCode == "MARKET_TRADE_RESTRICTED")
                ApplyMarketTradeRestriction();

            if (confirmed)
            {
                // The chest count is read from either casing; a missing or unparsable value sends
                // no chest notification.
                JToken chestsToken = res.Data?.grant?["CoinChestsGranted"] ?? res.Data?.grant?["coinChestsGranted"];
                if (int.TryParse(chestsToken?.ToString(), out int chestCount))
                    NotifyCoinChestAcquired(chestCount, true);
                AddLeagueClearLog(stage, elapsedSeconds, ParseClearGoldGained(res.Data?.grant), ParseClearExpGained(res.Data?.grant, false), ParseClearExpGained(res.Data?.grant, true));
                // Runs only for a confirmed clear, after the clear log has been written.
                SteamAchievements.Sweep();
            }
        }
    }
}
