/*
 * Runs the loading scene. It shows a random title image, starts loading the atlas, material and
 * effect groups and fills the object pool, then loads and activates the target scene. One progress
 * bar and one percentage label cover all three phases with fixed weights: 50% resources, 40% pool
 * and 10% scene. After activation it turns off the loading camera and unloads the "Loading" scene;
 * if no handle for the scene can be found, it logs an error and quits.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.SceneManagement;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;

namespace TordeTec
{
    public class CanvasLoading : MonoBehaviour
    {
        [SerializeField]
        Camera loadingSceneCam;

        [SerializeField]
        Sprite[] titleSprite;

        [SerializeField]
        Image title;

        [SerializeField]
        TextMeshProUGUI progText;

        [SerializeField]
        Image progBar;

        void Start()
        {
            Popup.SetCanvas();

            // The integer Random.Range excludes its upper bound, so every index from 0 to Length-1
            // can be picked.
            title.overrideSprite = titleSprite[UnityEngine.Random.Range(0, titleSprite.Length)];
            loadingSceneCam.gameObject.SetActive(true);
            GetComponent<Canvas>().enabled = true;
            SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_INTRO");

            StartCoroutine(ProcLoad());
        }

        IEnumerator ProcLoad()
        {
            // Must match the number of GetLoadingProgress calls below, because their sum is
            // divided by it to get an average.
            int groupCount = 3;
            SingletonObject<ResourceManager>.Instance.LoadGroup<UnityEngine.U2D.SpriteAtlas>("Atlas");
            SingletonObject<ResourceManager>.Instance.LoadGroup<Material>("Material");
            SingletonObject<ResourceManager>.Instance.LoadGroup<GameObject>("Effect");
            // The stored stage number is clamped to 1..40 before the stage BGM is prefetched; for
            // example 0 becomes 1 and 55 becomes 40.
            SingletonObject<SoundManager>.Instance.PrefetchStageBGM(Mathf.Clamp(SingletonObject<DataGame>.Instance.clientStoredData.ReservedIntValues[0], 1, 40));

            bool progMaxSet = false;
            float progress = 0f;
            float resourceProgress = 0f;

            // Each pass yields first, so the loads start before progress is read and the bar is
            // updated once per frame.
            while (resourceProgress < 1.0f)
            {
                yield return null;

                resourceProgress = 0f;
                resourceProgress += SingletonObject<ResourceManager>.Instance.GetLoadingProgress("Atlas");
                resourceProgress += SingletonObject<ResourceManager>.Instance.GetLoadingProgress("Material");
                resourceProgress += SingletonObject<ResourceManager>.Instance.GetLoadingProgress("Effect");
                // The average of the three groups; for example 1.0, 0.5 and 0.0 give 0.5. The
                // guard only skips dividing a zero sum.
                if (0f < resourceProgress)
                    resourceProgress /= groupCount;

                progress = resourceProgress * 0.5f;

                progBar.fillAmount = progress;
                // The format drops a trailing zero decimal, so 0.25 shows as "25%" and 0.725 shows
                // as "72.5%".
                progText.text = string.Format("{0:#0.#}%", progress * 100f);
            }

            float objectPoolProgress = 0f;
            // Starts only after every resource group reports complete, so the pool can rely on the
            // loaded atlases, materials and effects.
            SingletonObject<DataPlay>.Instance.CreateObjectPool();
            while (objectPoolProgress < 1.0f)
            {
                yield return null;

                objectPoolProgress = SingletonObject<DataPlay>.Instance.CreatePoolProgress;
                // Resource progress is 1 by this point, so the bar starts at 50%; a pool at 0.5
                // shows 0.5 + 0.2, which is "70%".
                progress = resourceProgress * 0.5f + objectPoolProgress * 0.4f;

                progBar.fillAmount = progress;
                progText.text = string.Format("{0:#0.#}%", progress * 100f);
            }

            SceneUtil.LoadSceneAsync(SceneUtil.LoadSceneName, SceneUtil.LoadMode);
            // A default handle that the TryGet call below overwrites.
            AsyncOperationHandle<SceneInstance> handle = new AsyncOperationHandle<SceneInstance>();

            if (SceneUtil.TryGetLoadSceneOperationHandle(SceneUtil.LoadSceneName, out handle))
            {
                progMaxSet = false;
                // Polls the scene handle until it reports done, adding its share of up to 10% to
                // the bar.
                while (!progMaxSet)
                {
                    yield return null;

                    progress = resourceProgress * 0.5f + objectPoolProgress * 0.4f + handle.PercentComplete * 0.1f;

                    progBar.fillAmount = progress;
                    progText.text = string.Format("{0:#0.#}%", progress * 100f);

                    progMaxSet = handle.IsDone;
                }

                // The loaded scene is activated only after loading is done; allowSceneActivation
                // is then true, because the loop above exits only when progMaxSet is true.
                AsyncOperation op = handle.Result.ActivateAsync();
                op.allowSceneActivation = progMaxSet;

                // Waits for activation, then one more frame before tearing down the loading camera
                // and scene.
                yield return op;
                yield return null;

                loadingSceneCam.gameObject.SetActive(false);
                SceneUtil.UnLoadSceneAsync("Loading");
            }
            else
            {
                Debug.LogError("invalid scene");
                Application.Quit();
            }
        }
    }
}
