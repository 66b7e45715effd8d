/*
 * Spawns, pools, tracks and clears the enemy side of a battle for many content types, using the
 * shared ObjectPool and game data looked up by id. A Pooling coroutine first grows the pools for
 * the prefabs a stage needs and sets PoolingCompleted. SummonMonster then dispatches on the
 * content type set by SetData to a Summon method that takes objects from the pool, tags them
 * "Monster", initialises and positions them, and registers them in _livingCreatures and with the
 * Battle. Deaths arrive through the Enemy.MonsterDiedEvent handler into a locked queue that Update
 * drains each frame, counting kills and setting MonsterAllDied. League fights have their own
 * paths: a frozen five-unit party with its own teardown, and wave-by-wave group spawning that
 * commits all or nothing. SetBattle must run first, because every spawn path and Update read
 * _battle.
 */
namespace TordeTec
{
	using System.Collections;
	using System.Collections.Generic;
	using System.Linq;
	using DG.Tweening;
	using UnityEngine;
	using GameStruct;

	public class MonsterSpawner : MonoBehaviour
    {
        /// <summary>
        /// Units placed by SpawnLeagueParty, kept so LeaguePartyAlive and ClearLeagueParty can
        /// reach them; it holds both pooled monsters and the reused enemy heroes.
        /// </summary>
        private readonly List<BattleUnit> leagueParty = new List<BattleUnit>();

        /// <summary>True when at least one captured defender is still alive.</summary>
        public bool LeaguePartyAlive
        {
            get
            {
                // Null entries, inactive objects and units that report IsDied are skipped, so an
                // empty or cleared party reads as false.
                return leagueParty.Any(x => x != null && x.gameObject.activeSelf && !x.IsDied());
            }
        }

        /// <summary>
        /// Cap on creatures alive at once in defensive battles; Update spawns only the gap between
        /// this and GetMonsterCount.
        /// </summary>
        public int MaxMonsterCount;
        /// <summary>
        /// Result of SummonLeagueGroup. Only a pool with no free object is reported as worth
        /// retrying; missing data, markers or components are reported as fatal configuration, since
        /// a retry would meet the same state.
        /// </summary>
        public enum LeagueGroupSpawnStatus
        {
            Success,
            RetryablePoolEmpty,
            FatalConfiguration
        }

        private enum SpawnType
        {
            NEAR_CHARACTER,
            RANDOM_MAP
        }

        /// <summary>
        /// Battle this spawner serves; set in SetBattle and read by nearly every method, Update
        /// included.
        /// </summary>
        private Battle _battle;

		/// <summary>
		/// Content type chosen by SetData; SummonMonster branches on it.
		/// </summary>
		private GameStruct.ContentsType _contentsType;
		/// <summary>
		/// Five reusable enemy heroes built in initDuelParty, one per class; index i corresponds to
		/// CreatureType 1 + i in SummonDuelUser and SpawnLeagueParty.
		/// </summary>
		private Character[] _enemyHeroList;
		private int _stageNo;
		/// <summary>
		/// Objects currently counted as alive on the enemy side; GetMonsterCount returns its size.
		/// </summary>
		private List<GameObject> _livingCreatures = new List<GameObject>();
		/// <summary>
		/// Queue of objects reported dead, filled by MonsterDied under objectLock and by Update for
		/// untagged objects, then drained by Update.
		/// </summary>
		private List<GameObject> _dyingCreatures = new List<GameObject>();
		private List<string> _fieldMonsterPrefabs = new List<string>();
		private List<string> _fieldBossPrefabs = new List<string>();
		/// <summary>
		/// Remaining spawn quota per tribe, filled by PoolingDefensiveBattleMonster and decremented
		/// by SummonDefensiveBattleMonster; SetData clears it.
		/// </summary>
		private List<int> _defensiveBattleMonsterList = new List<int>();
		/// <summary>
		/// Guards the two creature lists between MonsterDied, RemoveMonster and the draining step
		/// of Update.
		/// </summary>
		private object objectLock = new object();
		/// <summary>
		/// Rule value read in SetBattle; SummonNewMonster switches to the boss prefab once
		/// _monsterSpawnCount reaches it.
		/// </summary>
		private int _bossSpawnCountByKillCount;
		/// <summary>
		/// Number spawned so far; defensive battles cap it at 100, and SummonNewMonster resets it
		/// after each boss.
		/// </summary>
		private int _monsterSpawnCount;
		/// <summary>
		/// Kills counted as Update drains the dying queue; 100 of them end a defensive battle.
		/// </summary>
		private int _monsterKillCount;
		/// <summary>
		/// Seconds accumulated toward the next 0.2 second defensive spawn tick.
		/// </summary>
		private float _monsterSpawnInterval;
		private bool _monsterSpawnCompleted;
		private bool _monsterAllDied;
		private bool _poolingCompleted;
		/// <summary>
		/// Waves kept pooled for incremental spawning in league field battles.
		/// </summary>
		private const int LEAGUE_INCREMENTAL_POOL_WAVE_RESERVE = 8;
		/// <summary>
		/// Time of the last league spawn failure log; starting at negative infinity lets the first
		/// retryable failure pass the one-second throttle.
		/// </summary>
		private float _lastLeagueSpawnFailureLogAt = float.NegativeInfinity;

		/// <summary>
		/// Set by Update once the enemy side is cleared; cleared again by SetData, SummonMonster
		/// and the league spawn methods.
		/// </summary>
		public bool MonsterAllDied
		{
			get { return _monsterAllDied; }
		}

		public bool MonsterSpawnCompleted
		{
			get { return _monsterSpawnCompleted; }
		}

		public bool PoolingCompleted
		{
			get { return _poolingCompleted; }
		}

		public Character[] EnemyHeroList
		{
			get { return _enemyHeroList; }
		}

        /// <summary>
        /// Tears down the units from SpawnLeagueParty. Each is unregistered from the battle and its
        /// HP bar hidden; active ones also lose their coroutines, DOTween tweens and tag, so
        /// tag-based checks skip them. Characters are only deactivated because they are the
        /// reusable _enemyHeroList entries, while monsters go back to the pool. Both creature lists
        /// are then cleared, dropping any other tracked objects too. An empty party returns early
        /// and leaves those lists untouched.
        /// </summary>
        public void ClearLeagueParty()
        {
            if (leagueParty.Count == 0)
            {
                return;
            }

            foreach (BattleUnit unit in leagueParty)
            {
                if (null == unit)
                {
                    continue;
                }

                _battle.RemoveBattleUnit("Monster", unit);
                unit.SetHpBarVisible(false);

                if (unit.gameObject.activeSelf)
                {
                    unit.StopAllCoroutines();
                    unit.transform.DOKill();
                    unit.gameObject.tag = "Untagged";

                    if (unit is Character)
                    {
                        unit.gameObject.SetActive(false);
                    }
                    else
                    {
                        SingletonObject<ObjectPool>.Instance.ReleaseObject(unit.gameObject);
                    }
                }
            }

            leagueParty.Clear();
            _livingCreatures.Clear();
            _dyingCreatures.Clear();
        }

