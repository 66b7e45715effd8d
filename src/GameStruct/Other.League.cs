using System;
using System.Collections;
using System.Collections.Generic;
using TordeTec;

namespace GameStruct
{
    /// <summary>One unit of a league party as the server admitted it.</summary>
    [Serializable]
    public sealed class LeagueUnitSnapshot
    {
        /// <summary>A hero class, or CreatureType.MAX for a monster unit.</summary>
        public CreatureType Type;
        public int CreatureId;
        public int HeroLevel;
        public BattleParameter Param;
        public double RevivePercent;
        /// <summary>Action skill deck, one id per slot (0 = empty slot).</summary>
        public short[] Skills;
        /// <summary>Skill id to level.</summary>
        public Dictionary<int, int> SkillLevels;
    }

    /// <summary>
    /// One side of an admitted league match: its owner ("USER" with a user number and name, or
    /// "MONSTER" with a text alias), its rating and the five units it fights with.
    /// </summary>
    [Serializable]
    public sealed class LeaguePartySnapshot
    {
        public const int PARTY_SIZE = 5;

        public string Kind;
        public long UserNo;
        public string Name;
        public string NameAlias;
        public int Rating;
        /// <summary>The owner's relic levels at admission; they give every unit its relic bonus.</summary>
        public byte[] RelicLevels;
        public LeagueUnitSnapshot[] Units;

        /// <summary>
        /// The units as immutable playback units. Throws ArgumentException when the snapshot is
        /// not a valid party, so a bad admission is refused before any battle state changes.
        /// </summary>
        public FrozenLeagueUnit[] FreezeUnits()
        {
            if (Kind != "USER" && Kind != "MONSTER")
                throw new ArgumentException("Unknown league party kind.");
            if (Units == null || Units.Length != PARTY_SIZE)
                throw new ArgumentException("A league party needs exactly five units.");

            RelicContextBonus relics = new RelicContextBonus();
            if (RelicRules.Total(RelicLevels) > 0)
                relics = new RelicRules(SingletonObject<DataGame>.Instance.CommonData.GetRuleServer).Resolve(RelicLevels);

            var seenHeroes = new HashSet<CreatureType>();
            var result = new FrozenLeagueUnit[Units.Length];
            for (int i = 0; i < Units.Length; i++)
            {
                LeagueUnitSnapshot unit = Units[i];
                if (unit == null || unit.CreatureId <= 0 || unit.HeroLevel < 0)
                    throw new ArgumentException("Invalid league unit.");
                bool hero = HeroFormation.IsHeroClass(unit.Type);
                if (!hero && unit.Type != CreatureType.MAX)
                    throw new ArgumentException("Invalid league unit type.");
                // A player's party is made of heroes, one per class.
                if (Kind == "USER" && (!hero || !seenHeroes.Add(unit.Type)))
                    throw new ArgumentException("Invalid league hero party.");
                if (!IsFinite(unit.Param.Hp) || unit.Param.Hp <= 0.0 || !IsFinite(unit.Param.Damage)
                    || !IsFinite(unit.RevivePercent) || unit.RevivePercent < 0.0 || unit.RevivePercent > 100.0)
                    throw new ArgumentException("Invalid league unit parameters.");
                if (unit.SkillLevels != null)
                {
                    foreach (KeyValuePair<int, int> level in unit.SkillLevels)
                    {
                        if (level.Value < 0)
                            throw new ArgumentException("Invalid league skill level.");
                    }
                }
                result[i] = new FrozenLeagueUnit(unit.Type, unit.CreatureId, unit.HeroLevel, unit.Param,
                    relics, unit.RevivePercent, unit.Skills, unit.SkillLevels);
            }
            return result;
        }

        static bool IsFinite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }

    /// <summary>
    /// One online league (campaign) stage attempt: the server start that reserves it, the check
    /// that the party fighting is the party that was started, and its end. Player supplies the
    /// server calls through ISource; Current is the attempt in progress, or null.
    /// </summary>
    public sealed class LeagueStageSession
    {
        /// <summary>Start tries per Prepare (stale-state refreshes and network failures count).</summary>
        public const int MAX_START_TRIES = 3;

