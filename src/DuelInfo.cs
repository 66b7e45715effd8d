/*
 * Fills a two-sided battle plate comparing the team tagged Character with the side tagged Monster.
 * Update refreshes at most every 0.2 seconds. On each refresh it sums damage, reads current HP
 * against maxima cached after the first positive sum, and writes names, league icons and damage
 * text. Elapsed time grows only while the battle reports InBattle. OnEnable resets the elapsed
 * time, the cached maxima, both bars and all text.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using TMPro;

namespace TordeTec
{
    // Head-to-head plate shown during a battle.  The number shown for each team is
    // the running damage it has dealt, readable against the time the battle has
    // run so far.
    public class DuelInfo : MonoBehaviour
    {
        public Slider mySlider;
        public Slider opponentSlider;
        public TextMeshProUGUI myName;
        public TextMeshProUGUI opponentName;
        public TextMeshProUGUI myTotalDamage;
        public TextMeshProUGUI opponentTotalDamage;
        public Image myLeagueIcon;
        public Image opponentLeagueIcon;

        /// <summary>
        /// Seconds counted while InBattle, used as the divisor for DPS.
        /// </summary>
        float elapsed;
        /// <summary>
        /// Countdown to the next refresh. Starting at 0 makes the first Update after enabling
        /// refresh at once.
        /// </summary>
        float refreshIn;
        /// <summary>
        /// Once a side's sum is positive it is kept, so later deaths or removals don't shrink the
        /// bar's denominator. A sum of 0 is retried on every refresh.
        /// </summary>
        double ownMaxHp;
        double opponentMaxHp;

        void OnEnable()
        {
            elapsed = refreshIn = 0;
            ownMaxHp = opponentMaxHp = 0;
            SetSlider(mySlider, 100);
            SetSlider(opponentSlider, 100);
            SetText(myName, "");
            SetText(opponentName, "");
            SetText(myTotalDamage, "0");
            SetText(opponentTotalDamage, "0");
        }

        void Update()
        {
            var battle = SingletonObject<Battle>.Instance;
            if (null == battle) return;

            if (battle.InBattle) elapsed += Time.deltaTime;
            refreshIn -= Time.deltaTime;
            if (0 < refreshIn) return;
            // Resetting to a fixed 0.2 s rather than adding to the remainder means one long frame
            // triggers only a single refresh.
            refreshIn = 0.2f;

            double ownDamage = SumDamage(battle, "Character");
            double opponentDamage = SumDamage(battle, "Monster");

            if (0 >= ownMaxHp) ownMaxHp = SumHp(battle, "Character", true);
            if (0 >= opponentMaxHp) opponentMaxHp = SumHp(battle, "Monster", true);
            SetSlider(mySlider, HealthPercent(SumHp(
                battle, "Character", false), ownMaxHp));
            SetSlider(opponentSlider, HealthPercent(SumHp(
                battle, "Monster", false), opponentMaxHp));

            SetText(myName, SingletonObject<Player>.Instance != null ? SingletonObject<Player>.Instance.UserName : "");
            var opponent = battle.LeagueOpponentStorage;
            SetText(opponentName, opponent != null ? opponent.UserName : "");
            // League icons are set only during league playback. The opponent's icon comes from the
            // league that matches their rating, and is set only when opponent data exists.
            if (battle.HasLeaguePlayback)
            {
                if (myLeagueIcon != null) myLeagueIcon.sprite = LeagueArenaPresentation.Icon(battle.LeagueData);
                if (opponentLeagueIcon != null && null != opponent)
                    opponentLeagueIcon.sprite = LeagueArenaPresentation.Icon(
                        SingletonObject<DataGame>.Instance.CommonData.GetLeague(opponent.RankingProp.Rating));
            }
            SetText(myTotalDamage, FormatDamage(ownDamage));
            SetText(opponentTotalDamage, FormatDamage(opponentDamage));
        }

        string FormatDamage(double damage)
        {
            // Before any battle time has passed the text is just 0, which avoids dividing by zero.
            // With 5000 damage after 10 s, the total is followed by " / " and a rate of 500, then
            // " DPS".
            if (0 >= elapsed) return "0";
            return damage.ToDamageString() + " / " + (damage / elapsed).ToDamageString() + " DPS";
        }

        static double SumDamage(Battle battle, string tag)
        {
            // League playback takes team totals from Battle. Otherwise each non-null unit's
            // TotalAttackDamage is summed.
            if (battle.HasLeaguePlayback) return battle.GetLeagueTeamDamage(tag);
            double sum = 0;
            for (int i = 0; i < battle.GetBattleUnitCount(tag); i++)
            {
                var unit = battle.GetBattleUnit(tag, i);
                if (unit != null) sum += unit.TotalAttackDamage;
            }
            return sum;
        }

        static void SetText(TextMeshProUGUI text, string value)
        {
            if (text != null) text.text = value;
        }

        static float HealthPercent(double hp, double maximum)
        {
            if (0 >= maximum) return 0;
            // The result is clamped to 0–100: 750 of 1000 gives 75, and HP above the cached
            // maximum stays at 100.
            return Mathf.Clamp01((float)(hp / maximum)) * 100;
        }

		static double SumHp(Battle battle, string tag, bool maximum)
		{
			double sum = 0;
			for (int i = 0; i < battle.GetBattleUnitCount(tag); i++)
			{
				var unit = battle.GetBattleUnit(tag, i);
				if (unit == null) continue;
				// Maximum mode sums every listed unit. Current mode sums only units that are
				// active and not dead, counting negative HP as 0.
				if (maximum) sum += unit.BattleParam.Hp;
				else if (unit.gameObject.activeSelf && !unit.IsDied()) sum += System.Math.Max(0d, unit.PlayBattleParam.Hp);
			}
			return sum;
		}

        static void SetSlider(Slider slider, float value)
        {
            if (slider != null) slider.value = value;
        }
    }
}
