/*
 * Hands out particle effect objects from ObjectPool under a given parent and records them in
 * usedEffects, so Release can return every effect still out when the manager is reset.
 * DeleteEffect drops an object from that list and returns it to the pool, and the delayed form
 * waits in a coroutine on this manager before doing the same.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    /// <summary>
    /// 파티클 이펙트 매니저 클래스
    /// </summary>
    public class ParticleEffectManager : SingletonObject<ParticleEffectManager>
    {
        /// <summary>
        /// Holds effects taken from the pool and not yet deleted; a null result from GetObject is
        /// never added.
        /// </summary>
        private List<GameObject> usedEffects;

        private string effectName;



        /// <summary>
        /// 파티클 이펙트를 parent 하위에 오브젝트 풀에서 꺼내 생성하는 함수
        /// </summary>
        /// <param name="effect"></param>
        /// <param name="parent"></param>
        /// <returns></returns>
        public GameObject CreateEffect(string effect, Transform parent)
        {
            effectName = effect;
            GameObject returns = ObjectPool.Instance.GetObject(effect, parent);
            if (returns != null)
            {
                
                    usedEffects.Add(returns);
                
            }
            return returns;
        }

        public void DeleteEffect(GameObject effect)
        {
            // Objects not in the list are still passed to ObjectPool.ReleaseObject.
            if (usedEffects.Contains(effect))
            {
                usedEffects.Remove(effect);
            }
            ObjectPool.Instance.ReleaseObject(effect);
        }
        public void DeleteEffect(GameObject effect, float delay)
        {
            // The wait runs in a coroutine on this manager and does not use ObjectPool's delayed
            // release list or its Generation check.
            StartCoroutine(ProcDeleteEffect(effect, delay));
        }


        #region SingletonObject

        protected override void Init()
        {
            if (!IsInitialized)
            {
                if (usedEffects != null && usedEffects.Count > 0)
                {
                    Release();
                }
                // The list is created only while null; a non-empty list is emptied through Release
                // first.
                if (usedEffects == null)
                {
                    usedEffects = new List<GameObject>();
                    IsInitialized = true;
                }
            }
        }

        protected override void PreInit()
        {
        }

        protected override void Release()
        {
            if (usedEffects != null)
            {
                for (int i = 0; i < usedEffects.Count; i++)
                {
                    // When ObjectPool.Instance is null, tracked effects are skipped, and the list
                    // is still cleared afterwards.
                    if (usedEffects[i] != null && ObjectPool.Instance != null)
                        ObjectPool.Instance.ReleaseObject(usedEffects[i]);
                }
                usedEffects.Clear();
            }
        }

        #endregion


        IEnumerator ProcDeleteEffect(GameObject effect, float delay)
        {
            yield return new WaitForSeconds(delay);
            DeleteEffect(effect);
        }
    }
}
