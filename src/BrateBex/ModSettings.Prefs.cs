/*
 * Saves and restores every mod setting as PlayerPrefs entries that share one key prefix.
 * SavePreferences writes each value and then flushes. LoadPreferences reads each value back with a
 * default and, for most values, a range clamp. The helpers work in pairs: SB/GB store booleans as
 * 1/0 ints, SI/GI store ints (GI clamps on read), SF/GF store doubles as round-trip invariant
 * strings, and SM/GM store bool matrices as ';'-joined digit rows. Per-class stat configs and
 * material rules use their own colon-separated text formats. Both entry points catch and log any
 * exception, so a failure partway leaves the earlier values written or loaded and the later ones
 * untouched.
 */
using System;
using System.Globalization;
using System.Text;
using GameStruct;
using TordeTec;
using UnityEngine;

namespace BrateBex
{
    /// <summary>Settings persistence over PlayerPrefs keys "BrateBex_*".</summary>
    public static partial class ModSettings
    {
        /// <summary>
        /// Every key written or read here gets this prefix. Changing it makes all previously saved
        /// values unreachable, and they load as defaults.
        /// </summary>
        private const string Pre = "BrateBex_";

        /// <summary>
        /// Each key written here must match the key LoadPreferences reads, character for character;
        /// a mismatch makes that setting silently revert to its default on the next load. Enums are
        /// stored as their int values.
        /// </summary>
        public static void SavePreferences()
        {
            try
            {
                // Floating values go through SF as invariant round-trip strings rather than
                // PlayerPrefs floats, so the double is preserved exactly and parses the same in
                // any locale.
                SB("AutoOpen", AutoOpenBoxes); SB("AutoOpenBatch", AutoOpenBatch); SF("AutoOpenInterval", AutoOpenInterval);
                SB("AutoEquip", AutoEquipBestItems); SB("AutoEquipLocked", AutoEquipUseLocked); SF("AutoEquipMinGain", AutoEquipMinGainPercent); SB("GearStageFocus", GearStageFocus);
                SB("AutoEngrave", AutoEngraveEnabled); SB("AutoEnchant", AutoEnchantEnabled); SB("AutoGem", AutoGemEnabled);
                SB("CubeLocked", CubeUseLockedGear); SB("CubeNonCombat", CubeUseNonCombatStats); SB("CubeUpgrade", CubeUpgradeLayers); SF("CubeUpgradeRatio", CubeUpgradeRatio);
                SB("ForgeFarm", ForgeXpFarmEnabled); SB("ForgeHoldSell", ForgeFarmHoldSell); SI("ForgeMaxGrade", ForgeFarmMaxGrade); SI("ForgePressure", ForgeFarmBagPressurePct);
                SB("TowerFarm", TowerXpFarmEnabled); SB("TowerExtract", TowerFarmUseExtract); SI("TowerMaxGrade", TowerFarmMaxMatGrade); SI("TowerKeep", TowerFarmKeepPerMaterial); SF("TowerReserve", TowerFarmGoldReserve);
                SB("AutoCombine", AutoCombineEnabled); SI("CombineMin", CombineMinLevel); SI("CombineMax", CombineMaxLevel);
                SB("AutoSell", AutoSellEnabled); SI("SellMin", SellMinLevel); SI("SellMax", SellMaxLevel);
                SM("GearCombineFilter", GearCombineFilter); SM("GearSellFilter", GearSellFilter);
                SB("MatCombine", MaterialCombineEnabled); SB("MatSell", MaterialSellEnabled); SB("MatWarehouse", MaterialIncludeWarehouse);
                SB("MatGem", MatTypeGem); SB("MatEngrave", MatTypeEngrave); SB("MatEnchant", MatTypeEnchant); SB("MatCraft", MatTypeCraft);
                SM("MatCombineFilter", MatCombineFilter); SM("MatSellFilter", MatSellFilter); SI("MatSellKeep", MaterialSellKeepCount);
                // The material rule dictionary collapses into one string; entries set to None are
                // dropped, so they simply stay absent after a reload.
                PlayerPrefs.SetString(Pre + "MatRules", MaterialRulesToString());
                SB("AutoCraft", AutoCraftEnabled); SI("CraftCategory", AutoCraftCategory); SF("CraftReserve", AutoCraftGoldReserve);
                SI("FarmMode", (int)CurrentFarmingMode); SI("MatFarmType", (int)MaterialFarmType); SI("MatFarmId", MaterialFarmId); SI("MatFarmCount", MaterialFarmTargetCount);
                // A null slot is stored as an empty string, so after a reload GearLevelFarmSlot is
                // "" rather than null.
                SI("GlvTarget", GearLevelFarmTarget); SI("GlvTier", GearLevelFarmGradeTier); SI("GlvStop", GearLevelFarmStopAtCount); PlayerPrefs.SetString(Pre + "GlvSlot", GearLevelFarmSlot ?? ""); SB("GlvBoss", GearLevelFarmBossChests);
                SI("PetId", SelectedPetId); SB("PetAutoBuy", PetAutoBuy);
                SI("CostumeNo", SelectedCostumeNo); SI("CostumeClass", CostumeFarmingClass); SB("CostumeSeq", CostumeClassSequential); SI("CostumeOrder", (int)CostumeOrder);
                SI("GearTargetId", GearTargetId); SI("GearTargetTier", GearTargetTier); SI("GearTargetCount", GearTargetCount);
                SI("GoalFarm", (int)GoalFarm);
                SB("AutoOrbs", AutoBuyOrbsEnabled); SI("OrbPriority", (int)OrbPriority); SB("OrbChestFocus", OrbChestDropFocus); SB("OrbClassFocus", OrbClassUnlockFocus); SF("OrbReserve", OrbGoldReserve);
                SB("AutoSkill", AutoSkillPointsEnabled); SB("SkillActives", AutoSkillIncludeActives); SB("SkillReset", AutoSkillAutoReset); SB("SkillEquip", AutoSkillEquipActives);
                SF("SkillRespecGain", AutoSkillRespecMinGainPercent); PlayerPrefs.SetString(Pre + "SkillClasses", BoolArrayToString(AutoSkillClassEnabled));
                SI("AdvSort", StageAdvisorSort); SI("AdvDanger", StageAdvisorMaxDanger); SB("AdvAutoFarm", StageAdvisorAutoFarm); SF("GapGoal", PowerGapGoalSeconds);
                SB("GodMode", GodMode); SB("ForceProc", ForceStatusProc); SB("Freeze", FreezeEnemies);
                SF("StatusDuration", StatusDurationMult); SF("Cooldown", CooldownMultiplier); SF("StatusDamage", StatusDamageBonusPct); SF("Chill", ChillSpeedMult);
                SB("Smart", SmartStatsEnabled); SI("SmartMode", SmartStatsMode); SF("SmartMax", SmartStatsMaxBoost); SB("SmartAll", SmartStatsAllParams);
                // One key per hero class, suffixed with the class's enum int; for example, class 3
                // is stored under "BrateBex_Class3".
                foreach (CreatureType c in EquipHeroClasses) PlayerPrefs.SetString(Pre + "Class" + (int)c, ClassConfigToString(GetClassConfig((int)c)));
                SaveAutoContentPrefs();
                // The flush is reached only when every write before it succeeded, because any
                // exception jumps straight to the catch.
                PlayerPrefs.Save();
            }
            catch (Exception e) { Debug.LogError("[BrateBex] SavePreferences error: " + e); }
        }

