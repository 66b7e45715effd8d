/*
 * Builds the status text for two automated XP farms, Forge (Blacksmith) and Mage Tower, and runs
 * one step of each at a time. The Forge step plans sets of nine same-grade gear that lie inside
 * one unlocked level band, plus one nine-unit material set, and submits at most one of each. Gear
 * ids it has sent go into _forgeSynthSent with expiry times, so later passes do not plan them
 * again. The Tower step rebuilds the spare material and spare gear lists, then either works a
 * single anvil piece by extracting cheap layers or applies cheap materials to spare gear,
 * submitting at most one action. The farms share state: the Tower step records the anvil id and
 * which material kinds have a target, and the Forge planners call IsTowerFarmGear and
 * IsTowerFarmMaterial to leave those items alone.
 */
using System;
using System.Collections.Generic;
using GameStruct;
using TordeTec;
using UnityEngine;

namespace BrateBex
{
    public static partial class ModSettings
    {
        /// <summary>
        /// Returns a formatted Blacksmith XP line. The player, its Storage and UserProp must all be
        /// loaded; otherwise a fixed "unavailable" text comes back and the meter is not touched.
        /// </summary>
        public static string ForgeXpLine()
        {
            var player = SingletonObject<Player>.Instance;
            if (player == null || player.Storage == null || player.Storage.UserProp == null) return "Player data unavailable.";
            // The meter only tracks XP while the farm is on.
            long cur = player.GetBlacksmithExp();
            int lvl = player.GetBlacksmithLevel();
            if (ForgeXpFarmEnabled) _forgeMeter.Observe(cur);
            // The Forge line takes its level bounds from GetCubeExpFloor and GetCubeExpCeil for
            // the current level. TowerXpLine swaps these for the Mage Tower bounds.
            return DescribeFarmXp("Blacksmith", lvl, 70, cur,
                player.GetCubeExpFloor(lvl), player.GetCubeExpCeil(lvl), _forgeMeter, ForgeXpFarmEnabled);
        }

        /// <summary>
        /// Same shape as ForgeXpLine, with an extra unlock check before any Tower XP is read. A
        /// locked Tower returns the lock message and feeds nothing to _towerMeter.
        /// </summary>
        public static string TowerXpLine()
        {
            var player = SingletonObject<Player>.Instance;
            if (player == null || player.Storage == null || player.Storage.UserProp == null) return "Player data unavailable.";
            if (!player.IsMageTowerUnlocked())
                return "<b>Mage Tower</b> locked - it opens at Blacksmith Lv 3.";
            long cur = player.GetMageTowerExp();
            int lvl = player.GetMageTowerLevel();
            // As with the Forge line, the Tower meter only observes here while its farm is
            // enabled. PerformTowerFarmStep observes it on every pass regardless.
            if (TowerXpFarmEnabled) _towerMeter.Observe(cur);
            return DescribeFarmXp("Mage Tower", lvl, 30, cur,
                player.GetMageTowerExpFloor(lvl), player.GetMageTowerExpCeil(lvl),
                _towerMeter, TowerXpFarmEnabled);
        }

        // Rune bonus to Forge and Tower XP (CUBE_EXP_PCT).
        public static string CubeExpBonusLine()
        {
            // With no player this returns an empty string rather than a message.
            var player = SingletonObject<Player>.Instance;
            if (player == null) return "";
            double pct = 0;
            // Any exception from the rune lookup leaves pct at 0, so the line reads +0% instead of
            // failing.
            try { pct = player.GetRuneBonus(GameStruct.RuneEffectType.CubeExpPct); } catch { }
            return string.Format(ModLang.L("Orb bonus to Forge and Tower XP (CUBE_EXP_PCT, green cluster): <b>+{0:F0}%</b>"), pct);
        }

        /// <summary>
        /// True when occupied slots reach ForgeFarmBagPressurePct percent of capacity. Both sides
        /// are multiplied rather than divided, so the test stays in integers. Example: capacity
        /// 200, 180 occupied, threshold 90 gives 180*100 = 18000 &gt;= 200*90 = 18000, so true.
        /// Zero capacity or a throwing call counts as no pressure.
        /// </summary>
        private static bool IsBagUnderPressure(Player player)
        {
            try
            {
                int capacity = player.GetInventoryCapacity();
                return capacity > 0 && player.GetOccupiedInventoryCount() * 100 >= capacity * ForgeFarmBagPressurePct;
            }
            catch { return false; }
        }

        /// <summary>
        /// Grade indices are 0-based. A grade qualifies only if it is in 0..6 and not above
        /// ForgeFarmMaxGrade, so the setting can narrow the range but never widen it past 6.
        /// </summary>
        private static bool IsForgeFarmGrade(int grade)
        {
            return grade >= 0 && grade < 7 && grade <= ForgeFarmMaxGrade;
        }