        /// <summary>
        /// Coroutine that places a frozen five-unit league party. Units with Type MAX are pooled
        /// monsters; any other Type takes hero slot Type - 1, so it must be 1 to 5. It counts the
        /// prefabs needed, grows each pool and waits for it, then spawns in order and reports
        /// through done. If current turns false while waiting, it stops without calling done. A
        /// wrong party size or missing monster data throws before any unit is spawned.
        /// </summary>
        public IEnumerator SpawnLeagueParty(GameStruct.FrozenLeagueUnit[] party, System.Func<bool> current, System.Action<bool> done)
        {
            if (party == null || party.Length != 5)
            {
                throw new System.ArgumentException("Missing league party.");
            }

            // SetData resets counters, flags and the defensive quota list before this spawn.
            SetData(GameStruct.ContentsType.DUEL);

            // Count per prefab: two units of one creature and one of another give entries 2 and 1.
            // TryGetValue leaves 0 for an absent key, so a first occurrence stores 1.
            Dictionary<string, int> neededByPrefab = new Dictionary<string, int>();
            foreach (GameStruct.FrozenLeagueUnit unit in party)
            {
                if (unit.Type == GameStruct.CreatureType.MAX)
                {
                    GameStruct.CreatureData creatureData = SingletonObject<DataGame>.Instance.CommonData.GetCreature(unit.CreatureId);
                    if (null == creatureData || string.IsNullOrEmpty(creatureData.Prefab))
                    {
                        throw new System.ArgumentException("League monster asset missing.");
                    }

                    int currentCount;
                    neededByPrefab.TryGetValue(creatureData.Prefab, out currentCount);
                    neededByPrefab[creatureData.Prefab] = currentCount + 1;
                }
            }

            foreach (KeyValuePair<string, int> entry in neededByPrefab)
            {
                // Shortfall between need and free objects: with 3 needed and 1 free, missing is 2,
                // and the pool is asked for its total count plus 2.
                int missing = entry.Value - SingletonObject<ObjectPool>.Instance.GetPoolCount(entry.Key);
                if (missing > 0)
                {
                    SingletonObject<ObjectPool>.Instance.CreatePool(entry.Key, SingletonObject<ObjectPool>.Instance.GetPoolTotalCount(entry.Key) + missing);
                }

                // Real time keeps the 15 second limit independent of Time.timeScale; the loop also
                // stops early once current reports false.
                float deadline = Time.realtimeSinceStartup + 15f;
                while (SingletonObject<ObjectPool>.Instance.GetPoolCount(entry.Key) < entry.Value && Time.realtimeSinceStartup < deadline && current())
                {
                    yield return null;
                }

                if (!current())
                {
                    yield break;
                }

                // Still short after the deadline, so failure is reported and no unit of the party
                // is spawned.
                if (SingletonObject<ObjectPool>.Instance.GetPoolCount(entry.Key) < entry.Value)
                {
                    done(false);
                    yield break;
                }
            }

            for (int i = 0; i < party.Length; i++)
            {
                GameStruct.FrozenLeagueUnit unit = party[i];
                BattleUnit spawnedUnit;

                if (unit.Type == GameStruct.CreatureType.MAX)
                {
                    GameStruct.CreatureData creatureData = SingletonObject<DataGame>.Instance.CommonData.GetCreature(unit.CreatureId);
                    // GetObject can still return null here; units placed earlier in this loop stay
                    // in leagueParty and registered, where ClearLeagueParty can remove them.
                    GameObject obj = SingletonObject<ObjectPool>.Instance.GetObject(creatureData.Prefab, _battle.transform, true);
                    if (null == obj)
                    {
                        done(false);
                        yield break;
                    }

                    FieldMonster monster = obj.GetComponent<FieldMonster>();
                    if (null == monster)
                    {
                        SingletonObject<ObjectPool>.Instance.ReleaseObject(obj);
                        done(false);
                        yield break;
                    }

                    // Added before Init, so ClearLeagueParty can find it even if a later unit
                    // fails.
                    leagueParty.Add(monster);
                    obj.tag = "Monster";
                    monster.Init(GameStruct.CreatureType.MAX, unit.CreatureId, 1, false, false, unit);
                    spawnedUnit = monster;
                }
                else
                {
                    // Hero slot from class: Type 1 maps to index 0, up to Type 5 at index 4.
                    Character hero = _enemyHeroList[(int)unit.Type - 1];
                    if (null == hero)
                    {
                        done(false);
                        yield break;
                    }

                    leagueParty.Add(hero);
                    hero.gameObject.SetActive(true);
                    hero.gameObject.tag = "Monster";
                    hero.Init(_battle, unit.Type, unit.CreatureId, false, false, unit);
                    spawnedUnit = hero;
                }

                // Slot i picks the arena position, passing the unit's parent and half its box
                // width.
                Vector3 spawnPos = _battle.leagueArena.SpawnPosition(false, i, spawnedUnit.transform.parent, spawnedUnit.Box2DSize.x * 0.5f);
                // Monsters are grounded by their own box height; heroes use the arena position
                // directly.
                if (unit.Type == GameStruct.CreatureType.MAX)
                {
                    resetPosOnLaneGround(spawnedUnit, spawnPos);
                }
                else
                {
                    spawnedUnit.ResetPos(spawnPos);
                }

                // Only heroes get an initial facing.
                Character character = spawnedUnit as Character;
                if (null != character)
                {
                    character.InitialDirectionSetting();
                }

                spawnedUnit.SetHpBarVisible(true);
                _livingCreatures.Add(spawnedUnit.gameObject);
                _battle.AddBattleUnit("Monster", spawnedUnit);
            }

            // Reached only when all five units were placed; both flags are set so callers waiting
            // on pooling or spawn state can proceed.
            _monsterSpawnCompleted = true;
            _poolingCompleted = true;
            _monsterAllDied = false;
            done(true);
        }

        /// <summary>
        /// Must run before spawning or Update. Subscribes MonsterDied to the static died event,
        /// stores the battle, reads the boss threshold rule and builds the five enemy heroes.
        /// </summary>
        public void SetBattle(Battle b)
        {
            Enemy.MonsterDiedEvent += new Enemy.MonsterDiedHandler(MonsterDied);

            _battle = b;
            _bossSpawnCountByKillCount = (int)SingletonObject<DataGame>.Instance.CommonData.GetRuleServer("FIELD_BOSS_SPAWN_KILL_COUNT");

            initDuelParty();
        }

        /// <summary>
        /// Resets per-battle state. Call it before a Pooling coroutine, because it clears
        /// PoolingCompleted and the defensive quota list those coroutines fill.
        /// </summary>
        public void SetData(GameStruct.ContentsType contentsType_)
        {
            _contentsType = contentsType_;
            _monsterSpawnCompleted = false;
            _monsterAllDied = false;
            _monsterSpawnCount = 0;
            _monsterKillCount = 0;
            _monsterSpawnInterval = 0.0f;
            _poolingCompleted = false;

            _defensiveBattleMonsterList.Clear();
        }

        /// <summary>
        /// Takes one hero of each class from the pool under the battle transform, registers its
        /// events and hides it until SummonDuelUser or SpawnLeagueParty activates it. Array order
        /// follows CreatureType 1 to 5.
        /// </summary>
        private void initDuelParty()
        {
            _enemyHeroList = new Character[5];

            string[] heroPrefab = { "EnemyHero/CharacterSwordman", "EnemyHero/CharacterWarrior", "EnemyHero/CharacterAssassin", "EnemyHero/CharacterArcher", "EnemyHero/CharacterMage" };
            for (int i = 0; i < 5; i++)
            {
                GameObject obj = SingletonObject<ObjectPool>.Instance.GetObject(heroPrefab[i], _battle.transform, true);
                _enemyHeroList[i] = obj.GetComponent<Character>();
                _enemyHeroList[i].RegisterEvent();
                _enemyHeroList[i].gameObject.SetActive(false);
            }
        }

        public int GetMonsterCount()
        {
            return _livingCreatures.Count;
        }

        /// <summary>
        /// Handler for Enemy.MonsterDiedEvent; it only queues the object under the lock, and Update
        /// does the removal and kill count.
        /// </summary>
        private void MonsterDied(GameObject obj)
        {
            lock (objectLock)
            {
                _dyingCreatures.Add(obj);
            }
        }

