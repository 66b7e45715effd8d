/*
 * Keeps one on/off flag per notification type and recomputes it on demand from game tables and
 * player state held by other singletons. PreInit allocates the flag array. IsContentsAvailable,
 * UpdateNotification and RemoveNotification all index that array by the type's integer value, so
 * PreInit must run before any of them. UpdateNotification evaluates one type's condition and
 * stores the result, clearing the flag when the condition fails. The conditions cover finished
 * achievements, affordable upgrades, mail or chat, remaining content quotas and unclaimed ranking
 * rewards. RemoveNotification clears a flag without evaluating anything, so a later update can
 * raise it again.
 */
using GameStruct;
using System;
using System.Collections.Generic;
using System.Linq;
using static GameStruct.GameDefine;

namespace TordeTec
{
	public class ContentsNotification : SingletonObject<ContentsNotification>
	{
		/// <summary>
		/// Array length: every NotificationType passed to this class must convert to an int below
		/// 61, otherwise indexing throws IndexOutOfRangeException.
		/// </summary>
		private const int NOTIFICATION_COUNT = 61;

		/// <summary>
		/// Null until PreInit runs; element i holds the last result stored for the notification
		/// type whose integer value is i.
		/// </summary>
		private bool[] notificationList = null;

		public bool IsContentsAvailable(NotificationType type)
		{
			// Returns the stored flag only and never re-evaluates the condition, so the value is
			// whatever the last UpdateNotification or RemoveNotification left.
			return notificationList[(int)type];
		}

		protected override void PreInit()
		{
			notificationList = new bool[NOTIFICATION_COUNT];

			for (int i = 0; i < NOTIFICATION_COUNT; i++)
			{
				notificationList[i] = false;
			}	
		}

		protected override void Init()
		{
			// Only marks the instance ready; the flag array already exists from PreInit.
			IsInitialized = true;
		}

		protected override void Release()
		{
		}