        /// <summary>
        /// A gear instance is a Forge-XP synth fodder candidate: its grade is farmed and its level falls
        /// inside at least one unlocked level band.
        /// </summary>
        private static bool IsForgeFarmSynthCandidate(GearInstanceProperty g, int blacksmithLevel)
        {
            if (g == null || !IsForgeFarmGrade(GearDomainRules.InstanceGradeIndex(g))) return false;
            // Levels below 1 are treated as 1 before the band test, the same clamp
            // PlanForgeSynthSets uses.
            int lv = Math.Max(1, g.Level);
            // Band indices 0 to 7 are probed. A band counts only if CubeBandRules reports it valid
            // and unlocked at the given Blacksmith level.
            for (int b = 0; b < 8; b++)
            {
                if (!CubeBandRules.IsValidBand(b) || !CubeBandRules.IsUnlocked(b, blacksmithLevel)) continue;
                if (CubeBandRules.InBand(b, lv)) return true;
            }
            return false;
        }

        /// <summary>
        /// A material qualifies only when its stack can be combined and its combine grade passes
        /// the same grade rule as gear.
        /// </summary>
        private static bool IsForgeFarmMaterialGrade(MaterialStackInfo st)
        {
            return st != null && st.CanCombine && IsForgeFarmGrade(st.CombineGradeIndex);
        }

        /// <summary>
        /// Gear the Forge farm may consume must meet every condition: not equipped, not locked, not
        /// planned for auto-equip, not the Tower anvil, not held back by an unexpired
        /// _forgeSynthSent entry, of a farmed grade, and with game data for its GearId.
        /// </summary>
        private static bool IsForgeFarmGear(GearInstanceProperty g, CommonData cd)
        {
            if (g == null || g.EquippedCreatureType != CreatureKind.None || g.Locked) return false;
            if (IsReservedForEquip(g) || IsTowerFarmGear(g.InstanceId)) return false;
            float sentAt;
            // An entry blocks the piece only until its stored expiry time. Once
            // realtimeSinceStartup passes that time, the piece is eligible again even before the
            // entry is cleared.
            if (_forgeSynthSent.TryGetValue(g.InstanceId, out sentAt) && Time.realtimeSinceStartup < sentAt) return false;
            if (!IsForgeFarmGrade(GearDomainRules.InstanceGradeIndex(g))) return false;
            return cd.GetGearData(g.GearId) != null;
        }

        /// <summary>
        /// Synthesis sets: 9 gear of the same grade whose levels all fall in one unlocked level band,
        /// highest grade first.
        /// </summary>
        private static List<ForgeSynthSet> PlanForgeSynthSets(Player player, CommonData cd)
        {
            List<ForgeSynthSet> sets = new List<ForgeSynthSet>();
            int bsLevel = player.GetBlacksmithLevel();
            // The first pass buckets eligible gear by grade index, since every piece in a set must
            // share one grade.
            Dictionary<int, List<GearInstanceProperty>> byGrade = new Dictionary<int, List<GearInstanceProperty>>();
            foreach (GearInstanceProperty g in player.Storage.GetGearInventory())
            {
                if (!IsForgeFarmGear(g, cd)) continue;
                int grade = GearDomainRules.InstanceGradeIndex(g);
                List<GearInstanceProperty> bucket;
                if (!byGrade.TryGetValue(grade, out bucket)) byGrade[grade] = bucket = new List<GearInstanceProperty>();
                bucket.Add(g);
            }
            foreach (KeyValuePair<int, List<GearInstanceProperty>> entry in byGrade)
            {
                // used spans all bands of one grade, so a piece taken by a lower band never lands
                // in a second set.
                HashSet<long> used = new HashSet<long>();
                for (int band = 0; band < 8; band++)
                {
                    if (!CubeBandRules.IsValidBand(band) || !CubeBandRules.IsUnlocked(band, bsLevel)) continue;
                    // hasNext is true only when band+1 is itself valid and unlocked; only then
                    // does overlap with it affect ordering.
                    int next = band + 1;
                    bool hasNext = next < 8 && CubeBandRules.IsValidBand(next)
                        && CubeBandRules.IsUnlocked(next, bsLevel);
                    // Pieces that also fall in the next unlocked band go last, so that band can still use them.
                    List<GearInstanceProperty> pool = new List<GearInstanceProperty>();
                    foreach (GearInstanceProperty g in entry.Value)
                        if (!used.Contains(g.InstanceId) && CubeBandRules.InBand(band, Math.Max(1, g.Level))) pool.Add(g);
                    // Only whole sets are formed. A pool of 20 gives 18 usable pieces, making two
                    // sets. The 2 pieces left over stay unmarked, so a later band they also fit
                    // can still use them.
                    int usable = pool.Count / 9 * 9;
                    if (usable == 0) continue;
                    // Pieces that also fit the next band sort after the rest, and each group is
                    // ordered by ascending level. Sets therefore consume the lowest-level,
                    // band-exclusive pieces first.
                    pool.Sort((a, b) =>
                    {
                        bool aAbove = hasNext && CubeBandRules.InBand(next, Math.Max(1, a.Level));
                        bool bAbove = hasNext && CubeBandRules.InBand(next, Math.Max(1, b.Level));
                        if (aAbove != bAbove) return aAbove ? 1 : -1;
                        return a.Level.CompareTo(b.Level);
                    });
                    // Each block of nine consecutive pool entries becomes one set, and its ids are
                    // marked used.
                    for (int i = 0; i < usable; i += 9)
                    {
                        List<long> ids = new List<long>(9);
                        for (int k = i; k < i + 9; k++) { ids.Add(pool[k].InstanceId); used.Add(pool[k].InstanceId); }
                        sets.Add(new ForgeSynthSet { Band = band, Grade = entry.Key, Ids = ids });
                    }
                }
            }
            // Highest grade first (most base XP per set), then band.
            sets.Sort((a, b) => a.Grade == b.Grade ? a.Band.CompareTo(b.Band) : b.Grade.CompareTo(a.Grade));
            return sets;
        }

