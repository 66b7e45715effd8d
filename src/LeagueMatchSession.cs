namespace TordeTec
{
    /// <summary>
    /// Ownership of one server league match by the battle: bound by Begin, then exactly one
    /// terminal step is sent (a result, or a forfeit the server commits), and the session ends on
    /// the server's receipt, Complete or EndSession.
    /// </summary>
    public sealed class LeagueMatchSession
    {
        private enum Phase
        {
            None,
            Fighting,
            ForfeitPending,
            ResultSubmitted
        }

        private Phase _phase = Phase.None;

        public string MatchId { get; private set; }
        public bool IsActive => _phase != Phase.None;
        /// <summary>Only a fight with nothing sent yet can be forfeited.</summary>
        public bool CanForfeit => _phase == Phase.Fighting;

        /// <summary>Binds a match; false when another match is bound or the id is empty.</summary>
        public bool Begin(string matchId)
        {
            if (IsActive || string.IsNullOrEmpty(matchId))
                return false;
            MatchId = matchId;
            _phase = Phase.Fighting;
            return true;
        }

        /// <summary>Marks the forfeit as sent; false when the match is not fighting.</summary>
        public bool RequestForfeit()
        {
            if (_phase != Phase.Fighting)
                return false;
            _phase = Phase.ForfeitPending;
            return true;
        }

        /// <summary>
        /// The server's answer to this match's forfeit. Committed ends the session; otherwise the
        /// match stays bound and may be forfeited again. Answers for another match, or with no
        /// forfeit pending, are ignored (false).
        /// </summary>
        public bool ForfeitResponse(string matchId, bool committed)
        {
            if (_phase != Phase.ForfeitPending || MatchId != matchId)
                return false;
            if (committed)
                EndSession();
            else
                _phase = Phase.Fighting;
            return true;
        }

        /// <summary>Marks the result as sent; false when it was already sent or a forfeit is pending.</summary>
        public bool SubmitResult()
        {
            if (_phase != Phase.Fighting)
                return false;
            _phase = Phase.ResultSubmitted;
            return true;
        }

        /// <summary>Ends the session when the match is the bound one.</summary>
        public bool Complete(string matchId)
        {
            if (!IsActive || MatchId != matchId)
                return false;
            EndSession();
            return true;
        }

        /// <summary>The server's terminal receipt for the bound match ends the session.</summary>
        public bool AcceptTerminalReceipt(string matchId)
        {
            return Complete(matchId);
        }

        public void EndSession()
        {
            _phase = Phase.None;
            MatchId = null;
        }
    }
}
