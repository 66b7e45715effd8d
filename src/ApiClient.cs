using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using TordeTec;

namespace TordeTec
{
/// <summary>
/// 모든 서버 통신의 단일 진입점. 완료 콜백 + ApiResult<T>.
/// 토큰은 메모리에만 — PlayerPrefs에 저장하지 않는다.
/// </summary>
public sealed class ApiClient : MonoBehaviour
{
    /// <summary>
    /// The one live client. Awake or the Instance getter assigns it, and OnDestroy clears it only
    /// in the object that holds it, so destroying a duplicate cannot null out the live one.
    /// </summary>
    private static ApiClient _instance;

    /// <summary>
    /// Creates a persistent GameObject on first access. Once OnApplicationQuit has set the quitting
    /// flag, it returns whatever is stored instead of spawning a new client during shutdown; after
    /// the live object is destroyed, that is null.
    /// </summary>
    public static ApiClient Instance {
        get
        {
            // 종료가 시작된 뒤에는 새 인스턴스를 만들지 않는다.
            if (_applicationQuitting) return _instance;
            if (_instance == null)
            {
                GameObject go = new GameObject("ApiClient");
                DontDestroyOnLoad(go);
                // AddComponent runs Awake on this new active object before returning, so _instance
                // is already stored and the quit hook subscribed; this assignment stores the same
                // component again.
                _instance = go.AddComponent<ApiClient>();
            }
            return _instance;
        }
    }

    // Domain reload가 꺼진 에디터 Play 재진입에서도 이전 프로세스의 quit 플래그 없이 시작한다.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetQuitState() => _applicationQuitting = false;

    /// <summary>
    /// Only the instance that survives the duplicate check subscribes to wantsToQuit, and OnDestroy
    /// removes that same subscription.
    /// </summary>
    void Awake()
    {
        // 중복 생성되면 첫 인스턴스를 유지하고 새로 생긴 쪽을 파괴한다.
        if (_instance != null && _instance != this) { Destroy(gameObject); return; }
        _instance = this;
        DontDestroyOnLoad(gameObject);
        // 로그인 상태로 종료하면 로그아웃을 먼저 보낸다.
        Application.wantsToQuit += onWantsToQuit;
    }

    void OnDestroy()
    {
        // Duplicates destroyed in Awake also reach OnDestroy; this guard stops them from unhooking
        // the quit handler, clearing auth or releasing leases that belong to the live instance.
        if (_instance != this) return;
        Application.wantsToQuit -= onWantsToQuit;
        // Auth is cleared before leases are released and before _instance is nulled, so the league
        // session and any pending relogin end while this object is still the registered instance.
        ClearAuth();
        // 남아 있는 로딩 오버레이 소유분을 풀어준다.
        ReleaseAllBlockingLoadingLeases();
        _instance = null;
    }

    /// <summary>
    /// Only the registered instance sets the flag, so a duplicate torn down at quit does not change
    /// how the Instance getter behaves.
    /// </summary>
    void OnApplicationQuit()
    {
        // 종료가 시작된 뒤에는 Instance 조회가 새 인스턴스를 만들지 않게 한다.
        if (_instance == this) _applicationQuitting = true;
    }

    /// <summary>
    /// Set only by the LogoutThen callback just before it calls Application.Quit again, so the
    /// second wantsToQuit check lets the application close.
    /// </summary>
    bool _allowImmediateQuit;
    /// <summary>
    /// Returning false cancels Unity's quit request. Quitting while logged in starts LogoutThen and
    /// returns false, and further quit attempts meanwhile also return false without starting
    /// another logout. When the logout finishes or times out, the callback sets _allowImmediateQuit
    /// and calls Quit, which this handler now allows. When not authenticated, the first request
    /// goes through.
    /// </summary>
    bool onWantsToQuit()
    {
        if (_allowImmediateQuit || !IsAuthenticated) return true;
        if (_logoutAndQuitInProgress) return false;

        LogoutThen(() =>
        {
            _allowImmediateQuit = true;
            Application.Quit();
        });
        return false;
    }

    /// <summary>
    /// OnDisable also runs when only this component is disabled. The activeInHierarchy check limits
    /// cleanup to the whole GameObject going inactive, which is when Unity stops this object's
    /// coroutines.
    /// </summary>
    void OnDisable()
    {
        // 게임오브젝트째 비활성화되면 인증 상태와 로딩 오버레이 소유분을 정리한다.
        if (_instance == this && !gameObject.activeInHierarchy)
        {
            ClearAuth();
            // Unity stops the maintenance coroutine together with the object, so the stale handle
            // is dropped here. Without this, startSessionMaintenance would see a non-null handle
            // and never start a new loop after reactivation.
            _sessionMaintenance = null;
            ReleaseAllBlockingLoadingLeases();
        }
    }

    // ------------------------------------------------------------------ 검은 화면 로딩 (전역)

    /// <summary>
    /// 전역 로딩 오버레이를 붙잡는 소유권 토큰을 얻는다. 얻는 즉시 오버레이가 켜지고,
    /// <see cref="ReleaseBlockingLoadingLease"/>로 자기 소유분만 한 번 반납한다.
    /// </summary>
    public static BlockingLoadingLease AcquireBlockingLoadingLease(RectTransform target = null)
    {
        // The lease turns the overlay on in its constructor and is recorded so teardown paths can
        // end it even if its owner never releases it. When no NetworkManager singleton exists, the
        // lease is inert and neither Begin nor End is sent.
        var lease = new BlockingLoadingLease(SingletonObject<NetworkManager>.Instance, target);
        _loadingLeases.Add(lease);
        return lease;
    }

    /// <summary>
    /// Releases first and then unregisters. Because Release ignores repeat calls, releasing a lease
    /// twice, or after ReleaseAllBlockingLoadingLeases has ended it, sends no extra
    /// EndBlockingLoading. A null lease is ignored.
    /// </summary>
    public static void ReleaseBlockingLoadingLease(BlockingLoadingLease lease)
    {
        if (lease == null) return;
        lease.Release();
        _loadingLeases.Remove(lease);
    }

    // 정리 경로에서 남은 소유분이 NetworkManager 쪽에 남지 않도록 모두 풀어버린다.
    static void ReleaseAllBlockingLoadingLeases()
    {
        // Release never touches the list, so iterating by index while releasing is stable; the
        // list is cleared afterwards in one step.
        for (int i = 0; i < _loadingLeases.Count; i++) _loadingLeases[i].Release();
        _loadingLeases.Clear();
    }

    /// <summary>
    /// Static and shared by every ApiClient component. It holds each lease acquired and not yet
    /// handed back through ReleaseBlockingLoadingLease.
    /// </summary>
    private static readonly List<BlockingLoadingLease> _loadingLeases = new List<BlockingLoadingLease>();

    /// <summary>
    /// Pairs one BeginBlockingLoading with at most one EndBlockingLoading on the manager and target
    /// captured at construction, whichever of the owner or a teardown path releases it first.
    /// </summary>
    public sealed class BlockingLoadingLease
    {
        NetworkManager _nm;
        RectTransform _target;
        bool _released;

        internal BlockingLoadingLease(NetworkManager nm, RectTransform target)
        {
            _nm = nm;
            _target = target;
            if (_nm != null) _nm.BeginBlockingLoading(_target);
        }

        // 이미 풀린 뒤에도 안전하게 여러 번 호출할 수 있다(중복 반납 없음).
        public void Release()
        {
            if (_released) return;
            // The flag is set before calling into the manager, so a reentrant Release from inside
            // EndBlockingLoading returns at once.
            _released = true;
            if (_nm != null) _nm.EndBlockingLoading(_target);
            // Dropping both references means an ended lease no longer holds the manager or the
            // RectTransform.
            _nm = null;
            _target = null;
        }
    }

    /// <summary>
    /// The sweep currently running; ActBossSweepBusy reads it, and the finally block of
    /// SweepRoutine clears it.
    /// </summary>
    private SweepOperation sweepOperation;
    /// <summary>
    /// A sweep whose outcome is still unknown after transient failures; the next SweepActBoss
    /// resends it unchanged. Both fields record the session they were created in, so entries from
    /// an older session read as neither busy nor pending.
    /// </summary>
    private SweepOperation pendingSweep;
    public bool ActBossSweepBusy => sweepOperation != null && IsCurrentSession(sweepOperation.Session);
    public bool ActBossSweepPending => pendingSweep != null && IsCurrentSession(pendingSweep.Session);
    /// <summary>
    /// Raised through NotifySweep whenever a sweep starts or finishes, so UI can re-read the busy
    /// and pending flags.
    /// </summary>
    public static event Action ActBossSweepChanged;
    /// <summary>
    /// Lets UI restore the parameters of a sweep still waiting to be resent; all three outputs are
    /// zero when none is pending for the current session.
    /// </summary>
    public bool TryGetPendingActBossSweep(out int stage, out int difficulty, out int count)
    {
        bool pending = ActBossSweepPending;
        stage = pending ? pendingSweep.Stage : 0;
        difficulty = pending ? pendingSweep.Difficulty : 0;
        count = pending ? pendingSweep.Count : 0;
        return pending;
    }
    /// <summary>
    /// Queues a state-only operation. Its RequestId stays null, so SweepRoutine just reloads player
    /// state and sends no sweep request.
    /// </summary>
    public void RefreshActBossSweep()
    {
        if (!OnlineMode.Enabled || !IsAuthenticated || ActBossSweepBusy) return;
        var op = new SweepOperation { Session = SessionGeneration };
        sweepOperation = op;
        NotifySweep();
        StartCoroutine(SweepRoutine(op));
    }
    /// <summary>
    /// While a sweep is pending, the arguments are ignored. After a failed call with stage 3,
    /// difficulty 2 and count 5, a later call with other values still resends stage 3, difficulty
    /// 2, count 5 under the first requestId.
    /// </summary>
    public void SweepActBoss(int stage, int difficulty, int count)
    {
        if (!OnlineMode.Enabled || !IsAuthenticated || ActBossSweepBusy) return;
        // 대기 중인 요청을 복구할 때는 몇 회 전송했는지와 무관하게 같은 식별자를 유지한다.
        SweepOperation op = ActBossSweepPending
            ? pendingSweep
            : new SweepOperation
            {
                Session = SessionGeneration,
                Stage = stage,
                Difficulty = difficulty,
                Count = count,
                RequestId = NewRequestId()
            };
        // The operation counts as both running and pending until SweepRoutine learns a definite
        // outcome.
        pendingSweep = sweepOperation = op;
        NotifySweep();
        StartCoroutine(SweepRoutine(op));
    }
    /// <summary>
    /// Sends the sweep up to three times. On success it applies the returned state and shows
    /// rewards; on failure it reloads state and shows a mapped error. A session check follows each
    /// yield, so a logout or relogin mid-flight stops the routine.
    /// </summary>
    IEnumerator SweepRoutine(SweepOperation op)
    {
        try
        {
            if (op.RequestId == null)
            {
                yield return RefreshSweepState(op.Session);
                yield break;
            }
            ApiResult<ActBossSweepResponseDto> result = null;
            // Waits 0.5 s after the first failure and 1.0 s after the second; the loop also ends
            // as soon as the captured session stops being current.
            for (int attempt = 0; attempt < 3 && IsCurrentSession(op.Session); attempt++)
            {
                result = null;
                yield return Post<ActBossSweepResponseDto>(
                    "/battle/act-boss-sweep",
                    new { stageNo = op.Stage, difficulty = op.Difficulty, count = op.Count, requestId = op.RequestId },
                    r => result = r,
                    true,
                    op.Session);
                // Checked right after each request, so a reply that arrives for a replaced session
                // is dropped before it is inspected.
                if (!IsCurrentSession(op.Session)) yield break;
                // A 2xx reply without a result payload is rewritten as a PARSE_ERROR failure.
                // SweepTransient counts that as transient, so the request is retried and stays
                // pending instead of being treated as done.
                if (result is { Ok: true } && (result.Data == null || result.Data.result == null))
                    result = ApiResult<ActBossSweepResponseDto>.Fail(
                        result.HttpStatus,
                        "PARSE_ERROR:SWEEP_RESULT",
                        result.RawBody);
                // Stops on success or on any failure SweepTransient does not class as temporary,
                // such as SWEEP_BOX_FULL with a 4xx status.
                if (result is { Ok: true } || !SweepTransient(result)) break;
                if (attempt == 2) break;
                yield return new WaitForSecondsRealtime(0.5f * (attempt + 1));
            }
            if (!IsCurrentSession(op.Session)) yield break;
            if (result is { Ok: true })
            {
                // Pending is cleared only when it still refers to this operation, so a newer
                // pending sweep is left untouched.
                if (pendingSweep == op) pendingSweep = null;
                bool accepted = false;
                // Rewards are shown only when the player accepted the returned snapshot. A
                // rejected snapshot or missing result ends with the generic failure notification.
                yield return SingletonObject<Player>.Instance.ApplyServerActionSnapshot(
                    result.Data != null ? result.Data.state : null,
                    ok => accepted = ok,
                    op.Session);
                if (!IsCurrentSession(op.Session)) yield break;
                ActBossSweepResultDto applied = result.Data != null ? result.Data.result : null;
                if (!accepted || applied == null)
                    Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_CUBE_MSG_ACTION_FAILED"));
                else
                {
                    // Only strictly positive amounts become entries. A result with 120 gold, 0 exp
                    // and 2 boxes shows two lines: gold, and the box item with DataId set to
                    // boxId.
                    var rewards = new List<GameStruct.RewardData>();
                    if (applied.goldGained > 0) rewards.Add(new GameStruct.RewardData { ItemType = GameStruct.ItemType.ETC, DataId = 0, Value = applied.goldGained });
                    if (applied.expGained > 0) rewards.Add(new GameStruct.RewardData { ItemType = GameStruct.ItemType.EXP, DataId = 0, Value = applied.expGained });
                    if (applied.masteryExpGained > 0) rewards.Add(new MasteryExpRewardDisplay(applied.masteryExpGained));
                    if (applied.boxesAdded > 0) rewards.Add(new GameStruct.RewardData { ItemType = GameStruct.ItemType.BOX, DataId = applied.boxId, Value = applied.boxesAdded });
                    if (applied.coinChestsGranted > 0)
                    {
                        // 서버가 실제 부여한 수만 UI에 넘긴다.
                        SingletonObject<Player>.Instance.NotifyCoinChestAcquired(applied.coinChestsGranted);
                        rewards.Add(new GameStruct.RewardData { ItemType = GameStruct.ItemType.COIN_CHEST, DataId = 601, Value = applied.coinChestsGranted });
                    }
                    SingletonObject<Player>.Instance.ShowItemAcquisitionList(rewards);
                    if (SingletonObject<SoundManager>.Instance != null) SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_GET_ITEM");
                }
            }
            else
            {
                // Transient failures keep pendingSweep so the same request can be resent, while a
                // definite rejection drops it.
                if (!SweepTransient(result) && pendingSweep == op) pendingSweep = null;
                // 일시적 실패에서도 서버가 이미 커밋했을 수 있으므로 최신 상태를 다시 받는다.
                yield return RefreshSweepState(op.Session);
                // A revoked session is reported through SessionRevokedEvent, so no extra
                // notification is shown here.
                if (!IsCurrentSession(op.Session) || SessionRevoked) yield break;
                string key = "TEXT_CUBE_MSG_ACTION_FAILED";
                // Codes not listed here, and a null result, keep the generic action-failed text.
                switch (result?.ErrorCode)
                {
                    case "SWEEP_CLEAR_REQUIRED": key = "TEXT_ACT_BOSS_SWEEP_CLEAR_REQUIRED"; break;
                    case "SWEEP_BOX_FULL": key = "TEXT_ACT_BOSS_SWEEP_BOX_FULL"; break;
                    case "NEED_ACT_BOSS_TICKET": key = "TEXT_NEED_ACT_BOSS_KEY"; break;
                    case "ACT_BOSS_CHANGE_BLOCKED": key = "TEXT_ACT_BOSS_CHANGE_BLOCKED"; break;
                }
                Popup.Notification(SingletonObject<DataText>.Instance.GetText(key));
            }
        }
        finally
        {
            // Clears the busy slot only if it still holds this operation, then notifies listeners
            // so the UI re-reads the busy and pending flags.
            if (sweepOperation == op) sweepOperation = null;
            NotifySweep();
        }
    }
    /// <summary>
    /// Transient means any of these: no result, no HTTP response (status 0), 429, any 5xx, a
    /// concurrency conflict, or an unparsable reply. For example, 503 is retried while a 400
    /// carrying NEED_ACT_BOSS_TICKET is final.
    /// </summary>
    static bool SweepTransient(ApiResult<ActBossSweepResponseDto> r)
        => r == null || r.HttpStatus == 0 || r.HttpStatus == 429 || r.HttpStatus >= 500
            || r.ErrorCode == "CONCURRENCY_CONFLICT" || (r.ErrorCode ?? "").StartsWith("PARSE_ERROR");
    /// <summary>
    /// Reloads player state without the DLC refresh flag and applies it; the failure text is
    /// skipped when the session was revoked.
    /// </summary>
    IEnumerator RefreshSweepState(long session)
    {
        ApiResult<ServerPlayerStateDto> stateResult = null;
        yield return GetPlayerState(false, r => stateResult = r, session);
        if (!IsCurrentSession(session)) yield break;
        if (stateResult is { Ok: true } && stateResult.Data != null)
            yield return SingletonObject<Player>.Instance.ApplyServerActionSnapshot(stateResult.Data, null, session);
        else if (!SessionRevoked)
            Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_CUBE_MSG_ACTION_FAILED"));
    }
    /// <summary>
    /// Invokes each subscriber separately, so a throwing handler is logged as a warning and the
    /// rest still run.
    /// </summary>
    static void NotifySweep()
    {
        if (ActBossSweepChanged == null) return;
        foreach (Action listener in ActBossSweepChanged.GetInvocationList())
        {
            try { listener(); }
            catch (Exception e) { Debug.LogWarning("[ActBossSweep] UI refresh failed: " + e.Message); }
        }
    }
    /// <summary>
    /// A null RequestId marks a refresh-only operation, in which Stage, Difficulty and Count are
    /// unused.
    /// </summary>
    sealed class SweepOperation { public long Session; public int Stage, Difficulty, Count; public string RequestId; }

