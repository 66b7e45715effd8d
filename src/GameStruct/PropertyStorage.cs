/*
 * Holds one account's state as public fields, one per section, and changes it through small
 * methods that edit a field and then mark the matching PropertySyncType section. Marking goes
 * through SetDataChanged, which records the section in a private set and raises the static
 * PropertyChangedEvent. SetAllDataChanged only records, so SendAll adds a single All notification
 * on top. Most methods dereference the user row or a collection without a null check, so they need
 * an instance built with true, while the getters tolerate null sections. The raid, lottery and
 * mail methods change state without marking any section, so no event is raised for them.
 */
using System;
using System.Collections.Generic;

namespace GameStruct
{
    /// <summary>
    /// The account state the client works on (Player.Storage): the user row and one collection per
    /// section. Online it is rebuilt from each server snapshot (ServerStateMapper.BuildStorage);
    /// offline the local rules change it through the methods here and BinaryLog saves it.
    /// Every change marks its section (SetDataChanged), which raises PropertyChangedEvent.
    /// </summary>
    public partial class PropertyStorage
    {
        /// <summary>
        /// SetDataChanged and SendAll pass 0 for type, id and subId, so from those calls a handler
        /// learns only the section.
        /// </summary>
        public delegate void PropertyChangedHandler(PropertySyncType syncType, int type, long id, long subId);

        /// <summary>Raised for each changed section, and with PropertySyncType.All by SendAll.</summary>
        public static event PropertyChangedHandler PropertyChangedEvent;

        /// <summary>Extra random box capacity per box kind (the rune bonus); set by Player.</summary>
        public static Func<int, int> RuneChestBonusProvider;

        /// <summary>
        /// The four single-row sections; built with false they stay null, and UserNo and UserName
        /// then read as 0 and null instead of throwing.
        /// </summary>
        public UserProperty UserProp;
        public RankingProperty RankingProp;
        public RaidRankingProperty RaidRankingProp;
        public LotteryTicketProperty LotteryTicketProp;

        /// <summary>
        /// Keyed by each mail's InstanceId, as AddMail and RemoveMail use it, so a second mail with
        /// the same id replaces the first.
        /// </summary>
        public Dictionary<long, MailProperty> MailList;
        /// <summary>
        /// The nested sections are keyed by kind, then by id, so an item is found as
        /// ItemList[type][itemId]; AddItem and AddContentQuota create an inner dictionary the first
        /// time a kind appears.
        /// </summary>
        public Dictionary<CreatureType, Dictionary<int, HeroStatusProperty>> HeroStatusList;
        public Dictionary<int, Dictionary<byte, HeroAbilityProperty>> HeroAbilityList;
        public Dictionary<ItemType, Dictionary<int, ItemProperty>> ItemList;
        public Dictionary<ContentQuotaType, Dictionary<int, ContentQuotaProperty>> ContentQuotaList;
        public Dictionary<int, AchievementProperty> AchievementList;
        public Dictionary<CreatureType, Dictionary<int, SkillProperty>> SkillList;
        public Dictionary<CreatureType, List<AssistProperty>> AssistList;
        public Dictionary<int, List<AssistOptionProperty>> AssistOptionList;
        public Dictionary<int, ActionSkillDeckProperty> ActionSkillDeckList;
        public Dictionary<int, DungeonProperty> DungeonList;
        public Dictionary<CostumeType, Dictionary<int, CostumeProperty>> CostumeList;
        public Dictionary<int, PetProperty> PetList;
        public Dictionary<int, RingProperty> RingList;
        public Dictionary<int, RingCollectionProperty> RingCollectionList;
        public Dictionary<int, Dictionary<int, BaguaProperty>> BaguaList;
        public Dictionary<int, DevilChallengeProperty> DevilChallengeList;
        public Dictionary<int, SpecialRingProperty> SpecialRingList;
        public Dictionary<int, DimensionTowerProperty> DimensionTowerList;
        public Dictionary<DimensionSwordType, Dictionary<int, DimensionSwordProperty>> DimensionSwordList;
        public Dictionary<int, Dictionary<int, HeroPassiveProperty>> HeroPassiveList;
        public Dictionary<int, GearCollectionProperty> GearCollectionList;
        public Dictionary<int, DimensionPlunderProperty> DimensionPlunderList;
        public Dictionary<int, HeroCollectionProperty> HeroCollectionList;
        public Dictionary<AccessoryType, Dictionary<AbilityType, AccessoryProperty>> AccessoryList;
        /// <summary>Kills per monster creature id (pet unlocks).</summary>
        public Dictionary<int, int> MonsterKillCounts;

