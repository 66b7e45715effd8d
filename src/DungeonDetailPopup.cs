/*
 * Shows one dungeon's boss, best cleared stage, stage reward and remaining entries, and starts a
 * boss challenge or opens the sweep popup. Show turns a zero-based index into the one-based
 * dungeonId that all other methods read. Entering takes one quota locally, updates the
 * notification, logs the remaining count and calls battle.ChallengeBoss. challengeInProgress then
 * blocks further entries until Show runs again. Static events subscribed in Awake refresh the
 * quota text and close the popup when a dungeon battle starts.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;
using GameStruct;
using UnityEngine.UI.Extensions;

namespace TordeTec
{
    public class DungeonDetailPopup : PopupBase
    {
        public Image bossFrameImg;                  // 보스 이미지
        public TextMeshProUGUI bossName;            // 보스 이름
        public TextMeshProUGUI topRecord;           // 최고 클리어 단계
        public TextMeshProUGUI constraintsTitle;    // 던전 제한(제약)사항
        public TextMeshProUGUI constraintsDetail;   // 던전 제한(제약)사항 상세설명
        public TextMeshProUGUI rewardStageTitle;    // 스테이지 처치 보상
        public Image rewardItemIcon;                // 보상 이미지
        public TextMeshProUGUI rewardItemName;      // 보상 이름
        public TextMeshProUGUI rewardItemCount;     // 보상 수량
        public TextMeshProUGUI dungeonDesc;         // 던전 설명
        public TextMeshProUGUI leftQuota;           // 남은 출전 횟수
        public Button enterBtn;                     // 도전 버튼
        public Button sweepBtn;                     // 소탕 버튼
        public Button exitBtn;                      // 종료(나가기) 버튼
        public GameObject sweepPopup;               // 소탕 보고서 팝업
        public Battle battle;                       // Battle 인스턴스

        /// <summary>
        /// One-based dungeon id set by Show; it is 0 until the first Show call.
        /// </summary>
        int dungeonId;
        bool challengeInProgress; // 연속 도전 요청 방지

        void Awake()
        {
            // Both events are static, so OnDestroy must remove these handlers or they would keep
            // firing on a destroyed popup.
            Player.DungeonQuotaChangedEvent += updateQuota;
            Battle.BattleChangedEvent += BattleChanged;

            enterBtn.onClick.AddListener(() =>
            {
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
                enterDungeon();
            });

            sweepBtn.onClick.AddListener(() =>
            {
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
                showSweepPopup();
            });

            exitBtn.onClick.AddListener(() =>
            {
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP");
                Hide(false);
            });

            constraintsTitle.text = SingletonObject<DataText>.Instance.GetText("TEXT_CONSTRAINTS");
            dungeonDesc.text = SingletonObject<DataText>.Instance.GetText("TEXT_DUNGEON_DESC");

            challengeInProgress = false;
        }

        void OnDestroy()
        {
            Player.DungeonQuotaChangedEvent -= updateQuota;
            Battle.BattleChangedEvent -= BattleChanged;
        }

        /// <summary> 던전 소탕 팝업 출력 </summary>
        void showSweepPopup()
        {
            // The sweep popup is activated, then handed the current dungeonId.
            sweepPopup.SetActive(true);
            DungeonSweepPopup popup = sweepPopup.GetComponent<DungeonSweepPopup>();
            popup.Show(dungeonId);
        }

        void enterDungeon()
        {
            // Repeated presses are ignored until Show clears the flag.
            if(challengeInProgress) return;
            // Entry is allowed only while the current battle content is LEAGUE or LEAGUE_USER; any
            // other content only shows a notification.
            if(BattleContentsType.LEAGUE != SingletonObject<Battle>.Instance.BattleContentsType 
            && BattleContentsType.LEAGUE_USER != SingletonObject<Battle>.Instance.BattleContentsType)
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_CANNOT_USE_CONTENTS_DURING_BATTLE_CHALLENGE"));
                return;
            }

            // 쿼터차감
            ContentQuotaProperty prop = SingletonObject<Player>.Instance.Storage.GetContentQuota(ContentQuotaType.DUNGEON, dungeonId);
            // A missing quota record counts the same as an empty one.
            if(null == prop || 1 > prop.Value)
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_NOT_ENOUGH_CONTENTQUOTA"));
                return;
            }
            // The quota is lowered by one locally and the charging time is kept, e.g. 3 becomes 2.
            SingletonObject<Player>.Instance.Storage.UpdateContentQuota(ContentQuotaType.DUNGEON, dungeonId, prop.ChargingTime, prop.Value - 1);

            //전투 노티 갱신
            SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.DUNGEON_FREE_QUOTA_REMAINED);

            //차감 된 쿼터의 남은 량을 로그로 남긴다 (서버는 +- 만 확인 가능하므로 남은 갯수 로그)
            SingletonObject<ClientLogging>.Instance.Send(string.Format("UQ, DGE, cur:{0}, id:{1}", prop.Value, dungeonId)
                                                        , (int)LogClientCategory.USER_OP// (int)category
                                                        , (long)ContentQuotaType.DUNGEON// uType
                                                        , dungeonId // uIndex
                                                        , prop.Value // uCount
                                                        , 0// uLevel
                                                        , 0);// uGuideStep

            DungeonData data = SingletonObject<DataGame>.Instance.CommonData.GetDungeonData(dungeonId);
            // The challenge starts from the dungeon's BattleStartId.
            battle.ChallengeBoss(BattleContentsType.DUNGEON, data.BattleStartId);
            challengeInProgress = true;
        }

        public void Show(int index)
        {
            // index is zero-based, so index 0 shows dungeon 1.
            dungeonId = index + 1;
            challengeInProgress = false;

            // 던전 데이터 로드
            DungeonData cdata = SingletonObject<DataGame>.Instance.CommonData.GetDungeonData(dungeonId);
            // The first reward entry supplies the icon, the name and the default amount.
            RewardData cReward = SingletonObject<DataGame>.Instance.CommonData.GetDungeonRewardData(dungeonId)[0].Reward;

            // 던전 최고 기록
            int clearStage = 0;
            double rewardValue = cReward.Value;
            DungeonProperty dpop = SingletonObject<Player>.Instance.Storage.GetDungeon(dungeonId);
            if(null != dpop)
            {
                // Without a dungeon record, the best stage counts as 0.
                clearStage = dpop.ClearStage;
            }
            // When a reward exists for the cleared stage, only its amount replaces the default;
            // icon and name stay from the first entry.
            RewardData clearReward = SingletonObject<DataGame>.Instance.CommonData.GetDungeonReward(dungeonId, clearStage);
            if(null != clearReward)
            {
                rewardValue = clearReward.Value;
            }

            // 던전 정보 출력
            bossFrameImg.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_Boss", cdata.BossImg);
            bossName.text = SingletonObject<DataText>.Instance.GetText(cdata.NameAlias);
            topRecord.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_DUNGEON_TOP_RECORD", clearStage);
            rewardStageTitle.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_DUNGEON_STAGE_CLEAR_REWARD", clearStage);
            constraintsDetail.text = SingletonObject<DataText>.Instance.GetText(cdata.ConstraintsDesc);
            rewardItemIcon.sprite = SingletonObject<DataGame>.Instance.GetItemIconSprite(cReward.ItemType, cReward.DataId);
            rewardItemName.text = SingletonObject<DataGame>.Instance.GetItemName(cReward.ItemType, cReward.DataId);

            // 보상 값 표시
            string strValue = "";
            // Amounts of 1,000,000 or more use the damage format, smaller ones the money format,
            // e.g. 2,500,000 against 999,999.
            if(1e6 <= rewardValue)
            {
                strValue = rewardValue.ToDamageString();
            }
            else
            {
                strValue = rewardValue.ToMoneyString();
            }
            rewardItemCount.text = "x" + strValue;

            updateQuota();
        }

        void updateQuota() // 출전 횟수 업데이트
        {
            ContentQuotaData data = SingletonObject<DataGame>.Instance.CommonData.GetContentQuotaData(ContentQuotaType.DUNGEON, dungeonId);
            ContentQuotaProperty prop = SingletonObject<Player>.Instance.Storage.GetContentQuota(ContentQuotaType.DUNGEON, dungeonId);
            // If either record is missing, the previous quota text stays as it was.
            if(null == data || null == prop) return;
            // Shows the current count next to the quota's ChargingValue.
            leftQuota.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_DUNGEON_LEFT_QUOTA", prop.Value, data.ChargingValue);
        }

        void BattleChanged(BattleContentsType type)
        {
            // The popup closes as soon as a dungeon battle begins.
            if(BattleContentsType.DUNGEON == type) Hide(false);
        }
    }
}
