/*
 * Routes each packet received from the game server to a handler chosen by its protocol id. It
 * releases the progress lock before dispatch and calls NetworkLoading with the same id afterwards.
 * Most handlers do one of three things: pass the packet to the Player or Guild singleton's
 * ProcessPacket, raise the static RecvSuccessPacketEvent so listeners read the payload themselves,
 * or, on failure, pop a fail packet and hand its result to DataPlay.OnPacketFail, sometimes also
 * raising RecvFailPacketEvent. Startup runs through the version check, the per-type common data
 * downloads, user creation and the connect request, with DataGame holding the version and
 * stored-data state between those steps.
 */
using System;
using GameStruct;
using FreeNet;
using Newtonsoft.Json.Linq;
using System.Runtime;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using SpriteGlow;
using DG.Tweening;


namespace TordeTec
{
    // 패킷 처리
    public class ProcessPacket : IPacketHandler
    {
        /// <summary>
        /// Listeners get the protocol value chosen by the raising handler and the packet object
        /// itself, so any payload fields they need are read from msg by the listener, not passed in
        /// already parsed.
        /// </summary>
        public delegate void RecvSuccessPacketHandler(PROTOCOL protocol, CPacket msg);
        /// <summary>
        /// Static, so subscribers are shared by every ProcessPacket instance, and raised with
        /// ?.Invoke, so having no subscribers is not an error. One subscriber is called for every
        /// protocol that raises this event and must filter on the protocol argument.
        /// </summary>
        public static event RecvSuccessPacketHandler RecvSuccessPacketEvent = null!;

        /// <summary>
        /// Only the PACKET_RESULT is passed, not the protocol, so a listener cannot tell from the
        /// argument alone which request failed.
        /// </summary>
        public delegate void RecvFailPacketHandler(PACKET_RESULT result);
        /// <summary>
        /// Raised only by the fail handlers for user creation, coupon use, nickname change, stage
        /// and battle power ranking, chat, duel request, guild creation, guild search and league
        /// battle. Every other fail handler reports only through DataPlay.OnPacketFail.
        /// </summary>
        public static event RecvFailPacketHandler RecvFailPacketEvent = null!;