        /// <summary>
        /// Force-kills every tracked creature with no delay, then empties both lists so nothing is
        /// left to drain or count.
        /// </summary>
        public void RemoveMonster()
        {
            lock (objectLock)
            {
                foreach (GameObject obj in _livingCreatures)
                {
                    if (null != obj)
                    {
                        obj.GetComponent<BattleUnit>().ForceKill(0.0f);
                    }
                }

                _dyingCreatures.Clear();
                _livingCreatures.Clear();
            }
        }


        /// <summary>
        /// Grows pools for league field waves. A party of A, A, B gives A 2 * 8 = 16 and B max(15,
        /// 8) = 15, so each prefab gets at least 15. Each WaitUntil has no timeout, and
        /// PoolingCompleted is set even when the party id has no data.
        /// </summary>
        public IEnumerator PoolingLeagueMonster(int monsterPartyId)
        {
            GameStruct.MonsterPartyData monsterPartyData = SingletonObject<DataGame>.Instance.CommonData.GetMonsterParty(monsterPartyId);
            if (null != monsterPartyData)
            {
                // Pool each distinct creature once, sized for the waves kept in reserve.
                Dictionary<string, int> neededByPrefab = new Dictionary<string, int>();
                for (int j = 0; j < monsterPartyData.MonsterList.Count; j++)
                {
                    int creatureId = monsterPartyData.MonsterList[j];
                    GameStruct.CreatureData creatureData = SingletonObject<DataGame>.Instance.CommonData.GetCreature(creatureId);
                    if (null != creatureData)
                    {
                        int currentCount;
                        neededByPrefab.TryGetValue(creatureData.Prefab, out currentCount);
                        neededByPrefab[creatureData.Prefab] = currentCount + 1;
                    }
                }

                int wavesToPool = LEAGUE_INCREMENTAL_POOL_WAVE_RESERVE;
                foreach (KeyValuePair<string, int> entry in neededByPrefab)
                {
                    string prefab = entry.Key;
                    int poolNeeded = Mathf.Max(15, entry.Value * wavesToPool);
                    if (SingletonObject<ObjectPool>.Instance.GetPoolCount(prefab) < poolNeeded)
                    {
                        SingletonObject<ObjectPool>.Instance.CreatePool(prefab, poolNeeded);
                    }

                    yield return new WaitUntil(() => poolNeeded <= SingletonObject<ObjectPool>.Instance.GetPoolCount(prefab));
                }
            }

            _poolingCompleted = true;

            yield return null;
        }

        /// <summary>
        /// Pools 100 copies of the tower creature, the number SummonMonster asks SummonTowerMonster
        /// to spawn. stageNo % 100 picks the tower entry, so 312 reads entry 12. PoolingCompleted
        /// stays false when tower or creature data is missing.
        /// </summary>
        public IEnumerator PoolingTowerMonster(int stageNo)
        {
            GameStruct.DimensionTowerData towerData = SingletonObject<DataGame>.Instance.CommonData.GetDimensionTowerData(stageNo % 100);
            if (null != towerData)
            {
                GameStruct.CreatureData creatureData = SingletonObject<DataGame>.Instance.CommonData.GetCreature(towerData.CreatureId);
                if (null != creatureData)
                {
                    if (SingletonObject<ObjectPool>.Instance.GetPoolCount(creatureData.Prefab) < 100)
                    {
                        SingletonObject<ObjectPool>.Instance.CreatePool(creatureData.Prefab, 100);

                        yield return new WaitUntil(() => 100 <= SingletonObject<ObjectPool>.Instance.GetPoolCount(creatureData.Prefab));

                        _poolingCompleted = true;
                    }
                    else
                    {
                        _poolingCompleted = true;
                    }
                }
            }

            yield return null;
        }

        /// <summary>
        /// Pools each tribe with a non-zero spawn percentage and sizes its pool to that percentage,
        /// so percentages summing to 100 give pools for the 100 spawns a defensive battle allows.
        /// </summary>
        public IEnumerator PoolingDefensiveBattleMonster(int stageNo)
        {
            GameStruct.DefensiveBattleData defensiveData = SingletonObject<DataGame>.Instance.CommonData.GetDefensiveBattle(stageNo % 100);
            if (null != defensiveData)
            {
                // creatureIndex walks MonsterSpawnProbList and MonsterIdList in step.
                int creatureIndex = 0;
                foreach (int spawnProb in defensiveData.MonsterSpawnProbList)
                {
                    if (0 != spawnProb)
                    {
                        int creatureId = defensiveData.MonsterIdList[creatureIndex];
                        GameStruct.CreatureData creatureData = SingletonObject<DataGame>.Instance.CommonData.GetCreature(creatureId);
                        if (null != creatureData)
                        {
                            int poolCount = SingletonObject<ObjectPool>.Instance.GetPoolCount(creatureData.Prefab);
                            // Pool size equals the percentage: 30 gives 30 objects.
                            int poolNeeded = defensiveData.MonsterSpawnProbList[creatureIndex];

                            // One quota entry is added for each non-zero percentage whose creature
                            // resolves, and an empty quota for each zero percentage.
                            // SummonDefensiveBattleMonster reads this list with the same
                            // tribe index it uses for MonsterIdList.
                            _defensiveBattleMonsterList.Add(poolNeeded);

                            if (poolCount < poolNeeded)
                            {
                                SingletonObject<ObjectPool>.Instance.CreatePool(creatureData.Prefab, poolNeeded);

                                yield return new WaitUntil(() => poolNeeded <= SingletonObject<ObjectPool>.Instance.GetPoolCount(creatureData.Prefab));
                            }
                        }
                    }
                    else
                    {
                        _defensiveBattleMonsterList.Add(0);
                    }
                    creatureIndex++;
                }

                _poolingCompleted = true;
            }

            yield return null;
        }

		/// <summary>
		/// Pools one copy of the plunder boss, looked up by the full battle id. PoolingCompleted is
		/// set whenever plunder data exists, even if its creature is missing.
		/// </summary>
		public IEnumerator PoolingDimensionPlunderBattleMonster(int stageNo)
		{
			GameStruct.DimensionPlunderData plunderData = SingletonObject<DataGame>.Instance.CommonData.GetDimensionPlunderDataByBattleId(stageNo);
			if (null != plunderData)
			{
				GameStruct.CreatureData creatureData = SingletonObject<DataGame>.Instance.CommonData.GetCreature(plunderData.BossId);
				if (null != creatureData)
				{
					int poolCount = SingletonObject<ObjectPool>.Instance.GetPoolCount(creatureData.Prefab);
					int poolNeeded = 1;

					if (poolCount < poolNeeded)
					{
						SingletonObject<ObjectPool>.Instance.CreatePool(creatureData.Prefab, poolNeeded);

						yield return new WaitUntil(() => poolNeeded <= SingletonObject<ObjectPool>.Instance.GetPoolCount(creatureData.Prefab));
					}
				}

				_poolingCompleted = true;
			}

			yield return null;
		}

		/// <summary>
		/// Puts every tracked creature into IDLE when the battle ends, skipping destroyed entries.
		/// </summary>
		public void BattleFinished()
        {
            foreach (GameObject obj in _livingCreatures)
            {
                if (null != obj)
                {
                    obj.GetComponent<BattleUnit>().ChangeState(CreatureState.IDLE);
                }
            }
        }

