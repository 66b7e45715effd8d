/*
 * Shows the four skill slots of one action skill deck and lets the player put the selected skill
 * into an empty slot or clear a filled one. Show sets ownerType, which picks either the player's
 * current deck or a class deck through DeckIndexFor. changeSkill then calls ChangeSkillSlot or
 * ChangeClassSkillSlot to match. updateList redraws the slots from the deck and also runs on
 * SkillSlotChangedEvent and SpecialReleaseEvent, so edits and newly unlocked slots appear without
 * reopening the popup. Slots at or beyond GetActionSkillSlotCount are drawn locked and only show a
 * hint.
 */
using GameStruct;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    /// <summary>
    /// 스킬 장착 팝업 (장착 슬롯 리스트).
    /// </summary>
    public class EquipSkillPopup : PopupBase
    {
        class ItemWiget
        {
            public Image iconImg;
            public GameObject removeIcon;
            public GameObject lockImg;
            public TextMeshProUGUI levelLimit;
            public Button actionBtn;
        }

        public GameObject[] objList;
        /// <summary>
        /// Built in Awake, one entry per objList object in the same order. updateList reads indices
        /// 0 to 3, so at least four objects are needed.
        /// </summary>
        ItemWiget[] itemList;

        public Button btnExit;

        // 장착할 스킬 ID
        private int selectedSkillId = 0;

        // 이 팝업이 다루는 스킬 슬롯 덱의 주인 (기본값 PC = 플레이어 슬롯 덱)
        private CreatureType ownerType = CreatureType.PC;

        private void Awake()
        {
            Player.SkillSlotChangedEvent += updateList;
            Player.SpecialReleaseEvent += newSlotOpen;

            btnExit.onClick.AddListener(() => { Hide(); SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP"); });

            itemList = new ItemWiget[objList.Length];
            int index = 0;
            foreach (GameObject obj in objList)
            {
                itemList[index] = new ItemWiget();
                itemList[index].iconImg = obj.transform.Find("IconImg").gameObject.GetComponent<Image>();
                itemList[index].removeIcon = obj.transform.Find("RemoveFrame").gameObject;
                itemList[index].lockImg = obj.transform.Find("Locked").gameObject;
                itemList[index].levelLimit = obj.transform.Find("Locked/LevelLimit").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[index].actionBtn = obj.GetComponent<Button>();

                // The counter declared outside the loop is copied here, so each click handler
                // keeps its own slot index instead of the final counter value.
                int tempIndex = index;
                itemList[index].actionBtn.onClick.AddListener(() =>
                {
                    changeSkill(tempIndex);
                });
                index++;
            }
        }

        private void OnDestroy()
        {
            Player.SkillSlotChangedEvent -= updateList;
            Player.SpecialReleaseEvent -= newSlotOpen;
        }

        /// <summary>
        /// 플레이어(PC) 슬롯 덱으로 팝업을 연다.
        /// </summary>
        public void Show(int skillId)
        {
            Show(CreatureType.PC, skillId);
        }

        /// <summary>
        /// 슬롯 덱의 주인을 지정해 팝업을 연다.
        /// type=PC → 플레이어 슬롯 덱. 그 외 직업 → 그 클래스의 슬롯 덱.
        /// </summary>
        public void Show(CreatureType type, int skillId)
        {
            ownerType = type;
            selectedSkillId = skillId;

            // Activates the popup directly before the redraw, so updateList runs with the new
            // owner and skill.
            if (!gameObject.activeSelf) gameObject.SetActive(true);

            updateList();
        }

        // ownerType 기준 스킬 데이터, 없으면 PC 스킬 데이터로 대체
        private SkillData ResolveSkill(int skillGroupId)
        {
            CommonData cd = SingletonObject<DataGame>.Instance.CommonData;
            SkillData skillData = cd.GetSkillData(ownerType, skillGroupId);
            if (skillData != null)
                return skillData;
            // Falls back to the PC entry for the same group id when the owner type has none, and
            // can still return null.
            return cd.GetSkillData(CreatureType.PC, skillGroupId);
        }

        // 이 팝업이 다루는 슬롯 덱이 클래스 덱인지
        private bool IsClassOwner()
        {
            // Relies on enum order: every type from GUARDIAN to SHARPSHOOTER inclusive counts as a
            // class. PC and all other types use the player's deck.
            return ownerType >= CreatureType.GUARDIAN && ownerType <= CreatureType.SHARPSHOOTER;
        }

        // 클래스 덱이면 클래스 덱 인덱스, 아니면 플레이어 슬롯 덱 인덱스
        private int DeckIndexFor()
        {
            if (!IsClassOwner())
                return SingletonObject<Player>.Instance.Storage.UserProp.ActionSkillDeckIndex;
            return Player.ClassDeckIndex(ownerType);
        }

        private void changeSkill(int index)
        {
            // If the deck cannot be found, the click does nothing.
            ActionSkillDeckProperty deck = SingletonObject<Player>.Instance.Storage.GetActionSkillDeck(DeckIndexFor());
            if (deck == null)
                return;

            // 잠긴 슬롯은 안내만
            if (index >= SingletonObject<Player>.Instance.GetActionSkillSlotCount())
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_RUNE_SLOT_LOCKED_HINT"));
                return;
            }

            bool classOwner = IsClassOwner();
            // Clicking a filled slot clears it by writing 0 and leaves the popup open, so the slot
            // redraws through SkillSlotChangedEvent. An empty slot takes selectedSkillId.
            if (0 < deck.SkillIdList[index])
            {
                if (classOwner)
                    SingletonObject<Player>.Instance.ChangeClassSkillSlot(ownerType, 0, index);
                else
                    SingletonObject<Player>.Instance.ChangeSkillSlot(0, index);
            }
            else
            {
                if (classOwner)
                    SingletonObject<Player>.Instance.ChangeClassSkillSlot(ownerType, selectedSkillId, index);
                else
                    SingletonObject<Player>.Instance.ChangeSkillSlot(selectedSkillId, index);
                // Only equipping shows the notice and closes the popup.
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_EQUIP_SKILL"));
                Hide();
            }
        }

        private void newSlotOpen(string text, NotificationType type)
        {
            // The notification text and type are ignored, and any special release only triggers a
            // redraw.
            updateList();
        }

        void updateList()
        {
            Player player = SingletonObject<Player>.Instance;
            ActionSkillDeckProperty deck = player.Storage.GetActionSkillDeck(DeckIndexFor());
            if (deck == null)
                return;

            int unlockedSlots = player.GetActionSkillSlotCount();
            for (int i = 0; i < 4; i++)
            {
                // 잠긴 슬롯: 잠금 오버레이 + 잠금 텍스트
                bool locked = i >= unlockedSlots;
                itemList[i].lockImg.gameObject.SetActive(locked);
                itemList[i].levelLimit.text = locked ? SingletonObject<DataText>.Instance.GetText("TEXT_RUNE_SLOT_LOCKED") : "";

                if (locked)
                {
                    itemList[i].iconImg.gameObject.SetActive(false);
                    itemList[i].removeIcon.SetActive(false);
                    continue;
                }

                short skillGroupId = deck.SkillIdList[i];
                // A group id of 0 means an empty slot, so no icon and no remove frame are shown.
                if (skillGroupId == 0)
                {
                    itemList[i].iconImg.gameObject.SetActive(false);
                    itemList[i].removeIcon.SetActive(false);
                }
                else
                {
                    itemList[i].iconImg.gameObject.SetActive(true);
                    SkillData skillData = ResolveSkill(skillGroupId);
                    // A skill id with no data in either table is drawn like an empty slot.
                    if (skillData == null)
                    {
                        itemList[i].iconImg.gameObject.SetActive(false);
                        itemList[i].removeIcon.SetActive(false);
                        continue;
                    }
                    itemList[i].iconImg.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_SkillIcon", skillData.IconImg);
                    itemList[i].removeIcon.SetActive(true);
                }
            }
        }
    }
}
