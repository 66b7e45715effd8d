using System;

namespace TordeTec
{
	/// <summary>Authoritative public daily stock for one rank; probabilities are never present.</summary>
	public sealed class PrizeRankDto
	{
		public int Rank;
		public int WinningNumber;
		public int RemainingCount;
		public int DailyStock;
		public int Grade;
		public int Level;
	}

	/// <summary>Server-adjudicated draw room. IntentToken is the only identity allowed by POST.</summary>
	public sealed class PrizeStateDto
	{
		public DateTime ServerUtc;
		public DateTime ResetUtc;
		public int Remaining;
		public int CoinCost;
		public string IntentToken;
		public PrizeRankDto[] Ranks;
	}

	public sealed class PrizeRollDto
	{
		public int Number;
		public int Rank;
	}

	public sealed class PrizeMaterialDto
	{
		public GameStruct.ItemType Type;
		public int Id;
		public long Count;
	}

	/// <summary>Immutable terminal receipt returned with the same applied DataVersion.</summary>
	public sealed class PrizeResultDto
	{
		public PrizeRollDto[] Draws;
		public PrizeMaterialDto[] ParticipationRewards;
		public double GoldAfter;
		public long DataVersion;
	}

	/// <summary>The 0 destination is render state and never becomes a lottery entry.</summary>
	public sealed class LotteryResultDto
	{
		/// <summary>
		/// Nullable so an absent field reads as null instead of 0, keeping a missing result apart
		/// from a real 0.
		/// </summary>
		public DateTime? RoundUtc;
		public int? WinningNumber;
		public int? WinnerCount;
	}

	public sealed class LotteryStateDto
	{
		public DateTime ServerUtc;
		public DateTime CloseUtc;
		public bool SettlementPending;
		public int Remaining;
		public int? SelectedNumber;
		public string IntentToken;
		public LotteryResultDto Previous;
	}

	/// <summary>Clear/closed are both acceptable post-state confirmations; nulls are not.</summary>
	public sealed class LotteryEntryDto
	{
		/// <summary>
		/// Nullable so a missing field reads as null, not as 0.
		/// </summary>
		public int? SelectedNumber;
	}
}
