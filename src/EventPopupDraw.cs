/*
 * Shows the reward table of random reward group 5001, one row per entry, and performs a single
 * event draw. Awake uses the template row listObj for the first entry and clones it for each
 * further entry under the template's parent, then fills in icon, probability and minimum value.
 * The price comes from RANDOM_REWARD shop entry 1. getReward calls Player.EventDraw(1) and, when a
 * reward comes back, plays an effect on the row whose type, id and minimum value match it.
 */
using GameStruct;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace TordeTec
{
    /// <summary>
    /// 이벤트 랜덤 보상(뽑기) 창.
    /// </summary>
    public class EventPopupDraw : MonoBehaviour
    {
        class ItemWiget
        {
            public GameObject obj;
            public Image icon;
            public TextMeshProUGUI prob;
            public TextMeshProUGUI value;
        }

        public GameObject listObj;
        /// <summary>
        /// Indexed in the same order as the data list, which getReward relies on to find the row
        /// for a drawn reward.
        /// </summary>
        ItemWiget[] itemList;

        public Button btnDraw;
        public Image drawIcon;
        public TextMeshProUGUI drawPrice;

        private void Awake()
        {
            List<RandomRewardData> datas = SingletonObject<DataGame>.Instance.CommonData.GetRandomRewardDatas(5001);
            itemList = new ItemWiget[datas.Count];

            for (int index = 0; index < datas.Count; index++)
            {
                itemList[index] = new ItemWiget();
                if (index == 0)
                {
                    itemList[index].obj = listObj;
                }
                else
                {
                    GameObject child = Instantiate(listObj, this.transform) as GameObject;
                    itemList[index].obj = child;
                    // Reparenting with worldPositionStays false keeps the clone's local layout, so
                    // it sits beside the template in the same list.
                    child.transform.SetParent(listObj.transform.parent, false);
                }

                GameObject obj = itemList[index].obj;
                itemList[index].icon = obj.transform.Find("ItemIcon").gameObject.GetComponent<Image>();
                itemList[index].prob = obj.transform.Find("Text_Prob").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[index].value = obj.transform.Find("Text_Value").gameObject.GetComponent<TextMeshProUGUI>();
                RandomRewardData data = datas[index];
                // Prob is divided by 100 for display, e.g. 250 becomes 2.5, shown as "2.50%".
                double prob = data.Prob / 100d;
                itemList[index].icon.sprite = SingletonObject<DataGame>.Instance.GetItemIconSprite(data.RewardType, data.Id);
                itemList[index].prob.text = string.Format("{0:N2}%", prob);
                // Only the minimum value is shown, even for entries that have a range.
                itemList[index].value.text = data.ValueMin.ToMoneyString();
            }

            btnDraw.onClick.AddListener(() => { getReward(); SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON"); });

            ShopData shopData = SingletonObject<DataGame>.Instance.CommonData.GetShopData(ShopType.RANDOM_REWARD, 1);
            drawIcon.sprite = SingletonObject<DataGame>.Instance.GetItemIconSprite(shopData.PriceType, shopData.PriceDataId);
            drawPrice.text = shopData.PriceValue.ToMoneyString();
        }

        private void getReward()
        {
            RewardData rewardData = SingletonObject<Player>.Instance.EventDraw(1);
            if (rewardData != null)
            {
                List<RandomRewardData> datas = SingletonObject<DataGame>.Instance.CommonData.GetRandomRewardDatas(5001);
                if (datas != null)
                {
                    for (int index = 0; index < datas.Count; index++)
                    {
                        // A row matches only on type, id and ValueMin together, and the first
                        // match wins. A reward that matches no row plays no effect.
                        if (datas[index].RewardType == rewardData.ItemType
                            && datas[index].Id == rewardData.DataId
                            && datas[index].ValueMin == rewardData.Value)
                        {
                            SingletonObject<DataGame>.Instance.CreateEffectFromObjectPool(itemList[index].obj, "UIEffect/MagicEnchantYellow", 1.5f, Vector3.zero);
                            break;
                        }
                    }
                }
            }
        }
    }
}
