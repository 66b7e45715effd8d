/*
 * Shows the results of a skill draw in a popup and lets the player draw again by hand or
 * automatically in a loop. SetData stores the drawn skills, shows the next draw's price and starts
 * the CreateItems coroutine, which places pooled item objects under itemList. The draw button
 * calls Draw, which checks the diamond balance, asks the player for a new draw at the shop id from
 * getShopId, and starts CreateItems again. With the toggle on, CreateItems calls Draw itself after
 * each round, while Hide stops every coroutine and returns the pooled objects.
 */
using GameStruct;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace TordeTec
{
    public class SkillDrawResult : PopupBase
    {
        public Button btnDraw;
        public Button btnExit;
        public Toggle toggleAutoDraw;
        public TextMeshProUGUI textAutoDrawCount;
        public GameObject itemList;
        public TextMeshProUGUI remainedDiamond;
		/// <summary>
		/// Objects taken from the pool for the current round; the list is created in SetData, so
		/// SetData must run before DeleteChilds or Hide.
		/// </summary>
		List<GameObject> prefabList;
		List<SkillData> skills;
        DrawType drawType;
        int shopId;
        /// <summary>
        /// Rounds completed while auto draw is on; reset to zero whenever the toggle changes.
        /// </summary>
        int autoDrawCount;
        private void Awake()
        {
            btnDraw.onClick.AddListener(() =>
            {
                Draw();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_SUMMON");
            });
            btnExit.onClick.AddListener(() =>
            {
                Hide();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP");
            });

            toggleAutoDraw.onValueChanged.AddListener(AutoDraw);
            // Runs once with false so the counter text starts hidden and empty.
            AutoDraw(false);

            transform.Find("Popup/Popup/DrawRepeat/Text").GetComponent<TextMeshProUGUI>().text = SingletonObject<DataText>.Instance.GetText("TEXT_AUTO_DRAW");
            transform.Find("Popup/Popup/DiamondInfo/Text").GetComponent<TextMeshProUGUI>().text = SingletonObject<DataText>.Instance.GetText("TEXT_REMAINED_DIAMOND");
        }
        void DeleteChilds() {
            foreach (var obj in prefabList ) {
                SingletonObject<ObjectPool>.Instance.ReleaseObject(obj);
            }
            prefabList.Clear();
        }
        /// <summary>
        /// With force true the PopupManager is not told to remove the popup. StopAllCoroutines also
        /// ends an auto-draw loop, since each round is a coroutine on this object.
        /// </summary>
        override public void Hide (bool force = false) {
            if ( null != SingletonObject<PopupManager>.Instance && force == false ) {
				SingletonObject<PopupManager>.Instance.DelPopup();
			}
            StopAllCoroutines();
            DeleteChilds();
            skills.Clear();
            this.gameObject.SetActive(false);
        }
        public void SetData(List<SkillData> results, DrawType drawType_, int shopId_)
        {
            skills = results;
            drawType = drawType_;
            shopId = shopId_;
            prefabList = new List<GameObject>();
            toggleAutoDraw.isOn = false;
            // The price comes from the shop id of the next draw, which shifts with the player's
            // draw level.
            var cost = SingletonObject<DataGame>.Instance.CommonData.GetShopData(ShopType.Skill, getShopId()).PriceValue;
            var discount = 0d;
            if ( 0 < discount ) {
                cost = (int)(cost * (1 - discount));
            }
            btnDraw.transform.Find("Cost").gameObject.GetComponent<TextMeshProUGUI>().text = cost.ToMoneyString();
            this.gameObject.SetActive(true);
            StartCoroutine(CreateItems());
        }
        IEnumerator CreateItems(float delayedTime = 0.0f) {
            // The toggle is read once here to pace this round: when it is off, each item is
            // followed by a 0.01 s pause, and when it is on, all items appear at once. The draw
            // button stays disabled for the whole round.
            var autoDraw = toggleAutoDraw.isOn;
            btnDraw.interactable = false;
            yield return new WaitForSeconds(delayedTime);
            btnExit.interactable = false;
            DeleteChilds();
            foreach (var data in skills) {
				var obj = SingletonObject<DataGame>.Instance.CreateSkillItem(data, transform, itemList, true);

				if ( null == obj ) {
					continue;
				}
				prefabList.Add(obj);
                if ( false == autoDraw) {
                    yield return new WaitForSeconds(0.01f);
                }
			}
            // The toggle is read again here, so switching it on mid-round still chains a draw, but
            // a round is only counted when the toggle was on from its start. The next draw begins
            // after 0.55 s.
            if ( toggleAutoDraw.isOn ) {
                if ( autoDraw ) {
                    UpdateAutoDrawCount();
                }
                Draw(0.55f);
            }
            else  {
                btnDraw.interactable = true;
            }
			btnExit.interactable = true;
        }
        private int getShopId()
        {
            // Example: shopId 10 with a draw level of 2 gives shop id 12; typeId, passed to the
            // level lookup, is 300 plus the draw type's number.
            var detailId = shopId;
            var typeId = 300 + (int)drawType;
            var level = SingletonObject<Player>.Instance.GetEquipmentDrawLevel(drawType, typeId);
            return detailId + level;
        }
		private void Draw(float delayedTime = 0.0f)
		{
			var shopData = SingletonObject<DataGame>.Instance.CommonData.GetShopData(ShopType.Skill, getShopId());
            // Re-enabling the button here ends an auto-draw chain, because no new round is
            // started.
            if (SingletonObject<Player>.Instance.UserProperty.Diamond < shopData.PriceValue)
            { // 다이아몬드가 부족
                btnDraw.interactable = true;
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_NOT_ENOUGH_DIAMOND"));
                return;
            }
            skills.Clear();
            // skills now holds the list returned by DrawSkill, which the next CreateItems round
            // reads.
            skills = SingletonObject<Player>.Instance.DrawSkill(ShopType.Skill, getShopId());
            StartCoroutine(CreateItems(delayedTime));
        }
        void AutoDraw(bool bOn) {
            autoDrawCount = 0;
            textAutoDrawCount.text = "";
            textAutoDrawCount.gameObject.SetActive(bOn);
        }
        void UpdateAutoDrawCount() {
            autoDrawCount += 1;
            textAutoDrawCount.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_AUTO_DRAW_COUNT", autoDrawCount);
        }
        /// <summary>
        /// Starts at -1 so the label is written on the first frame unless the balance itself is -1;
        /// after that it is only rewritten when the balance changes.
        /// </summary>
        double  prevDia = -1;
        private void Update() {
            if ( prevDia != SingletonObject<Player>.Instance.UserProperty.Diamond ) {
                prevDia = SingletonObject<Player>.Instance.UserProperty.Diamond;
                remainedDiamond.text = SingletonObject<Player>.Instance.UserProperty.Diamond.ToMoneyString();
            }
        }
    }
}