        /// <summary>
        /// Neither constructor path assigns SkillPresets, so it starts null even when
        /// createCollections is true.
        /// </summary>
        public HeroSkillPresets SkillPresets;
        /// <summary>The relic currency.</summary>
        public long Karma;
        /// <summary>Level per relic, index = relic id - 1.</summary>
        public byte[] RelicLevels;
        /// <summary>Bag and warehouse cells.</summary>
        public List<InventorySlotProperty> InventoryLayout;

        /// <summary>
        /// A set, so marking a section twice keeps one entry, while SetDataChanged still raises the
        /// event on every call.
        /// </summary>
        private readonly HashSet<PropertySyncType> changedSections = new HashSet<PropertySyncType>();

        /// <summary>
        /// With <paramref name="createCollections"/> every section starts empty; without it the
        /// sections stay null, for a partial copy whose caller assigns only the sections it carries.
        /// </summary>
        public PropertyStorage(bool createCollections)
        {
            // Returning here leaves every field at its default null, including RelicLevels,
            // InventoryLayout and the private collections assigned below.
            if (!createCollections)
                return;
            UserProp = new UserProperty();
            RankingProp = new RankingProperty();
            RaidRankingProp = new RaidRankingProperty();
            LotteryTicketProp = new LotteryTicketProperty();
            MailList = new Dictionary<long, MailProperty>();
            HeroStatusList = new Dictionary<CreatureType, Dictionary<int, HeroStatusProperty>>();
            HeroAbilityList = new Dictionary<int, Dictionary<byte, HeroAbilityProperty>>();
            ItemList = new Dictionary<ItemType, Dictionary<int, ItemProperty>>();
            ContentQuotaList = new Dictionary<ContentQuotaType, Dictionary<int, ContentQuotaProperty>>();
            AchievementList = new Dictionary<int, AchievementProperty>();
            SkillList = new Dictionary<CreatureType, Dictionary<int, SkillProperty>>();
            AssistList = new Dictionary<CreatureType, List<AssistProperty>>();
            AssistOptionList = new Dictionary<int, List<AssistOptionProperty>>();
            ActionSkillDeckList = new Dictionary<int, ActionSkillDeckProperty>();
            DungeonList = new Dictionary<int, DungeonProperty>();
            CostumeList = new Dictionary<CostumeType, Dictionary<int, CostumeProperty>>();
            PetList = new Dictionary<int, PetProperty>();
            RingList = new Dictionary<int, RingProperty>();
            RingCollectionList = new Dictionary<int, RingCollectionProperty>();
            BaguaList = new Dictionary<int, Dictionary<int, BaguaProperty>>();
            DevilChallengeList = new Dictionary<int, DevilChallengeProperty>();
            SpecialRingList = new Dictionary<int, SpecialRingProperty>();
            DimensionTowerList = new Dictionary<int, DimensionTowerProperty>();
            DimensionSwordList = new Dictionary<DimensionSwordType, Dictionary<int, DimensionSwordProperty>>();
            HeroPassiveList = new Dictionary<int, Dictionary<int, HeroPassiveProperty>>();
            GearCollectionList = new Dictionary<int, GearCollectionProperty>();
            DimensionPlunderList = new Dictionary<int, DimensionPlunderProperty>();
            HeroCollectionList = new Dictionary<int, HeroCollectionProperty>();
            AccessoryList = new Dictionary<AccessoryType, Dictionary<AbilityType, AccessoryProperty>>();
            MonsterKillCounts = new Dictionary<int, int>();
            RelicLevels = RelicRules.CopyLevels(null);
            InventoryLayout = new List<InventorySlotProperty>();
            // These private fields belong to the same partial class and are set up only on the
            // createCollections path.
            gearInventory = new List<GearInstanceProperty>();
            gearDiscoveries = new HashSet<GearDiscoveryKey>();
            runeNodeLevels = new Dictionary<int, int>();
            starLevels = new Dictionary<int, int>();
            randomBoxStash = new RandomBoxStashProperty();
            heroFormationOrder = CanonicalHeroFormationOrder();
        }

        public long UserNo
        {
            // Null-safe so a partial copy built without collections can still be asked for its
            // user number.
            get { return UserProp != null ? UserProp.UserNo : 0L; }
        }

        public string UserName
        {
            get { return UserProp != null ? UserProp.UserName : null; }
        }

        // ---- change tracking ----

