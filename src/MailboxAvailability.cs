using System;
using System.Collections.Generic;
using GameStruct;

namespace TordeTec
{
    /// <summary>
    /// Client-side check of whether a mail can be claimed at the given UTC time.
    /// A default ExpiredTime means the mail never expires.
    /// </summary>
    public static class MailboxAvailability
    {
        public static bool IsClaimable(MailProperty mail, DateTime utcNow)
        {
            // Receipt is inclusive and expiry is exclusive. A mail is claimable at exactly
            // ReceiveTime and not at exactly ExpiredTime. Value must be positive.
            return mail != null && mail.Value > 0 && mail.ReceiveTime <= utcNow
                && (mail.ExpiredTime == default(DateTime) || utcNow < mail.ExpiredTime);
        }

        public static bool HasClaimable(IEnumerable<MailProperty> mails, DateTime utcNow)
        {
            // A null list gives false, and null entries are skipped by IsClaimable.
            if (mails == null)
                return false;
            foreach (MailProperty mail in mails)
            {
                if (IsClaimable(mail, utcNow))
                    return true;
            }
            return false;
        }
    }
}
