/*
 * Lists the users on the client's stored block list and lets each one be unblocked. Awake builds a
 * fixed set of 30 hidden rows from the ChatBlockUserListItem resource under scrollContent. Each
 * enable and each unblock refills the rows from BlockUserList in list order, so after a refill row
 * i shows list entry i. The title shows the count against 30, the same limit the block action in
 * the chat report popup checks.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

using GameEnum;
namespace TordeTec
{
    public class ChatBlockUser : PopupBase
    {
        public class ItemWiget
        {
            public TextMeshProUGUI userName;
            public Button btnUnblock;
        }
        public GameObject scrollContent;
        private GameObject[] objList;
        private ItemWiget[] itemList;
        public TextMeshProUGUI title;
        public Button btnExit;

        private void Awake()
        {
            btnExit.onClick.AddListener(() =>
            {
                Hide();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP");
            });
            objList = new GameObject[30];
            itemList = new ItemWiget[30];

            for (int i = 0; i < 30; i++)
            {
                var ruleData = SingletonObject<ResourceManager>.Instance.GetResource<GameObject>("ChatBlockUserListItem");
                this.objList[i] = GameObject.Instantiate(ruleData, this.transform);
                this.objList[i].transform.SetParent(scrollContent.transform, false);
                this.itemList[i] = new ItemWiget();
                this.itemList[i].userName = this.objList[i].transform.Find("UserName").gameObject.GetComponent<TextMeshProUGUI>();
                this.itemList[i].btnUnblock = this.objList[i].transform.Find("Button_Unblock").gameObject.GetComponent<Button>();
                // A per-pass copy of i, so each row's handler removes its own position rather than
                // the loop's final value.
                int index = i;
                this.itemList[i].btnUnblock.onClick.AddListener(() =>
                {
                    unblock(index);
                    SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
                });
                this.objList[i].SetActive(false);
            }
        }

        /// <summary>
        /// The index is a row position. It matches a list position because updateList fills rows in
        /// list order. An index at or past the list's end is ignored.
        /// </summary>
        private void unblock(int index)
        {
            if (SingletonObject<DataGame>.Instance.clientStoredData.BlockUserList.Count <= index)
            {
                return;
            }
            SingletonObject<DataGame>.Instance.clientStoredData.BlockUserList.RemoveAt(index);
            updateList();
        }
        
        public override void OnEnable()
        {
            if (null != SingletonObject<PopupManager>.Instance)
            {
                SingletonObject<PopupManager>.Instance.AddPopup(this);
            }
            updateList();
        }

        private void updateList()
        {
            int index = 0;
            foreach (var userName in SingletonObject<DataGame>.Instance.clientStoredData.BlockUserList)
            {
                objList[index].SetActive(true);
                itemList[index].userName.text = userName;
                ++index;
            }
            // Rows past the list's length are hidden. Removing an entry therefore shifts later
            // names up one row and hides the last filled row.
            for (; index < 30; index++)
            {
                objList[index].SetActive(false);
            }

            title.text = $"{SingletonObject<DataText>.Instance.GetText("TEXT_BLOCK_LIST")} ({SingletonObject<DataGame>.Instance.clientStoredData.BlockUserList.Count}/{30})";

        }
    }
}