        public void SetDataChanged(PropertySyncType type)
        {
            // The set is updated before the event fires, so a handler that calls IsDataChanged for
            // this section already sees true.
            changedSections.Add(type);
            // The event is static, so it fires for changes on any PropertyStorage instance, and
            // the arguments do not say which instance changed.
            PropertyChangedEvent?.Invoke(type, 0, 0L, 0L);
        }

        public bool IsDataChanged(PropertySyncType type)
        {
            return changedSections.Contains(type);
        }

        public void SetAllDataChanged()
        {
            // Adds every numeric value from UserProp up to but not including Max, whether or not
            // it has a name; All is added only if its value lies in that range. No event is raised
            // here.
            for (PropertySyncType type = PropertySyncType.UserProp; type < PropertySyncType.Max; type++)
                changedSections.Add(type);
        }

        public void SetAchievementDataChanged()
        {
            SetDataChanged(PropertySyncType.Achievement);
        }

        /// <summary>Asks the sync to send every section.</summary>
        public void SendAll()
        {
            SetAllDataChanged();
            // One All notification follows the marking, instead of one event per section.
            PropertyChangedEvent?.Invoke(PropertySyncType.All, 0, 0L, 0L);
        }

        // ---- user ----

        public void SetProperty(UserProperty prop)
        {
            // A null row is ignored, so the section is neither replaced nor marked.
            if (prop == null) return;
            UserProp = prop;
            SetDataChanged(PropertySyncType.UserProp);
        }

        public void UpdateMoney(double gold, long diamond)
        {
            // Both amounts are deltas, and negative ones subtract with no floor at zero; a null
            // UserProp throws NullReferenceException here.
            UserProp.Gold += gold;
            UserProp.Diamond += diamond;
            SetDataChanged(PropertySyncType.UserProp);
        }

        public void UpdateUserName(string userName)
        {
            UserProp.UserName = userName;
            SetDataChanged(PropertySyncType.UserProp);
        }

        public void UpdateClassNo(byte classNo)
        {
            UserProp.ClassNo = classNo;
            SetDataChanged(PropertySyncType.UserProp);
        }

        public void UpdateGuildNo(long guildNo)
        {
            // guildNo has to fit in int, because the explicit cast in an unchecked context keeps
            // only the low 32 bits.
            UserProp.GuildNo = (int)guildNo;
            SetDataChanged(PropertySyncType.UserProp);
        }

        public void SetBlock(byte reason, DateTime blockTime)
        {
            UserProp.BlockReason = reason;
            UserProp.BlockTime = blockTime;
            SetDataChanged(PropertySyncType.UserProp);
        }

        public void UpdateLastUpdateTime(DateTime time)
        {
            UserProp.LastUpdated = time;
            SetDataChanged(PropertySyncType.UserProp);
        }

        public void UpdateLeagueId(int leagueId, int maxLeagueId)
        {
            UserProp.LeagueId = leagueId;
            // The new maximum comes from the two arguments, not from the stored MaxLeagueId:
            // leagueId 3 with maxLeagueId 5 stores 5, and leagueId 7 with maxLeagueId 5 stores 7.
            UserProp.MaxLeagueId = Math.Max(leagueId, maxLeagueId);
            SetDataChanged(PropertySyncType.UserProp);
        }

        public void UpdateActionSkillDeckIndex(byte index)
        {
            UserProp.ActionSkillDeckIndex = index;
            SetDataChanged(PropertySyncType.UserProp);
        }

        public void UpdateAssistOptionPage(byte page)
        {
            UserProp.AssistOptionPage = page;
            SetDataChanged(PropertySyncType.UserProp);
        }

        // ---- ranking, raid, lottery ----

        public RankingProperty GetRankingProperty()
        {
            // Returns the live object, so edits made through it change the storage without marking
            // the Ranking section.
            return RankingProp;
        }

        public void SetRankingProperty(RankingProperty prop)
        {
            if (prop == null) return;
            RankingProp = prop;
            SetDataChanged(PropertySyncType.Ranking);
        }

