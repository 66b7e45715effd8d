/*
 * Defines the transport shapes the client exchanges with its game server, covering field
 * projections, clears, battle starts, box openings, the vessel view, the full player state, stage
 * rankings and titles, along with the helpers that act on them. ServerStateMapper.BuildStorage
 * turns a ServerPlayerStateDto into a new PropertyStorage, and ApplyProgression copies stage and
 * difficulty progress into reserved integer slots of the shared client data. StageRankingPageDto
 * and PlayerTitleStateDto carry IsValid checks that accept or reject a received payload as a
 * whole. SessionOperationSlot lets a late callback learn whether its operation still owns the
 * slot. SteamAuth initialises Steamworks lazily and runs a coroutine that hands back a hex web API
 * ticket or null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Steamworks;
using UnityEngine;
using GameStruct;

namespace TordeTec
{
    /// <summary>
    /// Probability statistics row contract.
    /// </summary>
    [Serializable]
    public sealed class ProbabilityStatsRowDto
    {
        public string content;
        public Int32 gradeIndex;
        public Int64 attempts;
        /// <summary>
        /// Both averages are in basis points, so 10000 stands for 100 percent and 2550 for 25.5
        /// percent.
        /// </summary>
        public Int32 averageSuccessBasisPoints;
        public Int32 averageGreatSuccessBasisPoints;
        public Int64 naturalAttempts;
        public Int64 naturalSuccesses;
        public Int64 guaranteedSuccesses;
        public Int64 successes;
        public Int64 greatSuccesses;
        public Int64 failures;
    }

    /// <summary>
    /// REST transport DTO for an auto-field reward projection.
    /// </summary>
    public sealed class FieldProjectionDto
    {
        public bool Projected;
        public bool Settled;
        public bool CheckpointRequired;
        public bool SnapshotChanged;
        public double Seconds;
        public System.Int64 CompletedCycles;
        public System.Int64 GoldGained;
        public System.Int64 OfflineGoldGained;
        public System.Int64 PendingGold;
        public System.Int64 PendingExp;
        /// <summary>
        /// Neither map has an initializer, so either stays null when the payload leaves it out;
        /// readers have to check before iterating.
        /// </summary>
        public Dictionary<int, Int64> PendingExpByType;
        public Dictionary<int, Int64> DisplayExpByType;
        public double CommittedGold;
        public double DisplayGold;
        public double GoldAfter;
        public int Stage;
        public int Difficulty;
        public bool Farmable;
        public double KillPerMinute;
        public double ProgressSeconds;
        public bool FirstClear;
        public bool ProgressAdvanced;
        public bool DifficultyUnlocked;
        public int FrontierStageAfter;
        public int MaxUnlockedDifficultyAfter;
        public int SelectedStageAfter;
        public int SelectedDifficultyAfter;
        public int[] BoxesAdded;
        public int[] BoxesDiscarded;
        public int[] StashAfter;
        public DateTime RewardCursorUtc;
        public DateTime ProjectedThroughUtc;
        public Int64 Revision;
    }

    /// <summary>
    /// A field clear sample: stage, difficulty, active duration and kills.
    /// </summary>
    public sealed class FieldClearSampleDto
    {
        public Int32 stage;
        public Int32 difficulty;
        public double actualActiveSeconds;
        public System.Int64 kills;
    }

    /// <summary>
    /// Holds the result of a clear report. grant and detail stay as raw JSON tokens for the caller
    /// to read, and state holds a refreshed player projection when one is sent.
    /// </summary>
    public sealed class ClearResponseDto
    {
        public bool rejected;
        public JObject grant;
        public string code;
        public JToken detail;
        public ServerPlayerStateDto state;
        public string noticeCode;
    }

    public sealed class BattleStartResponseDto
    {
        public string attemptToken;
        public int[] heroFormationOrder;
        public int heroInactiveMask;
        public Int64 heroFormationDataVersion;
        public byte[] relicLevels;

        public int paramSchemaVersion;
        public int powerVersion;
        /// <summary>
        /// The nullable flags separate a check that was not reported (null) from an explicit true
        /// or false.
        /// </summary>
        public bool? parameterParity;
        public bool? parameterDigestParity;
        public int parameterFieldCount;
        public string[] parameterDifferences;
        public string[] parameterCanonicalDifferences;
    }

    public sealed class HeroFormationResponseDto
    {
        public List<int> order;
        /// <summary>
        /// The mask is an int here and in the battle start response, but ServerPlayerStateDto
        /// carries HeroInactiveMask as a byte.
        /// </summary>
        public int inactiveMask;
        public ServerPlayerStateDto state;
    }

    public sealed class OpenBoxResponseDto
    {
        public int opened;
        /// <summary>
        /// Kept as a raw JObject, so the grant's shape is read by whichever code consumes it rather
        /// than being bound here.
        /// </summary>
        public JObject grant;
        public int[] remainingStash;
        public ServerPlayerStateDto state;
    }

    public sealed class OpenBoxGrantDto
    {
        /// <summary>
        /// Gears and Items start as empty lists, so a grant with no entries can be iterated without
        /// a null check, provided the payload does not overwrite them with null.
        /// </summary>
        public List<OpenBoxGrantedGearDto> Gears = new List<OpenBoxGrantedGearDto>();
        public List<OpenBoxGrantedItemDto> Items = new List<OpenBoxGrantedItemDto>();
        public Int64 ExpGained;
        public Int64 MasteryExpGained;
        public Int32 Kind;
        public Int32 Opened;
        public double GoldGained;
        public Int32 GearsGranted;
        public Int32 GearsDroppedOverflow;
        public bool InventoryFull;
    }

    public sealed class OpenBoxGrantedGearDto
    {
        public Int64 InstanceId;
        public Int32 GearId;
        public Int32 Level;
        public Int32 GradeTier;
        public string SlotType;
    }

    public sealed class OpenBoxGrantedItemDto
    {
        public Int32 ItemType;
        public Int32 ItemId;
        public Int64 Count;
    }

    /// <summary>
    /// One asset row of the vessel view.
    /// </summary>
    public sealed class VesselAssetDto
    {
        public string SteamAssetId;
        public Int32 AssetKind;
        public Int64 GearInstanceId;
        public Int32 GearId;
        public Int32 Level;
        public Int32 GradeTier;
        public Int32 ItemType;
        public Int32 ItemId;
        public Int32 Quantity;
        /// <summary>
        /// A null cooldown and a null CanWithdraw both mean the value was not sent, which is
        /// different from a past time or from false.
        /// </summary>
        public DateTime? CooldownUntilUtc;
        public bool IsPurchased;
        public bool? CanWithdraw;
        public double BaseStatValue;
        public List<GearOptionProperty> Options;
    }

    /// <summary>
    /// One held slot lock with its expiry.
    /// </summary>
    public sealed class VesselSlotLockDto
    {
        public Int32 SlotCount;
        public DateTime ExpiresAtUtc;
    }

    /// <summary>
    /// A pending settlement for this account.
    /// </summary>
    public sealed class PendingSettlementDto
    {
        public Int64 IncidentId;
        public Int32 AssetKind;
        /// <summary>
        /// The gear and item identifiers are nullable, so a settlement row can leave either pair
        /// unset.
        /// </summary>
        public Int32? GearId;
        public Int32? GradeTier;
        public Int32? ItemType;
        public Int32? ItemId;
        public Int32 SteamUnits;
    }

    public sealed class PendingDepositDto
    {
        public string RequestId;
        public Int32 State;
        public Int32 AssetKind;
        public Int64 GearInstanceId;
        public Int32 GearId;
        public Int32 GearGradeTier;
        public Int32 ItemType;
        public Int32 ItemId;
        public Int32 Quantity;
    }

    public sealed class VesselViewDto
    {
        public List<VesselAssetDto> Assets;
        public List<VesselSlotLockDto> SlotLocks;
        public List<PendingDepositDto> PendingDeposits;
        public List<PendingSettlementDto> PendingSettlements;
        public Int32 SlotsUsed;
        public Int32 SlotLimit;
        public Int32 MaxSlotCount;
        public Int32 FreeSlotCount;
        public Int32 FreeSlotsUnlocked;
        public DateTime FreeSlot1UnlockUtc;
        public DateTime FreeSlot2UnlockUtc;
        public DateTime ServerUtcNow;
        public bool HasListed;
        public bool HasSold;
        public bool HasBought;
        public bool SellRestricted;
        public bool FullRestricted;
        public Int32 SyncDisposition;
        public Int32 RetryAfterSeconds;
    }

    /// <summary>
    /// Server-native DTOs for the player projection.
    /// </summary>

    public sealed class ServerUserDto
    {
        public Int64 UserNo;
        public string UserName;
        public Int64 PlayTime;
        public double Gold;
        public Int64 Diamond;
        public byte ClassNo;
        public Int32 StatPoint;
        public Int64 BlacksmithExp;
        public Int64 MageTowerExp;
        /// <summary>
        /// BuildStorage does not store these raw counts as they are. It passes them through
        /// CubeBandRules.NormalizeSynthPityCounts first.
        /// </summary>
        public byte[] GearSynthesisFailureCounts;
        public Int32 InventorySlotCount;
        public Int32 RepresentativeHeroId;
        public Int64 RepresentativeHeroRevision;
        public double SteamGoldEarned;
        public Int64 SteamBoxNormal;
        public Int64 SteamBoxStageBoss;
        public Int64 SteamBoxActBoss;
        /// <summary>
        /// BuildStorage never copies SelectedStage, SelectedDifficulty, FrontierStage or
        /// MaxUnlockedDifficulty into UserProperty. Only ApplyProgression reads them, writing them
        /// into the client's reserved slots.
        /// </summary>
        public Int32 SelectedStage;
        public byte SelectedDifficulty;
        public Int32 FrontierStage;
        public byte MaxUnlockedDifficulty;
        public double BattlePower;
    }

    public sealed class ServerPlayerStateDto
    {
        /// <summary>
        /// BuildStorage reads none of the ownership strings, AutomationConfig,
        /// AutomationConfirmedHash or DataVersion. Code that needs them must read the DTO directly.
        /// </summary>
        public string AutomationOwnership;

        public string SpacePackOwnership;
        public string SupporterOwnership;
        public AutomationConfigProperty AutomationConfig;
        public string AutomationConfirmedHash;

        public Int64 DataVersion;
        public ServerUserDto User;
        public Int64 Karma;
        public byte[] RelicLevels;
        public List<HeroStatusProperty> Heroes;
        public List<GearInstanceProperty> Gears;
        public List<ItemProperty> Items;
        public HeroSkillPresets SkillPresets;
        public List<SkillProperty> Skills;
        public List<ActionSkillDeckProperty> Decks;
        public List<HeroPassiveProperty> HeroPassives;
        public List<CostumeProperty> Costumes;
        public List<GearCollectionProperty> GearCollections;
        public List<GearDiscoveryKey> GearDiscoveries;
        public List<PetProperty> Pets;
        public Dictionary<int, int> RuneNodeLevels;
        public Dictionary<int, int> StarLevels;
        /// <summary>
        /// The counts are Int64 here, but BuildStorage stores them as int through ToIntMap, which
        /// caps large values.
        /// </summary>
        public Dictionary<int, Int64> MonsterKillCounts;
        public List<int> HeroFormationOrder;
        public byte HeroInactiveMask;
        public List<InventorySlotProperty> InventoryLayout;
        public RandomBoxStashProperty RandomBoxStash;
        public List<AchievementProperty> Achievements;
        public List<MailProperty> Mails;
    }

    public static class ServerStateMapper
    {
        /// <summary>
        /// Fills a fresh storage from the DTO. Each list is copied entry by entry with null entries
        /// skipped, and a null list leaves that part of the storage as constructed. The gear
        /// inventory, skill presets, gear discoveries, karma, relic levels and hero formation are
        /// written whenever the DTO itself is present, even if their values are null or default.
        /// </summary>
        public static PropertyStorage BuildStorage(ServerPlayerStateDto dto)
        {
            PropertyStorage storage = new PropertyStorage(true);

            // A null DTO returns the empty storage rather than null, so callers always get an
            // object to work with.
            if (dto == null) return storage;

            if (dto.User != null)
            {
                // UserProperty is built from scratch, so any of its fields not listed here keep
                // their defaults instead of values from an earlier storage.
                storage.SetProperty(new UserProperty
                {
                    UserNo = dto.User.UserNo,
                    UserName = dto.User.UserName,
                    RepresentativeHeroId = dto.User.RepresentativeHeroId,
                    RepresentativeHeroRevision = dto.User.RepresentativeHeroRevision,
                    Gold = dto.User.Gold,
                    Diamond = dto.User.Diamond,
                    ClassNo = dto.User.ClassNo,
                    StatPoint = dto.User.StatPoint,
                    BlacksmithExp = dto.User.BlacksmithExp,
                    MageTowerExp = dto.User.MageTowerExp,
                    GearSynthesisFailureCounts = CubeBandRules.NormalizeSynthPityCounts(dto.User.GearSynthesisFailureCounts),
                    InventorySlotCount = dto.User.InventorySlotCount,
                    PlayTime = dto.User.PlayTime,
                    SteamGoldEarned = dto.User.SteamGoldEarned,
                    SteamBoxNormal = dto.User.SteamBoxNormal,
                    SteamBoxStageBoss = dto.User.SteamBoxStageBoss,
                    SteamBoxActBoss = dto.User.SteamBoxActBoss,
                    BattlePower = dto.User.BattlePower
                });
            }

            if (dto.Heroes != null)
            {
                foreach (HeroStatusProperty hero in dto.Heroes)
                {
                    // Heroes are keyed by their own Type field cast to CreatureType.
                    if (hero != null)
                        storage.AddHeroStatus((CreatureType)hero.Type, hero);
                }
            }

            if (dto.Items != null)
            {
                foreach (ItemProperty item in dto.Items)
                {
                    if (item != null)
                        storage.AddItem(item);
                }
            }

            // Assigned directly, so a missing preset block leaves SkillPresets null in the
            // storage.
            storage.SkillPresets = dto.SkillPresets;

            if (dto.Skills != null)
            {
                foreach (SkillProperty skill in dto.Skills)
                {
                    if (skill != null)
                        storage.AddSkill(skill);
                }
            }

            // A missing gear list becomes an empty inventory instead of being skipped. The id
            // counter rebuild comes right after, so it runs against the gear list just loaded.
            storage.SetGearInventory(dto.Gears ?? new List<GearInstanceProperty>());
            storage.RebuildGearInstanceIdCounter();

            if (dto.Decks != null)
            {
                foreach (ActionSkillDeckProperty deck in dto.Decks)
                {
                    if (deck != null)
                        storage.AddActionSkillDeck(deck);
                }
            }

            if (dto.HeroPassives != null)
            {
                foreach (HeroPassiveProperty passive in dto.HeroPassives)
                {
                    if (passive != null)
                        storage.AddHeroPassive(passive);
                }
            }

            if (dto.Costumes != null)
            {
                foreach (CostumeProperty costume in dto.Costumes)
                {
                    if (costume != null)
                        storage.AddCostume(costume);
                }
            }

            if (dto.GearCollections != null)
            {
                foreach (GearCollectionProperty collection in dto.GearCollections)
                {
                    if (collection != null)
                        storage.AddGearCollection(collection);
                }
            }
            // Passed as is, including null, with no per-entry filtering as in the loops around it.
            storage.SetGearDiscoveries(dto.GearDiscoveries);

            if (dto.Pets != null)
            {
                foreach (PetProperty pet in dto.Pets)
                {
                    if (pet != null)
                        storage.AddPet(pet);
                }
            }

            if (dto.Achievements != null)
            {
                foreach (AchievementProperty achievement in dto.Achievements)
                {
                    if (achievement != null)
                        storage.AddAchievement(achievement);
                }
            }

            if (dto.Mails != null)
            {
                foreach (MailProperty mail in dto.Mails)
                {
                    if (mail != null)
                        storage.AddMail(mail);
                }
            }

            // The layout and box stash are replaced only when present, so a payload without them
            // keeps whatever the new storage starts with.
            if (dto.InventoryLayout != null)
            {
                storage.SetInventoryLayout(dto.InventoryLayout);
            }

            if (dto.RandomBoxStash != null)
            {
                storage.SetRandomBoxStash(dto.RandomBoxStash);
            }

            if (dto.RuneNodeLevels != null)
                storage.SetRuneNodeLevels(dto.RuneNodeLevels);

            if (dto.StarLevels != null)
                storage.SetStarLevels(dto.StarLevels);

            storage.Karma = dto.Karma;
            // Relic levels go through RelicRules.CopyLevels instead of being assigned, so the
            // storage does not share the DTO's array.
            storage.RelicLevels = RelicRules.CopyLevels(dto.RelicLevels);

            // The conversion runs only when the map is present, because ToIntMap reads src.Count
            // and would throw on null.
            if (dto.MonsterKillCounts != null)
                storage.MonsterKillCounts = ToIntMap(dto.MonsterKillCounts);

            // Called even when HeroFormationOrder is null, so the formation is always reset from
            // the DTO along with the inactive mask.
            storage.SetHeroFormation(dto.HeroFormationOrder, dto.HeroInactiveMask);

            return storage;
        }

        /// <summary>
        /// Writes the selected stage and difficulty, the frontier stage and the
        /// highest unlocked difficulty into the reserved client data slots.
        /// </summary>
        public static void ApplyProgression(ServerUserDto user, bool includeSelection = true)
        {
            // Slot 0 holds the selected stage, slot 1 the selected difficulty, slot 5 the frontier
            // stage and slot 6 the highest unlocked difficulty. The length check guards against
            // arrays too short to reach slot 6. A missing user, missing stored data or short array
            // makes the call a no-op.
            if (user == null) return;

            ClientStoredData stored = DataGame.Instance.clientStoredData;
            if (stored == null) return;

            int[] reserved = stored.ReservedIntValues;
            if (reserved == null || reserved.Length < 7) return;

            if (includeSelection)
            {
                // A non-positive stage falls back to 1. For example, SelectedStage 0 stores 1, and
                // SelectedStage 14 stores 14.
                reserved[0] = user.SelectedStage > 0 ? user.SelectedStage : 1;
                reserved[1] = LeagueStage.ClampReleasedDifficulty(user.SelectedDifficulty);
            }
            else if (reserved[1] > LeagueStage.ReleasedMaxDifficulty)
            {
                reserved[1] = LeagueStage.ReleasedMaxDifficulty;
            }
            reserved[5] = user.FrontierStage > 0 ? user.FrontierStage : 1;
            // A zero byte becomes 1. Unlike slot 1, this slot is not capped to the released
            // maximum.
            reserved[6] = user.MaxUnlockedDifficulty > 0 ? user.MaxUnlockedDifficulty : 1;
        }

        /// <summary>
        /// The caller must pass a non-null map. Keys are kept as they are.
        /// </summary>
        private static Dictionary<int, int> ToIntMap(Dictionary<int, Int64> src)
        {
            Dictionary<int, int> result = new Dictionary<int, int>(src.Count);
            foreach (KeyValuePair<int, Int64> kv in src)
            {
                // Only values above int.MaxValue are capped. For example, 3000000000 becomes
                // 2147483647 and 42 stays 42. Every other value is cast directly.
                result[kv.Key] = kv.Value > int.MaxValue ? int.MaxValue : (int)kv.Value;
            }
            return result;
        }
    }

    /// <summary>
    /// Runs one operation per session. The callback can be late; a newer
    /// session must still own presentation and every local mutation.
    /// </summary>
    public sealed class SessionOperationSlot
    {
        /// <summary>
        /// A token handed out by TryBegin. Ownership is decided by reference identity, so two
        /// operations for the same session are never treated as the same.
        /// </summary>
        public sealed class Operation
        {
            public Int64 Session { get; }

            internal Operation(Int64 session)
            {
                Session = session;
            }
        }

        /// <summary>
        /// A single slot shared by all sessions. Starting an operation for a different session
        /// replaces whatever is here.
        /// </summary>
        private Operation current;

        /// <summary>
        /// This reports busy only for the session that holds the slot. If session 3 holds it,
        /// IsBusy(4) is false.
        /// </summary>
        public bool IsBusy(Int64 session)
        {
            return current != null && current.Session == session;
        }

        /// <summary>
        /// A late callback calls this with its own token. If a newer operation has replaced the
        /// token since, the reference check fails even when the session number still matches.
        /// </summary>
        public bool IsCurrent(Operation operation, Int64 session)
        {
            return operation != null && ReferenceEquals(current, operation) && operation.Session == session;
        }

        /// <summary>
        /// Returns null when the same session already has an operation in flight. Otherwise it
        /// overwrites the slot. For example, with operation A for session 3 current, TryBegin(3)
        /// returns null, while TryBegin(4) returns B and makes IsCurrent(A, 3) false from then on.
        /// </summary>
        public Operation TryBegin(Int64 session)
        {
            if (IsBusy(session))
                return null;

            return current = new Operation(session);
        }

        /// <summary>
        /// Clears the slot only if the given token still owns it, so completing a replaced
        /// operation leaves the newer one in place.
        /// </summary>
        public void Complete(Operation operation)
        {
            if (ReferenceEquals(current, operation))
                current = null;
        }

        /// <summary>
        /// Clears the slot unconditionally. Any outstanding token then fails IsCurrent.
        /// </summary>
        public void Cancel()
        {
            current = null;
        }
    }

    [Serializable]
    public sealed class StageRankingRowDto
    {
        public long Rank;
        public string UserName;
        public int HighestClear;
        /// <summary>
        /// Null means no timed clear. ValidRow accepts a value only when the page has timing
        /// available and the value lies between 1 and 14400000 milliseconds, which is four hours.
        /// </summary>
        public long? BestClearMilliseconds;
        /// <summary>
        /// Checked by ValidRow through TitleRules.IsValid, the same call used for a player's
        /// selected title.
        /// </summary>
        public int TitleId;
        /// <summary>Defaults to the first hero when absent.</summary>
        public int RepresentativeHeroId = 1;
    }

    [Serializable]
    public sealed class StageRankingPageDto
    {
        public string Board;
        public int Limit;
        public bool TimingAvailable;
        public string TimingCohort;
        public DateTime SnapshotUtc;
        public DateTime ExpiresUtc;
        public long TotalRanked;
        public StageRankingRowDto[] Rows;
        public StageRankingRowDto Own;
        /// <summary>
        /// Left at default(DateTime) when there is no live own rank. HasLiveOwnRank uses that to
        /// choose which own-rank rules apply.
        /// </summary>
        public DateTime OwnSnapshotUtc;
        public long OwnListedRank;

        public bool HasLiveOwnRank
        {
            get { return OwnSnapshotUtc != default(DateTime); }
        }

        /// <summary>
        /// With a live rank this is OwnListedRank, where 0 means not in the listed rows. Otherwise
        /// it is the rank on the Own row, or 0 when there is none.
        /// </summary>
        public long HighlightedOwnRank
        {
            get
            {
                if (HasLiveOwnRank) return OwnListedRank;
                return Own == null ? 0 : Own.Rank;
            }
        }

        /// <summary>
        /// Page checks: the board must be "stage", the limit exactly 200, and the row count
        /// min(TotalRanked, Limit), so 57 ranked gives 57 rows and 1000 ranked gives 200. A cohort
        /// must be 64 lowercase hex characters when timing is available and null or empty
        /// otherwise. Both times must be UTC, with expiry after the snapshot and at most 300
        /// seconds later.
        /// </summary>
        public bool IsValid()
        {
            if (Board != "stage"
                || Limit != 200
                || TotalRanked < 0
                || Rows == null
                || (TimingAvailable && !ValidCohort(TimingCohort))
                || (!TimingAvailable && !string.IsNullOrEmpty(TimingCohort))
                || Rows.Length != Math.Min(TotalRanked, Limit)
                || SnapshotUtc.Kind != DateTimeKind.Utc
                || ExpiresUtc.Kind != DateTimeKind.Utc
                || ExpiresUtc <= SnapshotUtc
                || (ExpiresUtc - SnapshotUtc).TotalSeconds > 300)
            {
                return false;
            }

            // Rows must be ranked 1 to n in order, with HighestClear never rising.
            for (int i = 0; i < Rows.Length; ++i)
            {
                if (!ValidRow(Rows[i]) || Rows[i].Rank != i + 1)
                    return false;
                if (i == 0)
                    continue;
                StageRankingRowDto previous = Rows[i - 1];
                StageRankingRowDto current = Rows[i];
                if (current.HighestClear > previous.HighestClear)
                    return false;
                // On equal clears, a timed row may not follow an untimed one or be faster than the
                // row above. For example, 90000 ms followed by 85000 ms at the same clear is
                // rejected, while an untimed row after a timed one is accepted.
                if (current.HighestClear == previous.HighestClear
                    && current.BestClearMilliseconds.HasValue
                    && (!previous.BestClearMilliseconds.HasValue
                        || current.BestClearMilliseconds.Value < previous.BestClearMilliseconds.Value))
                {
                    return false;
                }
            }

            // For a live own rank, the own snapshot must be UTC and no older than the page
            // snapshot, and OwnListedRank must lie between 0 and the row count. A missing Own row
            // requires a listed rank of 0. Otherwise Own is checked with liveOwn set, so its rank
            // may exceed TotalRanked.
            if (HasLiveOwnRank)
            {
                if (OwnSnapshotUtc.Kind != DateTimeKind.Utc
                    || OwnSnapshotUtc < SnapshotUtc
                    || OwnListedRank < 0
                    || OwnListedRank > Rows.Length)
                    return false;
                return Own == null ? OwnListedRank == 0 : ValidRow(Own, true);
            }
            // Without a live snapshot, any listed rank other than 0 is rejected, and a missing Own
            // row is accepted.
            if (OwnListedRank != 0)
                return false;
            if (Own == null)
                return true;
            if (!ValidRow(Own))
                return false;
            // ValidRow has already ensured Own.Rank is at least 1, so the index is in range. A
            // rank past the listed rows, such as 350 of 200, is accepted as is. A rank such as 12
            // must match Rows[11] on clear, name, time and title, though RepresentativeHeroId is
            // not compared.
            return Own.Rank > Rows.Length
                || (Rows[Own.Rank - 1].HighestClear == Own.HighestClear
                    && Rows[Own.Rank - 1].UserName == Own.UserName
                    && Rows[Own.Rank - 1].BestClearMilliseconds == Own.BestClearMilliseconds
                    && Rows[Own.Rank - 1].TitleId == Own.TitleId);
        }

        /// <summary>
        /// Checks that the rank is positive and within TotalRanked unless liveOwn is set, that the
        /// name is non-null, that HighestClear is from 1 to 200, that the title passes TitleRules,
        /// and that a time, if present, is allowed by the page and within range.
        /// </summary>
        private bool ValidRow(
            StageRankingRowDto row,
            bool liveOwn = false)
        {
            return row != null
                && row.Rank > 0
                && (liveOwn || row.Rank <= TotalRanked)
                && row.UserName != null
                && row.HighestClear >= 1
                && row.HighestClear <= 200
                && TitleRules.IsValid(row.TitleId, true)
                && (!row.BestClearMilliseconds.HasValue
                    || (TimingAvailable
                        && row.BestClearMilliseconds.Value >= 1
                        && row.BestClearMilliseconds.Value <= 14400000L));
        }

        /// <summary>
        /// Requires exactly 64 characters, each a digit or a lowercase letter from a to f. Any
        /// uppercase hex digit rejects the value.
        /// </summary>
        private static bool ValidCohort(string value)
        {
            if (value == null || value.Length != 64)
                return false;
            foreach (char c in value)
            {
                bool lowerHex = c >= '0' && c <= '9' || c >= 'a' && c <= 'f';
                if (!lowerHex)
                    return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Steamworks 초기화와 웹 API 티켓 발급. Init 실패 시 5초 간격으로 재시도한다.
    /// </summary>
    public static class SteamAuth
    {
        /// <summary>
        /// Holds the ticket handle currently held. The response callback ignores any response whose
        /// handle differs from it.
        /// </summary>
        static HAuthTicket _activeWebApiTicket = HAuthTicket.Invalid;
        static Callback<GetTicketForWebApiResponse_t> _pendingWebApiCallback;

        /// <summary>
        /// The launch check runs once per process. The restart flag stays set once Steam has taken
        /// over the launch, and from then on every entry point returns early.
        /// </summary>
        static bool _steamRestartRequested, _steamLaunchChecked;
        static bool _initTried, _initOk;
        /// <summary>
        /// A realtime timestamp, so a paused timeScale does not delay retries.
        /// </summary>
        static float _nextInitRetryAt;

        /// <summary>
        /// Hands a direct launch over to Steam once. True means this process
        /// is quitting and Steam relaunches the game.
        /// </summary>
        public static bool RestartThroughSteamIfNeeded(bool useTestServer)
        {
            // Later calls repeat the first outcome without calling Steam again. An exception is
            // logged and treated as no restart.
            if (_steamRestartRequested)
                return true;
            if (_steamLaunchChecked)
                return false;

            _steamLaunchChecked = true;
            try
            {
                if (SteamAPI.RestartAppIfNecessary(new AppId_t(DesktopAutoLaunchPolicy.AppId(useTestServer))))
                {
                    _steamRestartRequested = true;
                    Debug.Log("[SteamAuth] Handing direct launch to Steam.");
                    Application.Quit();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[SteamAuth] Steam launch handoff failed: " + ex.Message);
            }
            return false;
        }

        static bool EnsureInit()
        {
            // The restart check comes before SteamAPI.Init, so a process that is about to quit
            // never initialises Steam. A missing DataGame returns false without counting as an
            // init attempt.
            if (_steamRestartRequested)
                return false;

            DataGame data = DataGame.Instance;
            if (data == null
                || RestartThroughSteamIfNeeded(data.UseTestServer))
                return false;

            // `_initOk`은 sticky: 성공 후 실패로 되돌리지 않는다.
            if (_initOk)
                return true;

            // 최초 1회만 실패 로그를 남기고, 그 이후는 5초마다만 재시도.
            if (_initTried && Time.realtimeSinceStartup < _nextInitRetryAt)
                return false;

            // Captured before _initTried is set, so only the first failure is logged and a later
            // success can be told apart from a first-try success.
            bool firstAttempt = !_initTried;
            _initTried = true;
            // The next retry is scheduled before Init runs, so attempts that throw are also spaced
            // five seconds apart.
            _nextInitRetryAt = Time.realtimeSinceStartup + 5f;

            // Steamworks 비설치/스팀 미기동 시 P/Invoke DllNotFound·내부 타입 예외 방어.
            try
            {
                _initOk = SteamAPI.Init();
            }
            catch (Exception ex)
            {
                if (firstAttempt)
                    Debug.LogWarning("[SteamAuth] SteamAPI.Init 예외: " + ex.Message);
                _initOk = false;
            }

            if (!_initOk)
            {
                if (firstAttempt)
                    Debug.LogWarning(
                        "[SteamAuth] SteamAPI.Init 실패 — Steam 클라 실행 + steam_appid.txt(<STEAM_APP_ID>) 확인. dev 폴백(5s 간격 재시도).");
            }
            else if (!firstAttempt)
            {
                // 늦은 성공(late-init).
                Debug.Log("[SteamAuth] SteamAPI.Init 늦은 성공 — steam 로그인 경로로 전환.");
            }
            return _initOk;
        }

        /// <summary>
        /// Each read may attempt initialisation, so checking this property has side effects until
        /// Init has succeeded.
        /// </summary>
        public static bool IsAvailable => EnsureInit();

        public static void ReleaseWebApiTicket()
        {
            _pendingWebApiCallback?.Dispose();
            _pendingWebApiCallback = null;

            // The field is reset before the cancel, so it never holds a handle that has already
            // been cancelled, even when the cancel throws. The cancel is skipped if there is no
            // handle or Init never succeeded.
            HAuthTicket ticket = _activeWebApiTicket;
            _activeWebApiTicket = HAuthTicket.Invalid;
            if (ticket == HAuthTicket.Invalid || !_initOk)
                return;

            try
            {
                SteamUser.CancelAuthTicket(ticket);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SteamAuth] 웹 티켓 해제 예외: " + e.Message);
            }
        }

        /// <summary>
        /// 웹 API 티켓 발급.
        /// - Init 실패/ticket 실패/타임아웃 → onDone(null) (dev 폴백).
        /// - 성공 → onDone(티켓 hex 문자열).
        /// 실패/취소 시 해당 핸들은 Cancel/Dispose한다.
        /// </summary>
        public static System.Collections.IEnumerator TryGetWebApiTicket(Action<string> onDone)
        {
            // The caller must run this as a coroutine. Each return path invokes onDone exactly
            // once, with null on any failure or timeout.
            if (!EnsureInit())
            {
                onDone?.Invoke(null);
                yield break;
            }

            // 끝나지 않은 이전 발급은 해제한다.
            ReleaseWebApiTicket();

            // Init 직후 콜백 펌프가 몇 프레임 돌도록 대기.
            int frame = 0;
            // Pumps Steam callbacks for eight frames before querying logon state.
            while (frame++ < 8)
            {
                SteamAPI.RunCallbacks();
                yield return null;
            }

            if (!SteamUser.BLoggedOn())
            {
                Debug.LogWarning("[SteamAuth] Steam 미로그온(BLoggedOn=false) — Steam 클라가 온라인 로그인 상태인지, 계정이 앱(<STEAM_APP_ID>)을 소유하는지 확인. dev 폴백");
                onDone?.Invoke(null);
                yield break;
            }

            string ticketHex = null;
            bool done = false;

            // The callback is registered before the ticket is requested, and responses arrive only
            // inside SteamAPI.RunCallbacks. Once a valid handle is obtained it is stored in
            // _activeWebApiTicket before the next pump, so the handle filter sees the current
            // value.
            var cb = Callback<GetTicketForWebApiResponse_t>.Create(resp =>
            {
                if (resp.m_hAuthTicket != _activeWebApiTicket)
                    return;
                try
                {
                    if (resp.m_eResult == EResult.k_EResultOK && resp.m_cubTicket > 0)
                    {
                        // Each byte becomes two lowercase hex characters, so three bytes 0x0A 0xFF
                        // 0x01 give "0aff01", and the string is twice the ticket length.
                        var sb = new System.Text.StringBuilder(resp.m_cubTicket * 2);
                        for (int i = 0; i < resp.m_cubTicket; i++)
                        {
                            sb.Append(resp.m_rgubTicket[i].ToString("x2"));
                        }
                        ticketHex = sb.ToString();
                    }
                    else
                    {
                        Debug.LogWarning("[SteamAuth] 티켓 발급 실패 result=" + resp.m_eResult);
                    }
                }
                finally
                {
                    // Set in finally, so a failure while encoding still ends the wait loop instead
                    // of running into the timeout.
                    done = true;
                }
            });
            _pendingWebApiCallback = cb;

            HAuthTicket handle = HAuthTicket.Invalid;
            // Up to three requests, each followed by a 0.3 second realtime wait when it fails,
            // including the last one.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // The identity string has to match what the verifying side expects for this
                // ticket.
                handle = SteamUser.GetAuthTicketForWebApi("DeskHeroesServer");
                if (handle != HAuthTicket.Invalid)
                    break;
                SteamAPI.RunCallbacks();
                yield return new WaitForSecondsRealtime(0.3f);
            }

            if (handle == HAuthTicket.Invalid)
            {
                Debug.LogWarning("[SteamAuth] GetAuthTicketForWebApi 핸들 무효(재시도 후) — dev 폴백");
                cb.Dispose();
                _pendingWebApiCallback = null;
                onDone?.Invoke(null);
                yield break;
            }
            _activeWebApiTicket = handle;

            float elapsed = 0f;
            // 넉넉한 타임아웃으로 기다린다.
            while (!done && elapsed < 10f)
            {
                SteamAPI.RunCallbacks();
                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }

            cb.Dispose();
            // The shared field is cleared only if it still refers to this callback, since another
            // request or a ReleaseWebApiTicket call may have replaced it in the meantime.
            if (ReferenceEquals(_pendingWebApiCallback, cb))
                _pendingWebApiCallback = null;

            if (!done)
            {
                Debug.LogWarning("[SteamAuth] 티켓 발급 타임아웃 — dev 폴백");
            }
            else if (!string.IsNullOrEmpty(ticketHex))
            {
                Debug.Log("[SteamAuth] 웹 티켓 발급 성공(len=" + ticketHex.Length + ")");
            }
            // On timeout or an empty ticket, the handle, if still the active one, is cancelled so it is not left active.
            // onDone then receives null.
            if ((!done || string.IsNullOrEmpty(ticketHex)) && _activeWebApiTicket == handle)
            {
                ReleaseWebApiTicket();
            }
            // On success the handle stays in _activeWebApiTicket until ReleaseWebApiTicket or the
            // next request cancels it.
            onDone?.Invoke(ticketHex);
        }
    }

    /// <summary>
    /// Title inventory returned by the server.
    /// </summary>
    [Serializable]
    public sealed class PlayerTitleEntryDto
    {
        public int TitleId;
        public bool Acquired;
        /// <summary>
        /// IsValid only requires this to be non-negative.
        /// </summary>
        public int ProgressMask;
    }

    [Serializable]
    public sealed class PlayerTitleStateDto
    {
        public int SelectedTitleId;
        public PlayerTitleEntryDto[] Titles;

        /// <summary>
        /// The list must have exactly 15 entries, with entry i holding TitleId i + 1 and a
        /// non-negative mask. A selection of 0 means none and passes. Any other selection must pass
        /// TitleRules and point at an acquired entry. For example, SelectedTitleId 4 with
        /// Titles[3].Acquired false is rejected.
        /// </summary>
        public bool IsValid()
        {
            if (!TitleRules.IsValid(SelectedTitleId, true)
                || Titles == null
                || Titles.Length != 15)
            {
                return false;
            }

            bool selectionAcquired = SelectedTitleId == 0;
            for (int index = 0; index < Titles.Length; ++index)
            {
                PlayerTitleEntryDto title = Titles[index];
                if (title == null
                    || title.TitleId != index + 1
                    || title.ProgressMask < 0)
                {
                    return false;
                }
                if (title.TitleId == SelectedTitleId && title.Acquired)
                    selectionAcquired = true;
            }
            return selectionAcquired;
        }
    }

    [Serializable]
    public sealed class EquipTitleResponseDto
    {
        public int SelectedTitleId;
    }
}
