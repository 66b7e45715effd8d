/*
 * Tracks Steam achievements by turning gameplay hooks into calls to Grant. The hooks cover
 * victories, kills, gold, boxes, enchanting, pets and markets, and a periodic Sweep of live player
 * data adds more. Grant records an API name in a granted set and a pending list, saves to ES3, and
 * tries to push pending names to Steam; the StoreStats callback removes only the batch that was in
 * flight. Progress keys carry a scope suffix: the Steam ID once Steam is available, otherwise a
 * local scope that is merged into the Steam scope once. Init must run first, and Tick drives
 * playtime, victory expiry, Sweep, periodic saves, scope upgrade and the Steam flush.
 */
using System;
using System.Collections.Generic;
using Steamworks;

namespace TordeTec
{
    /// <summary>
    /// Steam achievement tracking: per-account local progress, pending grants and delivery to Steam.
    /// </summary>
    public static class SteamAchievements
    {
        // ── API names (strings registered in the Partner developer portal) ──
        public const string STAGE_1_1 = "ACH_STAGE_1_1";
        public const string STAGE_1_10 = "ACH_STAGE_1_10";
        public const string STAGE_2_10 = "ACH_STAGE_2_10";
        public const string STAGE_3_10 = "ACH_STAGE_3_10";
        public const string STAGE_4_10 = "ACH_STAGE_4_10";
        public const string DIFF_NIGHTMARE = "ACH_DIFF_NIGHTMARE";
        public const string DIFF_HELL = "ACH_DIFF_HELL";
        public const string DIFF_INFERNO = "ACH_DIFF_INFERNO";
        public const string KILL_1K = "ACH_KILL_1K";
        public const string KILL_10K = "ACH_KILL_10K";
        public const string KILL_100K = "ACH_KILL_100K";
        public const string GOLD_1K = "ACH_GOLD_1K";
        public const string GOLD_1M = "ACH_GOLD_1M";
        public const string GOLD_100M = "ACH_GOLD_100M";
        public const string LEVEL_10 = "ACH_LEVEL_10";
        public const string LEVEL_30 = "ACH_LEVEL_30";
        public const string LEVEL_50 = "ACH_LEVEL_50";
        public const string LEVEL_70 = "ACH_LEVEL_70";
        public const string LEVEL_100 = "ACH_LEVEL_100";
        public const string LEVEL_ALL50 = "ACH_LEVEL_ALL50";
        public const string ORB_FIRST = "ACH_ORB_FIRST";
        public const string ORB_CLASS_1 = "ACH_ORB_CLASS_1";
        public const string ORB_CLASS_ALL = "ACH_ORB_CLASS_ALL";
        public const string ORB_100 = "ACH_ORB_100";
        public const string STAR_FIRST = "ACH_STAR_FIRST";
        public const string STAR_COMPLETE = "ACH_STAR_COMPLETE";
        public const string PET_FIRST = "ACH_PET_FIRST";
        public const string PET_6 = "ACH_PET_6";
        public const string PET_GOLD_DRAGON = "ACH_PET_GOLD_DRAGON";
        public const string GEAR_LEGENDARY = "ACH_GEAR_LEGENDARY";
        public const string GEAR_MYTHIC = "ACH_GEAR_MYTHIC";
        public const string GEAR_ETERNAL = "ACH_GEAR_ETERNAL";
        public const string SMITH_FIRST = "ACH_SMITH_FIRST";
        public const string SMITH_LEGENDARY = "ACH_SMITH_LEGENDARY";
        public const string SMITH_ETERNAL = "ACH_SMITH_ETERNAL";
        public const string SMITH_LV50 = "ACH_SMITH_LV50";
        public const string CRAFT_FIRST = "ACH_CRAFT_FIRST";
        public const string CRAFT_ETERNAL = "ACH_CRAFT_ETERNAL";
        public const string TOWER_AWAKEN = "ACH_TOWER_AWAKEN";
        public const string TOWER_ENCHANT = "ACH_TOWER_ENCHANT";
        public const string TOWER_SOCKET = "ACH_TOWER_SOCKET";
        public const string TOWER_EXTRACT = "ACH_TOWER_EXTRACT";
        public const string TOWER_LV10 = "ACH_TOWER_LV10";
        public const string ENCHANT_DESTROY = "ACH_ENCHANT_DESTROY";
        public const string ENCHANT_RISKY = "ACH_ENCHANT_RISKY";
        public const string BOX_NORMAL_10 = "ACH_BOX_NORMAL_10";
        public const string BOX_SBOSS_10 = "ACH_BOX_SBOSS_10";
        public const string BOX_ABOSS_10 = "ACH_BOX_ABOSS_10";
        public const string MARKET_LIST = "ACH_MARKET_LIST";
        public const string MARKET_SELL = "ACH_MARKET_SELL";
        public const string MARKET_BUY = "ACH_MARKET_BUY";
        public const string OFFLINE_FIRST = "ACH_OFFLINE_FIRST";
        public const string OFFLINE_FULL = "ACH_OFFLINE_FULL";
        public const string PLAYTIME_100H = "ACH_PLAYTIME_100H";
        public const string CHAL_SPEED = "ACH_CHAL_SPEED";
        public const string CHAL_COMEBACK = "ACH_CHAL_COMEBACK";
        public const string CHAL_NODEATH = "ACH_CHAL_NODEATH";
        public const string CHAL_SOLO = "ACH_CHAL_SOLO";
        public const string CHAL_NOHIT = "ACH_CHAL_NOHIT";

