/*
 * Keeps a per-stage preview of league kill rewards for the result screen and the experience UI,
 * and syncs stage selection and inventory layout with a server. Kills go into
 * AccumulateLeagueKillExp or AccumulateOnlineLeagueKillReward. Both restart the preview when stage
 * or difficulty changes, add experience (and, online, gold derived from kill counts), and raise
 * each class's displayed experience without ever dropping below stored experience.
 * CompleteLeagueExpStage grants the offline total through GiveDiscreteStageExp.
 * discardLeagueKillDisplay and CaptureFieldExpBases reset the preview, using a generation counter
 * and a settlement marker so a stale completion cannot wipe a newer preview. Layout and selection
 * changes are coalesced into single coroutines guarded by running flags, and a DLC ownership probe
 * starts a full state refresh when ownership hints or the server data version change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using GameStruct;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace TordeTec
{
    public partial class Player : SingletonObject<Player>
    {
        /// <summary>
        /// Adds one kill's raw experience to the preview and returns how many whole points newly
        /// became visible across the party. Each member's target is the running raw total divided
        /// by the party count, then scaled by that member's overlevel multiplier. Only the rise of
        /// its floor counts. Example: total 25, party 2, multiplier 1.0 gives a target of 12.5 and
        /// a floor of 12; a member who showed 10 before adds 2.
        /// </summary>
        public long AccumulateLeagueKillExp(double rawExp, int stage, int difficulty)
        {
            if (rawExp <= 0 || Storage == null) return 0;

            // Stage and difficulty below 1 are treated as 1, so a 0 or negative argument matches a
            // preview that was begun with 1.
            int clampedStage = stage < 1 ? 1 : stage;
            int clampedDiff = difficulty < 1 ? 1 : difficulty;

            // 첫 통과거나 다른 콘텐츠로 넘어갔으면 프리뷰 재시작.
            if (!_leagueExpPreviewActive || _leagueExpPreviewStage != clampedStage || _leagueExpPreviewDifficulty != clampedDiff)
            {
                BeginLeagueExpStage(clampedStage, clampedDiff);
            }

            // Rechecked after the restart call, because the preview can still be inactive here,
            // and then nothing is accumulated.
            if (!_leagueExpPreviewActive) return 0;
            // Guards the division by the party count below.
            if (_leagueExpPreviewPartyCount <= 0) return 0;

            _leagueExpPreviewRawTotal += rawExp;
            long visibleGain = 0;

            foreach (KeyValuePair<CreatureType, LeagueExpPreviewMember> kv in _leagueExpPreviewMembers)
            {
                CreatureType ct = kv.Key;
                LeagueExpPreviewMember member = kv.Value;
                // Status id of the class's base hero: (type - 1) * 100 + 1, so type 1 maps to 1
                // and type 3 maps to 201. The same formula is used throughout this class.
                int hsID = (((int)ct) - 1) * 100 + 1;
                var hero = Storage.GetHeroStatus(ct, hsID);
                // Heroes at level 100 or higher get neither visible gain nor a display update.
                if (hero == null || hero.Level >= 100) continue;

                double target = _leagueExpPreviewRawTotal / _leagueExpPreviewPartyCount * member.OverlevelMult;

                // Targets below 1 floor to 0 and huge targets saturate, so a member under one
                // whole point adds nothing yet.
                long newWhole = floorLeaguePreview(target);
                if (newWhole > member.PreviewWholeExp)
                {
                    // saturatingAdd keeps the party-wide sum from wrapping past long.MaxValue.
                    visibleGain = saturatingAdd(visibleGain, newWhole - member.PreviewWholeExp);
                }
                // Stored even when it did not grow, so the next kill is compared against the
                // latest floor.
                member.PreviewWholeExp = newWhole;

                // 이미 표시한 경험치 + 결과 정산에서 더해질 경험치 = target. 레벨업 경계도 이 합계로 갱신한다.
                applyDisplayedExp(ct, hero, member.BaseExp + target);
            }

            return visibleGain;
        }

        /// <summary>
        /// Online-only counterpart: counts kills by type and recomputes the gold and experience
        /// totals from content data, instead of summing amounts passed in. Returns the newly
        /// visible whole gold and whole party experience. Both stay 0 when online mode is off,
        /// Storage is null, or the preview cannot start.
        /// </summary>
        public void AccumulateOnlineLeagueKillReward(int stage, int difficulty,
            bool isStageBoss, bool isActBoss, out long visibleGold, out long visibleExp)
        {
            visibleGold = 0;
            visibleExp = 0;
            if (!OnlineMode.Enabled || Storage == null) return;

            int clampedStage = stage < 1 ? 1 : stage;
            int clampedDiff = difficulty < 1 ? 1 : difficulty;
            if (!_leagueExpPreviewActive || _leagueExpPreviewStage != clampedStage ||
                _leagueExpPreviewDifficulty != clampedDiff)
            {
                BeginLeagueExpStage(clampedStage, clampedDiff);
            }
            if (!_leagueExpPreviewActive) return;

            // 처치 종류(일반/스테이지 보스/액트 보스)별로 누적한다.
            _leaguePreviewUsesKillCounts = true;
            // The act-boss flag wins when both flags are set. Each counter stops at long.MaxValue.
            if (isActBoss)
                incrementSaturated(ref _leaguePreviewActBossKills);
            else if (isStageBoss)
                incrementSaturated(ref _leaguePreviewStageBossKills);
            else
                incrementSaturated(ref _leaguePreviewNormalKills);
            // Totals are rebuilt from the counts on every kill, so rune bonuses read now also
            // apply to earlier kills of the stage.
            recalculateOnlineLeagueKillRawTotals();

            long newWholeGold = floorLeaguePreview(_leagueGoldPreviewRawTotal);
            if (newWholeGold > _leagueGoldPreviewWhole)
            {
                visibleGold = newWholeGold - _leagueGoldPreviewWhole;
            }
            _leagueGoldPreviewWhole = newWholeGold;
            // The display delta holds the whole gold for the stage so far, not this kill's
            // increment.
            _fieldKillGoldDisplayDelta = newWholeGold;
            // Listeners are raised only when visible gold grew, and receive 0 as the amount.
            if (visibleGold > 0)
            {
                raiseGuardedEach<MoneyAcquiredHandler>("MoneyKill", MoneyAcquiredEvent,
                    handler => handler(ItemType.GOLD, 0));
            }

            // Gold is already handled, so an empty party skips only the experience part.
            if (_leagueExpPreviewPartyCount <= 0) return;
            foreach (KeyValuePair<CreatureType, LeagueExpPreviewMember> kv in _leagueExpPreviewMembers)
            {
                CreatureType ct = kv.Key;
                LeagueExpPreviewMember member = kv.Value;
                int hsID = (((int)ct) - 1) * 100 + 1;
                var hero = Storage.GetHeroStatus(ct, hsID);
                if (hero == null || hero.Level >= 100) continue;

                double target = _leagueExpPreviewRawTotal / _leagueExpPreviewPartyCount * member.OverlevelMult;

                long newWhole = floorLeaguePreview(target);
                if (newWhole > member.PreviewWholeExp)
                {
                    visibleExp = saturatingAdd(visibleExp, newWhole - member.PreviewWholeExp);
                }
                member.PreviewWholeExp = newWhole;

                applyDisplayedExp(ct, hero, member.BaseExp + target);
            }
        }

        /// <summary>
        /// Rebuilds the raw gold and experience totals from the kill counters: normal kills times
        /// the per-kill reward, plus at most one stage-boss reward and one act-boss reward. Does
        /// nothing unless kill counts are in use and common data is loaded.
        /// </summary>
        private void recalculateOnlineLeagueKillRawTotals()
        {
            if (!_leaguePreviewUsesKillCounts || commonData == null) return;

            int contentsId = LeagueStage.GetBattleContentsId(_leagueExpPreviewStage,
                _leagueExpPreviewDifficulty);
            BattleContentsData contents = commonData.GetBattleContentsData(contentsId);
            // An Id of 0 means the contents lookup found nothing; both totals drop to 0, so no
            // reward is previewed.
            if (contents.Id == 0)
            {
                _leagueGoldPreviewRawTotal = 0;
                _leagueExpPreviewRawTotal = 0;
                return;
            }

            double normalGold, normalExp, stageGold, stageExp, actGold, actExp;
            computeLeagueKillRewardRaw(contents, false, false, out normalGold, out normalExp);
            computeLeagueKillRewardRaw(contents, true, false, out stageGold, out stageExp);
            computeLeagueKillRewardRaw(contents, false, true, out actGold, out actExp);

            // Normal kills are capped at waves times monsters per wave party, and a missing or
            // empty party counts none. Example: 5 waves of a 4-monster party cap 30 counted kills
            // at 20.
            long normalKills = _leaguePreviewNormalKills;
            MonsterPartyData party = commonData.GetMonsterParty(
                LeagueStage.GetMonsterPartyId(_leagueExpPreviewStage));
            if (party == null || party.MonsterList == null || party.MonsterList.Count == 0)
            {
                normalKills = 0;
            }
            else
            {
                long normalKillCap = (long)LeagueStage.GetMonsterWaves(
                    _leagueExpPreviewStage, _leagueExpPreviewDifficulty) * party.MonsterList.Count;
                if (normalKills > normalKillCap) normalKills = normalKillCap;
            }

            bool isActBossStage = LeagueStage.IsActBossStage(_leagueExpPreviewStage);
            // Only one boss reward counts, however many kills there were. Only the boss type that
            // matches the stage kind counts: act-boss stages ignore stage-boss kills, and other
            // stages ignore act-boss kills.
            long stageReward = !isActBossStage && _leaguePreviewStageBossKills > 0 ? 1 : 0;
            long actReward = isActBossStage && _leaguePreviewActBossKills > 0 ? 1 : 0;
            _leagueGoldPreviewRawTotal = normalGold * normalKills + stageGold * stageReward +
                actGold * actReward;
            _leagueExpPreviewRawTotal = normalExp * normalKills + stageExp * stageReward +
                actExp * actReward;
        }

        /// <summary>
        /// Experience is the contents Exp divided by 10, times the boss multiplier (8 for a stage
        /// boss, 1 for a normal monster, CUBE_LV2_XP for an act boss). Flat rune bonuses are then
        /// added and the result is scaled by the summed percent bonuses. Example: Exp 500 for a
        /// stage boss, flat bonus 10, 20 percent gives (50 * 8 + 10) * 1.2 = 492. Gold comes from
        /// ComputeLeagueKillGoldRaw.
        /// </summary>
        private void computeLeagueKillRewardRaw(BattleContentsData contents,
            bool isStageBoss, bool isActBoss, out double gold, out double exp)
        {
            double bossMult = isActBoss ? CUBE_LV2_XP : (isStageBoss ? 8.0 : 1.0);
            gold = ComputeLeagueKillGoldRaw(contents, isStageBoss, isActBoss);
            double expBonus = GetRuneBonus(RuneEffectType.MONSTER_EXP_ADD);
            if (isActBoss) expBonus += GetRuneBonus(RuneEffectType.ACT_BOSS_EXP_ADD);
            else if (isStageBoss) expBonus += GetRuneBonus(RuneEffectType.STAGE_BOSS_EXP_ADD);
            else expBonus += GetRuneBonus(RuneEffectType.NORMAL_MONSTER_EXP_ADD);

            double expPct = GetRuneBonus(RuneEffectType.MONSTER_EXP_PERCENT) +
                GetRuneBonus(RuneEffectType.ALL_PET_EXP_PERCENT);
            exp = contents.Exp / 10.0 * bossMult + expBonus;
            // Scaling applies only when the summed percent is positive, so a zero or negative sum
            // leaves exp as is.
            if (expPct > 0) exp *= 1.0 + expPct * 0.01;
        }

        /// <summary>
        /// Base coin before runes: the contents Gold divided by 10. For an act boss with an id
        /// above 1, the previous contents' gold is used as prevGold; otherwise prevGold equals the
        /// stage gold. Both rule values start at 0 and are passed unchanged when ruleServer is
        /// null.
        /// </summary>
        private double computeLeagueBaseCoin(BattleContentsData contents, bool isStageBoss, bool isActBoss)
        {
            int difficulty = LeagueStage.GetDifficultyFromContentsId(contents.Id);
            double stageGold = contents.Gold / 10.0;
            double prevGold = isActBoss && contents.Id > 1 ?
                commonData.GetBattleContentsData(contents.Id - 1).Gold / 10.0 : stageGold;
            double stageBossRule = 0;
            double actBossRatio = 0;
            if (commonData.ruleServer != null)
            {
                commonData.ruleServer.TryGetValue(CoinRewardRules.StageBossRule(difficulty), out stageBossRule);
                commonData.ruleServer.TryGetValue("ACT_BOSS_COIN_STAGE_RATIO", out actBossRatio);
            }
            return CoinRewardRules.BaseCoin(stageGold, prevGold, isStageBoss, isActBoss, difficulty,
                stageBossRule, actBossRatio);
        }

        /// <summary>
        /// Runs the coin formula, then applies the relic percent only to the part above the flat
        /// per-type coin add. Example: a result of 110 that includes a flat 10, with a relic
        /// percent of 10, gives 100 * 1.1 + 10 = 120. Act bosses use no flat add, so the relic
        /// scales the whole result.
        /// </summary>
        internal double ComputeLeagueKillGoldRaw(BattleContentsData contents,
            bool isStageBoss, bool isActBoss)
        {
            double bossMult = GetRuneBonus(isActBoss ? RuneEffectType.ACT_BOSS_COIN_PERCENT :
                (isStageBoss ? RuneEffectType.STAGE_BOSS_COIN_PERCENT : RuneEffectType.NORMAL_MONSTER_COIN_PERCENT));
            double coinBonus = isActBoss ? 0 : GetRuneBonus(isStageBoss ?
                RuneEffectType.STAGE_BOSS_COIN_ADD : RuneEffectType.NORMAL_MONSTER_COIN_ADD);
            double coinResult = CoinRewardRules.Compute(
                computeLeagueBaseCoin(contents, isStageBoss, isActBoss),
                GetRuneBonus(RuneEffectType.MONSTER_COIN_ADD), bossMult,
                GetRuneBonus(RuneEffectType.MONSTER_COIN_PERCENT) +
                    GetRuneBonus(RuneEffectType.CORRUPTED_PROPERTY_COIN_PERCENT),
                coinBonus);

            // The relic percent is the level at index 0 of ActiveBattleRelicLevels times the rule
            // value for RelicRules.RateKey(1).
            double coinPlusPct = ActiveBattleRelicLevels[0] *
                commonData.GetRuleServer(RelicRules.RateKey(1));
            return (coinResult - coinBonus) * (1 + coinPlusPct * 0.01) + coinBonus;
        }

        // ── 온라인 필드 처치 표시의 64비트 포화 ─────────────────────────
        private static void incrementSaturated(ref long value)
        {
            // Stops at long.MaxValue instead of wrapping to a negative value.
            if (value != long.MaxValue) value += 1;
        }

        /// <summary>
        /// Values below 1 return 0; NaN also returns 0 because the comparison is false.
        /// 9.223372036854775808E18 is 2^63, the first double above long.MaxValue. Values from there
        /// up return long.MaxValue, because casting them to long gives an unspecified result.
        /// </summary>
        private static long floorLeaguePreview(double value)
        {
            if (!(value >= 1)) return 0;
            return value >= 9.223372036854775808E18 ? long.MaxValue :
                (long)Math.Floor(value);
        }

        private static long saturatingAdd(long left, long right)
        {
            // A non-positive right side leaves left unchanged, so only growth is added, and
            // overflow clamps to long.MaxValue.
            if (right <= 0) return left;
            return left > long.MaxValue - right ? long.MaxValue : left + right;
        }

        // ── 결과창 전용 이산 경험치 미리보기 ─────────────────────
        public long CompleteLeagueExpStage(int stage, int difficulty)
        {
            if (OnlineMode.Enabled) return 0;
            if (!_leagueExpPreviewActive) return 0;
            if (_leagueExpPreviewRawTotal <= 0) return 0;

            int clampedStage = stage < 1 ? 1 : stage;
            int clampedDiff = difficulty < 1 ? 1 : difficulty;

            // 시작한 콘텐츠와 완료 콘텐츠가 다르면 지급하지 않는다(시작/완료 분리 가드).
            if (_leagueExpPreviewStage != clampedStage || _leagueExpPreviewDifficulty != clampedDiff)
            {
                return 0;
            }

            // false skips the preview rebuild, since the preview is cleared right after.
            long gained = GiveDiscreteStageExp(_leagueExpPreviewRawTotal, clampedStage, clampedDiff, false);

            // _leagueExpPreviewPartyCount is left as is; GetPendingClassExp still returns 0
            // because the preview is now inactive.
            _leagueExpPreviewActive = false;
            _leagueExpPreviewRawTotal = 0;
            _leagueExpPreviewMembers.Clear();
            _leagueGoldPreviewRawTotal = 0;
            _leagueGoldPreviewWhole = 0;
            _leaguePreviewUsesKillCounts = false;
            _leaguePreviewNormalKills = 0;
            _leaguePreviewStageBossKills = 0;
            _leaguePreviewActBossKills = 0;
            _fieldKillGoldDisplayDelta = 0;
            // 표시값을 실제 저장 경험치에 맞춘다.
            for (CreatureType ct = CreatureType.KNIGHT; ct <= CreatureType.ARCHER; ct++)
            {
                HeroStatusProperty hero = Storage.GetHeroStatus(ct, (((int)ct) - 1) * 100 + 1);
                if (hero == null) continue;
                _authoritativeDisplayExpByType[ct] = hero.Exp;
                _displayExpByType[ct] = hero.Exp;
            }
            return gained;
        }

        // 같은 콘텐츠의 누적 필드 경험치를 이산 지급한다.
        private long GiveDiscreteStageExp(double totalRawExp, int stage, int difficulty, bool preserveActiveKillPreview = true)
        {
            if (totalRawExp <= 0 || Storage == null) return 0;

            var partyMembers = new List<CreatureType>();
            for (CreatureType ct = CreatureType.KNIGHT; ct <= CreatureType.ARCHER; ct++)
            {
                if (!IsClassUnlocked(ct)) continue;
                if (Storage.GetEquippedHero(ct) != null) partyMembers.Add(ct);
            }
            if (partyMembers.Count <= 0) return 0;

            long totalGained = 0;
            foreach (CreatureType ct in partyMembers)
            {
                int hsID = (((int)ct) - 1) * 100 + 1;
                HeroStatusProperty hero = Storage.GetHeroStatus(ct, hsID);
                if (hero == null || hero.Level >= 100) continue;

                // 파티 분할은 감쇠 전, 초과 레벨 감쇠는 파티 분할 후에 적용한다.
                double expGain = totalRawExp / partyMembers.Count;
                double effExpGain = expGain * GetOverlevelExpMult(ct, stage, difficulty);

                // Gains below 1 are raised to 1, so every eligible member receives at least one
                // point.
                long floored = effExpGain >= 1.0 ? (long)Math.Floor(effExpGain) : 1;
                UpdateHeroExp(ct, 0, floored);
                totalGained += floored;

                // 실제 저장 경험치를 기준으로, 미리 보여 준 양보다 뒤로 돌아가지 않게 한다.
                hero = Storage.GetHeroStatus(ct, hsID);
                if (hero != null)
                {
                    double existing;
                    _displayExpByType.TryGetValue(ct, out existing);
                    _displayExpByType[ct] = Math.Max(existing, hero.Exp);
                    _authoritativeDisplayExpByType[ct] = hero.Exp;
                }
            }

            // Rebuilds the preview on top of the new stored values when the caller keeps the kill
            // preview alive.
            if (preserveActiveKillPreview) refreshActiveLeagueExpPreviewFromCurrentState();
            return totalGained;
        }

        private void refreshActiveLeagueExpPreviewFromCurrentState()
        {
            rebuildActiveLeagueExpPreviewFromCurrentState();
        }

        /// <summary>
        /// Whole gold previewed for the current stage's online kills; 0 after any reset.
        /// </summary>
        public long FieldKillGoldDisplayDelta { get { return _fieldKillGoldDisplayDelta; } }

        /// <summary>
        /// 결과창/경험치 UI용 표시값. 프리뷰가 없으면 기존 서버 경험치를 그대로 보여준다.
        /// </summary>
        public long GetDisplayedHeroExp(CreatureType type, HeroStatusProperty hero)
        {
            return (long)Math.Floor(GetDisplayedHeroExpExact(type, hero));
        }

        public double GetDisplayedHeroExpExact(CreatureType type, HeroStatusProperty hero)
        {
            // Returns 0 for a null hero. With no entry for the type it returns stored Exp, and it
            // never returns less than stored Exp.
            if (hero == null) return 0;
            double displayed;
            if (!_displayExpByType.TryGetValue(type, out displayed)) return hero.Exp;
            return displayed < hero.Exp ? hero.Exp : displayed;
        }

        public long GetPendingLeagueHeroExp(CreatureType type, HeroStatusProperty hero)
        {
            // Heroes that are missing or at level 100 have nothing pending.
            if (hero == null || hero.Level >= 100) return 0;
            return GetPendingClassExp(type);
        }

        public long GetPendingClassMasteryExp(CreatureType type, HeroStatusProperty hero)
        {
            // For base-class heroes, passes pending class experience, the current level and Exp,
            // and the total experience for level 100 of the hero's grade to
            // ClassMasteryRules.EligibleExp. Returns 0 when the hero is not a base class or
            // creature data is missing.
            if (!ClassMasteryRules.IsBaseClass(hero)) return 0;
            CreatureData data = commonData.GetCreature(hero.DataId);
            if (data == null) return 0;
            return ClassMasteryRules.EligibleExp(GetPendingClassExp(type), hero.Level, hero.Exp,
                (long)commonData.GetLevelTotalEXP(100, data.Grade));
        }

        /// <summary>
        /// Same per-member target as accumulation, rounded like GiveDiscreteStageExp: a positive
        /// value below 1 gives 1, larger values floor, and values of 2^63 or more saturate.
        /// Example: total 10, party 4, multiplier 1.0 gives 2.5, so 2.
        /// </summary>
        private long GetPendingClassExp(CreatureType type)
        {
            if (!_leagueExpPreviewActive || _leagueExpPreviewPartyCount <= 0 ||
                _leagueExpPreviewRawTotal <= 0) return 0;
            LeagueExpPreviewMember member;
            if (!_leagueExpPreviewMembers.TryGetValue(type, out member)) return 0;
            double raw = _leagueExpPreviewRawTotal / _leagueExpPreviewPartyCount *
                member.OverlevelMult;
            if (!(raw > 0)) return 0;
            if (raw >= 9.223372036854775808E18) return long.MaxValue;
            return raw < 1 ? 1 : (long)Math.Floor(raw);
        }

        public void DiscardLegacyLeagueKillDisplay()
        {
            // Passes no generation, so the discard always runs, and gold listeners are notified.
            discardLeagueKillDisplay(null, true);
        }

        private void markLeagueKillDisplayForSettlement(int expectedGeneration)
        {
            // A stale generation leaves the settlement marker unchanged.
            if (expectedGeneration == _leagueExpPreviewGeneration)
                _leagueExpPreviewSettlementGeneration = expectedGeneration;
        }

        private void clearLeagueKillDisplaySettlementMarker(int expectedGeneration)
        {
            // Clears the marker only while it still belongs to the given generation.
            if (_leagueExpPreviewSettlementGeneration == expectedGeneration)
                _leagueExpPreviewSettlementGeneration = null;
        }

        /// <summary>
        /// A stale expected generation returns without resetting anything. A null or current one
        /// resets all preview and kill state and bumps the generation, so responses tied to the old
        /// one no longer match. Displayed experience is reset to whichever is higher, the
        /// authoritative value or stored Exp.
        /// </summary>
        private void discardLeagueKillDisplay(int? expectedGeneration, bool notifyGold = true)
        {
            if (expectedGeneration.HasValue && expectedGeneration.Value != _leagueExpPreviewGeneration)
            {
                // 오래된 완료 요청은 정산 표시를 지우지 않되, 의도가 더 이상 성립하지 않으면 표식을 닫는다.
                if (_leagueExpPreviewSettlementGeneration == expectedGeneration)
                    _leagueExpPreviewSettlementGeneration = null;
                return;
            }

            // 명시된 정산 표식이 아닌 같은 스테이지 재입장/사망/포기는 오래된 응답을 무효화한다.
            if (!_leagueExpPreviewSettlementGeneration.HasValue ||
                _leagueExpPreviewSettlementGeneration.Value == _leagueExpPreviewGeneration)
            {
                _leagueExpPreviewSettlementGeneration = null;
            }
            ++_leagueExpPreviewGeneration;

            // Read before zeroing, so listeners are told only when gold was actually on display.
            bool hadGoldDisplay = _fieldKillGoldDisplayDelta != 0;
            _leagueExpPreviewActive = false;
            _leagueExpPreviewRawTotal = 0;
            _leagueExpPreviewMembers.Clear();
            _leagueExpPreviewPartyCount = 0;
            _leagueGoldPreviewRawTotal = 0;
            _leagueGoldPreviewWhole = 0;
            _leaguePreviewUsesKillCounts = false;
            _leaguePreviewNormalKills = 0;
            _leaguePreviewStageBossKills = 0;
            _leaguePreviewActBossKills = 0;
            _fieldKillGoldDisplayDelta = 0;
            if (hadGoldDisplay && notifyGold)
            {
                raiseGuardedEach<MoneyAcquiredHandler>("MoneyKillDiscard", MoneyAcquiredEvent,
                    handler => handler(ItemType.GOLD, 0));
            }

            if (Storage == null) return;
            for (CreatureType ct = CreatureType.KNIGHT; ct <= CreatureType.ARCHER; ct++)
            {
                HeroStatusProperty hero = Storage.GetHeroStatus(ct, (((int)ct) - 1) * 100 + 1);
                if (hero == null) continue;
                double authoritative;
                // The authoritative value is raised to stored Exp when lower or missing. The
                // display takes the same value, which drops the preview overshoot.
                if (!_authoritativeDisplayExpByType.TryGetValue(ct, out authoritative) || authoritative < hero.Exp)
                    authoritative = hero.Exp;
                _authoritativeDisplayExpByType[ct] = authoritative;
                _displayExpByType[ct] = authoritative;
            }
        }

        /// <summary>
        /// Raises a class's displayed experience toward displayExp, never lowering an existing
        /// entry. The value is bounded below by stored Exp and above by the experience that ends
        /// the current level (total for the level plus the requirement for the next). Example: a
        /// total of 1000 and a next requirement of 200 cap the display at 1200, even for 1500.
        /// Returns unchanged when creature data is missing.
        /// </summary>
        private void applyDisplayedExp(CreatureType type, HeroStatusProperty hero, double displayExp)
        {
            // 결과창은 실제 저장 경험치보다 뒤로 갈 수 없다.
            CommonData data = SingletonObject<DataGame>.Instance.CommonData;
            CreatureData creature = data.GetCreature(hero.DataId);
            if (creature == null) return;

            if (displayExp < hero.Exp) displayExp = hero.Exp;
            double levelCap = data.GetLevelTotalEXP(hero.Level, creature.Grade) +
                data.GetLevelRequireEXP(hero.Level + 1, creature.Grade);
            double existing;
            if (displayExp >= levelCap)
            {
                _displayExpByType.TryGetValue(type, out existing);
                _displayExpByType[type] = Math.Max(existing, levelCap);
                return;
            }

            _displayExpByType.TryGetValue(type, out existing);
            _displayExpByType[type] = Math.Max(existing, displayExp);
        }
        /// <summary>
        /// Rebuilds displayed and authoritative experience from Storage. With preserveServerDisplay
        /// false, the whole preview and any settlement marker are reset first. With true, a
        /// settlement marker for the current generation triggers a discard without a gold notice.
        /// If the preview is still active after that, previous authoritative values above stored
        /// Exp are kept, and the gold preview survives.
        /// </summary>
        private void CaptureFieldExpBases(bool preserveServerDisplay = true)
        {
            if (!preserveServerDisplay)
            {
                // Storage 초기화는 이전 스테이지의 늦은 정산 표식까지 지운다.
                _leagueExpPreviewSettlementGeneration = null;
                _leagueExpPreviewGeneration++;
                _leagueExpPreviewActive = false;
                _leagueExpPreviewRawTotal = 0;
                _leagueExpPreviewPartyCount = 0;
                _leagueExpPreviewMembers.Clear();
                _leaguePreviewUsesKillCounts = false;
                _leaguePreviewNormalKills = 0;
                _leaguePreviewStageBossKills = 0;
                _leaguePreviewActBossKills = 0;
            }
            else if (_leagueExpPreviewSettlementGeneration.HasValue &&
                _leagueExpPreviewSettlementGeneration.Value == _leagueExpPreviewGeneration)
            {
                // 실제 결과 정산만 완료 visual이 끝나는 곳에서 이 경로로 보호를 해제한다.
                discardLeagueKillDisplay(_leagueExpPreviewGeneration, false);
            }

            // The copy is taken before both maps are cleared below; otherwise the protected values
            // would be lost.
            bool preserveProtectedExisting = preserveServerDisplay && _leagueExpPreviewActive;
            Dictionary<CreatureType, double> protectedExisting = preserveProtectedExisting ?
                new Dictionary<CreatureType, double>(_authoritativeDisplayExpByType) : null;
            _displayExpByType.Clear();
            _authoritativeDisplayExpByType.Clear();
            if (!preserveProtectedExisting)
            {
                _leagueGoldPreviewRawTotal = 0;
                _leagueGoldPreviewWhole = 0;
                _fieldKillGoldDisplayDelta = 0;
            }
            // Without Storage both maps stay empty after the clear.
            if (Storage == null) return;

            for (CreatureType ct = CreatureType.KNIGHT; ct <= CreatureType.ARCHER; ct++)
            {
                int hsID = (((int)ct) - 1) * 100 + 1;
                var hero = Storage.GetHeroStatus(ct, hsID);
                if (hero == null) continue;

                double display = hero.Exp;
                double protectedValue;
                if (protectedExisting != null && protectedExisting.TryGetValue(ct, out protectedValue) &&
                    protectedValue > display) display = protectedValue;
                _authoritativeDisplayExpByType[ct] = display;
                _displayExpByType[ct] = display;
            }

            // 사망/포기 뒤 만료된 서버 저장을 다시 읽을 때는 이전 첫 처치의 비교 기준이 남아 있지 않도록 프리뷰도 재시작한다.
            if (_leagueExpPreviewActive) rebuildActiveLeagueExpPreviewFromCurrentState();
        }

        // ── 서버 기준 콘텐츠 선택 (debounce + 실패 시 서버 값으로 확정) ──

        /// <summary>
        /// 서버에 선택 중계를 요청한다. 연속 호출은 마지막 값으로 합쳐지고(debounce),
        /// 서버 선택값과 이미 같으면 아무 요청도 보내지 않는다. 오프라인 모드에서는 no-op.
        /// </summary>
        public void SubmitStageSelection(int stage, int difficulty)
        {
            // Offline mode sends nothing.
            if (!OnlineMode.Enabled) return;
            // While a submit is running, the server value may be about to change, so an equal
            // selection is still queued.
            if (_serverSelectionKnown && _serverSelectedStage == stage && _serverSelectedDifficulty == difficulty
                && !_selectionSubmitRunning) return;

            // Overwriting the pending pair means only the latest selection is sent next.
            _pendingSelectedStage = stage;
            _pendingSelectedDifficulty = difficulty;
            _selectionSubmitPending = true;
            if (!_selectionSubmitRunning)
                ApiClient.Instance.StartCoroutine(SubmitStageSelectionRoutine());
        }

        /// <summary>
        /// Sends the pending selection repeatedly until no new value arrives during a request, and
        /// stops on a revoked session or lost authentication. Success adopts the selection the
        /// server returns. A non-network failure adopts it only when the response carries data, and
        /// a network error keeps the previous value. The finally block clears the running flag on
        /// every exit from the loop.
        /// </summary>
        private IEnumerator submitSelectRoutine()
        {
            _selectionSubmitRunning = true;
            try
            {
                while (_selectionSubmitPending)
                {
                    if (ApiClient.SessionRevoked || !ApiClient.Instance.IsAuthenticated) break;
                    // Cleared before the request, so a selection made while waiting sets it again
                    // and runs another pass.
                    _selectionSubmitPending = false;
                    int stage = _pendingSelectedStage, diff = _pendingSelectedDifficulty;

                    ApiResult<SelectResult> res = null;
                    yield return ApiClient.Instance.SubmitSelect(stage, diff, ApiClient.NewRequestId(),
                        r => res = r);
                    if (ApiClient.SessionRevoked || !ApiClient.Instance.IsAuthenticated) break;

                    if (res != null && res.Ok && res.Data != null)
                    {
                        _serverSelectionKnown = true;
                        _serverSelectedStage = res.Data.selectedStage;
                        _serverSelectedDifficulty = res.Data.selectedDifficulty;
                    }
                    else if (res == null || res.ErrorCode != "NETWORK_ERROR")
                    {
                        // 실패(네트워크 외)면 서버가 알려준 선택값을 권위로 복원한다.
                        if (res != null && res.Data != null)
                        {
                            _serverSelectionKnown = true;
                            _serverSelectedStage = res.Data.selectedStage;
                            _serverSelectedDifficulty = res.Data.selectedDifficulty;
                        }
                    }
                    // 네트워크 오류는 기존 값 유지 (낙관 UI는 이미 표시됨)
                }
            }
            finally
            {
                _selectionSubmitRunning = false;
            }
        }

        /// <summary>
        /// 서버에서 최신 상태를 받아 Storage에 반영한다 (재진입/복귀 시 권위 스냅샷 적용).
        /// </summary>
        public void RefreshStateFromServer(System.Action onDone = null, bool includeSelection = false,
            bool refreshDlc = false)
        {
            if (!refreshDlc)
            {
                ApiClient.Instance.StartCoroutine(refreshStateRoutine(onDone, includeSelection,
                    null, null, false));
                return;
            }

            // 연속 호출이 조회를 중첩하지 않도록 소유권 재조회는 하나만 실행한다.
            float now = Time.realtimeSinceStartup;
            if (_explicitDlcRefreshRunning || now - _lastExplicitDlcRefreshRealtime < 5f)
            {
                onDone?.Invoke();
                return;
            }
            _explicitDlcRefreshRunning = true;
            _lastExplicitDlcRefreshRealtime = now;
            ApiClient.Instance.StartCoroutine(refreshStateRoutine(
                () => { _explicitDlcRefreshRunning = false; onDone?.Invoke(); }, includeSelection,
                null, null, true));
        }
        public bool IsLayoutSubmitRunning { get { return _layoutSubmitRunning; } }

        private void markLayoutChanged()
        {
            // The local layout is always marked changed; online mode also schedules a server
            // submit.
            Storage.SetDataChanged(PropertySyncType.LAYOUT);
            // 온라인: 배치는 로컬 저장에는 즉시 반영하고, 서버에는 디바운스된 별도 요청으로 확정한다.
            if (OnlineMode.Enabled)
                markLayoutDirtyOnline();
        }

        /// <summary>
        /// 온라인: 기존 debounce/직렬 layoutSubmitRoutine을 재사용해 layout을 전송한다.
        /// 배치 조작을 연달아 해도 1.5초 윈도우 안의 마지막 스냅샷 1회로 뭉쳐 보낸다.
        /// </summary>
        private void markLayoutDirtyOnline()
        {
            // No-op while the session is revoked or unauthenticated, so changes made then are not
            // queued for the server.
            if (ApiClient.SessionRevoked || !ApiClient.Instance.IsAuthenticated) return;
            _layoutDirtyOnline = true;
            if (!_layoutSubmitRunning)
                startLayoutSubmitRoutine();
        }

        private void startLayoutSubmitRoutine()
        {
            // Set before StartCoroutine, which runs the routine up to its first yield at once, so
            // the routine's finally can clear it if it ends immediately.
            _layoutSubmitRunning = true;
            _layoutSubmitCoroutine = ApiClient.Instance.StartCoroutine(layoutSubmitRoutine());
        }

        /// <summary>종료 전 debounce 지연을 건너뛰어 남은 배치를 저장한다.</summary>
        public IEnumerator FlushPendingLayoutForQuit()
        {
            // Returns at once when offline, unauthenticated, without Storage, or when nothing is
            // dirty or running.
            if (!OnlineMode.Enabled || Storage == null || ApiClient.Instance == null ||
                !ApiClient.Instance.IsAuthenticated) yield break;
            if (!_layoutDirtyOnline && !_layoutSubmitRunning) yield break;
            // The flag ends the debounce wait early; the routine then runs until it finishes,
            // checked once per frame.
            _layoutFlushImmediate = true;
            if (!_layoutSubmitRunning) startLayoutSubmitRoutine();
            while (_layoutSubmitRunning) yield return null;
            _layoutFlushImmediate = false;
        }

        /// <summary>강제 종료 직전 pending layout 전송을 즉시 해제한다.</summary>
        public void CancelPendingLayoutFlushForQuit()
        {
            // Stops the coroutine and clears the running state here directly. _layoutDirtyOnline
            // is kept, so the next layout change starts a submit with it still set.
            _layoutFlushImmediate = false;
            if (_layoutSubmitCoroutine != null && ApiClient.Instance != null)
                ApiClient.Instance.StopCoroutine(_layoutSubmitCoroutine);
            _layoutSubmitCoroutine = null;
            _layoutSubmitRunning = false;
        }

        /// <summary>
        /// Each pass clears the dirty flag and waits out the debounce, unless a flush is requested.
        /// It then serializes the current InventoryLayout, or JSON null when there is none, and
        /// submits it unless it equals the last committed JSON. Changes made during the wait or the
        /// request set the flag again and cause another pass. Serialization or submit failures set
        /// it too and wait one real second, retrying with no limit while authenticated.
        /// </summary>
        private IEnumerator layoutSubmitRoutine()
        {
            try
            {
                while (_layoutDirtyOnline)
                {
                    if (ApiClient.SessionRevoked || !ApiClient.Instance.IsAuthenticated) yield break;
                    // Cleared before the wait, so the snapshot taken afterwards includes changes
                    // made in the window, and later changes trigger another pass.
                    _layoutDirtyOnline = false;
                    // 디바운스로 빠른 연타의 요청 수를 줄인다.
                    float submitAt = Time.realtimeSinceStartup + LAYOUT_SUBMIT_DEBOUNCE_SECONDS;
                    while (!_layoutFlushImmediate && Time.realtimeSinceStartup < submitAt)
                    {
                        if (ApiClient.SessionRevoked || !ApiClient.Instance.IsAuthenticated) yield break;
                        yield return null;
                    }
                    JToken snapshot = null;
                    string snapshotJson = null;
                    bool snapshotFailed = false;
                    try
                    {
                        snapshot = Storage != null && Storage.InventoryLayout != null
                            ? JToken.FromObject(Storage.InventoryLayout) : JValue.CreateNull();
                        snapshotJson = snapshot.ToString(Formatting.None);
                    }
                    catch (Exception exception)
                    {
                        // 직렬화에 실패하면 더티 마킹을 유지하고 짧게 대기한 뒤 다시 시도한다.
                        snapshotFailed = true;
                        Debug.LogError("[OnlineLayout] 배치 스냅샷 직렬화 실패(재시도 예약): " + exception);
                    }
                    if (snapshotFailed)
                    {
                        _layoutDirtyOnline = true;
                        yield return new WaitForSecondsRealtime(1f);
                        continue;
                    }
                    // 마지막으로 확정된 스냅샷과 같으면 전송하지 않는다.
                    if (string.Equals(snapshotJson, _lastCommittedLayoutJson, StringComparison.Ordinal))
                        continue;
                    ApiResult<JObject> res = null;
                    yield return ApiClient.Instance.SubmitLayout(snapshot, ApiClient.NewRequestId(),
                        r => res = r, false);
                    if (ApiClient.SessionRevoked || !ApiClient.Instance.IsAuthenticated) break;

                    if (res != null && res.Ok)
                    {
                        _lastCommittedLayoutJson = snapshotJson;
                        if (res.Data != null)
                        {
                            // The stored server version only moves forward; a missing dataVersion
                            // counts as 0 and changes nothing.
                            long dataVersion = res.Data.Value<long?>("dataVersion") ?? 0L;
                            if (dataVersion > _lastServerStateVersion) _lastServerStateVersion = dataVersion;
                        }
                    }
                    else
                    {
                        Debug.LogWarning("[OnlineLayout] 배치 저장 실패(재시도 예약): " + (res == null ? "null" : res.ErrorCode));
                        _layoutDirtyOnline = true;
                        yield return new WaitForSecondsRealtime(1f);
                    }
                    snapshotJson = null;
                }
            }
            finally
            {
                // Resets every flag on exit, including the flush request, so a later call starts
                // fresh.
                _layoutFlushImmediate = false;
                _layoutSubmitCoroutine = null;
                _layoutSubmitRunning = false;
            }
        }

        // 같은 세션 동안 일정 주기로 DLC 소유권을 재확인해, 구매·환불을 재로그인 없이 반영한다.
        private bool IsDlcOwnershipRefreshDue()
        {
            // True once the interval has passed since the last probe started.
            return Time.realtimeSinceStartup - _lastDlcOwnershipRefreshRealtime
                >= DLC_OWNERSHIP_REFRESH_INTERVAL_SECONDS;
        }

        /// <summary>
        /// Asks the server for ownership together with the last known data version; on failure it
        /// logs and ends. On success it compares three ownership hints, applies them, and runs a
        /// full state refresh when any hint changed or the server reports changed state with a
        /// newer version.
        /// </summary>
        private IEnumerator refreshDlcOwnershipRoutine()
        {
            // 판정이 진행 중이면 건너뛴다 — 주기가 닿으면 곧 다시 호출된다.
            if (_dlcOwnershipProbeRunning) yield break;
            _dlcOwnershipProbeRunning = true;
            // 판정을 시작했으면 응답 성패와 무관하게 주기를 넘긴다(다음 조회는 주기 후).
            _lastDlcOwnershipRefreshRealtime = Time.realtimeSinceStartup;
            try
            {
                long known = _lastServerStateVersion;
                ApiResult<PlayerOwnershipDto> res = null;
                yield return ApiClient.Instance.GetPlayerOwnership(known, false,
                    r => { res = r; });
                if (res == null || !res.Ok || res.Data == null)
                {
                    Debug.LogWarning("[DlcOwnership] 경량 확인 실패: " + (res == null ? "null" : res.ErrorCode));
                    yield break;
                }
                // Compared before ApplyDlcOwnershipHints overwrites the hints, so the check sees
                // the old values.
                bool hintChanged = ownershipHintChanged(AutomationOwnershipHint, res.Data.automationOwnership)
                    || ownershipHintChanged(SpacePackOwnershipHint, res.Data.spacePackOwnership)
                    || ownershipHintChanged(SupporterOwnershipHint, res.Data.supporterOwnership);
                // 소유권 힌트를 갱신한다.
                ApplyDlcOwnershipHints(res.Data.automationOwnership, res.Data.spacePackOwnership,
                    res.Data.supporterOwnership);
                // Both are required: a changed-state flag whose version is not newer than the
                // known one is ignored.
                bool stateChanged = res.Data.stateChanged && res.Data.dataVersion > _lastServerStateVersion;
                if (hintChanged || stateChanged)
                {
                    yield return refreshStateRoutine();
                }
            }
            finally
            {
                _dlcOwnershipProbeRunning = false;
            }
        }
    }
}
