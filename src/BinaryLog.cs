/*
 * Persists the local player's data as one binary file per PropertySyncType category and reads
 * those files back into a PropertyStorage. Flush walks every category from UserProp up to Max, and
 * saveProperty deletes that category's old file before push serializes the current
 * Player.Instance.Storage collection with BinaryFormatter. LoadStorage does the reverse through
 * load<T>, handling each category on its own so that one unreadable file does not block the rest.
 * A per-category flag in dataChanged is set after each save attempt and cleared only by callers.
 * The static SuppressSave switch, online mode and the player's connection state all gate writing.
 */
using GameStruct;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;

// 생성해 놓은 모든 property를 관리한다.

namespace TordeTec
{	
	/// <summary>
	/// Singleton that owns the save directory path and the per-category changed flags; PreInit must
	/// run before any path or flag method is used, because baseDataPath and dataChanged are only
	/// assigned there.
	/// </summary>
	public class BinaryLog : SingletonObject<BinaryLog>
	{
		// 상속 //
		protected override void Init()
		{
			IsInitialized = true;
		}
		protected override void Release()
		{
		}
		protected override void PreInit()
		{
			// Every category file shares this prefix, so all saves for this install live side by
			// side under persistentDataPath.
			baseDataPath = Application.persistentDataPath + "/d";

			// 마지막으로 저장한 data와 현재 data가 같은지 체크하는 용도
			dataChanged			= new Dictionary<PropertySyncType, bool>();
			// Seeds one entry per category so that later indexer reads and writes on dataChanged
			// find a key; Max itself is the end marker and gets no entry.
			for (PropertySyncType type = PropertySyncType.UserProp; type < PropertySyncType.Max; type++)
			{
				dataChanged.Add(type, false);
			}
		}




		// 데이터를 저장한다. //
		public bool DataChanged(PropertySyncType type)
		{
			// Uses the indexer rather than TryGetValue, so a type outside UserProp..Max-1, such as
			// Max itself, throws KeyNotFoundException instead of returning false.
			return dataChanged[type];
		}
		/// <summary>
		/// Clears a flag that saveProperty sets; until a caller resets it, DataChanged keeps
		/// reporting true for that category.
		/// </summary>
		public void ResetDataChanged(PropertySyncType type)
		{
			dataChanged[type] = false;
		}
		/// <summary>
		/// Called by saveProperty after every save attempt for the type, including when a
		/// collection was empty and no file was written.
		/// </summary>
		private void setDataChanged(PropertySyncType type)
		{
			dataChanged[type] = true;
		}
		public void ResetPrevSaveTime()
		{
		}
		/// <summary>
		/// Asks storage to mark every category as changed, then saves through Flush. Flush repeats
		/// the online check and also needs a connected player with a positive UserNo, so this call
		/// can still end with nothing written.
		/// </summary>
		public void ForceSaving()
		{
			// 온라인 모드일 경우 저장하지 않음
			if (OnlineMode.Enabled == true)
				return;

			// 데이터변경 체크는 하지 않는다.
			Player.Instance.Storage.SetAllDataChanged();
			Flush();
		}
		/// <summary>
		/// Saves every category in enum order. The order matters only when a save is interrupted
		/// partway, because the earlier categories will already have been rewritten.
		/// </summary>
		public void Flush()
		{
			// SuppressSave is static, so setting it anywhere stops both this loop and any direct
			// saveProperty call.
			if (SuppressSave || OnlineMode.Enabled == true)
				return;

			// Skipping until the connect reply has arrived keeps an empty or half-filled storage
			// from replacing the files on disk.
			if (null == Player.Instance || false == Player.Instance.ConnectSuccessReceived)
				return;

			// A UserNo of zero or less is taken to mean there is no valid account yet, and the
			// files are left alone.
			if (null == Player.Instance.Storage || 0 >= Player.Instance.Storage.UserProp.UserNo)
				return;

			// The upper bound is exclusive, so Max is never saved and every real category in
			// between is visited once.
			for (PropertySyncType propertyType = PropertySyncType.UserProp; propertyType < PropertySyncType.Max; propertyType++)
			{
				saveProperty(propertyType);
			}
		}

