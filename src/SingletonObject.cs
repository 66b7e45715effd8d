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
			// Only the first instance becomes Instance; a later copy still runs PreInit and Init.
			if (Instance == null)
			{
				Instance = (object)this as TClass;
			}

			PreInit();
		}

		private void Start()
		{
			Init();
			DontDestroyOnLoad(gameObject);
			SingletonDestroyer.AddManager(gameObject);
		}

		private void OnDestroy()
		{
			Release();

			// A duplicate being destroyed leaves the registered Instance in place.
			if ((object)Instance == this)
			{
				Instance = null;
			}

			SingletonDestroyer.OnManagerDestroy();
		}
	}
}