        /// <summary>Adds one league result: the rating change and the win/lose counters.</summary>
        public void UpdateBattleResult(int rating, int win, int lose, int monsterWin = 0, int monsterLose = 0)
        {
            RankingProperty r = RankingProp;
            // The rating never goes below zero: a rating of 10 with a change of -25 becomes 0.
            // MaxRating only rises, so 1200 plus 30 gives 1230 and lifts a MaxRating of 1210 to
            // 1230.
            r.Rating = Math.Max(0, r.Rating + rating);
            if (r.MaxRating < r.Rating) r.MaxRating = r.Rating;
            // Each result is added to both the total and the daily counters.
            r.Win += win;
            r.Lose += lose;
            r.DailyWin += win;
            r.DailyLose += lose;
            // The monster counts default to 0, so callers that report only league wins and losses
            // leave the monster counters unchanged.
            r.MonsterWin += monsterWin;
            r.MonsterLose += monsterLose;
            r.DailyMonsterWin += monsterWin;
            r.DailyMonsterLose += monsterLose;
            SetDataChanged(PropertySyncType.Ranking);
        }

        public void UpdateDuelRank(int rank)
        {
            RankingProp.Rank = rank;
            SetDataChanged(PropertySyncType.Ranking);
        }

        public void UpdateDuelRewardRank(int rewardRank, byte getReward)
        {
            RankingProp.RewardRank = rewardRank;
            RankingProp.GetReward = getReward;
            SetDataChanged(PropertySyncType.Ranking);
        }

        public void SetRaidRankingProperty(RaidRankingProperty prop)
        {
            if (prop == null) return;
            // Unlike SetRankingProperty, this setter does not mark a section, and neither do the
            // raid update methods below.
            RaidRankingProp = prop;
        }

        public void UpdateRaidInfo(double currentDamage, double maxDamage)
        {
            RaidRankingProp.CurrentDamage = currentDamage;
            RaidRankingProp.MaxDamage = maxDamage;
        }

        public void UpdateRaidRewardRank(int rewardRank, int getReward)
        {
            RaidRankingProp.RewardRank = rewardRank;
            RaidRankingProp.GetReward = getReward;
        }

        public void UpdateGuildRaidRewardRank(int guildRewardRank, int getGuildReward)
        {
            RaidRankingProp.GuildRewardRank = guildRewardRank;
            RaidRankingProp.GetGuildReward = getGuildReward;
        }

        public LotteryTicketProperty GetLotteryTicketProperty()
        {
            return LotteryTicketProp;
        }

        public void SetLotteryTicketProp(LotteryTicketProperty prop)
        {
            // Unlike the other setters, this one accepts null; UpdateLotteryNumbers then creates a
            // fresh row.
            LotteryTicketProp = prop;
        }

        public void UpdateLotteryNumbers(int lotteryNumbers)
        {
            if (LotteryTicketProp == null)
                LotteryTicketProp = new LotteryTicketProperty { UserNo = UserNo };
            LotteryTicketProp.LotteryNumbers = lotteryNumbers;
        }

        // ---- mail ----

        public void AddMail(MailProperty mail)
        {
            if (mail == null) return;
            // The indexer replaces any mail with the same InstanceId, and neither mail method
            // marks a section.
            MailList[mail.InstanceId] = mail;
        }

        public void RemoveMail(MailProperty mail)
        {
            if (mail == null) return;
            // Removing an id that is not present does nothing.
            MailList.Remove(mail.InstanceId);
        }

        public int GetMailCount()
        {
            return MailList != null ? MailList.Count : 0;
        }

        public List<MailProperty> GetAllMail()
        {
            // Returns a new list over the same mail objects, so the caller can iterate it while
            // MailList changes.
            return MailList != null ? new List<MailProperty>(MailList.Values) : new List<MailProperty>();
        }

        // ---- items ----

        public ItemProperty GetItem(ItemType type, int itemId)
        {
            Dictionary<int, ItemProperty> byId;
            ItemProperty item;
            // The && checks stop at the first miss, so a null ItemList, an unknown type or an
            // unknown id all return null without throwing.
            if (ItemList != null && ItemList.TryGetValue(type, out byId) && byId.TryGetValue(itemId, out item))
                return item;
            return null;
        }

        /// <summary>Stores the row under its type and id, replacing an earlier one. False for null.</summary>
        public bool AddItem(ItemProperty item)
        {
            // A row whose Count is negative is also rejected. An accepted row replaces the old one
            // instead of adding to it: storing a row with Count 5 over an owned 3 leaves 5.
            if (item == null || item.Count < 0) return false;
            Dictionary<int, ItemProperty> byId;
            if (!ItemList.TryGetValue(item.ItemType, out byId))
                ItemList[item.ItemType] = byId = new Dictionary<int, ItemProperty>();
            byId[item.ItemId] = item;
            SetDataChanged(PropertySyncType.Item);
            return true;
        }

