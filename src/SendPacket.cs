/*
 * Builds and sends the client's request packets to the game server, with one static method per
 * request. The methods are grouped into nested classes by feature: connection, property sync, user
 * actions, purchases, coupons, chat, server-wide rankings and guilds. Every method fills a packet
 * object from its arguments, creates a CPacket with the request's PROTOCOL id cast to short,
 * pushes the packet object into it and passes it to NetworkManager.Instance.Send. No method checks
 * the connection or returns a result. PropertySync reaches this class through
 * Property.PropertySyncReq.
 */
using GameStruct;
using UnityEngine;
using System;
using System.Collections.Generic;
using FreeNet;

namespace TordeTec
{
    /// <summary>
    /// Holds no instance state; the nested classes only group static senders. With no access
    /// modifier, this top-level class is internal.
    /// </summary>
    class SendPacket
    {
        public class Connect
        {
            /// <summary>
            /// Sends fixed PacketVer and CommonDataCount values together with the Guid held in the
            /// client's stored data. Changing either constant changes what every version request
            /// carries.
            /// </summary>
            public static void VersionReq()
            {
                var PacketData = new VersionReqPacket
                {
                    PacketVer = "0.13",
                    CommonDataCount = 92,
                    UserId = SingletonObject<DataGame>.Instance.clientStoredData.Guid
                };

                // The PROTOCOL value is cast to short for CPacket.create. Every request below
                // repeats this create, push and Send sequence with its own protocol id.
                CPacket msg = CPacket.create((short)PROTOCOL.VERSION_REQ);
                msg.push(PacketData);
                // Send is called on the shared NetworkManager instance with no connection check,
                // unlike PropertySync.Sync, which returns while offline.
                NetworkManager.Instance.Send(msg);
            }