        // 패킷 수신 처리
        public void on_recv(CPacket msg)
        {
            // The raw header id is cast straight to the enum. An id with no matching member still
            // casts without error and simply matches no case below.
            PROTOCOL protocolID = (PROTOCOL)msg.protocol_id;

            // Released before any handler runs, so every received packet clears the lock,
            // including unmatched ids and notifications the client never asked for.
            SingletonObject<NetworkManager>.Instance.ForceProgressLock(false);

            // There is no default branch. An unknown protocol runs no handler, but the lock
            // release above and the NetworkLoading call below still happen. Handlers run
            // synchronously, so any event they raise fires before NetworkLoading.
            switch (protocolID)
            {
                // Response
                case PROTOCOL.VERSION_RES:
                    // On success the client may finish startup at once if all stored common data
                    // is already current.
                    VersionSuccessRes(msg);
                    break;
                case PROTOCOL.VERSION_FAIL:
                    VersionFailRes(msg);
                    break;
                case PROTOCOL.DOWNLOAD_DATA_RES:
                    DownloadDataSuccessRes(msg);
                    break;
                case PROTOCOL.CREATE_USER_RES:
                    CreateUserSuccessRes(msg);
                    break;
                case PROTOCOL.CREATE_USER_FAIL:
                    CreateUserFailRes(msg);
                    break;
                // CONNECT_RES and the CONNECT_*_N notifications below carry the account's state.
                // Each is forwarded whole to Player.ProcessPacket, and only the two ranking
                // snapshots also raise RecvSuccessPacketEvent.
                case PROTOCOL.CONNECT_RES:
                    ConnectSuccessRes(msg);
                    break;
                case PROTOCOL.CONNECT_FAIL:
                    ConnectFailRes(msg);
                    break;
                case PROTOCOL.CONNECT_USER_N:
                    ConnectUserNotify(msg);
                    break;
                case PROTOCOL.CONNECT_HERO_STATUS_N:
                    ConnectHeroStatusNotify(msg);
                    break;
                case PROTOCOL.CONNECT_HERO_ABILITY_N:
                    ConnectHeroAbilityNotify(msg);
                    break;
                case PROTOCOL.CONNECT_MAIL_N:
                    ConnectMailNotify(msg);
                    break;
                case PROTOCOL.CONNECT_ITEM_N:
                    ConnectItemNotify(msg);
                    break;
                case PROTOCOL.CONNECT_SKILL_N:
                    ConnectSkillNotify(msg);
                    break;
                case PROTOCOL.CONNECT_CONTENT_QUOTA_N:
                    ConnectContentQuotaNotify(msg);
                    break;
                case PROTOCOL.CONNECT_ACHIEVEMENT_N:
                    ConnectAchievementNotify(msg);
                    break;
                // These two ranking notifications are the only connect notifications that also
                // reach success listeners.
                case PROTOCOL.CONNECT_RANKING_N:
                    ConnectRankingNotify(msg);
                    break;
                case PROTOCOL.CONNECT_RAID_RANKING_N:
                    ConnectRaidRankingNotify(msg);
                    break;
                case PROTOCOL.CONNECT_LOTTERY_N:
                    ConnectLotteryNotify(msg);
                    break;
                case PROTOCOL.CONNECT_ASSIST_N:
                    ConnectAssistNotify(msg);
                    break;
                case PROTOCOL.CONNECT_ASSIST_OPTION_N:
                    ConnectAssistOptionNotify(msg);
                    break;
                case PROTOCOL.CONNECT_GEAR_COLLECTION_N:
                    ConnectGearCollectionNotify(msg);
                    break;
                // 궁극기
                case PROTOCOL.CONNECT_ACTION_SKILL_DECK_N:
                    ConnectActionSkillDeckNotify(msg);
                    break;
                // 일반 던전
                case PROTOCOL.CONNECT_DUNGEON_N:
                    ConnectDungeonNotify(msg);
                    break;
                // 코스튬
                case PROTOCOL.CONNECT_COSTUME_N:
                    ConnectCostumeNotify(msg);
                    break;
                // 펫
                case PROTOCOL.CONNECT_PET_N:
                    ConnectPetNotify(msg);
                    break;
                // 반지
                case PROTOCOL.CONNECT_RING_N:
                    ConnectRingNotify(msg);
                    break;
                // 반지 컬렉션
                case PROTOCOL.CONNECT_RING_COLLECTION_N:
                    ConnectRingCollectionNotify(msg);
                    break;
                // 팔괘진
                case PROTOCOL.CONNECT_BAGUA_N:
                    ConnectBaguaNotify(msg);
                    break;
                // 악마전
                case PROTOCOL.CONNECT_DEVIL_CHALLENGE_N:
                    ConnectDevilChallengeNotify(msg);
                    break;
                // 특수 반지
                case PROTOCOL.CONNECT_SPECIAL_RING_N:
                    ConnectSpecialRingNotify(msg);
                    break;
                // 차원 미궁
                case PROTOCOL.CONNECT_DIMENSION_TOWER_N:
                    ConnectDimensionTowerNotify(msg);
                    break;
                // 차원의 수호단
                case PROTOCOL.CONNECT_DIMENSION_SWORD_N:
                    ConnectDimensionSwordNotify(msg);
                    break;
                // 용사 패시브
                case PROTOCOL.CONNECT_HERO_PASSIVE_N:
                    ConnectHeroPassiveNotify(msg);
                    break;
                // 작업 막사
                case PROTOCOL.CONNECT_DIMENSION_PLUNDER_N:
                    ConnectDimensionPlunderNotify(msg);
                    break;
                // 용사 도감
                case PROTOCOL.CONNECT_HERO_COLLECTION_N:
                    ConnectHeroCollectionNotify(msg);
                    break;
                // 장신구
                case PROTOCOL.CONNECT_ACCESSORY_N:
                    ConnectAccessoryNotify(msg);
                    break;
                // 블럭
                case PROTOCOL.USER_BLOCK_N:
                    UserBlockNotify(msg);
                    break;

                // From here most protocols come in pairs: a _RES handler for success and a _FAIL
                // handler that pops the matching fail packet and reports its result.
                case PROTOCOL.INSTANT_COUPON_USE_RES:
                    InstantCouponUseSuccessRes(msg);
                    break;
                case PROTOCOL.INSTANT_COUPON_USE_FAIL:
                    InstantCouponUseFailRes(msg);
                    break;
                case PROTOCOL.CHANGE_NICK_NAME_RES:
                    ChangeNickNameSuccessRes(msg);
                    break;
                case PROTOCOL.CHANGE_NICK_NAME_FAIL:
                    ChangeNickNameFailRes(msg);
                    break;
                case PROTOCOL.CHANGE_SERVER_RES:
                    ChangeServerSuccessRes(msg);
                    break;
                case PROTOCOL.CHANGE_SERVER_FAIL:
                    ChangeServerFailRes(msg);
                    break;
                case PROTOCOL.STAGE_RANKING_RES:
                    StageRankingSuccessRes(msg);
                    break;
                case PROTOCOL.STAGE_RANKING_FAIL:
                    StageRankingFailRes(msg);
                    break;
                case PROTOCOL.BATTLE_POWER_RANKING_RES:
                    BattlePowerRankingSuccessRes(msg);
                    break;
                case PROTOCOL.BATTLE_POWER_RANKING_FAIL:
                    BattlePowerRankingFailRes(msg);
                    break;
                case PROTOCOL.CHAT_RES:
                    ChatSuccessRes(msg);
                    break;
                case PROTOCOL.CHAT_FAIL:
                    ChatFailRes(msg);
                    break;
                // CHAT_N is a server push, not a reply, and its handler clears the packet after
                // Player has handled it.
                case PROTOCOL.CHAT_N:
                    ChatNotify(msg);
                    break;
                case PROTOCOL.INSERT_MAIL_RES:
                    InsertMailSuccessRes(msg);
                    break;
                case PROTOCOL.INSERT_MAIL_FAIL:
                    InsertMailFailRes(msg);
                    break;
                case PROTOCOL.RECEIVE_MAIL_ITEM_RES:
                    ReceiveMailItemSuccessRes(msg);
                    break;
                case PROTOCOL.RECEIVE_MAIL_ITEM_FAIL:
                    ReceiveMailItemFailRes(msg);
                    break;
                case PROTOCOL.DELETE_MAIL_N:
                    DeleteMailNotify(msg);
                    break;
                case PROTOCOL.PREMIUM_BUFF_NOTIFY_N:
                    PremiumBuffNotify(msg);
                    break;
                case PROTOCOL.REPORT_CHAT_VIOLATION_RES:
                    ReportChatViolationSuccessRes(msg);
                    break;
                case PROTOCOL.REPORT_CHAT_VIOLATION_FAIL:
                    ReportChatViolationFailRes(msg);
                    break;
                case PROTOCOL.DUEL_RANKING_RES:
                    DuelRankingSuccessRes(msg);
                    break;
                case PROTOCOL.DUEL_RANKING_FAIL:
                    DuelRankingFailRes(msg);
                    break;
                case PROTOCOL.SEARCH_DUEL_TARGET_RES:
                    SearchDuelTargetSuccessRes(msg);
                    break;
                case PROTOCOL.SEARCH_DUEL_TARGET_FAIL:
                    SearchDuelTargetFailRes(msg);
                    break;
                case PROTOCOL.REQUEST_DUEL_RES:
                    RequestDuelSuccessRes(msg);
                    break;
                case PROTOCOL.REQUEST_DUEL_FAIL:
                    RequestDuelFailRes(msg);
                    break;
                case PROTOCOL.FINISH_DUEL_RES:
                    FinishDuelSuccessRes(msg);
                    break;
                case PROTOCOL.FINISH_DUEL_FAIL:
                    FinishDuelFailRes(msg);
                    break;
                case PROTOCOL.FINISH_DUEL_N:
                    FinishDuelNotify(msg);
                    break;
                case PROTOCOL.GET_DUEL_RANKING_REWARD_RES:
                    GetDuelRankingRewardSuccessRes(msg);
                    break;
                case PROTOCOL.GET_DUEL_RANKING_REWARD_FAIL:
                    GetDuelRankingRewardFailRes(msg);
                    break;
                case PROTOCOL.GET_RAID_RANKING_REWARD_RES:
                    GetRaidRankingRewardSuccessRes(msg);
                    break;
                case PROTOCOL.GET_RAID_RANKING_REWARD_FAIL:
                    GetRaidRankingRewardFailRes(msg);
                    break;
                case PROTOCOL.RAID_RANKING_RES:
                    RaidRankingSuccessRes(msg);
                    break;
                case PROTOCOL.RAID_RANKING_FAIL:
                    RaidRankingFailRes(msg);
                    break;
                case PROTOCOL.RAID_RESULT_RES:
                    RaidResultSuccessRes(msg);
                    break;
                case PROTOCOL.RAID_RESULT_FAIL:
                    RaidResultFailRes(msg);
                    break;
                // 길드 v 0.6
                case PROTOCOL.CREATE_GUILD_RES:
                    // Guild responses mostly update the Guild singleton before notifying
                    // listeners. The invite response, banish response and member grade change only
                    // notify listeners.
                    CreateGuildRes(msg);
                    break;
                case PROTOCOL.CREATE_GUILD_FAIL:
                    CreateGuildFail(msg);
                    break;
                case PROTOCOL.APPLY_GUILD_RES:
                    ApplyGuildRes(msg);
                    break;
                case PROTOCOL.APPLY_GUILD_FAIL:
                    ApplyGuildFail(msg);
                    break;
                case PROTOCOL.ACCEPT_GUILD_ADMISSION_RES:
                    
                    AcceptGuildAdmissionRes(msg);
                    break;
                case PROTOCOL.ACCEPT_GUILD_ADMISSION_FAIL:
                    AcceptGuildAdmissionFail(msg);
                    break;
                case PROTOCOL.ACCEPT_GUILD_ADMISSION_N:
                    AcceptGuildAdmissionNotify(msg);
                    break;
                case PROTOCOL.REFUSE_GUILD_ADMISSION_RES:
                    RefuseGuildAdmissionRes(msg);
                    break;
                case PROTOCOL.REFUSE_GUILD_ADMISSION_FAIL:
                    RefuseGuildAdmissionFail(msg);
                    break;
                case PROTOCOL.REFUSE_GUILD_ADMISSION_N:
                    RefuseGuildAdmissionNotify(msg);
                    break;
                case PROTOCOL.INVITE_GUILD_RES:
                    InviteGuildRes(msg);
                    break;
                case PROTOCOL.INVITE_GUILD_FAIL:
                    InviteGuildFail(msg);
                    break;
                case PROTOCOL.REFUSE_GUILD_INVITATION_RES:
                    RefuseGuildInvitationRes(msg);
                    break;
                case PROTOCOL.REFUSE_GUILD_INVITATION_FAIL:
                    RefuseGuildInvitationFail(msg);
                    break;
                case PROTOCOL.LEAVE_GUILD_RES:
                    LeaveGuildRes(msg);
                    break;
                case PROTOCOL.LEAVE_GUILD_FAIL:
                    LeaveGuildFail(msg);
                    break;
                case PROTOCOL.DISBAND_GUILD_RES:
                    DisbandGuildRes(msg);
                    break;
                case PROTOCOL.DISBAND_GUILD_FAIL:
                    DisbandGuildFail(msg);
                    break;
                case PROTOCOL.BANISH_GUILD_RES:
                    BanishGuildRes(msg);
                    break;
                case PROTOCOL.BANISH_GUILD_FAIL:
                    BanishGuildFail(msg);
                    break;
                case PROTOCOL.BANISH_GUILD_N:
                    BanishGuildNotify(msg);
                    break;
                case PROTOCOL.UPDATE_GUILD_INFO_RES:
                    UpdateGuildInfoRes(msg);
                    break;
                case PROTOCOL.UPDATE_GUILD_INFO_FAIL:
                    UpdateGuildInfoFail(msg);
                    break;
                case PROTOCOL.CHANGE_GUILD_NOTICE_RES:
                    ChangeGuildNoticeRes(msg);
                    break;
                case PROTOCOL.CHANGE_GUILD_NOTICE_FAIL:
                    ChangeGuildNoticeFail(msg);
                    break;
                case PROTOCOL.CHANGE_GUILD_MEMBER_GRADE_RES:
                    ChangeGuildMemberGradeRes(msg);
                    break;
                case PROTOCOL.CHANGE_GUILD_MEMBER_GRADE_FAIL:
                    ChangeGuildMemberGradeFail(msg);
                    break;
                case PROTOCOL.GET_GUILD_RECOMMENDATION_RES:
                    GetGuildRecommendationRes(msg);
                    break;
                case PROTOCOL.GET_GUILD_RECOMMENDATION_FAIL:
                    GetGuildRecommendationFail(msg);
                    break;
                case PROTOCOL.SEARCH_GUILD_RES:
                    SearchGuildRes(msg);
                    break;
                case PROTOCOL.SEARCH_GUILD_FAIL:

                    SearchGuildFail(msg);
                    break;
                case PROTOCOL.GUILD_INFO_N:
                    GuildInfoNotify(msg);
                    break;
                case PROTOCOL.GUILD_MEMBER_LIST_N:
                    GuildMemberListNotify(msg);
                    break;
                case PROTOCOL.GUILD_ADMISSION_WAITING_LIST_N:
                    GuildAdmissionWaitingListNotify(msg);
                    break;
                case PROTOCOL.GUILD_INVITATION_LIST_N:
                    GuildInvitationListNotify(msg);
                    break;
                // Handled with an informational popup only, separate from the MAINTENANCE result
                // of the version check, which goes through NetworkManager instead.
                case PROTOCOL.SERVER_MAINTENANCE_N:
                    ServerMaintenanceNotify(msg);
                    break;
                case PROTOCOL.TOWER_RANKING_RES:
                    TowerRankingRes(msg);
                    break;
                case PROTOCOL.TOWER_RANKING_FAIL:
                    TowerRankingFail(msg);
                    break;
                case PROTOCOL.TOWER_RESULT_RES:
                    TowerResultRes(msg);
                    break;
                case PROTOCOL.TOWER_RESULT_FAIL:
                    TowerResultFail(msg);
                    break;
                case PROTOCOL.PURCHASE_GUILD_BUFF_RES:
                    PurchaseGuildBuffRes(msg);
                    break;
                case PROTOCOL.PURCHASE_GUILD_BUFF_FAIL:
                    PurchaseGuildBuffFail(msg);
                    break;
                case PROTOCOL.GUILD_BUFF_N:
                    GuildBuffNotify(msg);
                    break;
                case PROTOCOL.BUY_LOTTERY_TICKETS_RES:
                    BuyLotteryTicketsRes(msg);
                    break;
                case PROTOCOL.BUY_LOTTERY_TICKETS_FAIL:
                    BuyLotteryTicketsFail(msg);
                    break;
                case PROTOCOL.LOTTERY_DRAW_RESULTS_N:
                    LotteryDrawResultsNotify(msg);
                    break;
                case PROTOCOL.LOTTERY_INFO_N:
                    LotteryInfoNotify(msg);
                    break;
                case PROTOCOL.GUILD_RAID_RANKING_RES:
                    GuildRaidRankingSuccessRes(msg);
                    break;
                case PROTOCOL.GUILD_RAID_RANKING_FAIL:
                    GuildRaidRankingFailRes(msg);
                    break;
                // 유저 계정 삭제
                case PROTOCOL.DELETE_USER_RES:
                    DeleteUserRes(msg);
                    break;
                case PROTOCOL.DELETE_USER_FAIL:
                    DeleteUserFail(msg);
                    break;
                // 리그 배틀
                case PROTOCOL.REQUEST_LEAGUE_BATTLE_RES:
                    RequestLeagueBattleSuccessRes(msg);
                    break;
                case PROTOCOL.REQUEST_LEAGUE_BATTLE_FAIL:
                    RequestLeagueBattleFailRes(msg);
                    break;
            }

            // Runs after the handler for every packet, matched or not, and is given the received
            // protocol id.
            SingletonObject<NetworkManager>.Instance.NetworkLoading(protocolID);
        }

