/*
 * Runs one league match session on a Battle as a state machine over Work values, driven by a
 * single coroutine (Drive) that Kick starts whenever the runner is idle. Boot asks the server
 * whether a match is already open. Start requests admission and enters playback. Playing waits for
 * Report. Finish or Forfeit settles the match, and Receipt confirms it when a settle call fails.
 * BetweenMatches may chain another Start, and Return hands the battle back to the campaign. Every
 * asynchronous step rechecks Current(scope), so raising epoch (Begin, RecoverAfterRelogin,
 * EndSession) silently abandons any coroutine already in flight.
 */
using System;
using System.Collections;
using GameStruct;
using UnityEngine;

namespace TordeTec
{
	public sealed class LeagueBattleRunner
	{
		/// <summary>
		/// Drive runs a branch for each state. Playing is the state it leaves idle until Report or
		/// Stop moves it on.
		/// </summary>
		private enum Work
		{
			Boot,
			Start,
			Playing,
			Finish,
			Forfeit,
			Receipt,
			BetweenMatches,
			Return
		}
		internal const float ResultPresentationSeconds = 1.6f;
		private readonly ApiClient api;

		private Battle battle;
		/// <summary>
		/// Bumped on every (re)start or teardown; a coroutine captures it as its scope and stops
		/// acting once it differs.
		/// </summary>
		private int epoch;
		private long session;
		private long userNo;
		/// <summary>
		/// True while a Drive coroutine is running; Kick refuses to start a second one.
		/// </summary>
		private bool busy;
		private LeagueBattleRunner.Work work;
		/// <summary>
		/// Set by WaitForRetry when Drive parked on a failure; Stop then acts as the retry button.
		/// </summary>
		private bool waiting;
		private bool stopRequested;
		private bool refreshBeforeReturn;
		public bool AutoRestartEnabled { get; set; }
		/// <summary>
		/// True while only probing for an open match; in this mode the menus stay unlocked and Stop
		/// just retries.
		/// </summary>
		private bool bootProbeOnly;
		/// <summary>
		/// The settle command Receipt re-arms when the server still shows the match as open.
		/// </summary>
		private LeagueBattleRunner.Work receiptRetryWork;
		/// <summary>
		/// UTC day of the first admission in a chained run, kept across rematches so a run never
		/// crosses into the next day.
		/// </summary>
		private DateTime? runDay;
		private LeagueStartCommand start;
		/// <summary>
		/// Entry quote shown to the player, forwarded unchanged in the start command.
		/// </summary>
		private long? quotedEntryCost;
		private DateTime? quotedEntryDay;
		private LeagueFinishCommand finish;
		private LeagueAdmissionDto admission;
		private string returnResult;
		private bool offerRematch;
		private bool chainedStart;
		private LeagueStateDto rematchState;
		private float rematchReadAt;
		private string lastRewardMatchId;

		public bool OwnsBattle { get; private set; }
		public bool LocksMenus { get { return this.OwnsBattle && !this.bootProbeOnly; } }
		/// <summary>
		/// Stopping is offered until a stop is requested, and again whenever Drive is parked
		/// waiting, where it doubles as retry.
		/// </summary>
		public bool CanStop { get { return this.OwnsBattle && (!this.stopRequested || this.waiting); } }
		public string StopLabelAlias
		{
			get
			{
				// Forfeit wording is used while a match is, or may be, open on the server: during
				// play, a pending forfeit, a built start command, or a receipt check with no
				// finish command but a held admission.
				return this.bootProbeOnly || this.waiting ? "TEXT_RETRY"
					: this.work == Work.Playing || this.work == Work.Forfeit || (this.work == Work.Start && this.start != null)
					|| (this.work == Work.Receipt && this.finish == null && this.admission != null) ? "TEXT_LEAGUE_FORFEIT"
					: "TEXT_LEAGUE_EXIT";
			}
		}
		public string StatusText { get; private set; } = "";

		internal LeagueBattleRunner(ApiClient owner) { this.api = owner; }