        /// <summary>
        /// Nine spare units of one material stack, or else nine engrave materials of one grade mixed
        /// from several stacks.
        /// </summary>
        private static List<TordeTec.Player.MaterialStackRef> PlanForgeMaterialSynth(Player player, out string label, out int grade)
        {
            // These are the defaults returned when no set is found: a null list, a null label and
            // grade -1.
            label = null;
            grade = -1;
            List<MaterialStackInfo> stacks = GetMaterialStacks(player, false);
            // One stack with nine spare units.
            for (int i = stacks.Count - 1; i >= 0; i--)
            {
                // Stacks are scanned from the end of the list toward the front, and the first
                // qualifying stack wins.
                MaterialStackInfo st = stacks[i];
                // Stacks the Tower farm would spend, or that the user keeps, are skipped so the
                // two farms do not draw on the same material.
                if (!IsForgeFarmMaterialGrade(st) || IsTowerFarmMaterial(st.Type, st.Id) || IsMaterialKept(st.Type, st.Id)) continue;
                // Units counted by CubeReservedCount are excluded. A stack of 12 with 4 reserved
                // has 8 usable and is passed over.
                int usable = st.Count - CubeReservedCount(st.Type, st.Id);
                if (usable < 9) continue;
                label = string.Format("9x {0} [{1}]", st.Name, ColoredGradeLabel(st.CombineGradeIndex + 1));
                grade = st.CombineGradeIndex;
                return new List<TordeTec.Player.MaterialStackRef>
                {
                    new TordeTec.Player.MaterialStackRef { Type = st.Type, Id = st.Id, Count = 9 }
                };
            }
            // Engrave materials pool by tier for the mixed nine.
            Dictionary<int, List<MaterialStackInfo>> byGrade = new Dictionary<int, List<MaterialStackInfo>>();
            for (int i = stacks.Count - 1; i >= 0; i--)
            {
                MaterialStackInfo st = stacks[i];
                if (!IsForgeFarmMaterialGrade(st) || IsTowerFarmMaterial(st.Type, st.Id) || IsMaterialKept(st.Type, st.Id)) continue;
                // The mixed set only pools AWAKEN_MATERIAL stacks; every other type must reach
                // nine within a single stack.
                if (st.Type != ItemType.AWAKEN_MATERIAL) continue;
                int usable = st.Count - CubeReservedCount(st.Type, st.Id);
                if (usable <= 0) continue;
                List<MaterialStackInfo> bucket;
                if (!byGrade.TryGetValue(st.CombineGradeIndex, out bucket)) byGrade[st.CombineGradeIndex] = bucket = new List<MaterialStackInfo>();
                bucket.Add(st);
            }
            // Grade buckets are tried in dictionary enumeration order. The first with at least
            // nine spare units in total is used, and no other bucket is tried after it.
            foreach (KeyValuePair<int, List<MaterialStackInfo>> entry in byGrade)
            {
                int total = 0;
                foreach (MaterialStackInfo st in entry.Value) total += st.Count - CubeReservedCount(st.Type, st.Id);
                if (total < 9) continue;
                List<TordeTec.Player.MaterialStackRef> refs = new List<TordeTec.Player.MaterialStackRef>();
                int need = 9;
                foreach (MaterialStackInfo st in entry.Value)
                {
                    // Units are taken greedily in bucket order until nine are gathered. Example:
                    // spare units of 4, 3 and 5 give takes of 4, 3 and 2.
                    int take = Math.Min(need, st.Count - CubeReservedCount(st.Type, st.Id));
                    if (take <= 0) continue;
                    refs.Add(new TordeTec.Player.MaterialStackRef { Type = st.Type, Id = st.Id, Count = take });
                    need -= take;
                    if (need == 0) break;
                }
                // The grade in the label is shown 1-based, while the returned grade stays 0-based
                // for the XP lookup.
                label = string.Format(ModLang.L("9 mixed engrave materials [{0}]"), ColoredGradeLabel(entry.Key + 1));
                grade = entry.Key;
                return refs;
            }
            return null;
        }