        /// <summary>
        /// Shows a centered OK/Cancel popup with the given title and text. Only the OK button has a
        /// callback, which quits the application; Cancel passes null. DownloadDataSuccessRes calls
        /// it when updating common data throws.
        /// </summary>
        private void showErrorPopup(string title, string desc)
        {
            Popup.ShowOKCancel(Popup.DefaultSize, title, desc, TextAlignmentOptions.Center,
                () =>
                {
                    // In the Unity editor Application.Quit has no effect, so this callback only
                    // ends a built player.
                    Application.Quit();
                },
                null, "TEXT_OK", "TEXT_CANCEL", false);
        }

        #region Response
        // 버전 체크 성공
        private void VersionSuccessRes(CPacket msg)
        {
            // Reads the typed success packet from msg, including the server's version for each
            // common data type.
            VersionSuccessResPacket res = msg.pop_object<VersionSuccessResPacket>();

            // Every server-side version is recorded before the check below, so the comparison sees
            // the full set. An empty array records nothing, and the check then depends only on
            // what DataGame already holds.
            for (int i = 0; i < res.CommonDataVersions.Length; ++i)
            {
                SingletonObject<DataGame>.Instance.SetCommonDataServerVersion(res.CommonDataVersions[i].Type, res.CommonDataVersions[i].Version);
            }

            // 동기화 할 데이터가 없음
            if (SingletonObject<DataGame>.Instance.CheckCommonDataVersions())
            {
                // 저장 된 버전 및 데이터로 사용
                SingletonObject<DataGame>.Instance.LoadCommonData();

                // Reached only when CheckCommonDataVersions returned true and the stored data has
                // been loaded. The loading indicator is turned off before the user-id check starts
                // the next step. When the check is false nothing more happens here.
                // DownloadDataSuccessRes repeats the same check after each downloaded type and
                // ends with these same calls once it passes.
                SingletonObject<NetworkManager>.Instance.Loading(false);
                // Next startup step. This call is reached through either this method or
                // DownloadDataSuccessRes, never both for the same passing check.
                SingletonObject<DataPlay>.Instance.CheckUserIdExists();
            }
        }