        /// <summary>
        /// Pet id compared in OnPetActivated and in Sweep's ownership check, both of which grant
        /// PET_GOLD_DRAGON.
        /// </summary>
        const int GOLD_DRAGON_PET_ID = 1;
        /// <summary>
        /// Gold state saved with a lower DenominationVersion is rebased once when read: Cumulative
        /// and CountedOfflineGold are divided by GOLD_DENOMINATION_DIVISOR and floored. For
        /// example, 12345 becomes 1234.
        /// </summary>
        const int GOLD_DENOMINATION_VERSION = 2;
        const double GOLD_DENOMINATION_DIVISOR = 10d;
        /// <summary>
        /// The three gold thresholds are compared by checkGold against _goldCumulative, in the
        /// rebased denomination.
        /// </summary>
        const double GOLD_ACHIEVEMENT_1 = 100d;
        const double GOLD_ACHIEVEMENT_2 = 100000d;
        const double GOLD_ACHIEVEMENT_3 = 10000000d;
        /// <summary>
        /// Compared against _playtimeSeconds, which Tick raises by unscaled delta time and server
        /// counters can raise further.
        /// </summary>
        const double PLAYTIME_TARGET_SECONDS = 360000d; // 100 hours
        // ── 로컬 저장 (계정별 스코프) ──
        // Steam 로그인 전에는 local 스코프에 기록, 로그인되면 Steam 계정 스코프로 승급(한 번)하고
        // 기존 local 진행분은 그 Steam 스코프 위에 병합.
        const string KEY_GRANTED = "steam_ach_granted";
        /// <summary>
        /// Each base key is stored under k(), which appends "." plus the current scope, so every
        /// account keeps its own copy.
        /// </summary>
        const string KEY_PENDING = "steam_ach_pending";
        const string KEY_GOLD_STATE = "steam_ach_gold_state";
        const string KEY_BOX = "steam_ach_box_counts";
        const string KEY_PLAYTIME = "steam_ach_playtime";
        /// <summary>
        /// The claim request id is stored under an account key built from the API environment and
        /// user number, not under the achievement scope. It is therefore absent from ALL_KEYS and
        /// the local-to-Steam merge never moves it.
        /// </summary>
        const string KEY_CLAIM_REQID = "offline_claim_reqid";
        const string LEGACY_KEY_CLAIM_REQID = "steam_ach_claim_reqid";
        /// <summary>
        /// Base keys that mergeLocalKeysIntoCurrent probes and then deletes under the local scope;
        /// the four legacy gold keys are checked and deleted separately.
        /// </summary>
        static readonly string[] ALL_KEYS =
        {
            KEY_GRANTED, KEY_PENDING, KEY_GOLD_STATE,
            KEY_BOX, KEY_PLAYTIME, LEGACY_KEY_CLAIM_REQID,
        };
        const string SCOPE_LOCAL = "local";
        /// <summary>
        /// Set only after the policy check passes, so a refused Init can be retried and event
        /// subscriptions happen at most once.
        /// </summary>
        static bool _inited;
        /// <summary>
        /// Raised by every change to saved state; Tick also forces it every 30 seconds so
        /// accumulated playtime is written.
        /// </summary>
        static bool _dirty;
        static string _scope = SCOPE_LOCAL;
        /// <summary>
        /// Once true, tryUpgradeScope returns immediately, so the scope switch and merge happen at
        /// most once per run.
        /// </summary>
        static bool _scopeIsSteam;
        /// <summary>
        /// _granted only grows and stops repeat grants; _pending holds names not yet confirmed
        /// stored by Steam, so it can lag behind _granted.
        /// </summary>
        static HashSet<string> _granted = new HashSet<string>();
        static List<string> _pending = new List<string>();
        static double _goldCumulative;
        static bool _goldSeeded;
        /// <summary>
        /// Last offline-reward id already added to _goldCumulative, with the gold counted for it,
        /// so a repeated report adds only the difference.
        /// </summary>
        static string _offlineCountedId = "";
        static double _offlineCountedGold;
        [Serializable]
        public class GoldAccountState
        {
            public double Cumulative;
            public bool Seeded;
            public double CountedOfflineGold;
            public string CountedOfflineId = "";
            /// <summary>
            /// Zero for states read from legacy keys, which makes tryReadGoldState rebase them.
            /// </summary>
            public int DenominationVersion;
        }
        /// <summary>
        /// Indexed by box kind: 0 normal, 1 stage boss, 2 act boss. loadState and
        /// ApplyInitialServerCounters keep its length at least three.
        /// </summary>
        static int[] _boxCounts = new int[3];
        static double _playtimeSeconds;
        /// <summary>
        /// Gates gold, box and playtime achievements. It starts true when online mode is off;
        /// otherwise it becomes true only in ApplyInitialServerCounters.
        /// </summary>
        static bool _onlineCountersReady;

        // ── 챌린지: per-stage run state (confirmed victories only) ──
        static bool _stageAllyDamaged;
        static bool _stageAnyDied;
        /// <summary>
        /// Heroes currently down. Deaths raise it and revives lower it, and _stageMaxDowned keeps
        /// the peak it reached.
        /// </summary>
        static int _stageDownedNow;
        static int _stageMaxDowned;
        static bool _stageSoloKnight;

        // ── Victory snapshots awaiting server confirmation, keyed by token ──
        static int _victorySeq;
        static readonly Dictionary<int, VictorySnapshot> _pendingVictories = new Dictionary<int, VictorySnapshot>();
        static readonly List<int> _pendingVictoryOrder = new List<int>();
        /// <summary>
        /// At most eight snapshots wait for confirmation, each for up to 300 seconds of realtime
        /// since startup.
        /// </summary>
        const int PENDING_VICTORY_CAP = 8;
        const float PENDING_VICTORY_TTL_SEC = 300f;

        /// <summary>
        /// Plain value copy of the run state at the victory screen, so later stages cannot alter a
        /// snapshot waiting for the server.
        /// </summary>
        struct VictorySnapshot
        {
            public int Stage;
            public int Diff;
            public int MaxDowned;
            public double Elapsed;
            public bool AllyDamaged;
            public bool AnyDied;
            public bool SoloRun;
            public float CapturedAt;
        }

        // ── Kills cache: -1 = unknown (first kill reads the counter) ──
        static long _killTotal = -1;

        // 주기 처리
        static float _sweepTimer;
        static float _saveTimer;

        // ── Steam write path (pending → confirmed) ──
        static float _flushTimer;
        /// <summary>
        /// Created lazily on the first flush with Steam available and held in a static field so the
        /// StoreStats result handler stays registered.
        /// </summary>
        static Callback<UserStatsStored_t> _statsStoredCb;
        /// <summary>
        /// Names sent with the last accepted StoreStats call. While it is non-empty no new store
        /// starts, so each callback result maps to exactly one batch.
        /// </summary>
        static readonly List<string> _storeInFlight = new List<string>();
        /// <summary>
        /// Realtime before which a normal flush skips StoreStats; a success pushes it 60 seconds
        /// ahead and a failure 120 seconds ahead.
        /// </summary>
        static float _nextStoreAllowedRealtime; // StoreStats 호출 레이트 제한
        const float STORE_MIN_INTERVAL_SEC = 60f;
        const float STORE_FAIL_BACKOFF_SEC = 120f;

        // ── Retired legacy keys, read during migration and deleted after a successful save ──
        const string LEGACY_KEY_GOLD_CUM = "steam_ach_gold_cum";
        const string LEGACY_KEY_GOLD_SEED = "steam_ach_gold_seeded";
        const string LEGACY_KEY_OFFGOLD_ID = "steam_ach_offgold_id";
        const string LEGACY_KEY_OFFGOLD_CNT = "steam_ach_offgold_cnt";

        // ════════════════════════════════════════════
        //  Lifecycle
        // ════════════════════════════════════════════

        public static void Init()
        {
            // Repeat calls after a successful Init do nothing.
            if (_inited) return;
            // The policy decides from the test-server flag; when it refuses, _inited stays false
            // and every guarded entry point keeps returning early.
            if (!GameStruct.SteamAchievementPolicy.ShouldRun(SingletonObject<DataGame>.Instance != null && SingletonObject<DataGame>.Instance.UseTestServer)) {
                UnityEngine.Debug.Log("[SteamAch] disabled: DataGame.UseTestServer is enabled");
                return;
            }
            _inited = true;
            // Offline play can evaluate cumulative achievements at once; online play waits for the
            // server counters.
            _onlineCountersReady = !OnlineMode.Enabled;
            // Scope must be fixed before loadState because every key read goes through k().
            resolveScope(); // Steam 로그인 상태면 계정 스코프(m_SteamID string)로 시작
            loadState();

            // Already linked Steam accounts merge without deleting their durable account-scoped progress.
            if (_scopeIsSteam)
                mergeLocalKeysIntoCurrent();

            // Re-checks gold thresholds against the loaded cumulative value without waiting for
            // the first Sweep.
            if (CanEvaluateCumulativeAchievements()) checkGold();

            Character.HeroDiedEvent += onHeroDied;
            Character.HeroRevivedEvent += onHeroRevived;
        }

        /// <summary>
        /// Builds a scoped key. For example, KEY_PENDING with scope "local" gives
        /// "steam_ach_pending.local".
        /// </summary>
        static string k(string baseKey)
        {
            return baseKey + "." + _scope;
        }

        /// Steam이 기동돼 있으면 Steam 계정 스코프를 사용한다.
        static void resolveScope()
        {
            try
            {
                if (SteamAuth.IsAvailable)
                {
                    var steamId = SteamUser.GetSteamID();
                    _scope = steamId.m_SteamID.ToString();
                    _scopeIsSteam = true;
                }
            }
            catch (Exception) { } // Steam 미기동(오프라인 빌드) — local 스코프 유지
        }

