using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace TordeTec
{
	/// <summary>
	///     SERVER_API_SPEC.md 2.4 의 ApiEnvelope&lt;T&gt; 래퍼. 서버는 항상 이 형태로 응답한다 — Result 의
	///     규약 필드(error, reason) 는 envelope 의 규약 필드(error) 와 중첩되지 않고 별도 직렬화된다.
	/// </summary>
	public sealed class ApiResult<T>
	{
		public bool Ok;
		public long HttpStatus;
		public string ErrorCode;
		public T Data;
		public string RawBody;

		/// <summary>서버가 제안한 재시도 대기(초) — 쿨다운 중 거부문 ⑥. 헤더 Retry-After, 없으면 error.seconds. 없으면 0.</summary>
		public double RetryAfterSeconds;

		public long AuthGeneration;
		public long AuthSessionGeneration;

		/// <summary>
		/// Fail and Success leave RetryAfterSeconds and both auth generations at 0; callers set
		/// them afterwards.
		/// </summary>
		public static ApiResult<T> Fail(long status, string code, string raw = null)
		{
			return new ApiResult<T> { Ok = false, HttpStatus = status, ErrorCode = code, RawBody = raw };
		}

		public static ApiResult<T> Success(long status, T data, string raw = null)
		{
			return new ApiResult<T> { Ok = true, HttpStatus = status, Data = data, RawBody = raw };
		}
	}

	public static class ApiConfig
	{
		public enum ServerEnvironment
		{
			Development,
			Test,
			Live,
		}

		[Serializable]
		private sealed class ApiEnvironmentSettings
		{
			public string developmentBaseUrl;
			public string testBaseUrl;
			public string releaseBaseUrl;
		}

		/// <summary>Rebuild-time environment selector. The URL remains declared in the editable settings file.</summary>
		private const string EnvironmentResourceName = "ApiEnvironment";

		public const float FieldProjectionIntervalSeconds = 10f;
		public const bool FieldCalibrationLoggingEnabled = false;
		public const int SERVER_CONTRACT_VERSION = 4;
		public const int TimeoutSeconds = 20;
		public const double SlowRequestLogSeconds = 5d;
		public const string ProviderDev = "dev";
		public const string ProviderSteam = "steam";
		public const float HeartbeatIntervalSeconds = 300f;
		public const int HeartbeatRetryCount = 2;
		public const float HeartbeatRetryDelaySeconds = 5f;
		public const int LogoutTimeoutSeconds = 2;
		public const float LogoutWatchdogSeconds = 3f;
		public const double TokenRefreshMarginHours = 4d;

		public static string DevSteamId = "76561199000000001";

		private static ServerEnvironment _environment = ServerEnvironment.Development;
		private static string _baseUrl;
		private static string _baseUrlError;
		private static bool _environmentResolved;
		private static bool _useTestServer;
		private static bool _serverCalibrationLoggingEnabled;

		public static ServerEnvironment Environment
		{
			get
			{
				ensureBaseUrlResolved();
				return _environment;
			}
		}

		public static string EnvironmentLabel => Environment == ServerEnvironment.Live ? "LIVE" :
			Environment == ServerEnvironment.Test ? "TEST" : "DEV";

		public static bool IsLive => Environment == ServerEnvironment.Live;

		// ── 엔드포인트(SERVER_API_SPEC.md 부록 B·C), 전부 BASE_URL 상대 ──
		public const string PathLogin = "/auth/login";
		public const string PathAuthRefresh = "/auth/refresh";
		public const string PathAuthLogout = "/auth/logout";
		public const string PathSessionHeartbeat = "/session/heartbeat";
		public const string PathPlayerState = "/player/state";
		public const string PathPlayerOwnership = "/player/ownership";
		public const string PathBattleStart = "/battle/start";
		public const string PathBattleClear = "/battle/clear";
		public const string PathFieldProjection = "/field/projection";
		public const string PathFieldSync = "/field/sync";
		public const string PathFieldCalibration = "/field/calibration";
		public const string PathFieldActBossResolve = "/field/act-boss/resolve";
		public const string PathBoxOpen = "/box/open";
		public const string PathInventoryLayout = "/inventory/layout";
		public const string PathOfflineClaim = "/offline/claim";
		public const string PathHealth = "/health";
		public const string PathGearEquip = "/gear/equip";
		public const string PathCubePrefix = "/cube/";
		public const string PathProbabilityStats = "/probability-stats";
		public const string PathMetaPrefix = "/meta/";
		public const string PathSkillPrefix = "/skill/";
		public const string PathHeroCostume = "/hero/costume";
		public const string PathGearLock = "/gear/lock";
		public const string PathProgressSelect = "/progress/select";
		public const string PathHeroFormation = "/hero/formation";
		public const string PathMarketPrefix = "/market/";

		public static string BaseUrl
		{
			get
			{
				ensureBaseUrlResolved();
				return _baseUrl;
			}
		}

		/// <summary>
		///     서버와 통신할 수 없는 환경 설정이면 false. UI는 이 값으로 온라인 명령의 가능 여부를 즉시 판정한다.
		/// </summary>
		public static bool TryGetBaseUrl(out string baseUrl, out string error)
		{
			ensureBaseUrlResolved();
			baseUrl = _baseUrl;
			error = _baseUrlError;
			return !string.IsNullOrEmpty(baseUrl);
		}

		private static void ensureBaseUrlResolved()
		{
			// resolveBaseUrlCore sets exactly one of these on every path, so a result, failure
			// included, stays cached until ApplyTestServerFlag clears both. The log calls below
			// re-enter here through EnvironmentLabel and stop at this check instead of recursing.
			if (_baseUrl != null || _baseUrlError != null)
				return;
			// The environment must be settled first, because resolveBaseUrlCore chooses which URL
			// field to read from it.
			resolveEnvironment();
			resolveBaseUrlCore();
			if (_baseUrl != null)
				Debug.Log($"[ApiConfig] server environment = {EnvironmentLabel} → {_baseUrl}");
			else
				Debug.LogError($"[ApiConfig] server environment = {EnvironmentLabel} → 설정 실패({_baseUrlError})");
		}

		private static void resolveBaseUrlCore()
		{
			var asset = Resources.Load<TextAsset>(EnvironmentResourceName);
			if (asset == null)
			{
				_baseUrlError = "API_ENVIRONMENT_MISSING";
				return;
			}

			ApiEnvironmentSettings settings;
			try
			{
				settings = JsonUtility.FromJson<ApiEnvironmentSettings>(asset.text);
			}
			catch (Exception)
			{
				_baseUrlError = "API_ENVIRONMENT_INVALID";
				return;
			}

			var configured = _environment == ServerEnvironment.Test ? settings?.testBaseUrl :
				_environment == ServerEnvironment.Live ? settings?.releaseBaseUrl : settings?.developmentBaseUrl;
			// Whitespace and trailing slashes are stripped so paths, which all start with '/',
			// join without a double slash: a value ending in "/api/ " becomes one ending in
			// "/api".
			configured = string.IsNullOrWhiteSpace(configured) ? null : configured.Trim().TrimEnd('/');
			// Anything other than an absolute http or https URI counts as unconfigured.
			if (configured == null || !Uri.TryCreate(configured, UriKind.Absolute, out var uri) ||
				(uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
			{
				_baseUrlError = _environment == ServerEnvironment.Test
					? "API_TEST_URL_NOT_CONFIGURED" : "API_BASE_URL_NOT_CONFIGURED";
				return;
			}

			// Live additionally requires https and a non-loopback host.
			if (_environment == ServerEnvironment.Live &&
				(uri.Scheme != Uri.UriSchemeHttps || uri.IsLoopback))
			{
				_baseUrlError = "API_RELEASE_URL_INVALID";
				return;
			}

			// Test tolerates plain http but warns on every resolution.
			if (_environment == ServerEnvironment.Test && uri.Scheme != Uri.UriSchemeHttps)
				Debug.LogWarning($"[ApiConfig] TEST 서버가 평문 HTTP다 — 토큰 노출 위험: {configured}");

			_baseUrl = configured;
		}

		private static void resolveEnvironment()
		{
			if (_environmentResolved)
				return;
			_environmentResolved = true;

			// Build-time default: debug player → Development; release player → Live.
			// ApplyTestServerFlag, called while saved settings load, overrides the app lifetime.
			if (!_useTestServer && SingletonObject<DataGame>.Instance != null)
				_useTestServer = SingletonObject<DataGame>.Instance.UseTestServer;
			if (_useTestServer)
			{
				_environment = ServerEnvironment.Test;
				return;
			}

			_environment = Debug.isDebugBuild ? ServerEnvironment.Development : ServerEnvironment.Live;
		}

		/// <summary>
		///     설정에 저장된 서버 선택을 반영한다. 값이 바뀌면 다음 접근 때 baseUrl 을 다시 해석한다.
		/// </summary>
		public static void ApplyTestServerFlag(bool useTestServer)
		{
			// A repeated value is a no-op only once resolved; otherwise the cached URL and error
			// are dropped so the next access resolves again.
			if (_environmentResolved && _useTestServer == useTestServer) return;
			_useTestServer = useTestServer;
			_environmentResolved = false;
			_baseUrl = null;
			_baseUrlError = null;
		}

		/// <summary>Field authority flag; this client always keeps it disabled.</summary>
		public static bool FieldAuthorityEnabled { get; private set; }

		public static int FieldAuthorityEpoch { get; private set; }

		/// <summary>로그인 응답이 서버와 클라이언트의 데이터 지문이 일치하는지 검증 완료한 뒤에만 true.</summary>
		public static bool ServerCapabilitiesApplied { get; private set; }

		/// <summary>MARKET-PRIOR-INVARIANTS §1: false면 상점 탭 진입 자체를 막는다(/economy/npc-shops 504 방지).</summary>
		public static bool MarketEnabled { get; private set; } = true;

		/// <summary>
		///     클라이언트 데이터 전수(Resources/Data/*) 결정적 지문. 로드 완료 직후 1회 계산한다.
		/// </summary>
		public static string LocalDataFingerprint { get; private set; } = "";

		/// <summary>
		/// Only keys under "Data/" whose stem passes ShouldIncludeStem count, and null assets are
		/// skipped. Any exception leaves the fingerprint empty, which TryApplyServerCapabilities
		/// rejects outside Development.
		/// </summary>
		public static void ComputeLocalDataFingerprint()
		{
			try
			{
				var keys = SingletonObject<ResourceManager>.Instance.GetLoadedResourceKeys("Data/");
				var files = new List<KeyValuePair<string, string>>();
				foreach (var key in keys)
				{
					var asset = SingletonObject<ResourceManager>.Instance.GetResource<TextAsset>(key);
					if (asset == null) continue;
					var stem = key.Substring("Data/".Length);
					if (!GameStruct.DataFingerprint.ShouldIncludeStem(stem)) continue;
					files.Add(new KeyValuePair<string, string>(stem, asset.text));
				}
				LocalDataFingerprint = GameStruct.DataFingerprint.Compute(files);
				Debug.Log($"[Api] 데이터 지문: {LocalDataFingerprint} (files={files.Count})");
			}
			catch (Exception e)
			{
				LocalDataFingerprint = "";
				Debug.LogWarning($"[Api] 데이터 지문 계산 실패: {e.Message}");
			}
		}

		/// <summary>
		/// Success needs contract version 4, a present and false fieldAuthorityEnabled, an epoch of
		/// at least 1, a difficulty from 1 to 5 and a matching fingerprint. Each failure resets
		/// difficulty to 3, disables field authority and calibration logging, and clears
		/// ServerCapabilitiesApplied; MarketEnabled keeps its previous value.
		/// </summary>
		public static bool TryApplyServerCapabilities(ServerCapabilitiesDto capabilities, out string error)
		{
			if (capabilities == null || capabilities.contractVersion != SERVER_CONTRACT_VERSION ||
				!capabilities.fieldAuthorityEnabled.HasValue ||
				capabilities.releasedMaxDifficulty < 1 || capabilities.releasedMaxDifficulty > 5)
			{
				LeagueStage.SetReleasedMaxDifficulty(3);
				FieldAuthorityEnabled = false;
				FieldAuthorityEpoch = 0;
				_serverCalibrationLoggingEnabled = false;
				ServerCapabilitiesApplied = false;
				error = "SERVER_CAPABILITY_CONTRACT_MISMATCH";
				return false;
			}
			// Construction remains intact but wholly disabled for the clean 1.2.1 cohort.
			if (capabilities.fieldAuthorityEnabled.Value)
			{
				// This client never runs with field authority on, so a server reporting it enabled
				// is refused.
				LeagueStage.SetReleasedMaxDifficulty(3);
				FieldAuthorityEnabled = false;
				FieldAuthorityEpoch = 0;
				_serverCalibrationLoggingEnabled = false;
				ServerCapabilitiesApplied = false;
				error = "SERVER_LEGACY_FIELD_AUTHORITY_UNSUPPORTED";
				return false;
			}
			// An absent epoch deserializes as 0 and fails here.
			if (capabilities.fieldAuthorityEpoch < 1)
			{
				LeagueStage.SetReleasedMaxDifficulty(3);
				FieldAuthorityEnabled = false;
				FieldAuthorityEpoch = 0;
				_serverCalibrationLoggingEnabled = false;
				ServerCapabilitiesApplied = false;
				error = "SERVER_FIELD_AUTHORITY_EPOCH_INVALID";
				return false;
			}
			// 데이터 지문 게이트(OPERATIONS-GUIDE §3.4). 불일치는 모든 환경에서 진행 차단한다.
			// 로컬 지문 없음은 Development 외 환경에서 실패, Development에서만 개발용 예외다.
			if (!string.IsNullOrEmpty(capabilities.dataFingerprint))
			{
				// This block runs only when the server sent a fingerprint; without one, no
				// comparison happens in any environment.
				var missingOutsideDevelopment =
					string.IsNullOrEmpty(LocalDataFingerprint) && Environment != ServerEnvironment.Development;
				// The comparison is ordinal, so fingerprints differing only in letter case still
				// mismatch.
				if ((!string.IsNullOrEmpty(LocalDataFingerprint) &&
					 !string.Equals(capabilities.dataFingerprint, LocalDataFingerprint, StringComparison.Ordinal)) || missingOutsideDevelopment)
				{
					LeagueStage.SetReleasedMaxDifficulty(3);
					FieldAuthorityEnabled = false;
					FieldAuthorityEpoch = 0;
					_serverCalibrationLoggingEnabled = false;
					ServerCapabilitiesApplied = false;
					Debug.LogError(
						$"[Api] 데이터 지문 게이트 server={capabilities.dataFingerprint} local={(string.IsNullOrEmpty(LocalDataFingerprint) ? "(없음)" : LocalDataFingerprint)} — 클라 업데이트/복구 필요");
					error = "SERVER_DATA_FINGERPRINT_MISMATCH";
					return false;
				}
				// Reachable only in Development with no local fingerprint; every other missing
				// case returned above.
				if (string.IsNullOrEmpty(LocalDataFingerprint))
					Debug.LogWarning($"[Api] 로컬 데이터 지문 없음 — Development 환경이라 게이트 생략");
			}

			// An absent marketEnabled field keeps the market open.
			FieldAuthorityEnabled = false;
			FieldAuthorityEpoch = capabilities.fieldAuthorityEpoch;
			MarketEnabled = capabilities.marketEnabled ?? true;
			LeagueStage.SetReleasedMaxDifficulty(capabilities.releasedMaxDifficulty);
			// FieldAuthorityEnabled was just set false, so this is always false whatever the
			// server sends.
			_serverCalibrationLoggingEnabled = FieldAuthorityEnabled &&
				capabilities.fieldCalibrationLoggingEnabled;
			ServerCapabilitiesApplied = true;
			error = null;
			return true;
		}
	}

	// ───────────────────────── 데이터 모델 ─────────────────────────

	/// <summary>POST /auth/login 요청 — 단일 로그인 경로다. settleOfflineReward 는 로그인 1회만 기여한다.</summary>
	[Serializable]
	public sealed class LoginRequestDto
	{
		public string provider;          // "dev" | "steam"
		public string ticket;            // steam 이면 Steam Encrypted App Ticket
		public string deviceId;          // dev 에서만 필수(원격/예상 모드 반환 식별). 기기별 고유값
		public string clientBuild;       // 예: "1.2.1+22"
		public string dataFingerprint;       // MasterDataSnapshot.ComputeFingerprint() 16hex
		public bool settleOfflineReward;     // 첫 로그인에서만 true. 재접속·재연결은 반드시 false
	}

	/// <summary>LoginResultV3 중 이 개발 클라이언트가 소비하는 서버-권위 부분집합.</summary>
	public sealed class LoginResponseDto
	{
		public string token;
		public DateTime expiresAt;
		public long userNo;
		public ServerPlayerStateDto state;
		public ServerCapabilitiesDto capabilities;
		// BAN‑INTEGRATED §4.7 · CLIENT-INTEGRATION-SPEC §3.6.
		// offline 은 규약 타입이 없어 JObject 원시 JSON으로 받는다 — apply 시점까지 형식 미결 상태로 보류.
		public JObject offline;
		public string automationOwnership;    // "account_permanent" | null
		public string spacePackOwnership;     // "account_permanent" | "admin_grant" | null
		public string supporterOwnership;     // "account_permanent" | "admin_grant" | null
		public bool marketSellRestricted;            // 레거시 스냅샷
		public bool? leagueRecoveryRequired;          // self-owned pending settlement requires the dedicated settle route
		public LeagueDefenseSummaryDto leagueDefense; // older responses properly lack this friendly aggregate
	}

	/// <summary>
	///     A coherent precompiled cohort. Field fields default disabled, but serialization coexistence must never
	///     authorize released behavior — the strict server contract is the authority.
	/// </summary>
	public sealed class ServerCapabilitiesDto
	{
		public int contractVersion;
		/// <summary>
		/// Nullable so a missing field stays null and is rejected, rather than reading as false.
		/// </summary>
		public bool? fieldAuthorityEnabled;
		public int fieldAuthorityEpoch;
		public bool fieldCalibrationLoggingEnabled;
		/// <summary>
		/// Null means the field was absent; the market then stays open.
		/// </summary>
		public bool? marketEnabled;
		public int releasedMaxDifficulty;
		// 콘텐츠 데이터 지문 — 앱 시작 시 로컬 계산해 일치 검증(OPERATIONS-GUIDE §3.4). 불일치는 차단.
		public string dataFingerprint;
	}

	/// <summary>
	///     POST /auth/refresh 응답(TOKEN-REFRESH-SPEC §2.2) — { token, expiresAt, userNo }.
	///     login 과 달리 state·머지·오프라인 필드를 갖지 않는 순수 토큰 발급 응답이다.
	/// </summary>
	public sealed class RefreshResponseDto
	{
		public string token;
		public DateTime expiresAt;
		public long userNo;
	}

	/// <summary>/player/ownership 응답 — 소유권 필드만 담는다.</summary>
	public sealed class PlayerOwnershipDto
	{
		public long dataVersion;
		public bool stateChanged;
		public string automationOwnership;
		public string spacePackOwnership;
		public string supporterOwnership;
	}

	/// <summary>401·409 응답( SERVER-CONTRACT §2.6).</summary>
	public sealed class ApiErrorDto
	{
		public string error;     // 규약 필드(최상위)
		public string reason;    // error=rejected 일 때의 세부 시그널
		public string code;       // 409 시 충돌 코드
		public bool rejected;
	}

	/// <summary>Mail claim reply: refreshed player state and the claimed rewards.</summary>
	public sealed class MailClaimResponseDto
	{
		public ServerPlayerStateDto state;
		public MailClaimResultDto result;
	}

	public sealed class MailClaimResultDto
	{
		public long[] claimedIds;
		public MailRewardItemDto[] items;
		public MailRewardGearDto[] gears;
	}

	public sealed class MailRewardGearDto
	{
		public long instanceId;
		public int gearId;
		public int level;
		public int gradeTier;
	}

	public sealed class MailRewardItemDto
	{
		public GameStruct.ItemType type;
		public int id;
		public long count;
	}

	public sealed class RelicUpgradeResponse
	{
		public ServerPlayerStateDto state;
	}

	[Serializable]
	public sealed class StageAdviceResponseDto
	{
		public int analysisVersion;
		public int stage;
		public int difficulty;
		public string kind;
		public string modelReason;
		public string dominantElement;
		public bool baselineClearable;
		public bool cached;
		public double estimatedSeconds;
		public double completionPercent;
		public double incomingElementalPercent;
		public int offensePercent;
		public int survivalPercent;
		public int resistancePoints;
		public int mixedPercent;
	}

	/// <summary>Truthful per-player authentication state with deterministic recovery outcomes.</summary>
	public sealed class ClientAuthState<T>
	{
		public string Token { get; private set; }
		public long UserNo { get; private set; }

		/// <summary>Increments on every clear and every installed token.</summary>
		public long Generation { get; private set; }

		/// <summary>Clears only a shared server's account scope; refresh preserves it.</summary>
		public long SessionGeneration { get; private set; }

		public string TerminalCode { get; private set; }
		public string TerminalBody { get; private set; }
		public bool IsTerminal => TerminalCode != null;
		public bool IsAuthenticated => !string.IsNullOrEmpty(Token);

		public sealed class Recovery
		{
			public long Generation { get; internal set; }
			public string Token { get; internal set; }
			public double Deadline { get; internal set; }
			public bool Done { get; internal set; }
			public T Result { get; internal set; }
		}

		public Recovery PendingRecovery { get; private set; }
		/// <summary>
		/// A matching generation is still stale once the state is terminal.
		/// </summary>
		public bool IsCurrent(long generation) => generation == Generation && !IsTerminal;

		/// <summary>Immediately gates every stale account ID before a network reply can race login.</summary>
		public void Clear()
		{
			// Both counters move so any reply captured under an earlier generation fails
			// IsCurrent. TerminalCode and PendingRecovery are left untouched.
			Generation++;
			SessionGeneration++;
			Token = null;
			UserNo = 0L;
		}

		public long BeginLogin()
		{
			// Clear runs before the terminal fields reset, and the returned value is the login's
			// only ticket. Generation 4 becomes 5, TryInstall(5) installs and moves it to 6, and a
			// second TryInstall(5) fails.
			Clear();
			TerminalCode = null;
			TerminalBody = null;
			return Generation;
		}

		public bool TryInstall(long generation, string token, long userNo, bool refresh = false)
		{
			// Once a user is installed, a different userNo is refused; after Clear, UserNo is 0
			// and any positive user is accepted.
			if (!IsCurrent(generation) || string.IsNullOrEmpty(token) || userNo <= 0L ||
				UserNo != 0L && UserNo != userNo)
				return false;
			Token = token;
			UserNo = userNo;
			// Installing advances Generation, so the caller's generation is now stale and must be
			// reread.
			Generation++;
			// A token may refresh within an account scope, but never reuse one across scopes.
			if (!refresh)
				SessionGeneration++;
			return true;
		}

		public bool TryTerminate(long generation, string code, string body)
		{
			// Only a current generation may terminate; afterwards IsCurrent stays false until
			// BeginLogin clears the terminal code.
			if (!IsCurrent(generation)) return false;
			Clear();
			TerminalCode = code;
			TerminalBody = body;
			return true;
		}

		public Recovery GetOrStartRecovery(long generation, double now, double timeout, out bool started)
		{
			started = false;
			if (!IsCurrent(generation)) return null;
			// Single flight: an existing recovery is returned as is, even one started under an
			// older generation, and started is true only for the caller that created it. The token
			// is captured at start.
			if (PendingRecovery != null) return PendingRecovery;
			started = true;
			var recovery = new Recovery { Generation = generation, Token = Token, Deadline = now + timeout };
			return PendingRecovery = recovery;
		}

		/// <summary>
		/// The deadline is inclusive, and a completed recovery never expires.
		/// </summary>
		public bool RecoveryExpired(Recovery recovery, double now) => !recovery.Done && now >= recovery.Deadline;

		public void CompleteRecovery(Recovery recovery, T result)
		{
			// Repeated completion is ignored. PendingRecovery is cleared only for the same
			// instance, so finishing an older recovery never drops a newer one.
			if (recovery == null || recovery.Done) return;
			recovery.Result = result;
			recovery.Done = true;
			if (ReferenceEquals(PendingRecovery, recovery)) PendingRecovery = null;
		}
	}

	/// <summary>SERVER-CONTRACT-V2 Part 3.3 selected-skill recovery — pure retry timing, independent of native API objects.</summary>
	public sealed class ClientSkillPresetRecovery
	{
		public const double RecoveryAfterSeconds = 30d;
		private readonly double startedAt;
		private int failures;
		public bool AuthorityConfirmed { get; private set; }
		public ClientSkillPresetRecovery(double now) => startedAt = now;
		/// <summary>
		/// The recovery prompt appears 30 seconds after construction unless authority was confirmed
		/// first.
		/// </summary>
		public bool ShouldShowRecovery(double now) => !AuthorityConfirmed && now - startedAt >= RecoveryAfterSeconds;
		/// <summary>
		/// Each call counts a failure and grows the delay linearly, capped at a third of the
		/// window: 2, 4, 6, 8, 10, then 10 seconds.
		/// </summary>
		public double NextRetryDelay() => Math.Min(RecoveryAfterSeconds / 3d, 2d * (++failures));
		public void ConfirmAuthority() => AuthorityConfirmed = true;
	}

	public static class CoroutineSequence
	{
		/// <summary>
		/// Flattens nested IEnumerators into one coroutine so an exception at any depth reaches
		/// onError once and ends the sequence. Anything implementing IEnumerator, including
		/// CustomYieldInstruction, is stepped here; other yielded values pass to Unity unchanged.
		/// </summary>
		public static IEnumerator Run(IEnumerator root, Action<Exception> onError)
		{
			var stack = new Stack<IEnumerator>();
			stack.Push(root);
			// The finally disposes every enumerator still stacked, whether the loop finishes,
			// stops on an error, or this enumerator is disposed early.
			try
			{
				while (stack.Count > 0)
				{
					var current = stack.Peek();
					bool hasNext;
					object item = null;
					// MoveNext is wrapped on its own because C# forbids yield return inside a try
					// that has a catch clause.
					try
					{
						hasNext = current.MoveNext();
						if (hasNext) item = current.Current;
					}
					catch (Exception e)
					{
						onError?.Invoke(e);
						yield break;
					}

					// Native UnityWebRequest objects deliberately remain on Unity's required main coroutine.
					if (!hasNext) { stack.Pop(); (current as IDisposable)?.Dispose(); continue; }
					if (item is IEnumerator child) { stack.Push(child); continue; }
					yield return item;
				}
			}
			finally
			{
				while (stack.Count > 0) (stack.Pop() as IDisposable)?.Dispose();
			}
		}
	}
}