            /// <summary>
            /// Requests a single CommonDataType per call, so fetching several kinds of data takes
            /// one call each.
            /// </summary>
            public static void DownloadDataReqPacket(CommonDataType type)
            {
                var PacketData = new DownloadDataReqPacket
                {
                    Type = type
                };

                CPacket msg = CPacket.create((short)PROTOCOL.DOWNLOAD_DATA_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }

            /// <summary>
            /// The market type is fixed in code rather than taken from a parameter. The country
            /// code is read from PreciseLocale.GetRegion at the moment of sending.
            /// </summary>
            public static void CreateUserReq(string name, int serverNo, Language language)
            {
                MarketType marketType = MarketType.GooglePlay;
                // The value is 0 when DataGame reports an official-store install and 1 otherwise.
                // ConnectReq computes it the same way, so both must change together if this
                // encoding changes.
                byte installationSource = (byte)(SingletonObject<DataGame>.Instance.InstalledFromOfficialStore ? 0 : 1);

                var PacketData = new CreateUserReqPacket 
                {
                  Name = name,
                  MarketType = marketType,
                  Language = language,
                  CountryCode = PreciseLocale.GetRegion(),
                  InstallationSource = installationSource
                };

                FreeNet.CPacket msg = FreeNet.CPacket.create((short)PROTOCOL.CREATE_USER_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }

            /// <summary>
            /// Unlike CreateUserReq, the language comes from the stored client data instead of a
            /// parameter, and the guid argument is sent exactly as given.
            /// </summary>
            public static void ConnectReq(string guid)
            {
                byte installationSource = (byte)(SingletonObject<DataGame>.Instance.InstalledFromOfficialStore ? 0 : 1);

                var PacketData = new ConnectReqPacket
                {
                    Guid = guid,
                    Language = SingletonObject<DataGame>.Instance.clientStoredData.Language,
                    InstallationSource = installationSource
                };

                FreeNet.CPacket msg = FreeNet.CPacket.create((short)PROTOCOL.CONNECT_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }
        }
        public class Property
        {
            /// <summary>
            /// Sends whatever storage it is given without inspecting it. PropertySync passes a
            /// partly filled PropertyStorage holding only the lists whose change flags were set.
            /// </summary>
            public static void PropertySyncReq(PropertyStorage storage)
            {
                var PacketData = new PropertySyncReqPacket
                {
                    Storage = storage
                };

                FreeNet.CPacket msg = FreeNet.CPacket.create((short)PROTOCOL.PROPERTY_SYNC_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }
        }
        public class User
        {
            /// <summary>
            /// No validation happens here; the new name is sent exactly as passed.
            /// </summary>
            public static void ChangeNickNameReq(string newName)
            {
                var PacketData = new ChangeNickNameReqPacket
                {
                    NewName = newName
                };

                FreeNet.CPacket msg = FreeNet.CPacket.create((short)PROTOCOL.CHANGE_NICK_NAME_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }

            /// <summary>
            /// The selected server is sent as a plain int with no range check.
            /// </summary>
            public static void ChangeServerReq(int server)
            {
                var PacketData = new ChangeServerReqPacket
                {
                    SelectedServer = server
                };

                FreeNet.CPacket msg = FreeNet.CPacket.create((short)PROTOCOL.CHANGE_SERVER_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }

            /// <summary>
            /// Wraps one MailProperty in an InsertMailReq packet.
            /// </summary>
            public static void InsertMailReq(MailProperty prop)
            {
                var PacketData = new InsertMailReq
                {
                    MailProp = prop
                };

                FreeNet.CPacket msg = FreeNet.CPacket.create((short)PROTOCOL.INSERT_MAIL_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }

            /// <summary>
            /// Sends the whole mail list in one packet; the method does not check for a null or
            /// empty list before sending.
            /// </summary>
            public static void ReceiveMailItemReq(List<MailProperty> mailList)
            {
                var PacketData = new ReceiveMailItemReq
                {
                    MailPropList = mailList
                };

                FreeNet.CPacket msg = FreeNet.CPacket.create((short)PROTOCOL.RECEIVE_MAIL_ITEM_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }

            /// <summary>
            /// The packet has no fields, so the protocol id alone carries the request.
            /// </summary>
            public static void ClientBanReq()
            {
                var PacketData = new ClientBanReqPacket
                {

                };

                FreeNet.CPacket msg = FreeNet.CPacket.create((short)PROTOCOL.CLIENT_BAN_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }

            /// <summary>
            /// Region ids are shorts here and in TowerResultReq, so both requests use the same id
            /// range.
            /// </summary>
            public static void TowerRankingReq(short regionId)
            {
                var PacketData = new TowerRankingReqPacket
                {
                    RegionId = regionId
                };

                FreeNet.CPacket msg = FreeNet.CPacket.create((short)PROTOCOL.TOWER_RANKING_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }
            /// <summary>
            /// Pairs the region id with a long score in one packet.
            /// </summary>
            public static void TowerResultReq(short regionId, long score)
            {
                var PacketData = new TowerResultReqPacket
                {
                    RegionId = regionId,
                    Score = score
                };

                var msg = FreeNet.CPacket.create((short)PROTOCOL.TOWER_RESULT_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }

            /// <summary>
            /// lotteryNumbers is passed through as a single int; this method neither splits nor
            /// validates it.
            /// </summary>
            public static void BuyLotteryTicketsReq(int lotteryNumbers)
            {
                var PacketData = new BuyLotteryTicketsReqPacket
                {
                    LotteryNumbers = lotteryNumbers
                };

                var msg = FreeNet.CPacket.create((short)PROTOCOL.BUY_LOTTERY_TICKETS_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }

            /// <summary>
            /// Like ClientBanReq, this carries no data beyond its protocol id.
            /// </summary>
            public static void DeleteUserReq()
            {
                var PacketData = new DeleteUserReqPacket
                {

                };

                var msg = CPacket.create((short)PROTOCOL.DELETE_USER_REQ);
                msg.push(PacketData);

                NetworkManager.Instance.Send(msg);
            }
        }
        public class Iap
        {
            /// <summary>
            /// Asks for a payload tied to one product id, sent as the packet's ProductId.
            /// </summary>
            public static void GetDeveloperPayloadReq(string pid)
            {
                var PacketData = new GetDeveloperPayloadReqPacket
                {
                    ProductId = pid
                };

                FreeNet.CPacket msg = FreeNet.CPacket.create((short)PROTOCOL.IAP_GET_DEVELOPER_PAYLOAD_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }

            /// <summary>
            /// Sent under the IAP_CHECKOUT_REQ protocol id. ProductId, PurchaseToken,
            /// TestPurchaseToken, OrderId and ResultCode come straight from the arguments.
            /// </summary>
            public static void VerifyGoogleReceiptReq(string pid, string token, string testKoten, string orderId, string payload, int resultCode)
            {
                var PacketData = new VerifyGoogleReceiptReqPacket
                {
                    ProductId = pid,
                    PurchaseToken = token,
                    TestPurchaseToken = testKoten,
                    OrderId = orderId,
                    ResultCode = resultCode
                };

                FreeNet.CPacket msg = FreeNet.CPacket.create((short)PROTOCOL.IAP_CHECKOUT_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }
        }
        public class Coupon
        {
            /// <summary>
            /// The coupon code is sent as entered, with no trimming or case change here.
            /// </summary>
            public static void InstantCouponUseReq(string coupon)
            {
                var PacketData = new InstantCouponUseReqPacket
                {
                    Code = coupon
                };

                FreeNet.CPacket msg = FreeNet.CPacket.create((short)PROTOCOL.INSTANT_COUPON_USE_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }
        }
        public class Chat
        {
            /// <summary>
            /// Every optional argument defaults to 0. A call passing only the four required
            /// arguments therefore sends DataId, TranscendenceLevel, EnhancementStep and Page as 0.
            /// </summary>
            public static void ChatReq(ChatType type, SystemMsgType systemMsgType, ItemGrade itemGrade, string message, int dataId = 0, int transcendenceLevel = 0, int enhancementStep = 0, int page = 0)
            {
                var PacketData = new ChatReqPacket
                {
                    Type = type,
                    SystemMsgType = systemMsgType,
                    ItemGrade = itemGrade,
                    Message = message,
                    DataId = dataId,
                    TranscendenceLevel = transcendenceLevel,
                    EnhancementStep = enhancementStep,
                    Page = page,
                };

                CPacket msg = CPacket.create((short)PROTOCOL.CHAT_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }

            /// <summary>
            /// Identifies the reported user by name rather than by a numeric user number.
            /// </summary>
            public static void ReportChatViolationREq(string userName)
            {
                var PacketData = new ReportChatViolationReq
                {
                    UserName = userName
                };

                CPacket msg = CPacket.create((short)PROTOCOL.REPORT_CHAT_VIOLATION_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }

        }
        public class Server
        {
            /// <summary>
            /// An empty packet; the protocol id alone selects the ranking being requested.
            /// </summary>
            public static void BattlePowerRankingReq()
            {
                var PacketData = new BattlePowerRankingReqPacket
                {
                };

                CPacket msg = CPacket.create((short)PROTOCOL.BATTLE_POWER_RANKING_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }

            /// <summary>
            /// Same empty-packet pattern as BattlePowerRankingReq, differing only in protocol id.
            /// </summary>
            public static void StageRankingReq()
            {
                var PacketData = new StageRankingReqPacket
                {
                };

                CPacket msg = CPacket.create((short)PROTOCOL.STAGE_RANKING_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }

            /// <summary>
            /// Carries no fields; the request is identified by its protocol id alone.
            /// </summary>
            public static void RequestLeagueBattleReq()
            {
                var PacketData = new RequestLeagueBattleReqPacket
                {

                };

                CPacket msg = CPacket.create((short)PROTOCOL.REQUEST_LEAGUE_BATTLE_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }

            /// <summary>
            /// The five numeric slots default to 0, so a call with only clientLog and logType sends
            /// zeros in LogValue1 to LogValue5.
            /// </summary>
            public static void ClientLogReq(string clientLog, int logType, long logValue1 = 0, long logValue2 = 0,
                long logValue3 = 0, long logValue4 = 0, long logValue5 = 0)
            {
                var PacketData = new ClientLogReqPacket
                {
                    ClientLog = clientLog,
                    LogType = logType,
                    LogValue1 = logValue1,
                    LogValue2 = logValue2,
                    LogValue3 = logValue3,
                    LogValue4 = logValue4,
                    LogValue5 = logValue5
                };

                CPacket msg = CPacket.create((short)PROTOCOL.CLIENT_LOG_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }

            /// <summary>
            /// Sends the caller's whole list of AchievementAllReqPacket.AchievementInfo entries in
            /// a single request.
            /// </summary>
            public static void AchievementAllReq(List<AchievementAllReqPacket.AchievementInfo> achievementInfos)
            {
                var PacketData = new AchievementAllReqPacket
                {
                    AchievementInfoList = achievementInfos
                };

                CPacket msg = CPacket.create((short)PROTOCOL.ACHIEVEMENT_ALL_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }

            /// <summary>
            /// The RaidType enum is cast to byte, so its numeric value must fit in a byte. In the
            /// default unchecked context, a larger value keeps only its low 8 bits; for example,
            /// 258 would be sent as 2.
            /// </summary>
            public static void GetRaidRankingRewardReq(RaidType type)
            {
                var PacketData = new GetRaidRankingRewardReqPacket
                {
                    RaidType = (byte)type
                };

                CPacket msg = CPacket.create((short)PROTOCOL.GET_RAID_RANKING_REWARD_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }

            /// <summary>
            /// Another field-free packet whose meaning rests on its protocol id.
            /// </summary>
            public static void RaidRankingReq()
            {

                var PacketData = new RaidRankingReqPacket
                {
                };

                CPacket msg = CPacket.create((short)PROTOCOL.RAID_RANKING_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }

            /// <summary>
            /// Damage is carried as a double.
            /// </summary>
            public static void RaidResultReq(double damage)
            {
                var PacketData = new RaidResultReqPacket
                {
                    Damage = damage
                };

                CPacket msg = CPacket.create((short)PROTOCOL.RAID_RESULT_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }

            /// <summary>
            /// Field-free request, like RaidRankingReq but under the guild raid ranking protocol
            /// id.
            /// </summary>
            public static void GuildRaidRankingReq()
            {
                var PacketData = new GuildRaidRankingReqPacket
                {
                };

                CPacket msg = CPacket.create((short)PROTOCOL.GUILD_RAID_RANKING_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }
        }
        public class Guild
        {
            /// <summary>
            /// openType and joinType are raw bytes with no enum here, so callers supply the numeric
            /// codes. UpdateGuildInfoReq sends the same emblem, open, join and introduction fields,
            /// but without a name.
            /// </summary>
            public static void CreateGuildReq(string guildName, short emblemId, byte openType, byte joinType, string introduction)
            {
                var PacketData = new CreateGuildReqPacket
                {
                    GuildName = guildName,
                    EmblemId = emblemId,
                    OpenType = openType,
                    JoinType = joinType,
                    Introduction = introduction
                };

                CPacket msg = CPacket.create((short)PROTOCOL.CREATE_GUILD_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }

            /// <summary>
            /// hasInvitation is a byte rather than a bool, so callers pass a numeric value.
            /// </summary>
            public static void ApplyGuildReq(long guildNo, byte hasInvitation)
            {
                var PacketData = new ApplyGuildReqPacket
                {
                    GuildNo = guildNo,
                    HasInvitation = hasInvitation
                };

                CPacket msg = CPacket.create((short)PROTOCOL.APPLY_GUILD_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }

            /// <summary>
            /// Identifies the applicant by numeric UserNo. RefuseGuildAdmissionReq sends the same
            /// field and differs only in protocol id.
            /// </summary>
            public static void AcceptGuildAdmissionReq(long userNo)
            {
                var PacketData = new AcceptGuildAdmissionReqPacket
                {
                    UserNo = userNo
                };

                CPacket msg = CPacket.create((short)PROTOCOL.ACCEPT_GUILD_ADMISSION_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }

            /// <summary>
            /// Same UserNo field as AcceptGuildAdmissionReq, sent under the refuse protocol id.
            /// </summary>
            public static void RefuseGuildAdmissionReq(long userNo)
            {
                var PacketData = new RefuseGuildAdmissionReqPacket
                {
                    UserNo = userNo
                };

                CPacket msg = CPacket.create((short)PROTOCOL.REFUSE_GUILD_ADMISSION_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }

            /// <summary>
            /// Targets the invited user by name, whereas admission, banishment and grade changes
            /// use numeric user numbers.
            /// </summary>
            public static void InviteGuildReq(string userName)
            {
                var PacketData = new InviteGuildReqPacket
                {
                    UserName = userName
                };

                CPacket msg = CPacket.create((short)PROTOCOL.INVITE_GUILD_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }

            /// <summary>
            /// Refuses an invitation by the inviting guild's number.
            /// </summary>
            public static void RefuseGuildInvitationReq(long guildNo)
            {
                var PacketData = new RefuseGuildInvitationReqPacket
                {
                    GuildNo = guildNo
                };

                CPacket msg = CPacket.create((short)PROTOCOL.REFUSE_GUILD_INVITATION_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }

            /// <summary>
            /// No fields; leaving is identified by the protocol id alone.
            /// </summary>
            public static void LeaveGuildReq()
            {
                var PacketData = new LeaveGuildReqPacket
                {

                };

                CPacket msg = CPacket.create((short)PROTOCOL.LEAVE_GUILD_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }

            /// <summary>
            /// Also field-free, like LeaveGuildReq, but under the disband protocol id.
            /// </summary>
            public static void DisbandGuildReq()
            {
                var PacketData = new DisbandGuildReqPacket
                {

                };

                CPacket msg = CPacket.create((short)PROTOCOL.DISBAND_GUILD_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }

            /// <summary>
            /// Names the member to remove by numeric UserNo.
            /// </summary>
            public static void BanishGuildMemberReq(long userNo)
            {
                var PacketData = new BanishGuildMemberReqPacket
                {
                    UserNo = userNo
                };

                CPacket msg = CPacket.create((short)PROTOCOL.BANISH_GUILD_MEMBER_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }

            /// <summary>
            /// Updates settings without a guild name, so the name set in CreateGuildReq is not
            /// resent here.
            /// </summary>
            public static void UpdateGuildInfoReq(short emblemId, byte openType, byte joinType, string introduction)
            {
                var PacketData = new UpdateGuildInfoReqPacket
                {
                    EmblemId = emblemId,
                    OpenType = openType,
                    JoinType = joinType,
                    Introduction = introduction
                };

                CPacket msg = CPacket.create((short)PROTOCOL.UPDATE_GUILD_INFO_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }

            /// <summary>
            /// The notice text is sent as passed, with no length check here.
            /// </summary>
            public static void ChangeGuildNoticeReq(string notice)
            {
                var PacketData = new ChangeGuildNoticeReqPacket
                {
                    Notice = notice
                };

                CPacket msg = CPacket.create((short)PROTOCOL.CHANGE_GUILD_NOTICE_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }

            /// <summary>
            /// gradeToChange is a raw byte, so the caller supplies the numeric grade code for the
            /// target user.
            /// </summary>
            public static void ChangeGuildMemberGradeReq(long targetUserNo, byte gradeToChange)
            {
                var PacketData = new ChangeGuildMemberGradeReqPacket
                {
                    TargetUserNo = targetUserNo,
                    GradeToChange = gradeToChange
                };

                CPacket msg = CPacket.create((short)PROTOCOL.CHANGE_GUILD_MEMBER_GRADE_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }

            /// <summary>
            /// lastIndex is sent unchanged. This class keeps no paging state, so callers track the
            /// index between calls.
            /// </summary>
            public static void GetGuildRecommendationReq(int lastIndex)
            {
                var PacketData = new GetGuildRecommendationReqPacket
                {
                    LastIndex = lastIndex
                };

                CPacket msg = CPacket.create((short)PROTOCOL.GET_GUILD_RECOMMENDATION_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }

            public static void SearchGuildReq(string guildName)
            {
                var PacketData = new SearchGuildReqPacket
                {
                    GuildName = guildName
                };

                CPacket msg = CPacket.create((short)PROTOCOL.SEARCH_GUILD_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }

            /// <summary>
            /// Field-free; the protocol id alone marks attendance.
            /// </summary>
            public static void UpdateGuildAttendanceReq()
            {
                var PacketData = new UpdateGuildAttendanceReqPacket
                {

                };

                CPacket msg = CPacket.create((short)PROTOCOL.UPDATE_GUILD_ATTENDANCE_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }

            /// <summary>
            /// useGuildPoint defaults to false, so a call with only dataId sends UseGuildPoint as
            /// false. Unlike ApplyGuildReq's byte flag, this one is a bool.
            /// </summary>
            public static void PurchaseGuildBuffReq(short dataId, bool useGuildPoint = false)
            {
                var PacketData = new PurchaseGuildBuffReqPacket
                {
                    DataId = dataId,
                    UseGuildPoint = useGuildPoint
                };

                CPacket msg = CPacket.create((short)PROTOCOL.PURCHASE_GUILD_BUFF_REQ);
                msg.push(PacketData);
                NetworkManager.Instance.Send(msg);
            }
        }
    }
}