        /// <summary>
        /// Replaces all in-memory progress with the values stored under the current scope, so
        /// switching scope leaves no earlier values behind. If a read throws, the fields assigned
        /// before the failure keep their new values and the rest keep their old ones.
        /// </summary>
        static void loadState()
        {
            try
            {
                _granted = ES3.KeyExists(k(KEY_GRANTED))
                    ? new HashSet<string>(ES3.Load<List<string>>(k(KEY_GRANTED)))
                    : new HashSet<string>();
                _pending = ES3.KeyExists(k(KEY_PENDING)) ? ES3.Load<List<string>>(k(KEY_PENDING)) : new List<string>();
                // Gold fields are reset first so a scope with no gold state at all starts from
                // zero.
                _goldCumulative = 0d; _goldSeeded = false;
                _offlineCountedId = ""; _offlineCountedGold = 0d;
                bool denominationRebased;
                var loadedGoldState = tryReadGoldState(_scope, out denominationRebased);
                if (loadedGoldState != null)
                {
                    _goldCumulative = loadedGoldState.Cumulative;
                    _goldSeeded = loadedGoldState.Seeded;
                    _offlineCountedId = loadedGoldState.CountedOfflineId ?? "";
                    _offlineCountedGold = loadedGoldState.CountedOfflineGold;
                    bool hadCurrentState = ES3.KeyExists(k(KEY_GOLD_STATE));
                    // Writes the state when it came from legacy keys or was just rebased. Legacy
                    // keys are deleted only when they were the source and the save succeeded. For
                    // example, a legacy-only scope gets a new KEY_GOLD_STATE and loses its four
                    // legacy keys, while a current state at an old version is only rewritten.
                    if ((!hadCurrentState || denominationRebased) && saveGoldState() && !hadCurrentState) deleteLegacyGoldKeys(_scope);
                }
                _boxCounts = new int[3];
                if (ES3.KeyExists(k(KEY_BOX)))
                {
                    var arr = ES3.Load<int[]>(k(KEY_BOX));
                    // A stored array shorter than three entries is ignored and the zeroed array is
                    // kept.
                    if (arr != null && arr.Length >= 3) _boxCounts = arr;
                }
                _playtimeSeconds = ES3.Load<double>(k(KEY_PLAYTIME), 0d);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[SteamAch] 로드 실패(초기값 진행): " + e.Message);
            }
        }

        /// <summary>
        /// Writes gold state and the other progress keys. Returns true only when both writes
        /// succeed, and returns false before Init. A failed gold write still lets _dirty be cleared
        /// by the second block.
        /// </summary>
        public static bool SaveNow()
        {
            if (!_inited) return false;
            bool goldSaved = saveGoldState();
            try
            {
                ES3.Save(k(KEY_GRANTED), new List<string>(_granted));
                ES3.Save(k(KEY_PENDING), _pending);
                ES3.Save(k(KEY_BOX), _boxCounts);
                ES3.Save(k(KEY_PLAYTIME), _playtimeSeconds);
                _dirty = false;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[SteamAch] 저장 실패: " + e.Message);
                return false;
            }
            return goldSaved;
        }

