/*
 * Data shapes for the league reward preview. The preview holds rank or percentage bands with their
 * tickets and chests, six chest kinds with grade and family weights, and optionally the latest
 * day's reward snapshot. IsValid accepts a payload only when it matches fixed policy constants for
 * PolicyVersion 3 through 9 and its bands pass LeagueRewardRules.ValidateBands. The text helpers
 * index into the preview's arrays without further checks, so they depend on this validation.
 */
using System;
using GameStruct;

namespace TordeTec
{
    [Serializable]
    public sealed class LeagueMaterialChestDto
    {
        public int Kind;
        public int Count;
    }

    [Serializable]
    public sealed class LeagueRewardBandDto
    {
        public GameStruct.LeagueRewardBandKind Kind;
        public int Threshold;
        public int Tickets;
        public LeagueMaterialChestDto[] Materials;
        public LeagueMaterialChestDto[] GearBoxes;
    }

    [Serializable]
    public sealed class LeagueRewardChestDto
    {
        public int Kind;
        public int FirstGradeIndex;
        public int[] Weights;
        public int[] GearWeights;
        public int[] FamilyWeights;
    }

    [Serializable]
    public sealed class LeagueRewardSnapshotDto
    {
        public DateTime DayUtc;
        public DateTime FrozenUtc;
        public DateTime ExpiresUtc;
        public DateTime ServerUtcNow;
        public DateTime? ClaimedUtc;
        public int Rank;
        public int Population;
        public bool Eligible;
        public bool CanClaim;
        public int Tickets;
        public int TicketDifficulty;
        public string DeliveryStatus;
        public string PolicyStatus;
        public LeagueMaterialChestDto[] MaterialBoxes;
        public LeagueMaterialChestDto[] GearBoxes;
    }

    [Serializable]
    public sealed class LeagueRewardPreviewDto
    {
        public string DeliveryMethod;
        public string PolicyStatus;
        public bool ClaimEnabled;
        public bool TrackingEnabled;
        public int PolicyVersion;
        public int ClaimCloseMinuteKst;
        public DateTime ServerUtcNow;
        public LeagueRewardBandDto[] Bands;
        public LeagueRewardChestDto[] Boxes;
        public int[] CommonGradeFamilyWeights;
        public LeagueRewardSnapshotDto Latest;