        /// <summary>
        /// Dispatches on the content type from SetData. Branches other than LEAGUE, DUEL and the
        /// final fallback store stageNo first, because those Summon methods read _stageNo; ARMORED
        /// only stores it. MonsterAllDied is cleared first, so Update can set it again once this
        /// wave is gone.
        /// </summary>
        public void SummonMonster(int stageNo)
        {
            _monsterAllDied = false;

            if (_contentsType == GameStruct.ContentsType.LEAGUE)
            {
                SummonLeagueMonster();
            }
            else if (GameStruct.ContentsType.DUNGEON == _contentsType)
            {
                _stageNo = stageNo;
                SummonDungeonMonster();
            }
            else if (GameStruct.ContentsType.RAID == _contentsType)
            {
                _stageNo = stageNo;
                SummonRaidBoss();
            }
            else if (GameStruct.ContentsType.TOWER == _contentsType)
            {
                _stageNo = stageNo;
                // 100 matches the pool size made by PoolingTowerMonster.
                SummonTowerMonster(100);
            }
            else if (GameStruct.ContentsType.ARMORED == _contentsType)
            {
                _stageNo = stageNo;
            }
            else if (GameStruct.ContentsType.LEADER == _contentsType)
            {
                _stageNo = stageNo;
                SummonPromotionMonster();
            }
            else if (GameStruct.ContentsType.DUEL == _contentsType)
            {
                SummonDuelUser();
            }
            else if (GameStruct.ContentsType.EVENT_DUNGEON == _contentsType)
            {
                _stageNo = stageNo;
                SummonEventDungeonMonster();
            }
            else if (GameStruct.ContentsType.DEVIL == _contentsType)
            {
                _stageNo = stageNo;
                SummonDevilMonster();
            }
            else if (GameStruct.ContentsType.DIMENSION_PLUNDER == _contentsType)
            {
                _stageNo = stageNo;
                SummonDimensionPlunderMonster();
            }
            else
            {
                // Any content type not listed above lands here.
                SummonFieldBoss();
            }
        }

        /// <summary>
        /// Per-frame bookkeeping, skipped outside battle: drains the dying queue, then either runs
        /// defensive spawning or checks whether all tagged monsters are dead.
        /// </summary>
        private void Update()
        {
            if (!_battle.InBattle)
            {
                return;
            }

            // delete died monsters

            lock (objectLock)
            {
                // Each queued death removes its object from the living list and adds one kill; an
                // object not in the living list still counts as a kill.
                foreach (GameObject obj in _dyingCreatures)
                {
                    _livingCreatures.Remove(obj);

                    _monsterKillCount++;
                }
                _dyingCreatures.Clear();
            }

            // Defensive battles end at 100 kills and spawn on 0.2 second ticks until 100 have
            // appeared.
            if (BattleContentsType.DEFENSIVE_BATTLE == _battle.BattleContentsType)
            {
                if (100 <= _monsterKillCount)
                {
                    _monsterAllDied = true;
                    return;
                }

                if (_monsterSpawnCount < 100)
                {
                    _monsterSpawnInterval += Time.deltaTime;
                    if (0.2f <= _monsterSpawnInterval)
                    {
                        // Subtracting instead of zeroing keeps leftover time: a 0.5 second frame
                        // fires this tick and leaves 0.3, enough to fire again next frame.
                        _monsterSpawnInterval -= 0.2f;

                        // Fills up to MaxMonsterCount alive at once, never past 100 in total. With
                        // a cap of 20, 12 alive and 95 spawned, the gap is 8, but 95 + 8 exceeds
                        // 100, so only 5 are summoned.
                        int remainMonsterCount = this.MaxMonsterCount - this.GetMonsterCount();
                        if (remainMonsterCount < 1)
                        {
                            return;
                        }

                        if (100 < _monsterSpawnCount + remainMonsterCount)
                        {
                            remainMonsterCount = 100 - _monsterSpawnCount;
                        }

                        if (0 < remainMonsterCount)
                        {
                            SummonDefensiveBattleMonster(remainMonsterCount);
                        }
                    }
                }
            }
            else if (BattleContentsType.HUNTING_NORMAL == _battle.BattleContentsType)
            {
            }
            else
            {
                // Other battles: objects whose tag is no longer Monster are queued for removal on
                // the next frame. MonsterAllDied is set when no tagged creature is alive, and an
                // empty list also counts as all dead.
                bool ret_m = true;
                foreach (GameObject obj in _livingCreatures)
                {
                    if ("Monster" != obj.tag)
                    {
                        _dyingCreatures.Add(obj);
                    }
                    else
                    {
                        if (false == obj.GetComponent<BattleUnit>().IsDied())
                        {
                            ret_m = false;
                        }
                    }
                }

                if (ret_m)
                {
                    _monsterAllDied = true;
                }
            }
        }

        /// <summary>
        /// Spawns field monsters near (2.49, 2.88) in battle-local space, keeping the player's z,
        /// each offset randomly within a unit circle. With a threshold of 10, the eleventh spawn is
        /// a boss, the count becomes 1 after it, and nine normal spawns follow before the next
        /// boss. Returns at once if the battle has no character.
        /// </summary>
        public void SummonNewMonster(int spawnCount = 1)
        {
            Soldier character = _battle.GetCharacter();

            if (null == character)
            {
                return;
            }

            Vector3 localPosition = character.transform.localPosition;
            localPosition.x = 2.49f;
            localPosition.y = 2.88f;

            string prefab = null;
            bool boss = false;

            for (int i = 0; i < spawnCount; i++)
            {
                prefab = _fieldMonsterPrefabs[_stageNo];
                if (_bossSpawnCountByKillCount <= _monsterSpawnCount)
                {
                    prefab = _fieldBossPrefabs[_stageNo];
                    boss = true;
                    _monsterSpawnCount = 0;
                }
                else
                {
                    boss = false;
                }

                GameObject obj = SingletonObject<ObjectPool>.Instance.GetObject(prefab, _battle.transform, true);
                if (null == obj)
                {
                    // A null pooled object skips this spawn without counting it.
                    continue;
                }

                //+set pos
                Vector3 spawnPos = Vector3.zero;
                Vector2 unitCircleRandom = UnityEngine.Random.insideUnitCircle * 1.0f;
                spawnPos.x = unitCircleRandom.x;
                spawnPos.y = unitCircleRandom.y;
                spawnPos.x += localPosition.x;
                spawnPos.y += localPosition.y;
                spawnPos.z = localPosition.z;

                obj.transform.localPosition = spawnPos;
                obj.gameObject.tag = "Monster";

                if (true == boss)
                {
                    obj.GetComponent<FieldBoss>().Init(GameStruct.CreatureType.MAX, _stageNo + 1, _battle.StageNo);
                }
                else
                {
                    obj.GetComponent<FieldMonster>().Init(GameStruct.CreatureType.MAX, _stageNo + 1, _battle.StageNo);
                }

                _livingCreatures.Add(obj);
                _battle.AddBattleUnit("Monster", obj.GetComponent<BattleUnit>());
                _monsterSpawnCount++;
            }
        }

        // Spawns stand one nominal box height above the lane collider. Mixed monster
        // prefabs have different sized hit boxes, so grounding is derived from the
        // spawned monster's actual box instead of relying on a shared center Y.
        private const float LANE_COLLIDER_HALF_HEIGHT = 0.4008f;

        /// <summary>
        /// Lifts a marker position so the unit's box bottom lands on the lane: y gains half the box
        /// height minus LANE_COLLIDER_HALF_HEIGHT. A box 1.2 tall at marker y 0 ends at y 0.1992. A
        /// null unit is ignored.
        /// </summary>
        private void resetPosOnLaneGround(BattleUnit unit, Vector3 markerLocalPos)
        {
            if (null == unit)
                return;
            Vector3 p = markerLocalPos;
            p.y += unit.Box2DSize.y * 0.5f - LANE_COLLIDER_HALF_HEIGHT;
            unit.ResetPos(p);
        }