        /// <summary>
        /// Each getter falls back to its default when the key is missing (or, for floats, when it
        /// is unparsable) and then clamps, so stale or hand-edited prefs cannot push a setting out
        /// of range. Order matters where one bound depends on a value loaded just before it.
        /// </summary>
        public static void LoadPreferences()
        {
            try
            {
                // A stored interval of 10 loads as 3 and one of 0.01 loads as 0.05.
                AutoOpenBoxes = GB("AutoOpen", false); AutoOpenBatch = GB("AutoOpenBatch", false); AutoOpenInterval = Mathf.Clamp((float)GF("AutoOpenInterval", 0.5), 0.05f, 3f);
                AutoEquipBestItems = GB("AutoEquip", false); AutoEquipUseLocked = GB("AutoEquipLocked", false); AutoEquipMinGainPercent = Clamp(GF("AutoEquipMinGain", 0.5), 0, 5); GearStageFocus = GB("GearStageFocus", false);
                AutoEngraveEnabled = GB("AutoEngrave", false); AutoEnchantEnabled = GB("AutoEnchant", false); AutoGemEnabled = GB("AutoGem", false);
                CubeUseLockedGear = GB("CubeLocked", false); CubeUseNonCombatStats = GB("CubeNonCombat", false); CubeUpgradeLayers = GB("CubeUpgrade", false); CubeUpgradeRatio = Clamp(GF("CubeUpgradeRatio", 1.5), 1.1, 4);
                ForgeXpFarmEnabled = GB("ForgeFarm", false); ForgeFarmHoldSell = GB("ForgeHoldSell", true); ForgeFarmMaxGrade = GI("ForgeMaxGrade", 2, 0, 6); ForgeFarmBagPressurePct = GI("ForgePressure", 85, 50, 100);
                TowerXpFarmEnabled = GB("TowerFarm", false); TowerFarmUseExtract = GB("TowerExtract", false); TowerFarmMaxMatGrade = GI("TowerMaxGrade", 1, 0, 7); TowerFarmKeepPerMaterial = GI("TowerKeep", 0, 0, 99); TowerFarmGoldReserve = Math.Max(0, GF("TowerReserve", 0));
                // The max's lower bound is the min loaded just before it. With a stored min of 40
                // and max of 20, the max becomes 40, so the min never exceeds the max.
                AutoCombineEnabled = GB("AutoCombine", false); CombineMinLevel = GI("CombineMin", 1, 1, 100); CombineMaxLevel = GI("CombineMax", 100, CombineMinLevel, 100);
                AutoSellEnabled = GB("AutoSell", false); SellMinLevel = GI("SellMin", 1, 1, 100); SellMaxLevel = GI("SellMax", 100, SellMinLevel, 100);
                // GM writes into the existing arrays; rows or cells that the stored string does
                // not cover keep their current values.
                GM("GearCombineFilter", GearCombineFilter); GM("GearSellFilter", GearSellFilter);
                MaterialCombineEnabled = GB("MatCombine", false); MaterialSellEnabled = GB("MatSell", false); MaterialIncludeWarehouse = GB("MatWarehouse", false);
                MatTypeGem = GB("MatGem", true); MatTypeEngrave = GB("MatEngrave", true); MatTypeEnchant = GB("MatEnchant", true); MatTypeCraft = GB("MatCraft", true);
                GM("MatCombineFilter", MatCombineFilter); GM("MatSellFilter", MatSellFilter); MaterialSellKeepCount = GI("MatSellKeep", 10, 0, 50);
                // This clears the current rules before parsing, so a missing key leaves no rules
                // at all.
                MaterialRulesFromString(PlayerPrefs.GetString(Pre + "MatRules", ""));
                // The category's upper bound comes from the current CraftCategories length, so a
                // stored index past the end of the list is pulled back to the last category.
                AutoCraftEnabled = GB("AutoCraft", false); AutoCraftCategory = GI("CraftCategory", 0, 0, CraftCategories.Length - 1); AutoCraftGoldReserve = Math.Max(0, GF("CraftReserve", 0));
                // Values above ActBossRotation's int clamp to it, and negative ones clamp to 0
                // (None).
                CurrentFarmingMode = (FarmingMode)GI("FarmMode", 0, 0, (int)FarmingMode.ActBossRotation);
                // The type is read raw and checked on the next line, since an enum cast accepts
                // any int.
                MaterialFarmType = (ItemType)PlayerPrefs.GetInt(Pre + "MatFarmType", (int)ItemType.EngraveMaterial);
                // Types not listed in MaterialTypes fall back to EngraveMaterial.
                if (Array.IndexOf(MaterialTypes, MaterialFarmType) < 0) MaterialFarmType = ItemType.EngraveMaterial;
                MaterialFarmId = GI("MatFarmId", 0, 0, int.MaxValue); MaterialFarmTargetCount = GI("MatFarmCount", 0, 0, int.MaxValue);
                GearLevelFarmTarget = GI("GlvTarget", 1, 1, 100); GearLevelFarmGradeTier = GI("GlvTier", 0, 0, 8); GearLevelFarmStopAtCount = GI("GlvStop", 0, 0, 999);
                GearLevelFarmSlot = PlayerPrefs.GetString(Pre + "GlvSlot", ""); GearLevelFarmBossChests = GB("GlvBoss", false);
                SelectedPetId = GI("PetId", 0, 0, int.MaxValue); PetAutoBuy = GB("PetAutoBuy", false);
                // PickCostumeTarget treats 2 and up as one specific costume and 0 as cycling, so a
                // stored 1 is normalized to 0.
                SelectedCostumeNo = GI("CostumeNo", 0, 0, 16); if (SelectedCostumeNo == 1) SelectedCostumeNo = 0;
                CostumeFarmingClass = GI("CostumeClass", 0, 0, 5); CostumeClassSequential = GB("CostumeSeq", true); CostumeOrder = (CostumeFarmingOrder)GI("CostumeOrder", 0, 0, 1);
                GearTargetId = GI("GearTargetId", 0, 0, int.MaxValue); GearTargetTier = GI("GearTargetTier", 0, 0, 8); GearTargetCount = GI("GearTargetCount", 1, 1, 20);
                GoalFarm = (GoalFarmMode)GI("GoalFarm", 0, 0, (int)GoalFarmMode.Kills);
                AutoBuyOrbsEnabled = GB("AutoOrbs", false); OrbPriority = (OrbBranchPriority)GI("OrbPriority", 1, 0, (int)OrbBranchPriority.ChestBranch);
                OrbChestDropFocus = GB("OrbChestFocus", false); OrbClassUnlockFocus = GB("OrbClassFocus", false); OrbGoldReserve = Math.Max(0, GF("OrbReserve", 0));
                AutoSkillPointsEnabled = GB("AutoSkill", false); AutoSkillIncludeActives = GB("SkillActives", true); AutoSkillAutoReset = GB("SkillReset", false); AutoSkillEquipActives = GB("SkillEquip", true);
                // With no stored value, "111111" sets the first six class flags to true; entries
                // past the string's length keep their current values.
                AutoSkillRespecMinGainPercent = Clamp(GF("SkillRespecGain", 5), 0, 100); StringToBoolArray(PlayerPrefs.GetString(Pre + "SkillClasses", "111111"), AutoSkillClassEnabled);
                StageAdvisorSort = GI("AdvSort", 0, 0, 2); StageAdvisorMaxDanger = GI("AdvDanger", 1, 0, 2); StageAdvisorAutoFarm = GB("AdvAutoFarm", false); PowerGapGoalSeconds = Clamp(GF("GapGoal", 30), 5, 600);
                GodMode = GB("GodMode", false); ForceStatusProc = GB("ForceProc", false); FreezeEnemies = GB("Freeze", false);
                // The cooldown multiplier is held to 0.05–1, so it can only shorten cooldowns,
                // never lengthen them.
                StatusDurationMult = (float)Clamp(GF("StatusDuration", 1), 0, 10); CooldownMultiplier = (float)Clamp(GF("Cooldown", 1), 0.05, 1);
                // The defaults come from the BattleUnit status constants. The chill default is one
                // minus the slow fraction, which turns a slow amount into a speed multiplier.
                StatusDamageBonusPct = Clamp(GF("StatusDamage", BattleUnit.STATUS_DMG_TAKEN_PCT), 0, 1000); ChillSpeedMult = (float)Clamp(GF("Chill", 1f - BattleUnit.STATUS_CHILL_SLOW), 0, 1);
                SmartStatsEnabled = GB("Smart", false); SmartStatsMode = GI("SmartMode", 1, 0, 2); SmartStatsMaxBoost = Clamp(GF("SmartMax", 10), 1, 1000); SmartStatsAllParams = GB("SmartAll", false);
                // An empty or missing class string leaves that class's config unchanged (see
                // ClassConfigFromString).
                foreach (CreatureType c in EquipHeroClasses) ClassConfigFromString(PlayerPrefs.GetString(Pre + "Class" + (int)c, ""), GetClassConfig((int)c));
                LoadAutoContentPrefs();
            }
            catch (Exception e) { Debug.LogError("[BrateBex] LoadPreferences error: " + e); }
        }