		/// <summary>
		/// A coroutine's scope is valid only if no newer epoch began, the runner still owns the
		/// battle and the API session has not changed.
		/// </summary>
		private bool Current(int scope) { return scope == this.epoch && this.OwnsBattle && this.api.IsCurrentSession(this.session) && this.battle != null; }

		private void Status(string alias)
		{
			this.StatusText = GameLogUI.L(alias);
			this.battle?.NotifyLeagueControlChanged();
		}

		/// <summary>
		/// A pending boot clearance lets the campaign resume straight away without asking the
		/// server, unless recovery is required.
		/// </summary>
		public void Boot(Battle target, bool requireRecovery = false)
		{
			if (this.OwnsBattle)
				return;
			var clearedCampaign = this.api.ConsumeLeagueBootClearance();
			if (!requireRecovery && clearedCampaign)
			{
				target.ResumeCampaignAfterLeague();
				return;
			}
			target.PauseForLeague(true);
			this.Begin(target, Work.Boot);
		}

		/// <summary>
		/// Fails without side effects if a run is already active, there is no target, the session
		/// is stale or the battle cannot pause; the boot clearance is then consumed so a later Boot
		/// will probe.
		/// </summary>
		public bool Start(Battle target, long? entryCost = null, DateTime? entryDay = null)
		{
			if (this.OwnsBattle || target == null || !this.api.IsCurrentSession(this.api.SessionGeneration) || !target.PauseForLeague(false))
				return false;
			this.api.ConsumeLeagueBootClearance();
			this.Begin(target, Work.Start, entryCost, entryDay);
			return true;
		}

		/// <summary>
		/// Resets all per-run state before kicking, so nothing from a previous run leaks into the
		/// new one; the epoch increment abandons any older coroutine.
		/// </summary>
		private void Begin(Battle target, Work initial, long? entryCost = null, DateTime? entryDay = null)
		{
			this.battle = target;
			this.session = this.api.SessionGeneration;
			this.userNo = this.api.UserNo;
			++this.epoch;
			this.quotedEntryCost = entryCost;
			this.quotedEntryDay = entryDay;
			this.OwnsBattle = true;
			this.busy = this.waiting = this.stopRequested = false;
			this.bootProbeOnly = initial == Work.Boot;
			this.runDay = null;
			this.start = null;
			this.finish = null;
			this.admission = null;
			this.work = initial;
			this.refreshBeforeReturn = false;
			this.returnResult = null;
			this.offerRematch = false;
			this.chainedStart = false;
			this.rematchState = null;
			this.Status("TEXT_LEAGUE_CONNECTING");
			this.Kick();
		}

		/// <summary>
		/// Acts only when the session generation actually changed to a valid one. A different user
		/// ends the run outright. The same user resumes by probing (no admission held) or by
		/// checking the receipt, with the pending command chosen from whether a finish was
		/// recorded. A fresh start command is never resent.
		/// </summary>
		internal void RecoverAfterRelogin()
		{
			if (this.session == this.api.SessionGeneration || !this.api.IsCurrentSession(this.api.SessionGeneration))
				return;
			this.AutoRestartEnabled = false;
			if (!this.OwnsBattle)
				return;
			if (this.userNo != this.api.UserNo)
			{
				this.EndSession();
				return;
			}
			++this.epoch;
			this.session = this.api.SessionGeneration;
			this.busy = this.waiting = false;
			this.stopRequested = true;
			this.refreshBeforeReturn = true;
			this.returnResult = null;
			this.offerRematch = false;
			// Without an admission there is nothing to settle, so recovery falls back to the boot
			// probe.
			this.bootProbeOnly = this.admission == null;
			this.receiptRetryWork = this.finish == null ? Work.Forfeit : Work.Finish;
			this.work = this.admission == null ? Work.Boot : Work.Receipt;
			// Cleared so a start after relogin builds a new command rather than resending the old
			// one.
			this.start = null;
			this.api.ConsumeLeagueBootClearance();
			this.battle.FreezeLeagueCombat();
			this.Status("TEXT_LEAGUE_CONNECTING");
			this.Kick();
		}