        /// <summary>
        /// Adds <paramref name="delta"/> to an owned item. False, and nothing changes, when the
        /// item is not owned or the count would go below zero. With <paramref name="syncLayout"/>
        /// a decrease also takes the units out of the bag and warehouse cells.
        /// </summary>
        public bool UpdateItem(ItemType type, int itemId, long delta, bool syncLayout = true)
        {
            ItemProperty item = GetItem(type, itemId);
            // The check runs before any change: with Count 3 and a delta of -5 the sum is -2, so
            // it returns false and the count stays 3.
            if (item == null || item.Count + delta < 0)
                return false;
            item.Count += delta;
            SetDataChanged(PropertySyncType.Item);
            // Only decreases touch the layout, and increases do not place units in any cell. For a
            // delta of -2, 2 units are taken out, and the InventoryLayout section is marked as
            // well as Item.
            if (syncLayout && delta < 0 && InventoryLayout != null)
            {
                InventoryRules.ConsumeFromLayout(InventoryLayout, (int)type, itemId, -delta, true);
                SetDataChanged(PropertySyncType.InventoryLayout);
            }
            return true;
        }

        // ---- content quotas ----

        public ContentQuotaProperty GetContentQuota(ContentQuotaType type, int subType = 1)
        {
            // The lookup mirrors GetItem, with subType defaulting to 1 when the caller gives only
            // the type.
            Dictionary<int, ContentQuotaProperty> bySub;
            ContentQuotaProperty quota;
            if (ContentQuotaList != null && ContentQuotaList.TryGetValue(type, out bySub) && bySub.TryGetValue(subType, out quota))
                return quota;
            return null;
        }

        public void AddContentQuota(ContentQuotaProperty quota)
        {
            if (quota == null) return;
            // Type is stored as a byte and cast to the enum key here; UpdateContentQuota casts
            // back with (byte)type, so quota types have to fit in a byte.
            ContentQuotaType type = (ContentQuotaType)quota.Type;
            Dictionary<int, ContentQuotaProperty> bySub;
            if (!ContentQuotaList.TryGetValue(type, out bySub))
                ContentQuotaList[type] = bySub = new Dictionary<int, ContentQuotaProperty>();
            bySub[quota.SubType] = quota;
            SetDataChanged(PropertySyncType.ContentQuota);
        }

        /// <summary>Sets a quota's value and charging time, creating the row when missing.</summary>
        public void UpdateContentQuota(ContentQuotaType type, int subType, DateTime chargingTime, int value)
        {
            ContentQuotaProperty quota = GetContentQuota(type, subType);
            if (quota == null)
            {
                // AddContentQuota already marks the section, so returning here avoids marking it
                // twice.
                AddContentQuota(new ContentQuotaProperty { UserNo = UserNo, Type = (byte)type, SubType = subType, Value = value, ChargingTime = chargingTime });
                return;
            }
            quota.Value = value;
            quota.ChargingTime = chargingTime;
            SetDataChanged(PropertySyncType.ContentQuota);
        }

        // ---- achievements ----

        public AchievementProperty GetAchievement(int id)
        {
            AchievementProperty a;
            // Null-safe like GetItem: a null AchievementList or an unknown id returns null.
            return AchievementList != null && AchievementList.TryGetValue(id, out a) ? a : null;
        }

        public void AddAchievement(AchievementProperty achievement)
        {
            if (achievement == null) return;
            // Stored by Id, so a second achievement with the same Id replaces the first.
            AchievementList[achievement.Id] = achievement;
            SetDataChanged(PropertySyncType.Achievement);
        }

        public void UpdateAchievementRepeatCount(int id, int repeatCount)
        {
            AchievementProperty a = GetAchievement(id);
            // An unknown id is ignored and no row is created, unlike UpdateContentQuota, which
            // creates missing quotas.
            if (a == null) return;
            a.RepeatCount = repeatCount;
            SetDataChanged(PropertySyncType.Achievement);
        }

        public void UpdateAchievementSubId(int id, int subId)
        {
            AchievementProperty a = GetAchievement(id);
            if (a == null) return;
            a.SubId = subId;
            SetDataChanged(PropertySyncType.Achievement);
        }

        /// <summary>Sets the reward state and stamps the time it changed (the daily reset compares it).</summary>
        public void UpdateAchievementReward(int id, byte finished, DateTime time)
        {
            AchievementProperty a = GetAchievement(id);
            if (a == null) return;
            a.Finished = finished;
            // ResetTime takes the caller's time even when finished is unchanged.
            a.ResetTime = time;
            SetDataChanged(PropertySyncType.Achievement);
        }
    }
}