    // 경품 추첨·왕국 복권 참여. 재시도 대기 중인 요청은 같은 본문(같은 requestId)으로 다시 보낸다.
    sealed class DrawOperation { public long Session; public object Body; public bool Running; }
    /// <summary>
    /// A DrawOperation kept with Running false marks a pending retry: the next call sends its
    /// stored Body, including the requestId, again.
    /// </summary>
    private DrawOperation prizeOperation;
    private DrawOperation lotteryOperation;
    /// <summary>
    /// Busy requires a current-session operation whose coroutine is running. RetryPending only
    /// needs one to exist for the current session, so it is also true while the coroutine runs.
    /// </summary>
    public bool PrizeBusy => prizeOperation != null && IsCurrentSession(prizeOperation.Session) && prizeOperation.Running;
    public bool LotteryBusy => lotteryOperation != null && IsCurrentSession(lotteryOperation.Session) && lotteryOperation.Running;
    public bool PrizeRetryPending => prizeOperation != null && IsCurrentSession(prizeOperation.Session);
    public bool LotteryRetryPending => lotteryOperation != null && IsCurrentSession(lotteryOperation.Session);
    public IEnumerator GetPrizeState(Action<ApiResult<PrizeStateDto>> done, long session) => Get("/prize-draw/state", done, true, session);
    public IEnumerator GetLotteryState(Action<ApiResult<LotteryStateDto>> done, long session) => Get("/kingdom-lottery/state", done, true, session);
    public IEnumerator GetLotteryResult(Action<ApiResult<LotteryResultDto>> done, long session) => Get("/kingdom-lottery/result", done, true, session);
    /// <summary>
    /// Same as SweepTransient, except that CONCURRENCY_CONFLICT counts as final here.
    /// </summary>
    static bool DrawTransient<T>(ApiResult<T> r) => r == null || r.HttpStatus == 0 || r.HttpStatus == 429 || r.HttpStatus >= 500 || (r.ErrorCode ?? "").StartsWith("PARSE_ERROR");
    /// <summary>
    /// A state is needed only to build a new body from its CoinCost and IntentToken. While a retry
    /// is pending, state and count are ignored and the stored body is resent, so a null state is
    /// accepted in that case.
    /// </summary>
    public void EnterPrize(PrizeStateDto state, int count, Action<ApiResult<PrizeResultDto>> done)
    {
        if (!IsAuthenticated || PrizeBusy || (state == null && !PrizeRetryPending)) return;
        if (!PrizeRetryPending) prizeOperation = new DrawOperation { Session = SessionGeneration, Body = new { count, expectedCoinCost = state.CoinCost, intentToken = state.IntentToken, requestId = NewRequestId() } };
        prizeOperation.Running = true;
        StartCoroutine(PrizeRoutine(prizeOperation, done));
    }
    /// <summary>
    /// retained becomes true once the server gives a definite answer, success or a non-transient
    /// failure, and the operation is then dropped. After three transient failures it stays in
    /// prizeOperation for a later resend.
    /// </summary>
    IEnumerator PrizeRoutine(DrawOperation operation, Action<ApiResult<PrizeResultDto>> done)
    {
        ApiResult<PrizeResultDto> result = null;
        bool retained = false;
        for (int attempt = 0; attempt < 3 && IsCurrentSession(operation.Session); attempt++)
        {
            result = null;
            yield return Post<PrizeResultDto>("/prize-draw/enter", operation.Body, r => result = r, true, operation.Session);
            // Evaluated as (result != null && result.Ok) || !DrawTransient(result); a null result
            // counts as transient, so it is not retained.
            if (result != null && result.Ok || !DrawTransient(result)) { retained = true; break; }
            if (attempt >= 2) break;
            yield return new WaitForSecondsRealtime(0.5f * (attempt + 1));
        }
        if (IsCurrentSession(operation.Session))
        {
            bool applied = false;
            // Runs on every outcome in the current session with no state passed; its ok flag
            // decides whether rewards are shown after a success.
            yield return SingletonObject<Player>.Instance.ApplyServerActionSnapshot(null, ok => applied = ok, operation.Session);
            if (IsCurrentSession(operation.Session) && result != null && result.Ok)
            {
                // A success whose snapshot could not be applied shows the generic failure text and
                // no rewards.
                if (!applied) Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_CUBE_MSG_ACTION_FAILED"));
                else
                {
                    var receipt = result.Data == null ? null : result.Data.ParticipationRewards;
                    if (receipt != null)
                        foreach (var material in result.Data.ParticipationRewards)
                            if (material != null && material.Count > 0) SingletonObject<Player>.Instance.ShowItemAcquisitionNotification(material.Type, material.Id, material.Count);
                }
            }
        }
        // Running is cleared before the slot is dropped and before done runs, so a callback
        // reading PrizeBusy sees false and can start a new entry.
        operation.Running = false;
        if (retained && prizeOperation == operation) prizeOperation = null;
        if (IsCurrentSession(operation.Session)) done?.Invoke(result);
    }
    /// <summary>
    /// Mirrors EnterPrize: state supplies the IntentToken only for a new body, and a pending retry
    /// resends the stored tens and ones.
    /// </summary>
    public void EnterLottery(LotteryStateDto state, int tens, int ones, Action<ApiResult<LotteryEntryDto>> done)
    {
        if (!IsAuthenticated || LotteryBusy || (state == null && !LotteryRetryPending)) return;
        if (!LotteryRetryPending) lotteryOperation = new DrawOperation { Session = SessionGeneration, Body = new { tens, ones, intentToken = state.IntentToken, requestId = NewRequestId() } };
        lotteryOperation.Running = true;
        StartCoroutine(LotteryRoutine(lotteryOperation, done));
    }
    /// <summary>
    /// Unlike PrizeRoutine, this applies no snapshot and shows nothing; the caller gets the raw
    /// result through done.
    /// </summary>
    IEnumerator LotteryRoutine(DrawOperation operation, Action<ApiResult<LotteryEntryDto>> done)
    {
        ApiResult<LotteryEntryDto> result = null;
        bool retained = false;
        for (int attempt = 0; attempt < 3 && IsCurrentSession(operation.Session); attempt++)
        {
            result = null;
            yield return Post<LotteryEntryDto>("/kingdom-lottery/enter", operation.Body, r => result = r, true, operation.Session);
            if (result != null && result.Ok || !DrawTransient(result)) { retained = true; break; }
            if (attempt >= 2) break;
            yield return new WaitForSecondsRealtime(0.5f * (attempt + 1));
        }
        operation.Running = false;
        if (retained && lotteryOperation == operation) lotteryOperation = null;
        if (IsCurrentSession(operation.Session)) done?.Invoke(result);
    }

    // 편성 저장은 세션당 한 번에 하나만 진행하고, 재시도는 같은 requestId를 쓴다.
    private readonly SessionOperationSlot formationSaves = new SessionOperationSlot();
    /// <summary>
    /// True while a formation save for the current session holds the slot.
    /// </summary>
    public bool FormationSaveInFlight => formationSaves.IsBusy(SessionGeneration);
    /// <summary>
    /// Returns true only when the save coroutine was started. order is copied, so later edits to
    /// the caller's list change neither the request nor the final comparison. If TryBegin finds the
    /// slot taken, or starting the coroutine throws or returns null, it returns false, and in the
    /// failure case the slot is released so it does not stay busy.
    /// </summary>
    public bool SaveDesiredFormation(List<int> order, byte mask, Action<bool> onDone)
    {
        if (!IsCurrentSession(SessionGeneration)) return false;
        var lease = formationSaves.TryBegin(SessionGeneration);
        if (lease == null) return false;
        try
        {
            var routine = StartCoroutine(CoroutineSequence.Run(saveDesiredFormationRoutine(
                lease, new List<int>(order), mask, onDone),
                e => UnityEngine.Debug.LogException(e)));
            if (routine != null) return true;
        }
        catch (Exception e) { UnityEngine.Debug.LogException(e); }
        formationSaves.Complete(lease);
        return false;
    }
    /// <summary>
    /// One requestId covers all three attempts. A reply with state is applied and ends the routine,
    /// and a definite rejection ends it with applied false. After replies that may have committed,
    /// the routine reloads the player and judges success by comparing the stored mask and order
    /// with what was requested.
    /// </summary>
    IEnumerator saveDesiredFormationRoutine(SessionOperationSlot.Operation operation,
        List<int> order, byte mask, Action<bool> onDone)
    {
        ApiResult<HeroFormationResponseDto> result = null;
        string requestId = NewRequestId();
        bool applied = false;
        try
        {
            for (int attempt = 0; attempt < 3 && IsCurrentSession(operation.Session); attempt++)
            {
                result = null;
                yield return SaveHeroFormation(order, mask, requestId,
                    r => result = r, operation.Session);
                if (!IsCurrentSession(operation.Session)) yield break;
                if (result != null && result.Ok &&
                    result.Data != null && result.Data.state != null)
                {
                    var snapshotApplied = false;
                    if (SingletonObject<Player>.Instance != null)
                    {
                        yield return SingletonObject<Player>.Instance.ApplyServerActionSnapshot(
                            result.Data.state,
                            ok => snapshotApplied = ok,
                            operation.Session);
                    }
                    // Counts as applied only if the snapshot was accepted and the session did not
                    // change while it was being applied.
                    applied = snapshotApplied && IsCurrentSession(operation.Session);
                    yield break;
                }
                // A 4xx other than 408, 409 or 429 means the server refused the change, so no
                // reload is attempted and the result is false.
                if (!FormationSaveMayHaveCommitted(result)) yield break;
                if (attempt == 2) break;
                yield return new WaitForSecondsRealtime(0.5f * (attempt + 1));
            }
            if (IsCurrentSession(operation.Session) && SingletonObject<Player>.Instance != null)
            {
                bool reloaded = false;
                yield return SingletonObject<Player>.Instance.ApplyServerActionSnapshot(
                    null, ok => reloaded = ok, operation.Session);
                // Suppose the first attempt committed but its reply was lost, and two 503 replies
                // followed. The save still ends as applied when the reloaded HeroInactiveMask
                // equals mask and HeroFormationOrder, cast to int, matches order element by
                // element.
                applied = reloaded && IsCurrentSession(operation.Session) &&
                    SingletonObject<Player>.Instance.Storage != null &&
                    SingletonObject<Player>.Instance.Storage.HeroInactiveMask == mask &&
                    SingletonObject<Player>.Instance.Storage.HeroFormationOrder
                        .Select(x => (int)x).SequenceEqual(order);
            }
        }
        finally
        {
            // The slot is released before onDone runs, so the callback can start another save;
            // onDone is skipped when the session changed.
            formationSaves.Complete(operation);
            if (IsCurrentSession(operation.Session)) onDone?.Invoke(applied);
        }
    }
    /// <summary>
    /// True for outcomes after which the server might hold the new formation: no result, a success
    /// without usable state, no HTTP response, 408, 409, 429 or 5xx.
    /// </summary>
    internal static bool FormationSaveMayHaveCommitted(ApiResult<HeroFormationResponseDto> result)
        => result == null || result.Ok || result.HttpStatus == 0 || result.HttpStatus == 408 ||
           result.HttpStatus == 409 || result.HttpStatus == 429 || result.HttpStatus >= 500;

