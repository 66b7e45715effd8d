// Stand-in for Unity's UnityEngine.Component, Behaviour and MonoBehaviour (not Unity's code).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        // The object AddComponent is building for, so a constructor body already sees its gameObject.
        [ThreadStatic] internal static GameObject s_Constructing;

        [NonSerialized] internal GameObject m_GameObject;

        public Component()
        {
            m_GameObject = s_Constructing;
        }

        public GameObject gameObject => m_GameObject;

        public Transform transform => (object)m_GameObject == null ? null : m_GameObject.m_Transform;

        public T GetComponent<T>()
        {
            return m_GameObject.GetComponent<T>();
        }

        public bool TryGetComponent<T>(out T component)
        {
            return m_GameObject.TryGetComponent(out component);
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return m_GameObject.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return m_GameObject.GetComponentsInChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            return m_GameObject.GetComponentInParent<T>(includeInactive);
        }
    }

    public class Behaviour : Component
    {
        [NonSerialized] internal bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value)
                {
                    return;
                }
                m_Enabled = value;
                EngineHost.EnabledChanged(this);
            }
        }

        public bool isActiveAndEnabled => m_Enabled && (object)m_GameObject != null && m_GameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        // Lifecycle state: Awake done, OnEnable delivered (and no OnDisable since), Start done.
        [NonSerialized] internal bool m_Awoken;
        [NonSerialized] internal bool m_Live;
        [NonSerialized] internal bool m_Started;
        [NonSerialized] internal List<Coroutine> m_Coroutines;
        [NonSerialized] internal MessageTable m_Messages;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // A null routine is logged and gives null in this stub, while Unity's StartCoroutine
            // throws a NullReferenceException.
            if (routine == null)
            {
                Debug.LogError("StartCoroutine: routine is null.");
                return null;
            }
            if (m_Destroyed || (object)m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return CoroutineScheduler.Start(this, routine);
        }

        public void StopCoroutine(IEnumerator routine)
        {
            if (routine == null || m_Coroutines == null)
            {
                return;
            }
            foreach (Coroutine c in m_Coroutines.ToArray())
            {
                if (c.m_Routine == routine)
                {
                    CoroutineScheduler.Kill(c);
                }
            }
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null || !ReferenceEquals(routine.m_Owner, this))
            {
                return;
            }
            CoroutineScheduler.Kill(routine);
        }

        public void StopAllCoroutines()
        {
            CoroutineScheduler.StopAll(this);
        }
    }
}