		/// <summary>
		/// Builds the file path by adding the enum's integer value to the prefix; a type whose
		/// value is 3 maps to persistentDataPath + "/d3". Renumbering PropertySyncType therefore
		/// changes which file each category reads and writes.
		/// </summary>
		private string getDataPath(PropertySyncType type)
		{
			return baseDataPath + ((int)type);
		}
		/// <summary>
		/// Rewrites one category's file from Player.Instance.Storage. It assumes Flush's guards
		/// have already passed, because Player.Instance and Storage are dereferenced here without
		/// null checks.
		/// </summary>
		private void saveProperty(PropertySyncType type)
		{
			// Returning here also skips setDataChanged, so a suppressed save leaves the category's
			// flag unchanged.
			if (SuppressSave)
				return;

			// An empty list is not written below, so the previous file is removed first.
			try { if (File.Exists(getDataPath(type))) File.Delete(getDataPath(type)); } catch (Exception) { }

			// 데이터별로 각각 처리
			if (PropertySyncType.UserProp == type)												push<UserProperty>(Player.Instance.Storage.UserProp, getDataPath(type));
			// Collection categories are written only when they hold at least one entry, so after
			// the delete above an empty collection leaves no file, and LoadStorage then keeps the
			// target's existing value.
			if (PropertySyncType.HeroStatus == type && 0 < Player.Instance.Storage.HeroStatusList.Count)					push<Dictionary<CreatureType, Dictionary<int, HeroStatusProperty>>>(Player.Instance.Storage.HeroStatusList, getDataPath(type));
			if (PropertySyncType.HeroAbility == type && 0 < Player.Instance.Storage.HeroAbilityList.Count)					push<Dictionary<int, Dictionary<byte, HeroAbilityProperty>>>(Player.Instance.Storage.HeroAbilityList, getDataPath(type));
			if (PropertySyncType.Item == type && 0 < Player.Instance.Storage.ItemList.Count)								push<Dictionary<ItemType, Dictionary<int, ItemProperty>>>(Player.Instance.Storage.ItemList, getDataPath(type));
			if (PropertySyncType.ContentQuota == type && 0 < Player.Instance.Storage.ContentQuotaList.Count)				push<Dictionary<ContentQuotaType, Dictionary<int, ContentQuotaProperty>>>(Player.Instance.Storage.ContentQuotaList, getDataPath(type));
			if (PropertySyncType.Achievement == type && 0 < Player.Instance.Storage.AchievementList.Count)					push<Dictionary<int, AchievementProperty>>(Player.Instance.Storage.AchievementList, getDataPath(type));
			if (PropertySyncType.Skill == type && 0 < Player.Instance.Storage.SkillList.Count)								push<Dictionary<CreatureType, Dictionary<int, SkillProperty>>>(Player.Instance.Storage.SkillList, getDataPath(type));
			if (PropertySyncType.Assist == type && 0 < Player.Instance.Storage.AssistList.Count)							push<Dictionary<CreatureType, List<AssistProperty>>>(Player.Instance.Storage.AssistList, getDataPath(type));
			if (PropertySyncType.AssistOption == type && 0 < Player.Instance.Storage.AssistOptionList.Count)				push<Dictionary<int, List<AssistOptionProperty>>>(Player.Instance.Storage.AssistOptionList, getDataPath(type));
			if (PropertySyncType.ActionSkillDeck == type && 0 < Player.Instance.Storage.ActionSkillDeckList.Count)			push<Dictionary<int, ActionSkillDeckProperty>>(Player.Instance.Storage.ActionSkillDeckList, getDataPath(type));
			if (PropertySyncType.Dungeon == type && 0 < Player.Instance.Storage.DungeonList.Count)							push<Dictionary<int, DungeonProperty>>(Player.Instance.Storage.DungeonList, getDataPath(type));
			if (PropertySyncType.Costume == type && 0 < Player.Instance.Storage.CostumeList.Count)							push<Dictionary<CostumeType, Dictionary<int, CostumeProperty>>>(Player.Instance.Storage.CostumeList, getDataPath(type));
			if (PropertySyncType.Pet == type && 0 < Player.Instance.Storage.PetList.Count)									push<Dictionary<int, PetProperty>>(Player.Instance.Storage.PetList, getDataPath(type));
			if (PropertySyncType.Ring == type && 0 < Player.Instance.Storage.RingList.Count)								push<Dictionary<int, RingProperty>>(Player.Instance.Storage.RingList, getDataPath(type));
			if (PropertySyncType.RingCollection == type && 0 < Player.Instance.Storage.RingCollectionList.Count)			push<Dictionary<int, RingCollectionProperty>>(Player.Instance.Storage.RingCollectionList, getDataPath(type));
			if (PropertySyncType.Bagua == type && 0 < Player.Instance.Storage.BaguaList.Count)								push<Dictionary<int, Dictionary<int, BaguaProperty>>>(Player.Instance.Storage.BaguaList, getDataPath(type));
			if (PropertySyncType.DevilChallenge == type && 0 < Player.Instance.Storage.DevilChallengeList.Count)			push<Dictionary<int, DevilChallengeProperty>>(Player.Instance.Storage.DevilChallengeList, getDataPath(type));
			if (PropertySyncType.SpecialRing == type && 0 < Player.Instance.Storage.SpecialRingList.Count)					push<Dictionary<int, SpecialRingProperty>>(Player.Instance.Storage.SpecialRingList, getDataPath(type));
			if (PropertySyncType.DimensionTower == type && 0 < Player.Instance.Storage.DimensionTowerList.Count)			push<Dictionary<int, DimensionTowerProperty>>(Player.Instance.Storage.DimensionTowerList, getDataPath(type));
			if (PropertySyncType.DimensionSword == type && 0 < Player.Instance.Storage.DimensionSwordList.Count)			push<Dictionary<DimensionSwordType, Dictionary<int, DimensionSwordProperty>>>(Player.Instance.Storage.DimensionSwordList, getDataPath(type));
			// Ranking, like UserProp, is written unconditionally, whatever its contents.
			if (PropertySyncType.Ranking == type)																			push<RankingProperty>(Player.Instance.Storage.RankingProp, getDataPath(type));
			if (PropertySyncType.HeroPassive == type && 0 < Player.Instance.Storage.HeroPassiveList.Count)					push<Dictionary<int, Dictionary<int, HeroPassiveProperty>>>(Player.Instance.Storage.HeroPassiveList, getDataPath(type));
			if (PropertySyncType.GearCollection == type && 0 < Player.Instance.Storage.GearCollectionList.Count)			push<Dictionary<int, GearCollectionProperty>>(Player.Instance.Storage.GearCollectionList, getDataPath(type));
			if (PropertySyncType.DimensionPlunder == type && 0 < Player.Instance.Storage.DimensionPlunderList.Count)		push<Dictionary<int, DimensionPlunderProperty>>(Player.Instance.Storage.DimensionPlunderList, getDataPath(type));
			if (PropertySyncType.HeroCollection == type && 0 < Player.Instance.Storage.HeroCollectionList.Count)			push<Dictionary<int, HeroCollectionProperty>>(Player.Instance.Storage.HeroCollectionList, getDataPath(type));
			if (PropertySyncType.Accessory == type && 0 < Player.Instance.Storage.AccessoryList.Count)						push<Dictionary<AccessoryType, Dictionary<AbilityType, AccessoryProperty>>>(Player.Instance.Storage.AccessoryList, getDataPath(type));
			// The inventory, layout, rune, star, kill-count and discovery categories come from
			// getter methods and are always pushed, even when empty, so a file exists for each
			// after a successful save.
			if (PropertySyncType.GearInventory == type)																		push<List<GearInstanceProperty>>(Player.Instance.Storage.GetGearInventory(), getDataPath(type));
			if (PropertySyncType.InventoryLayout == type)																	push<List<InventorySlotProperty>>(Player.Instance.Storage.GetInventoryLayout(), getDataPath(type));
			if (PropertySyncType.RuneNode == type)																			push<Dictionary<int, int>>(Player.Instance.Storage.GetRuneNodeLevels(), getDataPath(type));
			if (PropertySyncType.StarLevel == type)																			push<Dictionary<int, int>>(Player.Instance.Storage.GetStarLevels(), getDataPath(type));
			if (PropertySyncType.MonsterKillCount == type)																	push<Dictionary<int, int>>(Player.Instance.Storage.GetMonsterKillCounts(), getDataPath(type));
			if (PropertySyncType.GearDiscovery == type)																		push<HashSet<GearDiscoveryKey>>(Player.Instance.Storage.GetGearDiscoveries(), getDataPath(type));

			// Runs whether or not a file was written or push failed silently, so the flag records
			// that a save was attempted, not that it succeeded.
			setDataChanged(type);
		}