        /// <summary>
        /// Spawns one league party at the battle's spawn markers, monster i at marker i, each
        /// grounded by its own box. Creatures without data or a pool object are skipped and leave
        /// their marker empty; a missing party spawns nothing.
        /// </summary>
        public void SummonLeagueMonster()
        {
            int monsterPartyId = LeagueStage.GetMonsterPartyId(_battle.EnemyPartyId);
            GameStruct.MonsterPartyData monsterPartyData = SingletonObject<DataGame>.Instance.CommonData.GetMonsterParty(monsterPartyId);
            if (null == monsterPartyData)
            {
                return;
            }

            for (int i = 0; i < monsterPartyData.MonsterList.Count; i++)
            {
                int creatureId = monsterPartyData.MonsterList[i];
                GameStruct.CreatureData creatureData = SingletonObject<DataGame>.Instance.CommonData.GetCreature(creatureId);
                if (null != creatureData)
                {
                    GameObject obj = SingletonObject<ObjectPool>.Instance.GetObject(creatureData.Prefab, _battle.transform, true);
                    if (null == obj) {
                        continue;
                    }

                    obj.gameObject.tag = "Monster";

                    FieldMonster monster = obj.GetComponent<FieldMonster>();
                    monster.Init(GameStruct.CreatureType.MAX, creatureId, _battle.StageNo);
                    // A marker must exist at each party index.
                    Vector3 spawnPos = _battle.monsterPartySpawnPosList[i].transform.localPosition;
                    resetPosOnLaneGround(monster, spawnPos);
                    monster.ShowLevel();

                    _livingCreatures.Add(obj);
                    _battle.AddBattleUnit("Monster", obj.GetComponent<BattleUnit>());
                }
            }
        }


        /// <summary>
        /// Makes sure a pool exists for the league boss and waits, with no timeout, until at least
        /// one object is free; an existing pool is not grown.
        /// </summary>
        public IEnumerator PoolingLeagueBoss(int bossCreatureId)
        {
            GameStruct.CreatureData creatureData = SingletonObject<DataGame>.Instance.CommonData.GetCreature(bossCreatureId);
            if (null != creatureData)
            {
                if (false == SingletonObject<ObjectPool>.Instance.ContainsPool(creatureData.Prefab))
                {
                    SingletonObject<ObjectPool>.Instance.CreatePool(creatureData.Prefab, 1);
                }

                yield return new WaitUntil(() => 1 <= SingletonObject<ObjectPool>.Instance.GetPoolCount(creatureData.Prefab));
            }

            yield return null;
        }

        /// <summary>
        /// Spawns the league boss at marker 0, raised 0.75 and made immovable. A missing creature
        /// or an empty pool returns with only MonsterAllDied cleared.
        /// </summary>
        public void SummonLeagueBoss(int bossCreatureId)
        {
            _monsterAllDied = false;

            GameStruct.CreatureData creatureData = SingletonObject<DataGame>.Instance.CommonData.GetCreature(bossCreatureId);
            if (null == creatureData)
            {
                return;
            }

            GameObject obj = SingletonObject<ObjectPool>.Instance.GetObject(creatureData.Prefab, _battle.transform, true);
            if (null == obj)
            {
                return;
            }

            obj.gameObject.tag = "Monster";

            FieldMonster monster = obj.GetComponent<FieldMonster>();
            monster.Init(GameStruct.CreatureType.MAX, bossCreatureId, _battle.StageNo, true);
            Vector3 p = _battle.monsterPartySpawnPosList[0].transform.localPosition;
            p.y += 0.75f;
            monster.ResetPos(p);
            monster.Immovable = true;
            monster.ShowLevel();

            _livingCreatures.Add(obj);
            _battle.AddBattleUnit("Monster", obj.GetComponent<BattleUnit>());
        }

        // Spawns every party wave up front as children of Earth, offset in Earth-local X
        // so wave 0 sits at the party origin and later waves follow at `spacing`,
        // then places the boss after the last wave.
        public void SummonLeagueAllGroups(float baseX, float spacing, int bossCreatureId, int monsterWaves)
        {
            // A wave's origin is baseX + w * spacing; subtracting the x of marker 0 turns each
            // marker into an offset from it. With baseX 10, spacing 4 and marker 0 at x 2, wave 0
            // puts marker 0 at 10 and wave 1 at 14, and three waves put the boss at 22.
            _monsterAllDied = false;

            int monsterPartyId = LeagueStage.GetMonsterPartyId(_battle.EnemyPartyId);
            GameStruct.MonsterPartyData monsterPartyData = SingletonObject<DataGame>.Instance.CommonData.GetMonsterParty(monsterPartyId);
            // Each wave is laid out relative to the party origin.
            float partyOriginX = _battle.monsterPartySpawnPosList[0].transform.localPosition.x;

            if (null != monsterPartyData)
            {
                // Every wave spawns the whole party list; creatures without data or a pool object
                // are skipped and the rest of the wave still spawns.
                for (int w = 0; w < monsterWaves; w++)
                {
                    float waveLocalX = baseX + w * spacing - partyOriginX;
                    for (int i = 0; i < monsterPartyData.MonsterList.Count; i++)
                    {
                        int creatureId = monsterPartyData.MonsterList[i];
                        GameStruct.CreatureData creatureData = SingletonObject<DataGame>.Instance.CommonData.GetCreature(creatureId);
                        if (null == creatureData)
                        {
                            continue;
                        }

                        GameObject obj = SingletonObject<ObjectPool>.Instance.GetObject(creatureData.Prefab, _battle.Earth.transform, true);
                        if (null == obj)
                        {
                            continue;
                        }

                        obj.gameObject.tag = "Monster";

                        FieldMonster monster = obj.GetComponent<FieldMonster>();
                        monster.Init(GameStruct.CreatureType.MAX, creatureId, _battle.StageNo);
                        // Keep the per-monster y/z staircase; shift x by the wave offset.
                        Vector3 p = _battle.monsterPartySpawnPosList[i].transform.localPosition;
                        p.x += waveLocalX;
                        resetPosOnLaneGround(monster, p);

                        _livingCreatures.Add(obj);
                        _battle.AddBattleUnit("Monster", obj.GetComponent<BattleUnit>());
                    }
                }
            }

            GameStruct.CreatureData bossData = SingletonObject<DataGame>.Instance.CommonData.GetCreature(bossCreatureId);
            if (null != bossData)
            {
                GameObject obj = SingletonObject<ObjectPool>.Instance.GetObject(bossData.Prefab, _battle.Earth.transform, true);
                if (null != obj)
                {
                    obj.gameObject.tag = "Monster";

                    FieldMonster monster = obj.GetComponent<FieldMonster>();
                    monster.Init(GameStruct.CreatureType.MAX, bossCreatureId, _battle.StageNo, true);
                    // The boss's y is the mean of the first PARTY_MAN_MAX markers, so that many
                    // markers must exist.
                    float avgY = 0f;
                    for (int i = 0; i < FieldMonster.PARTY_MAN_MAX; ++i)
                    {
                        avgY += _battle.monsterPartySpawnPosList[i].transform.localPosition.y;
                    }
                    avgY /= (float)FieldMonster.PARTY_MAN_MAX;

                    Vector3 pos = _battle.monsterPartySpawnPosList[0].transform.localPosition;
                    // Without party data no waves were placed, so the boss goes to baseX itself.
                    pos.x = baseX + ((monsterPartyData != null) ? monsterWaves : (0)) * spacing;
                    pos.y = avgY;
                    resetPosOnLaneGround(monster, pos);

                    _livingCreatures.Add(obj);
                    _battle.AddBattleUnit("Monster", obj.GetComponent<BattleUnit>());
                }
            }
        }