        // 버전 체크 실패
        private void VersionFailRes(CPacket msg)
        {
            // Reads the fail result that decides which of the branches below runs.
            VersionFailResPacket res = msg.pop_object<VersionFailResPacket>();

            // Three results are handled on their own and each returns early. VERSION_OUT_DATED
            // shows the connected-state popup with false, MAINTENANCE shows it with true, and
            // NOT_MATCHED asks DataPlay to refresh common data. Any other result falls through to
            // the generic OnPacketFail at the end.
            if (PACKET_RESULT.VERSION_OUT_DATED == res.Result)
            {
                // 어플리케이션 스토어 접속
                SingletonObject<NetworkManager>.Instance.ConnectedStatePopup(false);

                return;
            }
            else if (PACKET_RESULT.MAINTENANCE == res.Result)
            {
                // 점검중
                SingletonObject<NetworkManager>.Instance.ConnectedStatePopup(true);

                return;
            }
            else if (PACKET_RESULT.NOT_MATCHED == res.Result)
            {
                // 타이틀에서 공통 데이터 갱신이 필요함
                SingletonObject<DataPlay>.Instance.VersionNotMatched();

                return;
            }

            // 임시 처리 (여러가지 케이스가 있지만 버전 체크에 일단 타이틀 갱신은 시킴)
            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);
        }

        // 공통 데이터 다운로드 성공
        private void DownloadDataSuccessRes(CPacket msg)
        {
            // Each download response carries the data for one Type, which is applied to DataGame
            // below.
            DownloadDataSuccessResPacket res = msg.pop_object<DownloadDataSuccessResPacket>();

            // Any exception from UpdateCommonData shows the error popup and returns before the
            // completion check. Startup then does not continue, and the msg.Clear call at the end
            // is skipped.
            try
            {
                // 공통 데이터 갱신
                SingletonObject<DataGame>.Instance.UpdateCommonData(res.Type, res.Data);
            }
            catch (System.Exception e)
            {
                // Title and description come from DataText, and the description is filled with the
                // exception message through GetTextValue.
                showErrorPopup(SingletonObject<DataText>.Instance.GetText("UI_TEXT_LOCAL_DATA_SAVE_ERROR_TITLE"),
                    SingletonObject<DataText>.Instance.GetTextValue("UI_TEXT_LOCAL_DATA_SAVE_ERROR_DESC", e.Message));
                return;
            }

            // 모든 다운로드 완료
            if (SingletonObject<DataGame>.Instance.CheckCommonDataVersions())
            {
                // The check passes only once every needed type has arrived. For example, with
                // three types out of date, the first two responses update their data and fall
                // through this block, and only the third turns off the download text, loads the
                // data and continues startup as in VersionSuccessRes.
                SingletonObject<NetworkManager>.Instance.SetDownloadText(false);

                // 저장 된 버전 및 데이터로 사용
                SingletonObject<DataGame>.Instance.LoadCommonData();

                SingletonObject<NetworkManager>.Instance.Loading(false);
                SingletonObject<DataPlay>.Instance.CheckUserIdExists();
            }

            // The packet is cleared once it has been fully used. Assigning null only clears this
            // method's parameter, not the caller's reference.
            msg.Clear(); msg = null;
        }

        // 유저 생성 성공
        private void CreateUserSuccessRes(CPacket msg)
        {
            // Reads the Guid the server assigned to the new account.
            CreateUserSuccessResPacket res = msg.pop_object<CreateUserSuccessResPacket>();

            // 60000_로그시스템 개선
            SingletonObject<BinaryLog>.Instance.DeleteAllProperty();

            // The log properties are cleared before the new account's Guid is stored and used.
            string strGuid = res.Guid;

            // The Guid is saved to client storage before the connect request is sent, so the saved
            // identity does not depend on the connect step succeeding.
            SingletonObject<DataGame>.Instance.clientStoredData.Guid = strGuid;
            SingletonObject<DataGame>.Instance.SaveClientStoredData();

            // Chains straight into the connect request with the new Guid taken from the response,
            // not re-read from storage.
            SendPacket.Connect.ConnectReq(strGuid);
        }

        // 유저 생성 실패
        private void CreateUserFailRes(CPacket msg)
        {
            CreateUserFailResPacket res = msg.pop_object<CreateUserFailResPacket>();

            // The failure is reported through DataPlay first and then to failure listeners, and
            // both see the same result value.
            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);