		/// <summary>
		/// check starts false and only a case that finds a qualifying item sets it. Types whose
		/// case is empty, or that are absent from the switch, therefore always end up cleared. Each
		/// case reads only the tables and player state it needs.
		/// </summary>
		public void UpdateNotification(NotificationType type)
		{
			bool check = false;

			CommonData commonData = DataGame.Instance.CommonData;
			PropertyStorage storage = Player.Instance.Storage;
			UserProperty userProperty = Player.Instance.UserProperty;
			DateTime curTime = DataServer.Instance.GetServerTime();

			switch (type)
			{
				case NotificationType.ACHIEVEMENT_DAILY_COMPLETED:
				case NotificationType.ACHIEVEMENT_REPEAT_COMPLETED:
				case NotificationType.ACHIEVEMENT_PERMANENT_COMPLETED:
				case NotificationType.ACHIEVEMENT_PASS_COMPLETED:
				case NotificationType.ACHIEVEMENT_EVENT_PASS_COMPLETED:
				case NotificationType.ACHIEVEMENT_EVENT_COMPLETED:
				case NotificationType.ACHIEVEMENT_VIP_COMPLETED:
					{
						// The outer dictionary's values are groups of achievements, and each inner
						// group is scanned in its own enumeration order.
						Dictionary<int, Dictionary<int, AchievementData>> achievementData = commonData.GetAchievementDatas();

						bool isFind = false;
						foreach (var typeDic in achievementData.Values)
						{
							foreach (var achievementDatas in typeDic.Values)
							{
								// The scan of the current group stops at the first entry whose
								// type is not one of the seven kinds handled here, and the next
								// group is tried.
								if (AchievementType.DAILY != achievementDatas.Type && AchievementType.REPEAT != achievementDatas.Type && AchievementType.PERMANENT != achievementDatas.Type && AchievementType.BATTLE_PASS != achievementDatas.Type
									&& AchievementType.EVENT_PASS != achievementDatas.Type && AchievementType.EVENT != achievementDatas.Type && AchievementType.VIP_PASS != achievementDatas.Type)
									break;

								AchievementProperty achievementProp = storage.GetAchievement(achievementDatas.Id);
								// Only Finished == 1 counts; a null property means the player has
								// no record for that id.
								if (achievementProp != null && 1 == achievementProp.Finished)
								{	
									// A finished entry sets check only when its type pairs with
									// the requested notification, e.g. ACHIEVEMENT_DAILY_COMPLETED
									// with DAILY. Any other finished entry ends the scan of this
									// group through the final else.
									if (NotificationType.ACHIEVEMENT_DAILY_COMPLETED == type && AchievementType.DAILY == achievementDatas.Type)
									{
										check = true;
										isFind = true;
										break;
									}
									else if (NotificationType.ACHIEVEMENT_REPEAT_COMPLETED == type && AchievementType.REPEAT == achievementDatas.Type)
									{
										check = true;
										isFind = true;
										break;
									}
									else if (NotificationType.ACHIEVEMENT_PERMANENT_COMPLETED == type && AchievementType.PERMANENT == achievementDatas.Type)
									{
										check = true;
										isFind = true;
										break;
									}
									else if (NotificationType.ACHIEVEMENT_EVENT_COMPLETED == type && AchievementType.EVENT == achievementDatas.Type)
									{
										check = true;
										isFind = true;
										break;
									}
									else if (NotificationType.ACHIEVEMENT_VIP_COMPLETED == type && AchievementType.VIP_PASS == achievementDatas.Type)
									{
										check = true;
										isFind = true;
										break;
									}
									else if (NotificationType.ACHIEVEMENT_PASS_COMPLETED == type && AchievementType.BATTLE_PASS == achievementDatas.Type)
									{
										check = true;
										isFind = true;
										break;
									}
									else if (NotificationType.ACHIEVEMENT_EVENT_PASS_COMPLETED == type && AchievementType.EVENT_PASS == achievementDatas.Type)
									{
										check = true;
										isFind = true;
										break;
									}
									else
									{
										break;
									}
								}
							}

							// isFind carries the hit out of the inner loop so the outer loop stops
							// too.
							if (isFind)
								break;
                        }
					}
					break;

				case NotificationType.HERO_ENHANCEMENT_AVAILABLE:
					{
						// Every creature type from TANK through EXECUTIONER inclusive is checked
						// against these three abilities.
						AbilityType[] checkAbilities = { AbilityType.ATK, AbilityType.HP, AbilityType.RECOVERY };

						for (CreatureType i = CreatureType.TANK; i <= CreatureType.EXECUTIONER; i++)
						{
							foreach (AbilityType abilityType in checkAbilities)
							{
								int abilityLevel = 0;
								// A missing ability property is treated as level 0, so the cost
								// looked up is that of the first upgrade.
								HeroAbilityProperty heroAbility = Player.Instance.Storage.GetHeroAbility((byte)i, (byte)abilityType);
								if (heroAbility != null)
									abilityLevel = heroAbility.AbilityValue;

								// One affordable upgrade is enough, e.g. a cost of 500 at the
								// current level with 800 gold; both loops then stop.
								if (commonData.GetLevelAbilityCost(abilityType, abilityLevel) <= userProperty.Gold)
								{
									check = true;
									break;
								}
							}

							if (check)
								break;
						}
					}
					break;

				case NotificationType.HERO_PROMOTION_REWARD:
					{
						// Raised when any HERO-type achievement is finished; an empty list leaves
						// the flag cleared.
						List<AchievementData> checkList = commonData.GetAchievementDatasByType(AchievementType.HERO);

						foreach (AchievementData achievementData in checkList)
						{
							AchievementProperty achievement = storage.GetAchievement(achievementData.Id);
							if (achievement != null)
							{
								if (1 == achievement.Finished)
								{
									check = true;
									break;
								}
							}
						}
					}
					break;

				case NotificationType.GEAR_COLLECTION_REWARD:
					{
						// Same rule as above, for EQUIPMENT-type achievements.
						List<AchievementData> checkList = commonData.GetAchievementDatasByType(AchievementType.EQUIPMENT);

						foreach (AchievementData achievementData in checkList)
						{
							AchievementProperty achievement = storage.GetAchievement(achievementData.Id);
							if (achievement != null)
							{
								if (1 == achievement.Finished)
								{
									check = true;
									break;
								}
							}
						}
					}
					break;
				case NotificationType.HERO_COLLECTION_REWARD:
					{
						// Same rule, for IMMORTAL-type achievements.
						List<AchievementData> checkList = commonData.GetAchievementDatasByType(AchievementType.IMMORTAL);

						foreach (AchievementData achievementData in checkList)
						{
							AchievementProperty achievement = storage.GetAchievement(achievementData.Id);
							if (achievement != null)
							{
								if (1 == achievement.Finished)
								{
									check = true;
									break;
								}
							}
						}
					}
					break;

				case NotificationType.EQUIPMENT_DRAW_HERO_REWARD:
					{
						// Each draw-reward case reads a single fixed achievement id instead of a
						// type list; the next two cases use 302 and 303 in the same way.
						AchievementProperty achievement = storage.GetAchievement(301);
						if (achievement != null)
						{
							if (1 == achievement.Finished)
							{
								check = true;
							}
						}
					}
					break;

				case NotificationType.EQUIPMENT_DRAW_WEAPON_REWARD:
					{
						AchievementProperty achievement = storage.GetAchievement(302);
						if (achievement != null)
						{
							if (1 == achievement.Finished)
							{
								check = true;
							}
						}
					}
					break;

				case NotificationType.EQUIPMENT_DRAW_SKILL_REWARD:
					{
						AchievementProperty achievement = storage.GetAchievement(303);
						if (achievement != null)
						{
							if (1 == achievement.Finished)
							{
								check = true;
							}
						}
					}
					break;

				case NotificationType.MAIL_REMAINED:
					{
						// Raised whenever the storage reports at least one mail.
						if ( 0 < storage.GetMailCount() )
							check = true;
					}
					break;

				case NotificationType.NEW_CHATTING:
					{
						// The combined chat flag is raised if any of the three lists is non-empty;
						// each of the next three cases watches only one list.
						if (0 < Player.Instance.ChatList.Count
							|| 0 < Player.Instance.GuildChatList.Count
							|| 0 < Player.Instance.WholeChatList.Count)
						{
							check = true;
						}
					}
					break;

				case NotificationType.NEW_SERVER_CHATTING:
					{
						if (0 < Player.Instance.ChatList.Count)
							check = true;
                    }
					break;

				case NotificationType.NEW_GUILD_CHATTING:
					{
						if (0 < Player.Instance.GuildChatList.Count)
							check = true;
					}
					break;

				case NotificationType.NEW_WHOLE_CHATTING:
					{
						if (0 < Player.Instance.WholeChatList.Count)
							check = true;
					}
					break;

				case NotificationType.DUEL_FREE_QUOTA_REMAINED:
					{
						// Duel content counts only once the current tutorial quest id, compared as
						// an int, has reached the DUEL threshold; below that the flag is cleared.
						if ((int)Player.Instance.GetCurrentTutorialQuestId() >= (int)GameDefine.ExceptIgnoreTutorialId.DUEL)
						{
							// The quota is read under sub-key 1; a missing property counts as 0
							// remaining, so no flag.
							ContentQuotaProperty quotaProp = storage.GetContentQuota(ContentQuotaType.DUEL, 1);

							int quota = 0;
							if (quotaProp != null)
								quota = quotaProp.Value;

							if (0 < quota)
								check = true;
                        }
					}
					break;

				case NotificationType.DUEL_RANKING_REWARD_EXIST:
					{
						if ((int)Player.Instance.GetCurrentTutorialQuestId() >= (int)GameDefine.ExceptIgnoreTutorialId.DUEL)
						{
							ContentQuotaProperty quotaProp = storage.GetContentQuota(ContentQuotaType.DUEL_RANKING, 1);

							int quota = 0;
							if (quotaProp != null)
								quota = quotaProp.Value;

							// Any nonzero quota, including a negative one, lets the ranking check
							// proceed, unlike the "above 0" tests used for free quotas.
							if (0 != quota)
							{
								RankingProperty ranking = storage.RankingProp;
								// A reward is pending when a reward rank above 0 was assigned and
								// GetReward is still 0.
								if (0 < ranking.RewardRank && 0 == ranking.GetReward)
									check = true;
							}
						}
					}
					break;

				case NotificationType.RAID_FREE_QUOTA_REMAINED:
					{
						if ((int)Player.Instance.GetCurrentTutorialQuestId() >= (int)GameDefine.ExceptIgnoreTutorialId.RAID)
						{
							ContentQuotaProperty quotaProp = storage.GetContentQuota(ContentQuotaType.RAID, 1);

							int quota = 0;
							if (quotaProp != null)
								quota = quotaProp.Value;

							if (0 < quota)
								check = true;
						}
					}
					break;

				case NotificationType.RAID_RANKING_REWARD_EXIST:
					{
						if ((int)Player.Instance.GetCurrentTutorialQuestId() >= (int)GameDefine.ExceptIgnoreTutorialId.RAID)
						{
							RaidRankingProperty raidRanking = storage.RaidRankingProp;
							// Either an unclaimed personal raid reward or an unclaimed guild raid
							// reward is enough.
							if (0 < raidRanking.RewardRank && 0 == raidRanking.GetReward)
								check = true;
							else if (0 < raidRanking.GuildRewardRank && 0 == raidRanking.GetGuildReward)
								check = true;
						}
					}
					break;

				case NotificationType.GUILD_ATTENDANCE_REWARD:
					{
						// Only players with a GuildNo above 0 can get this flag.
						if (0 < Player.Instance.UserProperty.GuildNo)
						{
							ContentQuotaProperty quotaProp = storage.GetContentQuota(ContentQuotaType.GUILD_ATTENDANCE, 1);

							int quota = 0;
							if (quotaProp != null)
								quota = quotaProp.Value;

							if (0 < quota)
								check = true;
						}
					}
					break;

				case NotificationType.TOWER_FREE_QUOTA_REMAINED:
					{
						// The server rule value is cast to int, dropping any fraction; e.g. a rule
						// of 12 requires MaxLeagueId of at least 12.
						int NEED_LEAGUE_ID = (int)(DataGame.Instance.CommonData.GetRuleServer("LEAGUE_LIMIT_FOR_TOWER"));
						if (Player.Instance.MaxLeagueId >= NEED_LEAGUE_ID)
						{
							ContentQuotaProperty quotaProp = storage.GetContentQuota(ContentQuotaType.TOWER, 1);

							int quota = 0;
							if (quotaProp != null)
								quota = quotaProp.Value;

							if (0 < quota)
								check = true;
						}
					}
					break;

				case NotificationType.DEFENSIVE_BATTLE_FREE_QUOTA_REMAINED:
					{
						if ((int)Player.Instance.GetCurrentTutorialQuestId() >= (int)GameDefine.ExceptIgnoreTutorialId.DEFENSE)
						{
							ContentQuotaProperty quotaProp = storage.GetContentQuota(ContentQuotaType.DEFENSIVE_BATTLE, 1);

							int quota = 0;
							if (quotaProp != null)
								quota = quotaProp.Value;

							if (0 < quota)
								check = true;
						}
					}
					break;

				case NotificationType.DIMENSION_PLUNDER_CHALLENGE_QUOTA_REMAINED:
					{
						int NEED_LEAGUE_ID = (int)(DataGame.Instance.CommonData.GetRuleServer("LEAGUE_LIMIT_FOR_DIMENSION_PLUNDER"));
						if (Player.Instance.MaxLeagueId >= NEED_LEAGUE_ID)
						{
							ContentQuotaProperty quotaProp = storage.GetContentQuota(ContentQuotaType.CARRYOVER_CHANCE, 1);

							int quota = 0;
							if (quotaProp != null)
								quota = quotaProp.Value;

							if (0 < quota)
								check = true;
						}
					}
					break;

				case NotificationType.DIMENSION_PLUNDER_QUOTA_REMAINED:
					{
						int NEED_LEAGUE_ID = (int)(DataGame.Instance.CommonData.GetRuleServer("LEAGUE_LIMIT_FOR_DIMENSION_PLUNDER"));
						if (Player.Instance.MaxLeagueId >= NEED_LEAGUE_ID)
						{
							// Dimension types are numbered from 1 to count; e.g. a count of 3
							// checks types 1, 2 and 3.
							int count = commonData.GetDimensionPlunderCount();
							for (int i = 0; i < count; i++)
							{
								int dimensionType = i + 1;

								DimensionPlunderData data = commonData.GetDimensionPlunderData(dimensionType);
								// A missing table entry ends the scan, so later types are not
								// checked even when count is larger.
								if (data == null)
									break;

								DimensionPlunderProperty plunderData = storage.GetDimensionPlunder(dimensionType);
								// A dimension with no player property is skipped, whatever its
								// quota.
								if (plunderData != null)
								{
									ContentQuotaProperty quotaProp = storage.GetContentQuota(ContentQuotaType.DIMENSION_PLUNDER, dimensionType);

									int quota = 0;
									if (quotaProp != null)
										quota = quotaProp.Value;

									if (0 < quota)
									{
										check = true;
										break;
									}
								}
							}
						}
					}
					break;

				case NotificationType.MONSTER_RACE_FREE_QUOTA_REMAINED:
					{
						int NEED_LEAGUE_ID = (int)(DataGame.Instance.CommonData.GetRuleServer("LEAGUE_LIMIT_FOR_MONSTER_RACE"));
						if (Player.Instance.MaxLeagueId >= NEED_LEAGUE_ID)
						{
							ContentQuotaProperty quotaProp = storage.GetContentQuota(ContentQuotaType.MONSTER_RACE, 1);

							int quota = 0;
							if (quotaProp != null)
								quota = quotaProp.Value;

							if (0 < quota)
								check = true;
						}
					}
					break;

				case NotificationType.DUNGEON_FREE_QUOTA_REMAINED:
					{
						List<DungeonData> dungeonDatas = commonData.GetDungeonDatas();

						foreach (DungeonData dungeon in dungeonDatas)
						{
							// Each dungeon's RegionId is the quota sub-key, so dungeons that share
							// a region read the same quota.
							ContentQuotaProperty quotaProp = storage.GetContentQuota(ContentQuotaType.DUNGEON, dungeon.RegionId);

							int quota = 0;
							if (quotaProp != null)
								quota = quotaProp.Value;

							if (0 < quota)
							{
								check = true;
								break;
							}
						}
					}
					break;

				case NotificationType.DEVILS_WORLD_FREE_QUOTA_REMAINED:
					{
						int NEED_LEAGUE_ID = (int)(DataGame.Instance.CommonData.GetRuleServer("LEAGUE_LIMIT_FOR_DEVILS_WORLD"));
						if (Player.Instance.MaxLeagueId >= NEED_LEAGUE_ID)
						{
							// Devil types also run from 1 to count, but here a null ability list
							// only skips that type instead of ending the scan.
							int count = commonData.GetDevilBossCount();
							for (int i = 0; i < count; i++)
							{
								int devilType = i + 1;

								List<DevilAbilityData> data = commonData.GetDevilAbilityData(devilType);
								// The first ability row's OpenLeagueId gates each type, so a
								// non-null list needs at least one element.
								if (data != null && Player.Instance.MaxLeagueId >= data[0].OpenLeagueId)
								{
									ContentQuotaProperty quotaProp = storage.GetContentQuota(ContentQuotaType.DEVIL_WORLD_QUOTA, devilType);

									int quota = 0;
									if (quotaProp != null)
										quota = quotaProp.Value;

									if (0 < quota)
									{
										check = true;
										break;
									}
								}
							}
						}
					}
					break;

				// These types have no condition here, so an update always clears their flags.
				case NotificationType.BUFF_ADS_READY:
					break;
				case NotificationType.SHOP_ADS_READY:
					break;
				case NotificationType.EVENT_ADS_READY:
					break;
				case NotificationType.DAILY_FREE_PACKAGE:
					break;
				case NotificationType.EVENT_DAILY_FREE_PACKAGE:
					break;
				case NotificationType.SKILL_SLOT_OPEN:
					break;
				case NotificationType.FOLLOWER_CONTENT_REMAINING:
					break;
				case NotificationType.RING_COLLECTION_OPEN:
					break;
				case NotificationType.BAGUA_OPEN:
					break;
				case NotificationType.ELIXIR_LEVEL_EXPANSION:
					break;
				case NotificationType.MEDAL_LEVEL_EXPANSION:
					break;
				case NotificationType.TATTOO_PAGE_EXPANSION:
					break;
				case NotificationType.ADVANCED_TATTOO_AVAILABLE:
					break;
				case NotificationType.SPECIAL_RING_OPEN:
					break;
				case NotificationType.TRAINING_EXPANSION:
					break;
				case NotificationType.ADVANCED_MEDAL_AVAILABLE:
					break;
				case NotificationType.DIMENSION_SWORD_OPEN:
					break;
			}

			// The flag is written on every call, so an update can also clear a flag raised
			// earlier.
			if (check)
				notificationList[(int)type] = true;
			else
				notificationList[(int)type] = false;
		}

		public void RemoveNotification(NotificationType type)
		{
			// Clears the flag without checking the condition; a later UpdateNotification for the
			// same type may raise it again.
			notificationList[(int)type] = false;
		}
	}
}