        public interface ISource
        {
            long UserNo { get; }
            long Session { get; }
            /// <summary>Version of the last server state the client applied.</summary>
            long StateVersion { get; }
            bool Revoked { get; }
            bool IsCurrentSession(long session);
            /// <summary>Asks the server to start the attempt; onDone always gets a reply.</summary>
            IEnumerator Start(Attempt attempt, Action<StartReply> onDone);
            /// <summary>Reloads server state (with the stage selection when asked); onDone(success).</summary>
            IEnumerator Refresh(long session, bool selection, Action<bool> onDone);
            IEnumerator RetryDelay();
            void NotifyReconnect();
            void NotifyRejected(string code);
        }

        public sealed class Attempt
        {
            public int Stage;
            public int Difficulty;
            /// <summary>API session the attempt belongs to.</summary>
            public long Session;
            public long UserNo;
            /// <summary>Server token of the started battle; null until the start is accepted.</summary>
            public string Token;
            public ActiveStageFormation Formation;
            public BattleStaticObservation StartObservation;
            /// <summary>Relic levels the server started the battle with.</summary>
            public byte[] RelicLevels;
        }

        /// <summary>
        /// The server's answer to a start. Accepted when Token is set; otherwise the flags say
        /// why not, and RejectionCode is set only for a definitive refusal.
        /// </summary>
        public sealed class StartReply
        {
            public bool SelectionRejected;
            public bool StateRejected;
            public string RejectionCode;
            public string Token;
            public int[] Order;
            public int InactiveMask;
            public long DataVersion;
            public BattleStaticObservation Observation;
            public byte[] RelicLevels;
        }

        public Attempt Current { get; private set; }
        /// <summary>True after a start the server refused for good; the battle should not retry.</summary>
        public bool StartBlocked { get; private set; }
        /// <summary>Why the last Confirm failed; null after a successful one.</summary>
        public string ConfirmationFailure { get; private set; }

        /// <summary>
        /// 4xx answers are final (the request itself is refused); a missing answer, a timeout
        /// (408), throttling (429) and server errors (5xx) may succeed on a retry.
        /// </summary>
        public static bool IsDefinitiveRejection(long httpStatus)
        {
            return httpStatus >= 400 && httpStatus < 500 && httpStatus != 408 && httpStatus != 429;
        }

        /// <summary>
        /// Starts a new attempt for the stage (replacing any current one) and reports whether
        /// the server accepted it. A superseded attempt or a changed session reports false.
        /// </summary>
        public IEnumerator Prepare(ISource source, int stage, int difficulty, Action<bool> onReady)
        {
            StartBlocked = false;
            ConfirmationFailure = null;
            if (source == null || source.Revoked)
            {
                Current = null;
                onReady?.Invoke(false);
                yield break;
            }

            var attempt = new Attempt { Stage = stage, Difficulty = difficulty, Session = source.Session, UserNo = source.UserNo };
            Current = attempt;

            for (int tries = 1; ; tries++)
            {
                StartReply reply = null;
                yield return source.Start(attempt, r => reply = r);
                if (!IsLive(source, attempt))
                {
                    Drop(attempt);
                    onReady?.Invoke(false);
                    yield break;
                }

                if (reply != null && !string.IsNullOrEmpty(reply.Token) && reply.DataVersion == source.StateVersion)
                {
                    attempt.Token = reply.Token;
                    attempt.Formation = new ActiveStageFormation(ToOrder(reply.Order), reply.InactiveMask);
                    attempt.StartObservation = reply.Observation;
                    attempt.RelicLevels = reply.RelicLevels != null ? (byte[])reply.RelicLevels.Clone() : null;
                    onReady?.Invoke(true);
                    yield break;
                }

                if (reply != null && reply.SelectionRejected)
                {
                    // The stage is not open on the server: take the server's selection back and
                    // stop until the player or the selection starts a new attempt.
                    yield return source.Refresh(attempt.Session, true, ok => { });
                    Block(attempt);
                    onReady?.Invoke(false);
                    yield break;
                }

                if (reply != null && !string.IsNullOrEmpty(reply.RejectionCode))
                {
                    source.NotifyRejected(reply.RejectionCode);
                    Block(attempt);
                    onReady?.Invoke(false);
                    yield break;
                }

                bool stale = reply != null && (reply.StateRejected || !string.IsNullOrEmpty(reply.Token));
                if (tries >= MAX_START_TRIES)
                {
                    if (!stale)
                        source.NotifyReconnect();
                    Drop(attempt);
                    onReady?.Invoke(false);
                    yield break;
                }

                if (stale)
                {
                    // The server's state is newer than the client's: reload it, then start again.
                    bool refreshed = false;
                    yield return source.Refresh(attempt.Session, false, ok => refreshed = ok);
                    if (!refreshed)
                        yield return source.RetryDelay();
                }
                else
                {
                    yield return source.RetryDelay();
                }

                if (!IsLive(source, attempt))
                {
                    Drop(attempt);
                    onReady?.Invoke(false);
                    yield break;
                }
            }
        }