        /// <summary>
        /// Any failure while probing counts as "no legacy keys".
        /// </summary>
        static bool anyLegacyGoldKeys(string scope)
        {
            try { return ES3.KeyExists(LEGACY_KEY_GOLD_CUM + "." + scope) ||
                    ES3.KeyExists(LEGACY_KEY_GOLD_SEED + "." + scope) ||
                    ES3.KeyExists(LEGACY_KEY_OFFGOLD_ID + "." + scope) ||
                    ES3.KeyExists(LEGACY_KEY_OFFGOLD_CNT + "." + scope); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Reads the current gold state for a scope or, failing that, assembles one from the legacy
        /// keys. Returns null when neither exists or the legacy read fails.
        /// </summary>
        static GoldAccountState tryReadGoldState(string scope, out bool denominationRebased)
        {
            denominationRebased = false;
            GoldAccountState state = null;
            try
            {
                var key = KEY_GOLD_STATE + "." + scope;
                if (ES3.KeyExists(key)) state = ES3.Load<GoldAccountState>(key);
            }
            catch (Exception) { }
            // A current key that exists but fails to load also falls through to the legacy path.
            if (state == null)
            {
                // Legacy keys are kept until a save succeeds so an interrupted migration can retry.
                try
                {
                    if (!anyLegacyGoldKeys(scope)) return null;
                    state = new GoldAccountState {
                        Cumulative = ES3.Load<double>(LEGACY_KEY_GOLD_CUM + "." + scope, 0d),
                        Seeded = ES3.Load<bool>(LEGACY_KEY_GOLD_SEED + "." + scope, false),
                        CountedOfflineId = ES3.Load<string>(LEGACY_KEY_OFFGOLD_ID + "." + scope, ""),
                        CountedOfflineGold = ES3.Load<double>(LEGACY_KEY_OFFGOLD_CNT + "." + scope, 0d)
                    };
                }
                catch (Exception) { return null; }
            }
            // Legacy-built states have DenominationVersion 0 and are always rebased below.
            if (state == null) return null;

            if (state.DenominationVersion < GOLD_DENOMINATION_VERSION)
            {
                // Rebases state written before the denomination change.
                state.Cumulative = Math.Floor(Math.Max(0d, state.Cumulative) / GOLD_DENOMINATION_DIVISOR);
                state.CountedOfflineGold = Math.Floor(Math.Max(0d, state.CountedOfflineGold) / GOLD_DENOMINATION_DIVISOR);
                state.DenominationVersion = GOLD_DENOMINATION_VERSION;
                // Tells the caller the stored copy still holds the old denomination and should be
                // rewritten.
                denominationRebased = true;
            }
            return state;
        }

        static void deleteLegacyGoldKeys(string scope)
        {
            try
            {
                ES3.DeleteKey(LEGACY_KEY_GOLD_CUM + "." + scope);
                ES3.DeleteKey(LEGACY_KEY_GOLD_SEED + "." + scope);
                ES3.DeleteKey(LEGACY_KEY_OFFGOLD_ID + "." + scope);
                ES3.DeleteKey(LEGACY_KEY_OFFGOLD_CNT + "." + scope);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Always writes the current DenominationVersion, so saved state is never rebased twice.
        /// Returns false on failure so callers can roll back or keep legacy keys.
        /// </summary>
        static bool saveGoldState()
        {
            try
            {
                ES3.Save(k(KEY_GOLD_STATE), new GoldAccountState
                {
                    Cumulative = _goldCumulative,
                    Seeded = _goldSeeded,
                    CountedOfflineId = _offlineCountedId,
                    CountedOfflineGold = _offlineCountedGold,
                    DenominationVersion = GOLD_DENOMINATION_VERSION
                });
                return true;
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[SteamAch] 골드 상태 저장 실패: " + e.Message); return false; }
        }

        /// Steam 로그인 전에 쌓인 local 스코프 진행분(grant/pending/원장)을 현재 Steam 계정 스코프에 합친다.
        /// 합집합/최대값으로 병합하고, 저장에 성공한 뒤에만 local 키를 지운다.
        static void mergeLocalKeysIntoCurrent()
        {
            try
            {
                bool any = false;
                foreach (var baseKey in ALL_KEYS)
                {
                    // The first local key found is enough to proceed; legacy gold keys are checked
                    // only when none of ALL_KEYS exist.
                    if (ES3.KeyExists(baseKey + "." + SCOPE_LOCAL)) { any = true; break; }
                }
                if (!any) any = anyLegacyGoldKeys(SCOPE_LOCAL);
                if (!any) return; // 병합할 게 없으면 추가 I/O 없이 종료

                if (ES3.KeyExists(KEY_GRANTED + "." + SCOPE_LOCAL))
                    foreach (var s in ES3.Load<List<string>>(KEY_GRANTED + "." + SCOPE_LOCAL)) _granted.Add(s);
                if (ES3.KeyExists(KEY_PENDING + "." + SCOPE_LOCAL))
                    foreach (var s in ES3.Load<List<string>>(KEY_PENDING + "." + SCOPE_LOCAL))
                        if (!_pending.Contains(s)) _pending.Add(s);
                {
                    bool denominationRebased;
                    var localGold = tryReadGoldState(SCOPE_LOCAL, out denominationRebased);
                    if (localGold != null)
                    {
                        _goldCumulative = Math.Max(_goldCumulative, localGold.Cumulative);
                        _goldSeeded = _goldSeeded || localGold.Seeded;
                        // For example, current ledger ("A", 30) and local ("A", 50) give ("A",
                        // 50). Local ("B", 50) leaves ("A", 30) untouched, so gold already counted
                        // for B reaches Cumulative only through the max above.
                        if (string.IsNullOrEmpty(_offlineCountedId))
                        {
                            _offlineCountedId = localGold.CountedOfflineId ?? "";
                            _offlineCountedGold = localGold.CountedOfflineGold;
                        }
                        else if (_offlineCountedId == localGold.CountedOfflineId)
                            _offlineCountedGold = Math.Max(_offlineCountedGold, localGold.CountedOfflineGold);
                    }
                    if (ES3.KeyExists(KEY_BOX + "." + SCOPE_LOCAL))
                    {
                        var local = ES3.Load<int[]>(KEY_BOX + "." + SCOPE_LOCAL);
                        if (local != null)
                            for (int i = 0; i < 3 && i < local.Length; i++) _boxCounts[i] = Math.Max(_boxCounts[i], local[i]);
                    }
                    _playtimeSeconds = Math.Max(_playtimeSeconds, ES3.Load<double>(KEY_PLAYTIME + "." + SCOPE_LOCAL, 0d));
                    _dirty = true;

                    // Merge changes are retryable, so we copy values first and only delete old keys after a successful save.
                    if (SaveNow())
                    {
                        foreach (var baseKey in ALL_KEYS) ES3.DeleteKey(baseKey + "." + SCOPE_LOCAL);
                        deleteLegacyGoldKeys(SCOPE_LOCAL);
                        UnityEngine.Debug.Log("[SteamAch] local 진행분을 Steam 계정(" + _scope + ") 스코프로 병합");
                    }
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[SteamAch] local 병합 실패(다음 부팅 재시도): " + e.Message);
            }
        }

        /// Init(local 스코프 확정 가능) 이후 Steam이 런타임에 초기화되면 한 번 승급한다.
        static void tryUpgradeScope()
        {
            if (_scopeIsSteam || !SteamAuth.IsAvailable) return; // 이미 Steam 스코프 / 아직 미기동
            string id;
            try
            {
                var steamId = SteamUser.GetSteamID();
                id = steamId.m_SteamID.ToString();
            }
            catch (Exception) { return; }
            // A zero or empty ID is treated as not logged in yet, and the scope stays local.
            if (string.IsNullOrEmpty(id) || id == "0") return;

            // Local progress must reach disk first, because the merge below reads the local keys
            // rather than memory.
            SaveNow();          // 지금까지의 local 진행분을 먼저 영속화
            _scope = id;
            _scopeIsSteam = true;
            // The Steam account may have different server counters, so cumulative checks are
            // blocked again until they are applied.
            if (OnlineMode.Enabled) _onlineCountersReady = false;
            // 새 Steam 스코프에서 다시 읽은 뒤 local 진행분을 병합한다.
            loadState();
            mergeLocalKeysIntoCurrent();
            if (OnlineMode.Enabled) ApplyInitialServerCounters(SingletonObject<Player>.Instance);
        }

        /// <summary>
        /// Called each frame with unscaled time, so pausing or slowing game time does not affect
        /// playtime or timers.
        /// </summary>
        public static void Tick(float unscaledDeltaTime)
        {
            if (!_inited) return;
            // Playtime accumulates even while online counters are not ready; the later server
            // apply overwrites it.
            _playtimeSeconds += unscaledDeltaTime;
            if (CanEvaluateCumulativeAchievements() && _playtimeSeconds >= PLAYTIME_TARGET_SECONDS) Grant(PLAYTIME_100H);

            _sweepTimer += unscaledDeltaTime;
            if (_sweepTimer >= 30f)
            {
                _sweepTimer = 0f;
                // Expired victory snapshots are dropped before Sweep so a missed confirmation
                // cannot linger past its TTL.
                evictStaleVictories();
                Sweep();
            }
            _saveTimer += unscaledDeltaTime;
            if (_saveTimer >= 30f)
            {
                _saveTimer = 0f;
                _dirty = true; // 플레이타임 등 누적값이 있으므로 주기적으로 저장
                SaveIfDirty();
            }

            _flushTimer += unscaledDeltaTime;
            // Every two seconds the scope upgrade is attempted before flushing, so pending names
            // are pushed under the right account.
            if (_flushTimer >= 2f)
            {
                _flushTimer = 0f;
                tryUpgradeScope(); // Steam이 Init 이후 늦게 초기화돼도 진행 스코프를 안전히 승급
                flushPending();
            }
        }

        /// <summary>
        /// Bypasses the StoreStats rate limit once so grants made shortly before quitting still get
        /// a store attempt, then saves locally.
        /// </summary>
        public static void OnAppQuit()
        {
            if (!_inited) return;
            flushPending(true);
            SaveNow();
        }

        static void SaveIfDirty()
        {
            if (_dirty) SaveNow();
        }

        // ════════════════════════════════════════════
        //  Grant — grants go pending and are retried on every flush tick / next boot
        //  until Steam confirms the store, so an offline unlock is never lost
        // ════════════════════════════════════════════

        public static void Grant(string apiName)
        {
            if (string.IsNullOrEmpty(apiName) || !_inited) return;
            if (_granted.Contains(apiName)) return;

            _granted.Add(apiName);
            if (!_pending.Contains(apiName)) _pending.Add(apiName);
            _dirty = true;
            UnityEngine.Debug.Log("[SteamAch] 달성: " + apiName);
            // Saves before contacting Steam so the grant and its pending entry survive a crash or
            // a failed Steam call.
            SaveNow(); // 진행 기록 먼저 확정
            flushPending();
        }

        static void flushPending()
        {
            flushPending(false);
        }
        /// <summary>
        /// Pushes pending names to Steam. SetAchievement runs on every pending name, while
        /// StoreStats runs only when at least one succeeded, no batch is awaiting its callback, and
        /// the rate limit has passed (unless ignored).
        /// </summary>
        static void flushPending(bool ignoreRateLimit)
        {
            // Nothing happens while Steam is unavailable; pending names stay on disk for a later
            // tick or boot.
            if (_pending.Count == 0 || !SteamAuth.IsAvailable) return;
            try
            {
                if (_statsStoredCb == null)
                    _statsStoredCb = Callback<UserStatsStored_t>.Create(onStatsStored);

                var toStore = new List<string>();
                foreach (var p in _pending)
                {
                    // Steam 쪽이 이미 달성한 업적에 SetAchievement는 no-op — 상태 무관하게 안전·멱등
                    if (SteamUserStats.SetAchievement(p)) toStore.Add(p);
                }
                if (toStore.Count == 0) return; // 새로 세울 것이 없는데 StoreStats를 치면 스팸 호출 — 보류 유지
                // Another store is still unresolved; the names set above stay pending and are set
                // again on a later flush.
                if (_storeInFlight.Count > 0) return; // 결과 대기 중(서로 다른 pending 배치 판별 불가 — 직렬화)
                var now = UnityEngine.Time.realtimeSinceStartup;
                if (!ignoreRateLimit && now < _nextStoreAllowedRealtime) return; // 레이트 제한

                if (SteamUserStats.StoreStats())
                {
                    // Only names that were set in this flush form the in-flight batch the callback
                    // will resolve.
                    _storeInFlight.AddRange(toStore);
                    _nextStoreAllowedRealtime = now + STORE_MIN_INTERVAL_SEC;
                }
                else
                {
                    // A refused StoreStats call is retried after the longer back-off, and nothing
                    // is marked in flight.
                    _nextStoreAllowedRealtime = now + STORE_FAIL_BACKOFF_SEC;
                }
            }
            catch (Exception) { } // 폴백: 다음 틱/부팅에 재시도
        }

        /// <summary>
        /// Steam result for StoreStats. Success removes the in-flight batch from _pending and marks
        /// state dirty so the shorter list is saved; any other result only delays the next attempt.
        /// </summary>
        static void onStatsStored(UserStatsStored_t stored)
        {
            try
            {
                var appId = new CGameID(SteamUtils.GetAppID()).m_GameID;
                // A result for another app returns before the in-flight list is cleared, so our
                // own result can still resolve it. If the app-id lookup throws, the result is
                // handled as ours.
                if (stored.m_nGameID != appId) return; // 다른 앱의 결과는 무시
            }
            catch (Exception) { }
            if (stored.m_eResult == EResult.k_EResultOK)
            {
                foreach (var done in _storeInFlight) _pending.Remove(done);
                _dirty = true;
            }
            else
            {
                // 실패 결과는 재시도 백오프
                _nextStoreAllowedRealtime = UnityEngine.Time.realtimeSinceStartup + STORE_FAIL_BACKOFF_SEC;
            }
            // Cleared on success and failure alike; failed names remain pending and are resent
            // later.
            _storeInFlight.Clear();
        }

        // ════════════════════════════════════════════
        //  Triggers
        // ════════════════════════════════════════════

        /// Challenge run state — reset at each stage start.
        public static void OnLeagueStageStart(bool soloKnight = false)
        {
            _stageAllyDamaged = false; _stageAnyDied = false; _stageDownedNow = 0; _stageMaxDowned = 0;
            _stageSoloKnight = soloKnight;
        }

        public static void OnAllyDamaged() { _stageAllyDamaged = true; }

        /// <summary>
        /// For example, two heroes die (down 2, peak 2), one revives (down 1), then two more die
        /// (down 3, peak 3). A peak of 4 or more earns CHAL_COMEBACK.
        /// </summary>
        static void onHeroDied(Character c, string attacker) { _stageAnyDied = true; _stageDownedNow++; if (_stageDownedNow > _stageMaxDowned) _stageMaxDowned = _stageDownedNow; }
        /// <summary>
        /// The count never goes below zero, so revives with no recorded death are ignored.
        /// </summary>
        static void onHeroRevived(Character c) { if (_stageDownedNow > 0) _stageDownedNow--; }

        /// Victory screen entry. Without server confirmation the snapshot is judged at once and 0 is
        /// returned; otherwise it is held under a new token (returned) until OnLeagueClearConfirmed.
        public static int OnLeagueVictoryScreen(int stage, int diff, double clearElapsedSeconds, bool waitServerConfirm)
        {
            if (!_inited) return 0;
            var snapshot = default(VictorySnapshot);
            snapshot.Stage = stage; snapshot.Diff = diff; snapshot.Elapsed = clearElapsedSeconds;
            snapshot.AllyDamaged = _stageAllyDamaged; snapshot.AnyDied = _stageAnyDied;
            snapshot.MaxDowned = _stageMaxDowned; snapshot.SoloRun = _stageSoloKnight;
            snapshot.CapturedAt = UnityEngine.Time.realtimeSinceStartup;
            if (!waitServerConfirm)
            {
                judgeVictory(snapshot);
                return 0;
            }
            // Expired snapshots go before the new token is added, so the cap below counts only
            // live entries.
            evictStaleVictories();
            var tok = ++_victorySeq;
            _pendingVictories[tok] = snapshot;
            _pendingVictoryOrder.Add(tok);
            // For example, adding a ninth token removes the oldest entry from both the order list
            // and the dictionary.
            while (_pendingVictoryOrder.Count > PENDING_VICTORY_CAP)
            {
                _pendingVictories.Remove(_pendingVictoryOrder[0]);
                _pendingVictoryOrder.RemoveAt(0);
            }
            return tok;
        }

        /// Prunes snapshots older than PENDING_VICTORY_TTL_SEC (~5 min) so the TTL holds
        /// even when no later claim ever arrives for the token
        static void evictStaleVictories()
        {
            var now = UnityEngine.Time.realtimeSinceStartup;
            for (int i = _pendingVictoryOrder.Count - 1; i >= 0; i--)
            {
                VictorySnapshot s;
                if (!_pendingVictories.TryGetValue(_pendingVictoryOrder[i], out s) ||
                    now - s.CapturedAt > PENDING_VICTORY_TTL_SEC)
                {
                    _pendingVictories.Remove(_pendingVictoryOrder[i]);
                    _pendingVictoryOrder.RemoveAt(i);
                }
            }
        }

        /// Server confirmation for a pending victory. A live snapshot is judged with its run state;
        /// a missing or expired one falls back to a stage-only judgment without challenge evidence.
        public static void OnLeagueClearConfirmed(int token, int stage, int diff)
        {
            if (!_inited || token <= 0) return;
            VictorySnapshot snap;
            if (_pendingVictories.TryGetValue(token, out snap))
            {
                _pendingVictories.Remove(token);
                _pendingVictoryOrder.Remove(token);
                // A snapshot older than the TTL is dropped and judged like a missing one.
                if (UnityEngine.Time.realtimeSinceStartup - snap.CapturedAt <= PENDING_VICTORY_TTL_SEC)
                {
                    judgeVictory(snap);
                    return;
                }
            }
            // Fallback evidence rules out every CHAL_* grant: Elapsed 0 fails the speed check,
            // AnyDied and AllyDamaged fail no-death and no-hit, and MaxDowned 0 and SoloRun false
            // fail the rest. Only the stage/difficulty grant remains.
            var cur = new VictorySnapshot {
                Stage = stage, Diff = diff, Elapsed = 0d, AllyDamaged = true, AnyDied = true,
                MaxDowned = 0, SoloRun = false };
            judgeVictory(cur);
        }

        /// A rejected clear drops its pending snapshot
        public static void OnLeagueClearRejected(int token)
        {
            if (token <= 0) return;
            _pendingVictories.Remove(token);
            _pendingVictoryOrder.Remove(token);
        }

        /// Stage/difficulty and CHAL_* judgment for a confirmed victory.
        static void judgeVictory(VictorySnapshot snap)
        {
            if (snap.Stage == 1)  Grant(STAGE_1_1);
            else if (snap.Stage == 10) Grant(STAGE_1_10);
            else if (snap.Stage == 20) Grant(STAGE_2_10);
            else if (snap.Stage == 30) Grant(STAGE_3_10);
            else if (snap.Stage == 40)
            {
                if (snap.Diff == 1)      Grant(STAGE_4_10);
                else if (snap.Diff == 3) Grant(DIFF_NIGHTMARE);
                else if (snap.Diff == 4) Grant(DIFF_HELL);
                else if (snap.Diff == 5) Grant(DIFF_INFERNO);
            }
            // The lower bound excludes snapshots without a measured time, such as the confirmation
            // fallback.
            if (snap.Elapsed > 0 && snap.Elapsed < 10) Grant(CHAL_SPEED);
            if (snap.MaxDowned >= 4) Grant(CHAL_COMEBACK);
            if (snap.Stage == 40 && snap.SoloRun) Grant(CHAL_SOLO);
            // No-death and no-hit apply only to stages that LeagueStage reports as act boss
            // stages.
            if (LeagueStage.IsActBossStage(snap.Stage))
            {
                if (!snap.AnyDied) Grant(CHAL_NODEATH);
                if (!snap.AllyDamaged) Grant(CHAL_NOHIT);
            }
            Sweep();
        }

        /// <summary>
        /// The first kill reads the player's total; later kills add one to the cache until Sweep
        /// replaces it with the player's counter.
        /// </summary>
        public static void OnMonsterKilled(Player p)
        {
            if (!_inited || null == p) return;
            // 캐시 우선 — -1(캐시 미초기화)이면 카운터에서 초기값을 얻고, 이후 킬은 캐시를 +1
            if (_killTotal < 0) _killTotal = p.GetTotalMonsterKills();
            else _killTotal += 1;
            checkKills();
        }

        /// KILL_* thresholds against the cached kill total.
        static void checkKills()
        {
            if (_killTotal >= 1000)   Grant(KILL_1K);
            if (_killTotal >= 10000)  Grant(KILL_10K);
            if (_killTotal >= 100000) Grant(KILL_100K);
        }

        /// 누적 획득 — GOLD_* 임계(1K 표시용 100·1M=100,000·100M=10^7). SeedGoldIfNeeded가 기존 보유분을
        /// 1회성으로 시드해 업데이트 유저도 소급
        public static void OnGoldGained(double amount)
        {
            if (!_inited || amount <= 0) return;
            _goldCumulative += amount; _dirty = true;
            checkGold();
        }

        /// Reads GoldGained from a server response and counts it through OnGoldGained
        public static void OnGoldServerResult(Newtonsoft.Json.Linq.JObject response)
        {
            if (!_inited || null == response) return;
            var gainTok = findToken(response, "GoldGained");
            double gained;
            if (null != gainTok
                && double.TryParse(gainTok.ToString(),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out gained))
                OnGoldGained(gained);
        }

        /// Counts offline-reward gold once per pending id (a repeated id adds only the delta).
        /// Returns false only when the changed gold state cannot be saved locally.
        public static bool OnOnlineOfflineGold(string pendingId, double gold)
        {
            if (!_inited || gold <= 0) return true;
            if (string.IsNullOrEmpty(pendingId))
            {
                UnityEngine.Debug.LogWarning("[SteamAch] 오프라인 보상 ID 없음(구서버 응답?) — 골드 미집계");
                return true;
            }
            double delta;
            var priorId = _offlineCountedId;
            var priorGold = _offlineCountedGold;
            if (pendingId == _offlineCountedId)
            {
                delta = gold - _offlineCountedGold;
                if (delta <= 0) return true;
                _offlineCountedGold = gold;
            }
            else
            {
                delta = gold;
                _offlineCountedId = pendingId;
                _offlineCountedGold = gold;
            }
            _goldCumulative += delta;
            _dirty = true;
            // The ledger and cumulative gold are saved at once. On failure both are restored so
            // the same report can be counted again, and false tells the caller.
            if (!saveGoldState())
            {
                _offlineCountedId = priorId;
                _offlineCountedGold = priorGold;
                _goldCumulative -= delta;
                _dirty = true;
                return false;
            }
            checkGold();
            return true;
        }

        /// <summary>
        /// UserNo falls back to 0 without an ApiClient instance. Callers treat an empty key as "no
        /// storage available".
        /// </summary>
        static string getOfflineClaimAccountKey()
        {
            var userNo = ApiClient.Instance != null ? ApiClient.Instance.UserNo : 0L;
            return GameStruct.OfflineClaimStoragePolicy.BuildAccountKey(KEY_CLAIM_REQID,
                ApiConfig.EnvironmentLabel, userNo);
        }

        /// <summary>
        /// Returns the stored request id or null. The legacy copy depends on the current scope, so
        /// it is consulted only after Init.
        /// </summary>
        public static string LoadOfflineClaimRequestId()
        {
            var key = getOfflineClaimAccountKey();
            if (string.IsNullOrEmpty(key)) return null;
            try
            {
                if (ES3.KeyExists(key)) return ES3.Load<string>(key);
                if (_inited)
                {
                    var legacyKey = k(LEGACY_KEY_CLAIM_REQID);
                    if (ES3.KeyExists(legacyKey)) return ES3.Load<string>(legacyKey);
                }
                return null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Returns false when there is no key, no id, or the write fails.
        /// </summary>
        public static bool StoreOfflineClaimRequestId(string requestId)
        {
            var key = getOfflineClaimAccountKey();
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(requestId)) return false;
            try
            {
                ES3.Save(key, requestId);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Deletes both the account-keyed id and, after Init, the legacy scoped one, so a later
        /// load cannot fall back to a stale id.
        /// </summary>
        public static void ClearOfflineClaimRequestId()
        {
            var key = getOfflineClaimAccountKey();
            try
            {
                if (!string.IsNullOrEmpty(key)) ES3.DeleteKey(key);
                if (_inited) ES3.DeleteKey(k(LEGACY_KEY_CLAIM_REQID));
            }
            catch (Exception) { }
        }

        /// 기존 보유 골드를 누적치에 한 번만 시드한다.
        public static void SeedGoldIfNeeded(double currentBalance)
        {
            if (!_inited || _goldSeeded) return;
            _goldSeeded = true;
            _goldCumulative = Math.Max(_goldCumulative, currentBalance);
            _dirty = true;
            checkGold();
        }

        /// <summary>
        /// Offline play always allows cumulative checks; online play needs the server counters
        /// applied first.
        /// </summary>
        static bool CanEvaluateCumulativeAchievements()
        {
            return !OnlineMode.Enabled || _onlineCountersReady;
        }

        // ── Gold achievements ──

        static void checkGold()
        {
            if (!CanEvaluateCumulativeAchievements()) return;
            if (_goldCumulative >= GOLD_ACHIEVEMENT_1) Grant(GOLD_1K);
            if (_goldCumulative >= GOLD_ACHIEVEMENT_2) Grant(GOLD_1M);
            if (_goldCumulative >= GOLD_ACHIEVEMENT_3) Grant(GOLD_100M);
        }

        // ── 보물상자 ──

        static void checkBoxAchievements()
        {
            if (!CanEvaluateCumulativeAchievements()) return;
            if (_boxCounts[0] >= 10)  Grant(BOX_NORMAL_10);
            if (_boxCounts[1] >= 10)  Grant(BOX_SBOSS_10);
            if (_boxCounts[2] >= 10)  Grant(BOX_ABOSS_10);
        }

        /// 장비 획득 등급 티어: 전설 6·신화 7·영원 8
        public static void OnGearAcquired(int gradeTier)
        {
            if (!_inited) return;
            if (gradeTier >= 6) Grant(GEAR_LEGENDARY);
            if (gradeTier >= 7) Grant(GEAR_MYTHIC);
            if (gradeTier >= 8) Grant(GEAR_ETERNAL);
        }

        /// kind: 0=일반 1=스테이지 보스 2=액트 보스. count는 실제 오픈 개수
        public static void OnBoxesOpened(int kind, int count)
        {
            if (!_inited || kind < 0 || kind > 2 || count <= 0) return;
            _boxCounts[kind] += count; _dirty = true;
            checkBoxAchievements();
        }

        // ── Market ──

        public static void OnMarketListed() { if (_inited) Grant(MARKET_LIST); }

        /// <summary>
        /// Each flag grants its own achievement independently; false flags revoke nothing.
        /// </summary>
        public static void OnMarketFacts(bool hasListed, bool hasSold, bool hasBought)
        {
            if (!_inited) return;
            if (hasListed) Grant(MARKET_LIST);
            if (hasSold) Grant(MARKET_SELL);
            if (hasBought) Grant(MARKET_BUY);
        }

        // ── 오브 / 별자리 ──

        public static void OnRunePurchased()
        {
            if (_inited) { Grant(ORB_FIRST); Sweep(); }
        }

        public static void OnStarPurchased()
        {
            if (_inited) { Grant(STAR_FIRST); Sweep(); }
        }

        // ── 펫 ──

        public static void OnPetActivated(int petId)
        {
            if (!_inited) return;
            Grant(PET_FIRST);
            if (petId == GOLD_DRAGON_PET_ID) Grant(PET_GOLD_DRAGON);
            Sweep();
        }

        /// <summary>
        /// SMITH_FIRST is granted for any synthesis. The grade achievements require the upgraded
        /// flag, and tier 8 grants both.
        /// </summary>
        public static void OnSynthesized(bool upgraded, int resultGradeTier)
        {
            if (!_inited) return;
            Grant(SMITH_FIRST);
            if (upgraded && resultGradeTier >= 6) Grant(SMITH_LEGENDARY);
            if (upgraded && resultGradeTier >= 8) Grant(SMITH_ETERNAL);
            Sweep(); // SMITH_LV50 — 대장간 레벨 실시간 판정
        }

        /// <summary>
        /// CRAFT_ETERNAL needs grade index 7 or higher; every craft grants CRAFT_FIRST.
        /// </summary>
        public static void OnCrafted(int gradeIndex)
        {
            if (!_inited) return;
            Grant(CRAFT_FIRST);
            if (gradeIndex >= 7) Grant(CRAFT_ETERNAL);
            Sweep();
        }

        public static void OnAwakenApplied() { if (_inited) { Grant(TOWER_AWAKEN); Sweep(); } }
        public static void OnSocketApplied() { if (_inited) { Grant(TOWER_SOCKET); Sweep(); } }
        public static void OnExtracted()     { if (_inited) { Grant(TOWER_EXTRACT); Sweep(); } }

        /// <summary>
        /// A failure grants ENCHANT_DESTROY; a success grants TOWER_ENCHANT, plus ENCHANT_RISKY for
        /// scroll grade 8 or higher.
        /// </summary>
        public static void OnEnchantResult(bool success, int scrollGrade)
        {
            if (!_inited) return;
            if (!success) Grant(ENCHANT_DESTROY);
            if (success) {
                Grant(TOWER_ENCHANT);
                if (scrollGrade >= 8) Grant(ENCHANT_RISKY);
            }
            Sweep();
        }

        /// <summary>
        /// Only a JSON boolean true counts as success. A "Success" holding the string "true" or the
        /// number 1 is judged as a failure.
        /// </summary>
        public static void OnEnchantServerResult(Newtonsoft.Json.Linq.JObject response, int scrollId)
        {
            if (!_inited || null == response) return;
            var successTok = findToken(response, "Success");
            if (null == successTok) return; // no success attr → nothing to judge
            var success = successTok is Newtonsoft.Json.Linq.JValue sj && sj.Value is bool sb && sb;
            OnEnchantResult(success, GameStruct.CommonData.GetScrollGrade(scrollId));
        }

        /// <summary>
        /// A missing or unrecognised grade grants only SMITH_FIRST. Otherwise the result counts as
        /// upgraded when its tier equals the input index plus 2; for example, input 4 with a
        /// LEGENDARY result (tier 6) is upgraded.
        /// </summary>
        public static void OnSynthesizeServerResult(Newtonsoft.Json.Linq.JObject response, int inputGradeIndex)
        {
            if (!_inited || null == response) return;
            var gradeTok = findToken(response, "Grade");
            int resultTier = parseGradeTier(gradeTok);
            if (resultTier <= 0) { Grant(SMITH_FIRST); return; }
            OnSynthesized(inputGradeIndex >= 0 && resultTier == inputGradeIndex + 2, resultTier);
        }

        /// Recursive property search (server results can be nested)
        static Newtonsoft.Json.Linq.JToken findToken(Newtonsoft.Json.Linq.JToken root, string name)
        {
            var jo = root as Newtonsoft.Json.Linq.JObject;
            if (null != jo)
            {
                foreach (var prop in jo.Properties())
                {
                    if (prop.Name == name) return prop.Value;
                    var inner = findToken(prop.Value, name);
                    if (null != inner) return inner;
                }
            }
            else if (root is Newtonsoft.Json.Linq.JArray ja)
            {
                foreach (var item in ja)
                {
                    var inner = findToken(item, name);
                    if (null != inner) return inner;
                }
            }
            return null;
        }

        /// <summary>
        /// Matching is by substring on the upper-cased text, so "UNCOMMON" must be tested before
        /// "COMMON". Labels win over digits; for example, "7" returns 7, "Mythic" returns 7, and
        /// "none" returns 0.
        /// </summary>
        static int parseGradeTier(Newtonsoft.Json.Linq.JToken gradeTok)
        {
            if (null == gradeTok) return 0;
            var g = gradeTok.ToString().ToUpperInvariant();
            // 라벨 문자열 우선 매칭 — 라벨이 없으면 숫자로 폴백
            if (g.Contains("ETERNAL"))   return 8;
            if (g.Contains("MYTHIC"))    return 7;
            if (g.Contains("LEGENDARY")) return 6;
            if (g.Contains("EPIC"))      return 5;
            if (g.Contains("RARE"))      return 4;
            if (g.Contains("MAGIC"))     return 3;
            if (g.Contains("UNCOMMON"))  return 2;
            if (g.Contains("COMMON"))    return 1;
            int n;
            return int.TryParse(g, out n) ? n : 0;
        }

        // ── 오프라인 보상 ──

        public static void OnOfflineReward(double offlineSeconds, double maxSingleOfflineSeconds)
        {
            if (!_inited) return;
            Grant(OFFLINE_FIRST);
            // 최대 연속 오프라인 시간 도달
            if (GameStruct.SteamAchievementPolicy.IsFullOfflineWindow(maxSingleOfflineSeconds)) Grant(OFFLINE_FULL);
        }

        /// Live-state detection over the player's current data (levels, orbs, pets, gear, kills, gold).
        public static void Sweep()
        {
            if (!_inited) return;
            var player = SingletonObject<Player>.Instance;
            if (null == player) return;

            try
            {
                // Server counters are applied before the checks below, and the first online apply
                // happens here if Init could not do it.
                syncServerCounters(player);
                recoverCommittedProgress();

                // ── 클래스 레벨 ──
                int maxLv = 0, lv50 = 0;
                // Class types 1 through 5 are read. Level achievements use the highest level, and
                // LEVEL_ALL50 needs all five classes at 50 or more.
                for (int i = 1; i <= 5; i++)
                {
                    var lv = player.GetClassLevel((GameStruct.CreatureType)i);
                    if (lv > maxLv) maxLv = lv;
                    if (lv >= 50) lv50++;
                }
                if (maxLv >= 10)  Grant(LEVEL_10);
                if (maxLv >= 30)  Grant(LEVEL_30);
                if (maxLv >= 50)  Grant(LEVEL_50);
                if (maxLv >= 70)  Grant(LEVEL_70);
                if (maxLv >= 100) Grant(LEVEL_100);
                if (lv50 >= 5)    Grant(LEVEL_ALL50);

                // ── 오브 ──
                int purchasedOrb = player.GetPurchasedOrbCount();
                if (purchasedOrb >= 1)   Grant(ORB_FIRST);
                if (purchasedOrb >= 100) Grant(ORB_100);

                int unlockedClasses = player.GetUnlockedClassCount();
                if (unlockedClasses >= 2) Grant(ORB_CLASS_1);
                if (unlockedClasses >= 5) Grant(ORB_CLASS_ALL);

                if (player.HasAnyStarPurchased()) Grant(STAR_FIRST);
                if (player.HasCompletedConstellation()) Grant(STAR_COMPLETE);

                // ── Pets & items ──
                int owned = player.GetOwnedPetCount();
                if (owned >= 1) Grant(PET_FIRST);
                if (owned >= 6) Grant(PET_6);
                if (player.IsPetOwned(GOLD_DRAGON_PET_ID)) Grant(PET_GOLD_DRAGON);
                if (player.GetBlacksmithLevel() >= 70) Grant(SMITH_LV50);
                if (player.GetMageTowerLevel() >= 30) Grant(TOWER_LV10);

                int maxGrade = player.GetMaxOwnedGearGradeIndex();
                if (maxGrade >= 5) Grant(GEAR_LEGENDARY);
                if (maxGrade >= 6) Grant(GEAR_MYTHIC);
                if (maxGrade >= 7) Grant(GEAR_ETERNAL);

                // ── Monster kills: refresh the cache ──
                _killTotal = player.GetTotalMonsterKills();
                checkKills();

                // Seeds cumulative gold from the current balance the first time only, so existing
                // players are credited for gold already held.
                SeedGoldIfNeeded(player.GetGoldBalance());
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[SteamAch] Sweep 예외(무해): " + e.Message);
            }
        }

        /// <summary>
        /// One-time online setup that replaces, rather than maximises, local gold, box and playtime
        /// values with server values. It needs an authenticated API client and loaded user
        /// properties; otherwise it waits for a later Sweep or scope upgrade.
        /// </summary>
        public static void ApplyInitialServerCounters(Player player)
        {
            if (!_inited || !OnlineMode.Enabled || _onlineCountersReady) return;
            if (ApiClient.Instance == null || !ApiClient.Instance.IsAuthenticated) return;
            if (player == null || player.Storage == null || player.Storage.UserProp == null) return;

            var prop = player.Storage.UserProp;
            double serverGold = prop.SteamGoldEarned;
            // Unusable server gold is treated as zero instead of blocking readiness.
            if (double.IsNaN(serverGold) || double.IsInfinity(serverGold) || serverGold < 0)
            {
                UnityEngine.Debug.LogWarning("[SteamAch] Invalid server SteamGoldEarned; using zero.");
                serverGold = 0d;
            }
            _goldCumulative = serverGold;
            _goldSeeded = true;
            // Server counts are clamped to the range 0 to int.MaxValue before narrowing to int.
            _boxCounts[0] = (int)Math.Min(int.MaxValue, Math.Max(0L, prop.SteamBoxNormal));
            _boxCounts[1] = (int)Math.Min(int.MaxValue, Math.Max(0L, prop.SteamBoxStageBoss));
            _boxCounts[2] = (int)Math.Min(int.MaxValue, Math.Max(0L, prop.SteamBoxActBoss));
            _playtimeSeconds = Math.Max(0L, prop.PlayTime);
            _onlineCountersReady = true;
            _dirty = true;
            // Server values are saved before the checks so the grants they trigger build on
            // persisted counters.
            SaveNow();
            checkGold();
            checkBoxAchievements();
            if (_playtimeSeconds >= PLAYTIME_TARGET_SECONDS) Grant(PLAYTIME_100H);
        }

        /// <summary>
        /// After the first apply, server counters can only raise local ones, so a stale server
        /// value cannot lower progress.
        /// </summary>
        static void syncServerCounters(Player player)
        {
            if (player == null || player.Storage == null || player.Storage.UserProp == null) return;
            if (OnlineMode.Enabled && !_onlineCountersReady)
            {
                ApplyInitialServerCounters(player);
                return;
            }

            var prop = player.Storage.UserProp;
            bool changed = false;
            // 서버 카운터(골드·상자·플레이타임)는 로컬보다 클 때만 받아들인다(내림 방지)
            if (prop.SteamGoldEarned > _goldCumulative) { _goldCumulative = prop.SteamGoldEarned; changed = true; }
            int boxN = (int)Math.Min(int.MaxValue, Math.Max(0L, prop.SteamBoxNormal));
            int boxS = (int)Math.Min(int.MaxValue, Math.Max(0L, prop.SteamBoxStageBoss));
            int boxA = (int)Math.Min(int.MaxValue, Math.Max(0L, prop.SteamBoxActBoss));
            if (boxN > _boxCounts[0]) { _boxCounts[0] = boxN; changed = true; }
            if (boxS > _boxCounts[1]) { _boxCounts[1] = boxS; changed = true; }
            if (boxA > _boxCounts[2]) { _boxCounts[2] = boxA; changed = true; }
            if (prop.PlayTime > _playtimeSeconds) { _playtimeSeconds = prop.PlayTime; changed = true; }
            if (changed) _dirty = true;
            // Threshold checks run on every call, not only when a counter changed, so grants
            // blocked earlier can still fire.
            checkGold();
            checkBoxAchievements();
            if (CanEvaluateCumulativeAchievements() && _playtimeSeconds >= PLAYTIME_TARGET_SECONDS) Grant(PLAYTIME_100H);
        }

        /// Recovers committed stage clears from the saved progress values (ReservedIntValues[5]/[6]).
        static void recoverCommittedProgress()
        {
            var dataGame = SingletonObject<DataGame>.Instance;
            var rb = dataGame != null && dataGame.clientStoredData != null ? dataGame.clientStoredData.ReservedIntValues : null;
            // Needs indices 5 and 6, so arrays with seven or fewer entries are skipped.
            if (null == rb || rb.Length <= 6) return;
            var op = rb[5]; var guard = rb[6];
            if (GameStruct.SteamAchievementPolicy.WasStageClearCommitted(1, 1, op, guard)) Grant(STAGE_1_1);
            if (GameStruct.SteamAchievementPolicy.WasStageClearCommitted(10, 1, op, guard)) Grant(STAGE_1_10);
            if (GameStruct.SteamAchievementPolicy.WasStageClearCommitted(20, 1, op, guard)) Grant(STAGE_2_10);
            if (GameStruct.SteamAchievementPolicy.WasStageClearCommitted(30, 1, op, guard)) Grant(STAGE_3_10);
            if (GameStruct.SteamAchievementPolicy.WasStageClearCommitted(40, 1, op, guard)) Grant(STAGE_4_10);
            if (GameStruct.SteamAchievementPolicy.WasStageClearCommitted(40, 3, op, guard)) Grant(DIFF_NIGHTMARE);
            if (GameStruct.SteamAchievementPolicy.WasStageClearCommitted(40, 4, op, guard)) Grant(DIFF_HELL);
            if (GameStruct.SteamAchievementPolicy.WasStageClearCommitted(40, 5, op, guard)) Grant(DIFF_INFERNO);
        }
    }
}
