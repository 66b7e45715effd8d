/*
 * Defines the league data carried to and from the server: defense tallies, daily state and quota,
 * admission and settlement receipts, history entries, and combined action replies. Also defines
 * two command types whose constructors check their inputs through LeagueWireValidation and then
 * build a fixed anonymous request body. A command object exists only if every check passed,
 * because any bad input throws ArgumentException or ArgumentOutOfRangeException from the
 * constructor.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TordeTec
{
	/// <summary>The friendly defense result; its provenance ID never leaves the server.</summary>
	[Serializable]
	public sealed class LeagueDefenseSummaryDto
	{
		public long Wins;
		public long Losses;
		public long Draws;

		/// <summary>
		/// False when all three counters are zero or negative. Any single positive count, even one
		/// draw, makes it true.
		/// </summary>
		public bool HasResults => Wins > 0L || Losses > 0L || Draws > 0L;
	}

	/// <summary>One server receipt and its immutable provisional opponent. No player key lives here.</summary>
	[Serializable]
	public sealed class LeagueAdmissionDto
	{
		public string MatchId;
		public DateTime DayUtc;
		public DateTime MonthUtc;
		public DateTime StartedAt;
		public DateTime ExpiresAt;
		public int AttemptNumber;
		public int RatingBefore;
		public long ActivityEpoch;
		public string DataFingerprint;
		public GameStruct.LeaguePartySnapshot Own;
		public GameStruct.LeaguePartySnapshot Opponent;
		public GameStruct.LeagueCombatRules Rules;
		public long EntryCost;
	}

	/// <summary>Server-derived shell facts and the optional active/expired match.</summary>
	[Serializable]
	public sealed class LeagueStateDto
	{
		public LeagueDefenseSummaryDto Defense;
		public LeagueDefenseSummaryDto DailyRecord;
		public DateTime RecordDayUtc;
		public DateTime ServerUtcNow;
		public DateTime NextDailyReset;
		public DateTime NextMonthlyReset;
		public DateTime MonthUtc;
		public int Rating;
		public int Used;
		public int Remaining;
		public int PaidUsed;
		public int PaidRemaining;
		public long NextEntryCost;
		public bool AdmissionsEnabled;
		public bool DefenseSaveEnabled;
		public bool AggregationClosed;
		public DateTime AdmissionsResumeUtc;
		public LeagueAdmissionDto ActiveMatch;
		public long ActivityEpoch;
		public bool? CampaignResumeAllowed;

		/// <summary>
		/// Each free and paid pair must account for exactly 10 entries. For example, Used 3 needs
		/// Remaining 7, Used 11 fails the range check, and a negative NextEntryCost fails the whole
		/// check.
		/// </summary>
		public bool HasValidQuota =>
			Used >= 0 && Used <= 10 && Remaining == 10 - Used &&
			PaidUsed >= 0 && PaidUsed <= 10 && PaidRemaining == 10 - PaidUsed &&
			NextEntryCost >= 0L;
	}

	/// <summary>A bounded privacy-filtered player view; never a second battle snapshot.</summary>
	[Serializable]
	public sealed class LeagueHistoryEntryDto
	{
		public string MatchId;
		public string OpponentKind;
		public string OpponentName;
		public string OpponentNameAlias;
		public int OpponentLeagueId;
		public DateTime StartedAt;
		public int OpponentRating;
		public int RatingDelta;
		public string TerminalKind;
		public GameStruct.LeagueMatchOutcome Outcome;
	}

	[Serializable]
	public sealed class LeagueHistoryDto
	{
		public DateTime ServerUtcNow;
		public DateTime DayUtc;
		public LeagueHistoryEntryDto[] Entries;
	}

	/// <summary>One idempotent terminal result for post-battle feedback and recovery.</summary>
	[Serializable]
	public sealed class LeagueSettlementDto
	{
		public string MatchId;
		public DateTime MonthUtc;
		public GameStruct.LeagueMatchOutcome Outcome;
		public string Code;
		public string TerminalKind;
		public int RatingBefore;
		public int RatingAfter;
		public int RatingDelta;
		public double Gold;
		public long Karma;
	}

	[Serializable]
	public sealed class LeagueReceiptDto
	{
		public LeagueAdmissionDto Admission;
		public LeagueSettlementDto Settlement;
	}

	/// <summary>Combined league action reply: receipt parts, refreshed league shell and player state.</summary>
	[Serializable]
	public sealed class LeagueActionResponseDto
	{
		public LeagueAdmissionDto Admission;
		public LeagueSettlementDto Settlement;
		public LeagueStateDto League;
		public ServerPlayerStateDto State;
		public LeagueRewardClaimDto RewardClaim;
	}

	/// <summary>Exact server-admission bytes; callers never choose status or provenance fields.</summary>
	public sealed class LeagueStartCommand
	{
		public string RequestId { get; }
		/// <summary>
		/// The body is internal, so only code in this assembly reads it. The property names of the
		/// anonymous object become the request field names.
		/// </summary>
		internal object Body { get; }

		public LeagueStartCommand(string requestId, long dataVersion, string fingerprint,
			GameStruct.BattleStaticObservation observation,
			long? entryCost = null, DateTime? entryDay = null)
		{
			// Runs before the other checks, so a malformed ID throws first and is stored in its
			// normalized form.
			RequestId = LeagueWireValidation.Id(requestId);
			// A dataVersion of 0 is accepted; only negative versions are rejected. A fingerprint
			// that is empty or only whitespace is rejected.
			if (dataVersion < 0L || string.IsNullOrWhiteSpace(fingerprint))
				throw new ArgumentException("Missing league START cohort.");
			// A null entryCost marks a free entry. When a cost is given, it must be positive and
			// come with an entryDay whose Kind is Utc. For example, entryCost 0 throws, and so
			// does a day of Local kind.
			if (entryCost != null && (entryCost.Value <= 0L || entryDay == null || entryDay.Value.Kind != DateTimeKind.Utc))
				throw new ArgumentException("A paid entry requires its displayed price and KST day key.");
			// Power throws on an invalid observation, so the body is never built from one.
			Body = new { requestId = RequestId, expectedDataVersion = dataVersion,
				expectedDataFingerprint = fingerprint, power = LeagueWireValidation.Power(observation),
				entryCost, entryDay };
		}
	}

	/// <summary>Exact terminal bytes; the route match ID is the sole owner of identity.</summary>
	public sealed class LeagueFinishCommand
	{
		public string MatchId { get; }
		internal object Body { get; }

		public LeagueFinishCommand(string matchId,
			GameStruct.LeagueMatchOutcome outcome,
			GameStruct.BattleStaticObservation observation)
		{
			MatchId = LeagueWireValidation.Id(matchId);
			// Rejects values that were cast from integers but have no declared member, such as
			// (LeagueMatchOutcome)99.
			if (!Enum.IsDefined(typeof(GameStruct.LeagueMatchOutcome), outcome))
				throw new ArgumentOutOfRangeException("outcome");
			Body = new { outcome, power = LeagueWireValidation.Power(observation) };
		}
	}

	internal static class LeagueWireValidation
	{
		internal static string Id(string value)
		{
			// Format N accepts only 32 hex digits with no hyphens or braces. The returned text is
			// the lowercase N form, so uppercase input comes back lowercased.
			if (!Guid.TryParseExact(value, "N", out var guid))
				throw new ArgumentException("Expected an exact league domain ID.");
			return guid.ToString("N");
		}

		internal static object Power(GameStruct.BattleStaticObservation value)
		{
			// NaN needs its own check because NaN <= 0.0 is false. Positive infinity passes the
			// positive test, which is why IsInfinity is also checked.
			if (value == null || value.PowerVersion != 2 || value.PartySize != 5 ||
				value.PartyPower <= 0.0 || double.IsNaN(value.PartyPower) || double.IsInfinity(value.PartyPower))
				throw new ArgumentException("Invalid league power observation.");
			return new { powerVersion = value.PowerVersion, partySize = value.PartySize,
				partyPower = value.PartyPower };
		}
	}
}