    // 리그 방어 덱 저장. 성공하면 로컬 쿨다운을 기록하고 서버 상태를 반영한다.
    private readonly SessionOperationSlot leagueDefenseSaves = new SessionOperationSlot();
    /// <summary>
    /// A reply counts as saved only when savedAtUtc is later than DateTime.MinValue, which is also
    /// its value when the field is absent.
    /// </summary>
    public sealed class LeagueDefenseSaveResponseDto
    {
        public DateTime savedAtUtc;
        public ServerPlayerStateDto state;
    }
    public bool LeagueDefenseSaveInFlight => leagueDefenseSaves.IsBusy(SessionGeneration);
    /// <summary>
    /// Reads the cooldown record stored for the current UserNo, passing an empty string when none
    /// exists. Any value above zero makes SaveLeagueDefense refuse.
    /// </summary>
    public int LeagueDefenseSaveRemaining
    {
        get
        {
            var value = UnityEngine.PlayerPrefs.GetString(
                LeagueDefenseSaveCooldown.Key(UserNo), "");
            return LeagueDefenseSaveCooldown.Remaining(
                value, DateTime.UtcNow);
        }
    }
    /// <summary>
    /// Refuses without sending when the session is not current, a league battle is running, the
    /// cooldown is active, no Player exists, or a skill preset choice is pending. Otherwise it
    /// handles the slot and return value like SaveDesiredFormation.
    /// </summary>
    public bool SaveLeagueDefense(Action<bool, string> onDone)
    {
        if (!IsCurrentSession(SessionGeneration) || LeagueRunner.OwnsBattle ||
            LeagueDefenseSaveRemaining > 0 ||
            SingletonObject<Player>.Instance == null ||
            SingletonObject<Player>.Instance.SkillPresetSelectionPending)
            return false;
        var lease = leagueDefenseSaves.TryBegin(SessionGeneration);
        if (lease == null) return false;
        try
        {
            var routine = StartCoroutine(CoroutineSequence.Run(SaveLeagueDefenseRoutine(
                lease, UserNo, onDone),
                e => UnityEngine.Debug.LogException(e)));
            if (routine != null) return true;
        }
        catch (Exception e) { UnityEngine.Debug.LogException(e); }
        leagueDefenseSaves.Complete(lease);
        return false;
    }
    /// <summary>
    /// The requestId and data fingerprint are fixed before the loop, so every attempt sends the
    /// same body. The waits between attempts here are 1 s, then 2 s.
    /// </summary>
    IEnumerator SaveLeagueDefenseRoutine(SessionOperationSlot.Operation operation,
                                         long userNo, Action<bool, string> onDone)
    {
        ApiResult<LeagueDefenseSaveResponseDto> result = null;
        var requestId = NewRequestId();
        var fingerprint = ApiConfig.LocalDataFingerprint;
        string feedback = "TEXT_LEAGUE_DEFENSE_SAVE_FAILED";
        bool saved = false;
        for (int attempt = 0; attempt < 3; attempt++)
        {
            result = null;
            yield return Post<LeagueDefenseSaveResponseDto>(
                "/league/defense", new { requestId, dataFingerprint = fingerprint },
                r => result = r, true, operation.Session);
            // A session change ends the loop; the slot is still completed below, but onDone is not
            // called.
            if (!IsCurrentSession(operation.Session)) break;
            if (result is { Ok: true } && result.Data != null &&
                result.Data.savedAtUtc > DateTime.MinValue)
            {
                saved = true;
                feedback = "TEXT_LEAGUE_DEFENSE_SAVED";
                // The cooldown is stored under the user number captured when the save began, not
                // whatever UserNo is after the request.
                UnityEngine.PlayerPrefs.SetString(
                    LeagueDefenseSaveCooldown.Key(userNo),
                    LeagueDefenseSaveCooldown.AfterSuccess(DateTime.UtcNow));
                UnityEngine.PlayerPrefs.Save();
                if (SingletonObject<Player>.Instance != null)
                    yield return SingletonObject<Player>.Instance.ApplyServerActionSnapshot(
                        result.Data.state, null, operation.Session);
                break;
            }
            // Sets the specific feedback key for this code; it is replaced only if a later attempt
            // succeeds.
            if (result is { Ok: false } && result.ErrorCode == "LEAGUE_FIVE_REQUIRED")
                feedback = "TEXT_LEAGUE_FIVE_REQUIRED";
            // Stops retrying on statuses LeagueBattleRunner.Transient rejects or on
            // LEAGUE_UNAVAILABLE; a null result is retried.
            if (result != null &&
                (!LeagueBattleRunner.Transient(result.HttpStatus) ||
                 result.ErrorCode == "LEAGUE_UNAVAILABLE")) break;
            if (attempt == 2) break;
            yield return new WaitForSecondsRealtime(attempt + 1);
        }
        // Completion happens before the callback, so onDone can start a new save.
        leagueDefenseSaves.Complete(operation);
        if (IsCurrentSession(operation.Session)) onDone?.Invoke(saved, feedback);
    }

    // -------------------------------------------- 실행 중 리그 복원·순위

    private LeagueBattleRunner leagueRunner;
    /// <summary>
    /// Session for which the first login confirmed that no league recovery is needed. loginRoutine
    /// sets it, and ConsumeLeagueBootClearance reads it once.
    /// </summary>
    private long? leagueBootClearanceSession;
    /// <summary>
    /// Created on first use and then kept; ClearAuth and markSessionRevoked end its session but
    /// keep the object.
    /// </summary>
    public LeagueBattleRunner LeagueRunner => leagueRunner ?? (leagueRunner = new LeagueBattleRunner(this));
    /// <summary>
    /// Clears the stored value on every call, so at most one call per login can return true, and a
    /// value left from an earlier session returns false.
    /// </summary>
    internal bool ConsumeLeagueBootClearance()
    {
        bool clear = leagueBootClearanceSession == SessionGeneration &&
                     IsCurrentSession(SessionGeneration);
        leagueBootClearanceSession = null;
        return clear;
    }
    /// <summary>
    /// Fire-and-forget. The session captured inside makes the deferred boot do nothing if the login
    /// changed before the next frame.
    /// </summary>
    public void RecoverLeagueCampaignFence() => StartCoroutine(recoverLeagueCampaignFence());
    private IEnumerator recoverLeagueCampaignFence()
    {
        // 한 프레임 뒤에 실행해 이번 프레임의 전투 시작 처리 이후에 리그 복원을 붙인다.
        long session = SessionGeneration;
        yield return null;
        // Boots only when a Battle exists and the runner does not already own it.
        if (IsCurrentSession(session) && SingletonObject<Battle>.Instance != null &&
            !LeagueRunner.OwnsBattle)
            LeagueRunner.Boot(SingletonObject<Battle>.Instance, true);
    }
    /// <summary>
    /// The default session is read when this method is called, not when the coroutine first runs,
    /// because the argument is evaluated in the call to Get.
    /// </summary>
    public IEnumerator GetLeagueState(Action<ApiResult<LeagueStateDto>> onDone,
        long? expectedSession = null)
        => Get("/league/state", onDone, true, expectedSession ?? SessionGeneration);
    /// <summary>
    /// Without a tier, the query string is left off entirely.
    /// </summary>
    public IEnumerator GetLeagueTierRanking(int? tier,
        Action<ApiResult<LeagueTierPageDto>> done, long session)
        => Get("/rankings/league/tiers" + (tier.HasValue ? "?tier=" + tier.Value : ""),
               done, true, session);
    public IEnumerator GetLeagueRanking(
        Action<ApiResult<LeagueRankingPageDto>> onDone, long expectedSession)
        => Get("/rankings/league", onDone, true, expectedSession);
    public IEnumerator GetLeagueHistory(
        Action<ApiResult<LeagueHistoryDto>> onDone, long expectedSession)
        => Get("/league/history", onDone, true, expectedSession);
    public IEnumerator GetLeagueRewards(
        Action<ApiResult<LeagueRewardPreviewDto>> onDone, long expectedSession)
        => Get("/league/rewards/preview", onDone, true, expectedSession);
    public IEnumerator ClaimLeagueReward(
        string cycle, Action<ApiResult<LeagueActionResponseDto>> onDone,
        long expectedSession)
        => Post("/league/rewards/claim", new { cycle }, onDone, true, expectedSession);
    public IEnumerator GetStageRanking(
        Action<ApiResult<StageRankingPageDto>> onDone, long expectedSession)
        => Get("/rankings/stage", onDone, true, expectedSession);
    /// <summary>
    /// The match id goes through LeagueWireValidation.Id before it becomes a path segment.
    /// </summary>
    public IEnumerator GetLeagueReceipt(string matchId,
        Action<ApiResult<LeagueReceiptDto>> onDone, long? expectedSession = null)
        => Get("/league/matches/" +
               LeagueWireValidation.Id(matchId),
               onDone, true, expectedSession ?? SessionGeneration);
    /// <summary>
    /// Not an iterator, so a null command throws ArgumentNullException at the call itself rather
    /// than when the coroutine is stepped.
    /// </summary>
    internal IEnumerator StartLeagueMatch(LeagueStartCommand command,
                                          Action<ApiResult<LeagueActionResponseDto>> onDone,
                                          long expectedSession)
    {
        if (command == null) throw new ArgumentNullException("command");
        return Post("/league/matches", command.Body, onDone, true, expectedSession);
    }
    internal IEnumerator CompleteLeagueMatch(LeagueFinishCommand command,
                                             Action<ApiResult<LeagueActionResponseDto>> onDone,
                                             long expectedSession)
    {
        if (command == null) throw new ArgumentNullException("command");
        return Post("/league/matches/" + command.MatchId + "/complete", command.Body,
                    onDone, true, expectedSession);
    }
    /// <summary>
    /// Post serializes the null body as an empty JSON object.
    /// </summary>
    internal IEnumerator ForfeitLeagueMatch(string matchId,
                                            Action<ApiResult<LeagueActionResponseDto>> onDone,
                                            long expectedSession)
        => Post("/league/matches/" +
                LeagueWireValidation.Id(matchId) + "/forfeit",
                null, onDone, true, expectedSession);

    // ------------------------------------------- 닉네임 변경 후 기존 세션 최신화

    // 재시도에서도 같은 requestId를 재사용한다.
    private readonly SessionOperationSlot nicknameSaves =
        new SessionOperationSlot();
    /// <summary>
    /// Server reply to a nickname change: the accepted name and the player state to apply.
    /// </summary>
    public sealed class NicknameResponseDto
    {
        public string nickname;
        public ServerPlayerStateDto state;
    }
    public bool NicknameSaveInFlight => nicknameSaves.IsBusy(SessionGeneration);

    /// <summary>
    /// Returns false without a request when the session is not current, NicknameRules rejects the
    /// input, or a save is already running. The normalized form is both what is sent and what the
    /// player's name is later compared with.
    /// </summary>
    public bool SaveNickname(string input, Action<bool> onDone)
    {
        string nickname;
        if (!IsCurrentSession(SessionGeneration) || !GameStruct.NicknameRules.TryNormalize(input, out nickname)) return false;
        var lease = nicknameSaves.TryBegin(SessionGeneration);
        if (lease == null) return false;
        try
        {
            var routine = StartCoroutine(CoroutineSequence.Run(SaveNicknameRoutine(lease,
                nickname, onDone), e => UnityEngine.Debug.LogException(e)));
            if (routine != null) return true;
        }
        catch (Exception e) { UnityEngine.Debug.LogException(e); }
        nicknameSaves.Complete(lease);
        return false;
    }
    /// <summary>
    /// Same shape as the formation save: one requestId, up to three attempts, then a state reload
    /// to check whether the name actually changed.
    /// </summary>
    IEnumerator SaveNicknameRoutine(
        SessionOperationSlot.Operation operation, string nickname,
        Action<bool> onDone)
    {
        ApiResult<NicknameResponseDto> result = null;
        var requestId = NewRequestId();
        bool applied = false;
        try
        {
            for (int attempt = 0; attempt < 3 && IsCurrentSession(operation.Session); attempt++)
            {
                result = null;
                yield return Post<NicknameResponseDto>("/player/nickname", new { nickname, requestId },
                    r => result = r, true, operation.Session);
                if (!IsCurrentSession(operation.Session)) yield break;
                if (result is { Ok: true } && result.Data?.state != null && SingletonObject<Player>.Instance != null)
                {
                    bool reloaded = false;
                    yield return SingletonObject<Player>.Instance.ApplyServerActionSnapshot(
                        result.Data.state, ok => reloaded = ok, operation.Session);
                    // Success is judged by the name the player reports after applying the
                    // snapshot, not by the reply alone.
                    applied = reloaded && IsCurrentSession(operation.Session) &&
                              SingletonObject<Player>.Instance.UserProperty.UserName == nickname;
                    yield break;
                }
                // Definite rejection is a failed reply with status 1–499 other than 408, 409 or
                // 429. For example, a 400 ends the routine with applied false, while 409, 503 or a
                // missing response is retried; a null result does not match the pattern and is
                // retried too.
                if (result is { Ok: false, HttpStatus: >0 and <500 } and not { HttpStatus: 408 or 409 or 429 }) yield break;
                if (attempt == 2) break;
                yield return new WaitForSecondsRealtime(0.5f * (attempt + 1));
            }
            // Reached after three possibly committed failures; the reload decides the outcome.
            if (IsCurrentSession(operation.Session) && SingletonObject<Player>.Instance != null)
            {
                bool reloaded = false;
                yield return SingletonObject<Player>.Instance.ApplyServerActionSnapshot(
                    null, ok => reloaded = ok, operation.Session);
                applied = reloaded && IsCurrentSession(operation.Session) &&
                          SingletonObject<Player>.Instance.UserProperty.UserName == nickname;
            }
        }
        finally
        {
            nicknameSaves.Complete(operation);
            if (IsCurrentSession(operation.Session))
            {
                // NotifyNicknameChanged fires only for a confirmed change, and before onDone.
                if (applied && SingletonObject<Player>.Instance != null)
                    SingletonObject<Player>.Instance.NotifyNicknameChanged();
                onDone?.Invoke(applied);
            }
        }
    }