		public void Update()
		{
		}


		

		/// <summary>
		/// Serializes any object graph to the given path. FileMode.Create truncates an existing
		/// file or makes a new one, and every exception is swallowed, so callers get no signal when
		/// a write fails.
		/// </summary>
		public void push<T>(T data, string dataPath) where T : new()
		{// 파일로 쓰기
			FileStream fsOut = null;
			try
			{
				BinaryFormatter serializer		= new BinaryFormatter();
				// Opening inside the try means a bad path or an I/O error is caught here and fsOut
				// stays null.
				fsOut							= new FileStream(dataPath, FileMode.Create);
				serializer.Serialize(fsOut, data);	// 저장
			}
			catch (Exception)
			{
			}
			finally
			{
				// Closing in finally releases the file handle even after a serialization
				// exception, so the next delete or write on the same path is not blocked by this
				// stream.
				if (fsOut != null)
				{
					fsOut.Close();
				}
			}
		}
		/// <summary>
		/// Checks only whether the file exists; an empty or corrupt file still returns true.
		/// </summary>
		public bool FileExists(PropertySyncType type)
		{
			return File.Exists(getDataPath(type));
		}
		/// <summary>
		/// Removes every category file that exists. Unlike saveProperty, File.Delete here is not
		/// wrapped in a try, so an I/O error stops the loop and reaches the caller.
		/// </summary>
		public void DeleteAllProperty()
		{
			for (PropertySyncType type = PropertySyncType.UserProp; type < PropertySyncType.Max; type++)
			{
				if (false == FileExists(type))
					continue;

				// Categories whose files were already missing are skipped by the check above, so
				// calling this twice in a row does nothing the second time.
				File.Delete(getDataPath(type));
			}
		}
		/// <summary>
		/// Returns true only when the file exists, opens, is readable and deserializes into an
		/// object that can be cast to T; every other case returns false with data left at
		/// default(T).
		/// </summary>
		public bool load<T>(out T data, PropertySyncType type) where T : new()
		{
			// 지원되지 않는 type이 들어온것은 로딩처리하지 않는다.
			bool result					= false;
			// The out parameter must be assigned on every path, and default(T) is null for the
			// reference types used by LoadStorage.
			data						= default(T);

			if (true == File.Exists(getDataPath(type)))
			{
				FileStream fsOut		= null;
				try
				{
					BinaryFormatter serializer		= new BinaryFormatter();
					fsOut							= new FileStream(getDataPath(type), FileMode.Open);
					// The null test cannot fail after the constructor returns, so in practice only
					// CanRead decides whether deserialization is attempted.
					if (null != fsOut && true == fsOut.CanRead)
					{
						// If the stored object has a different type, the cast throws
						// InvalidCastException before the assignment happens, the catch below
						// absorbs it, data stays default and result stays false.
						data	= (T) serializer.Deserialize(fsOut);
						result	= true;
					}
				}
				catch (Exception)
				{
				}
				finally
				{
					// Closing in finally keeps the file from staying locked after a failed read,
					// so a later save can still delete it.
					if (fsOut != null)
					{
						fsOut.Close();
					}
				}
			}

			return result;
		}


