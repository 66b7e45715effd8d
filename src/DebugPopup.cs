/*
 * Reveals a hidden debug popup after five presses of a button and appends text rows to a
 * scrollable list, keeping the view at the newest row.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class DebugPopup : MonoBehaviour
{
    public Button debugBtn;
    private int touchCount = 0;
    public GameObject debugPopup;
    public ScrollRect debug_scrollRect;
    public GameObject debug_scrollObj;
    public GameObject debug_listObj;
    void Awake(){
        debugBtn.onClick.AddListener(() => {
          touchCount++;
          // Equality check, so only the fifth press opens the popup.
          if(touchCount == 5){
            debugPopup.SetActive(true);
          }
        });
        touchCount = 0;
    }

    public void AddDebugInfo(string str) {
        var item = Instantiate(debug_listObj, transform);
        // False keeps the row's local layout values instead of its world position.
        item.transform.SetParent(debug_scrollObj.transform, false);
        item.transform.Find("Text").gameObject.GetComponent<TextMeshProUGUI>().text = str;
        // 0 is the bottom, where the newest row sits.
        debug_scrollRect.verticalNormalizedPosition = 0f;
    }
}