		/// <summary>
		/// Spawns one wave and commits its occupants together, or places the boss
		/// after the last wave. On failure the acquired objects are released before
		/// registration so the caller can retry.
		/// </summary>
		public LeagueGroupSpawnStatus SummonLeagueGroup(int groupIndex, float baseX, float spacing,
		                                                int bossCreatureId, int monsterWaves, out int spawned)
		{
			// spawned stays 0 on every failure path and takes the committed count only on Success.
			spawned = 0;
			_monsterAllDied = false;
			// Markers are checked first because both the wave and boss paths read markers up to
			// PARTY_MAN_MAX.
			if (_battle.monsterPartySpawnPosList == null || _battle.monsterPartySpawnPosList.Length < FieldMonster.PARTY_MAN_MAX)
			{
				LogLeagueGroupSpawnFailure(groupIndex, monsterWaves, "spawn-markers", FieldMonster.PARTY_MAN_MAX, 0, null, false);
				return LeagueGroupSpawnStatus.FatalConfiguration;
			}

			float partyOriginX = _battle.monsterPartySpawnPosList[0].transform.localPosition.x;
			// A groupIndex below monsterWaves is a wave; any other value, monsterWaves included,
			// spawns the boss.
			if (groupIndex < monsterWaves)
			{
				GameStruct.MonsterPartyData monsterPartyData = SingletonObject<DataGame>.Instance.CommonData
				    .GetMonsterParty(LeagueStage.GetMonsterPartyId(_battle.EnemyPartyId));
				if (null == monsterPartyData)
				{
					LogLeagueGroupSpawnFailure(groupIndex, monsterWaves, "monster-party", 1, 0, null, false);
					return LeagueGroupSpawnStatus.FatalConfiguration;
				}

				float waveLocalX = baseX + groupIndex * spacing - partyOriginX;
				int occupantCount = monsterPartyData.MonsterList.Count;
				// Each occupant needs its own marker, so an empty party or one larger than the
				// marker list is rejected before pooling.
				if (occupantCount <= 0 || occupantCount > _battle.monsterPartySpawnPosList.Length)
				{
					LogLeagueGroupSpawnFailure(groupIndex, monsterWaves, "party-size", occupantCount, 0, null, false);
					return LeagueGroupSpawnStatus.FatalConfiguration;
				}

				// The first pass only acquires objects. Nothing is tagged, initialised or
				// registered yet, so on failure ReleaseUncommittedLeagueObjects can hand them
				// back.
				List<GameObject> preparedObjects = new List<GameObject>(occupantCount);
				List<FieldMonster> preparedMonsters = new List<FieldMonster>(occupantCount);
				List<BattleUnit> preparedUnits = new List<BattleUnit>(occupantCount);
				for (int i = 0; i < occupantCount; ++i)
				{
					int creatureId = monsterPartyData.MonsterList[i];
					GameStruct.CreatureData creatureData = SingletonObject<DataGame>.Instance.CommonData.GetCreature(creatureId);
					if (null == creatureData)
					{
						// acquired is read before the release, so the log shows how many objects
						// this attempt held.
						int acquired = preparedObjects.Count;
						ReleaseUncommittedLeagueObjects(preparedObjects);
						LogLeagueGroupSpawnFailure(groupIndex, monsterWaves, "creature-data", occupantCount, acquired, creatureId.ToString(), false);
						return LeagueGroupSpawnStatus.FatalConfiguration;
					}

					GameObject obj = SingletonObject<ObjectPool>.Instance.GetObject(creatureData.Prefab, _battle.Earth.transform, true);
					if (null == obj)
					{
						int acquired = preparedObjects.Count;
						ReleaseUncommittedLeagueObjects(preparedObjects);
						// Only an empty pool is retryable; the prefab name goes into the log
						// detail.
						LogLeagueGroupSpawnFailure(groupIndex, monsterWaves, "pool-empty", occupantCount, acquired, creatureData.Prefab, true);
						return LeagueGroupSpawnStatus.RetryablePoolEmpty;
					}

					FieldMonster monster = obj.GetComponent<FieldMonster>();
					BattleUnit unit = obj.GetComponent<BattleUnit>();
					if (null == monster || null == unit)
					{
						// Added before releasing, so it goes back to the pool with the others.
						preparedObjects.Add(obj);
						int acquired = preparedObjects.Count;
						ReleaseUncommittedLeagueObjects(preparedObjects);
						LogLeagueGroupSpawnFailure(groupIndex, monsterWaves, "components", occupantCount, acquired, creatureData.Prefab, false);
						return LeagueGroupSpawnStatus.FatalConfiguration;
					}

					preparedObjects.Add(obj);
					preparedMonsters.Add(monster);
					preparedUnits.Add(unit);
				}

				// Second pass commits: tag, Init, grounding and registration for every occupant,
				// in party order.
				for (int i = 0; i < occupantCount; ++i)
				{
					int creatureId = monsterPartyData.MonsterList[i];
					GameObject obj = preparedObjects[i];
					obj.gameObject.tag = "Monster";

					FieldMonster monster = preparedMonsters[i];
					monster.Init(GameStruct.CreatureType.MAX, creatureId, _battle.StageNo);
					Vector3 spawnPos = _battle.monsterPartySpawnPosList[i].transform.localPosition;
					spawnPos.x += waveLocalX;
					resetPosOnLaneGround(monster, spawnPos);

					_livingCreatures.Add(obj);
					_battle.AddBattleUnit("Monster", preparedUnits[i]);
				}
				spawned = occupantCount;
				return LeagueGroupSpawnStatus.Success;
			}
			// Boss path: the same acquire-then-commit order with a single object.
			GameStruct.CreatureData bossData = SingletonObject<DataGame>.Instance.CommonData.GetCreature(bossCreatureId);
			if (null == bossData)
			{
				LogLeagueGroupSpawnFailure(groupIndex, monsterWaves, "boss-data", 1, 0, bossCreatureId.ToString(), false);
				return LeagueGroupSpawnStatus.FatalConfiguration;
			}
			GameObject bossObject = SingletonObject<ObjectPool>.Instance.GetObject(bossData.Prefab, _battle.Earth.transform, true);
			if (null == bossObject)
			{
				LogLeagueGroupSpawnFailure(groupIndex, monsterWaves, "pool-empty", 1, 0, bossData.Prefab, true);
				return LeagueGroupSpawnStatus.RetryablePoolEmpty;
			}

			FieldMonster bossMonster = bossObject.GetComponent<FieldMonster>();
			BattleUnit bossUnit = bossObject.GetComponent<BattleUnit>();
			if (null == bossMonster || null == bossUnit)
			{
				SingletonObject<ObjectPool>.Instance.ReleaseObject(bossObject);
				LogLeagueGroupSpawnFailure(groupIndex, monsterWaves, "components", 1, 1, bossData.Prefab, false);
				return LeagueGroupSpawnStatus.FatalConfiguration;
			}

			bossObject.gameObject.tag = "Monster";
			bossMonster.Init(GameStruct.CreatureType.MAX, bossCreatureId, _battle.StageNo, true);
			float avgY = 0f;
			for (int i = 0; i < FieldMonster.PARTY_MAN_MAX; ++i)
			{
				avgY += _battle.monsterPartySpawnPosList[i].transform.localPosition.y;
			}
			// Same mean-y placement as SummonLeagueAllGroups; the boss x equals the origin a wave
			// at index monsterWaves would have.
			avgY /= FieldMonster.PARTY_MAN_MAX;

			Vector3 bossPosition = _battle.monsterPartySpawnPosList[0].transform.localPosition;
			bossPosition.x = baseX + monsterWaves * spacing;
			bossPosition.y = avgY;
			resetPosOnLaneGround(bossMonster, bossPosition);
			_livingCreatures.Add(bossObject);
			_battle.AddBattleUnit("Monster", bossUnit);
			spawned = 1;
			return LeagueGroupSpawnStatus.Success;
		}

