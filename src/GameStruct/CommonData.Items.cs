/*
 * Loads the item-related XML tables into dictionaries and lists on CommonData and answers lookups
 * over them. InitItems must create the collections before any Read or Get call. Each Read method
 * returns the table's version from ReadVersion; with versionOnly it returns right away and leaves
 * the loaded data as it was, otherwise it replaces that table's previous contents. Opening a box
 * goes from CalcRandombox into the recursive openBox, which swaps nested box ids by difficulty in
 * resolveBoxId and draws with UnityEngine.Random through pickColumn and rollInt. Gear stats are
 * combined per ability by GetGearEffectiveStats, with scales taken from server rules through
 * GetRuleServer.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace GameStruct
{
    // Item tables: grocery, random_box, random_reward, gear, gear_grade_profile, gem, awaken_material,
    // enchant_affix, gear_option, shop, bonus_game_reward, help, system_chat.
    public partial class CommonData
    {
        /// <summary>
        /// Keyed by row Id; a later row with the same Id replaces the earlier one.
        /// </summary>
        public Dictionary<int, GroceryData> groceryData;
        /// <summary>
        /// Alias lookup filled from the same rows as groceryData; when two rows share an alias, the
        /// first one read keeps it.
        /// </summary>
        private Dictionary<string, GroceryData> groceryByAlias;
        public Dictionary<int, RandomBoxData> randomBoxData;
        /// <summary>
        /// Reward rows grouped by their Group value, in the order they were read; openBox weighs
        /// each group as the columns of a box.
        /// </summary>
        public Dictionary<int, List<RandomRewardData>> randomRewardData;
        public Dictionary<int, GearItemData> gearData;
        /// <summary>
        /// Searched in table order by GetGearGradeProfile, so row order decides which fallback row
        /// wins.
        /// </summary>
        private List<GearGradeProfileData> gearGradeProfileData;
        public Dictionary<int, GemData> gemData;
        public Dictionary<int, AwakenMaterialData> awakenMaterialData;
        /// <summary>
        /// Filled from the awaken_material table too, from the rows that carry a Stat element.
        /// </summary>
        private List<AwakenStatRangeData> awakenStatRangeData;
        private List<EnchantAffixData> enchantAffixData;
        private List<GearOptionData> gearOptionData;
        private List<ShopData> shopData;
        private List<BonusGameRewardData> bonusGameRewardData;
        private List<HelpData> helpData;
        private List<SystemChatData> systemChatData;

        /// <summary>
        /// Creates every collection of this file empty; the Read and Get methods here use these
        /// fields without null checks, so this has to run first.
        /// </summary>
        private void InitItems()
        {
            groceryData = new Dictionary<int, GroceryData>();
            groceryByAlias = new Dictionary<string, GroceryData>();
            randomBoxData = new Dictionary<int, RandomBoxData>();
            randomRewardData = new Dictionary<int, List<RandomRewardData>>();
            gearData = new Dictionary<int, GearItemData>();
            gearGradeProfileData = new List<GearGradeProfileData>();
            gemData = new Dictionary<int, GemData>();
            awakenMaterialData = new Dictionary<int, AwakenMaterialData>();
            awakenStatRangeData = new List<AwakenStatRangeData>();
            enchantAffixData = new List<EnchantAffixData>();
            gearOptionData = new List<GearOptionData>();
            shopData = new List<ShopData>();
            bonusGameRewardData = new List<BonusGameRewardData>();
            helpData = new List<HelpData>();
            systemChatData = new List<SystemChatData>();
        }

        // ------------------------------------------------------------ grocery

        private class GroceryRow : GroceryData
        {
            /// <summary>
            /// Stays -1 unless the row sets a craft grade, and ReadGrocery registers a material
            /// only when the value is 0 or more.
            /// </summary>
            public int CraftGrade = -1;
        }

        /// <summary>
        /// Grocery id to craft grade, filled by ReadGrocery for rows with a grade of 0 or more;
        /// having a key here is what makes an id a craft material.
        /// </summary>
        private readonly Dictionary<int, int> craftGradeById = new Dictionary<int, int>();

        public int ReadGrocery(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            groceryData.Clear();
            groceryByAlias.Clear();
            // Cleared along with the two grocery maps so that grades from an earlier load can't
            // outlive their rows.
            craftGradeById.Clear();
            // Rows are read as GroceryRow so the extra CraftGrade field is filled, then stored as
            // plain GroceryData.
            foreach (GroceryRow row in ReadRows<GroceryRow>(doc))
            {
                groceryData[row.Id] = row;
                // Rows with an empty alias are left out of the alias map, and ContainsKey keeps
                // the first row for a repeated alias instead of throwing on Add.
                if (row.NameAlias.Length > 0 && !groceryByAlias.ContainsKey(row.NameAlias))
                    groceryByAlias.Add(row.NameAlias, row);
                if (row.CraftGrade >= 0)
                    craftGradeById[row.Id] = row.CraftGrade;
            }
            return version;
        }

        public GroceryData GetGroceryData(int id)
        {
            GroceryData data;
            return groceryData.TryGetValue(id, out data) ? data : null;
        }

        public GroceryData GetGroceryData(string alias)
        {
            GroceryData data;
            // A null alias returns null here rather than reaching TryGetValue, which would throw
            // on a null key.
            return alias != null && groceryByAlias.TryGetValue(alias, out data) ? data : null;
        }

        /// <summary>An act boss entry ticket (alias ITEM_BOSS_SOUL_STONE_n).</summary>
        public bool IsSoulStoneGroceryId(int id)
        {
            GroceryData data = GetGroceryData(id);
            // Ordinal prefix test on the stored alias; an id with no grocery row is not a soul
            // stone.
            return data != null && data.NameAlias.StartsWith("ITEM_BOSS_SOUL_STONE_", StringComparison.Ordinal);
        }

        /// <summary>A crafting ore or special material (grocery rows with a CraftGrade).</summary>
        public bool IsCraftMaterialGroceryId(int id)
        {
            return craftGradeById.ContainsKey(id);
        }

        /// <summary>The base (lowest) craft material id of a grade 0..7; 0 when the grade has none.</summary>
        public int CraftMaterialIdByGrade(int grade)
        {
            // 0 doubles as "nothing found yet", so the first match is always taken and later ones
            // only when their id is smaller. Example: grade 2 held by ids 305 and 301 gives 301.
            int best = 0;
            foreach (KeyValuePair<int, int> pair in craftGradeById)
            {
                if (pair.Value == grade && (best == 0 || pair.Key < best))
                    best = pair.Key;
            }
            return best;
        }

        public long GetCoinChestSellPrice()
        {
            return (long)GetRuleServer("COIN_CHEST_SELL_PRICE");
        }

        public long GetActBossTicketSellPrice(int id)
        {
            GroceryData data = GetGroceryData(id);
            // Unknown ids sell for 0.
            return data != null ? data.SellPrice : 0;
        }

        /// <summary>Act boss tickets given for the first clear of an act's last region.</summary>
        public int FirstClearActBossTicketCount
        {
            get { return (int)GetRuleServer("FIRST_CLEAR_ACT_BOSS_TICKET_COUNT"); }
        }

        // ------------------------------------------------------------ random_box / random_reward

        public int ReadRandomBox(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            randomBoxData.Clear();
            foreach (RandomBoxData row in ReadRows<RandomBoxData>(doc))
            {
                // When the table gives no positive total, it is taken as the sum of GradeProbs;
                // for example 50, 30 and 20 give 100, the range the Pick draw in openBox rolls
                // over.
                if (row.TotalGradeProb <= 0)
                {
                    foreach (int prob in row.GradeProbs)
                        row.TotalGradeProb += prob;
                }
                randomBoxData[row.Id] = row;
            }
            return version;
        }

        public int ReadRandomReward(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            randomRewardData.Clear();
            foreach (RandomRewardData row in ReadRows<RandomRewardData>(doc))
            {
                List<RandomRewardData> group;
                // The first row of a group creates its list; later rows append, so the columns
                // keep their table order.
                if (!randomRewardData.TryGetValue(row.Group, out group))
                {
                    group = new List<RandomRewardData>();
                    randomRewardData.Add(row.Group, group);
                }
                group.Add(row);
            }
            return version;
        }

        public RandomBoxData GetRandomBoxData(int id)
        {
            RandomBoxData data;
            return randomBoxData.TryGetValue(id, out data) ? data : null;
        }

        /// <summary>The reward columns of a box (or of a reward group when no box has that id); never null.</summary>
        public List<RandomRewardData> GetRandomRewardDatas(int id)
        {
            RandomBoxData box = GetRandomBoxData(id);
            int group = box != null ? box.RandomRewardGroup : id;
            List<RandomRewardData> rows;
            // The stored list is copied so callers can change the result without touching the
            // loaded table; an unknown id gives an empty list.
            return randomRewardData.TryGetValue(group, out rows) ? new List<RandomRewardData>(rows) : new List<RandomRewardData>();
        }

        // Box id conventions: act boxes 11000 + act*10 + 1 (normal) / + 3 (boss), awaken boxes 50051..50054 (act 1..4),
        // scroll, craft and awaken-pool boxes 52000 / 53000 / 60000 + difficulty, gear boxes 70000 + actIndex*10 + elev.
        private const int AWAKEN_ACT_BOX_BASE = 50051;
        /// <summary>
        /// Scroll boxes are 52001..52005, one per difficulty after clamping.
        /// </summary>
        private const int SCROLL_BOX_BASE = 52000;
        private const int CRAFT_BOX_BASE = 53000;
        private const int AWAKEN_POOL_BOX_BASE = 60000;
        /// <summary>
        /// Upper bound of ClampDifficulty and of the scroll and craft box id ranges.
        /// </summary>
        private const int MAX_DIFFICULTY = 5;

        private static int ClampDifficulty(int difficulty)
        {
            // Pins difficulty to 1..5: 0 or less gives 1, 9 gives 5.
            return difficulty < 1 ? 1 : (difficulty > MAX_DIFFICULTY ? MAX_DIFFICULTY : difficulty);
        }

        public static bool IsActNormalBoxId(int id)
        {
            // Example: 11021 leaves 21, which ends in 1 and gives act 2, so it is a normal act
            // box; 11023 (boss) and 11051 (act 5) fail.
            int rest = id - 11000;
            return rest > 0 && rest % 10 == 1 && rest / 10 >= 1 && rest / 10 <= 4;
        }

        public bool IsAwakenBoxId(int id)
        {
            // True for 50051..50054 only.
            return id >= AWAKEN_ACT_BOX_BASE && id < AWAKEN_ACT_BOX_BASE + 4;
        }

        public bool IsScrollBoxId(int id)
        {
            // The base itself is excluded: 52000 is not a scroll box, 52001..52005 are.
            return id > SCROLL_BOX_BASE && id <= SCROLL_BOX_BASE + MAX_DIFFICULTY;
        }

        public bool IsCraftBoxId(int id)
        {
            return id > CRAFT_BOX_BASE && id <= CRAFT_BOX_BASE + MAX_DIFFICULTY;
        }

        public int ScrollBoxIdByDifficulty(int difficulty)
        {
            // Example: difficulty 7 clamps to 5 and gives 52005.
            return SCROLL_BOX_BASE + ClampDifficulty(difficulty);
        }

        public int CraftBoxIdByDifficulty(int difficulty)
        {
            return CRAFT_BOX_BASE + ClampDifficulty(difficulty);
        }

        public int AwakenBoxIdByDifficultyPool(int difficulty)
        {
            return AWAKEN_POOL_BOX_BASE + ClampDifficulty(difficulty);
        }

        /// <summary>Whether an act's awaken box may drop at a difficulty (rule AWAKEN_ACT_MIN_DIFFICULTY_{act}, 0 = always).</summary>
        public bool IsAwakenActAllowed(int difficulty, int act)
        {
            // The rule name carries the act number, for example AWAKEN_ACT_MIN_DIFFICULTY_3.
            return difficulty >= (int)GetRuleServer("AWAKEN_ACT_MIN_DIFFICULTY_" + act);
        }

        /// <summary>Opens a box once at difficulty 1 and adds what it gives to rewards.</summary>
        public void CalcRandombox(int boxId, ref List<RandomRewardData> rewards)
        {
            // Stage level 0 makes the gear draw in openBox use level 1.
            CalcRandombox(boxId, ref rewards, 1, 0);
        }

        /// <summary>
        /// Opens a box once and adds what it gives to rewards. A box with a reward group picks one column by weight
        /// (Prob); a column naming a box opens that box ValueMin..ValueMax times (scroll, craft and awaken boxes
        /// are swapped for the difficulty's variant). A Pick box without a group draws one gear: grade tier by
        /// GradeProbs, gear among those with NativeLevel up to the stage level.
        /// </summary>
        public void CalcRandombox(int boxId, ref List<RandomRewardData> rewards, int difficulty, int stageLevel)
        {
            // A null list is replaced with a new one, which the caller gets back through ref.
            if (rewards == null)
                rewards = new List<RandomRewardData>();
            // Parent 0 marks the top-level box, which resolveBoxId opens as given without swapping
            // it for a difficulty variant.
            openBox(boxId, 0, rewards, difficulty, stageLevel, 0);
        }

        private void openBox(int boxId, int parentBoxId, List<RandomRewardData> rewards, int difficulty, int stageLevel, int depth)
        {
            // The id is resolved before the lookup, so a nested scroll, craft or awaken box opens
            // its difficulty variant; unknown ids add nothing.
            RandomBoxData box = GetRandomBoxData(resolveBoxId(boxId, parentBoxId, difficulty));
            // Depth starts at 0 and grows by one per nested box, so at most seven levels are
            // opened and box chains that point back at each other stop.
            if (box == null || depth > 6)
                return;

            List<RandomRewardData> columns;
            // An empty or missing group falls through to the Pick gear draw below.
            if (box.RandomRewardGroup > 0 && randomRewardData.TryGetValue(box.RandomRewardGroup, out columns) && columns.Count > 0)
            {
                RandomRewardData column = pickColumn(columns);
                if (isBoxReward(column.RewardType))
                {
                    // A box column gives a repeat count instead of an item; each repeat opens the
                    // named box again with this box as parent, adding to the same list.
                    int repeats = rollInt(column.ValueMin, column.ValueMax);
                    for (int i = 0; i < repeats; i++)
                        openBox(column.Id, box.Id, rewards, difficulty, stageLevel, depth + 1);
                }
                else
                {
                    // The table row itself is added, not a copy, so callers should treat entries
                    // as read-only table data.
                    rewards.Add(column);
                }
                // A box that has a usable reward group never reaches the gear draw.
                return;
            }

            if (box.DrawType == DrawType.Pick && box.TotalGradeProb > 0)
            {
                int tier = 1;
                // Unity's integer Range excludes its upper bound, so roll is 0..TotalGradeProb-1.
                int roll = UnityEngine.Random.Range(0, box.TotalGradeProb);
                // Walks the weights, stepping down to the next tier for each one the roll passes.
                // Example: GradeProbs 50, 30, 20 with roll 65 passes 50 (leaving 15) and stops at
                // 30, giving tier 2.
                foreach (int prob in box.GradeProbs)
                {
                    if (roll < prob)
                        break;
                    roll -= prob;
                    tier++;
                }
                var candidates = new List<GearItemData>();
                foreach (GearItemData gear in gearData.Values)
                {
                    // The tier is not used to filter gear; every gear row with NativeLevel up to
                    // the stage level (at least 1) is a candidate, with equal chance.
                    if (gear.NativeLevel <= Math.Max(1, stageLevel))
                        candidates.Add(gear);
                }
                // When no gear is low enough, the box adds nothing.
                if (candidates.Count == 0)
                    return;
                GearItemData picked = candidates[UnityEngine.Random.Range(0, candidates.Count)];
                // The drawn tier goes out in GradeTier; the count is fixed at 1.
                rewards.Add(new RandomRewardData { Id = picked.Id, RewardType = ItemType.GEAR, ValueMin = 1, ValueMax = 1, Prob = 1, GradeTier = tier });
            }
        }

        private int resolveBoxId(int boxId, int parentBoxId, int difficulty)
        {
            if (parentBoxId == 0)
                return boxId;
            // Nested scroll and craft boxes become the variant for the clamped difficulty,
            // whichever variant the table named.
            if (IsScrollBoxId(boxId))
                return ScrollBoxIdByDifficulty(difficulty);
            if (IsCraftBoxId(boxId))
                return CraftBoxIdByDifficulty(difficulty);
            if (IsAwakenBoxId(boxId))
            {
                // An awaken box reached from anything other than a normal act box becomes the
                // difficulty's pool box.
                if (!IsActNormalBoxId(parentBoxId))
                    return AwakenBoxIdByDifficultyPool(difficulty);
                // The act comes from the box's offset, for example 50053 is act 3; when the
                // difficulty is below that act's minimum, the pool box for difficulty 1 (60001) is
                // opened instead.
                if (!IsAwakenActAllowed(difficulty, boxId - AWAKEN_ACT_BOX_BASE + 1))
                    return AWAKEN_POOL_BOX_BASE + 1;
            }
            return boxId;
        }

        private static bool isBoxReward(ItemType type)
        {
            // The three item types whose column Id names another box to open rather than an item
            // to give.
            return type == ItemType.BOX || type == ItemType.RANDOM_BOX || type == ItemType.RANDOM_REWARD_BOX;
        }

        /// <summary>One column by weight; the first when no weight is positive.</summary>
        private static RandomRewardData pickColumn(List<RandomRewardData> columns)
        {
            // Negative weights count as 0, and the total is a long so that many large weights
            // can't overflow an int.
            long total = 0;
            foreach (RandomRewardData column in columns)
                total += Math.Max(0, column.Prob);
            if (total <= 0)
                return columns[0];
            // Unity's Random.value can reach 1, making roll equal to the total; then no column
            // matches in the loop and the last one is returned. Example: weights 10, 30, 60 with
            // value 0.35 give roll 35, which passes 10 and lands in the 30.
            double roll = UnityEngine.Random.value * total;
            foreach (RandomRewardData column in columns)
            {
                long prob = Math.Max(0, column.Prob);
                if (roll < prob)
                    return column;
                roll -= prob;
            }
            return columns[columns.Count - 1];
        }

        private static int rollInt(double min, double max)
        {
            // Values are truncated toward zero, and a max below min is raised to min. Example: min
            // 2.7 and max 1 give 2 both ways, so exactly 2.
            int low = (int)Math.Max(0, min);
            int high = (int)Math.Max(low, max);
            // The integer Range excludes its upper bound, hence the +1 to make max reachable.
            return UnityEngine.Random.Range(low, high + 1);
        }

        // ------------------------------------------------------------ gear

        private static readonly string[] gradeNames = { "GRADE1", "GRADE2", "GRADE3", "GRADE4", "GRADE5", "GRADE6", "GRADE7", "GRADE8" };

        public int ReadGear(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            gearData.Clear();
            foreach (GearItemData row in ReadRows<GearItemData>(doc))
                gearData[row.Id] = row;
            return version;
        }

        public GearItemData GetGearData(int id)
        {
            GearItemData data;
            return gearData.TryGetValue(id, out data) ? data : null;
        }

        /// <summary>"Weapon", "Armor" or "Accessory" for a slot; "" for an unknown slot.</summary>
        public string GetGearStatGroup(string slotType)
        {
            switch (slotType)
            {
                case "WEAPON": case "SUB_WEAPON": return "Weapon";
                case "HELMET": case "GLOVES": case "ARMOR": case "PANTS": case "BELT": case "SHOES": return "Armor";
                case "RING": case "NECKLACE": case "EARRING": case "BRACELET": return "Accessory";
                default: return "";
            }
        }

        /// <summary>The value scale of a gear level: 1 + (level - 1) * GEAR_LEVEL_COEF_STEP.</summary>
        public double GetGearLevelCoef(int level)
        {
            // Levels of 1 or less give 1. Example: level 5 with a step of 0.1 gives 1.4.
            return 1.0 + Math.Max(0, level - 1) * GetRuleServer("GEAR_LEVEL_COEF_STEP");
        }

        /// <summary>A gear stat token (gear, options, layers) as its ability: the tooltip's ATK and DEF are the gear's attack
        /// and defence (AbilityType.ATK is the hero's strength); other tokens are AbilityType names, any case; NONE when unknown.</summary>
        public static AbilityType GetGearStatAbility(string stat)
        {
            // Only the exact upper-case tokens are remapped; any other spelling goes through the
            // case-insensitive enum parse.
            if (stat == "ATK") return AbilityType.Attack;
            if (stat == "DEF") return AbilityType.Defence;
            AbilityType ability;
            if (!string.IsNullOrEmpty(stat) && Enum.TryParse(stat.Trim(), true, out ability))
                return ability;
            return AbilityType.NONE;
        }

        /// <summary>The enhancement scale of a gear instance: 1 + step * GEAR_ENHANCE_STEP_PCT / 100.</summary>
        private double gearEnhanceScale(GearInstanceProperty gear)
        {
            // A null gear counts as step 0, scale 1. Example: step 3 with 5 percent per step gives
            // 1.15.
            return 1.0 + (gear != null ? gear.EnhancementStep : 0) * GetRuleServer("GEAR_ENHANCE_STEP_PCT") * 0.01;
        }

        public double GetGearEffectiveBaseStatValue(GearInstanceProperty gear, double value)
        {
            return value * gearEnhanceScale(gear);
        }

        public double GetGearEffectiveOptionStatValue(GearInstanceProperty gear, string token, double value)
        {
            // The token does not change the result; options and enchants scale by the same
            // enhancement factor as the base stat.
            return value * gearEnhanceScale(gear);
        }

        /// <summary>Every stat a gear instance gives: base stat, options, enchants, sockets and engravings.</summary>
        public IEnumerable<KeyValuePair<AbilityType, double>> GetGearEffectiveStats(GearInstanceProperty gear)
        {
            // Returned as the result, so a caller gets one summed entry per ability; a null gear
            // gives an empty set.
            var stats = new Dictionary<AbilityType, double>();
            if (gear == null)
                return stats;
            addStat(stats, gear.BaseStat, GetGearEffectiveBaseStatValue(gear, gear.BaseStatValue));
            if (gear.Options != null)
            {
                foreach (GearOptionProperty option in gear.Options)
                    addStat(stats, option.Stat, GetGearEffectiveOptionStatValue(gear, option.Stat, option.Value));
            }
            if (gear.Enchants != null)
            {
                foreach (GearOptionProperty enchant in gear.Enchants)
                    addStat(stats, enchant.Stat, GetGearEffectiveOptionStatValue(gear, enchant.Stat, enchant.Value));
            }
            // Socket and awaken values are added as stored, without the enhancement scale applied
            // above.
            if (gear.Sockets != null)
            {
                foreach (GearSocketProperty socket in gear.Sockets)
                    addStat(stats, socket.Stat, socket.Value);
            }
            if (gear.Awakens != null)
            {
                foreach (GearAwakenProperty awaken in gear.Awakens)
                {
                    addStat(stats, awaken.Stat1, awaken.Value1);
                    addStat(stats, awaken.Stat2, awaken.Value2);
                }
            }
            return stats;
        }

        private static void addStat(Dictionary<AbilityType, double> stats, string stat, double value)
        {
            AbilityType ability = GetGearStatAbility(stat);
            // Unknown tokens and zero values are dropped, so no ability appears with a 0 total
            // unless values cancel out.
            if (ability == AbilityType.NONE || value == 0)
                return;
            double sum;
            // A missing key leaves sum at 0, which starts the running total.
            stats.TryGetValue(ability, out sum);
            stats[ability] = sum + value;
        }

        // ------------------------------------------------------------ gear_grade_profile

        public int ReadGearGradeProfile(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            // The parsed list replaces the old one; the same holds for every table here read into
            // a list.
            gearGradeProfileData = ReadRows<GearGradeProfileData>(doc);
            return version;
        }

        /// <summary>The profile of a slot, class and grade tier (1..8); a row with an empty slot or class matches any.</summary>
        public GearGradeProfileData GetGearGradeProfile(string slotType, string creatureType, int gradeTier)
        {
            GearGradeProfileData fallback = null;
            foreach (GearGradeProfileData row in gearGradeProfileData)
            {
                if (row.GradeTier != gradeTier)
                    continue;
                bool slot = row.SlotType == slotType;
                // A null class is treated as empty, so it matches rows with an empty class
                // exactly.
                bool klass = row.CreatureType == (creatureType ?? "");
                if (slot && klass)
                    return row;
                // Among rows of the right tier, the first one whose slot and class each match or
                // are empty is kept as fallback, and an exact match found later still wins.
                if ((slot || row.SlotType.Length == 0) && (klass || row.CreatureType.Length == 0) && fallback == null)
                    fallback = row;
            }
            return fallback;
        }

        /// <summary>The 0-based index of a grade name (GRADE1..GRADE8 or 1..8); -1 when unknown.</summary>
        public int GetGearGradeIndex(string grade)
        {
            if (string.IsNullOrEmpty(grade))
                return -1;
            for (int i = 0; i < gradeNames.Length; i++)
            {
                // Names match in any case, so grade3 gives 2.
                if (string.Equals(gradeNames[i], grade, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            int number;
            // A bare number is 1-based: 3 gives 2, and 0 or 9 give -1.
            if (int.TryParse(grade, out number) && number >= 1 && number <= gradeNames.Length)
                return number - 1;
            return -1;
        }

        public string GradeIndexToString(int index)
        {
            // Reverse of GetGearGradeIndex for indices 0..7; anything else gives an empty string.
            return index >= 0 && index < gradeNames.Length ? gradeNames[index] : "";
        }

        // ------------------------------------------------------------ gem

        public int ReadGem(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            gemData.Clear();
            foreach (GemData row in ReadRows<GemData>(doc))
                gemData[row.Id] = row;
            return version;
        }

        public GemData GetGemData(int id)
        {
            GemData data;
            return gemData.TryGetValue(id, out data) ? data : null;
        }

        /// <summary>The gem's tier for a gear group; 0 when it has no stat for that group.</summary>
        public int GetGemTierForGroup(GemData gem, string group)
        {
            if (gem == null)
                return 0;
            // The group names are those returned by GetGearStatGroup; any other group gives 0.
            string stat = group == "Weapon" ? gem.WeaponStat : group == "Armor" ? gem.ArmorStat : group == "Accessory" ? gem.AccessoryStat : "";
            return string.IsNullOrEmpty(stat) ? 0 : gem.Tier;
        }

        // ------------------------------------------------------------ awaken_material

        public int ReadAwakenMaterial(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            awakenMaterialData.Clear();
            awakenStatRangeData.Clear();
            // Walks the raw root/item nodes rather than using ReadRows because one table holds two
            // kinds of rows.
            foreach (XmlNode item in doc.SelectNodes("root/item"))
            {
                // Rows with a Stat element are stat ranges; the others are materials.
                if (item.SelectSingleNode("Stat") != null)
                {
                    awakenStatRangeData.Add((AwakenStatRangeData)ReadObject(typeof(AwakenStatRangeData), item));
                }
                else
                {
                    var row = (AwakenMaterialData)ReadObject(typeof(AwakenMaterialData), item);
                    // Material rows are keyed by Id, a later duplicate replacing the earlier one.
                    awakenMaterialData[row.Id] = row;
                }
            }
            return version;
        }

        public AwakenMaterialData GetAwakenMaterialData(int id)
        {
            AwakenMaterialData data;
            return awakenMaterialData.TryGetValue(id, out data) ? data : null;
        }

        /// <summary>The material's tier for a gear group; 0 when it has no stat for that group.</summary>
        public int GetAwakenTierForGroup(AwakenMaterialData material, string group)
        {
            if (material == null)
                return 0;
            string stat = group == "Weapon" ? material.WeaponStat1 : group == "Armor" ? material.ArmorStat1 : group == "Accessory" ? material.AccessoryStat1 : "";
            // A positive Tier wins; otherwise the tier comes from the grade name, so GRADE4 gives
            // 4 and an unknown grade gives -1 + 1 = 0.
            return string.IsNullOrEmpty(stat) ? 0 : (material.Tier > 0 ? material.Tier : GetGearGradeIndex(material.Grade) + 1);
        }

        public bool GetAwakenStatRange(int tier, string stat, out double min, out double max)
        {
            foreach (AwakenStatRangeData row in awakenStatRangeData)
            {
                // The first row in table order with that tier and stat name (any case) decides; no
                // match returns false with both bounds 0.
                if (row.Tier == tier && string.Equals(row.Stat, stat, StringComparison.OrdinalIgnoreCase))
                {
                    min = row.Min;
                    max = row.Max;
                    return true;
                }
            }
            min = 0;
            max = 0;
            return false;
        }

        // ------------------------------------------------------------ enchant_affix and scrolls

        public int ReadEnchantAffix(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            enchantAffixData = ReadRows<EnchantAffixData>(doc);
            return version;
        }

        /// <summary>The affix an enchant entry carries (matched by stat); null when none.</summary>
        public EnchantAffixData GetEnchantAffixForEntry(GearOptionProperty entry)
        {
            if (entry == null)
                return null;
            foreach (EnchantAffixData row in enchantAffixData)
            {
                // Only the stat is compared, so with several rows for one stat the first in table
                // order is returned, whatever its kind or group.
                if (string.Equals(row.StatType, entry.Stat, StringComparison.OrdinalIgnoreCase))
                    return row;
            }
            return null;
        }

        /// <summary>The PREFIX or SUFFIX affixes of a gear group (any case); never null.</summary>
        public List<EnchantAffixData> GetEnchantAffixesByKind(string kind, string group)
        {
            var list = new List<EnchantAffixData>();
            foreach (EnchantAffixData row in enchantAffixData)
            {
                // A null or empty group matches every group.
                if (string.Equals(row.Kind, kind, StringComparison.OrdinalIgnoreCase)
                    && (string.IsNullOrEmpty(group) || string.Equals(row.Group, group, StringComparison.OrdinalIgnoreCase)))
                    list.Add(row);
            }
            return list;
        }

        /// <summary>The value range of an affix for a scroll grade 1..8.</summary>
        public bool GetEnchantValueRange(int grade, EnchantAffixData affix, out double min, out double max)
        {
            min = 0;
            max = 0;
            // Grade is 1-based into both value lists, and both must be long enough; otherwise
            // false with both bounds 0. Example: grade 3 reads index 2.
            if (affix == null || grade < 1 || grade > affix.MinValues.Count || grade > affix.MaxValues.Count)
                return false;
            min = affix.MinValues[grade - 1];
            max = affix.MaxValues[grade - 1];
            return true;
        }

        // Enchant scroll ids: 1..8 are PREFIX scrolls of grade 1..8, 11..18 SUFFIX scrolls of grade 1..8.
        public static bool IsUsableEnchantScroll(int id)
        {
            return (id >= 1 && id <= 8) || (id >= 11 && id <= 18);
        }

        public static int GetScrollGrade(int id)
        {
            // Example: 14 gives grade 4, 5 gives 5, and 9 or 20 give 0.
            if (id >= 1 && id <= 8)
                return id;
            if (id >= 11 && id <= 18)
                return id - 10;
            return 0;
        }

        public static string GetScrollKind(int id)
        {
            // Ids outside 11..18, including unusable ones, report PREFIX, so callers check
            // IsUsableEnchantScroll first.
            return id >= 11 && id <= 18 ? "SUFFIX" : "PREFIX";
        }

        // ------------------------------------------------------------ gear_option (optional table)

        public int ReadGearOption(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            gearOptionData = ReadRows<GearOptionData>(doc);
            return version;
        }

        public bool GetGearOptionRange(string gradeKey, string stat, out double min, out double max)
        {
            foreach (GearOptionData row in gearOptionData)
            {
                // Grade key and stat are both compared in any case; the first matching row wins,
                // and no match returns false with both bounds 0.
                if (string.Equals(row.Grade, gradeKey, StringComparison.OrdinalIgnoreCase) && string.Equals(row.Stat, stat, StringComparison.OrdinalIgnoreCase))
                {
                    min = row.Min;
                    max = row.Max;
                    return true;
                }
            }
            min = 0;
            max = 0;
            return false;
        }

        // ------------------------------------------------------------ shop / bonus_game_reward / help / system_chat

        public int ReadShop(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            shopData = ReadRows<ShopData>(doc);
            return version;
        }

        public ShopData GetShopData(ShopType type, int id)
        {
            foreach (ShopData row in shopData)
            {
                // Linear search in table order; the first row with that shop type and data id is
                // returned, null when none.
                if (row.ShopType == type && row.DataId == id)
                    return row;
            }
            return null;
        }

        public List<ShopData> GetShopDatas(ShopType type)
        {
            // A new list in table order; empty when the type has no rows.
            return shopData.FindAll(row => row.ShopType == type);
        }

        public int ReadBonusGameReward(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            bonusGameRewardData = ReadRows<BonusGameRewardData>(doc);
            return version;
        }

        public List<RewardData> GetBonusGameRewardDatas(int leagueId)
        {
            var list = new List<RewardData>();
            foreach (BonusGameRewardData row in bonusGameRewardData)
            {
                // Collects the Reward of every row for that league in table order; an unknown
                // league gives an empty list.
                if (row.LeagueId == leagueId)
                    list.Add(row.Reward);
            }
            return list;
        }

        public int ReadHelp(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            helpData = ReadRows<HelpData>(doc);
            return version;
        }

        public List<HelpData> GetHelpData(string contents)
        {
            // Ordinal, case-sensitive comparison of Contents.
            return helpData.FindAll(row => row.Contents == contents);
        }

        public int ReadSystemChat(XmlDocument doc, bool versionOnly = false)
        {
            int version = ReadVersion(doc);
            if (versionOnly)
                return version;
            systemChatData = ReadRows<SystemChatData>(doc);
            return version;
        }

        /// <summary>The lowest grade announced for a message type in a league; the highest grade (nothing announced) when no row.</summary>
        public ItemGrade GetSystemMsgItemGrade(SystemMsgType type, LeagueType league)
        {
            foreach (SystemChatData row in systemChatData)
            {
                // The first row in table order for that type and league decides.
                if (row.SystemMsgType == type && row.League == league)
                    return row.Grade;
            }
            ItemGrade highest = default(ItemGrade);
            // The largest value is found by comparing every defined ItemGrade, so it doesn't
            // depend on the order the enum lists them in.
            foreach (ItemGrade grade in Enum.GetValues(typeof(ItemGrade)))
            {
                if (grade.CompareTo(highest) > 0)
                    highest = grade;
            }
            return highest;
        }
    }
}
