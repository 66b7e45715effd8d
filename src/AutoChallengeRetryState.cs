namespace TordeTec
{
    /// <summary>
    /// Counts league defeats in a row on one stage and difficulty while auto-challenge is on.
    /// When the count reaches MAX_DEFEATS, auto-challenge is to be switched off.
    /// </summary>
    public sealed class AutoChallengeRetryState
    {
        public const int MAX_DEFEATS = 3;

        private int _stage;
        private int _difficulty;
        private int _defeats;

        /// <summary>Forgets the tracked stage and its defeats.</summary>
        public void Reset()
        {
            _stage = 0;
            _difficulty = 0;
            _defeats = 0;
        }

        /// <summary>A new try begins; moving to another stage or difficulty starts a new count.</summary>
        public void BeginAttempt(int stage, int difficulty)
        {
            if (stage != _stage || difficulty != _difficulty)
            {
                _stage = stage;
                _difficulty = difficulty;
                _defeats = 0;
            }
        }

        /// <summary>
        /// Records a defeat. Returns true when auto-challenge is on and this is the MAX_DEFEATS-th
        /// defeat in a row; the count then starts over. Without auto-challenge nothing is counted.
        /// </summary>
        public bool RecordDefeat(bool autoChallenge)
        {
            if (!autoChallenge)
            {
                _defeats = 0;
                return false;
            }
            _defeats++;
            if (_defeats < MAX_DEFEATS)
                return false;
            _defeats = 0;
            return true;
        }
    }
}
