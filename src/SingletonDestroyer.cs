/*
 * Tracks manager GameObjects registered through AddManager, destroys them on ClearManagers, and
 * counts destroy notifications so IsAllDestroyed can tell when every registered manager has
 * reported its destruction.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TordeTec
{
    /// <summary>
    /// 싱글턴 오브젝트 소멸시 이벤트/프로퍼티 자원 청소를 위한 클래스
    /// </summary>
    public class SingletonDestroyer
    {
        private static int objectCount = 0;

        private static int destroyedCount = 0;

        private static List<GameObject> dontDestroyOnLoadObjects = new List<GameObject>();

        public static void AddManager(GameObject mgr)
        {
            if (!dontDestroyOnLoadObjects.Contains(mgr))
            {
                dontDestroyOnLoadObjects.Add(mgr);
            }

            // Each registration resets the tally: objectCount becomes the list size and
            // destroyedCount returns to zero. For example, three managers need three
            // OnManagerDestroy calls before IsAllDestroyed is true.
            objectCount = dontDestroyOnLoadObjects.Count;
            destroyedCount = 0;
        }

        public static void ClearManagers()
        {
            for (int i = 0; i < dontDestroyOnLoadObjects.Count; i++)
            {
                if (dontDestroyOnLoadObjects[i] != null)
                {
                    GameObject.Destroy(dontDestroyOnLoadObjects[i]);
                }
            }
            // The counts are not reset here, so IsAllDestroyed still compares against the last
            // registration.
            dontDestroyOnLoadObjects.Clear();
        }

        /// <summary>
        /// Destroy 할 때 카운트 증가
        /// </summary>
        public static void OnManagerDestroy()
        {
            destroyedCount++;
        }

        /// <summary>
        /// 모든 매니저가 파괴되었는지 확인
        /// </summary>
        /// <returns></returns>
        public static bool IsAllDestroyed()
        {
            // This is exact equality, so OnManagerDestroy calls beyond objectCount make the result
            // false again.
            return objectCount == destroyedCount;
        }
    }
}