    // ------------------------------------------------------------------ 유물

    private DrawOperation relicOperation;
    /// <summary>
    /// Relic upgrades reuse the DrawOperation retry slot: Running marks the coroutine in flight,
    /// and a kept operation is resent as is.
    /// </summary>
    public bool RelicBusy => relicOperation != null && IsCurrentSession(relicOperation.Session) && relicOperation.Running;
    public bool RelicRetryPending => relicOperation != null && IsCurrentSession(relicOperation.Session);
    /// <summary>
    /// Raised when an upgrade starts and when it ends in the current session. Subscribers are
    /// invoked directly, without the per-listener guard the sweep and mail events use.
    /// </summary>
    public static event Action RelicOperationChanged;
    /// <summary>
    /// A new request needs a relic id of 1–11, mapped to RelicLevels[id - 1], and a target above
    /// the current level and at most 100. Example: with current level 3 and target 5, it sends
    /// expectedLevel 3, targetLevel 5 and expectedGold from Quote(3, 5). While a retry is pending,
    /// id and target are ignored and the stored body is resent.
    /// </summary>
    public void UpgradeRelic(int id, int target)
    {
        if (!IsAuthenticated || RelicBusy || SingletonObject<Player>.Instance == null) return;
        if (!RelicRetryPending)
        {
            var st = SingletonObject<Player>.Instance.Storage;
            if (id < 1 || id > 11) return;
            int current = st.RelicLevels[id - 1];
            var relicRules = new GameStruct.RelicRules(SingletonObject<DataGame>.Instance.CommonData.GetRuleServer);
            // When the rules report no configured costs, nothing is sent.
            if (!relicRules.CostsConfigured || target <= current || target > 100) return;
            long cost = relicRules.Quote(current, target);
            relicOperation = new DrawOperation { Session = SessionGeneration, Body = new { relicCore = id, expectedLevel = current, targetLevel = target, expectedGold = cost, requestId = NewRequestId() } };
        }
        relicOperation.Running = true;
        RelicOperationChanged?.Invoke();
        StartCoroutine(RelicUpgradeRoutine(relicOperation));
    }
    /// <summary>
    /// Applies the returned state after success and passes null otherwise, then shows a failure
    /// message. RELIC_COST_NOT_CONFIGURED gets its own text.
    /// </summary>
    IEnumerator RelicUpgradeRoutine(DrawOperation operation)
    {
        ApiResult<RelicUpgradeResponse> result = null;
        bool retained = false;
        for (int attempt = 0; attempt < 3 && IsCurrentSession(operation.Session); attempt++)
        {
            result = null;
            yield return Post<RelicUpgradeResponse>("/relic/upgrade", operation.Body, r => result = r, true, operation.Session);
            if (result != null && result.Ok || !DrawTransient(result)) { retained = true; break; }
            if (attempt >= 2) break;
            yield return new WaitForSecondsRealtime(0.5f * (attempt + 1));
        }
        if (IsCurrentSession(operation.Session))
        {
            yield return SingletonObject<Player>.Instance.ApplyServerActionSnapshot(
                result != null && result.Ok ? result.Data?.state : null, null, operation.Session);
            if (IsCurrentSession(operation.Session) && (result == null || !result.Ok))
            {
                DataText dataText = SingletonObject<DataText>.Instance;
                string errorCode = result != null ? result.ErrorCode : null;
                string message = errorCode == "RELIC_COST_NOT_CONFIGURED" ? "TEXT_RELIC_KARMA_PENDING" : "TEXT_CUBE_MSG_ACTION_FAILED";
                Popup.Notification(dataText.GetText(message));
            }
        }
        // Same ordering as the draw routines: clear Running, drop the slot if retained, then raise
        // the event for the current session.
        operation.Running = false;
        if (retained && relicOperation == operation) relicOperation = null;
        if (IsCurrentSession(operation.Session)) RelicOperationChanged?.Invoke();
    }

    // -------------------------------------------- 스테이지 조언 

    public IEnumerator GetStageAdvice(int language,
        Action<ApiResult<StageAdviceResponseDto>> onDone, long expectedSession) =>
        Post("/battle/advice", new { language }, onDone, true, expectedSession);

    // -------------------------------------------- 칭호

    public IEnumerator GetPlayerTitles(Action<ApiResult<PlayerTitleStateDto>> onDone, long expectedSession) =>
        Get("/player/titles", onDone, true, expectedSession);

    /// <summary>
    /// The caller supplies the requestId, so resending the same equip with the same key is up to
    /// the caller.
    /// </summary>
    public IEnumerator EquipPlayerTitle(int titleId, string requestId,
        Action<ApiResult<EquipTitleResponseDto>> onDone, long expectedSession) =>
        Post("/player/titles/equip", new { titleId, requestId }, onDone, true, expectedSession);

    // -------------------------------------------- 랭커 프로필

    // 랭킹 행의 스냅샷 시점(snapshotUtc) 기준 프로필을 조회한다. tier는 있을 때만 붙인다.
    public IEnumerator GetRankerProfile(string board, long rank, DateTime snapshotUtc,
        Action<ApiResult<RankerProfileDto>> onDone, long expectedSession, int? tier = null) =>
        Get("/rankings/" + board + "/" + rank + "/profile?snapshotUtc=" +
            Uri.EscapeDataString(snapshotUtc.ToString("O", CultureInfo.InvariantCulture)) +
            (tier.HasValue ? "&tier=" + tier.Value : ""), onDone, true, expectedSession);

    // ---------- 대표 영웅(전역) ----------

    public IEnumerator GetRepresentativeHero(Action<ApiResult<RepresentativeHeroDto>> done, long session) =>
        Get("/player/representative-hero", done, true, session);

    /// <summary>
    /// Sends the caller's known revision as expectedRevision together with the chosen hero.
    /// </summary>
    public IEnumerator SetRepresentativeHero(int heroId, long revision, Action<ApiResult<RepresentativeHeroDto>> done, long session) =>
        Post("/player/representative-hero", new { heroId, expectedRevision = revision }, done, true, session);

    // ---------- 우편 ----------

    private MailOperation mailOperation;
    /// <summary>
    /// Holds only the session; a current-session value means a mailbox refresh or claim is running.
    /// </summary>
    sealed class MailOperation { public long Session; }
    public bool MailBusy => mailOperation != null && IsCurrentSession(mailOperation.Session);
    public static event Action MailOperationChanged;

    /// <summary>
    /// Starts a state-only mail operation, whose failures show the generic notification.
    /// </summary>
    public void RefreshMailbox()
    {
        if (!OnlineMode.Enabled || !IsAuthenticated || MailBusy) return;
        BeginMail(null);
    }

    /// <summary>
    /// Null or empty id arrays are ignored. Duplicates are removed and the rest sorted, so {5, 2,
    /// 5} is sent as [2, 5].
    /// </summary>
    public void ClaimMailbox(long[] mailIds)
    {
        if (!OnlineMode.Enabled || !IsAuthenticated || MailBusy || mailIds == null || mailIds.Length == 0) return;
        // 중복을 없애고 정렬해 보낸다.
        BeginMail(mailIds.Distinct().OrderBy(id => id).ToArray());
    }

    /// <summary>
    /// Callers reach this only after MailBusy was false, so it can replace a stale operation from
    /// an older session but not a running current one.
    /// </summary>
    void BeginMail(long[] ids)
    {
        var operation = new MailOperation { Session = SessionGeneration };
        mailOperation = operation;
        NotifyMailOperation();
        StartCoroutine(MailRoutine(operation, ids));
    }

    /// <summary>
    /// A null id list means refresh only. A claim keeps one body, and so one requestId, across up
    /// to three attempts. It then applies the returned state and shows rewards, or reloads state
    /// quietly and shows a mapped error.
    /// </summary>
    IEnumerator MailRoutine(MailOperation operation, long[] ids)
    {
        try
        {
            if (ids == null)
            {
                yield return RefreshMailboxState(operation.Session, true);
                yield break;
            }
            var body = new { mailIds = ids, requestId = NewRequestId() };
            ApiResult<MailClaimResponseDto> result = null;
            for (int attempt = 0; attempt < 3 && IsCurrentSession(operation.Session); attempt++)
            {
                result = null;
                yield return Post<MailClaimResponseDto>("/mail/claim", body, r => result = r, true, operation.Session);
                if (!IsCurrentSession(operation.Session)) yield break;
                // Stops on success or on a failure outside the transient set used for sweeps (no
                // response, 429, 5xx, concurrency conflict, parse error); a null result is
                // retried.
                if (result is { Ok: true } || (result != null && result.HttpStatus != 0 && result.HttpStatus != 429 && result.HttpStatus < 500 && result.ErrorCode != "CONCURRENCY_CONFLICT" && !(result.ErrorCode ?? "").StartsWith("PARSE_ERROR"))) break;
                if (attempt == 2) break;
                yield return new WaitForSecondsRealtime(0.5f * (attempt + 1));
            }
            if (!IsCurrentSession(operation.Session)) yield break;

            if (result is { Ok: true })
            {
                bool applied = false;
                yield return SingletonObject<Player>.Instance.ApplyServerActionSnapshot(
                    result.Data != null ? result.Data.state : null,
                    ok => applied = ok,
                    operation.Session);
                if (!IsCurrentSession(operation.Session)) yield break;

                if (!applied)
                {
                    Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_CUBE_MSG_ACTION_FAILED"));
                }
                else
                {
                    if (SingletonObject<SoundManager>.Instance != null)
                        SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_GET_ITEM");
                    // 이번 수령으로 처리된 id가 있을 때만 보상을 표시한다.
                    var rewards = result.Data == null ? null : result.Data.result;
                    // Item rewards are shown only when the reply lists at least one claimed id, so
                    // a claim that processed nothing shows no rewards.
                    if (rewards != null && rewards.claimedIds != null && rewards.claimedIds.Length > 0 && rewards.items != null)
                        foreach (var reward in rewards.items)
                            if (reward != null && reward.count > 0)
                                SingletonObject<Player>.Instance.ShowItemAcquisitionNotification(reward.type, reward.id, reward.count);
                    // Each gear entry is shown as one GEAR item keyed by its gearId.
                    if (rewards != null && rewards.gears != null && rewards.claimedIds != null && rewards.claimedIds.Length > 0)
                        foreach (var gear in rewards.gears)
                            if (gear != null) SingletonObject<Player>.Instance.ShowItemAcquisitionNotification(GameStruct.ItemType.GEAR, gear.gearId, 1);
                }
            }
            else
            {
                // The reload after a failed claim passes notifyFailure false, so only the mapped
                // error below is shown, not a second generic message.
                yield return RefreshMailboxState(operation.Session, false);
                if (!IsCurrentSession(operation.Session) || SessionRevoked) yield break;
                string key = "TEXT_CUBE_MSG_ACTION_FAILED";
                switch (result?.ErrorCode)
                {
                    case "MAIL_INVENTORY_FULL":
                        key = "TEXT_MAIL_INVENTORY_FULL";
                        break;
                    case "MAIL_EXPIRED":
                    case "MAIL_NOT_FOUND":
                    case "MAIL_NOT_READY":
                        key = "TEXT_MAIL_UNAVAILABLE";
                        break;
                    case "MAIL_INVALID_REWARD":
                        key = "TEXT_MAIL_INVALID_REWARD";
                        break;
                }
                Popup.Notification(SingletonObject<DataText>.Instance.GetText(key));
            }
        }
        finally
        {
            // Clears and notifies only if no newer mail operation has replaced this one.
            if (mailOperation == operation)
            {
                mailOperation = null;
                NotifyMailOperation();
            }
        }
    }

    /// <summary>
    /// notifyFailure selects whether a failed state fetch shows the generic message; the message is
    /// never shown for a revoked session.
    /// </summary>
    IEnumerator RefreshMailboxState(long session, bool notifyFailure)
    {
        ApiResult<ServerPlayerStateDto> stateResult = null;
        yield return GetPlayerState(false, r => stateResult = r, session);
        if (!IsCurrentSession(session)) yield break;

        if (stateResult is { Ok: true } && stateResult.Data != null)
        {
            yield return SingletonObject<Player>.Instance.ApplyServerActionSnapshot(stateResult.Data, null, session);
        }
        else if (notifyFailure && !SessionRevoked)
        {
            Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_CUBE_MSG_ACTION_FAILED"));
        }
    }

    /// <summary>
    /// Each subscriber runs in its own try/catch, so a failing UI handler is logged and does not
    /// stop the others.
    /// </summary>
    static void NotifyMailOperation()
    {
        if (MailOperationChanged == null) return;
        foreach (Action listener in MailOperationChanged.GetInvocationList())
        {
            try { listener(); }
            catch (Exception exception)
            {
                Debug.LogWarning("[Mail] UI refresh failed: " + exception.Message);
            }
        }
    }
    // ------------------------------------------------------------------ 상태