        /// <summary>
        /// Checks that the party about to fight is the party the server started: same session and
        /// owner, and an observation equal to the start's (schema, power version, size, digest).
        /// </summary>
        public bool Confirm(ISource source, BattleStaticObservation observation)
        {
            Attempt attempt = Current;
            ConfirmationFailure = null;
            if (attempt == null)
                ConfirmationFailure = "NO_ATTEMPT";
            else if (string.IsNullOrEmpty(attempt.Token))
                ConfirmationFailure = "NOT_STARTED";
            else if (source == null || source.Revoked || !source.IsCurrentSession(attempt.Session) || source.UserNo != attempt.UserNo)
                ConfirmationFailure = "SESSION_CHANGED";
            else if (attempt.StartObservation == null)
                ConfirmationFailure = "NO_START_OBSERVATION";
            else if (observation == null)
                ConfirmationFailure = "NO_OBSERVATION";
            else if (observation.ParamSchemaVersion != attempt.StartObservation.ParamSchemaVersion)
                ConfirmationFailure = "SCHEMA_VERSION";
            else if (observation.PowerVersion != attempt.StartObservation.PowerVersion)
                ConfirmationFailure = "POWER_VERSION";
            else if (observation.PartySize != attempt.StartObservation.PartySize)
                ConfirmationFailure = "PARTY_SIZE";
            else if (!string.Equals(observation.ParamDigest, attempt.StartObservation.ParamDigest, StringComparison.Ordinal))
                ConfirmationFailure = "PARAM_DIGEST";
            return ConfirmationFailure == null;
        }

        /// <summary>Drops the current attempt (the battle did not start or was abandoned).</summary>
        public void Cancel()
        {
            Current = null;
        }

        /// <summary>Ends an attempt whose clear was submitted; a newer attempt is left alone.</summary>
        public void Complete(Attempt attempt)
        {
            if (attempt != null && ReferenceEquals(Current, attempt))
                Current = null;
        }

        bool IsLive(ISource source, Attempt attempt)
        {
            return ReferenceEquals(Current, attempt) && !source.Revoked && source.IsCurrentSession(attempt.Session);
        }

        void Drop(Attempt attempt)
        {
            if (ReferenceEquals(Current, attempt))
                Current = null;
        }

        void Block(Attempt attempt)
        {
            if (ReferenceEquals(Current, attempt))
            {
                Current = null;
                StartBlocked = true;
            }
        }

        static List<CreatureType> ToOrder(int[] order)
        {
            var types = new List<CreatureType>();
            if (order != null)
            {
                foreach (int type in order)
                    types.Add((CreatureType)type);
            }
            return HeroFormation.NormalizeOrder(types);
        }
    }

    /// <summary>One league reward band: a rank range or a percentile, up to Threshold.</summary>
    public sealed class LeagueRewardBand
    {
        public LeagueRewardBand(LeagueRewardBandKind kind, int threshold)
        {
            Kind = kind;
            Threshold = threshold;
        }

        public LeagueRewardBandKind Kind { get; }
        public int Threshold { get; }
    }

    /// <summary>The player's league results of one day.</summary>
    [Serializable]
    public sealed class LeagueDailyRecordDto
    {
        public long Wins;
        public long Losses;
        public long Draws;

        /// <summary>The server sends the daily record in the defense summary's shape.</summary>
        public static implicit operator LeagueDailyRecordDto(LeagueDefenseSummaryDto summary)
        {
            if (summary == null)
                return null;
            return new LeagueDailyRecordDto { Wins = summary.Wins, Losses = summary.Losses, Draws = summary.Draws };
        }
    }
}
