/*
 * Every class here is a field-only holder with no constructors or methods. A request names what
 * the client wants, a success response carries the server's answer, and a fail response reduces
 * the outcome to a PACKET_RESULT. The version step lists table versions, a download fetches one
 * table by CommonDataType, and create and connect identify the account by Guid. The notify classes
 * each wrap one list or record of account state. No field has an initializer, so a freshly
 * constructed packet holds null for every list and array.
 */
using System;
using System.Collections.Generic;

namespace GameStruct
{
    // Packets of the connect handshake (VERSION, DOWNLOAD_DATA, CREATE_USER, CONNECT and the
    // CONNECT_*_N notifies that fill PropertyStorage before CONNECT_RES). Each travels as one
    // object through CPacket.push / pop_object.

    public class VersionReqPacket
    {
        public string PacketVer;
        public int CommonDataCount;
        public string UserId;
    }

    public class VersionSuccessResPacket
    {
        /// <summary>One server version per common data table.</summary>
        public class CommonDataVersionInfo
        {
            public CommonDataType Type;
            public int Version;
        }

        /// <summary>
        /// The Type values here are the same CommonDataType enum that a DownloadDataReqPacket
        /// names, so a version entry can be matched to a table request.
        /// </summary>
        public CommonDataVersionInfo[] CommonDataVersions;
    }

    public class VersionFailResPacket
    {
        public PACKET_RESULT Result;
    }

    public class DownloadDataReqPacket
    {
        /// <summary>
        /// Names a single table, so fetching several tables takes one request each.
        /// </summary>
        public CommonDataType Type;
    }

    public class DownloadDataSuccessResPacket
    {
        /// <summary>
        /// Echoes the requested Type so the receiver can tell which table Data replaces.
        /// </summary>
        public CommonDataType Type;
        /// <summary>The table's compressed bytes (DataGame.UpdateCommonData).</summary>
        public byte[] Data;
    }

    public class CreateUserReqPacket
    {
        public string Name;
        public MarketType MarketType;
        public Language Language;
        public string CountryCode;
        /// <summary>0 = installed from the official store, 1 = elsewhere.</summary>
        public byte InstallationSource;
    }

    public class CreateUserSuccessResPacket
    {
        /// <summary>
        /// The same string that a later ConnectReqPacket sends back in its Guid field.
        /// </summary>
        public string Guid;
    }

    public class CreateUserFailResPacket
    {
        public PACKET_RESULT Result;
    }

    public class ConnectReqPacket
    {
        public string Guid;
        public Language Language;
        /// <summary>
        /// Uses the same 0/1 convention as CreateUserReqPacket.InstallationSource.
        /// </summary>
        public byte InstallationSource;
    }

    public class ConnectSuccessResPacket
    {
        public DateTime ServerTime;
        public long BattleKey;
        public ServerProperty ServerProp;
        public ServerMergerReservationProperty ServerMergerProp;
    }

    public class ConnectFailResPacket
    {
        public PACKET_RESULT Result;
    }

    /// <summary>
    /// Wraps one UserProperty rather than a list, because the account record is a single object.
    /// </summary>
    public class ConnectUserNotifyPacket
    {
        public UserProperty UserProperty;
    }

    public class ConnectHeroStatusNotifyPacket
    {
        /// <summary>
        /// Most connect notifies hold a List named PropList. ItemList, AchievementList, QuotaList
        /// and MailList are the other list names, and the user, lottery, ranking and raid ranking
        /// notifies hold a single record instead.
        /// </summary>
        public List<HeroStatusProperty> PropList;
    }

    public class ConnectHeroAbilityNotifyPacket
    {
        public List<HeroAbilityProperty> PropList;
    }

    public class ConnectItemNotifyPacket
    {
        public List<ItemProperty> ItemList;
    }

    public class ConnectAchievementNotifyPacket
    {
        public List<AchievementProperty> AchievementList;
    }

    public class ConnectSkillNotifyPacket
    {
        public List<SkillProperty> PropList;
    }

    public class ConnectContentQuotaNotifyPacket
    {
        public List<ContentQuotaProperty> QuotaList;
    }

    public class ConnectLotteryTicketNotifyPacket
    {
        /// <summary>
        /// A single ticket record, not a list.
        /// </summary>
        public LotteryTicketProperty Prop;
    }

    public class ConnectAssistNotifyPacket
    {
        public List<AssistProperty> PropList;
    }

    public class ConnectAssistOptionNotifyPacket
    {
        public List<AssistOptionProperty> PropList;
    }

    public class ConnectGearCollectionNotifyPacket
    {
        public List<GearCollectionProperty> PropList;
    }

    public class ConnectActionSkillDeckNotifyPacket
    {
        public List<ActionSkillDeckProperty> PropList;
    }

    public class ConnectDungeonNotifyPacket
    {
        public List<DungeonProperty> PropList;
    }

    public class ConnectCostumeNotifyPacket
    {
        public List<CostumeProperty> PropList;
    }

    public class ConnectPetNotifyPacket
    {
        public List<PetProperty> PropList;
    }

    public class ConnectRingNotifyPacket
    {
        public List<RingProperty> PropList;
    }

    public class ConnectRingCollectionNotifyPacket
    {
        public List<RingCollectionProperty> PropList;
    }

    public class ConnectBaguaNotifyPacket
    {
        public List<BaguaProperty> PropList;
    }

    // The name's spelling ("Challengeg") is the one Player.PacketHandling uses.
    public class ConnectDevilChallengegNotifyPacket
    {
        public List<DevilChallengeProperty> PropList;
    }

    public class ConnectSpecialRingNotifyPacket
    {
        public List<SpecialRingProperty> PropList;
    }

    public class ConnectDimensionTowerNotifyPacket
    {
        public List<DimensionTowerProperty> PropList;
    }

    public class ConnectDimensionSwordNotifyPacket
    {
        public List<DimensionSwordProperty> PropList;
    }

    public class ConnectHeroPassiveNotifyPacket
    {
        public List<HeroPassiveProperty> PropList;
    }

    public class ConnectDimensionPlunderNotifyPacket
    {
        public List<DimensionPlunderProperty> PropList;
    }

    public class ConnectHeroCollectionNotifyPacket
    {
        public List<HeroCollectionProperty> PropList;
    }

    public class ConnectAccessoryNotifyPacket
    {
        public List<AccessoryProperty> PropList;
    }

    public class ConnectRankingNotifyPacket
    {
        /// <summary>
        /// One ranking snapshot per notify rather than a list of rows.
        /// </summary>
        public RankingProperty RankingProp;
    }

    public class ConnectRaidRankingNotifyPacket
    {
        public RaidRankingProperty RaidRankingProp;
    }

    public class ConnectMailNotifyPacket
    {
        public List<MailProperty> MailList;
    }

    public class PropertySyncReqPacket
    {
        /// <summary>
        /// Sends the whole PropertyStorage in one field, where the connect notifies deliver it one
        /// kind of state at a time.
        /// </summary>
        public PropertyStorage Storage;
    }

    /// <summary>
    /// No fields; the arrival of the packet is the whole message.
    /// </summary>
    public class ServerMaintenanceNotifyPacket
    {
    }
}
