/*
 * Keeps one live component per TClass: the first Awake claims the static Instance and runs
 * PreInit, and later copies destroy themselves. Only the claimed instance runs Init in Start,
 * survives scene loads and registers with SingletonDestroyer. On destruction it runs Release,
 * clears Instance and notifies SingletonDestroyer.
 */
using UnityEngine;

namespace TordeTec
{
	public abstract class SingletonObject<TClass> : MonoBehaviour where TClass : class, new()
	{
		public static TClass Instance { get; private set; }
		public bool IsInitialized { get; protected set; }

		protected abstract void PreInit();
		protected abstract void Init();
		protected abstract void Release();

		private void Awake()
		{
			// Only the first instance becomes Instance; a later copy destroys itself without initialising.
			if (Instance == null)
			{
				// If this component is not a TClass, the `as` cast gives null and Instance stays
				// null.
				Instance = (object)this as TClass;
			}
			else if ((object)Instance != this)
			{
				Destroy(gameObject);
				return;
			}

			PreInit();
		}

		private void Start()
		{
			if ((object)Instance != this)
			{
				return;
			}

			Init();
			DontDestroyOnLoad(gameObject);
			SingletonDestroyer.AddManager(gameObject);
		}

		private void OnDestroy()
		{
			if ((object)Instance != this)
			{
				return;
			}

			Release();
			Instance = null;

			SingletonDestroyer.OnManagerDestroy();
		}
	}
}