		/// <summary>
		/// Returns false when stopping is not currently offered.
		/// </summary>
		public bool Stop()
		{
			if (!this.CanStop)
				return false;
			// During a probe, Stop only restarts a parked Drive; it does not end the run.
			if (this.bootProbeOnly)
			{
				if (!this.busy)
					this.Kick();
				return true;
			}
			this.AutoRestartEnabled = false;
			this.stopRequested = true;
			this.battle.FreezeLeagueCombat();
			// A match in play is abandoned by forfeit; other states see stopRequested and route to
			// Return or Forfeit themselves.
			if (this.work == Work.Playing)
				this.work = Work.Forfeit;
			if (!this.busy)
				this.Kick();
			this.battle.NotifyLeagueControlChanged();
			return true;
		}

		/// <summary>
		/// Ignored unless a match is admitted and in play, so a late or duplicate report is
		/// dropped.
		/// </summary>
		public void Report(BattleResult result)
		{
			if (!this.OwnsBattle || this.work != Work.Playing || this.admission == null)
				return;
			try
			{
				// Any result other than Defeat or Victory is reported as Draw.
				var outcome = result == BattleResult.Defeat ? LeagueMatchOutcome.Defeat
					: result == BattleResult.Victory ? LeagueMatchOutcome.Victory
					: LeagueMatchOutcome.Draw;
				this.finish = new LeagueFinishCommand(this.admission.MatchId,
					outcome, this.battle.CaptureLeagueStaticObservation());
				this.work = Work.Finish;
			}
			catch (Exception e)
			{
				Debug.LogException(e);
				this.stopRequested = true;
				this.work = Work.Forfeit;
			}
			this.Status("TEXT_LEAGUE_SETTLING");
			this.Kick();
		}

		/// <summary>
		/// Starts Drive for the current epoch unless one is already running.
		/// </summary>
		private void Kick()
		{
			if (this.busy || !this.OwnsBattle)
				return;
			this.busy = true;
			this.waiting = false;
			var scope = this.epoch;
			this.api.StartCoroutine(CoroutineSequence.Run(this.Drive(scope), e =>
			{
				Debug.LogException(e);
				if (!this.Current(scope))
					return;
				this.busy = false;
				if (this.admission != null && this.work == Work.Start)
				{
					this.work = Work.Forfeit;
					this.stopRequested = true;
				}
				this.WaitForRetry();
			}));
		}

		/// <summary>
		/// Parks Drive: combat stays frozen and Stop (labelled retry) calls Kick to resume the same
		/// work.
		/// </summary>
		private void WaitForRetry()
		{
			this.waiting = true;
			this.battle.FreezeLeagueCombat();
			this.Status("TEXT_LEAGUE_RETRY_PORTAL");
		}

		// Requests are tried up to three times (waiting 1 s, then 2 s); only connection failures,
		// timeouts, 429 and 5xx are retried.
		private IEnumerator Send<T>(Func<Action<ApiResult<T>>, IEnumerator> send, Action<ApiResult<T>> done, int scope)
		{
			ApiResult<T> response = null;
			// Trace with three 503 replies: attempt 0 fails and waits 1 s, attempt 1 fails and
			// waits 2 s, attempt 2 fails with no wait, and done receives the last 503. done is
			// skipped if the scope lapsed.
			for (int retry = 0; retry < 3 && this.Current(scope); ++retry)
			{
				yield return send(r => response = r);
				if (!this.Current(scope))
					yield break;
				// Success, the LEAGUE_UNAVAILABLE code and any non-transient status end retrying;
				// a null response keeps retrying.
				if (response != null && (response.Ok || response.ErrorCode == "LEAGUE_UNAVAILABLE" || !Transient(response.HttpStatus)))
					break;
				if (retry < 2)
					yield return new WaitForSecondsRealtime(1f + retry);
			}
			if (this.Current(scope))
				done(response);
		}

		internal static bool Transient(long status) { return status == 0L || status == 408L || status == 429L || status >= 500L; }