        public bool IsValid()
        {
            // Claim and tracking flags must agree. The version must be 3 to 9, with 1 to 32 bands
            // and exactly six chest entries.
            if (DeliveryMethod != "LEAGUE_UI" || ClaimEnabled != TrackingEnabled || PolicyStatus != "CURRENT_KST"
                || PolicyVersion != 3 && PolicyVersion != 4 && PolicyVersion != 5 && PolicyVersion != 6 && PolicyVersion != 7 && PolicyVersion != 8 && PolicyVersion != 9 || ClaimCloseMinuteKst != 1425 || ServerUtcNow.Kind != DateTimeKind.Utc
                || Bands == null || Bands.Length == 0 || Bands.Length > 32 || Boxes == null || Boxes.Length != 6)
                return false;
            // From version 4, the family weights for the lowest grade are fixed at 100/0/0.
            if (PolicyVersion >= 4)
            {
                if (CommonGradeFamilyWeights == null || CommonGradeFamilyWeights.Length != 3
                    || CommonGradeFamilyWeights[0] != 100 || CommonGradeFamilyWeights[1] != 0
                    || CommonGradeFamilyWeights[2] != 0)
                    return false;
            }
            // Chest i must have Kind i+1 and FirstGradeIndex i, so kind 1 spans grades 0-2 and
            // kind 6 spans grades 5-7. Grade weights are 60/30/10 from v9 and 65/25/10 at v8. At
            // v6-7 they are 70/25/5, except kind 6 at 65/25/10, and below v6 all are 70/25/5. From
            // v8, gear weights follow a parallel table; before v8 they must be null or empty.
            for (int i = 0; i < Boxes.Length; i++)
            {
                if (Boxes[i] == null || Boxes[i].Kind != i + 1 || Boxes[i].FirstGradeIndex != i
                    || Boxes[i].Weights == null || Boxes[i].Weights.Length != 3
                    || Boxes[i].Weights[0] != (PolicyVersion >= 9 ? 60 : PolicyVersion >= 8 ? 65 : (PolicyVersion >= 6 && i == 5 ? 65 : 70)) || Boxes[i].Weights[1] != (PolicyVersion >= 9 ? 30 : 25) || Boxes[i].Weights[2] != (PolicyVersion >= 8 ? 10 : PolicyVersion >= 6 && i == 5 ? 10 : 5)
                    || (PolicyVersion >= 8
                        ? Boxes[i].GearWeights == null || Boxes[i].GearWeights.Length != 3
                          || Boxes[i].GearWeights[0] != (PolicyVersion >= 9 ? 60 : i == 5 ? 65 : 70)
                          || Boxes[i].GearWeights[1] != (PolicyVersion >= 9 ? 30 : 25)
                          || Boxes[i].GearWeights[2] != (PolicyVersion >= 9 ? 10 : i == 5 ? 10 : 5)
                        : Boxes[i].GearWeights != null && Boxes[i].GearWeights.Length != 0) || Boxes[i].FamilyWeights == null
                    || Boxes[i].FamilyWeights.Length != 3)
                    return false;
                // Each family weight must lie in 0..1000 with a positive sum, so the family split
                // always has a non-zero divisor.
                int total = 0;
                foreach (int weight in Boxes[i].FamilyWeights)
                {
                    if (weight < 0 || weight > 1000)
                        return false;
                    total += weight;
                }
                if (total == 0)
                    return false;
            }
            // Converts the bands for LeagueRewardRules.ValidateBands, and any ArgumentException it
            // throws becomes false.
            var bands = new LeagueRewardBand[Bands.Length];
            for (int i = 0; i < Bands.Length; i++)
            {
                LeagueRewardBandDto b = Bands[i];
                // Each band gives 0 to 5 tickets and exactly two materials. From version 6,
                // tickets must be 0 and a gear box list of at most one entry is required.
                if (b == null || b.Tickets < 0 || b.Tickets > 5 || !ValidMaterials(b.Materials, false) || PolicyVersion >= 6 && (b.Tickets != 0 || !ValidGearBoxes(b.GearBoxes)))
                    return false;
                bands[i] = new LeagueRewardBand(b.Kind, b.Threshold);
            }
            try { LeagueRewardRules.ValidateBands(bands); }
            catch (ArgumentException) { return false; }
            // A snapshot requires tracking on and a UTC-midnight day with 0 < Rank <= Population.
            // Its expiry must equal the claim deadline for that day, and its status must be one of
            // four values. CanClaim is allowed only for an eligible, unclaimed AVAILABLE entry. An
            // ineligible snapshot must carry no tickets, no gear and an empty material list.
            if (Latest != null)
            {
                if (TrackingEnabled && Latest.DayUtc.Kind == DateTimeKind.Utc && Latest.DayUtc.TimeOfDay == TimeSpan.Zero
                    && Latest.Rank > 0 && Latest.Population >= Latest.Rank && Latest.Tickets >= 0 && Latest.Tickets <= 5
                    && Latest.TicketDifficulty >= 1 && Latest.TicketDifficulty <= 5
                    && Latest.FrozenUtc.Kind == DateTimeKind.Utc && Latest.ExpiresUtc.Kind == DateTimeKind.Utc
                    && Latest.ExpiresUtc == LeagueBattleRules.ClaimDeadlineUtc(Latest.DayUtc)
                    && (Latest.DeliveryStatus == "AVAILABLE" || Latest.DeliveryStatus == "CLAIMED"
                        || Latest.DeliveryStatus == "EXPIRED" || Latest.DeliveryStatus == "INELIGIBLE")
                    && (!Latest.CanClaim || (Latest.Eligible && Latest.ClaimedUtc == null && Latest.DeliveryStatus == "AVAILABLE"))
                    && Latest.PolicyStatus == PolicyStatus
                    && (Latest.GearBoxes == null || ValidGearBoxes(Latest.GearBoxes))
                    && (Latest.Eligible || Latest.GearBoxes == null || Latest.GearBoxes.Length == 0)
                    && ValidMaterials(Latest.MaterialBoxes, !Latest.Eligible)
                    && (Latest.Eligible || Latest.Tickets == 0))
                    return true;
                return false;
            }
            return true;
        }

        private static bool ValidGearBoxes(LeagueMaterialChestDto[] boxes)
        {
            // Accepts zero or one gear box, with kind 1-6 and count 1-5.
            return boxes != null && boxes.Length <= 1 && (boxes.Length == 0 || boxes[0] != null && boxes[0].Kind >= 1 && boxes[0].Kind <= 6 && boxes[0].Count >= 1 && boxes[0].Count <= 5);
        }

        /// <summary>
        /// When empty is set, exactly zero entries are required. Otherwise there must be exactly
        /// two entries with distinct kinds, each with kind 1-6 and count 1-3.
        /// </summary>
        private static bool ValidMaterials(LeagueMaterialChestDto[] boxes, bool empty)
        {
            if (boxes == null || boxes.Length != (empty ? 0 : 2))
                return false;
            if (empty)
                return true;
            return boxes[0] != null && boxes[1] != null && boxes[0].Kind != boxes[1].Kind
                && Valid(boxes[0]) && Valid(boxes[1]);
        }

        private static bool Valid(LeagueMaterialChestDto box)
        {
            return box.Kind >= 1 && box.Kind <= 6 && box.Count >= 1 && box.Count <= 3;
        }
    }

    [Serializable]
    public sealed class LeagueRewardItemDto
    {
        public ItemType Type;
        public int Id;
        public long Count;
        public GearInstanceProperty Gear;
    }

    [Serializable]
    public sealed class LeagueRewardClaimDto
    {
        public string Cycle;
        public bool AlreadyClaimed;
        public LeagueRewardItemDto[] Items;
    }
}
