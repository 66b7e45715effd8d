/*
 * Shows a popup for picking which stage to jump to and sends the player there. Its step buttons
 * move a local target stage down by 1 or 10. Each step is checked against the battle-contents
 * table, and the label shows the target as rank-number. The target starts from the first reserved
 * integer in the client's stored data each time the popup is enabled. Confirming writes the target
 * back to that same slot, saves it, and starts the move, but only during a normal hunting battle.
 */
using GameStruct;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    public class MoveStage : PopupBase
    {

        #region Fields and Properties

        //title
        public TextMeshProUGUI title;

        //monster name
        public TextMeshProUGUI monsterName;

        //current stage
        public TextMeshProUGUI currentStage;

        //description
        public TextMeshProUGUI desc;

        //무한 던전 단계 떨어트리는 버튼
        public Button btnLeft;
        public Button btnLeft10;

        //무한 던전 단계 올리는 버튼
        public Button btnRight;
        public Button btnRight10;

        //확인 버튼
        public Button btnConfrim;

        //나가기 버튼
        public Button btnExit;

        /// <summary>
        /// 이동 증
        /// </summary>
        int stageToMove;

        #endregion

        #region Unity Methods

        /// <summary>
        /// Wires the buttons and fills the static texts once per component lifetime; OnEnable later
        /// refreshes the stage label each time the popup opens.
        /// </summary>
        void Awake()
        {
            //던전 단계 버튼 세팅
            btnLeft.GetComponent<UIButton>().SetAction((int count) => { leftStage(count);      }, false);
            // The count comes from UIButton; the ×10 buttons scale it, so a count of 3 on
            // btnLeft10 moves 30 stages at once.
            btnLeft10.GetComponent<UIButton>().SetAction((int count) => { leftStage(count*10); }, false);
            btnRight.GetComponent<UIButton>().SetAction((int count) => { rightStage(count);     }, false);
            btnRight10.GetComponent<UIButton>().SetAction((int count) => { rightStage(count*10);    }, false);

            // The move checks run before the sound plays, so the click sound plays even when
            // moveStage rejects the move with a notification.
            btnConfrim.onClick.AddListener(()=>
            {
                moveStage();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
            });

            //닫기버튼
            btnExit.onClick.AddListener(()=>
            {
                // This deactivates the object directly instead of calling Hide, unlike the confirm
                // path in moveStage.
                gameObject.SetActive(false);
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP");
            });

            title.text = SingletonObject<DataText>.Instance.GetText("TEXT_MOVE_STAGE_TITLE");
            // The server rule value is cast to int before formatting, so any fractional part of
            // FIELD_BOSS_SPAWN_KILL_COUNT is truncated in the shown description.
            desc.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_FIELD_HUNTING_INFO", (int)SingletonObject<DataGame>.Instance.CommonData.GetRuleServer("FIELD_BOSS_SPAWN_KILL_COUNT"));
            btnConfrim.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = SingletonObject<DataText>.Instance.GetText("TEXT_MOVE");
        }

        #endregion
        #region Event Handlers

        public override void OnEnable()
        {
            if (null != SingletonObject<PopupManager>.Instance) SingletonObject<PopupManager>.Instance.AddPopup(this);

            // Reads the same slot moveStage writes, so reopening the popup starts from the last
            // confirmed target rather than the last stepped value.
            stageToMove = (int)SingletonObject<DataGame>.Instance.clientStoredData.ReservedIntValues[0];

            updateStage();
        }

        #endregion

        #region Methods

        /// <summary>
        /// 왼쪽으로 이동함.
        /// </summary>
        /// <param name="moveCount"></param>
        void leftStage(int moveCount)
        {
            //이동증 감소
            stageToMove -= moveCount;

            //이동증 최소는 1이다.
            if (1 > stageToMove)
                stageToMove = 1;

            //해당 스테이지가 존재 하는지 체크 한다.
            if (0 == SingletonObject<DataGame>.Instance.CommonData.GetBattleContentsData(stageToMove).Id)
            {
                // On a missing stage the label is not refreshed, but stageToMove keeps the
                // decremented, clamped value.
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_THIS_STAGE_DOES_NOT_EXIST"));
                return;
            }

            updateStage();
        }


        void rightStage(int moveCount)
        {
        }

        /// <summary>
        /// Runs two checks in order, battle type and then stage existence; only when both pass is
        /// the target stored, saved, acted on and the popup hidden.
        /// </summary>
        void moveStage()
        {
            // 일반 스테이지에서만 이동 가능 하도록 체크 한다.
            if (BattleContentsType.HUNTING_NORMAL != SingletonObject<Battle>.Instance.BattleContentsType)
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_CANNOT_MOVE_STAGE"));
                return;
            }

            //해당 스테이지가 존재 하는지 체크 한다.
            if (0 == SingletonObject<DataGame>.Instance.CommonData.GetBattleContentsData(stageToMove).Id)
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_THIS_STAGE_DOES_NOT_EXIST"));
                return;
            }

            //이동하려는 단계를 기억 하게 한다.
            SingletonObject<DataGame>.Instance.clientStoredData.ReservedIntValues[0] = stageToMove;
            // Persists the new slot value before GoLeagueBattle is called, so the stored data
            // already holds the target when the move starts.
            SingletonObject<DataGame>.Instance.SaveClientStoredData();

            SingletonObject<Battle>.Instance.GoLeagueBattle();

            //팝업창을 종료 한다.
            Hide();
        }

        void updateStage()
        {
            GameStruct.BattleContentsData contentsData = SingletonObject<DataGame>.Instance.CommonData.GetBattleContentsData(stageToMove);

            // Builds the label from the looked-up entry, for example BossRank 3 and BossNo 7 give
            // "3-7".
            currentStage.text = string.Format("{0}-{1}", contentsData.BossRank, contentsData.BossNo);
        }

        #endregion

    }
}