    private readonly ClientAuthState<ApiResult<LoginResponseDto>> _auth =
        new ClientAuthState<ApiResult<LoginResponseDto>>();
    // 종료가 시작되면 Instance가 새 인스턴스를 만들지 않게 한다.
    private static bool _applicationQuitting;
    /// <summary>
    /// Provider of the last successful login. runRelogin needs it, and reloginOnce gives up when it
    /// is empty.
    /// </summary>
    private string _lastProvider;
    /// <summary>
    /// Stored only for non-steam providers; a steam relogin fetches a fresh ticket instead.
    /// </summary>
    private string _lastTicket;
    /// <summary>
    /// Handle of the running relogin, so cancelRecovery can stop it.
    /// </summary>
    private Coroutine _reloginRoutine;
    /// <summary>
    /// Set while runRelogin holds a steam ticket, so releaseReloginTicket releases it only once.
    /// </summary>
    private bool _reloginOwnsSteamTicket;
    // 5분마다 만료 4시간 전이면 토큰을 갱신하고, 아니면 heartbeat로 세션을 유지한다.
    private Coroutine _sessionMaintenance;
    /// <summary>
    /// Token expiry in UTC from the last login or refresh; the default value disables refreshing
    /// and leaves only heartbeats.
    /// </summary>
    private DateTime _tokenExpiresAtUtc;
    /// <summary>
    /// Set for the whole LogoutThen sequence and cleared after its callback. It blocks a second
    /// sequence and keeps onWantsToQuit refusing repeat quits.
    /// </summary>
    private bool _logoutAndQuitInProgress;
    // heartbeat가 연속 2주기 이상 실패하면 에러로 남긴다.
    private int _consecutiveHeartbeatFailureCycles;

    /// <summary>인증 관련 상태만 비운다.</summary>
    public void ClearAuth()
    {
        // League clearance, the league session and any pending relogin are cleared before the auth
        // state itself, so requests waiting on a relogin finish with AUTH_SESSION_CHANGED.
        leagueBootClearanceSession = null;
        leagueRunner?.EndSession();
        cancelRecovery("AUTH_SESSION_CHANGED");
        _auth.Clear();
        _lastProvider = null;
        _lastTicket = null;
        _consecutiveHeartbeatFailureCycles = 0;
    }

    /// <summary>
    /// True once the auth state has recorded a terminal code; false when no client exists.
    /// </summary>
    public static bool SessionRevoked => _instance != null && _instance._auth.IsTerminal;
    public static event Action SessionRevokedEvent;
    /// <summary>
    /// The stored terminal error code, or null when there is no client or no terminal state.
    /// </summary>
    public static string TerminalAuthCode => _instance != null ? _instance._auth.TerminalCode : null;
    /// <summary>
    /// An unblock time exists only for ACCOUNT_BLOCKED. It is parsed from the stored terminal body
    /// on each read, and null stands for a permanent block.
    /// </summary>
    public static DateTime? TerminalAuthUntilUtc
    {
        get
        {
            return TerminalAuthCode != "ACCOUNT_BLOCKED"
                ? (DateTime?)null
                : ParseBlockedUntilUtc(_instance._auth.TerminalBody);
        }
    }

    /// <summary>
    /// Called with the generation the failing request used. If TryTerminate declines, nothing else
    /// happens: no recovery cancel, log, logout or event.
    /// </summary>
    private void markSessionRevoked(string code, string rawBody, long generation)
    {
        // 데이터/클라이언트 버전 불일치로 끝난 세션은 로컬 상태를 비우기 전에 서버에도 로그아웃을 한 번 알린다.
        string staleToken = (code == "DATA_FINGERPRINT_MISMATCH" || code == "CLIENT_UPDATE_REQUIRED") ? _token : null;
        if (!_auth.TryTerminate(generation, code, rawBody)) return;
        cancelRecovery(code, rawBody);
        // The token was read before TryTerminate ran, and the logout coroutine then runs
        // independently of the rest of this method.
        if (!string.IsNullOrEmpty(staleToken)) StartCoroutine(logoutStaleSessionRoutine(staleToken));
        if (code == "ACCOUNT_BLOCKED")
            Debug.LogError("[Api] ACCOUNT_BLOCKED — 서버가 이 계정을 차단함(자동 재로그인 중단). until=" +
                           (TerminalAuthUntilUtc.HasValue ? TerminalAuthUntilUtc.Value.ToString("o") : "permanent"));
        else if (code == "DATA_FINGERPRINT_MISMATCH")
            Debug.LogError("[Api] DATA_FINGERPRINT_MISMATCH — 서버 데이터가 재배포되어 이 세션이 종료됨(클라 업데이트 필요, 자동 재로그인 중단).");
        else if (code == "CLIENT_UPDATE_REQUIRED")
            Debug.LogError("[Api] CLIENT_UPDATE_REQUIRED — 최소 허용 클라이언트 버전이 상향되어 이 세션이 종료됨(자동 재로그인 중단).");
        else
            Debug.LogError("[Api] SESSION_REVOKED — 다른 기기 로그인으로 이 세션이 종료됨(자동 재로그인 중단).");
        // Any overlay held by leases ends here, before the listeners are invoked.
        ReleaseAllBlockingLoadingLeases();
        var listeners = SessionRevokedEvent;
        // The league runner's session ends before listeners run. Each listener runs in its own
        // try/catch, and exceptions are logged.
        leagueRunner?.EndSession();
        if (listeners != null) foreach (Action listener in listeners.GetInvocationList()) { try { listener(); } catch (Exception e) { Debug.LogException(e); } }
    }
    // 끝난 세션의 토큰으로 서버에 로그아웃을 시도한다. 응답은 로그로만 남긴다.
    private IEnumerator logoutStaleSessionRoutine(string staleToken)
    {
        // Built directly instead of through Post, so the stale token is sent and no recovery,
        // revocation or session checks apply; the timeout is 2 s.
        using (UnityWebRequest req = new UnityWebRequest(Url("/auth/logout"), "POST"))
        {
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes("{}"));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.SetRequestHeader("Authorization", "Bearer " + staleToken);
            req.timeout = 2;
            yield return req.SendWebRequest();
            ApiResult<JObject> outcome = Interpret<JObject>(req);
            Debug.Log("[Api] 구버전 세션 정상 종료 시도(logout) — ok=" + outcome.Ok + (outcome.Ok ? "" : " code=" + outcome.ErrorCode));
        }
    }
    /// <summary>
    /// Codes that end the session without automatic relogin; shouldReloginRetry and sendOnce both
    /// consult this list.
    /// </summary>
    private static bool isTerminalAuthCode(string errorCode)
    {
        return errorCode == "SESSION_REVOKED" || errorCode == "ACCOUNT_BLOCKED" ||
               errorCode == "DATA_FINGERPRINT_MISMATCH" || errorCode == "CLIENT_UPDATE_REQUIRED" ||
               errorCode == "SERVER_UNDER_MAINTENANCE";
    }
    // 터미널 코드가 저장됐으면 절대 재로그인하지 않는다.
    private bool shouldReloginRetry(long status, string errorCode)
    {
        // Only a 401 that carries no terminal code, in a session not yet revoked, triggers a
        // relogin.
        return status == 401 && !SessionRevoked && !isTerminalAuthCode(errorCode);
    }
    private static bool shouldRetryHeartbeat(ApiResult<JObject> result)
    {
        if (result == null) return true;
        // 세션이 바뀐 경우는 재시도하지 않는다.
        if (result.ErrorCode == "AUTH_SESSION_CHANGED") return false;
        long status = result.HttpStatus;
        // Retried statuses are no response, 408, 429 and 5xx; for example, 503 retries while 401
        // or 404 does not.
        return status == 0 || status == 408 || status == 429 || status >= 500;
    }
    // 서버가 준 until(UTC ISO, Z) → 없거나 파싱 불가면 null(permanent).
    public static DateTime? ParseBlockedUntilUtc(string rawBody)
    {
        if (string.IsNullOrEmpty(rawBody)) return null;
        try
        {
            // DateParseHandling.None keeps "until" as the raw string, so parsing is decided only
            // by this method.
            JObject obj = JsonConvert.DeserializeObject<JObject>(rawBody, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            if (obj == null) return null;
            JToken t_ = obj["until"];
            if (t_ == null || t_.Type == JTokenType.Null) return null;
            string s = t_.Value<string>(); if (string.IsNullOrEmpty(s)) return null;
            DateTime u;
            // A value without an offset is taken as UTC, and one with an offset is converted to
            // UTC. A string that does not parse returns null, like a missing field.
            if (!DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out u)) return null;
            return DateTime.SpecifyKind(u, DateTimeKind.Utc);
        }
        catch { return null; }
    }

    public long UserNo => _auth.UserNo;
    public long SessionGeneration => _auth.SessionGeneration;
    /// <summary>
    /// A session number is current only if it equals the live generation while the client is
    /// authenticated and not revoked.
    /// </summary>
    public bool IsCurrentSession(long session) => session == SessionGeneration && IsAuthenticated && !SessionRevoked;
    public bool IsAuthenticated => _auth.IsAuthenticated;
    private string _token => _auth.Token;

    /// <summary>
    /// Joins or starts the single recovery for the given auth generation. Only the caller that
    /// starts it launches runRelogin and the watchdog; every caller then polls until the recovery
    /// is done and receives the shared result. Nothing is reported when the generation is no longer
    /// current or no provider is stored.
    /// </summary>
    private IEnumerator reloginOnce(long generation, Action<ApiResult<LoginResponseDto>> onDone)
    {
        if (!_auth.IsCurrent(generation) || string.IsNullOrEmpty(_lastProvider)) yield break;
        bool started;
        // The time limit is registered with a start time from the same realtime clock the watchdog
        // later passes to RecoveryExpired.
        var recovery = _auth.GetOrStartRecovery(generation, Time.realtimeSinceStartupAsDouble,
            35.0, out started);
        if (recovery == null) yield break;
        if (started)
        {
            _reloginRoutine = StartCoroutine(runRelogin(recovery));
            StartCoroutine(reloginWatchdog(recovery));
        }
        while (!recovery.Done) yield return null;
        onDone?.Invoke(recovery.Result);
    }

    private IEnumerator runRelogin(ClientAuthState<ApiResult<LoginResponseDto>>.Recovery recovery)
    {
        // 같은 프레임에 여러 요청이 실패해도 recovery 하나를 공유하고 Login 요청은 1회만 보낸다.
        yield return null;
        string provider = _lastProvider;
        string ticket = _lastTicket;
        ApiResult<LoginResponseDto> result = null;
        try
        {
            // Steam logins store no ticket, so a fresh one is requested. Ownership is marked
            // first, so either the finally block or cancelRecovery releases the ticket.
            if (provider == "steam")
            {
                _reloginOwnsSteamTicket = true;
                yield return SteamAuth.TryGetWebApiTicket(t => ticket = t);
            }
            // An empty ticket, or a generation replaced while the ticket was being fetched, ends
            // the relogin without a login request.
            if (string.IsNullOrEmpty(ticket))
                result = ApiResult<LoginResponseDto>.Fail(0, "STEAM_TICKET_UNAVAILABLE");
            else if (!_auth.IsCurrent(recovery.Generation))
                result = ApiResult<LoginResponseDto>.Fail(0, "AUTH_SESSION_CHANGED");
            else
            {
                // 단일 시도. 호출한 요청 쪽 재시도와 곱해지지 않게 한다.
                yield return loginRoutine(provider, ticket, recovery.Generation, false, r => result = r);
            }
        }
        finally { releaseReloginTicket(); }
        // A login that never reported is turned into AUTH_RELOGIN_FAILED, so waiters always get a
        // result.
        result = result ?? ApiResult<LoginResponseDto>.Fail(0, "AUTH_RELOGIN_FAILED");
        _reloginRoutine = null;
        // Completing the recovery wakes every request waiting in requestWithRecovery and
        // reloginOnce.
        _auth.CompleteRecovery(recovery, result);
        // A relogin calls loginRoutine with settleOfflineReward false, which leaves the league
        // boot clearance null, so league recovery goes through RecoverAfterRelogin instead.
        if (result.Ok) leagueRunner?.RecoverAfterRelogin();
        // A terminal code from the login itself, such as ACCOUNT_BLOCKED, ends the session for
        // that generation.
        if (!result.Ok && isTerminalAuthCode(result.ErrorCode))
            markSessionRevoked(result.ErrorCode, result.RawBody, recovery.Generation);
    }

    /// <summary>
    /// Polls every frame. When the recovery outlives its limit, cancelRecovery completes it with
    /// AUTH_RELOGIN_TIMEOUT and stops runRelogin.
    /// </summary>
    private IEnumerator reloginWatchdog(ClientAuthState<ApiResult<LoginResponseDto>>.Recovery recovery)
    {
        while (!recovery.Done)
        {
            if (_auth.RecoveryExpired(recovery, Time.realtimeSinceStartupAsDouble))
            {
                cancelRecovery("AUTH_RELOGIN_TIMEOUT");
                yield break;
            }
            yield return null;
        }
    }

    /// <summary>
    /// Releases the steam ticket only when runRelogin marked it as owned, clearing the mark first
    /// so the ticket is released at most once.
    /// </summary>
    private void releaseReloginTicket()
    {
        if (!_reloginOwnsSteamTicket) return;
        _reloginOwnsSteamTicket = false;
        SteamAuth.ReleaseWebApiTicket();
    }

    /// <summary>
    /// Completes the pending recovery with the given failure so every waiter wakes with that code,
    /// then stops the relogin coroutine and releases its steam ticket. Does nothing when no
    /// recovery is pending.
    /// </summary>
    private void cancelRecovery(string code, string body = null)
    {
        var recovery = _auth.PendingRecovery;
        if (recovery == null) return;
        _auth.CompleteRecovery(recovery, ApiResult<LoginResponseDto>.Fail(0, code, body));
        if (_reloginRoutine != null) StopCoroutine(_reloginRoutine);
        _reloginRoutine = null;
        releaseReloginTicket();
    }

    /// <summary>
    /// Failure reported for requests made after the session ended: status 401 with the stored
    /// terminal code and body, or AUTH_SESSION_CHANGED when no code is stored.
    /// </summary>
    private ApiResult<T> terminalFailure<T>() =>
        ApiResult<T>.Fail(401, TerminalAuthCode ?? "AUTH_SESSION_CHANGED", _auth.TerminalBody);

