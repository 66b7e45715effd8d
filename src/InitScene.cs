using DG.Tweening;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;
using TMPro;
using GameStruct;
using UnityEngine.UI;
using FreeNet;
using UnityEngine.Android;

namespace TordeTec
{
    public class InitScene : MonoBehaviour {
        Coroutine procPreload;

        void Awake()
        {
            System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        }

        void Start() {
            if (null == procPreload)
            {
                procPreload = StartCoroutine(ProcPreload());
            }

            Popup.SetCanvas();
        }

        IEnumerator ProcPreload()
        {
            yield return new WaitUntil(() => { return SingletonObject<ResourceManager>.Instance.IsInitialized; });
            yield return new WaitUntil(() => { return SingletonObject<DataGame>.Instance.IsInitialized; });
            yield return new WaitUntil(() => { return SingletonObject<SoundManager>.Instance.IsInitialized; });
            yield return new WaitUntil(() => { return SingletonObject<BinaryLog>.Instance.IsInitialized; });
            yield return new WaitUntil(() => { return SingletonObject<DataPlay>.Instance.IsInitialized; });
            yield return new WaitUntil(() => { return SingletonObject<ContentsNotification>.Instance.IsInitialized; });
            yield return new WaitUntil(() => { return SingletonObject<DataServer>.Instance.IsInitialized; });
            yield return new WaitUntil(() => { return SingletonObject<DataText>.Instance.IsInitialized; });
            yield return new WaitUntil(() => { return SingletonObject<Guild>.Instance.IsInitialized; });
            yield return new WaitUntil(() => { return SingletonObject<ObjectPool>.Instance.IsInitialized; });
            yield return new WaitUntil(() => { return SingletonObject<Player>.Instance.IsInitialized; });
            yield return new WaitUntil(() => { return SingletonObject<NetworkManager>.Instance.IsInitialized; });

            Debug.Log("init resourceManager");


            SingletonObject<ResourceManager>.Instance.LoadGroup<TextAsset>("Data");
            SingletonObject<ResourceManager>.Instance.LoadGroup<TMP_FontAsset>("Font");
            SingletonObject<ResourceManager>.Instance.LoadGroup<AudioClip>("SFX");
            SingletonObject<ResourceManager>.Instance.LoadGroup<GameObject>("UI");

            yield return new WaitUntil(() => { return 1.0f <= SingletonObject<ResourceManager>.Instance.GetLoadingProgress("Data") && 1.0f <= SingletonObject<ResourceManager>.Instance.GetLoadingProgress("SFX") && 1.0f <= SingletonObject<ResourceManager>.Instance.GetLoadingProgress("UI"); });

            // 로컬 데이터 무결성 지문. 데이터 로드 완료 후 1회 계산.
            ApiConfig.ComputeLocalDataFingerprint();

            SingletonObject<DataText>.Instance.PreTextLoad();
            yield return new WaitUntil(() => { return SingletonObject<DataText>.Instance.IsPreTextLoaded; });

            try
            {
                SingletonObject<DataGame>.Instance.Load();
            }
            catch (Exception e)
            {
                showErrorPopup(
                    SingletonObject<DataText>.Instance.GetText("UI_TEXT_LOCAL_DATA_SAVE_ERROR_TITLE"),
                    SingletonObject<DataText>.Instance.GetTextValue("UI_TEXT_LOCAL_DATA_SAVE_ERROR_DESC", e.Message));
                yield break;
            }

            Debug.Log("load predata Assets");

            if (false == SingletonObject<DataText>.Instance.IsTextLoaded)
            {
                SingletonObject<DataText>.Instance.TextLoad();
                yield return new WaitUntil(() => { return SingletonObject<DataText>.Instance.IsTextLoaded; });
            }
            
            Debug.Log("load Text Assets");

            Debug.Log("load GameData Assets");

            SingletonObject<ObjectPool>.Instance.CreatePool("Notify", 20, () => { });

            SingletonObject<DataPlay>.Instance.CheckLanguageSelection();
        }

        void showErrorPopup(string title, string desc)
        {
            Popup.ShowOKCancel(Popup.DefaultSize, 
                                title,
                                desc, 
                                TextAlignmentOptions.Center,
                                () => { Application.Quit(); }, null);
        }

        IEnumerator PermissionCheckCoroutine()
        {            
            yield return new WaitForEndOfFrame();

            int androidSdkVersion = 0;
#if UNITY_ANDROID && !UNITY_EDITOR
            androidSdkVersion = AndroidPermission.AndroidSdkVersion;
#endif
            Debug.Log("Android SDK Version: " + androidSdkVersion);

            PermissionCallbacks cb = new PermissionCallbacks();
            cb.PermissionGranted += (str) => actionIfPermissionGranted(str);
            cb.PermissionDenied += (str) => actionIfPermissionDenied(str);
            cb.PermissionDeniedAndDontAskAgain += (_) => OpenAppSetting();
            Permission.RequestUserPermission(Permission.ExternalStorageWrite, cb);
        }

        void actionIfPermissionGranted(string str)
        {            
            Debug.Log("actionIfPermissionDenied, " + str);
        }

        void actionIfPermissionDenied(string str)
        {            
            Debug.Log("actionIfPermissionDenied, " + str);
            Application.Quit();
        }

        void OpenAppSetting()
        {
            Debug.Log("actionIfPermissionDenied, OpenAppSetting");
        }
    }
}
