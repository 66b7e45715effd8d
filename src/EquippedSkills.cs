/*
 * Drives a row of skill slot buttons for the active action skill deck. Awake finds each slot's
 * child widgets, wires clicks to useSkill and the auto-mode toggles, and subscribes updateList to
 * deck, slot, special-release and battle-change events. updateList redraws the lock and icon of
 * each slot when something changes. Update runs every frame and shows cooldown masks, remaining
 * seconds and activation markers from the first battle player's skill state. useSkill reads back
 * what Update last drew to decide whether a tap may fire, so both paths share the itemList widgets
 * as state.
 */
using DG.Tweening;
using Spine.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using GameStruct;

namespace TordeTec
{
    public class EquippedSkills : MonoBehaviour {
        class ItemWiget
        {
            public Image iconImg;
            public Image mask;
            public TextMeshProUGUI remainedTime;
            public Image lockImg;
            public TextMeshProUGUI levelLimit;
            public GameObject activation;
            public Button actionBtn;
        }

        /// <summary>
        /// Slot roots set in the inspector, each needing a Button and the child paths looked up in
        /// Awake; updateList and Update index slots 0 to 3, so at least four entries are required.
        /// </summary>
        public GameObject[] objList;
        ItemWiget[] itemList = null;

        /// <summary>
        /// Only one of these is visible: autoSkillOn shows while auto mode is on and clicking it
        /// turns the mode off, and autoSkillOff does the reverse.
        /// </summary>
        public Button autoSkillOn;
        public Button autoSkillOff;
        
        // Use this for initialization
        private void Awake() {
            // OnDestroy removes each of these subscriptions, so the static events stop calling
            // into a destroyed component.
            Player.SkillDeckChangedEvent += this.updateList;
            Player.SkillSlotChangedEvent += this.updateList;
            Player.SpecialReleaseEvent += newSlotOpen;
            Battle.BattleChangedEvent += this.battleChanged;
            
            itemList = new ItemWiget[objList.Length];

            int i = 0;
            foreach (var obj in objList)
            {
                itemList[i] = new ItemWiget();
                itemList[i].iconImg = obj.transform.Find("IconImg").gameObject.GetComponent<Image>();
                itemList[i].mask = obj.transform.Find("Mask").gameObject.GetComponent<Image>();
                itemList[i].remainedTime = obj.transform.Find("Mask/Cooltime").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[i].lockImg = obj.transform.Find("Mask/Lock").gameObject.GetComponent<Image>();
                itemList[i].levelLimit = obj.transform.Find("Mask/LevelLimit").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[i].activation = obj.transform.Find("Activation").gameObject;

                itemList[i].actionBtn = obj.GetComponent<Button> ();
                // A per-iteration copy so each listener keeps its own slot index instead of the
                // counter's final value.
                int temp = i;
                itemList[i].actionBtn.onClick.AddListener(() => {
                    useSkill(temp);
                });

                ++i;
            }

            autoSkillOn.onClick.AddListener(() => {
                changeAutoMode(false);
                SoundManager.Instance.PlaySFX("SOUND_SFX_BUTTON");
            });

            autoSkillOff.onClick.AddListener(() => {
                changeAutoMode(true);
                SoundManager.Instance.PlaySFX("SOUND_SFX_BUTTON");
            });

            changeAutoMode(DataGame.Instance.clientStoredData.AutoSkill);

            updateList();
        }

        private void OnDestroy() {
            Player.SkillDeckChangedEvent -= this.updateList;
            Player.SkillSlotChangedEvent -= this.updateList;
            Player.SpecialReleaseEvent -= newSlotOpen;
            Battle.BattleChangedEvent -= this.battleChanged;
        }

        /// <summary>
        /// Fires the slot's skill for the first battle player only in battle, with a deck, a
        /// nonzero skill id, no activation marker and a fully empty cooldown mask. The last two
        /// checks read what Update drew, so a tap at fillAmount 0.4 is ignored silently.
        /// </summary>
        void useSkill(int index) {
            if (!Battle.Instance.InBattle)
            {
                Popup.Notification(DataText.Instance.GetText("TEXT_NOT_IN_COMBAT"));
                return;
            }

            PropertyStorage storage = Player.Instance.Storage;
            var deck = storage.GetActionSkillDeck(storage.UserProp.ActionSkillDeckIndex);

            if(deck == null)
            {
                return;
            }

            int skillID = deck.SkillIdList[index];

            if (skillID == 0)
            {
                return;
            }

            if (itemList[index].activation.activeSelf)
            {
                return;
            }

            if (0 < itemList[index].mask.fillAmount)
            {
                return;
            }

            Battle.Instance.battlePlayers[0].UseSkill(skillID);
        }