		private IEnumerator Drive(int scope)
		{
			try
			{
				while (this.Current(scope))
				{
					// Playing has no server work; Report or Stop will Kick again.
					if (this.work == Work.Playing) yield break;

					if (this.work == Work.Boot)
					{
						ApiResult<LeagueStateDto> state = null;
						yield return this.Send<LeagueStateDto>(cb => this.api.GetLeagueState(cb, this.session), r => state = r, scope);
						if (!this.Current(scope)) yield break;
						if (state != null && state.Ok && state.Data != null)
						{
							if (state.Data.ActiveMatch == null)
							{
								// Only an explicit false blocks the campaign; a null flag is
								// treated as allowed.
								if (state.Data.CampaignResumeAllowed == false) { this.WaitForRetry(); yield break; }
								this.work = Work.Return;
								continue;
							}
							this.admission = state.Data.ActiveMatch;
							this.bootProbeOnly = false;
							this.battle.BindLeagueRecovery(this.admission.MatchId);
							// A stop pressed during the probe settles the recovered match by
							// forfeit instead of playing it.
							if (this.stopRequested) { this.work = Work.Forfeit; continue; }
							this.work = Work.Playing;
							this.Status("TEXT_LEAGUE_RECOVER_PORTAL");
							yield break;
						}
						// A league that is missing or unavailable on the server sends the battle
						// straight back to the campaign.
						if (state != null && (state.ErrorCode == "LEAGUE_UNAVAILABLE" || state.HttpStatus == 404)) { this.work = Work.Return; continue; }
						this.WaitForRetry(); yield break;
					}

					if (this.work == Work.Start)
					{
						ApiResult<LeagueActionResponseDto> response = null;
						if (this.stopRequested && this.start == null && this.admission == null) { this.work = Work.Return; continue; }
						// The command is built once and reused on retries, keeping the same
						// request id.
						if (this.start == null)
						{
							bool refreshed = false;
							yield return SingletonObject<Player>.Instance.ApplyServerActionSnapshot(null, ok => refreshed = ok, this.session);
							if (!this.Current(scope)) yield break;
							if (!refreshed) { this.WaitForRetry(); yield break; }
							if (this.stopRequested) { this.work = Work.Return; continue; }
							// A chained rematch rechecks eligibility after the refresh, since time
							// has passed during the result display.
							if (this.chainedStart && !this.CanContinueRun())
							{
								this.work = Work.Return;
								continue;
							}
							var power = SingletonObject<Player>.Instance.CaptureDesiredLeaguePower();
							// Admission needs a full party of five; otherwise the run returns with
							// that message.
							if (power.PartySize != 5) { this.Status("TEXT_LEAGUE_FIVE_REQUIRED"); this.work = Work.Return; continue; }
							this.start = new LeagueStartCommand(ApiClient.NewRequestId(), SingletonObject<Player>.Instance.ServerStateVersion,
								ApiConfig.LocalDataFingerprint, power, this.quotedEntryCost, this.quotedEntryDay);
						}
						this.Status("TEXT_LEAGUE_CONNECTING");
						yield return this.Send<LeagueActionResponseDto>(cb => this.api.StartLeagueMatch(this.start, cb, this.session), r => response = r, scope);
						if (!this.Current(scope)) yield break;
						if (response != null && response.Ok && response.Data != null && response.Data.Admission != null)
						{
							this.admission = response.Data.Admission;
							// Only the first admission of a run fixes runDay.
							this.runDay = this.runDay ?? this.admission.DayUtc.Date;
							this.battle.BindLeagueRecovery(this.admission.MatchId);
							var applied = false;
							yield return SingletonObject<Player>.Instance.ApplyServerActionSnapshot(response.Data.State, ok => applied = ok, this.session);
							if (!this.Current(scope)) yield break;
							if (!applied) { this.WaitForRetry(); yield break; }
							// If the league state does not show this admission as the active
							// match, the result is checked through the receipt rather than played.
							if (response.Data.League?.ActiveMatch?.MatchId != this.admission.MatchId)
							{
								this.stopRequested = true;
								this.work = Work.Receipt;
								continue;
							}
							if (this.stopRequested) { this.work = Work.Forfeit; continue; }
							var ready = false;
							yield return this.battle.EnterLeaguePlayback(this.admission, () => this.Current(scope) && !this.stopRequested,
								ok => ready = ok, false);
							if (!this.Current(scope)) yield break;
							// Playback that fails to load or is cancelled by Stop is forfeited so
							// the server match is closed.
							if (!ready || this.stopRequested) { this.stopRequested = true; this.work = Work.Forfeit; continue; }
							this.work = Work.Playing;
							this.StatusText = "";
							this.battle.NotifyLeagueControlChanged();
							yield break;
						}
						if (response != null && !Transient(response.HttpStatus) && !response.Ok)
						{
							// The server already has a match open (or an expired one), so the
							// runner probes again to recover and settle it.
							if (response.ErrorCode == "LEAGUE_MATCH_ACTIVE" || response.ErrorCode == "LEAGUE_MATCH_EXPIRED")
							{
								this.start = null;
								this.stopRequested = false;
								this.bootProbeOnly = true;
								this.work = Work.Boot;
								continue;
							}
							if (response.ErrorCode == "LEAGUE_AGGREGATING")
								this.AutoRestartEnabled = false;
							// These rejections are shown to the player after returning.
							if (response.ErrorCode == "LEAGUE_ENTRY_QUOTE_CHANGED"
								|| response.ErrorCode == "LEAGUE_INSUFFICIENT_COIN"
								|| response.ErrorCode == "LEAGUE_DAILY_LIMIT")
								this.returnResult = GameLogUI.L("TEXT_" + response.ErrorCode);
							Debug.LogWarning("[League] Admission rejected: " + response.ErrorCode);
							this.start = null;
							this.refreshBeforeReturn = true;
							this.work = Work.Return;
							continue;
						}
						this.WaitForRetry(); yield break;
					}

					if (this.work == Work.Forfeit || this.work == Work.Finish)
					{
						// Settling needs an admission; without one Drive can only park.
						if (this.admission == null) { this.WaitForRetry(); yield break; }
						this.Status("TEXT_LEAGUE_SETTLING");
						ApiResult<LeagueActionResponseDto> response = null;
						var forfeiting = this.work == Work.Forfeit;
						yield return this.Send<LeagueActionResponseDto>(cb => forfeiting
							? this.api.ForfeitLeagueMatch(this.admission.MatchId, cb, this.session)
							: this.api.CompleteLeagueMatch(this.finish, cb, this.session), r => response = r, scope);
						if (!this.Current(scope)) yield break;
						// A reply only counts if its settlement names the held match.
						if (response != null && response.Ok && response.Data?.Settlement?.MatchId == this.admission.MatchId)
						{
							yield return this.ApplySettlement(response.Data.Settlement, response.Data.State, response.Data.League, scope);
							if (!this.Current(scope) || this.waiting) yield break;
							continue;
						}
						// A rejected completion falls back to a forfeit once the receipt has been checked.
						var finishForfeit = !forfeiting && response != null && response.HttpStatus == 400;
						// A failed completion retries completion after the receipt check, a 400 on
						// completion switches to forfeit, and a failed forfeit stays a forfeit.
						this.receiptRetryWork = !forfeiting && !finishForfeit ? this.work : Work.Forfeit;
						if (this.receiptRetryWork == Work.Forfeit) this.stopRequested = true;
						this.work = Work.Receipt;
						continue;
					}

					if (this.work == Work.Receipt)
					{
						ApiResult<LeagueReceiptDto> response = null;
						yield return this.Send<LeagueReceiptDto>(cb => this.api.GetLeagueReceipt(this.admission.MatchId, cb, this.session), r => response = r, scope);
						if (!this.Current(scope)) yield break;
						if (response != null && response.Ok && response.Data?.Settlement?.MatchId == this.admission.MatchId)
						{
							this.stopRequested = true;
							yield return this.ApplySettlement(response.Data.Settlement, null, null, scope);
							if (!this.Current(scope) || this.waiting) yield break;
							continue;
						}
						if (response != null && response.Ok && response.Data?.Admission?.MatchId == this.admission.MatchId)
						{
							// The match is still open on the server: retry the pending command.
							this.work = this.finish != null ? this.receiptRetryWork : Work.Forfeit;
							this.WaitForRetry();
							yield break;
						}
						if (response != null && (response.HttpStatus == 404 || response.ErrorCode == "LEAGUE_UNAVAILABLE"))
						{
							ApiResult<LeagueStateDto> recovery = null;
							yield return this.Send<LeagueStateDto>(cb => this.api.GetLeagueState(cb, this.session), r => recovery = r, scope);
							if (!this.Current(scope)) yield break;
							// The server shows no open match, allows the campaign, and has moved
							// to a later activity epoch than the admission, so this match is taken
							// as cleared without a receipt.
							if (recovery != null && recovery.Ok && recovery.Data != null && recovery.Data.CampaignResumeAllowed == true
								&& recovery.Data.ActiveMatch == null && recovery.Data.ActivityEpoch > this.admission.ActivityEpoch)
							{
								bool refreshed = false;
								yield return SingletonObject<Player>.Instance.ApplyServerActionSnapshot(null, ok => refreshed = ok, this.session);
								if (!this.Current(scope)) yield break;
								if (refreshed)
								{
									this.battle.AcceptLeagueRecoveryClearance(this.admission.MatchId);
									this.admission = null;
									this.finish = null;
									this.start = null;
									this.stopRequested = true;
									this.work = Work.Return;
									continue;
								}
							}
						}
						this.WaitForRetry(); yield break;
					}

					if (this.work == Work.BetweenMatches)
					{
						// Stop() while the HUD is showing deliberately cancels the chained start.
						yield return new WaitForSecondsRealtime(ResultPresentationSeconds);
						if (!this.Current(scope)) yield break;
						// Continues only when auto-restart is on and the last settlement allowed a
						// rematch; otherwise the run returns.
						if (this.CanContinueRun())
						{
							this.chainedStart = true;
							this.work = Work.Start;
							this.Status("TEXT_LEAGUE_CONNECTING");
						}
						else this.work = Work.Return;
						continue;
					}

					if (this.work == Work.Return)
					{
						// Set after rejections and relogin so the player's state matches the
						// server before the campaign resumes.
						if (this.refreshBeforeReturn)
						{
							bool refreshed = false;
							yield return SingletonObject<Player>.Instance.ApplyServerActionSnapshot(null, ok => refreshed = ok, this.session);
							if (!this.Current(scope)) yield break;
							if (!refreshed) { this.WaitForRetry(); yield break; }
						}
						this.battle.LeaveLeaguePresentation(false);
						this.OwnsBattle = false;
						this.StatusText = "";
						this.battle.ResumeCampaignAfterLeague();
						// The result popup is shown only after the campaign has been resumed.
						if (this.returnResult != null)
							this.battle.ShowLeagueResultPopup(this.returnResult, false, this.runDay);
						yield break;
					}
				}
			}
			finally
			{
				// A superseded coroutine leaves busy alone, since it belongs to the newer run.
				if (scope == this.epoch)
				{
					this.busy = false;
					this.battle?.NotifyLeagueControlChanged();
				}
			}
		}

