/*
 * Sends the player's changed property data to the server when a property change is reported. Init
 * subscribes Sync to the static PropertyStorage.PropertyChangedEvent. Sync does nothing while
 * NetworkManager reports no connection, and it acts only on PropertySyncType.All. For that case it
 * builds a fresh PropertyStorage holding the user properties, the mail list and each list whose
 * BinaryLog changed flag is set. It then sends that storage through
 * SendPacket.Property.PropertySyncReq and clears the flags. BinaryLog's changed flags are the
 * state shared between the code that marks changes and this class.
 */
using GameStruct;

namespace TordeTec
{
    public class PropertySync
    {
        /// <summary>
        /// Set from Player.Instance.Storage at the start of every All sync and read only inside
        /// that sync, so between syncs it can lag behind the player's current storage.
        /// </summary>
        private PropertyStorage storage;

        /// <summary>
        /// Must run before any change can be synced, because Sync is reached only through the
        /// event. Each call adds another subscription to the static event, so calling it twice
        /// makes each raised change run Sync twice. The second run sends a second packet that still
        /// carries the user properties and the mail list.
        /// </summary>
        public void Init()
        {
            PropertyStorage.PropertyChangedEvent += Sync;
        }

        /// <summary>
        /// Handler for PropertyChangedEvent; syncType alone decides whether anything is sent.
        /// </summary>
        private void Sync(PropertySyncType syncType, int type = 0, long id = 0, long subId = 0)
        {
            // When offline it returns before touching BinaryLog, so the changed flags stay set.
            // Those lists are then included in the first All sync made while connected.
            if (!NetworkManager.Instance.IsConnected())
            {
                return;
            }
            {
                // Any other syncType, such as HeroCommon on its own, falls through without
                // sending. Flagged changes reach the server only when an All sync is raised.
                if (syncType == PropertySyncType.All)
                {
                    storage = Player.Instance.Storage;
                    // Lists whose flag is clear are never assigned below, so they keep whatever
                    // the PropertyStorage(false) constructor sets up.
                    var changedStorage = new PropertyStorage(false);
                    // User properties and the mail list go into every All sync whatever the flags
                    // say, so even a sync with no flagged lists still sends a packet.
                    changedStorage.UserProp = storage.UserProp;
                    changedStorage.MailList = storage.MailList;
                    // Each block below asks BinaryLog whether one PropertySyncType was flagged
                    // since the last reset, and only then attaches the matching list. For example,
                    // with only Item and Pet flagged, the packet carries UserProp, MailList,
                    // ItemList and PetList. A newly synced list needs a matching block here.
                    if (BinaryLog.Instance.DataChanged(PropertySyncType.HeroCommon))
                    {
                        changedStorage.HeroStatusList = storage.HeroStatusList;
                    }
                    if (BinaryLog.Instance.DataChanged(PropertySyncType.HeroAbility))
                    {
                        changedStorage.HeroAbilityList = storage.HeroAbilityList;
                    }
                    if (BinaryLog.Instance.DataChanged(PropertySyncType.Item))
                    {
                        changedStorage.ItemList = storage.ItemList;
                    }
                    if (BinaryLog.Instance.DataChanged(PropertySyncType.ContentQuota))
                    {
                        changedStorage.ContentQuotaList = storage.ContentQuotaList;
                    }
                    if (BinaryLog.Instance.DataChanged(PropertySyncType.Achievement))
                    {
                        changedStorage.AchievementList = storage.AchievementList;
                    }
                    if (BinaryLog.Instance.DataChanged(PropertySyncType.Skill))
                    {
                        changedStorage.SkillList = storage.SkillList;
                    }
                    if (BinaryLog.Instance.DataChanged(PropertySyncType.Assist))
                    {
                        changedStorage.AssistList = storage.AssistList;
                    }
                    if (BinaryLog.Instance.DataChanged(PropertySyncType.AssistOption))
                    {
                        changedStorage.AssistOptionList = storage.AssistOptionList;
                    }
                    if (BinaryLog.Instance.DataChanged(PropertySyncType.ActionSkillDeck))
                    {
                        changedStorage.ActionSkillDeckList = storage.ActionSkillDeckList;
                    }
                    if (BinaryLog.Instance.DataChanged(PropertySyncType.Dungeon))
                    {
                        changedStorage.DungeonList = storage.DungeonList;
                    }
                    if (BinaryLog.Instance.DataChanged(PropertySyncType.Costume))
                    {
                        changedStorage.CostumeList = storage.CostumeList;
                    }
                    if (BinaryLog.Instance.DataChanged(PropertySyncType.Pet))
                    {
                        changedStorage.PetList = storage.PetList;
                    }
                    if (BinaryLog.Instance.DataChanged(PropertySyncType.Ring))
                    {
                        changedStorage.RingList = storage.RingList;
                    }
                    if (BinaryLog.Instance.DataChanged(PropertySyncType.RingCollection))
                    {
                        changedStorage.RingCollectionList = storage.RingCollectionList;
                    }
                    if (BinaryLog.Instance.DataChanged(PropertySyncType.Bagua))
                    {
                        changedStorage.BaguaList = storage.BaguaList;
                    }
                    if (BinaryLog.Instance.DataChanged(PropertySyncType.DevilChallenge))
                    {
                        changedStorage.DevilChallengeList = storage.DevilChallengeList;
                    }
                    if (BinaryLog.Instance.DataChanged(PropertySyncType.SpecialRing))
                    {
                        changedStorage.SpecialRingList = storage.SpecialRingList;
                    }
                    if (BinaryLog.Instance.DataChanged(PropertySyncType.DimensionTower))
                    {
                        changedStorage.DimensionTowerList = storage.DimensionTowerList;
                    }
                    if (BinaryLog.Instance.DataChanged(PropertySyncType.DimensionSword))
                    {
                        changedStorage.DimensionSwordList = storage.DimensionSwordList;
                    }
                    // Ranking attaches RankingProp, a single property rather than a list, under
                    // the same flag check.
                    if (BinaryLog.Instance.DataChanged(PropertySyncType.Ranking))
                    {
                        changedStorage.RankingProp = storage.RankingProp;
                    }
                    if (BinaryLog.Instance.DataChanged(PropertySyncType.HeroPassive))
                    {
                        changedStorage.HeroPassiveList = storage.HeroPassiveList;
                    }
                    if (BinaryLog.Instance.DataChanged(PropertySyncType.GearCollection))
                    {
                        changedStorage.GearCollectionList = storage.GearCollectionList;
                    }
                    if (BinaryLog.Instance.DataChanged(PropertySyncType.DimensionPlunder))
                    {
                        changedStorage.DimensionPlunderList = storage.DimensionPlunderList;
                    }
                    if (BinaryLog.Instance.DataChanged(PropertySyncType.HeroCollection))
                    {
                        changedStorage.HeroCollectionList = storage.HeroCollectionList;
                    }
                    if (BinaryLog.Instance.DataChanged(PropertySyncType.Accessory))
                    {
                        changedStorage.AccessoryList = storage.AccessoryList;
                    }
                    if (BinaryLog.Instance.DataChanged(PropertySyncType.MonsterKillCount))
                    {
                        changedStorage.MonsterKillCounts = storage.MonsterKillCounts;
                    }

                    // Sent before the flags are cleared. If Send throws, the reset loop is never
                    // reached and every flag stays set for the next sync.
                    SendPacket.Property.PropertySyncReq(changedStorage);

                    // index++ steps the enum's underlying integer by one. ResetDataChanged
                    // therefore receives every integer from UserInformation up to one below End,
                    // whether or not that value was flagged or attached above.
                    for (PropertySyncType index = (PropertySyncType)PropertySyncType.UserInformation;
                         index < PropertySyncType.End;
                         index++)
                    {
                        BinaryLog.Instance.ResetDataChanged(index);
                    }

                    changedStorage = null;
                }
            }
        }
    }
}