        /// <summary>
        /// Saves the mode on every toggle, then shows the button matching it.
        /// </summary>
        void changeAutoMode(bool autoMode) {
            DataGame.Instance.clientStoredData.AutoSkill = autoMode;
            DataGame.Instance.SaveClientStoredData();

            if (autoMode) {
                autoSkillOn.gameObject.SetActive(true);
                autoSkillOff.gameObject.SetActive(false);
            }
            else {
                autoSkillOn.gameObject.SetActive(false);
                autoSkillOff.gameObject.SetActive(true);
            }
        }

        void newSlotOpen(string text, NotificationType type) {
            updateList();
        }

        void battleChanged(BattleContentsType type) {
            updateList();
        }

        /// <summary>
        /// Redraws the four slots from the active deck and returns without drawing when it is null.
        /// Slots at or past the open count are locked: with 2 open slots, indexes 2 and 3 show the
        /// lock even if the deck lists skills there. Locked or empty slots hide the icon and clear
        /// the mask, timer and marker; filled open slots load their icon from the skill icon atlas
        /// and leave cooldown to Update.
        /// </summary>
        void updateList()
        {
            PropertyStorage storage = Player.Instance.Storage;

            var commonData = DataGame.Instance.CommonData;

            var deck = storage.GetActionSkillDeck(storage.UserProp.ActionSkillDeckIndex);

            if(deck == null)
            {
                return;
            }

            int openSlotCount = Player.Instance.GetActionSkillSlotCount();

            for (int i = 0; i < 4; ++i)
            {
                bool locked = i >= openSlotCount;
                itemList[i].lockImg.gameObject.SetActive(locked);

                itemList[i].levelLimit.text = "";

                int skillID = deck.SkillIdList[i];

                if (locked || skillID == 0)
                {
                    itemList[i].iconImg.gameObject.SetActive(false);
                    itemList[i].mask.fillAmount = 0;
                    itemList[i].remainedTime.text = "";
                    itemList[i].activation.SetActive(false);
                }
                else
                {
                    itemList[i].iconImg.gameObject.SetActive(true);
                    var skillData = commonData.GetSkillData(CreatureType.HERO, skillID);
                    itemList[i].iconImg.sprite = ResourceManager.Instance.GetSpriteFromAtlas(AddressableAssets.AtlasName.UI_SkillIcon.ToString(), skillData.IconImg);
                }
            }
        }

        /// <summary>
        /// For each nonzero skill the first battle player knows, an activated PASSIVE, AUTO or
        /// END_CONTENTS skill shows only the marker; every other skill, activated or not, falls
        /// through to the cooldown display.
        /// </summary>
        public void Update()
        {
            PropertyStorage storage = Player.Instance.Storage;

            var deck = storage.GetActionSkillDeck(storage.UserProp.ActionSkillDeckIndex);

            if (deck == null)
            {
                return;
            }

            for (int i = 0; i < 4; ++i)
            {
                short skillID = deck.SkillIdList[i];

                if(skillID == 0)
                {
                    continue;
                }

                SkillInfo skillInfo = Battle.Instance.battlePlayers[0].GetSkillInfo(skillID);

                if (null == skillInfo)
                {
                    continue;
                }

                float durationTime = skillInfo.skillData.Duration;
                float totalCooltime = skillInfo.skillData.Cooltime;

                if (skillInfo.activated)
                {
                    if (skillInfo.skillData.ActionType == SkillActionType.PASSIVE ||
                        skillInfo.skillData.ActionType == SkillActionType.AUTO ||
                        skillInfo.skillData.ActionType == SkillActionType.END_CONTENTS)
                    {
                        itemList[i].activation.SetActive(true);
                        itemList[i].mask.fillAmount = 0;
                        itemList[i].remainedTime.text = "";
                        continue;
                    }
                }

                itemList[i].activation.SetActive(false);

                // With Cooltime 10 and passedTime 7, remainTime is 3, the mask fills to 0.3 and
                // the label reads 3.0s; from passedTime 10 the mask is empty and useSkill accepts
                // taps.
                float remainTime = totalCooltime - skillInfo.passedTime;
                float fillAmount = 0;

                if (remainTime <= 0)
                {
                    remainTime = 0;
                }
                else
                {
                    fillAmount = remainTime / totalCooltime;
                }

                itemList[i].mask.fillAmount = fillAmount;

                // Under a tenth of a second the label is cleared while the mask may still show a
                // sliver.
                if (remainTime < 0.1f)
                {
                    itemList[i].remainedTime.text = "";
                }
                else
                {
                    itemList[i].remainedTime.text = string.Format("{0:0.0}s", remainTime);
                }
            }
        }
    }
}
