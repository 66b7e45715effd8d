using System;
using GameStruct;

namespace TordeTec
{
    /// <summary>
    /// The countdown of a league playback. During the last LEAGUE_BLOOD_CURSE_LEAD_SECONDS of the
    /// time limit the blood curse is on: every LEAGUE_BLOOD_CURSE_TICK_SECONDS each living unit
    /// loses LEAGUE_BLOOD_CURSE_MAX_HP_PERCENT of its max HP. When the time is up, the match ends.
    /// The curse settings are the rule_server values the league screen shows.
    /// </summary>
    public sealed class LeagueCombatClock
    {
        private readonly double _limit;
        private readonly double _curseStart;
        private readonly double _curseTick;
        private readonly double _curseMaxHpPercent;
        private double _elapsed;
        private int _cursesApplied;
        private bool _cursed;

        public LeagueCombatClock(LeagueCombatRules rules)
        {
            _limit = rules != null ? Math.Max(0.0, (double)rules.TimeLimitSeconds) : 0.0;
            double lead = Rule("LEAGUE_BLOOD_CURSE_LEAD_SECONDS");
            _curseTick = Rule("LEAGUE_BLOOD_CURSE_TICK_SECONDS");
            _curseMaxHpPercent = Rule("LEAGUE_BLOOD_CURSE_MAX_HP_PERCENT");
            _curseStart = lead > 0.0 ? Math.Max(0.0, _limit - lead) : _limit;
        }

        public double Remaining => Math.Max(0.0, _limit - _elapsed);
        public bool Expired => _elapsed >= _limit;
        /// <summary>Curse ticks that fell due during the last Advance.</summary>
        public int CurseTicksDue { get; private set; }

        /// <summary>
        /// Moves the clock on. Returns true once, on the step where the curse phase begins.
        /// </summary>
        public bool Advance(float deltaTime)
        {
            if (deltaTime > 0f)
                _elapsed = Math.Min(_limit, _elapsed + deltaTime);
            CurseTicksDue = 0;
            bool began = false;
            if (!_cursed && _elapsed >= _curseStart && _curseStart < _limit)
            {
                _cursed = true;
                began = true;
            }
            if (_cursed && _curseTick > 0.0 && _curseMaxHpPercent > 0.0)
            {
                // Tick n falls due curseTick * n seconds after the curse began.
                int due = (int)Math.Floor((_elapsed - _curseStart) / _curseTick);
                if (due > _cursesApplied)
                {
                    CurseTicksDue = due - _cursesApplied;
                    _cursesApplied = due;
                }
            }
            return began;
        }

        /// <summary>Damage of one curse tick to a unit with the given max HP.</summary>
        public double CurseDamage(double maxHp)
        {
            if (maxHp <= 0.0 || double.IsNaN(maxHp))
                return 0.0;
            return maxHp * _curseMaxHpPercent * 0.01;
        }

        private static double Rule(string key)
        {
            CommonData data = SingletonObject<DataGame>.Instance != null ? SingletonObject<DataGame>.Instance.CommonData : null;
            if (data == null)
                return 0.0;
            double value = data.GetRuleServer(key);
            return double.IsNaN(value) || value < 0.0 ? 0.0 : value;
        }
    }
}