		/// <summary>
		/// Returns acquired but uncommitted objects to the pool in list order.
		/// </summary>
		private static void ReleaseUncommittedLeagueObjects(List<GameObject> objects)
		{
			for (int i = 0; i < objects.Count; ++i)
			{
				SingletonObject<ObjectPool>.Instance.ReleaseObject(objects[i]);
			}
		}

		/// <summary>
		/// Logs a group that was not committed, with stage, difficulty, group index and expected
		/// and acquired counts. Retryable failures are warnings, logged at most once per second of
		/// real time; fatal ones are always logged as errors and also restart that one-second
		/// window.
		/// </summary>
		private void LogLeagueGroupSpawnFailure(int groupIndex, int monsterWaves, string reason,
		                                        int expected, int acquired, string detail, bool retryable)
		{
			float now = Time.realtimeSinceStartup;
			if (retryable && now - _lastLeagueSpawnFailureLogAt < 1f)
			{
				return;
			}

			_lastLeagueSpawnFailureLogAt = now;
			string message = "[LeagueSpawn] group not committed stage=" + _battle.EnemyPartyId +
			                 " difficulty=" + _battle.CurrentDifficultyTier +
			                 " group=" + groupIndex + "/" + monsterWaves +
			                 " expected=" + expected +
			                 " acquired=" + acquired +
			                 " reason=" + reason +
			                 " retryable=" + retryable +
			                 (string.IsNullOrEmpty(detail) ? "" : " detail=" + detail);
			if (retryable)
			{
				Debug.LogWarning(message);
			}
			else
			{
				Debug.LogError(message);
			}
		}

        /// <summary>
        /// Spawns the dungeon boss for _stageNo at marker 0, raised 0.75 and immovable; missing
        /// data or an empty pool spawns nothing.
        /// </summary>
        public void SummonDungeonMonster()
        {
            GameStruct.DungeonData dungeonData = SingletonObject<DataGame>.Instance.CommonData.GetDungeonDataByBattleId(_stageNo);
            if (null == dungeonData)
            {
                return;
            }

            GameStruct.CreatureData bossData = SingletonObject<DataGame>.Instance.CommonData.GetCreature(dungeonData.BossId);
            if (null == bossData)
            {
                return;
            }

            GameObject obj = SingletonObject<ObjectPool>.Instance.GetObject(bossData.Prefab, _battle.transform, true);
            if (null != obj)
            {
                obj.gameObject.tag = "Monster";

                FieldMonster monster = obj.GetComponent<FieldMonster>();
                monster.Init(GameStruct.CreatureType.MAX, dungeonData.BossId, _battle.StageNo, true);
                Vector3 p = _battle.monsterPartySpawnPosList[0].transform.localPosition;
                p.y += 0.75f;
                monster.ResetPos(p);
                monster.Immovable = true;

                _livingCreatures.Add(obj);
                _battle.AddBattleUnit("Monster", obj.GetComponent<BattleUnit>());
            }
        }

        /// <summary>
        /// Like the dungeon path, but Init gets CreatureType.RAID and the boss stays on marker 0
        /// without the 0.75 lift.
        /// </summary>
        public void SummonRaidBoss()
        {
            GameStruct.RaidData raidData = SingletonObject<DataGame>.Instance.CommonData.GetRaidDataByBattleId(_stageNo);
            if (null == raidData)
            {
                return;
            }

            GameStruct.CreatureData bossData = SingletonObject<DataGame>.Instance.CommonData.GetCreature(raidData.BossId);
            if (null == bossData)
            {
                return;
            }

            GameObject obj = SingletonObject<ObjectPool>.Instance.GetObject(bossData.Prefab, _battle.transform, true);
            if (null != obj)
            {
                obj.gameObject.tag = "Monster";

                FieldMonster monster = obj.GetComponent<FieldMonster>();
                monster.Init(GameStruct.CreatureType.RAID, bossData.Id, _battle.StageNo, true);
                Vector3 p = _battle.monsterPartySpawnPosList[0].transform.localPosition;
                monster.ResetPos(p);
                monster.Immovable = true;

                _livingCreatures.Add(obj);
                _battle.AddBattleUnit("Monster", obj.GetComponent<BattleUnit>());
            }
        }

        private void SummonFieldBoss()
        {
        }

        /// <summary>
        /// Spawns spawnCount copies of the tower creature in a row under Earth, 0.9 apart in x from
        /// tower marker 0, each immovable with SetBlock(80). Stops at the first empty pool fetch.
        /// </summary>
        public void SummonTowerMonster(int spawnCount)
        {
            GameStruct.DimensionTowerData towerData = SingletonObject<DataGame>.Instance.CommonData.GetDimensionTowerData(_stageNo % 100);
            if (null == towerData)
            {
                return;
            }

            GameStruct.CreatureData bossData = SingletonObject<DataGame>.Instance.CommonData.GetCreature(towerData.CreatureId);
            if (null == bossData)
            {
                return;
            }

            Vector3 pos = _battle.monsterPartyTowerSpawnPosList[0].transform.localPosition;

            // Ground line is the bottom of the marker's sprite: marker y 1.0 with sprite height
            // 0.6 gives groundedY 0.7.
            float spriteHeight = _battle.monsterPartyTowerSpawnPosList[0].GetComponent<SpriteRenderer>().bounds.size.y;

            float groundedY = pos.y - spriteHeight * 0.5f;

            for (int i = 0; i < spawnCount; i++)
            {
                GameObject obj = SingletonObject<ObjectPool>.Instance.GetObject(bossData.Prefab, _battle.Earth.transform, true);
                if (null == obj)
                {
                    break;
                }

                // Local x and y are zeroed before Init and ResetPos, and z is kept.
                Vector3 eachObjectPos = obj.transform.localPosition;
                eachObjectPos.x = 0f;
                eachObjectPos.y = 0f;
                obj.transform.localPosition = eachObjectPos;

                obj.gameObject.tag = "Monster";

                FieldMonster monster = obj.GetComponent<FieldMonster>();
                monster.Init(GameStruct.CreatureType.MAX, bossData.Id, _battle.StageNo);
                // Placed at the marker first, so getCenterPos gives the box position that the
                // grounding check below corrects.
                monster.ResetPos(pos);

                // Bottom of the monster's box at the marker. If groundedY is 0.7 and this is 0.5,
                // the monster moves up 0.2.
                float curGroundedY = monster.getCenterPos().y - monster.Box2DSize.y * 0.5f;

                if (groundedY != curGroundedY)
                {
                    Vector3 p = pos;
                    p.y += groundedY - curGroundedY;
                    monster.ResetPos(p);
                }

                monster.SetBlock(80.0f, false, false);
                monster.Immovable = true;

                // The next copy goes 0.9 to the right; y and z stay the marker's.
                pos.x += 0.9f;

                _livingCreatures.Add(obj);
                _battle.AddBattleUnit("Monster", obj.GetComponent<BattleUnit>());
            }
        }

