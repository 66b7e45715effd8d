/*
 * On each left mouse press, spawns the next prefab from effects at the clicked world point,
 * cycling through the list in order and mirroring clones spawned on one side of the test below.
 */
using System.Collections.Generic;
using UnityEngine;
[System.Serializable]
public class EffectAnimation {
    public GameObject animationObject;
    public float delay;
}
[System.Serializable]
public class ClickController : MonoBehaviour
{
    public List<GameObject> effects = new List<GameObject>();
    public int index;
    void Update()
    {
        if (Input.GetMouseButtonDown(0))
        {
            Vector3 pos = Input.mousePosition;
            Vector3 wordPos = Camera.main.ScreenToWorldPoint(pos);
            // Z is zeroed so the clone sits on the z = 0 plane instead of the camera's depth.
            wordPos.z = 0;
            ShowTargetEffectObject(effects[index], wordPos);
           
            // Wraps back to 0 after the last entry; with three effects, index runs 0, 1, 2, 0.
            index++;
            if (index >= effects.Count)
            {
                index = 0;
            }
           
        }
    }

    public void ShowTargetEffectObject(GameObject gameObject, Vector3 targetPos)
    {
        // A null or destroyed prefab spawns nothing.
        if (gameObject)
        {
            GameObject ef = GameObject.Instantiate(gameObject, targetPos, Quaternion.identity);
            // Screen.width / 2 is integer division; with width 1080 and x = 2 the test gives 538
            // >= 0, so the clone is flipped on X.
            if (Screen.width / 2 - targetPos.x >= 0)
            {
                ef.transform.localScale = new Vector3(-1, 1, 1);
            }
        }
    }

}