    /// <summary>
    /// Checks run in this order: the expected session, any relogin already in progress, revocation
    /// and user change, the session again, then one send. A plain 401 triggers one shared relogin
    /// and at most one resend, and revocation at any point turns the result into the terminal
    /// failure.
    /// </summary>
    private IEnumerator requestWithRecovery<T>(
        string path, string json, bool post, bool auth,
        Action<ApiResult<T>> onDone, long? expectedSession = null)
    {
        // Captured before any waiting, so a relogin into a different account can be detected
        // below; 0 means no user was logged in and skips that check.
        long userNo = UserNo;
        if (expectedSession.HasValue && !IsCurrentSession(expectedSession.Value))
        {
            onDone?.Invoke(ApiResult<T>.Fail(0, "AUTH_SESSION_CHANGED"));
            yield break;
        }
        // Unauthenticated calls such as the login request never wait on a relogin.
        var pending = auth ? _auth.PendingRecovery : null;
        if (pending != null)
        {
            while (!pending.Done) yield return null;
            if (SessionRevoked) { onDone?.Invoke(terminalFailure<T>()); yield break; }
            // A failed relogin is passed on as this request's failure, with its status, code and
            // body, and the request is not sent.
            if (pending.Result != null && !pending.Result.Ok)
            {
                onDone?.Invoke(ApiResult<T>.Fail(pending.Result.HttpStatus, pending.Result.ErrorCode, pending.Result.RawBody));
                yield break;
            }
        }
        if (auth && SessionRevoked) { onDone?.Invoke(terminalFailure<T>()); yield break; }
        if (auth && userNo != 0 && userNo != UserNo) { onDone?.Invoke(ApiResult<T>.Fail(0, "AUTH_SESSION_CHANGED")); yield break; }
        if (expectedSession.HasValue && !IsCurrentSession(expectedSession.Value))
        {
            onDone?.Invoke(ApiResult<T>.Fail(0, "AUTH_SESSION_CHANGED"));
            yield break;
        }
        ApiResult<T> res = null;
        yield return sendOnce<T>(path, json, post, auth, r => res = r);

        // 401이면 한 번만 재로그인한 뒤 같은 요청을 다시 보낸다.
        if (auth && res != null && !res.Ok && shouldReloginRetry(res.HttpStatus, res.ErrorCode))
        {
            // 동시에 401을 받은 요청들은 같은 generation의 복구 하나를 공유한다.
            ApiResult<LoginResponseDto> recoveryResult = null;
            // AuthGeneration comes from sendOnce, so requests that failed under the same token
            // share one recovery.
            yield return reloginOnce(res.AuthGeneration, r => recoveryResult = r);
            // After recovery, the outcome is decided in order. Revoked gives the terminal failure,
            // a failed relogin gives its failure, and a changed session gives
            // AUTH_SESSION_CHANGED. Otherwise the request is resent once if the client is still
            // authenticated as the same user, and a null recovery result falls through to this
            // resend check.
            if (SessionRevoked) res = terminalFailure<T>();
            else if (recoveryResult != null && !recoveryResult.Ok)
                res = ApiResult<T>.Fail(recoveryResult.HttpStatus, recoveryResult.ErrorCode, recoveryResult.RawBody);
            else if (expectedSession.HasValue && !IsCurrentSession(expectedSession.Value))
                res = ApiResult<T>.Fail(0, "AUTH_SESSION_CHANGED");
            else if (IsAuthenticated && (userNo == 0 || userNo == UserNo))
                yield return sendOnce<T>(path, json, post, auth, r => res = r);
        }
        // Revocation seen during the send or the resend overrides whatever the request returned.
        if (auth && SessionRevoked) res = terminalFailure<T>();
        onDone?.Invoke(res);
    }

    /// <summary>
    /// Serialization happens once here, so a resend after relogin sends identical JSON. A null body
    /// becomes {}, and a serializer exception is reported as SERIALIZE_ERROR: plus its message
    /// without sending.
    /// </summary>
    public IEnumerator Post<TRes>(string path, object body, Action<ApiResult<TRes>> onDone, bool auth = true, long? expectedSession = null)
    {
        if (auth && SessionRevoked) { onDone?.Invoke(terminalFailure<TRes>()); yield break; }
        string fail;
        string baseUrl;
        // Only whether this check succeeds matters; Url reads ApiConfig.BaseUrl again when the
        // request is built.
        if (!ApiConfig.TryGetBaseUrl(out baseUrl, out fail))
        {
            onDone?.Invoke(ApiResult<TRes>.Fail(0, fail));
            yield break;
        }
        string json;
        try
        {
            json = body == null ? "{}" : JsonConvert.SerializeObject(body);
        }
        catch (Exception e)
        {
            onDone?.Invoke(ApiResult<TRes>.Fail(0, "SERIALIZE_ERROR:" + e.Message));
            yield break;
        }
        yield return requestWithRecovery(path, json, true, auth, onDone, expectedSession);
    }

    /// <summary>
    /// One HTTP exchange with a 20 s timeout. The auth generation and session are read before the
    /// token is attached, so the result can be tied to the token actually sent.
    /// </summary>
    private IEnumerator sendOnce<TRes>(string path, string json, bool post, bool auth, Action<ApiResult<TRes>> onDone)
    {
        using (UnityWebRequest req = new UnityWebRequest(Url(path), post ? "POST" : "GET"))
        {
            if (post) req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
            req.downloadHandler = new DownloadHandlerBuffer();
            if (post) req.SetRequestHeader("Content-Type", "application/json");
            long requestGeneration = _auth.Generation;
            long requestSession = _auth.SessionGeneration;
            ApplyAuth(req, auth);
            req.timeout = 20;

            double startedAt = Time.realtimeSinceStartupAsDouble;
            yield return req.SendWebRequest();
            ApiResult<TRes> r = Interpret<TRes>(req);
            LogNetworkDiagnostic(req, path, startedAt, r.ErrorCode);

            // A terminal code on an authenticated request ends the session only if the token used
            // still belongs to the current generation. A terminal reply to an older token becomes
            // the stored terminal failure or AUTH_SESSION_CHANGED instead.
            if (auth && !r.Ok && isTerminalAuthCode(r.ErrorCode))
            {
                var pending = _auth.PendingRecovery;
                // The new session's heartbeat/requests must wait for the old
                // generation's bounded relogin so it cannot revoke the replacement.
                if (r.ErrorCode == "SESSION_REVOKED" && pending != null &&
                    pending.Generation == requestGeneration)
                {
                    while (!pending.Done) yield return null;
                }
                if (_auth.IsCurrent(requestGeneration))
                    markSessionRevoked(r.ErrorCode, r.RawBody, requestGeneration);
                else
                    r = SessionRevoked ? terminalFailure<TRes>() :
                        ApiResult<TRes>.Fail(401, "AUTH_SESSION_CHANGED");
            }
            // A success that arrives after the session changed becomes AUTH_SESSION_CHANGED, so
            // its data is not applied to a different session.
            if (auth && r.Ok && requestSession != _auth.SessionGeneration)
                r = ApiResult<TRes>.Fail(0, "AUTH_SESSION_CHANGED");
            // The generations are stamped after any rewrite, so even rewritten failures carry them
            // for reloginOnce and the refresh's TryInstall.
            r.AuthGeneration = requestGeneration;
            r.AuthSessionGeneration = requestSession;
            onDone?.Invoke(r);
        }
    }

    /// <summary>
    /// Same checks as Post, without a body; any query string is part of path.
    /// </summary>
    public IEnumerator Get<TRes>(string path, Action<ApiResult<TRes>> onDone, bool auth = true, long? expectedSession = null)
    {
        if (auth && SessionRevoked) { onDone?.Invoke(terminalFailure<TRes>()); yield break; }
        string baseUrl;
        string fail;
        if (!ApiConfig.TryGetBaseUrl(out baseUrl, out fail))
        {
            onDone?.Invoke(ApiResult<TRes>.Fail(0, fail));
            yield break;
        }
        yield return requestWithRecovery(path, null, false, auth, onDone, expectedSession);
    }

    // ------------------------------------------------------------------ API: 인증·세션

    public IEnumerator CheckHealth(Action<ApiResult<JObject>> onDone) =>
        Get<JObject>("/health", onDone, false);

    /// <summary>
    /// Dev login sends the steamId64 as the ticket under the dev provider.
    /// </summary>
    public IEnumerator LoginDev(string steamId64, Action<ApiResult<LoginResponseDto>> onDone) =>
        Login("dev", steamId64, onDone);

    /// <summary>
    /// provider: "steam" → ticket은 Steam 웹 API 인증 티켓. 그 외(dev) → ticket에 steamId64 문자열을 넣는다.
    /// </summary>
    public IEnumerator Login(string provider, string ticket, Action<ApiResult<LoginResponseDto>> onDone)
    {
        // Cancels any pending relogin, stops maintenance and forgets stored credentials before
        // BeginLogin issues a new generation, so an older login still in flight fails its
        // IsCurrent check.
        cancelRecovery("AUTH_SESSION_CHANGED");
        stopSessionMaintenance();
        _lastProvider = null;
        _lastTicket = null;
        long generation = _auth.BeginLogin();
        yield return loginRoutine(provider, ticket, generation, true, onDone);
    }

    /// <summary>
    /// Sends the login request without auth. When a token comes back, it checks that this login is
    /// still current and for the same user, applies server capabilities, installs the token, stores
    /// credentials for relogin and starts maintenance. On any refusal, the new token is logged out
    /// before the failure is reported.
    /// </summary>
    private IEnumerator loginRoutine(
        string provider, string ticket, long generation, bool settleOfflineReward,
        Action<ApiResult<LoginResponseDto>> onDone)
    {
        ApiResult<LoginResponseDto> res = null;
        yield return Post<LoginResponseDto>(
            "/auth/login",
            new LoginRequestDto
            {
                provider = provider,
                ticket = ticket,
                deviceId = SystemInfo.deviceUniqueIdentifier,
                clientBuild = Application.version,
                dataFingerprint = ApiConfig.LocalDataFingerprint,
                settleOfflineReward = settleOfflineReward
            },
            r => res = r,
            false);
        if (res != null && res.Ok && res.Data != null && !string.IsNullOrEmpty(res.Data.token))
        {
            // A login overtaken by a newer one, or returning a different user than the one logged
            // in, is discarded; a UserNo of 0 accepts any user.
            if (!_auth.IsCurrent(generation) ||
                (UserNo != 0 && UserNo != res.Data.userNo))
            {
                // The unused token is logged out on the server before the failure is reported.
                yield return logoutStaleSessionRoutine(res.Data.token);
                onDone?.Invoke(ApiResult<LoginResponseDto>.Fail(0, "AUTH_SESSION_CHANGED"));
                yield break;
            }
            // 서버 capability와 맞지 않으면 여기서 거절한다(토큰 저장 금지). rawBody에 capability JSON 전체를 담는다.
            string capabilityError;
            if (!ApiConfig.TryApplyServerCapabilities(res.Data.capabilities, out capabilityError))
            {
                yield return logoutStaleSessionRoutine(res.Data.token);
                string rawBody = res.Data.capabilities == null
                    ? null : JsonConvert.SerializeObject(res.Data.capabilities);
                // Reported as status 409 with the capability check's error code; the token is not
                // installed.
                res = ApiResult<LoginResponseDto>.Fail(409, capabilityError, rawBody);
            }
            else
            {
                if (!_auth.TryInstall(generation, res.Data.token, res.Data.userNo))
                {
                    onDone?.Invoke(ApiResult<LoginResponseDto>.Fail(0, "AUTH_SESSION_CHANGED"));
                    yield break;
                }
                _lastProvider = provider;
                // Steam tickets are not kept, because runRelogin fetches a fresh one.
                _lastTicket = (provider == "steam") ? null : ticket;
                _tokenExpiresAtUtc = ToUtc(res.Data.expiresAt);
                _consecutiveHeartbeatFailureCycles = 0;
                // 리그 복구가 필요 없다고 확인된 최초 로그인에서만 부팅 허가를 준다.
                leagueBootClearanceSession = settleOfflineReward &&
                    res.Data.leagueRecoveryRequired == false
                        ? (long?)SessionGeneration : null;
                // Starts a loop only when none is running, so a relogin keeps the existing loop.
                startSessionMaintenance();
                Debug.Log("[Api] server capabilities: FieldAuthority=" +
                    ApiConfig.FieldAuthorityEnabled + " epoch=" + ApiConfig.FieldAuthorityEpoch +
                    " Market=" + ApiConfig.MarketEnabled);
            }
        }
        // Also reached for failed logins and capability refusals, whose results are passed on
        // unchanged.
        onDone?.Invoke(res);
    }

    /// <summary>
    /// Values with Unspecified or Local kind are converted with ToUniversalTime, which treats
    /// Unspecified as local time.
    /// </summary>
    private static DateTime ToUtc(DateTime dt) => dt.Kind == DateTimeKind.Utc ? dt : dt.ToUniversalTime();

    // 유지보수 코루틴을 두 번 실행하지 않도록 idempotent하게 시작한다.
    private void startSessionMaintenance()
    {
        if (_sessionMaintenance != null) return;
        _sessionMaintenance = StartCoroutine(sessionMaintenanceRoutine());
    }

    /// <summary>
    /// Stops the loop and clears the handle, so the next login can start a fresh one.
    /// </summary>
    private void stopSessionMaintenance()
    {
        if (_sessionMaintenance != null) StopCoroutine(_sessionMaintenance);
        _sessionMaintenance = null;
    }

    /// <summary>
    /// Example: with 3.5 hours left, a tick calls /auth/refresh; with 10 hours left, it sends a
    /// heartbeat; with the default (unknown) expiry, it always heartbeats. The handle is cleared
    /// when the loop ends on its own.
    /// </summary>
    private IEnumerator sessionMaintenanceRoutine()
    {
        while (IsAuthenticated && !SessionRevoked)
        {
            yield return new WaitForSecondsRealtime(300f);
            if (!IsAuthenticated || SessionRevoked) break;
            if (_tokenExpiresAtUtc != default(DateTime) && (_tokenExpiresAtUtc - DateTime.UtcNow).TotalHours < 4.0)
            {
                yield return Post<RefreshResponseDto>("/auth/refresh", null, r =>
                {
                    // The new token is installed against the generation the refresh request used,
                    // and the expiry is updated only when TryInstall accepts it.
                    if (r.Ok && r.Data != null)
                        if (_auth.TryInstall(r.AuthGeneration, r.Data.token, r.Data.userNo, true))
                            _tokenExpiresAtUtc = ToUtc(r.Data.expiresAt);
                }, true);
            }
            else
            {
                yield return sessionHeartbeatWithRetry();
            }
        }
        _sessionMaintenance = null;
    }

