/*
 * Declares the nested enums and plain record types that ModSettings passes around for farming,
 * chests, forge and tower, stars and orbs, the cube, skills, stage advice and per-class stat
 * overlays. Nearly all are public fields with no logic, so any relation between fields, such as
 * kills against remaining kills or a score against its build, holds only if the code that fills
 * them keeps it. The few with behavior are small. StarEvalContext.Bonus reads a cached bonus pool
 * or falls back to the player, and ClassStatConfig copies, resets and tests its overlay. SmartKnob
 * reads and writes one slot of that overlay's Knobs array through its Index. SkillBuild.Clone
 * makes an independent copy, while XpMeter and StringBuilderLite keep a start point and a line
 * buffer.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GameStruct;
using TordeTec;
using UnityEngine;

namespace BrateBex
{
    public static partial class ModSettings
    {
        // ---- enums ----
        public enum CubeOp { Engrave, Enchant, Gem, Extract, Unlock, Relock }
        /// <summary>Combat..Loot line up with StarChartFocus.Combat..Loot.</summary>
        public enum StarCategory { Combat, Gold, Exp, Loot, Other }
        public enum OrbBranchPriority { None, Balanced, RedBranch, BlueBranch, GreenBranch, GoldBranch, VioletBranch, ChestBranch }
        /// <summary>Gold and Exp rank stages like StageAdvisorSort 0 and 1; Kills like 2.</summary>
        public enum GoalFarmMode { Off, Gold, Exp, Kills }
        /// <summary>Slot keys of a battle unit's skill list: 0 is the basic attack's group.</summary>
        public enum SkillSlot { None = 0 }
        public enum FarmingMode { None, Costume, Pet, GearTarget, Material, GearLevel, ActBossRotation }

        // ---- chests / farming ----
        public class PetFarmEntry
        {
            public PetData Pet;
            public int PetId;
            public string Name;
            public int MonsterId;
            public string MonsterName;
            /// <summary>
            /// Nothing here ties RemainingKills to Kills and TargetKills, and Percent is not
            /// derived from them either; whoever updates one must update the others.
            /// </summary>
            public int Kills, TargetKills, RemainingKills;
            public double Percent;
            public bool Owned, Skipped, LocationFound;
            public int TargetStage;
            public bool IsBossStage;
        }

        public class GearTargetLocation
        {
            public bool Found;
            public int Difficulty, MinStage, MaxStage;
            public bool IsAccessory;
        }

        public class DropStagePlan
        {
            public bool Found, Reachable, Sweep, ActBoss;
            public int Difficulty, MinGradeTier, FirstStage, Stage, FarmStage, Candidates;
            public double PerClear, Seconds, PerMinute, FieldPerChest, StageBossPerChest, ActBossPerChest;
        }

        public class GearDropOdds
        {
            public bool Found;
            public int Difficulty, Stage, MinGradeTier;
            public double PerNormalChest, PerStageBossChest, PerActBossChest;
            public string Note;
        }

        public class GearLevelFarmPlan
        {
            public int RequestedLevel;
            public bool Found;
            public int AnchorLevel, Difficulty, MinStage, MaxStage, TargetStage, GradeMin, GradeMax;
            public bool GradeReachable;
            /// <summary>
            /// Drops starts as an empty list, never null, so callers can add to it or count it
            /// without a null check.
            /// </summary>
            public List<GearItemData> Drops = new List<GearItemData>();
            public int ExactCount;
            public bool NeedsBossChest;
            public string Note;
        }

        public class MaterialFarmLocation
        {
            public bool Found;
            public int Act, Difficulty, TargetStage, MinStage, MaxStage;
            public bool ActBossChest;
            /// <summary>
            /// For example, a GradeProb of 250 is 2.5% per chest; divide by 10000 to get a plain
            /// probability.
            /// </summary>
            public double GradeProb;   // chance per chest in permyriad (10000 = 100%)
        }

        public class MaterialStackInfo
        {
            public ItemType Type;
            public int Id;
            public int Count;
            public int CombineGradeIndex, SellGradeIndex;
            public long UnitSellPrice;
            public bool CanCombine;
            public string Name;
        }

        public class ChestDropSummary
        {
            public double NormalPercent, NormalPercentMax, StageBossPercent, StageBossPercentMax;
            public int DropNodesOwnedLevels, DropNodesTotalLevels;
            public long GoldToMaxDropRate;
            /// <summary>
            /// Both arrays hold exactly three slots and are allocated per instance, so two
            /// summaries never share counts; an index outside 0..2 throws.
            /// </summary>
            public int[] BoxCount = new int[3];
            public int[] BoxCapacity = new int[3];
        }

        // ---- forge / tower ----
        public class ForgeSynthSet { public int Band; public int Grade; public List<long> Ids; }
        public class TowerMat { public ItemType Type; public int Id; public int Grade; public int Avail; public string Name; }
        public class TowerGear
        {
            public GearInstanceProperty Gear;
            public GearItemData Data;
            public GearGradeProfileData Profile;
            public int Grade;
            public string Group;
        }

        // ---- stars / orbs ----
        public class StarCandidate
        {
            public StarNodeData Star;
            public ConstellationData Chart;
            public int Level;
            public double Cost, TotalCost;
            public int Steps;
            public double Gain, Score;
            public string Why;
        }

        /// <summary>
        /// List has no initializer and may be null, unlike most list fields in these types.
        /// </summary>
        public class StarRankEntry { public List<StarCandidate> List; public long Sig; public float At; }

        public class StarEvalContext
        {
            public Player Player;
            public StarChartFocus Focus;
            public Dictionary<RuneEffectType, double> Pool;   // the player's live rune bonus cache
            public List<HeroStatusProperty> Party = new List<HeroStatusProperty>();
            public double BaseOffense, BaseEhp;
            public double ExpPerNormalKill = 10.0;           // used until a battle's contents say otherwise
            /// <summary>
            /// Each new context starts with an empty Memo, so cached values last only as long as
            /// the context object that holds them.
            /// </summary>
            public Dictionary<string, double> Memo = new Dictionary<string, double>();

            /// <summary>The combat simulation needs the live pool, a party and a measured base.</summary>
            public bool CanSimulate { get { return Pool != null && Party.Count > 0 && BaseOffense > 0 && BaseEhp > 0; } }

            /// <summary>The current bonus of an effect: from the pool, else asked from the player.</summary>
            public double Bonus(RuneEffectType e)
            {
                double v;
                // Once a pool is set it is authoritative: an effect missing from it reads 0, and
                // the player is not asked even if it would report a bonus.
                if (Pool != null) return Pool.TryGetValue(e, out v) ? v : 0d;
                // Without a pool, a null player reads 0, and any exception thrown by GetRuneBonus
                // is swallowed and also read as 0.
                try { return Player != null ? Player.GetRuneBonus(e) : 0d; } catch { return 0d; }
            }
        }

        public class RuneNodeCandidate { public RuneNodeData Node; public double Cost; public int CurrentLevel; public string Cluster; public int PriorityScore; }
        public class OrbPendingBuy { public int NodeId; public int LevelAtSubmit; public double Cost; public string Name; public string Cluster; public float Expiry; }

        // ---- cube ----
        public class CubeAction
        {
            public CubeOp Op, FillOp;
            public CreatureType Hero;
            public GearInstanceProperty Gear;
            public ItemType MatType;
            public int MatId;
            public string MatName;
            public double GainPct, Utility;
            public Player.GearLayer Layer;
            public int LayerIndex;
            public string EnchantKind;
            public double Contribution;
            public bool Farm;
        }

        public class CubeHeroCtx
        {
            public CreatureType Type;
            public HeroStatusProperty Hero;
            public List<GearInstanceProperty> Gears;
            public GearInstanceProperty Probe;
            public double Baseline;
        }

        /// <summary>
        /// Fills starts empty and never null; Upgrade has no default and stays null until a plan
        /// sets it.
        /// </summary>
        public class CubePlan { public List<CubeAction> Fills = new List<CubeAction>(); public CubeAction Upgrade; public int LockedSkipped; }

        public class CubePending
        {
            public CubeOp Op;
            public Player.GearLayer Layer;
            public long InstanceId;
            public ItemType MatType;
            public int MatId;
            public float Deadline;
            public string Label;
            public bool Farm;
            public int LayerCountBefore, MatCountBefore;
        }

        /// <summary>Collects status lines; ToString joins them with newlines.</summary>
        public class StringBuilderLite
        {
            readonly StringBuilder _sb = new StringBuilder();
            /// <summary>
            /// A newline goes in only between lines, so the text never ends with one. A first
            /// Line("") adds nothing and is lost: Line("") then Line("a") gives "a", while
            /// Line("a") then Line("") gives "a\n".
            /// </summary>
            public void Line(string s) { if (_sb.Length > 0) _sb.Append('\n'); _sb.Append(s); }
            public override string ToString() { return _sb.ToString(); }
        }

        /// <summary>XP gained since the first observation; StartExp below 0 means not started.</summary>
        public class XpMeter
        {
            public long StartExp = -1;
            public float StartTime;
            /// <summary>
            /// Only the first call with a non-negative value records the start; later calls change
            /// nothing until Reset. A negative exp is stored but leaves the meter unstarted, so the
            /// next call records again. realtimeSinceStartup keeps running while Unity's timeScale
            /// is 0.
            /// </summary>
            public void Observe(long exp) { if (StartExp < 0) { StartExp = exp; StartTime = Time.realtimeSinceStartup; } }
            public void Reset() { StartExp = -1; StartTime = 0f; }
        }

        // ---- skills ----
        public class SkillBuild
        {
            /// <summary>
            /// Twelve passive and six active slots match the 12- and 6-slot arrays of
            /// SkillOptContext and the 18 NextGain entries of SkillTargetPlan, where passives take
            /// 0..11 and actives 12..17.
            /// </summary>
            public int[] Passive = new int[12];
            public int[] Active = new int[6];
            public List<int> Deck = new List<int>();
            public List<int> PickOrder = new List<int>();
            public double Score;

            public SkillBuild Clone()
            {
                // Arrays and lists are copied, so editing the clone's Passive, Active, Deck or
                // PickOrder leaves the original untouched.
                return new SkillBuild { Passive = (int[])Passive.Clone(), Active = (int[])Active.Clone(), Deck = new List<int>(Deck), PickOrder = new List<int>(PickOrder), Score = Score };
            }
        }

        public class SkillOptContext
        {
            public CreatureType Type;
            public HeroStatusProperty HeroProp;
            public int HeroId, HeroLevel, SlotCount;
            /// <summary>
            /// Starts as an empty array, unlike the fixed 12-slot arrays beside it, so indexing it
            /// before it is replaced throws.
            /// </summary>
            public AbilityType[] PassiveStats = new AbilityType[0];
            public bool[] PassiveUnlocked = new bool[12];
            public int[] PassiveCap = new int[12];
            public double BasicRate = 1.0;
            public bool[] ActiveUnlocked = new bool[6];
            public int[] ActiveMax = new int[6];
            public ActiveSkillModel[] Actives = new ActiveSkillModel[6];
            public Dictionary<string, BattleParameter> ParamCache = new Dictionary<string, BattleParameter>();
        }

        public class ActiveSkillModel
        {
            public int GroupId;
            public SkillData Data, ValueSource;
            public double Cooldown, HitsPerCast, Prob;
            public bool AlliesBuffed;
        }

        /// <summary>
        /// As a struct it is copied on every assignment, and its default value has every field at
        /// 0.
        /// </summary>
        public struct ActiveContribution { public double SkillRate, DamageUp, AttackSpeedUp, SkillDamageUp, EhpUp; }

        public class SkillTargetPlan
        {
            public string Signature;
            public float BuiltAt;
            public SkillBuild Target, Start, Current;
            public double CurrentScore, KeepScore, FreshScore;
            public bool Respec;
            public double[] NextGain = new double[18];   // passives 0..11, actives 12..17
        }

        public class SkillPlanEntry
        {
            public bool IsActive;
            public int Id;
            public AbilityType Ability;
            public int UnlockLevel;
            public bool Unlocked;
            public int Level, AuthoredMax, MaxLevel;
            public string Name;
            public int TargetLevel;
            public double Score;
            public bool InBuild;
            /// <summary>
            /// Starts at -1 rather than 0, so a fresh entry does not look as if it sits in the
            /// first deck slot.
            /// </summary>
            public int DeckSlot = -1;
            public bool Equipped;
            public double ActivePower;
        }

        public class PendingSkillAction { public string Description; public bool IsReset, IsDeckSlot; }

        // ---- stage advice ----
        public class StageAdvice
        {
            public int Stage, Difficulty, ContentsId, Waves, Monsters;
            public double Work;
            public string Name;
            public double Danger, DangerRatio = 1.0, GoldPerMin, ExpPerMin, Kpm, PredictedSeconds, MeasuredSeconds;
            public bool Calibrated;
        }

        public class HeroModel { public CreatureType Type; public BattleParameter Base; public double[] Share; public double SkillShare; }
        public class SmartTarget { public BattleParameter P; public double Weight; }
        public class CleanClear { public double Seconds; public double Work; public int Waves; public long When; }
        public class RealOutcome { public int ContentsId; public bool Win; public double Danger; public double Drop; public long When; }

        public class RealCapacity
        {
            public int Wins, Losses;
            public double Proven;
            public string ProvenName;
            public double Capacity;
            public bool Measured;
            public double LossLimit;
            public string LossName;
        }

        public class StageFocusCtx
        {
            public StageAdvice Stage;
            public double[] AttackShare;
            public int Area, PerWave, Waves;
            public double WSurv, WTime;
            public List<List<SmartTarget>> Singles = new List<List<SmartTarget>>();
            public List<double> Weights = new List<double>();
            public List<HeroModel> Heroes = new List<HeroModel>();
            public double D0, W0;
        }

        public class StageLegitAnalysis
        {
            public int Stage, Difficulty;
            public string StageName;
            public double GoalSeconds;
            public string StatusSummary = "";
            public double CleanPartyPower, DangerRatio, PredictedClearSeconds;
            /// <summary>
            /// Both start at 1.0, the neutral multiplier, so an analysis that never sets them asks
            /// for no change.
            /// </summary>
            public double DamageMultiplierNeeded = 1.0, HpMultiplierNeeded = 1.0;
            public bool IsLegit, IsLoading;
            public double RequiredStagePower, PowerDeficit, DeficitPercent;
            public List<StageClassRequirement> ClassRequirements = new List<StageClassRequirement>();
        }

        public class StageClassRequirement
        {
            public CreatureType HeroType;
            public string ClassName;
            public double CleanPower, TargetPower, RecommendedDamageMultiplier = 1.0, RecommendedHpMultiplier = 1.0;
            public bool IsLegitForStage;
            public string SpecificStatsText;
        }

        // ---- class stats / Smart Stats ----
        /// <summary>
        /// One class's stat overlay: two multipliers and one flat bonus per SmartKnob (Knobs[k.Index]).
        /// The defaults (1, 1, all 0) change nothing.
        /// </summary>
        public class ClassStatConfig
        {
            public double DamageMultiplier = 1.0;
            public double HpMultiplier = 1.0;
            /// <summary>
            /// The array length comes from the ModSettings constant KnobCount; every SmartKnob's
            /// Index must be below it.
            /// </summary>
            public double[] Knobs = new double[KnobCount];

            public void CopyFrom(ClassStatConfig o)
            {
                // A null source is ignored and leaves this config as it was.
                if (o == null) return;
                DamageMultiplier = o.DamageMultiplier;
                HpMultiplier = o.HpMultiplier;
                // Copies only as many knobs as both arrays hold: with 5 source knobs and 7 here,
                // knobs 5 and 6 keep their old values.
                Array.Copy(o.Knobs, Knobs, Math.Min(o.Knobs.Length, Knobs.Length));
            }

            /// <summary>
            /// Restores exactly the defaults set by the field initializers, so IsDefault is true
            /// afterwards.
            /// </summary>
            public void Reset() { DamageMultiplier = 1.0; HpMultiplier = 1.0; Array.Clear(Knobs, 0, Knobs.Length); }

            public bool IsDefault()
            {
                // The 1e-9 tolerance absorbs rounding from sliders and arithmetic: a multiplier of
                // 1.0000000001 or a knob of 1e-12 still counts as default.
                if (Math.Abs(DamageMultiplier - 1.0) > 1e-9 || Math.Abs(HpMultiplier - 1.0) > 1e-9) return false;
                foreach (double v in Knobs) if (Math.Abs(v) > 1e-9) return false;
                return true;
            }
        }

        /// <summary>
        /// The parameter is passed by ref, so an Apply callback can change or replace the caller's
        /// value in place.
        /// </summary>
        public delegate void KnobApply(ref BattleParameter p, double v);

        /// <summary>A flat bonus to one BattleParameter stat. Max below 0 means the armor cap; Step below 0 means a twentieth of it.</summary>
        public class SmartKnob
        {
            public string Name, Format;
            public bool Offense, Generic;
            public double Min, Max, Step;
            public int Index;
            public KnobApply Apply;

            public SmartKnob(int index, string name, string format, bool offense, double max, double step, KnobApply apply)
            {
                // Min is always 0. Max and Step are kept as given, negative values included, and
                // the constructor does not resolve them.
                Index = index; Name = name; Format = format; Offense = offense; Min = 0; Max = max; Step = step; Apply = apply;
            }

            /// <summary>
            /// Reads the slot chosen by Index; a null config, or an Index at or beyond its Knobs
            /// length, throws.
            /// </summary>
            public double Get(ClassStatConfig c) { return c.Knobs[Index]; }
            public void Set(ClassStatConfig c, double v) { c.Knobs[Index] = v; }
        }

        public class SmartClassState
        {
            /// <summary>
            /// Saved has multipliers of its own, and nothing here keeps them in step with
            /// SavedDamageMultiplier and SavedHpMultiplier.
            /// </summary>
            public ClassStatConfig Saved = new ClassStatConfig();
            public double SavedDamageMultiplier = 1.0, SavedHpMultiplier = 1.0;
            public string Plan = "";
            public double Defense = 1.0;
            public bool Alive;
            public double LastHp = -1;
            public double LossWindow;
            public int DeathsWindow, DeathsTotal;
            public float LastDeathAt = -1000f;
            public double LastLossRate, LastTtd;
        }
    }
}