            RecvFailPacketEvent?.Invoke(res.Result);
        }
        #endregion

        #region Connect Notify
        // 접속 완료
        private void ConnectSuccessRes(CPacket msg)
        {
            // No parsing happens here. Player.ProcessPacket receives the whole packet, and no
            // event is raised.
            SingletonObject<Player>.Instance.ProcessPacket(msg);
        }

        // 접속 실패
        private void ConnectFailRes(CPacket msg)
        {
            ConnectFailResPacket res = msg.pop_object<ConnectFailResPacket>();

            // Connection failures go only to DataPlay, with no failure event.
            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);
        }

        // 계정 정보 알림
        private void ConnectUserNotify(CPacket msg)
        {
            // The connect notifications from here to UserBlockNotify share one body: forward the
            // packet to Player.ProcessPacket and nothing else, except the two ranking handlers.
            SingletonObject<Player>.Instance.ProcessPacket(msg);
        }

        // 용사 , 스테이지 진행 정보 알림
        private void ConnectHeroStatusNotify(CPacket msg)
        {
            SingletonObject<Player>.Instance.ProcessPacket(msg);
        }

        // 용사 기술 정보 알림
        private void ConnectHeroAbilityNotify(CPacket msg)
        {
            SingletonObject<Player>.Instance.ProcessPacket(msg);
        }

        // 우편 정보 알림
        private void ConnectMailNotify(CPacket msg)
        {
            SingletonObject<Player>.Instance.ProcessPacket(msg);
        }

        // 아이템 정보 알림
        private void ConnectItemNotify(CPacket msg)
        {
            SingletonObject<Player>.Instance.ProcessPacket(msg);
        }

        // 용사, 펫 스킬 정보 알림
        private void ConnectSkillNotify(CPacket msg)
        {
            SingletonObject<Player>.Instance.ProcessPacket(msg);
        }

        // 복권 정보 알림
        private void ConnectLotteryNotify(CPacket msg)
        {
            SingletonObject<Player>.Instance.ProcessPacket(msg);
        }

        // 용사 소환 정보 알림
        private void ConnectAssistNotify(CPacket msg)
        {
            // This handler and ConnectAssistOptionNotify below share the same comment, but they
            // serve CONNECT_ASSIST_N and CONNECT_ASSIST_OPTION_N respectively, with the same
            // forwarding body.
            SingletonObject<Player>.Instance.ProcessPacket(msg);
        }

        // 용사 소환 정보 알림
        private void ConnectAssistOptionNotify(CPacket msg)
        {
            SingletonObject<Player>.Instance.ProcessPacket(msg);
        }

        // 컨텐츠 제한 정보 알림
        private void ConnectContentQuotaNotify(CPacket msg)
        {
            SingletonObject<Player>.Instance.ProcessPacket(msg);
        }

        // 업적 정보 알림
        private void ConnectAchievementNotify(CPacket msg)
        {
            SingletonObject<Player>.Instance.ProcessPacket(msg);
        }

        // 장비 도감 정보 알림
        private void ConnectGearCollectionNotify(CPacket msg)
        {
            SingletonObject<Player>.Instance.ProcessPacket(msg);
        }


        // 궁극기 정보 알림
        private void ConnectActionSkillDeckNotify(CPacket msg)
        {
            SingletonObject<Player>.Instance.ProcessPacket(msg);
        }
        // 일반 던전 현황 정보 알림
        private void ConnectDungeonNotify(CPacket msg)
        {
            SingletonObject<Player>.Instance.ProcessPacket(msg);
        }
        // 코스튬 정보 알림
        private void ConnectCostumeNotify(CPacket msg)
        {
            SingletonObject<Player>.Instance.ProcessPacket(msg);
        }
        // 펫 정보 알림
        private void ConnectPetNotify(CPacket msg)
        {
            SingletonObject<Player>.Instance.ProcessPacket(msg);
        }
        // 반지 정보 알림
        private void ConnectRingNotify(CPacket msg)
        {
            SingletonObject<Player>.Instance.ProcessPacket(msg);
        }
        // 반지 컬렉션 정보 알림
        private void ConnectRingCollectionNotify(CPacket msg)
        {
            SingletonObject<Player>.Instance.ProcessPacket(msg);
        }
        // 팔괘진 정보 알림
        private void ConnectBaguaNotify(CPacket msg)
        {
            SingletonObject<Player>.Instance.ProcessPacket(msg);
        }
        // 악마전 정보 알림
        private void ConnectDevilChallengeNotify(CPacket msg)
        {
            SingletonObject<Player>.Instance.ProcessPacket(msg);
        }
        // 특수 반지 정보 알림
        private void ConnectSpecialRingNotify(CPacket msg)
        {
            SingletonObject<Player>.Instance.ProcessPacket(msg);
        }
        // 차원 미궁 정보 알림
        private void ConnectDimensionTowerNotify(CPacket msg)
        {
            SingletonObject<Player>.Instance.ProcessPacket(msg);
        }
        // 차원의 수호단 정보 알림
        private void ConnectDimensionSwordNotify(CPacket msg)
        {
            SingletonObject<Player>.Instance.ProcessPacket(msg);
        }
        // 용사 패시브 정보 알림
        private void ConnectHeroPassiveNotify(CPacket msg)
        {
            SingletonObject<Player>.Instance.ProcessPacket(msg);
        }
        // 작업 막사 정보 알림
        private void ConnectDimensionPlunderNotify(CPacket msg)
        {
            SingletonObject<Player>.Instance.ProcessPacket(msg);
        }
        // 용사 도감 정보 알림
        private void ConnectHeroCollectionNotify(CPacket msg)
        {
            SingletonObject<Player>.Instance.ProcessPacket(msg);
        }
        // 장신구 정보 알림
        private void ConnectAccessoryNotify(CPacket msg)
        {
            SingletonObject<Player>.Instance.ProcessPacket(msg);
        }

        private void ConnectRankingNotify(CPacket msg)
        {
            // Player handles the ranking snapshot first, then the same msg object goes to
            // listeners, so a listener runs only after Player.ProcessPacket has processed it.
            SingletonObject<Player>.Instance.ProcessPacket(msg);
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.CONNECT_RANKING_N, msg);
        }
        private void ConnectRaidRankingNotify(CPacket msg)
        {
            // Same order as ConnectRankingNotify: Player first, then listeners with
            // CONNECT_RAID_RANKING_N.
            SingletonObject<Player>.Instance.ProcessPacket(msg);
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.CONNECT_RAID_RANKING_N, msg);
        }

        // 유저 블록 알림
        private void UserBlockNotify(CPacket msg)
        {
            // The block notice goes only to Player. No popup or event is raised from here.
            SingletonObject<Player>.Instance.ProcessPacket(msg);
        }
        #endregion

        #region Instant Coupon
        private void InstantCouponUseSuccessRes(CPacket msg)
        {
            // Reads the reward granted by the coupon.
            InstantCouponUseSuccessResPacket res = msg.pop_object<InstantCouponUseSuccessResPacket>();

            // 아이템 수령
            SingletonObject<Player>.Instance.GiveReward(res.Reward);
            // The reward is granted before the acquisition notification is shown, and listeners
            // are told only after both.
            SingletonObject<Player>.Instance.ShowItemAcquisitionNotification(res.Reward, 0.65f);

            RecvSuccessPacketEvent?.Invoke(PROTOCOL.INSTANT_COUPON_USE_RES, msg);

            // Logged last, after GiveReward and the event, with the reward value and the player's
            // Diamond count as read at that moment.
            SingletonObject<ClientLogging>.Instance.Send($"AD, CP, val:{res.Reward.Value}, cur:{SingletonObject<Player>.Instance.UserProperty.Diamond}");
        }

        private void InstantCouponUseFailRes(CPacket msg)
        {
            InstantCouponUseFailResPacket res = msg.pop_object<InstantCouponUseFailResPacket>();

            // Coupon failures reach both DataPlay and failure listeners, in that order.
            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);

            RecvFailPacketEvent?.Invoke(res.Result);
        }
        #endregion

        #region Name Change
        // 닉네임 변경 성공
        private void ChangeNickNameSuccessRes(CPacket msg)
        {
            // The success side is handled entirely by Player with no success event, while the fail
            // side below also raises the failure event.
            SingletonObject<Player>.Instance.ProcessPacket(msg);
        }

        // 닉네임 변경 실패
        private void ChangeNickNameFailRes(CPacket msg)
        {
            ChangeNickNameFailResPacket res = msg.pop_object<ChangeNickNameFailResPacket>();

            // Reported to DataPlay before failure listeners are called.
            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);

            RecvFailPacketEvent?.Invoke(res.Result);
        }
        #endregion

        #region Change Server
        // 서버 변경 성공
        private void ChangeServerSuccessRes(CPacket msg)
        {
            ChangeServerSuccessResPacket res = msg.pop_object<ChangeServerSuccessResPacket>();
        }

        // 서버 변경 실패
        private void ChangeServerFailRes(CPacket msg)
        {
            ChangeServerFailResPacket res = msg.pop_object<ChangeServerFailResPacket>();
        }
        #endregion

        #region Stage Ranking
        private void StageRankingSuccessRes(CPacket msg)
        {
            // Nothing is popped here. Listeners receive the unread packet and parse the ranking
            // data themselves.
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.STAGE_RANKING_RES, msg);
        }

        private void StageRankingFailRes(CPacket msg)
        {
            StageRankingFailResPacket res = msg.pop_object<StageRankingFailResPacket>();

            // Reported to DataPlay and then to failure listeners.
            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);

            RecvFailPacketEvent?.Invoke(res.Result);
        }
        #endregion

        #region Battle Power Ranking
        private void BattlePowerRankingSuccessRes(CPacket msg)
        {
            // As with stage ranking, the packet is passed on unread for listeners to parse.
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.BATTLE_POWER_RANKING_RES, msg);
        }

        private void BattlePowerRankingFailRes(CPacket msg)
        {
            // Reads the result code that DataPlay and failure listeners receive.
            BattlePowerRankingFailResPacket res = msg.pop_object<BattlePowerRankingFailResPacket>();

            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);

            RecvFailPacketEvent?.Invoke(res.Result);
        }
        #endregion

       
        #region Chatting
        // 채팅 전송 성공
        private void ChatSuccessRes(CPacket msg)
        {
            // The chat reply is passed to listeners unread, and no local state is changed here.
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.CHAT_RES, msg);
        }

        // 채팅 전송 실패
        private void ChatFailRes(CPacket msg)
        {
            ChatFailResPacket res = msg.pop_object<ChatFailResPacket>();

            // Chat send failures reach both DataPlay and failure listeners.
            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);

            RecvFailPacketEvent?.Invoke(res.Result);
        }

        // 채팅 알림
        private void ChatNotify(CPacket msg)
        {
            // Chat messages pushed by the server are handled by Player and do not raise an event.
            SingletonObject<Player>.Instance.ProcessPacket(msg);

            // The packet is cleared after Player has finished with it, so no later code in this
            // call reads it. The null assignment affects only this local parameter.
            msg.Clear(); msg = null;
        }
        #endregion

        #region Mail
        // 우편 생성 성공
        private void InsertMailSuccessRes(CPacket msg)
        {
            // Mail insertion success is handled entirely by Player.
            SingletonObject<Player>.Instance.ProcessPacket(msg);
        }

        // 우편 생성 실패
        private void InsertMailFailRes(CPacket msg)
        {
            InsertMailFailRes res = msg.pop_object<InsertMailFailRes>();

            // Only DataPlay is told about this failure, with no failure event.
            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);
        }

        // 우편 수령 성공
        private void ReceiveMailItemSuccessRes(CPacket msg)
        {
            // Mail item receipt is handled by Player, which also receives any rewards the packet
            // carries.
            SingletonObject<Player>.Instance.ProcessPacket(msg);
        }

        // 우편 수령 실패
        private void ReceiveMailItemFailRes(CPacket msg)
        {
            ReceiveMailItemFailRes res = msg.pop_object<ReceiveMailItemFailRes>();

            // Only DataPlay is told about this failure.
            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);
        }

        // 우편 삭제 알림
        private void DeleteMailNotify(CPacket msg)
        {
            // The mail deletion push goes only to Player.
            SingletonObject<Player>.Instance.ProcessPacket(msg);
        }

        // 프리미엄 버프 알림
        private void PremiumBuffNotify(CPacket msg)
        {
            // Only listeners receive the premium buff notice, and nothing is popped or stored
            // here.
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.PREMIUM_BUFF_NOTIFY_N, msg);
        }
        #endregion

        #region Report
        // 채팅 불건전 신고 성공
        private void ReportChatViolationSuccessRes(CPacket msg)
        {
            // The packet body is not read. A localized confirmation is shown with the same extra
            // arguments as the other notifications in this file.
            Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_REPORT_CHAT_VIOLATION_OK"), 0.0f, false);
        }

        // 채팅 불건전 신고 실패
        private void ReportChatViolationFailRes(CPacket msg)
        {
            ReportChatViolationFailRes res = msg.pop_object<ReportChatViolationFailRes>();

            // Report failures go only to DataPlay.
            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);
        }
        #endregion

        #region Duel League
        private void DuelRankingSuccessRes(CPacket msg)
        {
            // Duel ranking data is passed to listeners unread.
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.DUEL_RANKING_RES, msg);
        }

        private void DuelRankingFailRes(CPacket msg)
        {
            DuelRankingFailResPacket res = msg.pop_object<DuelRankingFailResPacket>();

            // Duel ranking failures go only to DataPlay, with no failure event.
            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);
        }

        // 결투전 대상 탐색 성공
        private void SearchDuelTargetSuccessRes(CPacket msg)
        {
            // Player handles the found target first, then the same msg reaches listeners.
            SingletonObject<Player>.Instance.ProcessPacket(msg);

            RecvSuccessPacketEvent?.Invoke(PROTOCOL.SEARCH_DUEL_TARGET_RES, msg);
        }

        // 결투전 대상 탐색 실패
        private void SearchDuelTargetFailRes(CPacket msg)
        {
            SearchDuelTargetFailResPacket res = msg.pop_object<SearchDuelTargetFailResPacket>();

            // Only DataPlay is told when the target search fails.
            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);
        }

        // 결투전 요청 성공
        private void RequestDuelSuccessRes(CPacket msg)
        {
            // The duel request reply goes straight to listeners.
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.REQUEST_DUEL_RES, msg);
        }

        // 결투전 요청 실패
        private void RequestDuelFailRes(CPacket msg)
        {
            RequestDuelFailResPacket res = msg.pop_object<RequestDuelFailResPacket>();

            // Duel request failures reach DataPlay and then failure listeners, unlike the other
            // duel failures, which reach only DataPlay.
            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);

            RecvFailPacketEvent?.Invoke(res.Result);
        }

        // 결투전 종료 성공
        private void FinishDuelSuccessRes(CPacket msg)
        {
            // The duel finish reply is passed to listeners unread.
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.FINISH_DUEL_RES, msg);
        }

        // 결투전 종료 실패
        private void FinishDuelFailRes(CPacket msg)
        {
            FinishDuelFailResPacket res = msg.pop_object<FinishDuelFailResPacket>();

            // Only DataPlay is told about this failure.
            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);
        }

        // 결투전 종료 알림
        private void FinishDuelNotify(CPacket msg)
        {
            // Reads the challenger's name and the player's new rank after a duel in which this
            // player was challenged.
            FinishDuelNotifyPacket res = msg.pop_object<FinishDuelNotifyPacket>();

            // 이전 순위 기억 (메세지에 사용)
            int previousRank = SingletonObject<Player>.Instance.Storage.GetRankingProperty().Rank;

            // 갱신된 등수로 업데이트
            SingletonObject<Player>.Instance.Storage.UpdateDuelRank(res.CurrentRank);

            // For example, if the stored rank was 3 and CurrentRank is 5, the defeat text is
            // filled with the challenger's name, 3 and 5. The old rank is read before
            // UpdateDuelRank, so it still holds 3 at this point.
            Popup.Notification(SingletonObject<DataText>.Instance.GetTextValue("TEXT_DUEL_DEFEATED", res.ChallengerName, previousRank, res.CurrentRank), 0.0f, false);

            // Listeners are told after the stored rank is updated and the notification has been
            // shown.
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.FINISH_DUEL_N, msg);
        }

        // 결투전 보상 받기 성공
        private void GetDuelRankingRewardSuccessRes(CPacket msg)
        {
            // Player applies the reward before listeners are notified with the same msg.
            SingletonObject<Player>.Instance.ProcessPacket(msg);
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.GET_DUEL_RANKING_REWARD_RES, msg);
        }

        // 결투전 보상 받기 실패
        private void GetDuelRankingRewardFailRes(CPacket msg)
        {
            GetDuelRankingRewardFailResPacket res = msg.pop_object<GetDuelRankingRewardFailResPacket>();

            // Reward claim failures go only to DataPlay.
            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);
        }
        #endregion

        #region Raid Ranking
        private void GetRaidRankingRewardSuccessRes(CPacket msg)
        {
            // Same order as the duel reward: Player first, then listeners.
            SingletonObject<Player>.Instance.ProcessPacket(msg);
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.GET_RAID_RANKING_REWARD_RES, msg);
        }

        private void GetRaidRankingRewardFailRes(CPacket msg)
        {
            GetRaidRankingRewardFailResPacket res = msg.pop_object<GetRaidRankingRewardFailResPacket>();
            // Only DataPlay is told about this failure.
            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);
        }

        private void RaidRankingSuccessRes(CPacket msg)
        {
            // Raid ranking data is passed to listeners unread.
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.RAID_RANKING_RES, msg);
        }

        private void RaidRankingFailRes(CPacket msg)
        {
            RaidRankingFailResPacket res = msg.pop_object<RaidRankingFailResPacket>();

            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);
        }


        private void RaidResultSuccessRes(CPacket msg)
        {
            // The raid result reply goes straight to listeners, with no local state change here.
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.RAID_RESULT_RES, msg);
        }

        private void RaidResultFailRes(CPacket msg)
        {
            RaidResultFailResPacket res = msg.pop_object<RaidResultFailResPacket>();

            // Raid result failures go only to DataPlay.
            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);
        }
        #endregion

        #region Guild
        private void CreateGuildRes(CPacket msg)
        {
            // Guild state is updated before listeners see the new guild.
            SingletonObject<Guild>.Instance.ProcessPacket(msg);
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.CREATE_GUILD_RES, msg);
        }

        private void CreateGuildFail(CPacket msg)
        { 
            CreateGuildFailPacket res = msg.pop_object<CreateGuildFailPacket>();

            // One of the two guild failures, along with search, that also raise the failure event.
            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);
            RecvFailPacketEvent?.Invoke(res.Result);
        }
        private void ApplyGuildRes(CPacket msg)
        { 
            // Guild applies the application first, then listeners are notified.
            SingletonObject<Guild>.Instance.ProcessPacket(msg);
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.APPLY_GUILD_RES, msg);
        }

        private void ApplyGuildFail(CPacket msg)
        {
            ApplyGuildFailPacket res = msg.pop_object<ApplyGuildFailPacket>();

            // Other guild failures report only through DataPlay.
            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);
        }

        private void AcceptGuildAdmissionRes(CPacket msg)
        {
            // Guild processes the acceptance before listeners see it.
            SingletonObject<Guild>.Instance.ProcessPacket(msg);
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.ACCEPT_GUILD_ADMISSION_RES, msg);
        }

        private void AcceptGuildAdmissionFail(CPacket msg)
        {
            AcceptGuildAdmissionFailPacket res = msg.pop_object<AcceptGuildAdmissionFailPacket>();

            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);
        }
        private void AcceptGuildAdmissionNotify(CPacket msg)
        {
            // The acceptance notice pushed by the server follows the same Guild-then-listeners
            // order as the response.
            SingletonObject<Guild>.Instance.ProcessPacket(msg);
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.ACCEPT_GUILD_ADMISSION_N, msg);
        }

        private void RefuseGuildAdmissionRes(CPacket msg)
        {
            // Guild processes the refusal before listeners see it.
            SingletonObject<Guild>.Instance.ProcessPacket(msg);
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.REFUSE_GUILD_ADMISSION_RES, msg);
        }
        private void RefuseGuildAdmissionFail(CPacket msg)
        {
            RefuseGuildAdmissionFailPacket res = msg.pop_object<RefuseGuildAdmissionFailPacket>();

            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);
        }
        private void RefuseGuildAdmissionNotify(CPacket msg)
        {
            // The pushed refusal notice updates Guild and then notifies listeners.
            SingletonObject<Guild>.Instance.ProcessPacket(msg);
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.REFUSE_GUILD_ADMISSION_N, msg);
        }

        private void InviteGuildRes(CPacket msg)
        {
            // The invite reply goes only to listeners, and Guild is not updated here.
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.INVITE_GUILD_RES, msg);
        }
        private void InviteGuildFail(CPacket msg)
        {
            InviteGuildFailPacket res = msg.pop_object<InviteGuildFailPacket>();

            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);
        }

        private void RefuseGuildInvitationRes(CPacket msg)
        {
            // Guild processes the declined invitation before listeners are notified.
            SingletonObject<Guild>.Instance.ProcessPacket(msg);
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.REFUSE_GUILD_INVITATION_RES, msg);
        }
        private void RefuseGuildInvitationFail(CPacket msg)
        {
            RefuseGuildInvitationFailPacket res = msg.pop_object<RefuseGuildInvitationFailPacket>();

            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);
        }

        private void LeaveGuildRes(CPacket msg)
        {
            // Guild updates its state for leaving before listeners react.
            SingletonObject<Guild>.Instance.ProcessPacket(msg);
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.LEAVE_GUILD_RES, msg);
        }
        private void LeaveGuildFail(CPacket msg)
        {
            LeaveGuildFailPacket res = msg.pop_object<LeaveGuildFailPacket>();

            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);
        }

        private void DisbandGuildRes(CPacket msg)
        {
            // Guild updates its state for disbanding before listeners react.
            SingletonObject<Guild>.Instance.ProcessPacket(msg);
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.DISBAND_GUILD_RES, msg);
        }
        private void DisbandGuildFail(CPacket msg)
        {
            DisbandGuildFailPacket res = msg.pop_object<DisbandGuildFailPacket>();

            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);
        }

        private void BanishGuildRes(CPacket msg)
        {
            // The banish reply goes only to listeners. The pushed BANISH_GUILD_N below is the one
            // that updates Guild.
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.BANISH_GUILD_RES, msg);
        }
        private void BanishGuildFail(CPacket msg)
        {
            BanishGuildMemberFailPacket res = msg.pop_object<BanishGuildMemberFailPacket>();

            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);
        }
        private void BanishGuildNotify(CPacket msg)
        {
            // Guild processes the banish notice before listeners are told.
            SingletonObject<Guild>.Instance.ProcessPacket(msg);
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.BANISH_GUILD_N, msg);
        }

        private void UpdateGuildInfoRes(CPacket msg)
        {
            // Guild applies the updated info before listeners are notified.
            SingletonObject<Guild>.Instance.ProcessPacket(msg);
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.UPDATE_GUILD_INFO_REQ, msg);
        }
        private void UpdateGuildInfoFail(CPacket msg)
        {
            UpdateGuildInfoFailPacket res = msg.pop_object<UpdateGuildInfoFailPacket>();

            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);
        }
        private void ChangeGuildNoticeRes(CPacket msg)
        {
            // Guild applies the new notice before listeners are notified.
            SingletonObject<Guild>.Instance.ProcessPacket(msg);
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.CHANGE_GUILD_NOTICE_RES, msg);
        }
        private void ChangeGuildNoticeFail(CPacket msg)
        {
            ChangeGuildNoticeFailPacket res = msg.pop_object<ChangeGuildNoticeFailPacket>();

            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);
        }
        private void ChangeGuildMemberGradeRes(CPacket msg)
        {
            // The grade change reply goes only to listeners, and Guild is not updated here.
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.CHANGE_GUILD_MEMBER_GRADE_RES, msg);
        }
        private void ChangeGuildMemberGradeFail(CPacket msg)
        {
            ChangeGuildMemberGradeFailPacket res = msg.pop_object<ChangeGuildMemberGradeFailPacket>();

            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);
        }

        private void GetGuildRecommendationRes(CPacket msg)
        {
            // Guild stores the recommendations before listeners read the same msg.
            SingletonObject<Guild>.Instance.ProcessPacket(msg);
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.GET_GUILD_RECOMMENDATION_RES, msg);
        }
        private void GetGuildRecommendationFail(CPacket msg)
        {
            GetGuildRecommendationFailPacket res = msg.pop_object<GetGuildRecommendationFailPacket>();

            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);
        }

        private void SearchGuildRes(CPacket msg)
        {
            // Guild stores the search results before listeners read the same msg.
            SingletonObject<Guild>.Instance.ProcessPacket(msg);
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.SEARCH_GUILD_RES, msg);
        }

        private void SearchGuildFail(CPacket msg)
        {
            SearchGuildFailPacket res = msg.pop_object<SearchGuildFailPacket>();

            // Search failures reach both DataPlay and failure listeners.
            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);
            RecvFailPacketEvent?.Invoke(res.Result);
        }

        private void GuildInfoNotify(CPacket msg)
        {
            // The guild info, member list and waiting list pushes all update Guild first, then
            // notify listeners with their own protocol.
            SingletonObject<Guild>.Instance.ProcessPacket(msg);
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.GUILD_INFO_N, msg);
        }
        private void GuildMemberListNotify(CPacket msg)
        {
            SingletonObject<Guild>.Instance.ProcessPacket(msg);
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.GUILD_MEMBER_LIST_N, msg);
        }
        private void GuildAdmissionWaitingListNotify(CPacket msg)
        {
            SingletonObject<Guild>.Instance.ProcessPacket(msg);
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.GUILD_ADMISSION_WAITING_LIST_N, msg);
        }
        private void GuildInvitationListNotify(CPacket msg)
        {
            // The invitation list push updates Guild only and raises no event.
            SingletonObject<Guild>.Instance.ProcessPacket(msg);
        }
        #endregion

        #region Notify

        private void ServerMaintenanceNotify(CPacket msg)
        {
            // The maintenance packet is popped but its fields are not used. Both texts come from
            // fixed DataText keys.
            ServerMaintenanceNotifyPacket res = msg.pop_object<ServerMaintenanceNotifyPacket>();

            // Both callbacks are null, so unlike showErrorPopup, pressing OK does not quit the
            // application.
            Popup.ShowOKCancel(Popup.DefaultSize, SingletonObject<DataText>.Instance.GetText("TEXT_SERVER_MAINTENANCE_TITLE"), SingletonObject<DataText>.Instance.GetText("TEXT_SERVER_MAINTENANCE_DESC"),
                                    TextAlignmentOptions.Center, null,
                                    null, "TEXT_OK", "TEXT_CANCEL", false);
        }

        #endregion

        #region Tower
        private void TowerRankingRes(CPacket msg)
        {
            // Tower ranking data is passed to listeners unread.
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.TOWER_RANKING_RES, msg);
        }

        private void TowerRankingFail(CPacket msg)
        {
            TowerRankingFailPacket res = msg.pop_object<TowerRankingFailPacket>();

            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);
        }
        private void TowerResultRes(CPacket msg)
        {
            // The tower result reply goes straight to listeners.
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.TOWER_RESULT_RES, msg);
        }

        private void TowerResultFail(CPacket msg)
        {
            TowerResultFailPacket res = msg.pop_object<TowerResultFailPacket>();

            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);
        }
        #endregion

        #region Guild Buff
        private void PurchaseGuildBuffRes(CPacket msg)
        {
            // The guild buff purchase reply goes only to listeners. Guild is updated by the
            // GUILD_BUFF_N push handled below.
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.PURCHASE_GUILD_BUFF_RES, msg);
        }

        private void PurchaseGuildBuffFail(CPacket msg)
        {
            PurchaseGuildBuffFailPacket res = msg.pop_object<PurchaseGuildBuffFailPacket>();
            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);
        }

        private void GuildBuffNotify(CPacket msg)
        {
            // Guild applies the buff state before listeners are notified.
            SingletonObject<Guild>.Instance.ProcessPacket(msg);
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.GUILD_BUFF_N, msg);
        }
        #endregion

        #region Lottery
        private void BuyLotteryTicketsRes(CPacket msg)
        {
            // Player applies the ticket purchase before listeners receive the same msg.
            SingletonObject<Player>.Instance.ProcessPacket(msg);
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.BUY_LOTTERY_TICKETS_RES, msg);
        }

        private void BuyLotteryTicketsFail(CPacket msg)
        {
            BuyLotteryTicketsFailPacket res = msg.pop_object<BuyLotteryTicketsFailPacket>();
            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);
        }

        private void LotteryDrawResultsNotify(CPacket msg)
        {
            // Draw results go only to Player, with no event.
            SingletonObject<Player>.Instance.ProcessPacket(msg);
        }

        private void LotteryInfoNotify(CPacket msg)
        {
            // Lottery info goes only to Player, with no event.
            SingletonObject<Player>.Instance.ProcessPacket(msg);
        }
        #endregion

        #region Guild Raid Ranking
        private void GuildRaidRankingSuccessRes(CPacket msg)
        {
            // Guild raid ranking data is passed to listeners unread.
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.GUILD_RAID_RANKING_RES, msg);
        }

        private void GuildRaidRankingFailRes(CPacket msg)
        {
            GuildRaidRankingFailResPacket res = msg.pop_object<GuildRaidRankingFailResPacket>();
            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);
        }
        #endregion

        // 유저 계정 삭제 성공
        private void DeleteUserRes(CPacket msg)
        {
            // The stored Guid is cleared and saved before the popup appears, so the deleted
            // account's identity is no longer in client storage even if the player never presses
            // OK.
            SingletonObject<DataGame>.Instance.clientStoredData.Guid = "";
            SingletonObject<DataGame>.Instance.SaveClientStoredData();

            // The confirmation popup's OK action quits the application. Cancel has no callback, so
            // the app keeps running without a stored Guid.
            Popup.ShowOKCancel(Popup.DefaultSize, SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_DELETE_CHARACTER_TITLE"), SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_DELETE_CHARACTER_DESC"),
                TextAlignmentOptions.Center, 
                () =>
                {
                    Application.Quit();
                },
                null, "TEXT_OK",
                "TEXT_CANCEL", false);
        }

        private void DeleteUserFail(CPacket msg) {
            DeleteUserFailPacket res = msg.pop_object<DeleteUserFailPacket>();
            // Account deletion failures go only to DataPlay.
            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);
        }

        #region League Battle 
        private void RequestLeagueBattleSuccessRes(CPacket msg)
        {
            // The league battle reply goes straight to listeners.
            RecvSuccessPacketEvent?.Invoke(PROTOCOL.REQUEST_LEAGUE_BATTLE_RES, msg);
        }

        private void RequestLeagueBattleFailRes(CPacket msg)
        {
            RequestLeagueBattleFailResPacket res = msg.pop_object<RequestLeagueBattleFailResPacket>();

            // Reported to DataPlay first and then to failure listeners.
            SingletonObject<DataPlay>.Instance.OnPacketFail(res.Result);

            RecvFailPacketEvent?.Invoke(res.Result);
        }
        #endregion
    }
}