        /// <summary>One '1'/'0' digit per entry, e.g. "11011".</summary>
        public static string BoolArrayToString(bool[] a)
        {
            // A null array yields an empty string rather than throwing.
            StringBuilder sb = new StringBuilder(a != null ? a.Length : 0);
            if (a != null) foreach (bool b in a) sb.Append(b ? '1' : '0');
            return sb.ToString();
        }

        /// <summary>Fills target from a digit string; entries the string does not cover keep their value.</summary>
        public static void StringToBoolArray(string s, bool[] target)
        {
            if (s == null || target == null) return;
            // Any character other than '1' reads as false; for example, "1x1" gives true, false,
            // true.
            for (int i = 0; i < target.Length && i < s.Length; i++) target[i] = s[i] == '1';
        }

        private static void SB(string k, bool v) { PlayerPrefs.SetInt(Pre + k, v ? 1 : 0); }
        private static void SI(string k, int v) { PlayerPrefs.SetInt(Pre + k, v); }
        /// <summary>
        /// The "R" format with the invariant culture gives a string that parses back to the same
        /// double and always uses '.' as the decimal separator.
        /// </summary>
        private static void SF(string k, double v) { PlayerPrefs.SetString(Pre + k, v.ToString("R", CultureInfo.InvariantCulture)); }
        /// <summary>
        /// Each row becomes a digit string and rows are joined with ';'; for example, {true,false}
        /// and {false} become "10;0".
        /// </summary>
        private static void SM(string k, bool[][] m) { string[] rows = new string[m.Length]; for (int r = 0; r < m.Length; r++) rows[r] = BoolArrayToString(m[r]); PlayerPrefs.SetString(Pre + k, string.Join(";", rows)); }
        private static bool GB(string k, bool d) { return PlayerPrefs.GetInt(Pre + k, d ? 1 : 0) == 1; }
        /// <summary>
        /// The stored or default value is clamped to [min, max] on every read.
        /// </summary>
        private static int GI(string k, int d, int min, int max) { return Mathf.Clamp(PlayerPrefs.GetInt(Pre + k, d), min, max); }
        private static double GF(string k, double d)
        {
            double v;
            // Empty or malformed text, NaN and infinities all return the default d.
            return double.TryParse(PlayerPrefs.GetString(Pre + k, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out v) && !double.IsNaN(v) && !double.IsInfinity(v) ? v : d;
        }
        private static void GM(string k, bool[][] m)
        {
            // A missing key gives "", which splits into one empty row; StringToBoolArray then
            // changes nothing, so the matrix keeps its current values.
            string[] rows = PlayerPrefs.GetString(Pre + k, "").Split(';');
            for (int r = 0; r < m.Length && r < rows.Length; r++) StringToBoolArray(rows[r], m[r]);
        }
        /// <summary>
        /// An inclusive clamp on doubles, used where Mathf.Clamp's float version would lose
        /// precision.
        /// </summary>
        private static double Clamp(double v, double min, double max) { return v < min ? min : (v > max ? max : v); }

        // "multiplier:multiplier:knob0:knob1:..." in invariant culture.
        private static string ClassConfigToString(ClassStatConfig c)
        {
            StringBuilder sb = new StringBuilder();
            // For a damage multiplier of 1.5, HP multiplier of 2 and knobs {0.25, 3}, the output
            // is "1.5:2:0.25:3".
            sb.Append(c.DamageMultiplier.ToString("R", CultureInfo.InvariantCulture)).Append(':').Append(c.HpMultiplier.ToString("R", CultureInfo.InvariantCulture));
            foreach (double v in c.Knobs) sb.Append(':').Append(v.ToString("R", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        private static void ClassConfigFromString(string s, ClassStatConfig c)
        {
            if (string.IsNullOrEmpty(s)) return;
            string[] p = s.Split(':');
            double v;
            // Fields beyond the two multipliers plus the knob count are ignored, and knobs without
            // a field keep their current values.
            for (int i = 0; i < p.Length && i < 2 + c.Knobs.Length; i++)
            {
                // An unparsable or non-finite field is skipped on its own, so one bad field does
                // not discard the rest.
                if (!double.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v) || double.IsNaN(v) || double.IsInfinity(v)) continue;
                // The two multipliers are floored at 0.01; knob values are taken as parsed,
                // without a range.
                if (i == 0) c.DamageMultiplier = Math.Max(0.01, v);
                else if (i == 1) c.HpMultiplier = Math.Max(0.01, v);
                else c.Knobs[i - 2] = v;
            }
        }

        // "type:id:rule;..." in invariant culture.
        private static string MaterialRulesToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (var kv in MaterialRules)
            {
                if (kv.Value == MaterialRule.None) continue;
                if (sb.Length > 0) sb.Append(';');
                // The key's high 32 bits are written as the type and its low 32 bits as the id. A
                // key of (3 << 32) | 42 with rule 2 becomes "3:42:2".
                sb.Append((kv.Key >> 32).ToString(CultureInfo.InvariantCulture)).Append(':').Append((kv.Key & 0xFFFFFFFFL).ToString(CultureInfo.InvariantCulture)).Append(':').Append((int)kv.Value);
            }
            return sb.ToString();
        }

        private static void MaterialRulesFromString(string s)
        {
            // Clearing first means the loaded string fully replaces the rules instead of merging
            // with them.
            MaterialRules.Clear();
            if (string.IsNullOrEmpty(s)) return;
            foreach (string e in s.Split(';'))
            {
                string[] p = e.Split(':');
                int t, id, r;
                // Entries without exactly three fields, with a non-integer field, or with a rule
                // outside 1..AlwaysSell are dropped. A repeated type:id pair keeps the last rule.
                if (p.Length == 3 && int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out t)
                    && int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out id)
                    && int.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out r) && r > 0 && r <= (int)MaterialRule.AlwaysSell)
                    MaterialRules[CubeMatKey((ItemType)t, id)] = (MaterialRule)r;
            }
        }
    }
}
