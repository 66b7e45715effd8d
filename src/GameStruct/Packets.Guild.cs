/*
 * Field-only shapes for guild traffic. It holds records for members, admission requests and
 * invitations, then request, response and fail packets for creating, joining, admitting, inviting,
 * leaving, disbanding, banishing, editing and buff purchase, and notifies that push lists to the
 * client. Most requests name their target by UserNo or GuildNo; the invite names a user by string
 * and the search names a guild by string. Several responses echo the request's key so the receiver
 * can find the matching list entry. Grades, open types, join types and notify reasons travel as
 * bytes or ints.
 */
using System;
using System.Collections.Generic;

namespace GameStruct
{
    // Guild packets. Guild.ProcessPacket keeps the lists these fill (members, admission waiting
    // list, invitations, recommendations, buffs).

    /// <summary>A guild member's record: grade 1 = leader, 2 = sub-leader.</summary>
    public class GuildMemberProperty
    {
        public long UserNo;
        public byte Grade;
        /// <summary>
        /// A DateTime field holding the member's attendance date.
        /// </summary>
        public DateTime AttendanceDate;
    }

    /// <summary>A pending admission request to the player's guild.</summary>
    public class GuildAdmissionProperty
    {
        public long UserNo;
    }

    /// <summary>A guild's invitation to the player.</summary>
    public class GuildInvitationProperty
    {
        public long GuildNo;
        public DateTime InvitedDate;
    }

    public class CreateGuildReqPacket
    {
        public string GuildName;
        /// <summary>
        /// EmblemId is a short in the create and update requests but an int in the raid ranking and
        /// invitation info rows, so a value sent here must fit in a short.
        /// </summary>
        public short EmblemId;
        /// <summary>
        /// OpenType and JoinType are byte codes whose values are not defined in these classes;
        /// UpdateGuildInfoReqPacket carries the same pair.
        /// </summary>
        public byte OpenType;
        public byte JoinType;
        public string Introduction;
    }

    public class CreateGuildResPacket
    {
        /// <summary>
        /// Returns the created guild's full record.
        /// </summary>
        public GuildProperty GuildProp;
    }

    public class CreateGuildFailPacket
    {
        public PACKET_RESULT Result;
    }

    public class ApplyGuildReqPacket
    {
        public long GuildNo;
        /// <summary>1 when the player answers an invitation from this guild.</summary>
        public byte HasInvitation;
    }

    public class ApplyGuildResPacket
    {
        /// <summary>2 = an invitation was accepted and the player joined GuildNo.</summary>
        public int State;
        public long GuildNo;
    }

    public class ApplyGuildFailPacket
    {
        public PACKET_RESULT Result;
    }

    public class AcceptGuildAdmissionReqPacket
    {
        public long UserNo;
    }

    public class AcceptGuildAdmissionResPacket
    {
        /// <summary>
        /// The accept and refuse flows each have Req, Res, Notify and Fail packets. Res and Notify
        /// carry the applicant's UserNo so the receiver can find that entry in the admission
        /// waiting list.
        /// </summary>
        public long UserNo;
    }

    public class AcceptGuildAdmissionNotifyPacket
    {
        public long UserNo;
    }

    public class AcceptGuildAdmissionFailPacket
    {
        public PACKET_RESULT Result;
    }

    public class RefuseGuildAdmissionReqPacket
    {
        public long UserNo;
    }

    public class RefuseGuildAdmissionResPacket
    {
        public long UserNo;
    }

    public class RefuseGuildAdmissionNotifyPacket
    {
        public long UserNo;
    }

    public class RefuseGuildAdmissionFailPacket
    {
        public PACKET_RESULT Result;
    }

    public class InviteGuildReqPacket
    {
        /// <summary>
        /// Names the target by string, unlike the UserNo used by the admission and banish requests.
        /// </summary>
        public string UserName;
    }

    public class InviteGuildFailPacket
    {
        public PACKET_RESULT Result;
    }

    public class RefuseGuildInvitationReqPacket
    {
        public long GuildNo;
    }

    public class RefuseGuildInvitationResPacket
    {
        public long GuildNo;
    }

    public class RefuseGuildInvitationFailPacket
    {
        public PACKET_RESULT Result;
    }

    /// <summary>
    /// Empty body; only the packet type is sent.
    /// </summary>
    public class LeaveGuildReqPacket
    {
    }

    public class LeaveGuildFailPacket
    {
        public PACKET_RESULT Result;
    }

    /// <summary>
    /// Empty body, like LeaveGuildReqPacket.
    /// </summary>
    public class DisbandGuildReqPacket
    {
    }