        /// <summary>
        /// Spawns up to spawnCount defensive monsters, stopping at 100 in total. Each one picks a
        /// tribe by a percentage roll, draws down that tribe's quota in
        /// _defensiveBattleMonsterList, and appears at a random marker shifted 2.5 in x.
        /// </summary>
        public void SummonDefensiveBattleMonster(int spawnCount)
        {
            GameStruct.DefensiveBattleData defensiveData = SingletonObject<DataGame>.Instance.CommonData.GetDefensiveBattle(_stageNo % 100);
            if (null == defensiveData)
            {
                return;
            }

            for (int i = 0; i < spawnCount; i++)
            {
                if (100 <= _monsterSpawnCount)
                {
                    break;
                }

                int tribeIndex = 0;
                // Cumulative roll: with percentages 50, 30 and 20, a roll of 65 skips tribe 0 (65
                // >= 50), drops to 15 and picks tribe 1. A roll at or past the sum keeps tribe 0.
                int rand = UnityEngine.Random.Range(0, 100);
                for (int j = 0; j < defensiveData.MonsterSpawnProbList.Count; j++)
                {
                    if (rand < defensiveData.MonsterSpawnProbList[j])
                    {
                        tribeIndex = j;
                        break;
                    }
                    rand -= defensiveData.MonsterSpawnProbList[j];
                }

                // If the rolled tribe's quota is spent, the first tribe with quota left is used
                // instead; if every quota is spent, the rolled tribe spawns with no decrement.
                if (0 < _defensiveBattleMonsterList[tribeIndex])
                {
                    _defensiveBattleMonsterList[tribeIndex]--;
                }
                else
                {
                    for (int j = 0; j < _defensiveBattleMonsterList.Count; j++)
                    {
                        if (0 < _defensiveBattleMonsterList[j])
                        {
                            _defensiveBattleMonsterList[j]--;
                            tribeIndex = j;
                            break;
                        }
                    }
                }

                GameStruct.CreatureData creatureData = SingletonObject<DataGame>.Instance.CommonData.GetCreature(defensiveData.MonsterIdList[tribeIndex]);
                if (null == creatureData)
                {
                    // Missing creature data ends the whole call, not only this spawn.
                    return;
                }

                GameObject obj = SingletonObject<ObjectPool>.Instance.GetObject(creatureData.Prefab, _battle.transform, true);
                if (null == obj)
                {
                    // An empty pool ends the loop; _monsterSpawnCount counts only placed monsters,
                    // so Update tries again on a later tick.
                    break;
                }

                Vector3 eachObjectPos = obj.transform.localPosition;
                eachObjectPos.x = 0f;
                eachObjectPos.y = 0f;
                obj.transform.localPosition = eachObjectPos;

                // Any marker may be chosen, repeats included, so monsters can share a spot.
                int posIndex = UnityEngine.Random.Range(0, _battle.monsterPartySpawnPosList.Length);
                Vector3 spawnPos = _battle.monsterPartySpawnPosList[posIndex].transform.localPosition;
                 spawnPos.x += 2.5f;

                obj.gameObject.tag = "Monster";

                FieldMonster monster = obj.GetComponent<FieldMonster>();
                monster.Init(GameStruct.CreatureType.MAX, creatureData.Id, _battle.StageNo);
                monster.ResetPos(spawnPos);

                _livingCreatures.Add(obj);
                _battle.AddBattleUnit("Monster", obj.GetComponent<BattleUnit>());
                _monsterSpawnCount++;
            }
        }

        public void SummonEventDungeonMonster()
        {
        }

        /// <summary>
        /// Same boss placement as the dungeon path, reading the devil ability data for _stageNo.
        /// </summary>
        public void SummonDevilMonster()
        {
            GameStruct.DevilAbilityData plunderData = SingletonObject<DataGame>.Instance.CommonData.GetDevilAbilitydDataByBattleId(_stageNo);
            if (null == plunderData)
            {
                return;
            }

            GameStruct.CreatureData bossData = SingletonObject<DataGame>.Instance.CommonData.GetCreature(plunderData.BossId);
            if (null == bossData)
            {
                return;
            }

            GameObject obj = SingletonObject<ObjectPool>.Instance.GetObject(bossData.Prefab, _battle.transform, true);
            if (null != obj)
            {
                obj.gameObject.tag = "Monster";

                FieldMonster monster = obj.GetComponent<FieldMonster>();
                monster.Init(GameStruct.CreatureType.MAX, plunderData.BossId, _battle.StageNo, true);
                Vector3 p = _battle.monsterPartySpawnPosList[0].transform.localPosition;
                p.y += 0.75f;
                monster.ResetPos(p);
                monster.Immovable = true;

                _livingCreatures.Add(obj);
                _battle.AddBattleUnit("Monster", obj.GetComponent<BattleUnit>());
            }
        }

        /// <summary>
        /// Spawns the first boss of the next promotion rank as an EnemyHero at marker 0, immovable;
        /// a rank id of 0 spawns nothing.
        /// </summary>
        public void SummonPromotionMonster()
        {
            int rankId = SingletonObject<Player>.Instance.GetNextPromotionId();
            if (0 == rankId)
            {
                return;
            }

            GameStruct.MilitaryRankData rankData = SingletonObject<DataGame>.Instance.CommonData.GetMilitaryRank(rankId);

            GameStruct.CreatureData bossData = SingletonObject<DataGame>.Instance.CommonData.GetCreature(rankData.BossList[0]);
            if (null == bossData)
            {
                return;
            }

            GameObject obj = SingletonObject<ObjectPool>.Instance.GetObject(bossData.Prefab, _battle.transform, true);
            if (null != obj)
            {
                obj.gameObject.tag = "Monster";

                EnemyHero monster = obj.GetComponent<EnemyHero>();
                monster.Init(GameStruct.CreatureType.MAX, rankData.BossList[0], _battle.StageNo, true);
                Vector3 p = _battle.monsterPartySpawnPosList[0].transform.localPosition;
                monster.ResetPos(p);
                monster.Immovable = true;

                _livingCreatures.Add(obj);
                _battle.AddBattleUnit("Monster", obj.GetComponent<BattleUnit>());
            }
        }

		/// <summary>
		/// Plunder boss for _stageNo % 100 at marker 0; unlike the dungeon and devil bosses it is
		/// neither raised nor made immovable.
		/// </summary>
		public void SummonDimensionPlunderMonster()
		{
			GameStruct.DimensionPlunderData plunderData = SingletonObject<DataGame>.Instance.CommonData.GetDimensionPlunderData(_stageNo % 100);
			if (null == plunderData)
			{
				return;
			}

			GameStruct.CreatureData bossData = SingletonObject<DataGame>.Instance.CommonData.GetCreature(plunderData.BossId);
			if (null == bossData)
			{
				return;
			}

			GameObject obj = SingletonObject<ObjectPool>.Instance.GetObject(bossData.Prefab, _battle.transform, true);
			if (null != obj)
			{
				obj.gameObject.tag = "Monster";

				FieldMonster monster = obj.GetComponent<FieldMonster>();
				monster.Init(GameStruct.CreatureType.MAX, plunderData.BossId, _battle.StageNo, true);
				Vector3 p = _battle.monsterPartySpawnPosList[0].transform.localPosition;
				monster.ResetPos(p);

				_livingCreatures.Add(obj);
				_battle.AddBattleUnit("Monster", obj.GetComponent<BattleUnit>());
			}
		}


		/// <summary>
		/// Activates the enemy hero for each class the opponent has equipped and places it at the
		/// marker with the same index. Classes with no equipped hero stay hidden and leave their
		/// markers empty.
		/// </summary>
		public void SummonDuelUser()
        {
            for (int i = 0; i < _enemyHeroList.Length; i++)
            {
                // formation = CreatureType (1=SWORDMAN..5=MAGE)
                GameStruct.CreatureType class_ = (GameStruct.CreatureType)(1 + i);
                HeroStatusProperty heroProperty = _battle.LeagueOpponentStorage.GetEquippedHero(class_);
                if (null != heroProperty)
                {
                    Character character = _enemyHeroList[i];
                    character.gameObject.SetActive(true);
                    character.gameObject.tag = "Monster";

                    // Point the enemy at the opponent's storage before Init.
                    character.SetStorage(_battle.LeagueOpponentStorage);
                    character.Init(_battle, class_, heroProperty.DataId, false);
                    character.ResetPos(_battle.monsterPartySpawnPosList[i].transform.localPosition);
                    character.UpdateLevel();

                    _livingCreatures.Add(character.gameObject);
                    _battle.AddBattleUnit("Monster", character);

                    character.InitialDirectionSetting();
                }
            }
        }

    }
}