    /// <summary>
    /// Up to three heartbeat attempts, 5 s apart, within one cycle. Success resets the
    /// failure-cycle count; revocation, a session change or a non-retryable status ends the cycle
    /// early.
    /// </summary>
    private IEnumerator sessionHeartbeatWithRetry()
    {
        long session = SessionGeneration;
        ApiResult<JObject> result = null;
        for (int attempt = 0; attempt <= 2; attempt++)
        {
            if (!IsCurrentSession(session)) yield break;
            result = null;
            yield return Post<JObject>("/session/heartbeat", null,
                r => result = r, true);
            if (!IsCurrentSession(session)) yield break;
            if (result != null && result.Ok)
            {
                if (attempt > 0 || _consecutiveHeartbeatFailureCycles > 0)
                    Debug.Log("[Api] session heartbeat recovered attempts=" + (attempt + 1) +
                              " failedCycles=" + _consecutiveHeartbeatFailureCycles);
                _consecutiveHeartbeatFailureCycles = 0;
                yield break;
            }
            // 세션 종료/변경은 반복하지 않고 기존 상태 전이에 맡긴다.
            if (SessionRevoked || attempt >= 2 || !shouldRetryHeartbeat(result)) break;
            Debug.LogWarning("[Api] session heartbeat failed; retry=" + (attempt + 1) + "/2" +
                             " status=" + (result != null ? result.HttpStatus : 0L) +
                             " code=" + (result != null ? result.ErrorCode : "NO_RESULT"));
            yield return new WaitForSecondsRealtime(5f);
        }
        // A cycle whose session ended is not counted as a failure.
        if (!IsCurrentSession(session) || SessionRevoked) yield break;
        _consecutiveHeartbeatFailureCycles++;
        string diagnostic = "[Api] session heartbeat unavailable failedCycles=" +
                            _consecutiveHeartbeatFailureCycles +
                            " status=" + (result != null ? result.HttpStatus : 0L) +
                            " code=" + (result != null ? result.ErrorCode : "NO_RESULT");
        // The first failed cycle logs a warning, and every further consecutive failed cycle logs
        // an error until a heartbeat succeeds.
        if (_consecutiveHeartbeatFailureCycles >= 2) Debug.LogError(diagnostic);
        else Debug.LogWarning(diagnostic);
    }

