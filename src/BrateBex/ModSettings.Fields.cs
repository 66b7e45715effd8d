/*
 * Holds the mod's shared static state in one partial class: lookup tables, user-tunable switches
 * and limits with their defaults, running totals and status strings, and private per-engine
 * timers, caches and pending-action records. Other parts of the class read and write these fields
 * as their engines run. Almost everything here is plain data; the logic is the AutoOpenBoxes gate,
 * the SmartKnobs table of setter delegates, GradeMatrix building the default grade filters, and
 * two reflection lookups done during type initialization. Trailing range comments give the
 * intended limits, but the fields themselves do not enforce them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GameStruct;
using TordeTec;

namespace BrateBex
{
    /// <summary>The mod's settings (with their defaults) and the engines' state.</summary>
    public static partial class ModSettings
    {
        // ---- tables ----
        public static readonly CreatureType[] EquipHeroClasses = { (CreatureType)1, (CreatureType)2, (CreatureType)3, (CreatureType)4, (CreatureType)5 };
        /// <summary>
        /// Same values as EquipHeroClasses except creature type 1, so it holds four classes instead
        /// of five.
        /// </summary>
        public static readonly CreatureType[] LockableClasses = { (CreatureType)2, (CreatureType)3, (CreatureType)4, (CreatureType)5 };
        /// <summary>
        /// Twelve slot names kept as strings rather than an enum, so any comparison against them is
        /// by exact text.
        /// </summary>
        public static readonly string[] GearSlotTypes = { "WEAPON", "SUB_WEAPON", "HELMET", "GLOVES", "RING", "NECKLACE", "ARMOR", "PANTS", "BELT", "SHOES", "EARRING", "BRACELET" };
        /// <summary>
        /// Same three entries, in the same order, as CraftCategories further down.
        /// </summary>
        public static readonly string[] GearCategoryNames = { "Weapon", "Armor", "Accessory" };   // CommonData.GetGearStatGroup
        public static readonly ItemType[] MaterialTypes = { ItemType.Gem, ItemType.EngraveMaterial, ItemType.EnchantStone, ItemType.CraftMaterial };
        /// <summary>
        /// Four labels, one per MaterialTypes entry in the same order; the two arrays have equal
        /// length, so one index serves both.
        /// </summary>
        public static readonly string[] MaterialRowNames = { "Gem", "Engrave", "Enchant", "Craft" };
        /// <summary>
        /// Four names, the same count as the four Auto-* switches for equip, craft, combine and
        /// sell.
        /// </summary>
        public static readonly string[] AutoPipelinePhaseNames = { "Auto-Equip", "Auto-Craft", "Auto-Combine", "Auto-Sell" };
        /// <summary>
        /// Sixteen ids; 9 and 10 are not in the list, so any loop over it never visits them.
        /// </summary>
        public static readonly int[] EnchantScrollIds = { 1, 2, 3, 4, 5, 6, 7, 8, 11, 12, 13, 14, 15, 16, 17, 18 };
        /// <summary>
        /// Array order is the order used: AWAKEN first, then ENCHANT, then SOCKET.
        /// </summary>
        private static readonly Player.GearLayer[] TowerExtractOrder = { Player.GearLayer.AWAKEN, Player.GearLayer.ENCHANT, Player.GearLayer.SOCKET };
        public const double SecondsPerMinute = 60.0;   // for per-minute rates and the one-minute checks
        /// <summary>
        /// Compile-time constants, so every part of the class that uses them compares against
        /// identical text.
        /// </summary>
        public const string TagPassiveUp = "SkillPassiveUp", TagActiveUp = "SkillActiveUp", TagPassiveReset = "SkillPassiveReset", TagActiveReset = "SkillActiveReset", TagDeckSlot = "DeckSlot";

        // ---- chests ----
        public static bool AutoOpenBatch;
        // The game lets this switch replace its own chest unlock rules, so it holds only while the
        // automation DLC's benefits do: the DLC check stays in force.
        public static bool AutoOpenBoxes
        {
            // Evaluated on every read: the stored choice is ANDed with the live DLC check. If the
            // benefits lapse, the switch reads false while _autoOpenBoxes keeps true, and it reads
            // true again once the benefits return.
            get { return _autoOpenBoxes && TordeTec.Player.HasAutomationBoxBenefits; }
            // Stores the request unchecked, so the user's choice survives a period without the
            // DLC; the getter applies the check.
            set { _autoOpenBoxes = value; }
        }
        private static bool _autoOpenBoxes;
        public static float AutoOpenInterval = 0.5f;   // 0.05..3 s
        /// <summary>
        /// Shared list object; readonly fixes the reference only, so entries can still be added and
        /// removed.
        /// </summary>
        public static readonly List<BoxOpenRecord> BoxHistory = new List<BoxOpenRecord>();
        public static long TotalChestsOpened, TotalGoldFromChests, TotalGearsFromChests, TotalItemsFromChests;
        /// <summary>
        /// Nine counters, valid tier indexes 0..8; any other index throws IndexOutOfRangeException.
        /// </summary>
        public static readonly long[] GearCountsByTier = new long[9];

        // ---- equip ----
        public static bool AutoEquipBestItems, AutoEquipUseLocked, GearStageFocus;
        /// <summary>
        /// Default half a percent, inside the 0..5 range.
        /// </summary>
        public static double AutoEquipMinGainPercent = 0.5;   // 0..5
        /// <summary>
        /// Defaults of 5 passes and a 40 ms budget; both are plain ints with no clamping here.
        /// </summary>
        public static int AutoEquipMaxPasses = 5, AutoEquipBudgetMs = 40;
        /// <summary>
        /// The cooldown default equals SecondsPerMinute; AutoEquipTimer starts at 0.
        /// </summary>
        public static float EquipCooldownSeconds = 60f, AutoEquipTimer;
        public static string LastEquipStatus = "Idle", LastEquipCoverage = "";
        public static int LastEquipPassCount, LastEquipPendingUpgrades;
        private static PendingEquip _pendingEquip;
        /// <summary>
        /// Each declarator has its own new, so _equipPending and _equipCooldown are two separate
        /// dictionaries keyed by long.
        /// </summary>
        private static readonly Dictionary<long, float> _equipPending = new Dictionary<long, float>(), _equipCooldown = new Dictionary<long, float>();
        private static readonly Dictionary<long, int> _equipFailures = new Dictionary<long, int>();
        private static readonly HashSet<long> _equipReserved = new HashSet<long>();
        /// <summary>
        /// Keyed by string, in the same form as the GearSlotTypes entries.
        /// </summary>
        private static readonly HashSet<string> _equipPlannedSlots = new HashSet<string>();

        // ---- cube ----
        public static bool AutoEngraveEnabled, AutoEnchantEnabled, AutoGemEnabled, CubeUseLockedGear, CubeUseNonCombatStats, CubeUpgradeLayers;
        /// <summary>
        /// Default 1.5, within the 1.1..4 range.
        /// </summary>
        public static double CubeUpgradeRatio = 1.5;   // 1.1..4
        public static string LastCubeStatus = "Idle", LastCubePlan = "", LastCubeCoverage = "";
        public static int TotalCubeEngraves, TotalCubeEnchants, TotalCubeEnchantFails, TotalCubeGems, TotalCubeExtracts;
        private const float CubeTickSeconds = 1.5f;
        private const float CubeFailCooldownSeconds = 180f;   // "3 min"
        /// <summary>
        /// Kept as a double constant of 0.1, separate from the user-set CubeUpgradeRatio.
        /// </summary>
        private const double CubeMinUpgradeGainPct = 0.1;
        private static float _cubeTimer;
        private static CubePending _cubePending;
        private static readonly HashSet<long> _cubeRelock = new HashSet<long>();
        private static readonly Dictionary<long, int> _cubeReservedMats = new Dictionary<long, int>();
        private static readonly Dictionary<string, float> _cubeCooldown = new Dictionary<string, float>();
        private static readonly Dictionary<string, int> _cubeFailures = new Dictionary<string, int>();
        /// <summary>
        /// Two-level cache: one inner dictionary per class, keyed by string; entries stay until
        /// removed elsewhere.
        /// </summary>
        private static readonly Dictionary<CreatureType, Dictionary<string, double>> _cubeMemo = new Dictionary<CreatureType, Dictionary<string, double>>();
        private static readonly Dictionary<CreatureType, double> _cubeMemoBaseline = new Dictionary<CreatureType, double>();
        /// <summary>
        /// Starts at 0, the same as _stageFocusVersion.
        /// </summary>
        private static int _cubeMemoFocusVersion;

        // ---- forge / tower XP farms ----
        public static bool ForgeXpFarmEnabled, ForgeFarmHoldSell = true;
        /// <summary>
        /// Defaults 2 and 85 percent, inside 0..6 and 50..100.
        /// </summary>
        public static int ForgeFarmMaxGrade = 2, ForgeFarmBagPressurePct = 85;   // 0..6, 50..100
        private const float ForgeFarmSentSeconds = 8f;
        public static string LastForgeFarmStatus = "Idle", LastForgeFarmPlan = "";
        public static int TotalForgeFarmGearSynths, TotalForgeFarmMatSynths;
        /// <summary>
        /// Two separate XpMeter instances, one for each farm, so their readings never mix.
        /// </summary>
        private static readonly XpMeter _forgeMeter = new XpMeter(), _towerMeter = new XpMeter();
        private static readonly Dictionary<long, float> _forgeSynthSent = new Dictionary<long, float>();
        private static int _forgeFarmBurst;
        public static bool TowerXpFarmEnabled, TowerFarmUseExtract;
        /// <summary>
        /// Defaults 1 and 0, inside 0..7 and 0..99.
        /// </summary>
        public static int TowerFarmMaxMatGrade = 1, TowerFarmKeepPerMaterial;   // 0..7, 0..99
        public static double TowerFarmGoldReserve;
        public static string LastTowerFarmStatus = "Idle", LastTowerFarmPlan = "";
        public static int TotalTowerFarmApplies, TotalTowerFarmEnchantFails, TotalTowerFarmExtracts;
        private static long _towerAnvilId;
        /// <summary>
        /// Three flags, all false until set.
        /// </summary>
        private static readonly bool[] _towerHasTarget = new bool[3];

        // ---- gear combine / sell ----
        public static bool AutoCombineEnabled, AutoSellEnabled;
        public static int CombineMinLevel = 1, CombineMaxLevel = 100, SellMinLevel = 1, SellMaxLevel = 100;
        /// <summary>
        /// GradeMatrix(3, 4) yields three rows of eight grades with the first four on, and
        /// GradeMatrix(3, 2) the first two on; three rows match the three GearCategoryNames.
        /// </summary>
        public static readonly bool[][] GearCombineFilter = GradeMatrix(3, 4), GearSellFilter = GradeMatrix(3, 2);
        public static string LastCombineStatus = "Idle", LastSellStatus = "Idle";
        public static int TotalGearsCombined, TotalGearsSold;
        public static long TotalGoldFromAutoSell;
        public static float AutoCombineTimer, AutoSellTimer;

        // ---- materials ----
        public static bool MaterialCombineEnabled, MaterialSellEnabled, MaterialIncludeWarehouse;
        public static bool MatTypeGem = true, MatTypeEngrave = true, MatTypeEnchant = true, MatTypeCraft = true;
        /// <summary>
        /// Four rows, the same count as MaterialTypes; combine starts with grades 0..3 on, sell
        /// with 0..1.
        /// </summary>
        public static readonly bool[][] MatCombineFilter = GradeMatrix(4, 4), MatSellFilter = GradeMatrix(4, 2);
        /// <summary>
        /// Defaults keep 10 of each material when selling and need at least 9 to combine.
        /// </summary>
        public static int MaterialSellKeepCount = 10, MaterialCombineMinCount = 9;
        public static string LastMaterialCombineStatus = "Idle", LastMaterialSellStatus = "Idle";
        public static int TotalMaterialsCombined, TotalMaterialsSold;
        public static long TotalGoldFromMaterialSell;
        public static readonly Dictionary<long, MaterialRule> MaterialRules = new Dictionary<long, MaterialRule>();

        // ---- pipeline / craft ----
        public static int AutoPipelinePhase;
        public static float AutoPipelineTimer;
        public static bool AutoCraftEnabled;
        public static int AutoCraftCategory;   // index into CraftCategories
        public static double AutoCraftGoldReserve;
        public static string LastCraftStatus = "Idle";
        public static int TotalGearsCrafted;
        public static readonly string[] CraftCategories = { "Weapon", "Armor", "Accessory" };

        // ---- farming bots ----
        public static FarmingMode CurrentFarmingMode = FarmingMode.None;
        public static string FarmingStatusText = "", FarmingTargetText = "", FarmingProgressText = "", FarmingOddsText = "";
        public static double FarmingOddsPerChest, FarmingOddsPerClear, FarmingOddsClearSeconds;
        public static int FarmingOddsGearId;
        private static int _oddsCacheGear;
        public static float StageMoveCooldown;
        public static int LastTargetStage, LastTargetDiff;
        /// <summary>
        /// Defaults of 0.15 chests per field wave and 1.0 chest per stage-boss clear.
        /// </summary>
        public static double FieldChestPerWave = 0.15, StageBossChestPerClear = 1.0;
        public static ItemType MaterialFarmType = ItemType.EngraveMaterial;
        public static int MaterialFarmId, MaterialFarmTargetCount;
        public static int GearLevelFarmTarget = 1, GearLevelFarmGradeTier, GearLevelFarmStopAtCount;
        public static string GearLevelFarmSlot = "";
        public static bool GearLevelFarmBossChests;
        public static int SelectedPetId, SkippedPetId;
        public static bool PetAutoBuy;
        private static int _activePetId;
        public static int SelectedCostumeNo, CostumeFarmingClass;   // 0 = cycle / all classes
        public static bool CostumeClassSequential = true;
        public static CostumeFarmingOrder CostumeOrder = CostumeFarmingOrder.RarityAscending;
        private static readonly HashSet<int> _skippedCostumes = new HashSet<int>();
        private static int _activeCostumeId;
        /// <summary>
        /// GearTargetCount starts at 1, the others at 0.
        /// </summary>
        public static int GearTargetId, GearTargetTier, GearTargetCount = 1;
        private static readonly Dictionary<long, GearTargetLocation> _gearTargetLocCache = new Dictionary<long, GearTargetLocation>();
        private static readonly Dictionary<long, GearDropOdds> _dropOddsMemo = new Dictionary<long, GearDropOdds>();
        private static readonly Dictionary<long, DropStagePlan> _dropPlanCache = new Dictionary<long, DropStagePlan>();
        private static readonly Dictionary<long, float> _dropPlanCacheAt = new Dictionary<long, float>();
        private static float _farmTimer;

        // ---- act boss sweep ----
        public static bool AutoActBossSweep, ActBossRotationUseSweep = true, AutoCloseSweepPopup = true;
        public static int ActBossSweepAct, ActBossSweepKeepStones;   // act 0 = every cleared act
        /// <summary>
        /// Five difficulty flags, all on by default.
        /// </summary>
        public static readonly bool[] ActBossSweepDiffs = { true, true, true, true, true };
        public static string ActBossSweepStatus = "", ActBossSweepLast = "";
        private static float _abSweepTimer, _sweepPopupWatchUntil;
        private static bool _abSweepInFlight;
        private static ItemAcquisitionPopup _acqPopup;

        // ---- goal farm ----
        public static GoalFarmMode GoalFarm = GoalFarmMode.Off;
        public static string GoalFarmStatus = "Off";
        public static float GoalFarmRefreshSeconds = 30f, GoalFarmMoveSeconds = 20f;   // refresh > 5
        /// <summary>
        /// Default 1.15, a ratio above 1.
        /// </summary>
        public static double GoalFarmSwitchGain = 1.15;
        private static float _gfTimer, _gfRefreshTimer, _gfMoveTimer;
        private static StageAdvice _gfBest;
        /// <summary>
        /// Start at -1 rather than 0.
        /// </summary>
        private static double _gfStartGold = -1, _gfStartXp = -1;

        // ---- prize draw / lottery ----
        public static bool AutoPrizeDraw, PrizeOnlyWithStock = true;
        public static double PrizeGoldReserve;
        public static string PrizeStatus = "", PrizeLast = "";
        public static int PrizeDrawsDone, PrizeWins;
        private static PrizeStateDto _prizeState;
        private static float _prizeNextAt, _drawTimer;
        private static bool _prizeReading;
        public static bool AutoLottery;
        public static LotteryPickMode LotteryMode = LotteryPickMode.Random;
        public static int LotteryFixedNumber = 77;
        public static string LotteryStatus = "", LotteryLast = "";
        public static int LotteryEntries, LotteryWins;
        public static readonly List<int> LotteryHistory = new List<int>();
        /// <summary>
        /// Nullable, so "no number held" is null and stays distinct from any real number, 0
        /// included.
        /// </summary>
        private static int? _lotteryMyNumber;
        private static float _lotteryResultAt, _lotteryNextAt;
        private static bool _lotteryReading;

        // ---- star chart ----
        public static bool AutoBuyStars, StarFallbackBalanced = true;
        public static StarChartFocus StarFocus = StarChartFocus.Balanced;
        public static double StarGoldReserve;
        /// <summary>
        /// Default 50 percent.
        /// </summary>
        public static int StarMaxGoldPct = 50, StarsBought;
        public static string StarStatus = "", StarNext = "";
        public static readonly List<string> StarTop = new List<string>();
        private static float _starTimer, _starPendingUntil;
        private static int _starPendingId, _starPendingLevel;
        private static readonly Dictionary<StarChartFocus, StarRankEntry> _starRankCache = new Dictionary<StarChartFocus, StarRankEntry>();
        /// <summary>
        /// Null until assigned elsewhere; it is not looked up here.
        /// </summary>
        private static FieldInfo _runePoolField;
        // Effects whose combat value comes from re-running the stat calculator with the effect added.
        private static readonly HashSet<RuneEffectType> SimulatedStarEffects = new HashSet<RuneEffectType>
        { RuneAtkPct, RuneAtkPctBonus, RuneHpPct, RuneHpPctBonus, RuneArmorPct, RuneAtkSpeedPct, RuneAtkSpeedPctBonus, RuneCritDamagePct, RuneCritChance, RuneEvasion };

        // ---- orbs ----
        public static bool AutoBuyOrbsEnabled, OrbChestDropFocus, OrbClassUnlockFocus;
        /// <summary>
        /// Default interval of 2 seconds; the timer starts at 0.
        /// </summary>
        public static float AutoBuyOrbsInterval = 2f, AutoBuyOrbsTimer;
        public static OrbBranchPriority OrbPriority = OrbBranchPriority.Balanced;
        public static double OrbGoldReserve, TotalGoldSpentOnOrbs;
        public static string OrbClassUnlockStatus = "", LastOrbBuyStatus = "Idle", LastOrbBoughtText = "";
        public static readonly List<string> RecentOrbsBought = new List<string>();
        public static int TotalOrbsPurchased;
        private static readonly Dictionary<int, OrbPendingBuy> _orbPending = new Dictionary<int, OrbPendingBuy>();

        // ---- skills ----
        public static bool AutoSkillPointsEnabled, AutoSkillIncludeActives = true, AutoSkillAutoReset, AutoSkillEquipActives = true;
        public static float AutoSkillInterval = 2f, AutoSkillTimer;
        public static double AutoSkillRespecMinGainPercent = 5.0;
        /// <summary>
        /// Six flags cover (int)class 0..5, which includes every value in EquipHeroClasses; any
        /// class value above 5 would throw IndexOutOfRangeException.
        /// </summary>
        public static readonly bool[] AutoSkillClassEnabled = { true, true, true, true, true, true };   // by (int)class
        public static string LastSkillPointStatus = "Idle";
        public static int TotalSkillPointsSpent, TotalSkillResets;
        /// <summary>
        /// Thirty seconds, the same as the GoalFarmRefreshSeconds default.
        /// </summary>
        private const float SkillPlanMaxAgeSeconds = 30f;
        private static readonly Dictionary<CreatureType, SkillTargetPlan> _skillTargets = new Dictionary<CreatureType, SkillTargetPlan>();
        private static readonly HashSet<string> _skillTagsInFlight = new HashSet<string>();
        private static readonly Dictionary<string, PendingSkillAction> _pendingSkillActions = new Dictionary<string, PendingSkillAction>();
        private static float _skillBackoffUntil;
        private static int _skillPlanBuildsThisTick;
        private static bool _onlineActionHookInstalled;

        // ---- power model ----
        private static readonly BattleParameterCalculator _powerCalc = new BattleParameterCalculator();
        private static readonly BattleFormula _powerFormula = new BattleFormula();
        /// <summary>
        /// Starts at 50.
        /// </summary>
        private static int _powerAreaLevel = 50;
        /// <summary>
        /// Both are fractions below 1: 0.6 and 0.5.
        /// </summary>
        private const double SkillDamageShare = 0.6, ElementDamageShare = 0.5;
        private static bool _suppressClassModifiers;
        /// <summary>
        /// Twenty-five ability types; membership is a HashSet lookup, so order does not matter and
        /// duplicates would collapse.
        /// </summary>
        public static readonly HashSet<AbilityType> CombatScoredAbilities = new HashSet<AbilityType>
        {
            AbilityType.BattleDamage, AbilityType.BattleHp, AbilityType.BattleCriticalDamage, AbilityType.BattleCriticalAttack, AbilityType.BattleArmor, AbilityType.BattleSpeed,
            AbilityType.Attack, AbilityType.Hp, AbilityType.Defence, AbilityType.CriticalDamage, AbilityType.CriticalProbability, AbilityType.AttackSpeed,
            AbilityType.SkillDamage, AbilityType.Penetration, AbilityType.AdditionalDamage, AbilityType.ElementDamage, AbilityType.DamageReduction, AbilityType.LifeSteal,
            AbilityType.Dodge, AbilityType.Block, AbilityType.ElemResist, AbilityType.FireDamage, AbilityType.ColdDamage, AbilityType.LightningDamage, AbilityType.ChaosDamage
        };
        /// <summary>
        /// Looked up by name once at type initialization; GetMethod returns null when no such
        /// method exists, and the field then holds null.
        /// </summary>
        private static readonly MethodInfo _killGoldMethod = typeof(Player).GetMethod("computeLeagueBaseCoin", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        /// <summary>
        /// Same one-time reflection lookup; GetField returns null when no field by that name
        /// exists.
        /// </summary>
        private static readonly FieldInfo _unitSkillListField = typeof(BattleUnit).GetField("_skillList", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        private static readonly Dictionary<CreatureType, double[]> _heroShareCache = new Dictionary<CreatureType, double[]>();
        private static readonly Dictionary<CreatureType, double> _heroSkillShareCache = new Dictionary<CreatureType, double>();

        // ---- stage advice / readiness ----
        public static readonly List<StageAdvice> StageAdviceList = new List<StageAdvice>();
        public static string StageAdvisorStatus = "", StageAdvisorCalibration = "";
        /// <summary>
        /// Sort 0 by gold is the default; the danger cap starts at 1.
        /// </summary>
        public static int StageAdvisorSort, StageAdvisorMaxDanger = 1;   // sort: 0 gold, 1 exp, 2 kills; danger 0/1/2
        public static bool StageAdvisorAutoFarm;
        public static int PowerGapIndex;
        public static readonly List<string> PowerGapLines = new List<string>();
        public static double PowerGapGoalSeconds = 30.0;
        public static bool PowerGapForReadiness;
        public static readonly List<string> ReadinessLines = new List<string>();
        public static string ReadinessVerdict = "";
        public static StageAdvice ReadinessTarget;
        /// <summary>
        /// Starts at -1 rather than 0.
        /// </summary>
        public static int ReadinessLevel = -1;
        public static double ReadinessGapGoal;
        /// <summary>
        /// The ready ratio 1.0 is below the risky ratio 1.5.
        /// </summary>
        private const double ReadySurvivalRatio = 1.0, RiskySurvivalRatio = 1.5, MinDropForExtrapolation = 0.05;
        /// <summary>
        /// Two hundred outcomes.
        /// </summary>
        private const int RealOutcomeKeep = 200;
        public static StageLegitAnalysis CurrentStageAnalysis;
        public static string LastStageLegitActionStatus = "", StageFocusStatus = "";
        private static StageFocusCtx _focus;
        private static int _stageFocusVersion;
        private static float _readinessTimer;
        private static bool _readinessEverRan;
        private static readonly Dictionary<int, CleanClear> _cleanClears = new Dictionary<int, CleanClear>();
        private static readonly List<RealOutcome> _realOutcomes = new List<RealOutcome>();
        private static bool _realOutcomesLoaded, _advLoaded;
        /// <summary>
        /// The refresh and move timers start at 1e6 seconds rather than 0, far above any interval
        /// setting in this class.
        /// </summary>
        private static float _advTimer, _advRefreshTimer = 1e6f, _advMoveTimer = 1e6f;
        private static double _advLastElapsed = -1;
        private static int _advRunId;
        private static float _advRunStart = -2f;   // below -1 = no run seen yet
        private static bool _advRunDirty, _runPowerDirty, _runLossRecorded;
        /// <summary>
        /// _advCalC starts at 0, _advCalO at 1.5, and _runMinHpFrac at 1.0, a full fraction.
        /// </summary>
        private static double _advCalC, _advCalO = 1.5, _runMinHpFrac = 1.0;

        // ---- class stats / cheats / Smart Stats ----
        public static bool GodMode, ForceStatusProc, FreezeEnemies;
        public static float StatusDurationMult = 1f, CooldownMultiplier = 1f;
        /// <summary>
        /// Copied from the game constant once at initialization; later changes to this field do not
        /// change the constant.
        /// </summary>
        public static double StatusDamageBonusPct = BattleUnit.STATUS_DMG_TAKEN_PCT;
        /// <summary>
        /// Derived once as one minus the game's chill slow; if the slow were 0.3, the multiplier
        /// would start at 0.7.
        /// </summary>
        public static float ChillSpeedMult = 1f - BattleUnit.STATUS_CHILL_SLOW;
        /// <summary>
        /// Eight slots, more than the six covered by AutoSkillClassEnabled.
        /// </summary>
        private static readonly ClassStatConfig[] _classConfigs = new ClassStatConfig[8];
        public static bool SmartStatsEnabled, SmartStatsAllParams;
        public static int SmartStatsMode = 1;   // 0 relaxed, 1 normal, 2 fast
        /// <summary>
        /// SmartLastTtk starts as NaN, and every comparison with NaN is false, so it never passes a
        /// numeric test until a real value is stored.
        /// </summary>
        public static double SmartStatsMaxBoost = 10.0, SmartAttackBoost = 1.0, SmartLastTtk = double.NaN, SmartLastTargetSeconds;
        public static string SmartStatsStatus = "Off";
        private const float SmartSampleSeconds = 0.5f;
        public static readonly Dictionary<CreatureType, SmartClassState> SmartClassStates = new Dictionary<CreatureType, SmartClassState>();
        private static bool _smartActive, _smartEventsHooked, _smartDefeatPending;
        /// <summary>
        /// Window start -1 and last wall time -1000 are start values below any measured time.
        /// </summary>
        private static float _smartSampleTimer, _smartWindowStart = -1f, _smartLastWallAt = -1000f;
        private static double _smartDealtWindow, _smartLastPartyDps;
        /// <summary>
        /// Keyed by long; entries stay until removed elsewhere.
        /// </summary>
        private static readonly Dictionary<long, double> _smartMonsterHp = new Dictionary<long, double>();

        /// <summary>
        /// Seventeen, the number of entries in SmartKnobs, whose ids run 0..16.
        /// </summary>
        private const int KnobCount = 17;
        /// <summary>
        /// Each entry's id equals its index in the array; the first nine entries pass true and the
        /// last eight false, and Armor alone passes -1 for both numbers. Each lambda takes the
        /// parameter block by ref and adds v to one field, so the caller's own BattleParameter
        /// variable is changed.
        /// </summary>
        public static readonly SmartKnob[] SmartKnobs =
        {
            new SmartKnob(0, "Crit chance", "+{0:0}", true, 10000, 500, (ref BattleParameter p, double v) => p.CriticalProb += v),
            new SmartKnob(1, "Crit damage", "+{0:0.0}", true, 3, 0.1, (ref BattleParameter p, double v) => p.CriticalDamage += v),
            new SmartKnob(2, "Attack speed", "+{0:0.00}", true, 1, 0.05, (ref BattleParameter p, double v) => p.AttackSpeed += v),
            new SmartKnob(3, "Penetration", "+{0:0.00}", true, 0.9, 0.05, (ref BattleParameter p, double v) => p.Penetration += v),
            new SmartKnob(4, "Skill damage", "+{0:0.0}", true, 3, 0.1, (ref BattleParameter p, double v) => p.SkillDamage += v),
            new SmartKnob(5, "Cast speed", "+{0:0}", true, 200, 10, (ref BattleParameter p, double v) => p.CastSpeed += v),
            new SmartKnob(6, "Cooldown reduction", "+{0:0}%", true, 50, 5, (ref BattleParameter p, double v) => p.Cdr += v),
            new SmartKnob(7, "Extra damage", "+{0:0}%", true, 200, 10, (ref BattleParameter p, double v) => p.AdditionalDamage += v),
            new SmartKnob(8, "Element damage", "+{0:0}%", true, 200, 10, (ref BattleParameter p, double v) => p.ElementDamage += v),
            new SmartKnob(9, "Armor", "+{0:0}", false, -1, -1, (ref BattleParameter p, double v) => p.Armor += v),
            new SmartKnob(10, "Dodge", "+{0:0}%", false, 75, 5, (ref BattleParameter p, double v) => p.Dodge += v),
            new SmartKnob(11, "Block", "+{0:0}%", false, 75, 5, (ref BattleParameter p, double v) => p.Block += v),
            new SmartKnob(12, "Damage reduction", "+{0:0}%", false, 50, 5, (ref BattleParameter p, double v) => p.DamageReduction += v),
            new SmartKnob(13, "Resistances", "+{0:0}%", false, 75, 5, (ref BattleParameter p, double v) => p.ElemResist += v),
            new SmartKnob(14, "HP regen", "+{0:0.0}%", false, 8, 0.5, (ref BattleParameter p, double v) => p.HpRegen += v),
            new SmartKnob(15, "Life steal", "+{0:0}%", false, 30, 2, (ref BattleParameter p, double v) => p.LifeSteal += v),
            new SmartKnob(16, "Crit resist", "+{0:0}", false, 10000, 500, (ref BattleParameter p, double v) => p.CriticalResist += v),
        };

        /// <summary>
        /// Builds a jagged default filter: rows of eight grades each, with grades 0 to onUpTo-1 on.
        /// GradeMatrix(4, 2) gives four rows of [T,T,F,F,F,F,F,F]. An onUpTo of 0 or less leaves
        /// every grade off; an onUpTo above 8 throws IndexOutOfRangeException.
        /// </summary>
        private static bool[][] GradeMatrix(int rows, int onUpTo)
        {
            bool[][] m = new bool[rows][];
            // Each row gets its own new array, so changing one row never changes another.
            for (int r = 0; r < rows; r++) { m[r] = new bool[8]; for (int c = 0; c < onUpTo; c++) m[r][c] = true; }
            return m;
        }
    }
}
