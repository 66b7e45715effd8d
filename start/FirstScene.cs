using TordeTec;
using UnityEngine;
using UnityEngine.UI;

namespace Start
{
    /// <summary>
    /// The objects of the game's first scene that its code needs: the managers InitScene's preload
    /// waits for, the other managers and named objects the boot path looks up, and InitScene.
    /// Engine scenes are not written; this creates the same objects in code.
    /// </summary>
    public static class FirstScene
    {
        public static void Create(bool offline)
        {
            if (offline)
                OnlineMode.Enabled = false;

            var tempCanvas = new GameObject("TempCanvas", typeof(RectTransform), typeof(Canvas));
            var loading = new GameObject("LoadingScreen", typeof(RectTransform), typeof(Canvas), typeof(Image));
            new GameObject("Image", typeof(RectTransform), typeof(Image)).transform.SetParent(loading.transform, false);
            new GameObject("PopupMask", typeof(RectTransform), typeof(Image)).transform.SetParent(loading.transform, false);
            loading.GetComponent<Canvas>().enabled = false;

            Manager<ResourceManager>();
            Manager<DataGame>().UseTestServer = true;
            Manager<SoundManager>();
            Manager<BinaryLog>();
            Manager<DataPlay>();
            Manager<ContentsNotification>();
            Manager<DataServer>();
            Manager<DataText>();
            Manager<Guild>();
            Manager<ObjectPool>();
            Manager<Player>();
            Manager<NetworkManager>().loadingScreen = loading.GetComponent<Canvas>();
            Manager<PopupManager>();
            Manager<ClientLogging>();
            Manager<BlockDetector>();
            Manager<ParticleEffectManager>();
            new GameObject("InitScene").AddComponent<InitScene>();
        }

        static T Manager<T>() where T : Component
        {
            return new GameObject(typeof(T).Name).AddComponent<T>();
        }
    }
}
