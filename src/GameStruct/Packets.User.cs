/*
 * Field-only shapes for account actions, with a success or fail response beside most requests.
 * Mail moves as whole MailProperty records, coupon and tower results return a RewardData, and the
 * lottery notifies carry pot sizes and winner names. Some responses echo request fields, such as
 * RegionId in the tower ranking and LotteryNumbers in the ticket purchase.
 */
using System;
using System.Collections.Generic;

namespace GameStruct
{
    // Account packets: nickname, server, mail, ban/block, deletion, coupon, in-app purchase,
    // tower and lottery.

    public class ChangeNickNameReqPacket
    {
        public string NewName;
    }

    public class ChangeNickNameSuccessResPacket
    {
        /// <summary>
        /// Returns the name as the server stored it, which the receiver can treat as final over its
        /// own NewName.
        /// </summary>
        public string UserName;
    }

    public class ChangeNickNameFailResPacket
    {
        public PACKET_RESULT Result;
    }

    public class ChangeServerReqPacket
    {
        public int SelectedServer;
    }

    /// <summary>
    /// Empty body; success is shown by the packet type alone.
    /// </summary>
    public class ChangeServerSuccessResPacket
    {
    }

    public class ChangeServerFailResPacket
    {
        public PACKET_RESULT Result;
    }

    public class InsertMailReq
    {
        public MailProperty MailProp;
    }

    public class InsertMailSuccessRes
    {
        public MailProperty MailProp;
    }

    public class InsertMailFailRes
    {
        public PACKET_RESULT Result;
    }

    public class ReceiveMailItemReq
    {
        /// <summary>
        /// Several mails can be claimed at once; the success response returns a list of
        /// MailProperty records in the same shape.
        /// </summary>
        public List<MailProperty> MailPropList;
    }

    public class ReceiveMailItemSuccessRes
    {
        public List<MailProperty> MailPropList;
    }

    public class ReceiveMailItemFailRes
    {
        public PACKET_RESULT Result;
    }

    public class DeleteMailNotifyPacket
    {
        /// <summary>
        /// Names one whole mail record for the receiver to remove.
        /// </summary>
        public MailProperty MailProp;
    }

    /// <summary>
    /// Empty body; only the packet type is sent.
    /// </summary>
    public class ClientBanReqPacket
    {
    }

    // The name's spelling ("Pakcet") is the one Player.PacketHandling uses.
    public class UserBlockNotifyPakcet
    {
        public BlockReasonType Type;
        public DateTime BlockTime;
    }

    /// <summary>
    /// Empty body; the account is the sender's own.
    /// </summary>
    public class DeleteUserReqPacket
    {
    }

    public class DeleteUserFailPacket
    {
        public PACKET_RESULT Result;
    }

    public class InstantCouponUseReqPacket
    {
        public string Code;
    }

    public class InstantCouponUseSuccessResPacket
    {
        public RewardData Reward;
    }

    public class InstantCouponUseFailResPacket
    {
        public PACKET_RESULT Result;
    }

    public class GetDeveloperPayloadReqPacket
    {
        public string ProductId;
    }

    public class VerifyGoogleReceiptReqPacket
    {
        /// <summary>
        /// Carries the product id, purchase token, order id and result code together for receipt
        /// verification, with TestPurchaseToken as a separate field beside the real token.
        /// </summary>
        public string ProductId;
        public string PurchaseToken;
        public string TestPurchaseToken;
        public string OrderId;
        public int ResultCode;
    }

    public class TowerRankingReqPacket
    {
        public short RegionId;
    }

    public class TowerRankingResPacket
    {
        public short RegionId;
        /// <summary>
        /// Scores are longs here and in TowerRankingGuildInfo and TowerResultReqPacket, so all
        /// three share one range.
        /// </summary>
        public long MyGuildScore;
        /// <summary>Guilds in rank order; null when the server has no ranking yet.</summary>
        public List<TowerRankingGuildInfo> Ranking;
    }

    public class TowerRankingFailPacket
    {
        public PACKET_RESULT Result;
    }

    public class TowerResultReqPacket
    {
        public short RegionId;
        public long Score;
    }

    public class TowerResultResPacket
    {
        public long Score;
        public RewardData Reward;
    }

    public class TowerResultFailPacket
    {
        public PACKET_RESULT Result;
    }

    public class BuyLotteryTicketsReqPacket
    {
        /// <summary>
        /// A single int of ticket numbers, which the response echoes back.
        /// </summary>
        public int LotteryNumbers;
    }

    public class BuyLotteryTicketsResPacket
    {
        public int LotteryNumbers;
    }

    public class BuyLotteryTicketsFailPacket
    {
        public PACKET_RESULT Result;
    }

    public class LotteryInfoNotifyPacket
    {
        /// <summary>
        /// The current pot, with the previous draw's pot and number beside it.
        /// </summary>
        public int LotteryWinnings;
        public int PrevLotteryWinnings;
        public int PrevLotteryNumber;
        /// <summary>Names of the previous draw's winners; may be null.</summary>
        public List<string> PrevWinnerList;
    }

    public class LotteryDrawResultsNotifyPacket
    {
        public int NextLotteryWinnings;
        public int LotteryNumbers;
        /// <summary>Names of this draw's winners; null or empty carries the pot over.</summary>
        public List<string> WinnerList;
        public int WinnerLotteryWinnings;
    }
}
