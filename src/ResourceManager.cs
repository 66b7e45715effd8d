/*
 * Loads Addressables assets by address, caches each finished asset by its name, and keeps
 * SpriteAtlas assets in a separate map for sprite lookups. LoadGroup resolves a label to resource
 * locations, keeps those whose type is exactly TObject, and passes them to LoadAssets. LoadAssets
 * starts one load per uncached name and counts it against the label. Each completion stores the
 * asset under a lock and marks one load done, which GetLoadingProgress turns into a fraction.
 * Sprites pulled from atlases are cached per atlas and destroyed in Release before the cached
 * assets are released to Addressables.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.U2D;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace TordeTec
{
    /// <summary>
    /// 전체 프로그램 실행 중 리소스의 관리(로드, 릴리즈)를 담당하는 리소스 매니저 클래스
    /// </summary>
    public class ResourceManager : SingletonObject<ResourceManager>
    {
        // Per-label progress for load progress bar without colliding with the
        // AsyncOperationHandle dictionary (a single Addressables handle reports
        // PercentComplete=1 once any dependency finishes, falsely reading the
        // whole label as "100% done").
        private readonly Dictionary<string, int> _labelTotal = new Dictionary<string, int>();
        private readonly Dictionary<string, int> _labelDone = new Dictionary<string, int>();
        /// <summary>
        /// Holds loaded assets keyed by address name; GetResource, GetLoadedResourceKeys and
        /// Release read it.
        /// </summary>
        private Dictionary<string, UnityEngine.Object> _originResources;
        private Dictionary<string, SpriteAtlas> _spriteAtlases;
        /// <summary>
        /// Holds the sprites already extracted from each atlas, keyed by atlas name and then sprite
        /// name; Release destroys them.
        /// </summary>
        private Dictionary<string, Dictionary<string, Sprite>> _atlasSprites;
        /// <summary>
        /// Holds the last load handle started for each label, used only as the progress fallback.
        /// </summary>
        private Dictionary<string, AsyncOperationHandle<UnityEngine.Object>> _opHandles;
        private object _objectLock = new object();


        protected override void PreInit()
        {
        }

        /// <summary>
        /// Initialize ResourceManager
        /// </summary>
        protected override void Init()
        {
            if (!IsInitialized)
            {
                if (_originResources != null && _originResources.Count > 0)
                {
                    Release();
                }
                if (_originResources == null)
                {
                    _originResources = new Dictionary<string, Object>();
                    _spriteAtlases = new Dictionary<string, SpriteAtlas>();
                    _atlasSprites = new Dictionary<string, Dictionary<string, Sprite>>();
                    _opHandles = new Dictionary<string, AsyncOperationHandle<UnityEngine.Object>>();

                    IsInitialized = true;
                }
            }
        }
        #region Release

        protected override void Release()
        {
            // 먼저 분리된 Sprite 인스턴스를 Destroy
            if (_atlasSprites != null)
            {
                foreach (var spriteDict in _atlasSprites.Values)
                {
                    foreach (var sprite in spriteDict.Values)
                    {
                        if (sprite != null)
                        {
                            // The cached sprites come from SpriteAtlas.GetSprite, which returns
                            // copies, so they are destroyed here rather than released.
                            Destroy(sprite);
                        }
                    }
                }
                _atlasSprites.Clear();
            }

            foreach (var origin in _originResources)
            {
                if (origin.Value != null)
                    Addressables.Release(origin.Value);
            }
            _originResources.Clear();
            _spriteAtlases.Clear();
            _opHandles.Clear();
            _labelTotal.Clear();
            _labelDone.Clear();
        }

        #endregion

        #region Load

        /// <summary>
        /// groupLabel의 리소스 위치를 조회해서 TObject 타입의 리소스만 로드한다.
        /// </summary>
        /// <typeparam name="TObject"></typeparam>
        /// <param name="groupLabel"></param>
        public void LoadGroup<TObject>(string groupLabel) where TObject : UnityEngine.Object
        {
            Addressables.LoadResourceLocationsAsync(groupLabel).Completed += (handle) =>
            {
                try
                {
                    // On failure only an error is logged, no loads start, and the label's progress
                    // stays on its fallback.
                    if (handle.Status != AsyncOperationStatus.Succeeded || handle.Result == null)
                    {
                        Debug.LogError("load resource locations fail, " + groupLabel);
                        return;
                    }

                    var locations = handle.Result;
                    var resourceGroup = new ResourceGroup { Resources = new List<ResourceInfo>() };

                    foreach (var location in locations)
                    {
                        var info = new ResourceInfo
                        {
                            Source = ResourceSource.RESOURCE_MANAGER,
                            Name = location.PrimaryKey,
                            Count = 1
                        };

                        // This is an exact type match: a location whose type derives from TObject
                        // is not loaded.
                        if (location.ResourceType == typeof(TObject))
                        {
                            resourceGroup.Resources.Add(info);
                        }
                    }

                    // This runs before the finally block releases the locations handle, and the
                    // names are already copied into resourceGroup.
                    LoadAssets(resourceGroup, groupLabel);
                }
                finally
                {
                    Addressables.Release(handle);
                }
            };
        }

        /// <summary>
        /// 어드레서블리소스를 로드하는 함수
        /// </summary>
        /// <param name="resourceGroup"></param>
        public void LoadAssets(ResourceGroup resourceGroup, string label)
        {
            if (resourceGroup.Resources == null || resourceGroup.Resources.Count == 0)
                return;

            for (int i = 0; i < resourceGroup.Resources.Count; i++)
            {
                string name = resourceGroup.Resources[i].Name;
                // Only names already in the cache are skipped. A name still loading can be
                // requested again, and OnLoadCompleted then releases the duplicate.
                if (!_originResources.ContainsKey(resourceGroup.Resources[i].Name))
                {
                    AsyncOperationHandle<UnityEngine.Object> op;
                    lock (_objectLock)
                    {
                        op = Addressables.LoadAssetAsync<UnityEngine.Object>(name);
                        // Each new load replaces the label's fallback handle. The total is raised
                        // before Completed is attached, so a load that completes at once is
                        // already counted.
                        _opHandles[label] = op;
                        _labelTotal.TryGetValue(label, out var t);
                        _labelTotal[label] = t + 1;
                    }

                    op.Completed += (obj) =>
                    {
                        OnLoadCompleted(name, obj);
                        // The load is marked done whether it succeeded or failed, so a failed
                        // asset still advances the label's progress.
                        MarkLabelDone(label);
                    };
                }
            }
        }

        /// <summary>
        /// 리소스 로딩이 끝났다면, 로드된 리소스를 캐시에 등록하는 함수
        /// </summary>
        /// <typeparam name="TObject"></typeparam>
        /// <param name="name"></param>
        /// <param name="obj"></param>
        private void OnLoadCompleted<TObject>(string name, AsyncOperationHandle<TObject> obj) where TObject : UnityEngine.Object
        {
            if (obj.Status == AsyncOperationStatus.Succeeded)
            {
                UnityEngine.Object originAsset = obj.Result;
                lock (_objectLock)
                {
                    // A second load of the same name is released, and the first cached asset is
                    // kept.
                    if (_originResources.ContainsKey(name))
                    {
                        Addressables.Release(obj);
                        return;
                    }
                    _originResources.Add(name, originAsset);
                    if (originAsset is SpriteAtlas)
                    {
                        _spriteAtlases.Add(name, originAsset as SpriteAtlas);
                    }
                }
            }
        }

        #endregion

        #region Getter


        public TObject GetResource<TObject>(string label) where TObject : UnityEngine.Object
        {
            TObject resource = null;
            if (_originResources.ContainsKey(label))
            {
                // The explicit cast throws InvalidCastException when the cached asset is not a
                // TObject; a missing key returns null.
                resource = (TObject)_originResources[label];
            }
            return resource;
        }

        /// <summary>
        /// 현재 캐시에 로드된 리소스 키 중 prefix로 시작하는 키 목록.
        /// /EventImages/{evt}/ 같은 동적 경로 일괄 조회용.
        /// </summary>
        public List<string> GetLoadedResourceKeys(string prefix)
        {
            var result = new List<string>();
            if (_originResources == null) return result;
            foreach (var key in _originResources.Keys)
            {
                // Ordinal comparison makes prefix matching case-sensitive and independent of
                // culture.
                if (key.StartsWith(prefix, StringComparison.Ordinal))
                    result.Add(key);
            }
            return result;
        }

        /// <summary>
        /// 지정한 이름의 아틀라스에서 특정 스프라이트를 추출하는 함수
        /// </summary>
        /// <param name="altas"></param>
        /// <param name="label"></param>
        /// <returns></returns>
        public Sprite GetSpriteFromAtlas(string altas, string label)
        {
            // Returns null when the atlas has not been loaded through LoadAssets.
            if (!_spriteAtlases.TryGetValue(altas, out var atlasskv))
                return null;

            if (!_atlasSprites.TryGetValue(altas, out var sprites))
            {
                sprites = new Dictionary<string, Sprite>();
                _atlasSprites.Add(altas, sprites);
            }

            if (sprites.TryGetValue(label, out var sprite))
            {
                // Deeper check: Destroy()는 C# 래퍼만 invalidate → 래퍼 캐시 히트면 stale 반환.
                // null 비교로 detect해서 캐시에서 evict + 재추출.
                if (sprite != null)
                {
                    return sprite;
                }
                sprites.Remove(label);
            }

            sprite = atlasskv.GetSprite(label);
            // A sprite name missing from the atlas returns null and is not cached, so the lookup
            // repeats on each call.
            if (sprite != null)
            {
                sprites.Add(label, sprite);
            }
            return sprite;
        }

        private void MarkLabelDone(string label)
        {
            lock (_objectLock)
            {
                _labelDone.TryGetValue(label, out var d);
                _labelDone[label] = d + 1;
            }
        }

        public float GetLoadingProgress(string label)
        {
            lock (_objectLock)
            {
                // For example, 4 loads started for a label with 3 completed gives 0.75.
                if (_labelTotal.TryGetValue(label, out var total) && total > 0)
                {
                    _labelDone.TryGetValue(label, out var done);
                    return Mathf.Clamp01(done / (float)total);
                }
            }
            // fallback: legacy path
            if (!_opHandles.ContainsKey(label))
                return 0;
            return _opHandles[label].PercentComplete;
        }



        #endregion
    }
}