		// Adopt the server's state snapshot first, then present the settled result.
		private IEnumerator ApplySettlement(LeagueSettlementDto result, ServerPlayerStateDto state, LeagueStateDto league, int scope)
		{
			// Captured before the snapshot wait, so CanContinueRun measures elapsed time from when
			// the server time was read.
			var receivedAt = Time.realtimeSinceStartup;
			var applied = false;
			yield return SingletonObject<Player>.Instance.ApplyServerActionSnapshot(state, ok => applied = ok, this.session);
			if (!this.Current(scope)) yield break;
			// Without the applied snapshot the settlement is kept unresolved; Drive parks and the
			// retry resends the settle call or receipt check.
			if (!applied) { this.WaitForRetry(); yield break; }
			this.refreshBeforeReturn = false;
			this.battle.AcceptLeagueReceipt(result.MatchId);
			this.admission = null;
			this.finish = null;
			this.start = null;
			var alias = result.Outcome == LeagueMatchOutcome.Victory ? "TEXT_LEAGUE_WIN"
				: result.Outcome == LeagueMatchOutcome.Defeat ? "TEXT_LEAGUE_LOSS" : "TEXT_LEAGUE_DRAW";
			this.StatusText = GameLogUI.L(alias) + " · " + SingletonObject<DataText>.Instance.GetTextValue("TEXT_LEAGUE_RESULT", result.RatingAfter, result.RatingDelta);
			if (result.Gold > 0)
				this.StatusText += " · <sprite=\"MPIGCoin\" index=0> +" + result.Gold.ToString("N0");
			if (result.Karma > 0)
				this.StatusText += " · " + GameLogUI.L("TEXT_RELIC_KARMA") + " +" + result.Karma.ToString("N0");
			this.battle.NotifyLeagueControlChanged();
			// The same summary becomes the popup text shown on Return.
			this.returnResult = this.StatusText;
			this.rematchState = league;
			this.rematchReadAt = receivedAt;
			// Aggregation nearing for this run's day switches auto-restart off.
			bool aggregationLanding = league != null && LeagueRematchCountdown.AggregationRequiresOptOut(
				league.ServerUtcNow, this.runDay, league.AggregationClosed);
			if (aggregationLanding) this.AutoRestartEnabled = false;
			// A rematch is offered only after a normal completion with no stop, while admissions
			// are open, matches remain, no aggregation window is active, and the server day still
			// equals runDay.
			this.offerRematch = !aggregationLanding
				&& !this.stopRequested && result.TerminalKind == "COMPLETED" && league != null
				&& league.AdmissionsEnabled && league.Remaining > 0 && !LeagueBattleRules.IsAggregationWindow(league.ServerUtcNow)
				&& LeagueBattleRules.DayStart(league.ServerUtcNow) == this.runDay;
			this.work = Work.BetweenMatches;
			// The coin reward is shown once per match.
			if (result.Gold > 0 && this.lastRewardMatchId != result.MatchId)
			{
				this.lastRewardMatchId = result.MatchId;
				try { this.battle.ShowLeagueCoinReward(result.Gold); }
				catch (Exception e) { Debug.LogException(e); }
			}
			this.battle.NotifyLeagueControlChanged();
		}

