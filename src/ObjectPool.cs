/*
 * Keeps per-label queues of inactive Addressables instances so callers can take and return
 * GameObjects instead of instantiating and destroying them. CreatePool and CreatePoolFromReceipt
 * start coroutines that reserve a pending count under a lock and instantiate in batches of ten.
 * Each completion callback then tags the instance with ObjectPoolTag, counts it as live and
 * enqueues it. GetObject dequeues and reactivates an instance, and ReleaseObject deactivates it,
 * reparents it under the pool and enqueues it again, or releases it to Addressables when its pool
 * was deleted. Delayed releases wait in a list that Update checks every frame against Time.time
 * and the tag's Generation.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace TordeTec
{
    /// <summary>
    /// 게임 오브젝트의 효율적 생성, 소멸 관리를 지원하는 ObjectPool 매니저 클래스
    /// pool 컨테이너는 dictionary로 구성, 관련 이벤트는 ObjectPool 소속 GameObject로 구성되어있다
    /// </summary>
    public class ObjectPool : SingletonObject<ObjectPool>
    {
        /// <summary>
        /// Holds the last InstantiateAsync handle started for each label, so GetLoadingProgress
        /// reflects only the most recent instance requested, not the whole pool.
        /// </summary>
        private Dictionary<string, AsyncOperationHandle<GameObject>> _opHandles;
        /// <summary>
        /// Holds the idle instances for each label; ReleaseObject and OnLoadCompleted set IsInPool
        /// to true before enqueuing into these queues.
        /// </summary>
        private Dictionary<string, ConcurrentQueue<GameObject>> _poolData;
        /// <summary>
        /// Counts the instances that finished loading into each pool. OnLoadCompleted raises it and
        /// GetObject or ReleaseObject never lower it, so it is the pool's total of idle plus in-use
        /// objects.
        /// </summary>
        private Dictionary<string, int> _poolLiveCounts;
        /// <summary>
        /// Counts instances requested but not yet completed. ProcEnsurePoolCapacity adds to it
        /// before instantiating, and OnLoadCompleted subtracts one per finished handle, whether the
        /// load succeeded or failed.
        /// </summary>
        private Dictionary<string, int> _poolPendingCounts;
        /// <summary>
        /// Sets the upper bound on InstantiateAsync calls in flight at once inside ProcInstantiate.
        /// </summary>
        private const int INSTANTIATE_BATCH_SIZE = 10;
        /// <summary>
        /// Guards pool creation and the count dictionaries, which both coroutines and completion
        /// callbacks update.
        /// </summary>
        private object _poolLock = new object();

        private readonly List<ScheduledRelease> _scheduledReleases = new();

        /// <summary>
        /// Entry for a delayed release. Generation snapshots the tag at scheduling time, so a
        /// release scheduled before the object was recycled can be recognised as stale.
        /// </summary>
        private struct ScheduledRelease
        {
            public GameObject Object;
            public float DueTime;
            public uint Generation;
        }

        /// <summary>
        /// ResourceGroup에서 Receipt 그룹 읽어서 풀에 추가한다.
        /// 인트로씬에서 리소스를 로드하고 메인씬에서 오브젝트풀에 등록할 때 사용한다.
        /// </summary>
        /// <param name="resourceGroup"></param>
        /// <param name="success"></param>
        public void CreatePoolFromReceipt(ResourceGroup resourceGroup, Action success = null)
        {
            // A null or empty resource list starts no coroutine, so success is not invoked in that
            // case.
            if (resourceGroup.Resources != null && resourceGroup.Resources.Count > 0)
            {
                StartCoroutine(ProcCreatePoolFromReceipt(resourceGroup, success));
            }
        }

        /// <summary>
        /// prefabLabel이 key인 풀을 생성한다.
        /// 이미 있는 풀이면 capacity 기준으로 부족한 만큼만 추가 생성됨.
        /// </summary>
        /// <param name="prefabLabel">풀 생성 레이블</param>
        /// <param name="capacity">생성할 풀 사이즈</param>
        /// <param name="createCompleted">생성 완료 콜백</param>
        public void CreatePool(string prefabLabel, int capacity, Action createCompleted = null)
        {
            // This check happens at call time; ProcCreatePool checks again under the lock before
            // registering the label.
            if (_poolData.ContainsKey(prefabLabel))
            {
                StartCoroutine(ProcEnsurePoolCapacity(prefabLabel, capacity, createCompleted));
            }
            else
            {
                StartCoroutine(ProcCreatePool(prefabLabel, capacity, createCompleted));
            }
        }

        public float GetLoadingProgress(string label)
        {
            if (!_opHandles.ContainsKey(label))
                return 0;
            return _opHandles[label].PercentComplete;
        }

        /// <summary>
        /// 풀 객체 요청
        /// </summary>
        /// <param name="prefabLabel"></param>
        /// <param name="parent"></param>
        /// <param name="autoSetZeroScale"></param>
        /// <returns></returns>
        public GameObject GetObject(string prefabLabel, Transform parent = null, bool autoSetZeroScale = true)
        {
            if (_poolData.ContainsKey(prefabLabel))
            {
                ConcurrentQueue<GameObject> qPool = _poolData[prefabLabel];
                GameObject obj = null;
                // An empty queue leaves obj null and the method returns null; the pool does not
                // grow on demand.
                if (qPool.TryDequeue(out var result))
                {
                    obj = result;
                }

                if (null != obj)
                {
                    ObjectPoolTag tag = obj.GetComponent<ObjectPoolTag>();
                    if (tag != null)
                    {
                        tag.IsInPool = false;
                        // Bumping Generation invalidates any delayed release scheduled during the
                        // object's previous use, because Update compares this value before
                        // releasing.
                        tag.Generation++;
                    }
                    // With a null parent the object becomes a scene root, and its position is then
                    // reset to the world origin.
                    obj.transform.SetParent(parent);
                    obj.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);

                    if (autoSetZeroScale)
                    {
                        //scale이 0이 되는 특성을 붙잡고 있기 때문에 이를 방지하기 위해 수치를 조작
                        Vector3 scale = obj.transform.localScale;
                        // Zero axes become 1, negative x and y are made positive, and a negative z
                        // is kept; for example, (0, -2, -1) becomes (1, 2, -1).
                        if (scale.x == 0) scale.x = 1;
                        if (scale.y == 0) scale.y = 1;
                        if (scale.z == 0) scale.z = 1;
                        if (scale.x < 0) scale.x *= -1;
                        if (scale.y < 0) scale.y *= -1;
                        obj.transform.localScale = scale;
                    }
                    obj.SetActive(true);
                    // Only a ParticleSystem on the root object is looked up here; Play(true)
                    // restarts it together with its child systems.
                    if (obj.TryGetComponent(out ParticleSystem ps))
                    {
                        ps?.Play(true);
                    }
                    return obj;
                }
            }
            return null;
        }

        /// <summary>
        /// 게임오브젝트 회수, 파괴되지 않으므로 메모리관리에 유의필요
        /// </summary>
        /// <param name="obj"></param>
        public void ReleaseObject(GameObject obj)
        {
            if (null == obj)
                return;

            ObjectPoolTag objectInfo = obj.GetComponent<ObjectPoolTag>();
            // An object without ObjectPoolTag is left as it is: it is neither pooled nor released.
            if (objectInfo != null)
            {
                // Returning early for an already-pooled object keeps a double release from
                // enqueuing the same instance twice.
                if (objectInfo.IsInPool)
                    return;

                obj.SetActive(false);
                obj.transform.SetParent(transform);
                obj.transform.localPosition = Vector3.zero;
                objectInfo.IsInPool = true;

                // If DeletePool removed this label while the object was out, no queue exists to
                // return to, so the instance is handed back to Addressables instead.
                if (_poolData.TryGetValue(objectInfo.Label, out var qPool))
                {
                    qPool.Enqueue(obj);
                }
                else
                {
                    Addressables.ReleaseInstance(obj);
                }
            }
        }

        /// <summary>
        /// 게임오브젝트 회수, delay 후에 회수됨.
        /// 해당 오브젝트를 예약 목록에 보관하고 Update에서 체크한다.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="delay"></param>
        public void ReleaseObject(GameObject obj, float delay)
        {
            if (obj == null)
                return;

            // A zero or negative delay releases the object at once instead of scheduling it.
            if (delay <= 0f)
            {
                ReleaseObject(obj);
                return;
            }

            ObjectPoolTag tag = obj.GetComponent<ObjectPoolTag>();
            // Objects without a tag, or already pooled, are not scheduled.
            if (tag == null || tag.IsInPool)
                return;

            // For example, a delay of 2 at Time.time 10 gives DueTime 12, and Update releases the
            // object on the first frame where Time.time is at least 12.
            _scheduledReleases.Add(new ScheduledRelease
            {
                Object = obj,
                DueTime = Time.time + delay,
                Generation = tag.Generation,
            });
        }

        /// <summary>
        /// 예약된 릴리스가 도래하면 ReleaseObject 호출
        /// </summary>
        public void Update()
        {
            float time = Time.time;

            // The loop walks backwards so that RemoveAt does not shift entries not yet visited.
            for (int i = _scheduledReleases.Count - 1; i >= 0; i--)
            {
                var entry = _scheduledReleases[i];
                if (time < entry.DueTime)
                    continue;

                _scheduledReleases.RemoveAt(i);

                if (entry.Object == null)
                    continue;

                ObjectPoolTag tag = entry.Object.GetComponent<ObjectPoolTag>();
                // A changed Generation means the object was released and taken out again after
                // scheduling. For example, an entry made at generation 3 is dropped once reuse
                // raises it to 4, and the current user keeps the object.
                if (tag == null || tag.IsInPool || tag.Generation != entry.Generation)
                    continue;

                ReleaseObject(entry.Object);
            }
        }

        /// <summary>
        /// ObjectPool 내부에 존재하는 풀 컨테이너를 변수에서 삭제한다.
        /// 풀에 대기중인 오브젝트 전체를 Release한다.
        /// </summary>
        /// <param name="prefabLabel"></param>
        public void DeletePool(string prefabLabel)
        {
            // Only idle instances are released here. Instances still in use are released later by
            // ReleaseObject, when it finds no queue for their label.
            if (_poolData.ContainsKey(prefabLabel))
            {
                ConcurrentQueue<GameObject> qPool = _poolData[prefabLabel];
                while (qPool.TryDequeue(out var result))
                {
                    Addressables.ReleaseInstance(result);
                }

                // Removing the label also makes OnLoadCompleted release any instances that finish
                // loading afterwards.
                _poolData.Remove(prefabLabel);
                _poolLiveCounts.Remove(prefabLabel);
                _poolPendingCounts.Remove(prefabLabel);
                _opHandles.Remove(prefabLabel);
            }
        }

        public bool ContainsPool(string name)
        {
            return _poolData.ContainsKey(name);
        }

        /// <summary>
        /// pool 이름을 받아 풀 사이즈를 반환한다(컨테이너 사이즈, 대기 중인 프리팹 수량이라고 생각)
        /// pool 이름이 포함되어있지 않으면 0을 반환한다.
        /// </summary>
        /// <param name="name">풀 이름</param>
        /// <returns>풀 사이즈</returns>
        public int GetPoolCount(string name)
        {
            if (!_poolData.ContainsKey(name))
            {
                return 0;
            }
            // This counts only idle instances in the queue; GetPoolTotalCount gives idle plus
            // in-use.
            return _poolData[name].Count;
        }

        #region SingletonObject

        protected override void PreInit()
        {
        }

        #region Initialize & Release

        /// <summary>
        /// 오브젝트 풀을 최초 시작한다.
        /// </summary>
        protected override void Init()
        {
            // The collections are created only while they are null; an existing non-empty pool is
            // emptied through Release first.
            if (!IsInitialized)
            {
                if (_poolData != null && _poolData.Count > 0)
                {
                    Release();
                }
                if (_poolData == null)
                {
                    _poolData = new Dictionary<string, ConcurrentQueue<GameObject>>();
                    _poolLiveCounts = new Dictionary<string, int>();
                    _poolPendingCounts = new Dictionary<string, int>();
                    _opHandles = new Dictionary<string, AsyncOperationHandle<GameObject>>();

                    IsInitialized = true;
                }
            }
        }

        protected override void Release()
        {
            // Pending delayed releases are dropped before the queues are emptied, so Update will
            // not act on them afterwards.
            _scheduledReleases.Clear();

            foreach (var pool in _poolData)
            {
                // Only queued instances are released here; objects currently taken out of the pool
                // are not touched.
                while (pool.Value.TryDequeue(out var obj))
                {
                    Addressables.ReleaseInstance(obj);
                }
            }
            _poolData.Clear();
            _poolLiveCounts.Clear();
            _poolPendingCounts.Clear();
            _opHandles.Clear();
        }
        #endregion

        #endregion


        #region Load & Instantiate

        /// <summary>
        /// 풀의 수량만큼 어드레서블 프리팹을 인스턴스화하여 담아두는 풀 생성 함수
        /// </summary>
        /// <param name="prefabLabel"></param>
        /// <param name="capacity"></param>
        private IEnumerator ProcCreatePool(string prefabLabel, int capacity, Action createCompleted)
        {
            bool alreadyExists = false;
            // Registering the label with zero counts and a default handle before any yield lets a
            // second CreatePool for the same label see that the pool already exists.
            lock (_poolLock)
            {
                if (!_poolData.ContainsKey(prefabLabel))
                {
                    _poolData.Add(prefabLabel, new ConcurrentQueue<GameObject>());
                    _poolLiveCounts.Add(prefabLabel, 0);
                    _poolPendingCounts.Add(prefabLabel, 0);
                    _opHandles.Add(prefabLabel, default);
                }
                else
                {
                    alreadyExists = true;
                }
            }

            // When the label already exists, this coroutine ends without invoking createCompleted.
            if (alreadyExists)
                yield break;

            yield return StartCoroutine(ProcEnsurePoolCapacity(prefabLabel, capacity, createCompleted));
        }

        private IEnumerator ProcEnsurePoolCapacity(string prefabLabel, int capacity, Action createCompleted)
        {
            int createCount = 0;
            lock (_poolLock)
            {
                if (_poolData.ContainsKey(prefabLabel))
                {
                    _poolLiveCounts.TryGetValue(prefabLabel, out var liveCount);
                    _poolPendingCounts.TryGetValue(prefabLabel, out var pendingCount);
                    // Pending loads count toward capacity so overlapping calls do not over-create.
                    // For example, capacity 25 with 8 live and 5 pending creates 12, and the
                    // pending count becomes 17.
                    createCount = Mathf.Max(0, capacity - liveCount - pendingCount);
                    if (createCount > 0)
                        _poolPendingCounts[prefabLabel] = pendingCount + createCount;
                }
            }

            if (createCount > 0)
                yield return StartCoroutine(ProcInstantiate(prefabLabel, createCount));

            // This also waits for instances requested by other calls. The loop ends once the total
            // reaches capacity, no loads remain pending, or the pool is deleted; failed loads
            // lower pending without adding to the total.
            while (_poolData.ContainsKey(prefabLabel) &&
                   GetPoolTotalCount(prefabLabel) < capacity &&
                   GetPoolPendingCount(prefabLabel) > 0)
            {
                yield return null;
            }

            // The callback is invoked even when fewer than capacity instances loaded.
            createCompleted?.Invoke();
        }

        // 풀의 총 수량(대기중+사용중) 반환.
        public int GetPoolTotalCount(string prefabLabel)
        {
            if (_poolLiveCounts == null || !_poolLiveCounts.TryGetValue(prefabLabel, out var v)) return 0;
            return v;
        }

        private int GetPoolPendingCount(string prefabLabel)
        {
            if (_poolPendingCounts == null || !_poolPendingCounts.TryGetValue(prefabLabel, out var v)) return 0;
            return v;
        }

        private IEnumerator ProcInstantiate(string prefabLabel, int createCount)
        {
            var batch = new List<AsyncOperationHandle<GameObject>>(INSTANTIATE_BATCH_SIZE);
            int created = 0;

            while (created < createCount)
            {
                batch.Clear();
                // For example, a createCount of 12 gives a batch of 10 and then a batch of 2.
                int thisBatch = Mathf.Min(INSTANTIATE_BATCH_SIZE, createCount - created);

                for (int i = 0; i < thisBatch; i++)
                {
                    // Each instance is parented under the pool's transform in local space, so it
                    // does not appear as a scene root.
                    var handle = Addressables.InstantiateAsync(prefabLabel, transform, false, true);
                    handle.Completed += obj => OnLoadCompleted(prefabLabel, obj);
                    _opHandles[prefabLabel] = handle;
                    batch.Add(handle);
                }

                // 이 배치 전체가 다 끝날 때까지 대기
                foreach (var h in batch)
                {
                    // Waiting for every handle in a batch before starting the next keeps at most
                    // INSTANTIATE_BATCH_SIZE loads in flight.
                    if (!h.IsDone) yield return h;
                }

                created += INSTANTIATE_BATCH_SIZE;
            }
        }

        private void OnLoadCompleted(string label, AsyncOperationHandle<GameObject> obj)
        {
            lock (_poolLock)
            {
                // Pending is lowered first and for every outcome, so a failed load still lets
                // ProcEnsurePoolCapacity stop waiting.
                if (_poolPendingCounts.TryGetValue(label, out var p) && p > 0)
                    _poolPendingCounts[label] = p - 1;
            }

            if (obj.Status == AsyncOperationStatus.Succeeded)
            {
                GameObject result = obj.Result;
                if (result != null)
                {
                    if (!_poolData.ContainsKey(label))
                    {
                        // CreatePool 직후 DeletePool로 풀이 사라진 후 도착한 핸들 — 누수 방지로 해제
                        Addressables.ReleaseInstance(result);
                        return;
                    }

                    // The instance is deactivated and marked pooled before enqueuing, so GetObject
                    // receives it in the same state as a released object.
                    result.SetActive(false);
                    ObjectPoolTag tag = result.GetComponent<ObjectPoolTag>();
                    // Prefabs without ObjectPoolTag get one here, so every pooled instance carries
                    // its label for ReleaseObject.
                    if (tag == null) tag = result.AddComponent<ObjectPoolTag>();
                    tag.Label = label;
                    tag.IsInPool = true;
                    lock (_poolLock)
                    {
                        _poolLiveCounts.TryGetValue(label, out var l);
                        _poolLiveCounts[label] = l + 1;
                    }
                    _poolData[label].Enqueue(result);

                    ReadyParticleSystem(result);
                }
            }
        }

        #endregion


        #region 필수표준에용


        /// <summary>
        /// 리소스 그룹에서 오브젝트 풀 정보를 생성하는 함수
        /// </summary>
        /// <param name="resourceGroup"></param>
        /// <param name="success"></param>
        /// <returns></returns>
        private IEnumerator ProcCreatePoolFromReceipt(ResourceGroup resourceGroup, Action success)
        {
            // Pools are created one after another, each waiting for its capacity before the next
            // starts. Labels that already have a pool end at once without topping up.
            for (int i = 0; i < resourceGroup.Resources.Count; i++)
            {
                yield return StartCoroutine(ProcCreatePool(resourceGroup.Resources[i].Name, resourceGroup.Resources[i].Count, null));
            }

            success?.Invoke();
        }


        /// <summary>
        /// 파티클 시스템 움직이게 하는 함수
        /// </summary>
        /// <param name="gobj"></param>
        private void ReadyParticleSystem(GameObject gobj)
        {
            // The lookup includes inactive children, since the instance itself was just
            // deactivated.
            ParticleSystem[] parts = gobj.GetComponentsInChildren<ParticleSystem>(true);
            if (parts == null || parts.Length <= 0)
                return;

            Transform parent = gobj.transform.parent;
            // The instance is detached to the scene root while its systems are cycled, then
            // returned to its previous parent.
            gobj.transform.SetParent(null);
            foreach (ParticleSystem part in parts)
            {
                bool originActiveSelf = part.gameObject.activeSelf;
                // Each system's GameObject is activated for a Play followed by a Stop with
                // StopEmittingAndClear, which leaves no live particles, and its own active flag is
                // then restored.
                part.gameObject.SetActive(true);
                part.Play();
                part.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                part.gameObject.SetActive(originActiveSelf);
            }
            gobj.transform.SetParent(parent);
        }

        #endregion
    }



    /// <summary>
    /// Holds the per-instance bookkeeping the pool reads. The fields are NonSerialized, so values
    /// come only from OnLoadCompleted, GetObject and ReleaseObject at runtime.
    /// </summary>
    public class ObjectPoolTag : MonoBehaviour
    {
        [NonSerialized] public string Label = "";
        [NonSerialized] public bool IsInPool = false;
        [NonSerialized] public uint Generation = 0;  // GetObject 시 증가
    }
}
