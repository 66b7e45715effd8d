/*
 * Drives the battle HUD's party panel: the hero and enemy party names, the two team HP bars, and
 * per-hero name, attack-dealt and damage-taken rows. A static battle-change event triggers a full
 * reset followed by a rebuild of names and damage rows. Each frame, Update recomputes both HP bars
 * from the live battle units and refreshes the damage rows at most every 0.2 seconds. For staged
 * content types it also rebuilds the enemy name whenever the stage number changes. All game data
 * is read through SingletonObject instances, and the panel keeps only totals and timers of its
 * own.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using TMPro;
using GameStruct;

namespace TordeTec
{
	public class PartyInfo : MonoBehaviour
    {
        /// <summary>
        /// Each team has a front slider showing current HP as a 0..100 percent and a back slider
        /// that trails down after it, so a recent loss shows as a shrinking band.
        /// </summary>
        public Slider   heroSlider;
        public Slider   heroBackSlider;
        public Slider   opponentSlider;
        public Slider   opponentBackSlider;
        public TextMeshProUGUI    heroPartyName;
        public TextMeshProUGUI    enemyPartyName;
        public TextMeshProUGUI    myTotalHp;
        public TextMeshProUGUI    opponentTotalHp;
        public TextMeshProUGUI    leftTime;
        /// <summary>
        /// The three row arrays are indexed by a unit's Type minus 1, and reset writes rows 0..4,
        /// so each array needs at least five entries.
        /// </summary>
        public TextMeshProUGUI[]  heroNameList;
        public TextMeshProUGUI[]  attackList;
        public TextMeshProUGUI[]  damageList;

        /// <summary>
        /// Multiplied by Time.deltaTime to form the lerp factor; at 60 fps, 3 gives about 0.05, so
        /// the back bar closes roughly 5% of the gap per frame.
        /// </summary>
        public float backSliderSpeed = 3;

        /// <summary>
        /// The largest summed max HP seen since the last reset, used as the bar's denominator so
        /// the bar is measured against the biggest party size seen.
        /// </summary>
        private double totalHeroHp;
        private double totalOpponentHp;

        /// <summary>
        /// Stage number the enemy name was last built for; reset sets it to 0, so the next Update
        /// rebuilds the name for staged content types.
        /// </summary>
        private int    prevContentsStage;
        /// <summary>
        /// An unscaled-time deadline; starting at 0 makes the first Update refresh the damage rows
        /// at once.
        /// </summary>
        private float  nextDamageInfoRefresh;
        //---------------------------------------------------------------------
        private void Awake()
        {
            // The event is static, so this subscription is paired with the removal in OnDestroy.
            Battle.BattleChangedEvent += battleChanged;

            reset();
        }
        //---------------------------------------------------------------------
        private void OnDestroy()
        {
            // Without this, the static event would keep a reference to the destroyed component and
            // call into it.
            Battle.BattleChangedEvent -= battleChanged;
        }
        //---------------------------------------------------------------------
        private void reset()
        {
            // Full bars assume the sliders are set up with a 0..100 range, matching the percent
            // written in updateHpSlider.
            heroBackSlider.value     = 100.0f;
            heroSlider.value         = 100.0f;
            opponentSlider.value     = 100.0f;
            opponentBackSlider.value = 100.0f;

            heroPartyName.text = "";
            enemyPartyName.text = "";
            myTotalHp.text       = "0";
            opponentTotalHp.text = "0";

            totalHeroHp = 0;
            totalOpponentHp = 0;
            prevContentsStage = 0;

            // Only five hero rows are cleared, one per class slot.
            for (int i = 0; i < 5; ++i)
            {
                heroNameList[i].text = "";

                attackList[i].text = "0";
                damageList[i].text = "0";
            }
        }
        //---------------------------------------------------------------------
        private void updatePartyName()
        {
            // The hero side always shows the player's user name; content types not handled below
            // leave the enemy name blank, as reset left it.
            heroPartyName.text = SingletonObject<Player>.Instance.UserName;

            if (BattleContentsType.LEAGUE == SingletonObject<Battle>.Instance.BattleContentsType)
            {
                GameStruct.MonsterPartyData monsterPartyData = SingletonObject<DataGame>.Instance.CommonData.GetMonsterParty(SingletonObject<Battle>.Instance.EnemyPartyId);
                if (null != monsterPartyData)
                {
                    enemyPartyName.text = SingletonObject<DataText>.Instance.GetText(monsterPartyData.NameAlias);
                }
            }
            else if (BattleContentsType.PROMOTION == SingletonObject<Battle>.Instance.BattleContentsType)
            {
                // For promotion battles the enemy label names the first boss of the next military
                // rank.
                var militaryRankData = SingletonObject<DataGame>.Instance.CommonData.GetMilitaryRank(SingletonObject<Player>.Instance.GetNextPromotionId());

                var bossId      = militaryRankData.BossList[0];
                var creatureData = SingletonObject<DataGame>.Instance.CommonData.GetCreature(bossId);

                enemyPartyName.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_GAINED_INSIGHT", SingletonObject<DataText>.Instance.GetText(creatureData.NameAlias));
            }
            else if (BattleContentsType.DUNGEON == SingletonObject<Battle>.Instance.BattleContentsType)
            {
                GameStruct.DungeonData dungeonData = SingletonObject<DataGame>.Instance.CommonData.GetDungeonDataByBattleId(SingletonObject<Battle>.Instance.StageNo);
                if(null != dungeonData)
                {
                    // The last two digits of the stage number are the step, so StageNo 1203 shows
                    // step 3.
                    int step = (SingletonObject<Battle>.Instance.StageNo % 100);
                    enemyPartyName.text = string.Format("[{0}] {1}", SingletonObject<DataText>.Instance.GetTextValue("TEXT_CONTENTS_STEP", step), SingletonObject<DataText>.Instance.GetText(SingletonObject<Battle>.Instance.BattleContentsData.BossNameAlias));
                }
            }
            else if (BattleContentsType.RAID == SingletonObject<Battle>.Instance.BattleContentsType)
            {
                GameStruct.RaidData raidData = SingletonObject<DataGame>.Instance.CommonData.GetRaidDataByBattleId(SingletonObject<Battle>.Instance.StageNo);
                if (null != raidData)
                {
                    // Shows the remaining boss count; with MaxStage 10 and 3 kills this reads
                    // "x7".
                    enemyPartyName.text = string.Format("{0} x{1}", SingletonObject<DataText>.Instance.GetText(SingletonObject<Battle>.Instance.BattleContentsData.BossNameAlias), raidData.MaxStage - SingletonObject<Battle>.Instance.NumberOfMonsterKills);
                }
            }
            else if (BattleContentsType.DIMENSION_PLUNDER == SingletonObject<Battle>.Instance.BattleContentsType)
            {
                GameStruct.DimensionPlunderData dimensionPlunderData = SingletonObject<DataGame>.Instance.CommonData.GetDimensionPlunderData(SingletonObject<Battle>.Instance.StageNo);
                if (null != dimensionPlunderData)
                {
                    enemyPartyName.text = string.Format("[{0}] {1}", SingletonObject<DataText>.Instance.GetText("TEXT_DIMENSION_GUARDIAN"), SingletonObject<DataText>.Instance.GetText(SingletonObject<Battle>.Instance.BattleContentsData.BossNameAlias));
                }
            }
            else if (BattleContentsType.TOWER == SingletonObject<Battle>.Instance.BattleContentsType)
            {
                int towerStage = (SingletonObject<Battle>.Instance.StageNo % 100);
                // The tower record only gates the label; the count is 100 minus kills, e.g. 40
                // kills shows "x60".
                GameStruct.DimensionTowerData towerData = SingletonObject<DataGame>.Instance.CommonData.GetDimensionTowerData(towerStage);
                if (null != towerData)
                {
                    enemyPartyName.text = string.Format("{0} x{1}", SingletonObject<DataText>.Instance.GetText(SingletonObject<Battle>.Instance.BattleContentsData.BossNameAlias), 100 - SingletonObject<Battle>.Instance.NumberOfMonsterKills);
                }
            }
            else if (BattleContentsType.DEFENSIVE_BATTLE == SingletonObject<Battle>.Instance.BattleContentsType)
            {
                int stage = (SingletonObject<Battle>.Instance.StageNo % 100);
                GameStruct.DefensiveBattleData defensiveBattleData = SingletonObject<DataGame>.Instance.CommonData.GetDefensiveBattle(stage);
                if (null != defensiveBattleData)
                {
                    enemyPartyName.text = string.Format("{0} x{1}", SingletonObject<DataText>.Instance.GetText(SingletonObject<Battle>.Instance.BattleContentsData.BossNameAlias), 100 - SingletonObject<Battle>.Instance.NumberOfMonsterKills);
                }
            }
            else if (BattleContentsType.LEAGUE_USER == SingletonObject<Battle>.Instance.BattleContentsType)
            {
                // User-league battles show the opposing player's user name directly.
                enemyPartyName.text = SingletonObject<Battle>.Instance.LeagueOpponentStorage.UserName;
            }
        }
        //---------------------------------------------------------------------
        private void updateHeroName()
        {
            // Walks the classes TANKER..HEALER in enum order and skips locked classes or classes
            // with no hero. Each name goes in the row of its class (Type minus 1), matching the
            // damage rows.
            for (GameStruct.CreatureType i = GameStruct.CreatureType.TANKER ; i <= GameStruct.CreatureType.HEALER ; i++)
            {
                if (SingletonObject<Player>.Instance.IsClassUnlocked(i) == false)
                {
                    continue;
                }

                HeroStatusProperty heroStatusProperty = SingletonObject<Player>.Instance.Storage.GetEquippedHero(i);
                if (null == heroStatusProperty)
                {
                    continue;
                }

                GameStruct.CreatureData creatureData = SingletonObject<DataGame>.Instance.CommonData.GetCreature(heroStatusProperty.DataId);
                if (null == creatureData)
                {
                    continue;
                }

                // A hero whose class value is 3 fills row 2, the same row updateDamageInfo uses
                // for that class.
                int index = (int)i - 1;
                heroNameList[index].text = string.Format("Lv.{0} {1}", heroStatusProperty.Level, SingletonObject<DataText>.Instance.GetText(creatureData.NameAlias));
            }
        }
        //---------------------------------------------------------------------
        private void battleChanged(BattleContentsType type)
        {
            // Clearing first means rows for classes that now have no hero stay blank and are not
            // left with the previous battle's values.
            reset();

            updatePartyName();
            updateHeroName();
            updateDamageInfo();
        }
        //---------------------------------------------------------------------
        private void updateHpSlider(string targetTag, TextMeshProUGUI hpText, Slider slider, Slider backSlider, ref double totalHp)
        {
            Battle battle = SingletonObject<Battle>.Instance;

            long numberOfBattleUnit = battle.GetBattleUnitCount(targetTag);

            double totalNowHp = 0;
            double totalMaxHp = 0;

            // Units are fetched by position up to the count, and null slots are skipped rather
            // than ending the loop.
            for (int i = 0; i < (int)numberOfBattleUnit; ++i)
            {
                BattleUnit battleUnit = battle.GetBattleUnit(targetTag, i);
                if (null == battleUnit)
                {
                    continue;
                }

                double nowHp = battleUnit.PlayBattleParam.Hp;
                // Negative HP is clamped so an overkilled unit does not lower the team total below
                // the sum of the survivors.
                if (0 > nowHp)
                {
                    nowHp = 0;
                }

                totalNowHp += nowHp;
                totalMaxHp += battleUnit.BattleParam.Hp;
            }

            // The denominator only grows: with three 1000-HP units the total is 3000, and if one
            // later drops out of the count the bar still divides by 3000.
            if (totalHp < totalMaxHp)
            {
                totalHp = totalMaxHp;
            }
            else
            {
                totalMaxHp = totalHp;
            }

            // The text shows the summed current HP, not the percent.
            hpText.text = totalNowHp.ToDamageString();

            // When nothing is alive, the bar is set straight to 0, which also avoids 0/0 when
            // there are no units.
            if (0 < totalNowHp)
            {
                slider.value = (float)((totalNowHp / totalMaxHp)) * 100.0f;
            }
            else
            {
                slider.value = 0;
            }

            // The back bar only moves down toward the front bar; it is not raised here when the
            // front bar is higher.
            if (slider.value < backSlider.value)
            {
                float tempValue = Mathf.Lerp(backSlider.value, slider.value, Time.deltaTime * backSliderSpeed);

                // Snaps once within 1.5 points: from back 80 and front 50 with a lerp factor of
                // 0.048, the back bar goes to 78.56, which is still far off, so it keeps easing.
                if ((tempValue - 1.5f) < slider.value)
                {
                    backSlider.value = slider.value;
                }
                else
                {
                    backSlider.value = tempValue;
                }
            }
        }
        //---------------------------------------------------------------------
        private void updateDamageInfo()
        {
            for (int i = 0; i < 5; ++i)
            {
                BattleUnit battleUnit = SingletonObject<Battle>.Instance.GetBattleUnit("Character", i);
                if (null == battleUnit)
                {
                    // Stops at the first empty slot, so character units are taken to be packed
                    // from index 0.
                    break;
                }

                // Rows are keyed by unit Type, not slot order, so a unit of Type 1 writes row 0
                // wherever it sits.
                int index = (int)battleUnit.Type - 1;

                attackList[index].text = battleUnit.TotalAttackDamage.ToDamageString();
                damageList[index].text = battleUnit.TotalDamageReceived.ToDamageString();
            }
        }
        //---------------------------------------------------------------------
        private void Update()
        {
            // Both bars are recomputed every frame so the back-bar easing stays smooth.
            updateHpSlider("Character", myTotalHp,       heroSlider,     heroBackSlider,     ref totalHeroHp);
            updateHpSlider("Monster",   opponentTotalHp, opponentSlider, opponentBackSlider, ref totalOpponentHp);

            // Damage refresh
            if (Time.unscaledTime >= nextDamageInfoRefresh)
            {
                // Unscaled time keeps the 0.2-second refresh running even when Time.timeScale is
                // 0.
                nextDamageInfoRefresh = Time.unscaledTime + 0.2f;

                updateDamageInfo();
            }

            BattleContentsType type = SingletonObject<Battle>.Instance.BattleContentsType;
            if (BattleContentsType.DUNGEON == type ||
                BattleContentsType.RAID == type ||
                BattleContentsType.TOWER == type ||
                BattleContentsType.DEFENSIVE_BATTLE == type ||
                BattleContentsType.DIMENSION_PLUNDER == type)
            {
                // These names include stage-derived steps or counts, so a stage change within the
                // same content triggers a rebuild without a full battle-change event.
                if (SingletonObject<Battle>.Instance.StageNo != prevContentsStage)
                {
                    prevContentsStage = SingletonObject<Battle>.Instance.StageNo;

                    updatePartyName();
                }
            }
        }
        //---------------------------------------------------------------------
    } // class PartyInfo

} // namespace TordeTec
