/*
 * Shows the heroes from a hero draw in a popup, one pooled item per hero, and lets the player draw
 * again at the current shop price, repeating on its own while the auto-draw toggle is on. SetData
 * must run first: it stores the results, creates the item list and starts CreateItems. Draw checks
 * diamonds, replaces the hero list with a new draw and restarts CreateItems. In auto mode
 * CreateItems calls Draw again, so the loop runs until the toggle is turned off or diamonds run
 * short. Hide stops the coroutines and returns the items to the pool.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.UI.Extensions;

namespace TordeTec
{
    public class HeroDrawResult : PopupBase
    {

        /// <summary>
        /// Starts at -1 so that Update writes the diamond text on its first frame.
        /// </summary>
        private double prevDia = -1;

        public Button btnDraw;
        public Button btnExit;
        public Toggle toggleAutoDraw;
        public TextMeshProUGUI textAutoDrawCount;
        public GameObject itemList;
        public TextMeshProUGUI remainedDiamond;

        /// <summary>
        /// Created in SetData, so DeleteChilds and Hide need SetData to have run first.
        /// </summary>
        private List<GameObject> prefabList;
        private List<GameStruct.CreatureData> heroes;
        private GameStruct.DrawType drawType;
        private int shopId;
        private int autoDrawCount;
        private void Awake()
        {
            btnDraw.onClick.AddListener(delegate {
                Draw();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_SUMMON");
            });
            btnExit.onClick.AddListener(delegate {
                this.Hide();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP");
            });
            toggleAutoDraw.onValueChanged.AddListener(AutoDraw);
            // Hides the auto-draw counter until the toggle is turned on.
            this.AutoDraw(false);
            transform.Find("Popup/Popup/DrawRepeat/Text").GetComponent<TextMeshProUGUI>().text = SingletonObject<DataText>.Instance.GetText("TEXT_AUTO_DRAW");
            transform.Find("Popup/Popup/DiamondInfo/Text").GetComponent<TextMeshProUGUI>().text = SingletonObject<DataText>.Instance.GetText("TEXT_REMAINED_DIAMOND");
        }
        private void DeleteChilds()
        {
            foreach (var item in prefabList) {
                SingletonObject<ObjectPool>.Instance.ReleaseObject(item);
            }
            prefabList.Clear();
        }
        public override void Hide(bool force = false)
        {
            if (null != SingletonObject<PopupManager>.Instance && false == force) {
                SingletonObject<PopupManager>.Instance.DelPopup();
            }
            this.StopAllCoroutines();
            this.DeleteChilds();
            // The list is the one passed to SetData or returned by DrawHero, so clearing it
            // empties that same list.
            this.heroes.Clear();
            this.gameObject.SetActive(false);
        }
        public void SetData(List<GameStruct.CreatureData> results, GameStruct.DrawType drawType_, int shopId_)
        {
            heroes = results;
            drawType = drawType_;
            shopId = shopId_;
            prefabList = new List<GameObject>();
            toggleAutoDraw.isOn = false;

            // The cost label uses the level-adjusted shop id, so the price shown is the one Draw
            // will check.
            var drawValue = SingletonObject<DataGame>.Instance.CommonData.GetShopData(GameStruct.ShopType.HERO_DRAW, getShopId()).PriceValue;
            double eventReduceValue = 0d;
            if (0.0f < eventReduceValue) {
                drawValue = (int)(drawValue * (1.0f - eventReduceValue));
            }
            btnDraw.transform.Find("Cost").gameObject.GetComponent<TextMeshProUGUI>().text = drawValue.ToMoneyString();

            this.gameObject.SetActive(true);
            StartCoroutine(CreateItems(0));
        }
        private IEnumerator CreateItems(float delayedTime)
        {
            // The toggle is read once here. If it is switched on partway through, this run still
            // spawns items with delays and skips the counter, but the check below still starts the
            // next draw.
            var autoDraw = toggleAutoDraw.isOn;
            btnDraw.interactable = false;
            yield return new WaitForSeconds(delayedTime);
            // The exit button is disabled only after the delay, so it stays usable during the
            // pause between auto draws.
            btnExit.interactable = false;

            DeleteChilds();
            foreach (var hero in heroes) {
                var prefab = SingletonObject<DataGame>.Instance.CreateHeroItem(hero, this.transform, itemList, true, true);
                if (null == prefab) {
                    continue;
                }
                prefabList.Add(prefab);
                if (false == autoDraw) {
                    // The short pause reveals items one by one. In auto mode every item appears at
                    // once.
                    yield return new WaitForSeconds(0.005f);
                }
            }
            if (toggleAutoDraw.isOn) {
                if (autoDraw) {
                    this.UpdateAutoDrawCount();
                }
                // Chains the next draw with a 0.35 second pause, which keeps the auto loop going.
                Draw(0.35f);
            } else {
                btnDraw.interactable = true;
            }
            btnExit.interactable = true;
        }
        private int getShopId()
        {
            var shopId = this.shopId;

            // The level is read for id 300 plus the draw type. For example, with shopId 100, type
            // value 2 and a level of 3 for id 302, the result is 103.
            var equipmentDrawShopId = 300 + (int)drawType;
            var tableLevel = SingletonObject<Player>.Instance.GetEquipmentDrawLevel(drawType, equipmentDrawShopId);
            shopId += tableLevel;
            return shopId;
        }
        private void Draw(float delayedTime = 0)
        {
            var shopData = SingletonObject<DataGame>.Instance.CommonData.GetShopData(GameStruct.ShopType.HERO_DRAW, this.getShopId());
            if (SingletonObject<Player>.Instance.UserProperty.Diamond < shopData.PriceValue) {
                // A draw that stops here has no CreateItems run to re-enable the button, so it is
                // re-enabled here. This also ends an auto-draw loop.
                btnDraw.interactable = true;
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_NOT_ENOUGH_DIAMOND"));
                return;
            }
            heroes.Clear();
            heroes = SingletonObject<Player>.Instance.DrawHero(GameStruct.ShopType.HERO_DRAW, this.getShopId());
            StartCoroutine(CreateItems(delayedTime));
        }
        private void AutoDraw(bool bOn)
        {
            // Every toggle change resets the count, so turning auto draw off and on again starts
            // from zero.
            this.autoDrawCount = 0;
            textAutoDrawCount.text = "";
            textAutoDrawCount.gameObject.SetActive(bOn);
        }
        private void UpdateAutoDrawCount()
        {
            this.autoDrawCount++;
            textAutoDrawCount.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_AUTO_DRAW_COUNT", this.autoDrawCount);
        }
        void Update()
        {
            // Compares against the cached value so the text is rebuilt only when the diamond total
            // changes.
            if (this.prevDia != SingletonObject<Player>.Instance.UserProperty.Diamond) {
                this.prevDia = SingletonObject<Player>.Instance.UserProperty.Diamond;
                remainedDiamond.text = SingletonObject<Player>.Instance.UserProperty.Diamond.ToMoneyString();
            }
        }
    }
}