        /// <summary>
        /// One pass of the forge farm: combine at most one gear set and one material set.
        /// </summary>
        public static int PerformForgeXpFarmStep()
        {
            // Returns the number of requests that succeeded this pass, from 0 to 2. Once the game
            // is loaded, it sets both LastForgeFarmStatus and LastForgeFarmPlan.
            Player player = SingletonObject<Player>.Instance;
            DataGame dataGame = SingletonObject<DataGame>.Instance;
            CommonData cd = dataGame != null ? dataGame.CommonData : null;
            if (player == null || player.Storage == null || cd == null)
            {
                LastForgeFarmStatus = ModLang.L("Waiting for the game to finish loading.");
                return 0;
            }
            // The meter is observed on every pass here, even when nothing gets combined.
            _forgeMeter.Observe(player.GetBlacksmithExp());
            float now = Time.realtimeSinceStartup;
            // Release sends the game has since cleared (or that outlived their window).
            List<long> staleSent = new List<long>(_forgeSynthSent.Keys);
            // Iterates a copy of the keys, because removing from a Dictionary while enumerating it
            // would throw. An entry is dropped once its expiry has passed or the game no longer
            // has that gear instance.
            foreach (long id in staleSent)
            {
                if (now >= _forgeSynthSent[id] || player.Storage.GetGearInstance(id) == null) _forgeSynthSent.Remove(id);
            }
            int actions = 0;
            List<string> notes = new List<string>();
            // Only the first planned set is submitted, which after sorting is the highest grade
            // with the lowest band. The rest are reported as leftover.
            List<ForgeSynthSet> gearSets = PlanForgeSynthSets(player, cd);
            if (gearSets.Count > 0)
            {
                // One gear request at a time: the gear from the previous request stays in the local bag
                // until its reply lands.
                if (TordeTec.OnlineMode.Enabled && IsOnlineActionInFlight("Synthesize"))
                {
                    notes.Add("gear set waiting for the previous request");
                }
                else
                {
                    ForgeSynthSet set = gearSets[0];
                    GearInstanceProperty result = null;
                    // A null result counts as a refusal, whether the game returned null or the
                    // call threw.
                    try { result = player.SynthesizeGears(set.Ids, set.Band); }
                    catch (Exception ex) { Debug.LogError("[BrateBex] Forge farm synth error: " + ex); }
                    if (result != null)
                    {
                        actions++;
                        TotalForgeFarmGearSynths++;
                        // In online mode the nine ids are hidden for ForgeFarmSentSeconds. The
                        // next pass still sees them in the bag, and without this it would plan
                        // them again.
                        if (TordeTec.OnlineMode.Enabled)
                            foreach (long id in set.Ids) _forgeSynthSent[id] = now + ForgeFarmSentSeconds;
                        // The XP shown is the per-grade base value times nine pieces, and the band
                        // number is shown 1-based.
                        notes.Add(string.Format(ModLang.L("combined 9x {0} gear (band {1}: Lvl {2}-{3}, +{4:N0} base XP)"),
                            ColoredGradeLabel(set.Grade + 1), set.Band + 1,
                            CubeBandRules.BandMin[set.Band], CubeBandRules.BandMax[set.Band],
                            player.GetCubeExpForGrade(set.Grade) * 9));
                    }
                    else
                    {
                        // Bag full or a rule the local check does not know: hold the set back and try it later
                        // instead of repeating a request the game keeps refusing.
                        foreach (long id in set.Ids) _forgeSynthSent[id] = now + CubeFailCooldownSeconds;
                        notes.Add("<color=#FF6666>the game refused a gear set</color> (bag full or rules); skipping those items for 3 min");
                    }
                }
            }
            if (TordeTec.OnlineMode.Enabled && IsOnlineActionInFlight("SynthMaterial"))
            {
                // One material request at a time, as with gear.
                notes.Add("material set waiting for the previous request");
            }
            else
            {
                string label;
                int matGrade;
                List<TordeTec.Player.MaterialStackRef> matRefs = PlanForgeMaterialSynth(player, out label, out matGrade);
                if (matRefs != null)
                {
                    int made = 0;
                    // MaterialIncludeWarehouse is passed through unchanged. A return of 0 or an
                    // exception both report the material set as refused.
                    try { made = player.SynthesizeMaterials(matRefs, MaterialIncludeWarehouse); }
                    catch (Exception ex) { Debug.LogError("[BrateBex] Forge farm material error: " + ex); }
                    if (made != 0)
                    {
                        actions++;
                        TotalForgeFarmMatSynths++;
                        notes.Add(string.Format(ModLang.L("combined {0} (+{1:N0} base XP)"), label, player.GetCubeExpForGrade(matGrade) * 9));
                    }
                    else
                    {
                        // Unlike a refused gear set, a refused material set puts nothing on hold,
                        // so the planner can pick the same stacks again next pass.
                        notes.Add("<color=#FF6666>the game refused</color> " + label);
                    }
                }
            }
            // Subtracts one set from the count whenever actions is above zero and sets exist. With
            // 3 planned sets and 1 action it reports 2.
            int leftover = Math.Max(0, gearSets.Count - (actions > 0 && gearSets.Count > 0 ? 1 : 0));
            LastForgeFarmPlan = string.Format(ModLang.L("{0} gear set(s) of 9 ready (grades up to {1})."), leftover,
                ColoredGradeLabel(ForgeFarmMaxGrade + 1));
            if (notes.Count > 0)
                LastForgeFarmStatus = (TordeTec.OnlineMode.Enabled && actions > 0 ? "Sent: " : "") + string.Join("; ", notes.ToArray()) + ".";
            else
                LastForgeFarmStatus = ModLang.L("Nothing to combine right now - waiting for more drops.");
            return actions;
        }