		private bool CanContinueRun()
		{
			if (this.rematchState == null) return false;
			// Estimates server time now: ServerUtcNow 12:00:00 read at realtime 100 s, checked at
			// 103.5 s, gives 12:00:03.5. Max clamps a negative difference to zero.
			var current = this.rematchState.ServerUtcNow
				.AddSeconds(Math.Max(0f, Time.realtimeSinceStartup - this.rematchReadAt));
			if (LeagueRematchCountdown.AggregationRequiresOptOut(current, this.runDay, this.rematchState.AggregationClosed))
				this.AutoRestartEnabled = false;
			// The state used is the one from the last settlement, so a match opened elsewhere
			// since then is not seen here.
			return this.AutoRestartEnabled && this.offerRematch && !this.stopRequested
				&& this.rematchState.AdmissionsEnabled && this.rematchState.Remaining > 0
				&& this.rematchState.ActiveMatch == null;
		}

		/// <summary>
		/// Tears down without a server call; the epoch bump makes any running coroutine stop.
		/// </summary>
		internal void EndSession()
		{
			++this.epoch;
			var owned = this.OwnsBattle;
			this.OwnsBattle = false; this.busy = this.waiting = false; this.admission = null; this.start = null; this.finish = null;
			this.StatusText = "";
			this.AutoRestartEnabled = false;
			this.returnResult = null;
			this.offerRematch = false;
			this.rematchState = null; this.lastRewardMatchId = null;
			this.quotedEntryCost = null;
			this.quotedEntryDay = null;
			// The presentation is left only if this runner still owned the battle.
			if (owned && this.battle != null) this.battle.LeaveLeaguePresentation(false);
		}
	}
}
