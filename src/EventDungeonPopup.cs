/*
 * Builds and runs the event dungeon entry popup. Awake looks up the dungeon chosen by a server
 * rule, fills the texts, price and reward slots once, and wires the enter and exit buttons. Entry
 * goes through enterDungeon, which only proceeds from normal hunting and asks the player object to
 * spend an entry. A challengeInProgress flag blocks repeat presses until the battle system reports
 * a return to normal hunting or Show resets it. Quota text is refreshed on entry, on Show and
 * whenever the player raises its quota-changed event, while Update polls the event item count
 * every frame.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using TMPro;
using DG.Tweening;
using UnityEngine.Rendering;
using GameStruct;

namespace TordeTec
{
    public class EventDungeonPopup : PopupBase
    {

        [SerializeField]
        public Image bossFrameImg;    
        [SerializeField]
        public TextMeshProUGUI bossName;
        [SerializeField]
        public TextMeshProUGUI eventDungeonText;
        [SerializeField]
        public TextMeshProUGUI eventDungeonDesc;
        [SerializeField]
        public TextMeshProUGUI howToProceedTitle;
        [SerializeField]
        public TextMeshProUGUI howToProceedDetail;
        [SerializeField]
        public TextMeshProUGUI rewardStageTitle;
        [SerializeField]
        public GameObject[] rewardItemFrames;
        [SerializeField]
        public Image[] rewardItemIcons;
        [SerializeField]
        public TextMeshProUGUI[] rewardItemValues;
        [SerializeField]
        public TextMeshProUGUI leftQuota;    
        [SerializeField]
        public TextMeshProUGUI priceText;        
        [SerializeField]
        public Image priceIcon;
        [SerializeField]
        public Button enterBtn;
        [SerializeField]
        public Button exitBtn;
        [SerializeField]
        public TextMeshProUGUI eventItemCount;
        [SerializeField]
        public Image           eventItemIcon;


        /// <summary>
        /// Data id of the price item; Update looks up a STONE item with this id. It stays 0 when no
        /// dungeon data is found in Awake.
        /// </summary>
        int eventItemId = 0;

        /// <summary>
        /// Set once an entry succeeds so a second tap cannot start another run; it is cleared by
        /// Awake, by Show and when battle returns to HUNTING_NORMAL.
        /// </summary>
        bool challengeInProgress = false;

        int eventDungeonId;

        void Awake()
        {
            // Both handlers are attached through the type names rather than an instance, so they
            // can fire while the popup is hidden.
            Player.EventDungeonQuotaChangedEvent    +=  new Player.EventDungeonQuotaChangedHandler(updateQuota);
            Battle.BattleChangedEvent               +=  new Battle.BattleChangedHandler(BattleChanged);

            enterBtn.onClick.AddListener(() => { SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON"); enterDungeon(); });
            exitBtn.onClick.AddListener(() => { SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP"); Hide(); });


            // The server rule value is cast to int and used as the key both for the dungeon data
            // below and for the entry request in enterDungeon.
            eventDungeonId = (int)SingletonObject<DataGame>.Instance.CommonData.GetRuleServer("EVENT_DUNGEON_ID");

            GameStruct.EventDungeonData eventDungeonData = SingletonObject<DataGame>.Instance.CommonData.GetEventDungeonData(eventDungeonId);
            // Without data the popup hides before any text, icon or reward slot is filled, leaving
            // them as set in the scene.
            if(eventDungeonData == null)
            {
                Hide();
                return;
            }

            eventItemIcon.sprite    = SingletonObject<DataGame>.Instance.GetItemIconSprite(eventDungeonData.PriceType, eventDungeonData.PriceDataId);
            eventItemId             = eventDungeonData.PriceDataId;

            bossName.text                   = SingletonObject<DataText>.Instance.GetText(eventDungeonData.NameAlias);
            bossFrameImg.sprite             = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_Dungeon", eventDungeonData.FrameImg);
            eventDungeonText.text           = SingletonObject<DataText>.Instance.GetText("TEXT_EVENT_DUNGEON");
            howToProceedTitle.text          = SingletonObject<DataText>.Instance.GetText("EVENT_DUNGEON_HOW_TO_PROCEED_TITLE");
            eventDungeonDesc.text           = SingletonObject<DataText>.Instance.GetText(eventDungeonData.DescAlias);
            howToProceedDetail.text         = SingletonObject<DataText>.Instance.GetText(eventDungeonData.HowToPlayAlias);
            rewardStageTitle.text           = SingletonObject<DataText>.Instance.GetText("EVENT_DUNGEON_CLEAR_RANDOM_REWARD");
                
            priceText.text  = eventDungeonData.PriceValue.ToString();
            priceIcon.sprite = SingletonObject<DataGame>.Instance.GetItemIconSprite(eventDungeonData.PriceType, eventDungeonData.PriceDataId);

            int index = 0;

            // Fills one slot per reward entry, showing its ValueMin, then hides every frame past
            // the last filled one; e.g. 3 rewards and 5 frames leave frames 3 and 4 inactive. With
            // no reward list at all, every frame is hidden.
            List<GameStruct.RandomRewardData> randomRewardData = SingletonObject<DataGame>.Instance.CommonData.GetRandomRewardDatas(eventDungeonData.RandomBoxId);
            if(randomRewardData != null)
            {
                for(int i=0; i<randomRewardData.Count; i++)
                {
                    rewardItemIcons[i].sprite = SingletonObject<DataGame>.Instance.GetItemIconSprite(randomRewardData[i].RewardType, randomRewardData[i].Id);
                    rewardItemValues[i].text  = randomRewardData[i].ValueMin.ToMoneyString();

                    index++;
                }
            } 
            for(; index < rewardItemFrames.Length; index++)
            {
                rewardItemFrames[index].SetActive(false);
            }

            challengeInProgress = false;
        }

        
        void enterDungeon()
        {
            // Ignores presses while a run started from this popup has not yet ended.
            if(challengeInProgress)
            {
                return;
            }

            // Entry is only allowed from normal hunting; any other battle content shows a notice
            // and returns without entering.
            if(BattleContentsType.HUNTING_NORMAL != SingletonObject<Battle>.Instance.BattleContentsType)
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_CANNOT_USE_CONTENTS_DURING_BATTLE_CHALLENGE"), 0, false);
                return;
            }

            // The flag is set only when the player object accepts the entry, so a refused entry
            // leaves the button usable.
            if(SingletonObject<Player>.Instance.EnterEventDungeon(eventDungeonId))
            {
                updateQuota();
                challengeInProgress = true;
            }  
        }

        public void Show()
        {
            challengeInProgress = false;
            
            updateQuota();
        }

        void updateQuota()
        {
            // The quota sub type is fixed at 1; the text shows the player's current quota value
            // against the data's ChargingValue.
            var quotaData           = SingletonObject<DataGame>.Instance.CommonData.GetContentQuotaData(ContentQuotaType.EVENT_DUNGEON_PARTY, 1);
            var quotaProperty       = SingletonObject<Player>.Instance.Storage.GetContentQuota(ContentQuotaType.EVENT_DUNGEON_PARTY, 1);

            leftQuota.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_EVENT_DUNGEON_LEFT_QUOTA", quotaProperty.Value, quotaData.ChargingValue);
        }

        void BattleChanged(BattleContentsType type)
        {
            // Once the event dungeon battle starts, the popup closes; returning to normal hunting
            // re-enables entry.
            if (BattleContentsType.EVENT_DUNGEON == type)
            {
                Hide();
                return;
            }

            if (BattleContentsType.HUNTING_NORMAL == type)
            {
                challengeInProgress = false;
                return;
            }
        }

        /// <summary>
        /// Starts at -1 so the first Update writes the text even when the count is 0.
        /// </summary>
        long prevItemCount = -1;
        void Update()
        {
            // Polled every frame; a missing item counts as 0, and the text is only rewritten when
            // the count differs from the last one shown.
            ItemProperty eventItem = SingletonObject<Player>.Instance.Storage.GetItem(ItemType.STONE, eventItemId);
            long itemCount = 0;
            if(eventItem != null)
            {
                itemCount =  eventItem.Count;
            }

            if(prevItemCount != itemCount)
            {
                prevItemCount = itemCount;
                eventItemCount.text = itemCount.ToMoneyString();
            }
        }
    }
}