        /// <summary>
        /// An _towerAnvilId of 0 means no anvil, so id 0 never matches. With the Tower farm off, no
        /// gear is held for it.
        /// </summary>
        public static bool IsTowerFarmGear(long instanceId)
        {
            return TowerXpFarmEnabled && instanceId != 0 && instanceId == _towerAnvilId;
        }

        /// <summary>Tower material bucket: 0 engrave, 1 enchant, 2 gem; -1 unknown type.</summary>
        private static int TowerKindIndex(ItemType type)
        {
            if (type == ItemType.AWAKEN_MATERIAL) return 0;
            if (type == ItemType.SCROLL) return 1;
            if (type == ItemType.GEM) return 2;
            return -1;
        }

        /// <summary>
        /// A material the Tower farm would spend: a kind some spare gear can take, usable at this Mage
        /// Tower level, and within the farm's material grade limit (0-based).
        /// </summary>
        public static bool IsTowerFarmMaterial(ItemType type, int id)
        {
            // This reads _towerHasTarget, which PerformTowerFarmStep rebuilds on each pass, so the
            // answer reflects the gear seen on the last Tower pass.
            if (!TowerXpFarmEnabled) return false;
            Player player = SingletonObject<Player>.Instance;
            if (player == null || player.Storage == null) return false;
            int kind = TowerKindIndex(type);
            if (kind < 0 || !_towerHasTarget[kind]) return false;
            if (!IsTowerModeUnlocked(player.GetMageTowerLevel(), type, id)) return false;
            int grade;
            // A grade lookup that throws excludes the material. The accepted range is 0 to
            // TowerFarmMaxMatGrade inclusive.
            try { grade = player.GetMaterialGradeIndex(type, id); } catch { return false; }
            return grade >= 0 && grade <= TowerFarmMaxMatGrade;
        }

        /// <summary>Whether the material can be applied at this Mage Tower level.</summary>
        private static bool IsTowerModeUnlocked(int mageTower, ItemType type, int id)
        {
            // Engrave materials unlock at Mage Tower 1, usable enchant scrolls at 3 and gems at 6.
            // Any other type is never unlocked.
            if (type == ItemType.AWAKEN_MATERIAL) return mageTower >= 1;
            if (type == ItemType.SCROLL) return mageTower >= 3 && CommonData.IsUsableEnchantScroll(id);
            return type == ItemType.GEM && mageTower >= 6;
        }

        /// <summary>
        /// Gathers every candidate id from the awaken and gem data tables and from
        /// EnchantScrollIds. It keeps only those that are unlocked, not kept, within the grade
        /// limit and with spare units.
        /// </summary>
        private static List<TowerMat> CollectTowerMaterials(Player player, CommonData cd, DataGame dg, int mageTower)
        {
            List<TowerMat> mats = new List<TowerMat>();
            List<KeyValuePair<ItemType, int>> all = new List<KeyValuePair<ItemType, int>>();
            if (cd.awakenMaterialData != null) foreach (KeyValuePair<int, AwakenMaterialData> kv in cd.awakenMaterialData) all.Add(new KeyValuePair<ItemType, int>(ItemType.AWAKEN_MATERIAL, kv.Key));
            foreach (int id in EnchantScrollIds) all.Add(new KeyValuePair<ItemType, int>(ItemType.SCROLL, id));
            if (cd.gemData != null) foreach (KeyValuePair<int, GemData> kv in cd.gemData) all.Add(new KeyValuePair<ItemType, int>(ItemType.GEM, kv.Key));
            foreach (KeyValuePair<ItemType, int> kv0 in all)
            {
                if (!IsTowerModeUnlocked(mageTower, kv0.Key, kv0.Value) || IsMaterialKept(kv0.Key, kv0.Value)) continue;
                int grade;
                try { grade = player.GetMaterialGradeIndex(kv0.Key, kv0.Value); } catch { continue; }
                if (grade < 0 || grade > TowerFarmMaxMatGrade) continue;
                // Keep-N holds units of every material back from the farm.
                int avail = CubeMatCount(player, kv0.Key, kv0.Value) - CubeReservedCount(kv0.Key, kv0.Value) - Math.Max(0, TowerFarmKeepPerMaterial);
                if (avail <= 0) continue;
                mats.Add(new TowerMat { Type = kv0.Key, Id = kv0.Value, Grade = grade, Avail = avail, Name = CubeMatName(dg, kv0.Key, kv0.Value) });
            }
            // Sorted by grade ascending, then by most available units, so callers that take the
            // first fit use the cheapest and most plentiful material.
            mats.Sort((a, b) => a.Grade == b.Grade ? b.Avail.CompareTo(a.Avail) : a.Grade.CompareTo(b.Grade));
            return mats;
        }