		/// <summary>
		/// Fills target from disk one category at a time and returns false if any existing file
		/// failed to load. A missing file is not a failure and leaves the target's current value in
		/// place.
		/// </summary>
		public bool LoadStorage(PropertyStorage target)
		{
			// Starts true and is only ever lowered, so one bad category makes the whole result
			// false while the other categories still load.
			bool success = true;

			// Without this check, load would return false for a missing file and wrongly count it
			// as a failure.
			if (FileExists(PropertySyncType.UserProp) == true)
			{
				if (false == load<UserProperty>(out target.UserProp, PropertySyncType.UserProp))
				{
					// load has already set the field to default(T), which is null, so a fresh
					// empty object is assigned to keep the field non-null for callers.
					target.UserProp			= new UserProperty();
					success					= false;
				}
			}
				
			if (FileExists(PropertySyncType.HeroStatus) == true)
			{
				if (false == load<Dictionary<CreatureType, Dictionary<int, HeroStatusProperty>>>(out target.HeroStatusList, PropertySyncType.HeroStatus))
				{
					target.HeroStatusList	= new Dictionary<CreatureType, Dictionary<int, HeroStatusProperty>>();
					success					= false;
				}
			}

			if (FileExists(PropertySyncType.HeroAbility) == true)
			{
				if (false == load<Dictionary<int, Dictionary<byte, HeroAbilityProperty>>>(out target.HeroAbilityList, PropertySyncType.HeroAbility))
				{
					target.HeroAbilityList	= new Dictionary<int, Dictionary<byte, HeroAbilityProperty>>();
					success					= false;
				}
			}

			if (FileExists(PropertySyncType.Item) == true)
			{
				if (false == load<Dictionary<ItemType, Dictionary<int, ItemProperty>>>(out target.ItemList, PropertySyncType.Item))
				{
					target.ItemList			= new Dictionary<ItemType, Dictionary<int, ItemProperty>>();
					success					= false;
				}
			}

			if (FileExists(PropertySyncType.ContentQuota) == true)
			{
				if (false == load<Dictionary<ContentQuotaType, Dictionary<int, ContentQuotaProperty>>>(out target.ContentQuotaList, PropertySyncType.ContentQuota))
				{
					target.ContentQuotaList	= new Dictionary<ContentQuotaType, Dictionary<int, ContentQuotaProperty>>();
					success					= false;
				}
			}

			if (FileExists(PropertySyncType.Achievement) == true)
			{
				if (false == load<Dictionary<int, AchievementProperty>>(out target.AchievementList, PropertySyncType.Achievement))
				{
					target.AchievementList	= new Dictionary<int, AchievementProperty>();
					success					= false;
				}
			}

			if (FileExists(PropertySyncType.Skill) == true)
			{
				if (false == load<Dictionary<CreatureType, Dictionary<int, SkillProperty>>>(out target.SkillList, PropertySyncType.Skill))
				{
					target.SkillList		= new Dictionary<CreatureType, Dictionary<int, SkillProperty>>();
					success					= false;
				}
			}
				
			if (FileExists(PropertySyncType.Assist) == true)
			{
				if (false == load<Dictionary<CreatureType, List<AssistProperty>>>(out target.AssistList, PropertySyncType.Assist))
				{
					target.AssistList		= new Dictionary<CreatureType, List<AssistProperty>>();
					success					= false;
				}
			}

			if (FileExists(PropertySyncType.AssistOption) == true)
			{
				if (false == load<Dictionary<int, List<AssistOptionProperty>>>(out target.AssistOptionList, PropertySyncType.AssistOption))
				{
					target.AssistOptionList	= new Dictionary<int, List<AssistOptionProperty>>();
					success					= false;
				}
			}

			if (FileExists(PropertySyncType.ActionSkillDeck) == true)
			{
				if (false == load<Dictionary<int, ActionSkillDeckProperty>>(out target.ActionSkillDeckList, PropertySyncType.ActionSkillDeck))
				{
					target.ActionSkillDeckList = new Dictionary<int, ActionSkillDeckProperty>();
					success = false;
				}
			}

			if (FileExists(PropertySyncType.Dungeon) == true)
			{
				if (false == load<Dictionary<int, DungeonProperty>>(out target.DungeonList, PropertySyncType.Dungeon))
				{
					target.DungeonList = new Dictionary<int, DungeonProperty>();
					success = false;
				}
			}

			if (FileExists(PropertySyncType.Costume) == true)
			{
				if (false == load<Dictionary<CostumeType, Dictionary<int, CostumeProperty>>>(out target.CostumeList, PropertySyncType.Costume))
				{
					target.CostumeList = new Dictionary<CostumeType, Dictionary<int, CostumeProperty>>();
					success = false;
				}
			}

			if (FileExists(PropertySyncType.Pet) == true)
			{
				if (false == load<Dictionary<int, PetProperty>>(out target.PetList, PropertySyncType.Pet))
				{
					target.PetList = new Dictionary<int, PetProperty>();
					success = false;
				}
			}

			if (FileExists(PropertySyncType.Ring) == true)
			{
				if (false == load<Dictionary<int, RingProperty>>(out target.RingList, PropertySyncType.Ring))
				{
					target.RingList = new Dictionary<int, RingProperty>();
					success = false;
				}
			}

			if (FileExists(PropertySyncType.RingCollection) == true)
			{
				if (false == load<Dictionary<int, RingCollectionProperty>>(out target.RingCollectionList, PropertySyncType.RingCollection))
				{
					target.RingCollectionList = new Dictionary<int, RingCollectionProperty>();
					success = false;
				}
			}

			if (FileExists(PropertySyncType.Bagua) == true)
			{
				if (false == load<Dictionary<int, Dictionary<int, BaguaProperty>>>(out target.BaguaList, PropertySyncType.Bagua))
				{
					target.BaguaList = new Dictionary<int, Dictionary<int, BaguaProperty>>();
					success = false;
				}
			}

			if (FileExists(PropertySyncType.DevilChallenge) == true)
			{
				if (false == load<Dictionary<int, DevilChallengeProperty>>(out target.DevilChallengeList, PropertySyncType.DevilChallenge))
				{
					target.DevilChallengeList = new Dictionary<int, DevilChallengeProperty>();
					success = false;
				}
			}

			if (FileExists(PropertySyncType.SpecialRing) == true)
			{
				if (false == load<Dictionary<int, SpecialRingProperty>>(out target.SpecialRingList, PropertySyncType.SpecialRing))
				{
					target.SpecialRingList = new Dictionary<int, SpecialRingProperty>();
					success = false;
				}
			}

			if (FileExists(PropertySyncType.DimensionTower) == true)
			{
				if (false == load<Dictionary<int, DimensionTowerProperty>>(out target.DimensionTowerList, PropertySyncType.DimensionTower))
				{
					target.DimensionTowerList = new Dictionary<int, DimensionTowerProperty>();
					success = false;
				}
			}

			if (FileExists(PropertySyncType.DimensionSword) == true)
			{
				if (false == load<Dictionary<DimensionSwordType, Dictionary<int, DimensionSwordProperty>>>(out target.DimensionSwordList, PropertySyncType.DimensionSword))
				{
					target.DimensionSwordList = new Dictionary<DimensionSwordType, Dictionary<int, DimensionSwordProperty>>();
					success = false;
				}
			}

			if (FileExists(PropertySyncType.Ranking) == true)
			{
				if (false == load<RankingProperty>(out target.RankingProp, PropertySyncType.Ranking))
				{
					target.RankingProp = new RankingProperty();
					success = false;
				}
			}

			if (FileExists(PropertySyncType.HeroPassive) == true)
			{
				if (false == load<Dictionary<int, Dictionary<int, HeroPassiveProperty>>>(out target.HeroPassiveList, PropertySyncType.HeroPassive))
				{
					target.HeroPassiveList = new Dictionary<int, Dictionary<int, HeroPassiveProperty>>();
					success = false;
				}
			}

			if (FileExists(PropertySyncType.GearCollection) == true)
			{
				if (false == load<Dictionary<int, GearCollectionProperty>>(out target.GearCollectionList, PropertySyncType.GearCollection))
				{
					target.GearCollectionList = new Dictionary<int, GearCollectionProperty>();
					success = false;
				}
			}

			if (FileExists(PropertySyncType.DimensionPlunder) == true)
			{
				if (false == load<Dictionary<int, DimensionPlunderProperty>>(out target.DimensionPlunderList, PropertySyncType.DimensionPlunder))
				{
					target.DimensionPlunderList = new Dictionary<int, DimensionPlunderProperty>();
					success = false;
				}
			}

			if (FileExists(PropertySyncType.HeroCollection) == true)
			{
				if (false == load<Dictionary<int, HeroCollectionProperty>>(out target.HeroCollectionList, PropertySyncType.HeroCollection))
				{
					target.HeroCollectionList = new Dictionary<int, HeroCollectionProperty>();
					success = false;
				}
			}

			if (FileExists(PropertySyncType.Accessory) == true)
			{
				if (false == load<Dictionary<AccessoryType, Dictionary<AbilityType, AccessoryProperty>>>(out target.AccessoryList, PropertySyncType.Accessory))
				{
					target.AccessoryList = new Dictionary<AccessoryType, Dictionary<AbilityType, AccessoryProperty>>();
					success = false;
				}
			}

			// From here on, the categories are loaded into locals and passed to setter methods. On
			// failure nothing is reset, so the target keeps what it had before, but success is
			// still lowered.
			if (FileExists(PropertySyncType.GearInventory) == true)
			{
				List<GearInstanceProperty> loadedGears;
				// load<T> needs a new() constraint, which List<GearInstanceProperty> meets; the
				// loaded list itself may be null if null was what was serialized.
				if (false == load<List<GearInstanceProperty>>(out loadedGears, PropertySyncType.GearInventory))
				{
					success = false;
				}
				else
				{
					// Gears saved without a grade tier get it from their template, and the template's native level if set.
					CommonData cd = (SingletonObject<DataGame>.Instance != null) ? SingletonObject<DataGame>.Instance.CommonData : null;
					// When game data is not available, the gears are passed on with their stored
					// values and no fields are filled in.
					if (cd != null && loadedGears != null)
					{
						foreach (var g in loadedGears)
						{
							// A GradeTier of zero marks a gear saved without a tier; gears that
							// already have a tier keep their stored Level and GradeTier.
							if (g == null || g.GradeTier != 0) continue;
							GameStruct.GearItemData tpl = cd.GetGearData(g.GearId);
							if (tpl == null) continue;
							// For example, a template whose grade sits at index 2 in the grade
							// table gives the gear a GradeTier of 3, which keeps zero free as the
							// unset marker.
							g.GradeTier = cd.GetGearGradeIndex(tpl.Grade) + 1; // 0-based grade + 1
							// A NativeLevel below 1 leaves the saved Level as it is; a value of 1
							// or more replaces it.
							if (tpl.NativeLevel >= 1) g.Level = tpl.NativeLevel;
						}
					}
					// Receives the list after any GradeTier and Level changes made above.
					target.SetGearInventory(loadedGears);
				}
			}

			if (FileExists(PropertySyncType.InventoryLayout) == true)
			{
				List<InventorySlotProperty> loadedLayout;
				if (false == load<List<InventorySlotProperty>>(out loadedLayout, PropertySyncType.InventoryLayout))
				{
					success = false;
				}
				else
				{
					target.SetInventoryLayout(loadedLayout);
				}
			}

			if (FileExists(PropertySyncType.RuneNode) == true)
			{
				Dictionary<int, int> loadedRuneNodeLevels;
				if (false == load<Dictionary<int, int>>(out loadedRuneNodeLevels, PropertySyncType.RuneNode))
				{
					success = false;
				}
				else
				{
					target.SetRuneNodeLevels(loadedRuneNodeLevels);
				}
			}

			if (FileExists(PropertySyncType.StarLevel) == true)
			{
				Dictionary<int, int> loaded;
				if (false == load<Dictionary<int, int>>(out loaded, PropertySyncType.StarLevel))
				{
					success = false;
				}
				else
				{
					target.SetStarLevels(loaded);
				}
			}

			if (FileExists(PropertySyncType.MonsterKillCount) == true)
			{
				Dictionary<int, int> loaded;
				if (false == load<Dictionary<int, int>>(out loaded, PropertySyncType.MonsterKillCount))
				{
					success = false;
				}
				else
				{
					target.SetMonsterKillCounts(loaded);
				}
			}

			// Only a HashSet is accepted; any other stored shape resets the discoveries.
			if (FileExists(PropertySyncType.GearDiscovery) == true)
			{
				object rawDisc;
				// Loading as object means a type mismatch cannot fail the cast inside load, so
				// only a missing, unreadable or undeserializable file counts as failure here.
				if (false == load<object>(out rawDisc, PropertySyncType.GearDiscovery))
				{
					success = false;
				}
				else
				{
					// An "as" cast gives null instead of throwing, which is what sends any other
					// stored type to the reset branch below.
					HashSet<GearDiscoveryKey> hs = rawDisc as HashSet<GearDiscoveryKey>;
					if (hs != null)
					{
						target.SetGearDiscoveries(hs);
					}
					else
					{
						target.SetGearDiscoveries(null);
					}
				}
			}

			// Runs after the gear inventory and discovery steps above, whether or not their files
			// existed or loaded, and it does not change the returned result.
			target.SeedDiscoveredGearsFromInventory();

			return success;
		}

		/// <summary>
		/// Set once in PreInit; getDataPath appends the category number to it for every read, write
		/// and delete.
		/// </summary>
		private string baseDataPath;
		/// <summary>
		/// One flag per category from UserProp up to Max. saveProperty sets a flag, callers clear
		/// it through ResetDataChanged, and nothing in this class reads it except DataChanged.
		/// </summary>
		private Dictionary<PropertySyncType, bool> dataChanged;

		/// <summary>
		/// Static, so it applies to the singleton and to every caller at once, and it stays set
		/// until something clears it.
		/// </summary>
		public static bool SuppressSave = false;
	}




	// 게스트 모드일 경우 계정별로 저장해 놓은 데이터를 관리한다.
	[Serializable]
	public class StoredDummyData
	{
		/// <summary>
		/// The constructor guarantees a non-null list for newly created objects; BinaryFormatter
		/// does not call constructors when it deserializes, so a read-back object gets whatever
		/// list value was stored.
		/// </summary>
		public StoredDummyData()
		{
			storedUserIdList				= new List<string> ();
		}

		/// <summary>
		/// Each entry is a plain string account id; nothing here stops duplicates from being added.
		/// </summary>
		public List<string>				storedUserIdList;
	}
}
