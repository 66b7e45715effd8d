/*
 * Fills a reward table popup with one row per devil challenge reward tier, showing each tier's
 * damage threshold, reward icon and amount. Awake builds the rows once from a card already in the
 * scene. The rows are rewritten from the stored id each time the object is enabled, so SetData has
 * to be called before the popup is activated for a new id to show.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace TordeTec
{
    public class DevilChallengeReward : PopupBase
    {
        /// <summary>
        /// Cached references into one row card, found by child name, so a refresh only has to write
        /// text and sprites.
        /// </summary>
        private class ItemWiget
        {
            public GameObject obj;
            public Image rewardIcon;
            public TextMeshProUGUI damage;
            public TextMeshProUGUI reward;
        }

        public GameObject listObj;
        ItemWiget[] itemList;

        public TextMeshProUGUI title;
        public TextMeshProUGUI subTitle;

        public TextMeshProUGUI rewardDesc;

        public Button btnExit;
        int dataId;

        void Awake()
        {
            btnExit.onClick.AddListener(() =>
            {
                Hide(false);
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP");
            });

            var list = SingletonObject<DataGame>.Instance.CommonData.GetDevilChallengeRewards(1);
            // The row count is fixed here from the rewards of id 1. updateItemList later writes
            // any id's rewards into these rows in order, so it expects no more entries than this.
            itemList = new ItemWiget[list.Count];

            int i = 0;
            foreach (var data in list)
            {
                itemList[i] = new ItemWiget();
                // The first row reuses the card already in the scene. Every further row is a clone
                // moved under the same parent, with worldPositionStays false so it keeps its local
                // layout values.
                if (i == 0)
                    itemList[i].obj = listObj;
                else
                {
                    itemList[i].obj = Instantiate(listObj, this.transform);
                    itemList[i].obj.transform.SetParent(listObj.transform.parent, false);
                }

                var card = itemList[i].obj;
                itemList[i].rewardIcon = card.transform.Find("Item_Icon").gameObject.GetComponent<Image>();
                itemList[i].damage = card.transform.Find("Text_Damage").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[i].reward = card.transform.Find("Text_Reward").gameObject.GetComponent<TextMeshProUGUI>();
                ++i;
            }

            title.text = SingletonObject<DataText>.Instance.GetText("TEXT_DEVIL_CHALLENGE_REWARD");
            subTitle.text = SingletonObject<DataText>.Instance.GetText("TEXT_RAID_CHALLENGE_REWARD_SUB_TITLE");
            rewardDesc.text = SingletonObject<DataText>.Instance.GetText("TEXT_DEVIL_CHALLENGE_REWARD_DESC");
        }

        public void SetData(int dataId_)
        {
            dataId = dataId_;
        }

        public override void OnEnable()
        {
            if (null != SingletonObject<PopupManager>.Instance)
                SingletonObject<PopupManager>.Instance.AddPopup(this);

            if (itemList == null)
                return;
            updateItemList();
        }

        void updateItemList()
        {
            var list = SingletonObject<DataGame>.Instance.CommonData.GetDevilChallengeRewards(dataId);

            int i = 0;
            foreach (var data in list)
            {
                itemList[i].rewardIcon.sprite = SingletonObject<DataGame>.Instance.GetItemIconSprite(data.Reward.ItemType, data.Reward.DataId);
                itemList[i].damage.text = data.Damage.ToDamageString();
                itemList[i].reward.text = data.Reward.Value.ToMoneyString();
                ++i;
            }
        }
    }
}