        /// <summary>
        /// Scrolls map to Enchant and gems to Gem. Every other type, awaken material included, maps
        /// to Engrave.
        /// </summary>
        private static CubeOp TowerOpFor(ItemType type)
        {
            if (type == ItemType.GEM) return CubeOp.Gem;
            if (type == ItemType.SCROLL) return CubeOp.Enchant;
            return CubeOp.Engrave;
        }

        /// <summary>Whether a material has a spot left to land on this piece.</summary>
        private static bool TowerFits(CommonData cd, TowerGear t, TowerMat m)
        {
            GearInstanceProperty g = t.Gear;
            // Skip a piece that is cooling down for this operation.
            if (IsCubeCoolingDown(TowerOpFor(m.Type), g.InstanceId)) return false;
            // Awaken material needs grade index 2 or higher and a free awaken slot. A gem needs
            // grade 5 or higher and a free socket.
            if (m.Type == ItemType.AWAKEN_MATERIAL)
                return t.Grade >= 2 && CubeLayerCount(g, TordeTec.Player.GearLayer.AWAKEN) < t.Profile.AwakenCount;
            if (m.Type == ItemType.GEM)
                return t.Grade >= 5 && CubeLayerCount(g, TordeTec.Player.GearLayer.SOCKET) < t.Profile.SocketCount;
            // A scroll needs grade 3 or higher, enchant slots in the profile, and at least one of
            // them free.
            if (t.Grade < 3 || t.Profile.EnchantCount <= 0) return false;
            if (CubeLayerCount(g, TordeTec.Player.GearLayer.ENCHANT) >= t.Profile.EnchantCount) return false;
            // A piece carries at most one enchant of each scroll kind, so an existing enchant of
            // the same kind blocks the scroll.
            string kind = CommonData.GetScrollKind(m.Id);
            if (g.Enchants != null)
            {
                foreach (GearOptionProperty p in g.Enchants)
                {
                    EnchantAffixData rec = p != null ? cd.GetEnchantAffixForEntry(p) : null;
                    if (rec != null && rec.Kind == kind) return false;
                }
            }
            // The scroll also needs at least one affix of its kind defined for the piece's stat
            // group.
            List<EnchantAffixData> perGroup = cd.GetEnchantAffixesByKind(kind, t.Group);
            return perGroup != null && perGroup.Count > 0;
        }

        /// <summary>Grade of one occupied slot's material; -1 when it cannot be read.</summary>
        private static int TowerLayerGrade(Player player, GearInstanceProperty g, TordeTec.Player.GearLayer layer, int index)
        {
            try
            {
                // Awaken and socket grades come from the stored material or gem id. Enchants store
                // a 1-based tier, so tier 3 gives grade 2 and a tier of 0 or a null entry gives
                // -1. Any exception, such as a missing list or an index out of range, yields -1.
                if (layer == TordeTec.Player.GearLayer.AWAKEN) return player.GetMaterialGradeIndex(ItemType.AWAKEN_MATERIAL, g.Awakens[index].MaterialId);
                if (layer == TordeTec.Player.GearLayer.SOCKET) return player.GetMaterialGradeIndex(ItemType.GEM, g.Sockets[index].GemId);
                GearOptionProperty e = g.Enchants[index];
                return e != null && e.Tier > 0 ? e.Tier - 1 : -1;
            }
            catch { return -1; }
        }

        /// <summary>An occupied slot whose material is at or below the grade limit, in extract order.</summary>
        private static bool FindTowerFarmLayer(Player player, GearInstanceProperty g, out TordeTec.Player.GearLayer layer, out int index)
        {
            // Layers are tried in TowerExtractOrder and slots in index order. The first readable
            // slot within TowerFarmMaxMatGrade is returned.
            foreach (TordeTec.Player.GearLayer l in TowerExtractOrder)
            {
                int count = CubeLayerCount(g, l);
                for (int i = 0; i < count; i++)
                {
                    int grade = TowerLayerGrade(player, g, l, i);
                    if (grade >= 0 && grade <= TowerFarmMaxMatGrade)
                    {
                        layer = l;
                        index = i;
                        return true;
                    }
                }
            }
            // Out parameters must be set even on failure; an index of -1 marks that no slot was
            // found.
            layer = TordeTec.Player.GearLayer.AWAKEN;
            index = -1;
            return false;
        }

        private static string TowerGearName(GearInstanceProperty g)
        {
            // SlotType serves as the name when the display-name lookup throws.
            string name = g.SlotType;
            try { name = SingletonObject<DataGame>.Instance.GetGearDisplayName(g); } catch { }
            return string.Format("{0} [{1} {2} Lv {3}]", name, ColoredGradeLabel(GearDomainRules.InstanceGradeIndex(g) + 1), g.SlotType, g.Level);
        }

