/*
 * Singleton wrapper that forwards one client log text, a numeric log type and up to five numeric
 * values to the server in a ClientLogReq packet; its lifecycle hooks do nothing.
 */
namespace TordeTec
{
    public class ClientLogging : SingletonObject<ClientLogging>
    {
        // Log categories the callers pass as the log type.
        public enum CategoryDetail
        {
            CashIncreased = 14,
            DungeonChallenge = 16,
        }

        /// <summary>
        /// Each call sends one packet at once with no local buffering; unused values default to 0.
        /// </summary>
        public void Send(string content, int logType = 0, long logValue1 = 0, long logValue2 = 0, long logValue3 = 0, long logValue4 = 0, long logValue5 = 0)
        {
            SendPacket.Server.ClientLogReq(
                clientLog: content,
                logType: logType,
                logValue1: logValue1,
                logValue2: logValue2,
                logValue3: logValue3,
                logValue4: logValue4,
                logValue5: logValue5
            );
        }

        protected override void Init()
        {

        }

        protected override void Release()
        {

        }

        protected override void PreInit()
        {
        }
    }
}