    public class DisbandGuildFailPacket
    {
        public PACKET_RESULT Result;
    }

    public class BanishGuildMemberReqPacket
    {
        public long UserNo;
    }

    public class BanishGuildMemberFailPacket
    {
        public PACKET_RESULT Result;
    }

    /// <summary>
    /// Has the same fields as CreateGuildReqPacket except GuildName, so this request cannot rename
    /// the guild.
    /// </summary>
    public class UpdateGuildInfoReqPacket
    {
        public short EmblemId;
        public byte OpenType;
        public byte JoinType;
        public string Introduction;
    }

    public class UpdateGuildInfoFailPacket
    {
        public PACKET_RESULT Result;
    }

    public class ChangeGuildNoticeReqPacket
    {
        public string Notice;
    }

    public class ChangeGuildNoticeResPacket
    {
        /// <summary>
        /// Echoes the notice text that was set.
        /// </summary>
        public string Notice;
    }

    public class ChangeGuildNoticeFailPacket
    {
        public PACKET_RESULT Result;
    }

    public class ChangeGuildMemberGradeReqPacket
    {
        public long TargetUserNo;
        /// <summary>
        /// Takes the same grade codes as GuildMemberProperty.Grade.
        /// </summary>
        public byte GradeToChange;
    }

    public class ChangeGuildMemberGradeResPacket
    {
        /// <summary>1 = leadership handed over.</summary>
        public byte GradeToChange;
    }

    public class ChangeGuildMemberGradeFailPacket
    {
        public PACKET_RESULT Result;
    }

    public class GetGuildRecommendationReqPacket
    {
        public int LastIndex;
    }

    public class GetGuildRecommendationResPacket
    {
        /// <summary>The LastIndex to send for the next page.</summary>
        public int NextIndex;
        /// <summary>
        /// One page of results; each entry carries the full GuildProperty plus the leader's name
        /// and member count.
        /// </summary>
        public List<GuildRecommendationInfo> InfoList;
    }

    public class GetGuildRecommendationFailPacket
    {
        public PACKET_RESULT Result;
    }

    public class SearchGuildReqPacket
    {
        public string GuildName;
    }

    public class SearchGuildResPacket
    {
        /// <summary>
        /// A single info object, not a list, so one search returns at most one guild.
        /// </summary>
        public GuildRecommendationInfo GuildInfo;
    }

    public class SearchGuildFailPacket
    {
        public PACKET_RESULT Result;
    }

    /// <summary>
    /// Empty body; only the packet type is sent.
    /// </summary>
    public class UpdateGuildAttendanceReqPacket
    {
    }

    public class PurchaseGuildBuffReqPacket
    {
        /// <summary>
        /// The buff is named by a short DataId, and UseGuildPoint picks guild points as the
        /// payment.
        /// </summary>
        public short DataId;
        public bool UseGuildPoint;
    }

    public class PurchaseGuildBuffFailPacket
    {
        public PACKET_RESULT Result;
    }

    public class GuildInfoNotifyPacket
    {
        public GuildProperty GuildProp;
    }

    public class GuildMemberListNotifyPacket
    {
        public class GuildMemberInfo
        {
            /// <summary>
            /// Wraps the stored member record with display data, league and name, that the record
            /// itself lacks.
            /// </summary>
            public GuildMemberProperty MemberProp;
            public int LeagueId;
            public string UserName;
        }

        /// <summary>1 = replace the list, 2 = add, 3 = remove, 4 = update entries.</summary>
        public int NotifyReason;
        /// <summary>
        /// The same list type serves every NotifyReason; the reason decides how the receiver
        /// applies the entries.
        /// </summary>
        public List<GuildMemberInfo> MemberList;
    }

    public class GuildAdmissionWaitingListNotifyPacket
    {
        public class GuildAdmissionWaitingInfo
        {
            /// <summary>
            /// Pairs the admission record, which holds only UserNo, with the league, level and name
            /// needed to show it.
            /// </summary>
            public GuildAdmissionProperty Prop;
            public int League;
            public int Level;
            public string UserName;
        }

        public List<GuildAdmissionWaitingInfo> MemberList;
    }

    public class GuildInvitationListNotifyPacket
    {
        public class GuildInvitationInfo
        {
            /// <summary>
            /// Joins the invitation record with the inviting guild's emblem and name.
            /// </summary>
            public GuildInvitationProperty Prop;
            public int EmblemId;
            public string GuildName;
        }

        public List<GuildInvitationInfo> InfoList;
    }

    public class GuildBuffNotifyPacket
    {
        /// <summary>The guild's whole buff set.</summary>
        public List<GuildBuffProperty> BuffList;
    }
}