        private static CubeAction TowerApply(TowerGear t, TowerMat m)
        {
            // Farm is set true on every action built here, as it is on the extract action in
            // PerformTowerFarmStep.
            return new CubeAction { Op = TowerOpFor(m.Type), Gear = t.Gear, MatType = m.Type, MatId = m.Id, MatName = m.Name, Farm = true };
        }

        /// <summary>
        /// One pass of the Mage Tower XP farm. With extract on, one anvil piece is worked until nothing is
        /// left on it: extract a cheap layer when there is one, otherwise apply the cheapest spare material
        /// that fits. Otherwise spare materials go on spare gear.
        /// </summary>
        private static int PerformTowerFarmStep(Player player, CommonData cd, DataGame dg)
        {
            // Returns 1 when an action was submitted and 0 otherwise. LastTowerFarmPlan is updated
            // on every path.
            if (!player.IsMageTowerUnlocked())
            {
                LastTowerFarmStatus = ModLang.L("Mage Tower is locked - it opens at Blacksmith Lv 3. Turn on the Forge XP farm first.");
                LastTowerFarmPlan = "";
                return 0;
            }
            int mageTower = player.GetMageTowerLevel();
            _towerMeter.Observe(player.GetMageTowerExp());
            List<TowerMat> mats = CollectTowerMaterials(player, cd, dg, mageTower);
            List<TowerGear> gears = new List<TowerGear>();
            // _towerHasTarget is cleared and rebuilt from this pass's gear; IsTowerFarmMaterial
            // reads it between passes.
            for (int kind = 0; kind < _towerHasTarget.Length; kind++) _towerHasTarget[kind] = false;
            foreach (GearInstanceProperty g in player.Storage.GetGearInventory())
            {
                if (g == null || g.EquippedCreatureType != CreatureKind.None || g.Locked || IsReservedForEquip(g)) continue;
                int grade = GearDomainRules.InstanceGradeIndex(g);
                // Gear below grade index 2 cannot take any Tower material under TowerFits, so it
                // is skipped.
                if (grade < 2) continue;
                GearItemData item = cd.GetGearData(g.GearId);
                if (item == null) continue;
                // The profile lookup takes the grade 1-based.
                GearGradeProfileData profile = cd.GetGearGradeProfile(item.SlotType, item.CreatureType, grade + 1);
                if (profile == null) continue;
                gears.Add(new TowerGear { Gear = g, Data = item, Profile = profile, Grade = grade, Group = cd.GetGearStatGroup(item.SlotType) });
                // These flags mirror the grade limits in TowerFits: awaken at any listed grade,
                // enchant from 3, gems from 5.
                if (profile.AwakenCount > 0) _towerHasTarget[0] = true;
                if (grade >= 3 && profile.EnchantCount > 0) _towerHasTarget[1] = true;
                if (grade >= 5 && profile.SocketCount > 0) _towerHasTarget[2] = true;
            }
            int poolUnits = 0;
            foreach (TowerMat m in mats) poolUnits += m.Avail;
            if (gears.Count == 0)
            {
                // No piece to work on (everything is locked, equipped, or kept for equip).
                _towerAnvilId = 0;
                LastTowerFarmPlan = string.Format(ModLang.L("{0} cheap material unit(s) ready."), poolUnits);
                LastTowerFarmStatus = ModLang.L("No spare gear to work on. It needs unequipped, unlocked gear of Rare or higher that auto-equip does not plan to use.");
                return 0;
            }
            // Gold reads as 0 when UserProp is missing, which stops extracts at the gold check.
            double gold = player.Storage.UserProp != null ? player.Storage.UserProp.Gold : 0;
            // Extraction needs both the setting and Mage Tower level 8 or higher.
            bool extractAllowed = TowerFarmUseExtract && mageTower >= 8;
            if (extractAllowed)
            {
                // Highest grade first, then the current anvil piece, then higher levels.
                gears.Sort((a, b) =>
                {
                    // Within one grade, the current anvil sorts first, so work continues on the
                    // same piece across passes.
                    if (a.Grade != b.Grade) return b.Grade.CompareTo(a.Grade);
                    bool aAnvil = a.Gear.InstanceId == _towerAnvilId;
                    bool bAnvil = b.Gear.InstanceId == _towerAnvilId;
                    if (aAnvil != bAnvil) return aAnvil ? -1 : 1;
                    return b.Gear.Level.CompareTo(a.Gear.Level);
                });
                foreach (TowerGear t in gears)
                {
                    TordeTec.Player.GearLayer cheapLayer;
                    int cheapIndex;
                    // A piece is extractable when it has a cheap layer and is not cooling down for
                    // Extract.
                    bool extractable = FindTowerFarmLayer(player, t.Gear, out cheapLayer, out cheapIndex)
                        && !IsCubeCoolingDown(CubeOp.Extract, t.Gear.InstanceId);
                    TowerMat engrave = null;
                    // mats is sorted cheapest first, so the first fitting material is the cheapest
                    // one that fits.
                    foreach (TowerMat m in mats) { if (TowerFits(cd, t, m)) { engrave = m; break; } }
                    if (!extractable && engrave == null) continue;
                    // The first piece with any work becomes the anvil, and no later piece is
                    // looked at this pass.
                    _towerAnvilId = t.Gear.InstanceId;
                    long extractCost = player.GetExtractCost(t.Gear.InstanceId);
                    long engraveXp = player.GetCubeExpForGrade(t.Grade);
                    LastTowerFarmPlan = string.Format(ModLang.L("Anvil: {0}. Each cycle: apply the cheapest spare material, then extract it for +{1:N0} base XP / {2:N0} gold. {3} cheap material unit(s) left."),
                        TowerGearName(t.Gear), engraveXp, extractCost, poolUnits);
                    // When there is nothing cheap to extract, a material is applied instead, which
                    // gives a later pass a layer to extract.
                    if (!extractable)
                    {
                        CubeAction ea = TowerApply(t, engrave);
                        return SubmitCubeAction(player, ea, string.Format(ModLang.L("Tower XP: {0} {1} on anvil {2}"), CubeOpLabel(ea.Op), engrave.Name, TowerGearName(t.Gear))) ? 1 : 0;
                    }
                    // Example: gold 10,000, cost 3,000 and reserve 8,000 would leave 7,000, which
                    // is below the reserve, so the step waits. A cost of 0 or less also waits.
                    if (extractCost <= 0 || gold - extractCost < TowerFarmGoldReserve)
                    {
                        LastTowerFarmStatus = string.Format(ModLang.L("<color=#FFCC44>Waiting for gold</color>: extract costs {0:N0}, gold reserve is {1:N0}."), extractCost, TowerFarmGoldReserve);
                        return 0;
                    }
                    CubeAction act = new CubeAction { Op = CubeOp.Extract, Gear = t.Gear, Layer = cheapLayer, LayerIndex = cheapIndex, Farm = true };
                    return SubmitCubeAction(player, act, string.Format(ModLang.L("Tower XP: extract {0} layer from {1} (+{2:N0} XP, -{3:N0} gold)"), cheapLayer, TowerGearName(t.Gear), engraveXp, extractCost)) ? 1 : 0;
                }
                // No piece had any work, so the anvil is released before the fallback runs.
                _towerAnvilId = 0;
            }
            // Extract is off, Mage Tower is below 8, or no piece had anything to do: spend the spare
            // materials (cheapest tier first) on the lowest spare piece they fit.
            _towerAnvilId = 0;
            // In the fallback, gear is ordered by lowest grade, then lowest level. Materials form
            // the outer loop, cheapest first, so the cheapest material goes on the lowest piece it
            // fits.
            gears.Sort((a, b) => a.Grade == b.Grade ? a.Gear.Level.CompareTo(b.Gear.Level) : a.Grade.CompareTo(b.Grade));
            foreach (TowerMat m in mats)
                foreach (TowerGear t in gears)
                    if (TowerFits(cd, t, m))
                    {
                        // The reason text separates three cases: extract allowed but no piece had
                        // work, the Mage Tower level too low, or the setting off.
                        LastTowerFarmPlan = string.Format(ModLang.L("No extract ({0}): cheap materials go on spare gear. {1} unit(s) left."),
                            extractAllowed ? "anvils full" : TowerFarmUseExtract ? "needs Mage Tower 8" : "turned off", poolUnits);
                        CubeAction fa = TowerApply(t, m);
                        return SubmitCubeAction(player, fa, string.Format(ModLang.L("Tower XP: {0} {1} on spare {2}"), CubeOpLabel(fa.Op), m.Name, TowerGearName(t.Gear))) ? 1 : 0;
                    }
            LastTowerFarmPlan = string.Format(ModLang.L("{0} cheap material unit(s) (grade up to {1})."), poolUnits, ColoredGradeLabel(TowerFarmMaxMatGrade + 1));
            // The status separates having no cheap materials from having materials but no free
            // slot for them.
            LastTowerFarmStatus = poolUnits == 0
                ? "Out of cheap materials - waiting for drops (or raise the material grade limit)."
                : "No spare gear has a free slot for the materials you own.";
            return 0;
        }

        // ---- Goal-oriented farming ----

        public static void SetGoalFarm(GoalFarmMode mode)
        {
            // Also clears _gfBest, sets the start gold and XP to -1, and saves the choice through
            // SavePreferences.
            GoalFarm = mode;
            _gfRefreshTimer = GoalFarmRefreshSeconds; // next step picks a fresh best action
            _gfTimer = 2f;
            _gfMoveTimer = GoalFarmMoveSeconds;
            _gfBest = null;
            _gfStartGold = -1;
            _gfStartXp = -1;
            GoalFarmStatus = mode == GoalFarmMode.Off ? "Off" : "Planning...";
            SavePreferences();
        }

    }
}
