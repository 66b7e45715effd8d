using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

namespace TordeTec
{
    /// <summary>
    /// 씬 전환을 위한 기본적인 설정과 지원함수 정의 클래스.
    /// </summary>
    public class SceneUtil
    {
        public const string LoadingScene = "Loading";

        #region Property

        /// <summary>
        /// 이번에 읽은게 매칭정보를 받아오는 씬 전환
        /// </summary>
        public static bool IsMatching { get; private set; } = false;
        /// <summary>
        /// 현재 씬의 로드타입
        /// </summary>
        public static LoadSceneMode LoadMode { get; private set; } = LoadSceneMode.Single;
        /// <summary>
        /// 씬 이름
        /// </summary>
        public static string LoadSceneName { get; private set; } = "";

        // 씬 키에 대응되는 핸들을 보관.
        private static Dictionary<string, AsyncOperationHandle<SceneInstance>> sceneOpers = new Dictionary<string, AsyncOperationHandle<SceneInstance>>();

        #endregion



        /// <summary>
        /// 씬 오브젝트를 강제로 특정 씬으로 이동 
        /// </summary>
        /// <param name="gobj"></param>
        /// <param name="sceneName"></param>
        public static void SetForceGameObjectRootScene(GameObject gobj, string sceneName)
        {
            Scene scene = gobj.scene;
            Scene targetScene = SceneManager.GetSceneByName(sceneName);
            // No move when the object is already in the target scene.
            if (!scene.Equals(targetScene))
            {
                SceneManager.MoveGameObjectToScene(gobj, targetScene);
            }
        }

        #region LoadScene

        /// <summary>
        /// 씬이름 + 로딩씬 을 통해 로딩씬의 전환을 해서 해당 씬을 참조한다.
        /// 로딩씬의 목적 = 리소스, 데이터 로드 미리하기
        ///                네트워크 연결 해결하기
        ///                (기타 등등)
        /// </summary>
        /// <param name="loadName"></param>
        /// <param name="mode"></param>
        /// <param name="isMatching"></param>
        public static void Loading(string loadName, LoadSceneMode mode = LoadSceneMode.Single, bool isMatching = false)
        {
            LoadMode = mode;
            LoadSceneName = loadName;

            // Only the loading scene is loaded here, additively. The target name and mode are kept
            // in LoadSceneName and LoadMode.
            LoadScene(LoadingScene, LoadSceneMode.Additive, isMatching); // 로딩씬
        }
        /// <summary>
        /// 해당 씬을 Addressables를 통해 로드한다.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="mode"></param>
        public static void LoadScene(string name, LoadSceneMode mode = LoadSceneMode.Single, bool isMatching = false)
        {
            IsMatching = isMatching;

            if (!sceneOpers.ContainsKey(name))
            {
                sceneOpers.Add(name, new AsyncOperationHandle<SceneInstance>());
            }
            // Replaces any earlier handle under this name without unloading that scene.
            sceneOpers[name] = Addressables.LoadSceneAsync(name, mode);
        }

        public static void LoadSceneAsync(string name, LoadSceneMode mode = LoadSceneMode.Single)
        {
            // IsMatching is always reset here.
            IsMatching = false;

            if (!sceneOpers.ContainsKey(name))
            {
                sceneOpers.Add(name, new AsyncOperationHandle<SceneInstance>());
            }
            // activateOnLoad is false, so the scene loads but stays inactive until its
            // SceneInstance is activated.
            sceneOpers[name] = Addressables.LoadSceneAsync(name, mode, false);
        }

        public static void Matching(string sceneName, LoadSceneMode mode)
        {
            Loading(sceneName, mode, true);
        }

        #endregion

        #region Unload

        public static void UnLoadSceneAsync(string name, Action completed = null)
        {
            if (sceneOpers.ContainsKey(name))
            {
                // autoReleaseHandle is true, so the stored handle is released once the unload
                // completes.
                AsyncOperationHandle<SceneInstance> handle = Addressables.UnloadSceneAsync(sceneOpers[name], true);
                if (completed != null)
                {
                    handle.Completed += (AsyncOperationHandle<SceneInstance> obj) => 
                    {
                        completed?.Invoke();
                    };
                }
                // A default handle is invalid, so TryGetLoadSceneOperationHandle reports false
                // after an unload.
                sceneOpers[name] = new AsyncOperationHandle<SceneInstance>();
            }
        }



        #endregion

        #region Getter

        /// <summary>
        /// False for unknown names and for scenes unloaded through UnLoadSceneAsync.
        /// </summary>
        public static bool TryGetLoadSceneOperationHandle(string name, out AsyncOperationHandle<SceneInstance> handle)
        {
            handle = new AsyncOperationHandle<SceneInstance>();
            if (sceneOpers.ContainsKey(name))
            {
                if (sceneOpers[name].IsValid())
                {
                    handle = sceneOpers[name];
                    return true;
                }
            }
            return false;
        }

        #endregion
    }
}
