/*
 * Keeps the client's copy of guild state (guild properties, member roster, admission-waiting and
 * invitation lists, recommended guilds and active guild buffs) and updates it from server packets.
 * ProcessPacket is the single entry point for incoming data: each protocol id pops its packet type
 * and then replaces, appends to, edits or clears the matching collection. Some cases also update
 * the player's stored guild number and diamonds. Query helpers read the roster by user number and
 * grade, where grade 1 is the leader and grades 1 and 2 hold management rights. The buff list is
 * shared under a lock with an expiry check and raises a static change event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FreeNet;
using GameStruct;
using UnityEngine;


namespace TordeTec
{
    /// <summary>
    /// Singleton holding all cached guild state. The collections are created in PreInit, so every
    /// field reads null until it has run.
    /// </summary>
    public class Guild : SingletonObject<Guild>
    {
        // 길드 정보
        private GuildProperty guildProp;
        // 길드원 리스트
        List<GuildMemberListNotifyPacket.GuildMemberInfo> memberList;
        // 가입 대기 인원 리스트
        List<GuildAdmissionWaitingListNotifyPacket.GuildAdmissionWaitingInfo> admissionWaitingList;
        // 가입 요청 리스트
        List<GuildInvitationListNotifyPacket.GuildInvitationInfo> invitationList;
        // 길드 추천 리스트
        List<GuildRecommendationInfo> recommendedGuildList;
        // 길드 버프 리스트
        List<GuildBuffProperty> buffList;

        /// <summary>
        /// Guards buffList in GetGuildBuff, CheckGuildBuffExpired and the two ProcessPacket cases
        /// that clear or refill it. Any new code that touches the buff list from these paths should
        /// take the same lock.
        /// </summary>
        private object buffListLock = new object(); 
        
        // 다음 추천 길드 리스트 번호
        int nextRecommendedIndex;

        /// <summary>
        /// Returns the live object. Guild creation replaces it with the packet's object, while the
        /// info notification and the leave cases change its fields in place, so a reference held
        /// across guild creation no longer tracks the current guild.
        /// </summary>
        public GuildProperty GuildProp 
        {
            get {
                return this.guildProp;
            }
        }
        
        public List<GuildMemberListNotifyPacket.GuildMemberInfo> MemberList 
        {
            get {
                return this.memberList;
            }
        }
        
        public List<GuildAdmissionWaitingListNotifyPacket.GuildAdmissionWaitingInfo> AdmissionWaitingList 
        {
            get {
                return this.admissionWaitingList;
            }
        }

        public List<GuildInvitationListNotifyPacket.GuildInvitationInfo> InvitationList 
        {
            get {
                return this.invitationList;
            }
        }

        public List<GuildRecommendationInfo> RecommendedGuildList 
        {
            get {
                return this.recommendedGuildList;
            }
        }

        public List<GuildBuffProperty> BuffList
        {
            get
            {
                return buffList;
            }
        }

        /// <summary>
        /// Holds the NextIndex of the latest recommendation response. It stays 0 until such a
        /// response arrives.
        /// </summary>
        public int NextRecommendedIndex 
        {
            get {
                return this.nextRecommendedIndex;
            }
        }

        /// <summary>
        /// Static, so listeners subscribe without an instance. It is raised after a buff
        /// notification refills the list and after CheckGuildBuffExpired removes an expired buff,
        /// in both cases after the lock is released.
        /// </summary>
        public static event GuildBuffChangedHandler GuildBuffChangedEvent;
        public delegate void GuildBuffChangedHandler();
        
        /// <summary>
        /// Does no work beyond marking the singleton ready; all state is allocated in PreInit.
        /// </summary>
        protected override void Init()
        {
            IsInitialized = true;
        }

        /// <summary>
        /// Allocates an empty GuildProperty and empty lists so the getters and ProcessPacket can
        /// use them without null checks. Running it again discards all cached guild data.
        /// </summary>
        protected override void PreInit()
        {
            this.guildProp = new GuildProperty();
            this.memberList = new List<GuildMemberListNotifyPacket.GuildMemberInfo>();
            this.admissionWaitingList = new List<GuildAdmissionWaitingListNotifyPacket.GuildAdmissionWaitingInfo>();
            this.invitationList = new List<GuildInvitationListNotifyPacket.GuildInvitationInfo>();
            this.recommendedGuildList = new List<GuildRecommendationInfo>();
            this.buffList = new List<GuildBuffProperty>();
            this.nextRecommendedIndex = 0;
        }

        protected override void Release()
        {
        }

        /// <summary>
        /// 리더 정보를 반환한다.
        /// </summary>
        /// <returns></returns>
        public GuildMemberListNotifyPacket.GuildMemberInfo GetLeader() 
        {
            // The leader is the first member with grade 1. Returns null when the roster is empty
            // or holds no grade-1 member, for example before the first member-list packet arrives.
            return memberList.Where(o => o.MemberProp.Grade == 1).FirstOrDefault();
        }

        /// <summary>
        /// 길드원 정보를 반환한다.
        /// </summary>
        /// <param name="userNo">유저 번호</param>
        /// <returns></returns>
        public GuildMemberListNotifyPacket.GuildMemberInfo GetMember(long userNo)
        {
            // Linear search by user number; returns null when the user is not in the cached
            // roster.
            return memberList.Where(o => o.MemberProp.UserNo == userNo).FirstOrDefault();
        }

        /// <summary>
        /// 길드원을 검색하여 리스트에서 제거한다.
        /// </summary>
        /// <param name="userNo">유저 번호</param>
        private void removeMember(long userNo) 
        {
            // Removes only the first match and breaks at once, because continuing a foreach after
            // List.Remove would throw for the modified collection. No match leaves the roster
            // unchanged.
            foreach (var info in memberList) {
                if (info.MemberProp.UserNo == userNo) {
                    memberList.Remove(info);
                    break;
                }
            }
        }

        /// <summary>
        /// 길드 가입 대기중인 인원을 검색하여 리스트에서 제거한다.
        /// </summary>
        /// <param name="userNo">유저 번호</param>
        private void removeWaitingMember(long userNo) 
        {
            // Same pattern as removeMember: the first entry with this user number is removed, then
            // the loop exits before the enumerator sees the changed list.
            foreach (var info in admissionWaitingList) {
                if (info.Prop.UserNo == userNo) {
                    admissionWaitingList.Remove(info);
                    break;
                }
            }
        }

        /// <summary>
        /// 길드 마스터 여부를 확인한다.
        /// </summary>
        /// <param name="userNo">유저 번호</param>
        /// <returns></returns>
        public bool IsLeader(long userNo)
        {
            // A null leader, as with an empty roster, makes every user number return false.
            GuildMemberListNotifyPacket.GuildMemberInfo leader = GetLeader();
            if (leader != null && leader.MemberProp.UserNo == userNo) return true;

            return false;
        }
        
        /// <summary>
        /// 운영권할을 소지하고 있는지 확인한다.
        /// </summary>
        /// <param name="userNo">유저 번호</param>
        /// <returns></returns>
        public bool IsManager(long userNo)
        {
            // Stops at the first entry with this user number. Grade 1 or 2 gives true; any other
            // grade, or no entry, gives false. Example: a member with grade 3 reaches the break
            // and the method returns false.
            foreach (var info in memberList) {
                if (info.MemberProp.UserNo == userNo) {
                    if (1 == info.MemberProp.Grade || 2 == info.MemberProp.Grade) return true;
                    break;
                }
            }

            return false;
        }
        
        
        /// <summary>
        /// 길드 포인트로 길드 버프를 구매한다.
        /// </summary>
        /// <param name="dataId"></param>
        public void PurchaseGuildBuffByGuildPoint(int dataId)
        {
            GuildBuffData data = SingletonObject<DataGame>.Instance.CommonData.GetGuildBuffData(dataId);
            // An unknown dataId returns silently, without a popup.
            if (data == null)
            {
                return;
            }
            // 길드 운영권한이 있어야 한다.
            if (!IsManager(Player.Instance.UserNo))
            {
                // Permission is checked against the local player's cached grade before the funds
                // check. A non-manager therefore sees the authority message even when funds are
                // also short.
                Popup.ShowNotification(DataText.Instance.GetText("COMMON_GUILD_FAIL_NO_AUTHORITY"));
                return;
            }
            // 자금이 부족하다.
            if (GuildProp.GuildFunds < data.GuildPointCost)
            {
                // Funds equal to the cost pass: with 100 funds and a cost of 100, the request is
                // sent. This method does not change funds locally.
                Popup.Notification(DataText.Instance.GetText("TEXT_NOTIFICATION_NOT_ENOUGH_ITEM"));
                return;
            }
            
            // The cast keeps only the low 16 bits, so dataId must lie within -32768..32767 to
            // reach the server unchanged.
            SendPacket.Guild.PurchaseGuildBuffReq((short) dataId);
        }
        
        /// <summary>
        /// 다이아몬드로 길드 버프를 구매한다.
        /// </summary>
        /// <param name="dataId"></param>
        public void PurchaseGuildBuffByDiamond(int dataId)
        {
            GuildBuffData data = SingletonObject<DataGame>.Instance.CommonData.GetGuildBuffData(dataId);
            if (data == null)
            {
                return;
            }
            
            // Diamonds equal to the cost are enough. The check uses the cached user property.
            if(Player.Instance.UserProperty.Diamond < data.DiamondCost)
            {
                Popup.Notification(DataText.Instance.GetText("TEXT_NOTIFICATION_NOT_ENOUGH_DIAMOND"));
                return;
            }
            
            // Captured before the deduction so the log below can record the balance both before
            // and after.
            long prev = Player.Instance.UserProperty.Diamond;
            
            // Update User Property[money]
            Player.Instance.UpdateMoney(0, -data.DiamondCost);
            
            // Request buff purchase
            SendPacket.Guild.PurchaseGuildBuffReq((short) dataId, false);
            
            // Diamonds are deducted locally before the request is sent and are not restored in
            // this method. The log reports the negative cost, the previous balance and the new
            // balance. Example: with 500 diamonds and a cost of 120, it logs -120, 500 and 380.
            SingletonObject<ClientLogging>.Instance.Send(string.Format("CD, BYGB, val:{0}, cur:{1}, dataId:{2}", -data.DiamondCost, Player.Instance.UserProperty.Diamond, dataId), 15, -data.DiamondCost, prev, Player.Instance.UserProperty.Diamond, 0, 0);
        }

        /// <summary>
        /// Returns a new GuildBuffProperty with GuildNo, DataId and BuffExpiredTime copied under
        /// the lock, so later changes to the list do not affect what the caller holds. Returns null
        /// when no buff has this dataId.
        /// </summary>
        public GuildBuffProperty GetGuildBuff(int dataId)
        {
            lock (buffListLock)
            {
                foreach(GuildBuffProperty guildBuff in buffList)
                {
                    if (guildBuff.DataId == dataId)
                    {
                        return new GuildBuffProperty() { GuildNo = guildBuff.GuildNo, DataId = guildBuff.DataId, BuffExpiredTime = guildBuff.BuffExpiredTime};
                    }
                }
            }
            
            return null;
        }

        public void CheckGuildBuffExpired(DateTime now)
        {
            List<GuildBuffProperty> expireBuffList = new List<GuildBuffProperty>();
            // Collecting and removing happen in two separate lock sections, and the event fires
            // only after both, outside the lock.
            lock (buffListLock)
            {
                foreach (GuildBuffProperty buff in buffList)
                {
                    // A buff whose expiry equals now counts as expired: an expiry of T checked at
                    // T is collected.
                    if (buff.BuffExpiredTime <= now)
                    {
                        expireBuffList.Add(buff);
                        break;
                    }
                }
            }

            bool needOnChangeBuffValue = false;
            if (expireBuffList.Count > 0)
            {
                needOnChangeBuffValue = true;
            }
            lock (buffListLock)
            {
                foreach (GuildBuffProperty expired in expireBuffList)
                {
                    buffList.Remove(expired);
                }
            }

            // Raised only when something was removed, so a call that finds no expired buffs fires
            // no event.
            if (needOnChangeBuffValue)
            {
                Guild.GuildBuffChangedEvent?.Invoke();
            }
        }
        
        /// <summary>
        /// 패킷을 처리한다.
        /// </summary>
        /// <param name="msg"></param>
        public void ProcessPacket(CPacket msg)
        {
            // Each case pops the packet type matching its protocol id. Protocol ids without a case
            // leave the guild state untouched.
            switch ((PROTOCOL)msg.protocol_id)
            {
                // 길드 정보 알림
                case PROTOCOL.SC_NOTIFY_GUILD_INFO:
                    GuildInfoNotifyPacket guildInfoNotifyPacket = msg.pop_object<GuildInfoNotifyPacket>();
                    // Copies fields one by one into the existing object instead of replacing it,
                    // so a reference obtained from GuildProp keeps seeing current values.
                    this.guildProp.GuildNo = guildInfoNotifyPacket.GuildProp.GuildNo;
                    this.guildProp.GuildName = guildInfoNotifyPacket.GuildProp.GuildName;
                    this.guildProp.GuildLevel = guildInfoNotifyPacket.GuildProp.GuildLevel;
                    this.guildProp.ServerNo = guildInfoNotifyPacket.GuildProp.ServerNo;
                    this.guildProp.LeaderUserNo = guildInfoNotifyPacket.GuildProp.LeaderUserNo;
                    this.guildProp.EmblemId = guildInfoNotifyPacket.GuildProp.EmblemId;
                    this.guildProp.OpenType = guildInfoNotifyPacket.GuildProp.OpenType;
                    this.guildProp.JoinType = guildInfoNotifyPacket.GuildProp.JoinType;
                    this.guildProp.GuildContribution = guildInfoNotifyPacket.GuildProp.GuildContribution;
                    this.guildProp.GuildFunds = guildInfoNotifyPacket.GuildProp.GuildFunds;
                    this.guildProp.Introduction = guildInfoNotifyPacket.GuildProp.Introduction;
                    this.guildProp.Notice = guildInfoNotifyPacket.GuildProp.Notice;

                    // Keeps the player's stored guild number in step with the notified guild.
                    Player.Instance.Storage.UpdateGuildNo(guildProp.GuildNo);
                    break;

                // 길드원 리스트 알림
                case PROTOCOL.SC_NOTIFY_GUILD_MEMBER_LIST:
                    GuildMemberListNotifyPacket guildMemberListNotifyPacket = msg.pop_object<GuildMemberListNotifyPacket>();
                    // NotifyReason 1 rebuilds the roster from the packet, 2 appends entries, 3
                    // removes entries by user number, and 4 overwrites MemberProp, LeagueId and
                    // UserName of members already cached. Unknown user numbers in case 4 are
                    // skipped, and any other reason changes nothing before the sort.
                    if (1 == guildMemberListNotifyPacket.NotifyReason) {
                        memberList.Clear();
                        foreach (var info in guildMemberListNotifyPacket.MemberList) {
                            memberList.Add(info);
                        }
                    }
                    else if (2 == guildMemberListNotifyPacket.NotifyReason) {
                        // Appends without checking for an existing entry with the same user
                        // number.
                        foreach (var info in guildMemberListNotifyPacket.MemberList) {
                            memberList.Add(info);
                        }
                    }
                    else if (3 == guildMemberListNotifyPacket.NotifyReason) {
                        foreach (var info in guildMemberListNotifyPacket.MemberList) {
                            removeMember(info.MemberProp.UserNo);
                        }
                    }
                    else if (4 == guildMemberListNotifyPacket.NotifyReason) {
                        foreach (var info in guildMemberListNotifyPacket.MemberList) {
                            GuildMemberListNotifyPacket.GuildMemberInfo findInfo = GetMember(info.MemberProp.UserNo);
                            if (findInfo == null) continue;
                            findInfo.MemberProp = info.MemberProp;
                            findInfo.LeagueId = info.LeagueId;
                            findInfo.UserName = info.UserName;
                        }
                    }
                    // Sorts by ascending grade after every reason, so the grade-1 leader comes
                    // first. List.Sort is not stable, so members of equal grade can change order
                    // between notifications.
                    memberList.Sort((A, B) => {
                        if (A.MemberProp.Grade < B.MemberProp.Grade) return -1;
                        else if (A.MemberProp.Grade == B.MemberProp.Grade) return 0; 
                        else return 1; 
                    });
                    break;

                // 길드 가입 요청 알림
                case PROTOCOL.SC_NOTIFY_GUILD_ADMISSION_WAITING_LIST:
                    GuildAdmissionWaitingListNotifyPacket guildAdmissionWaitingListNotifyPacket = msg.pop_object<GuildAdmissionWaitingListNotifyPacket>();
                    // Appends the packet's entries without clearing, so the list grows across
                    // notifications. Entries leave it only through the accept and refuse cases
                    // below.
                    foreach(var info in guildAdmissionWaitingListNotifyPacket.MemberList) {
                        admissionWaitingList.Add(info);
                    }
                    break;

                // 길드 초대 목록 알림
                case PROTOCOL.SC_NOTIFY_GUILD_INVITATION_LIST:
                    GuildInvitationListNotifyPacket guildInvitationListNotifyPacket = msg.pop_object<GuildInvitationListNotifyPacket>();
                    // Also appended without clearing. Invitations leave the list when accepted
                    // through the apply response or refused.
                    invitationList.AddRange(guildInvitationListNotifyPacket.InfoList);
                    break;

                // 길드 생성 요청 응답
                case PROTOCOL.CS_REQ_CREATE_GUILD:
                    CreateGuildResPacket guildResPacket = msg.pop_object<CreateGuildResPacket>();
                    // 소지 재화 차감
                    int cost = (int) DataGame.Instance.CommonData.GetRuleServer("GUILD_CREATION_COST");
                    // The GUILD_CREATION_COST server rule, cast to int, is deducted from diamonds
                    // only when this response arrives. The balance before the deduction is kept
                    // for the log.
                    long prev = Player.Instance.UserProperty.Diamond;
                    Player.Instance.UpdateMoney(0, -cost);
                    // Replaces guildProp with the packet's object, unlike the info notification,
                    // which copies fields.
                    guildProp = guildResPacket.GuildProp;
                    Player.Instance.Storage.UpdateGuildNo(guildProp.GuildNo);
                    SingletonObject<ClientLogging>.Instance.Send(string.Format("CD, GC, val:{0}, cur:{1}", -cost, Player.Instance.UserProperty.Diamond), 15, -cost, prev, Player.Instance.UserProperty.Diamond, 0, 0);
                    break;

                // 길드 가입/초대 수락 요청 응답
                case PROTOCOL.CS_REQ_APPLY_GUILD:
                    // Only State 2, an accepted invitation, changes local data: the first
                    // invitation from that guild is removed and the stored guild number is set.
                    // Other states are popped and ignored.
                    ApplyGuildResPacket applyGuildResPacket = msg.pop_object<ApplyGuildResPacket>();
                    // 초대 수락 응답
                    if (2 == applyGuildResPacket.State) {
                        // 초대 목록에서 제거
                        foreach (var info in invitationList) {
                            // 선택한 길드에 대한 초대가 있었는지 확인
                            if (info.Prop.GuildNo == applyGuildResPacket.GuildNo) {
                                // The break after Remove ends the foreach before the changed list
                                // is enumerated again.
                                invitationList.Remove(info);
                                break;
                            }
                        }
                        Player.Instance.Storage.UpdateGuildNo(applyGuildResPacket.GuildNo);
                    }
                    break;

                // 길드 가입요청 수락 응답
                case PROTOCOL.CS_REQ_ACCEPT_GUILD_ADMISSION:
                    AcceptGuildAdmissionResPacket acceptGuildAdmissionResPacket = msg.pop_object<AcceptGuildAdmissionResPacket>();
                    // Both the response and the notification for an accepted admission drop the
                    // applicant from the waiting list. A user number that is not in the list is a
                    // no-op.
                    removeWaitingMember(acceptGuildAdmissionResPacket.UserNo);
                    break;

                // 길드 가입요청 수락 알림
                case PROTOCOL.SC_NOTIFY_ACCEPT_GUILD_ADMISSION:
                    AcceptGuildAdmissionNotifyPacket acceptGuildAdmissionNotifyPacket = msg.pop_object<AcceptGuildAdmissionNotifyPacket>();
                    removeWaitingMember(acceptGuildAdmissionNotifyPacket.UserNo);
                    break;

                // 길드 가입요청 재검비 요청 응답
                case PROTOCOL.CS_REQ_REFUSE_GUILD_ADMISSION:
                    RefuseGuildAdmissionResPacket refuseGuildAdmissionResPacket = msg.pop_object<RefuseGuildAdmissionResPacket>();
                    // Refusals, whether answered to this client or notified to it, also remove the
                    // applicant by user number.
                    removeWaitingMember(refuseGuildAdmissionResPacket.UserNo);
                    break;

                // 길드 가입요청 재검비 요청 알림
                case PROTOCOL.SC_NOTIFY_REFUSE_GUILD_ADMISSION:
                    RefuseGuildAdmissionNotifyPacket refuseGuildAdmissionNotifyPacket = msg.pop_object<RefuseGuildAdmissionNotifyPacket>();
                    removeWaitingMember(refuseGuildAdmissionNotifyPacket.UserNo);
                    break;

                // Removes the first invitation from the refused guild; no match leaves the list
                // unchanged.
                case PROTOCOL.CS_REQ_REFUSE_GUILD_INVITATION:
                    RefuseGuildInvitationResPacket refuseGuildInvitationResPacket = msg.pop_object<RefuseGuildInvitationResPacket>();
                    foreach (var info in invitationList) {
                        if (info.Prop.GuildNo == refuseGuildInvitationResPacket.GuildNo) {
                            invitationList.Remove(info);
                            break;
                        }
                    }
                    break;

                case PROTOCOL.CS_RES_CHANGE_GUILD_NOTICE:
                    ChangeGuildNoticeResPacket changeGuildNoticeResPacket = msg.pop_object<ChangeGuildNoticeResPacket>();
                    // Only the notice is updated; other guild fields keep their cached values.
                    guildProp.Notice = changeGuildNoticeResPacket.Notice;
                    break;
                
                // 길드 정보 초기화
                case PROTOCOL.CS_REQ_LEAVE_GUILD:
                case PROTOCOL.SC_NOTIFY_EXPEL_GUILD_MEMBER:
                case PROTOCOL.CS_REQ_DISBAND_GUILD:
                    // Leaving, being expelled and disbanding share one reset. The stored guild
                    // number becomes 0, the guildProp fields are cleared in place, and the buff
                    // list is emptied under the lock.
                    Player.Instance.Storage.UpdateGuildNo(0);
                    guildProp.GuildNo = 0;
                    guildProp.GuildName = "";
                    guildProp.GuildLevel = 0;
                    guildProp.ServerNo = 0;
                    guildProp.LeaderUserNo = 0;
                    guildProp.EmblemId = 0;
                    guildProp.OpenType = 0;
                    guildProp.JoinType = 0;
                    guildProp.GuildContribution = 0;
                    guildProp.GuildFunds = 0;
                    guildProp.Introduction = "";
                    guildProp.Notice = "";
                    lock (buffListLock)
                    {
                        buffList.Clear();                        
                    }
                    break;

                case PROTOCOL.CS_RES_GET_GUILD_RECOMMEND_LIST:
                    GetGuildRecommendationResPacket getGuildRecommendationResPacket = msg.pop_object<GetGuildRecommendationResPacket>();
                    // Replaces the recommendation list with the response's entries and stores its
                    // NextIndex, which NextRecommendedIndex exposes.
                    recommendedGuildList.Clear();
                    nextRecommendedIndex = getGuildRecommendationResPacket.NextIndex;
                    recommendedGuildList.AddRange(getGuildRecommendationResPacket.InfoList);
                    break;
                
                case PROTOCOL.CS_RES_SEARCH_GUILD_LIST:
                    SearchGuildResPacket searchGuildResPacket = msg.pop_object<SearchGuildResPacket>();
                    // Search results reuse the recommendation list: it is cleared and then holds
                    // only the one found guild. nextRecommendedIndex is left unchanged.
                    recommendedGuildList.Clear();
                    recommendedGuildList.Add(searchGuildResPacket.GuildInfo);
                    break;
                
                // 길드 버프 정보 알림
                case PROTOCOL.CS_RES_CHANGE_GUILD_BUFF_INFO_NOTIFICATION:
                    GuildBuffNotifyPacket packet = msg.pop_object<GuildBuffNotifyPacket>();
                    // Replaces the whole buff list under the lock, then raises the change event
                    // after releasing it.
                    lock (buffListLock)
                    {
                        buffList.Clear();
                        buffList.AddRange(packet.BuffList);
                    }
                    if (GuildBuffChangedEvent != null)
                    {
                        GuildBuffChangedEvent();
                    }
                    break;
            }
        }
    }

}
