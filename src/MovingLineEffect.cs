/*
 * Spawns horizontal speed-line images on the canvas named Canvas Nearest while Scrolling is set,
 * sweeps each one left, then destroys it. Update spawns one or two lines every 0.25 seconds, each
 * after its own random delay. effectList tracks live lines so HideEffect can clear them all at
 * once.
 */
namespace TordeTec {
using UnityEngine;
using DG.Tweening;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;


public class MovingLineEffect : MonoBehaviour
{
    #region Member-Variable
    protected Canvas effectParent = null;

    private const float CREATION_TIME = 0.25f;
    private float creationInterval;

    private bool scrolling;

    private List<GameObject> effectList = null;
    #endregion

    public bool Scrolling
    {
        set
        {
            scrolling = value;
        }
    }

    #region Unity-Callback
    private void Start()
    {
        effectParent = GameObject.Find("Canvas Nearest").GetComponent<Canvas>();

        effectList = new List<GameObject>();

        creationInterval = 0f;
        scrolling = false;
    }

    private void Update()
    {
        if (true == scrolling)
        {
            // Adding the period back instead of resetting the timer keeps any overshoot, so spawn
            // batches hold a 0.25-second rhythm despite uneven frames. The first batch comes on
            // the first scrolling frame because Start zeroes the timer.
            creationInterval -= Time.deltaTime;
            if (0f >= creationInterval)
            {
                creationInterval += CREATION_TIME;

                // The integer upper bound is exclusive, so this is 1 or 2.
                int createCount = Random.Range(1, 3);
                for (int i = 0; i < createCount; i++)
                {
                    StartCoroutine(createEffect(Random.Range(0f, CREATION_TIME)));
                }
            }
        }
    }
    #endregion

    #region Public-Function
    public void HideEffect()
    {
        scrolling = false;
        foreach (GameObject G in effectList)
        {
            G.transform.GetComponent<Image>().DOFade(0f, 0f);
            Destroy(G, 0.1f);
        }
        effectList.Clear();
    }
    #endregion

    #region Private-Function
    private IEnumerator createEffect(float delay)
    {
        yield return new WaitForSeconds(delay);

        GameObject effectObj = SingletonObject<ResourceManager>.Instance.GetResource<GameObject>("WorldEffect/SpeedLine");
        GameObject instance = Instantiate(effectObj, new Vector3(400f, Random.Range(150, 550), 0f), effectObj.transform.rotation);
        // With worldPositionStays false, the spawn coordinates act as local canvas coordinates: x
        // 400 and y from 150 to 549.
        instance.transform.SetParent(effectParent.transform, false);

        instance.transform.GetComponent<RectTransform>().sizeDelta = new Vector2(Random.Range(400, 600), Random.Range(4, 8));
        instance.transform.DOLocalMoveX(instance.transform.localPosition.x - 1200f, Random.Range(0.45f, 0.45f)).SetEase(Ease.Linear)
            .OnComplete(() =>
            {
                effectList.Remove(instance);
                if (instance != null)
                {
                    Destroy(instance);
                }
            });

        effectList.Add(instance);
    }
    #endregion
    }
}