    /// <summary>
    /// The token is read before ClearAuth empties the state, so the server logout can still use it;
    /// local auth is cleared whatever the server answers.
    /// </summary>
    public IEnumerator Logout(Action<ApiResult<JObject>> onDone = null)
    {
        string token = _token;
        stopSessionMaintenance();
        ClearAuth();
        if (string.IsNullOrEmpty(token))
        {
            // With no token, no request is made and a synthetic 200 success is reported.
            onDone?.Invoke(ApiResult<JObject>.Success(200, null));
            yield break;
        }
        ApiResult<JObject> res;
        using (UnityWebRequest req = new UnityWebRequest(Url("/auth/logout"), "POST"))
        {
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes("{}"));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.SetRequestHeader("Authorization", "Bearer " + token);
            // The 2 s timeout keeps this request inside the 3 s limit that LogoutThen waits for.
            req.timeout = 2;
            double startedAt = Time.realtimeSinceStartupAsDouble;
            yield return req.SendWebRequest();
            res = Interpret<JObject>(req);
            LogNetworkDiagnostic(req, "/auth/logout", startedAt, res.ErrorCode);
        }
        onDone?.Invoke(res);
    }

    /// <summary>
    /// 로그아웃을 최대 3초 기다린 뒤 onComplete를 부른다. 진행 중 재호출은 무시한다.
    /// </summary>
    public void LogoutThen(Action onComplete)
    {
        if (_logoutAndQuitInProgress) return;
        _logoutAndQuitInProgress = true;
        StartCoroutine(logoutThenRoutine(onComplete));
    }

    /// <summary>
    /// Runs the flush-and-logout and a 3 s watchdog side by side, continues with whichever finishes
    /// first, and stops the other.
    /// </summary>
    private IEnumerator logoutThenRoutine(Action onComplete)
    {
        bool requestDone = false;
        bool watchdogDone = false;
        Coroutine request = StartCoroutine(logoutForQuitRoutine(() => requestDone = true));
        Coroutine watchdog = StartCoroutine(logoutWatchdogRoutine(() => watchdogDone = true));
        while (!requestDone && !watchdogDone) yield return null;
        if (requestDone) StopCoroutine(watchdog);
        else
        {
            // Cancel the detached request and release every still-queued save lease
            // inside the quit window.
            StopCoroutine(request);
            if (SingletonObject<Player>.Instance != null)
                SingletonObject<Player>.Instance.CancelPendingLayoutFlushForQuit();
            stopSessionMaintenance();
            // Local auth is cleared as Logout would have done, so the session does not outlive the
            // quit even though the server was not told.
            ClearAuth();
        }
        // The finally resets the guard even when onComplete throws, so a later LogoutThen is not
        // blocked.
        try { if (onComplete != null) onComplete(); }
        finally { _logoutAndQuitInProgress = false; }
    }
    /// <summary>
    /// The layout flush runs before Logout, while the token is still installed.
    /// </summary>
    private IEnumerator logoutForQuitRoutine(Action onDone)
    {
        if (SingletonObject<Player>.Instance != null)
            yield return SingletonObject<Player>.Instance.FlushPendingLayoutForQuit();
        yield return Logout(null);
        onDone?.Invoke();
    }
    private static IEnumerator logoutWatchdogRoutine(Action onTimeout)
    {
        yield return new WaitForSecondsRealtime(3f);
        onTimeout?.Invoke();
    }

    /// <summary>
    /// 멱등키(requestId) 생성: 대시 없는 32자 GUID 문자열.
    /// </summary>
    public static string NewRequestId()
    {
        return Guid.NewGuid().ToString("N");
    }



    // ------------------------------------------------------------------ API: 상태 조회/저장

    public IEnumerator GetPlayerState(bool refreshDlc, Action<ApiResult<ServerPlayerStateDto>> onDone,
        long? expectedSession = null)
    {
        // refreshDlc adds the query flag; without it, the plain path is requested.
        string path = "/player/state" + (refreshDlc ? "?refreshDlc=true" : string.Empty);
        yield return Get(path, onDone, true, expectedSession);
    }

    public IEnumerator GetPlayerOwnership(long knownDataVersion, bool refreshDlc,
        Action<ApiResult<PlayerOwnershipDto>> onDone)
    {
        // knownDataVersion is formatted with the invariant culture, so the query is the same in
        // every locale.
        string path = "/player/ownership?knownDataVersion=" + knownDataVersion.ToString(CultureInfo.InvariantCulture) +
                      (refreshDlc ? "&refreshDlc=true" : string.Empty);
        yield return Get(path, onDone);
    }

    public IEnumerator GetFieldProjection(Action<ApiResult<FieldProjectionDto>> onDone) =>
        Get("/field/projection", onDone);
    public IEnumerator SyncField(bool force, string requestId, Action<ApiResult<FieldProjectionDto>> onDone) =>
        Post("/field/sync", new { requestId, force }, onDone);
    public IEnumerator SubmitFieldCalibration(FieldClearSampleDto sample, Action<ApiResult<JObject>> onDone) =>
        Post("/field/calibration", sample, onDone);
    public IEnumerator ResolveFieldActBoss(string requestId, Action<ApiResult<JObject>> onDone) =>
        Post("/field/act-boss/resolve", new { requestId }, onDone);

    /// <summary>
    /// The body also carries the formation, the static observation values and the local data
    /// fingerprint. observation is read without a null check, so callers must pass one.
    /// </summary>
    public IEnumerator StartBattle(int stage, int difficulty, long session, long dataVersion,
        IReadOnlyList<GameStruct.CreatureType> order, int mask, GameStruct.BattleStaticObservation observation,
        Action<ApiResult<BattleStartResponseDto>> onDone)
        => Post("/battle/start", new { stageNo = stage, difficulty, dataVersion, heroFormationOrder = order, inactiveMask = mask, requestStageRankingTiming = SingletonObject<Battle>.Instance != null && SingletonObject<Battle>.Instance.StageRankingTimingEligible, schemaVersion = observation.ParamSchemaVersion, paramDigest = observation.ParamDigest, powerVersion = observation.PowerVersion, partyPower = observation.PartyPower, dataFingerprint = ApiConfig.LocalDataFingerprint }, onDone, true, session);
    /// <summary>
    /// Unlike StartBattle, a null observation sends zero or null for its fields, and
    /// expectedBuildRevision falls back to 0 when no skill presets exist.
    /// </summary>
    public IEnumerator ClearStage(int stage, int difficulty, double elapsedSeconds, long kills, int selectedStage, int selectedDifficulty,
        string requestId, string attemptToken, GameStruct.BattleStaticObservation observation, long session, Action<ApiResult<ClearResponseDto>> onDone) =>
        Post("/battle/clear", new { stageNo = stage, difficulty, elapsedSeconds, totalMonsterKills = kills, selectedStage, selectedDifficulty,
            requestId, attemptToken, expectedBuildRevision = SingletonObject<Player>.Instance.Storage.SkillPresets?.StageBuildRevision ?? 0L,
            requestStageRankingTiming = SingletonObject<Battle>.Instance != null && SingletonObject<Battle>.Instance.StageRankingTimingEligible, schemaVersion = observation != null ? observation.ParamSchemaVersion : 0, paramDigest = observation != null ? observation.ParamDigest : null, powerVersion = observation != null ? observation.PowerVersion : 0, partyPower = observation != null ? observation.PartyPower : 0d, dataFingerprint = ApiConfig.LocalDataFingerprint }, onDone, true, session);
    /// <summary>
    /// Same endpoint and body as SubmitSelect; only the type the reply is parsed into differs.
    /// </summary>
    public IEnumerator SelectStage(int stage, int difficulty, string requestId, Action<ApiResult<JObject>> onDone, long? expectedSession = null) =>
        Post("/progress/select", new { stageNo = stage, difficulty, requestId }, onDone, true, expectedSession);
    public IEnumerator SubmitSelect(int stage, int difficulty, string requestId, Action<ApiResult<SelectResult>> onDone, long? expectedSession = null) =>
        Post("/progress/select", new { stageNo = stage, difficulty, requestId }, onDone, true, expectedSession);
    public IEnumerator SaveHeroFormation(object order, int inactiveMask, string requestId, Action<ApiResult<HeroFormationResponseDto>> onDone, long? expectedSession = null) =>
        Post("/hero/formation", new { heroFormationOrder = order, inactiveMask, requestId }, onDone, true, expectedSession);
    /// <summary>
    /// Wrappers without expectedSession skip the session checks in requestWithRecovery but still
    /// fail with AUTH_SESSION_CHANGED when a relogin lands on a different user.
    /// </summary>
    public IEnumerator OpenBox(int kind, int count, string requestId, Action<ApiResult<OpenBoxResponseDto>> onDone) => Post("/box/open", new { kind, count, requestId }, onDone);
    public IEnumerator EquipGearAction(long instanceId, int creatureType, bool equip, string requestId, Action<ApiResult<JObject>> onDone) =>
        Post("/gear/equip", new { gearInstanceId = instanceId, targetCreatureType = creatureType, equip, requestId }, onDone);
    public IEnumerator CubeSynthesize(long[] instanceIds, int bandIndex, string requestId, Action<ApiResult<JObject>> onDone) =>
        Post("/cube/synthesize", new { gearInstanceIds = instanceIds, bandIndex, requestId }, onDone);
    public IEnumerator CubeSell(long[] instanceIds, long expectedGold, string requestId, Action<ApiResult<JObject>> onDone) =>
        Post("/cube/sell", new { gearInstanceIds = instanceIds, expectedGold, requestId }, onDone);
    public IEnumerator CubeSellCombined(long[] instanceIds, object[] items, long expectedGold, string requestId,
        Action<ApiResult<JObject>> onDone) =>
        Post("/cube/sell-combined", new { gearInstanceIds = instanceIds, items, expectedGold, requestId }, onDone);
    public IEnumerator CubeSellMaterials(object[] items, long expectedGold, string requestId, Action<ApiResult<JObject>> onDone) =>
        Post("/cube/sell-materials", new { items, expectedGold, requestId }, onDone);
    public IEnumerator CubeSynthesizeMaterial(object[] items, string requestId, Action<ApiResult<JObject>> onDone) =>
        Post("/cube/synthesize-material", new { items, requestId }, onDone);
    public IEnumerator CubeCraft(string category, int bandIndex, long expectedCostGold, string requestId, Action<ApiResult<JObject>> onDone) =>
        Post("/cube/craft", new { category, bandIndex, expectedCostGold, requestId }, onDone);
    public IEnumerator CubeEnchant(long instanceId, int scrollId, int materialContainer, int materialSlot, bool destructive, string requestId, Action<ApiResult<JObject>> onDone) =>
        Post("/cube/enchant", new { gearInstanceId = instanceId, scrollId, materialContainer, materialSlot, destructive, requestId }, onDone);
    public IEnumerator CubeAwaken(long instanceId, int materialId, int materialContainer, int materialSlot, string requestId, Action<ApiResult<JObject>> onDone) =>
        Post("/cube/awaken", new { gearInstanceId = instanceId, materialId, materialContainer, materialSlot, requestId }, onDone);
    public IEnumerator CubeSocket(long instanceId, int gemId,
        int materialContainer, int materialSlot, string requestId,
        Action<ApiResult<JObject>> onDone) =>
        Post("/cube/socket", new { gearInstanceId = instanceId, gemId,
            materialContainer, materialSlot, requestId }, onDone);
    public IEnumerator CubeExtract(long instanceId, int layer, int index, long expectedCostGold, string requestId, Action<ApiResult<JObject>> onDone) =>
        Post("/cube/extract", new { gearInstanceId = instanceId, layer, index, expectedCostGold, requestId }, onDone);
    public IEnumerator GetProbabilityStats(Action<ApiResult<ProbabilityStatsDto>> onDone) => Get("/probability-stats", onDone);
    public IEnumerator MetaBuyOrb(int runeKey, double expectedCostGold, string requestId, Action<ApiResult<JObject>> onDone) => Post("/meta/orb/buy", new { runeKey, expectedCostGold, requestId }, onDone);
    public IEnumerator MetaBuyStar(int starId, string requestId, Action<ApiResult<JObject>> onDone) => Post("/meta/star/buy", new { starId, requestId }, onDone);
    public IEnumerator MetaActivatePet(int petDataId, long expectedCostGold, string requestId, Action<ApiResult<JObject>> onDone) => Post("/meta/pet/activate", new { petDataId, expectedCostGold, requestId }, onDone);
    public IEnumerator MetaEquipPet(int petDataId, string requestId, Action<ApiResult<JObject>> onDone) => Post("/meta/pet/equip", new { petDataId, requestId }, onDone);
    public IEnumerator MetaAutomationConfig(object config, bool confirmed, string requestId, Action<ApiResult<JObject>> onDone) =>
        Post("/meta/automation/config", new { config, saveConfirmed = confirmed, requestId }, onDone);

    /// <summary>
    /// Skill edits carry the page together with the revision the client last saw for it.
    /// </summary>
    public IEnumerator SkillActiveLevelUp(int type, int skillGroupId, int page, long pageRevision, string requestId, Action<ApiResult<JObject>> onDone) => Post("/skill/active/levelup", new { page, pageRevision, type, skillGroupId, requestId }, onDone);
    // 응답은 쓰지 않는다.
    public IEnumerator AbandonBattle(string attemptToken) => Post<JObject>("/battle/abandon",
        new { attemptToken }, r => { });
    /// <summary>
    /// maximum selects active/max; otherwise active/decrease is used.
    /// </summary>
    public IEnumerator SkillActiveAdjust(int type, int skillGroupId, bool maximum, int page, long pageRevision, string requestId, Action<ApiResult<JObject>> onDone) => Post("/skill/" + (maximum ? "active/max" : "active/decrease"), new { page, pageRevision, type, skillGroupId, requestId }, onDone);
    public IEnumerator SkillActiveReset(int type, int skillGroupId, int page, long pageRevision, string requestId, Action<ApiResult<JObject>> onDone) => Post("/skill/active/reset", new { page, pageRevision, type, skillGroupId, requestId }, onDone);
    public IEnumerator SkillPassiveLevelUp(int type, int passiveId, int page, long pageRevision, string requestId, Action<ApiResult<JObject>> onDone) => Post("/skill/passive/levelup", new { page, pageRevision, type, passiveId, requestId }, onDone);
    public IEnumerator SkillPassiveReset(int type, int passiveId, int page, long pageRevision, string requestId, Action<ApiResult<JObject>> onDone) => Post("/skill/passive/reset", new { page, pageRevision, type, passiveId, requestId }, onDone);
    public IEnumerator SkillPassiveAdjust(int type, int passiveId, bool maximum, int page, long pageRevision, string requestId, Action<ApiResult<JObject>> onDone) =>
        Post("/skill/" + (maximum ? "passive/max" : "passive/decrease"), new { page, pageRevision, type, passiveId, requestId }, onDone);
    public IEnumerator DeckChangeSlot(int type, int skillId, int slotIndex, int page, long pageRevision, string requestId, Action<ApiResult<JObject>> onDone) =>
        Post("/skill/deck/slot", new { page, pageRevision, type, skillId, slotIndex, requestId }, onDone);
    public IEnumerator DeckUnequip(int type, int skillId, int page, long pageRevision, string requestId, Action<ApiResult<JObject>> onDone) =>
        Post("/skill/deck/unequip", new { page, pageRevision, type, skillId, requestId }, onDone);

    /// <summary>
    /// league selects the league preset route; otherwise the stage route is used.
    /// </summary>
    public IEnumerator SelectSkillPreset(bool league, int page, long selectionRevision, string requestId,
        Action<ApiResult<JObject>> onDone) =>
        Post("/skill/preset/" + (league ? "league" : "stage"),
             new { page, selectionRevision, requestId }, onDone);
    

    public IEnumerator EquipCostume(int type, int dataId, string requestId, Action<ApiResult<JObject>> onDone) =>
        Post("/hero/costume", new { type, dataId, requestId }, onDone);
    public IEnumerator GearLock(long instanceId, string requestId, Action<ApiResult<JObject>> onDone) => Post("/gear/lock", new { gearInstanceId = instanceId, requestId }, onDone);
    public IEnumerator OfflineClaim(string requestId, Action<ApiResult<JObject>> onDone) => Post("/offline/claim", new { requestId }, onDone);
    /// <summary>
    /// Url adds the leading slash this path lacks, so the request goes to /field/offline-ack.
    /// </summary>
    public IEnumerator FieldOfflineAck(string requestId, Action<ApiResult<JObject>> onDone) => Post("field/offline-ack", new { requestId }, onDone);
    /// <summary>
    /// includeState is forwarded to the server in the body.
    /// </summary>
    public IEnumerator SubmitLayout(object layout, string requestId, Action<ApiResult<JObject>> onDone, bool includeState = false) => Post("/inventory/layout", new { layout, requestId, includeState }, onDone);

    // ------------------------------------------------------------------ 장비 거래소 API. 전부 요청-응답이며 멱등키(requestId)를 보낸다.
    public IEnumerator MarketDepositGear(long gearInstanceId, string requestId, Action<ApiResult<JObject>> onDone) =>
        Post("/market/deposit", new { gearInstanceId, requestId }, onDone);
    /// <summary>
    /// Same endpoint as MarketDepositGear; a material deposit is told apart by its fields.
    /// </summary>
    public IEnumerator MarketDepositMaterial(int itemType, int itemId, int quantity, string requestId, Action<ApiResult<JObject>> onDone) =>
        Post("/market/deposit", new { itemType, itemId, quantity, requestId }, onDone);
    public IEnumerator MarketWithdraw(string steamAssetId, string requestId, Action<ApiResult<JObject>> onDone) =>
        Post("/market/withdraw", new { steamAssetId, requestId }, onDone);
    public IEnumerator MarketMine(Action<ApiResult<VesselViewDto>> onDone) =>
        Get<VesselViewDto>("/market/mine", onDone);


    // ------------------------------------------------------------------

    private void ApplyAuth(UnityWebRequest req, bool auth)
    {
        // Requests without auth, or made while no token is installed, go out with no Authorization
        // header.
        if (auth && !string.IsNullOrEmpty(_token))
            req.SetRequestHeader("Authorization", "Bearer " + _token);
    }

    /// <summary>
    /// Absolute URLs starting with http are used as given, an empty path returns the base URL
    /// itself, and a missing leading slash is added, so "field/x" becomes BaseUrl + "/field/x".
    /// </summary>
    private static string Url(string path)
    {
        if (string.IsNullOrEmpty(path)) return ApiConfig.BaseUrl;
        if (path.StartsWith("http")) return path;
        return ApiConfig.BaseUrl + (path.StartsWith("/") ? path : "/" + path);
    }

    /// <summary>
    /// Logs one warning line only for failures (connection or data-processing errors, status 0,
    /// 429, 5xx) or for replies that take 5 s or more. A 200 after 6.2 s is logged as slow with
    /// elapsedMs=6200; a 200 after 1 s is not logged.
    /// </summary>
    private static void LogNetworkDiagnostic(
        UnityWebRequest req, string path, double startedAt, string errorCode)
    {
        if (req == null) return;
        double elapsedSeconds = Math.Max(
            0, Time.realtimeSinceStartupAsDouble - startedAt);
        long status = req.responseCode;
        bool failure = req.result == UnityWebRequest.Result.ConnectionError ||
                       req.result == UnityWebRequest.Result.DataProcessingError ||
                       status == 0 || status == 429 || status >= 500;
        bool slow = elapsedSeconds >= 5.0;
        if (!failure && !slow) return;

        // Header values, the error code and the Unity error go through SanitizeLogValue, so each
        // stays on one line within its length cap; absent values print as "-".
        string roundRoute = SafeResponseHeader(req, "CF-Ray");
        string server = SafeResponseHeader(req, "Server");
        string serverCode = SanitizeLogValue(errorCode, 240);
        string unityError = SanitizeLogValue(req.error, 240);
        Debug.LogWarning(
            "[ApiNet] " + (failure ? "failure" : "slow") +
            " utc=" + DateTime.UtcNow.ToString("o") +
            " env=" + ApiConfig.EnvironmentLabel +
            " method=" + req.method + " path=" + SafePath(path) +
            " elapsedMs=" + Math.Round(elapsedSeconds * 1000).ToString(
                CultureInfo.InvariantCulture) +
            " status=" + status.ToString(CultureInfo.InvariantCulture) +
            " result=" + req.result +
            " code=" + LogValueOrDash(serverCode) +
            " unityError=" + LogValueOrDash(unityError) +
            " uploadedBytes=" + req.uploadedBytes.ToString(
                CultureInfo.InvariantCulture) +
            " downloadedBytes=" + req.downloadedBytes.ToString(
                CultureInfo.InvariantCulture) +
            " cfRay=" + LogValueOrDash(roundRoute) +
            " server=" + LogValueOrDash(server) +
            " reachability=" + Application.internetReachability);
    }

    private static string SafeResponseHeader(UnityWebRequest req, string headerName)
    {
        // Reading a header is wrapped, so any exception yields null.
        try { return SanitizeLogValue(req.GetResponseHeader(headerName), 120); }
        catch { return null; }
    }

    /// <summary>
    /// Only the path is logged: an absolute URL is reduced to its path, and everything from the
    /// first ? or # is cut, so "/rankings/league/tiers?tier=3" logs as "/rankings/league/tiers".
    /// </summary>
    private static string SafePath(string path)
    {
        if (string.IsNullOrEmpty(path)) return "/";
        Uri uri;
        string value = Uri.TryCreate(path, UriKind.Absolute, out uri)
            ? uri.AbsolutePath : path;
        int query = value.IndexOfAny(new[] { '?', '#' });
        if (query >= 0) value = value.Substring(0, query);
        return SanitizeLogValue(value, 160) ?? "/";
    }

    /// <summary>
    /// Returns null for null or empty input. Otherwise CR, LF and tab become spaces, the ends are
    /// trimmed and the result is cut to maxLength. Whitespace-only input comes back as an empty
    /// string, which LogValueOrDash prints as "-".
    /// </summary>
    private static string SanitizeLogValue(string value, int maxLength)
    {
        if (string.IsNullOrEmpty(value)) return null;
        string trimmed = value
            .Replace('\r', ' ')
            .Replace('\n', ' ')
            .Replace('\t', ' ')
            .Trim();
        if (trimmed.Length > maxLength) trimmed = trimmed.Substring(0, maxLength);
        return trimmed;
    }

    private static string LogValueOrDash(string value)
        => string.IsNullOrEmpty(value) ? "-" : value;

    /// <summary>
    /// Maps a finished request to an ApiResult. Transport failures become NETWORK_ codes, 2xx
    /// bodies are deserialized, and other statuses take their code from the error body; failures
    /// keep the raw body.
    /// </summary>
    private static ApiResult<TRes> Interpret<TRes>(UnityWebRequest req)
    {
        long status = req.responseCode;
        string body = req.downloadHandler != null ? req.downloadHandler.text : null;

        if (req.result == UnityWebRequest.Result.ConnectionError ||
            req.result == UnityWebRequest.Result.DataProcessingError)
        {
            return ApiResult<TRes>.Fail(status, ClassifyNetworkError(req), body);
        }

        if (status >= 200 && status < 300)
        {
            try
            {
                // An empty 2xx body gives a success with default Data, so callers check Data as
                // well as Ok.
                TRes data = string.IsNullOrEmpty(body)
                    ? default(TRes)
                    : JsonConvert.DeserializeObject<TRes>(body);
                return ApiResult<TRes>.Success(status, data);
            }
            catch (Exception e)
            {
                // Bad JSON in a 2xx reply becomes a failure that keeps the real status; the retry
                // helpers treat it as transient through the PARSE_ERROR prefix.
                return ApiResult<TRes>.Fail(status, "PARSE_ERROR:" + e.Message, body);
            }
        }

        // Default code when the body names none, e.g. HTTP_404. An "error" field wins over "code",
        // and a body that is not valid JSON keeps the default.
        string errorCode = "HTTP_" + status;
        if (!string.IsNullOrEmpty(body))
        {
            try
            {
                ApiErrorDto err = JsonConvert.DeserializeObject<ApiErrorDto>(body);
                if (err != null)
                {
                    if (!string.IsNullOrEmpty(err.error)) errorCode = err.error;
                    else if (!string.IsNullOrEmpty(err.code)) errorCode = err.code;
                }
            }
            catch { }
        }
        ApiResult<TRes> failed = ApiResult<TRes>.Fail(status, errorCode, body);
        // 429/503류의 Retry-After(초)를 결과에 얹는다(해석 실패 시 호출자가 기본 백오프 사용).
        if (status >= 400)
        {
            // Only a positive number of seconds is stored; a Retry-After given as an HTTP date
            // fails to parse and leaves the field unset.
            string retryAfter = req.GetResponseHeader("Retry-After");
            double retryAfterSeconds;
            if (!string.IsNullOrEmpty(retryAfter) &&
                double.TryParse(retryAfter, out retryAfterSeconds) && retryAfterSeconds > 0)
                failed.RetryAfterSeconds = retryAfterSeconds;
        }
        return failed;
    }

    // 네트워크 실패 원인을 구분 — HTTPS(TLS) 연결/인증서 실패만 NETWORK_TLS로 분류(그 외 NETWORK_<result>).
    private static string ClassifyNetworkError(UnityWebRequest req)
    {
        // Matching on the Unity error text is case-insensitive. Without a TLS match, the code
        // falls back to NETWORK_ plus the result name, such as NETWORK_ConnectionError.
        string err = req != null ? req.error : null;
        if (!string.IsNullOrEmpty(err))
        {
            if (err.IndexOf("SSL", StringComparison.OrdinalIgnoreCase) >= 0 ||
                err.IndexOf("TLS", StringComparison.OrdinalIgnoreCase) >= 0 ||
                err.IndexOf("certificate", StringComparison.OrdinalIgnoreCase) >= 0 ||
                err.IndexOf("cert verify", StringComparison.OrdinalIgnoreCase) >= 0)
                return "NETWORK_TLS";
        }
        return "NETWORK_" + (req == null ? "ConnectionError" : req.result.ToString());
    }
}
}
