/*
 * Keeps one user's incremental gold so it can override a full snapshot: TryApply stores only the
 * next consecutive version, and Reconcile prefers that gold while its version is newer than the
 * snapshot's.
 */
using System;

namespace TordeTec
{
    public sealed class DrawWalletOverlay
    {
        long owner;
        long version;
        double gold;

        public void Reset() { owner = version = 0; gold = 0; }

        public bool TryApply(long user, long fullVersion, long incomingVersion, double incomingGold, out double value)
        {
            value = incomingGold;
            if (user <= 0 || incomingVersion <= 0 || double.IsNaN(incomingGold) || double.IsInfinity(incomingGold) || incomingGold < 0 || incomingGold > 9007199254740991.0) return false;
            if (owner != user) Reset();

            long baseline = Math.Max(fullVersion, version);
            // With fullVersion 5 and nothing stored, version 6 is stored, 7 is refused, and 5
            // returns true with NaN.
            if (incomingVersion <= baseline) { value = version > fullVersion ? gold : double.NaN; return true; }
            if (incomingVersion != baseline + 1) return false;

            owner = user; version = incomingVersion; gold = incomingGold; return true;
        }

        public double Reconcile(long user, long fullVersion, double snapshotGold)
        {
            if (user != owner || fullVersion >= version) return snapshotGold;

            return gold;
        }
    }
}
