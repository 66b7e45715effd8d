using GameStruct;
using TordeTec;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TordeTec
{
    /// <summary>
    /// Every field has a default because the constructor calls Init. ToString dumps the public
    /// fields as JSON.
    /// </summary>
    [System.Serializable]
    public class ClientStoredData
    {
        public const int MAX_REVIEW_SHOWING_COUNT = 2;
        public const int MAX_BLOCK_USER_COUNT = 30;

        public string Guid;

        public int PropertyStorageVer;

        public bool SkillBarAlwaysVisible;
        // 판매 확인창을 건너뜀 (영구 설정).
        public bool SellConfirmDisabled;
        // 인챈트(강화) 확인 팝업 비활성화. true면 확인 팝업 없이 바로 강화 요청.
        public bool EnchantConfirmDisabled;

        // 보물선 받기 확인창을 건너뜀 (영구 설정).
        public bool VesselConfirmDisabled;
        public bool LootBoxHoverOnly;

        // 자동 개봉이 *해제된* 상자를 비트 1로 표시하는 비트마스크.
        public int LootBoxAutoOpenDisabledMask;

        // 리뷰 요청 관련
        public int ReviewShowingCount;
        public bool ReviewOk;

        // 자동 영웅 합성 여부.
        public bool AutoHeroSynthesis;
        public bool AutoEquipmentSynthesis;
        public bool AutoEquipped;
        public bool AutoSkill;

        // 자동 도전 상태. 1=Running(활성), 2=Pause(비활성).
        public int AutoChallengeState;
        public bool AutoLaunch; // LEGACY: PlayerPrefs 호환용으로만 보존.


        public int HeroSpeechIndex;
        public int BossSpeechIndex;

        /// <summary>
        /// Only AddBlockUser enforces the MAX_BLOCK_USER_COUNT cap. Entries are matched by exact
        /// string equality.
        /// </summary>
        public List<string> BlockUserList;
        // 첫 오픈 시 기본 로직 관련 정보

        public bool FirstOpen;

        // Battle Log bar — 비트 플래그.
        // bit (1<<k) == 1 이면 해당 카테고리 *제외*.
        public long LogCategoryDisabledMask;

        public bool LogShowTimestamp;   // 로그 줄 앞 hh:mm:ss
        public bool LogBarPinned;       // the shortcut-panel bar pinned in visible state
        public int LogBarLineCount;     // lines shown in the bar

        // 추후 속성을 유지하기위한 예약어로 처리함.
        public bool[]   ReservedBoolValues;
        public float[]  ReservedFloatValues;
        public Int32[]  ReservedIntValues; // Int32 as int



        // ================================================== //
        public void Init()
        {
            Guid = null;
            PropertyStorageVer = 0;

            // Init repeats the field initializer values, and because the constructor runs after
            // the initializers, Init's values win. Keep both sets the same.
            Push = true;

            BGMVolume = 0.5f;
            SFXVolume = 1.0f;
            BattleSFXVolume = 0.5f;
            UISFXVolume = 0.5f;

            SkillBarAlwaysVisible = false;
            SellConfirmDisabled = false;
            EnchantConfirmDisabled = false;
            VesselConfirmDisabled = false;
            LootBoxAlpha = 1.0f;
            LootBoxHoverOnly = false;
            LootBoxAutoOpenDisabledMask = 0;

            Platform = RuntimePlatform.Android;
            Language = Language.Unknown;
            
            AutoHeroSynthesis = false;
            AutoEquipmentSynthesis = false;
            AutoEquipped = false;
            AutoSkill = true;
            // 1 means enabled. Anything other than 2 also counts as enabled in
            // IsAutoChallengeEnabled.
            AutoChallengeState = 1;

            HeroSpeechIndex = 0;
            BossSpeechIndex = 0;

            // 첫 오픈 시 기본 로직 관련 정보
            FirstOpen = false;

            LogCategoryDisabledMask = 0;
            LogShowTimestamp = false;
            LogBarPinned = false;
            LogBarLineCount = 0;

            BlockUserList = new List<string>();

            // Reserved slots keep their meaning by index, so don't reorder these defaults.
            ReservedBoolValues  = new bool[10] { true, true, true, false, true, false, false, false, false, false };
            ReservedIntValues   = new Int32[10];
            ReservedFloatValues = new float[10];
        }

        /// AutoChallengeState가 2(Pause)가 아니면 활성으로 판단.
        public bool IsAutoChallengeEnabled()
        {
            return AutoChallengeState != 2; // 2(Pause)=disabled, 그 외=enabled
        }

        public void SetAutoChallengeEnabled(bool enabled)
        {
            AutoChallengeState = enabled ? 1 : 2; // 1=Running(ModeAuto), 2=Pause(ModeManual). 쓰기(set)는 명시적 1/2로만
        }

        public float BGMVolume = 0.5f;
        public float SFXVolume = 1.0f;
        public float BattleSFXVolume = 0.5f;
        public float UISFXVolume = 0.5f;
        public float LootBoxAlpha = 1.0f; // 보물/상자 버튼 채도. 기본 1.0.
        public RuntimePlatform Platform = RuntimePlatform.Android;
        public Language Language = Language.Unknown;
        // 사용자가 마지막으로 처리한 인앱결제 상품 ID.
        public string PurchaseProductId = "";
        
        // 테스트 결제 검증에 사용한 마지막 토큰.
        public string TestPurchaseToken = "";
        // true(기본)=푸시 받기 / false=푸시 사용 안 함
        public bool Push = true;

        // =================== ClientStoringData 인스턴스 부분=================== //
        public ClientStoredData()
        {
            Init();
        }

        /// SFX 볼륨을 전투/UI 효과음 볼륨에 곱해 반영한 뒤 SFX 볼륨을 1로 리셋.
        public void MigrateLegacyAudioMix() {
            // Folds the old master SFX level into the per-channel levels. For example, SFX 0.5 and
            // Battle 0.5 give Battle 0.25 and SFX 1. Because SFX becomes 1, a second call changes
            // nothing.
            float sfx = Mathf.Clamp01(SFXVolume);
            BattleSFXVolume = Mathf.Clamp01(BattleSFXVolume * sfx);
            UISFXVolume = Mathf.Clamp01(UISFXVolume * sfx);
            SFXVolume = 1f;
        }

        public void SetLanguage()
        {
            // 이미 설정되어 있다면 리턴 
            if (Language.Unknown != Language) {
                return ;
            }

            Language fromSystem = LanguageResolver.FromSystem();
            // Falls back to English when the system language cannot be resolved. This only runs
            // while Language is still Unknown.
            Language = Language.Unknown == fromSystem ? Language.English : fromSystem;
        }
        // ================================================== //


        public override string ToString()
        {
            return UnityEngine.JsonUtility.ToJson(this);
        }


        // 차단 리스트 관련
        // ------------------------------------------------------------------ //
        public bool AddBlockUser(string userName) {
            // The duplicate check and the cap both return false without saving. Only a real insert
            // triggers a save.
            if (IsBlockUser(userName))
            {
                return false;
            }
            if (MAX_BLOCK_USER_COUNT <= BlockUserList.Count)
            {
                return false;
            }
            BlockUserList.Add(userName);
            SingletonObject<DataGame>.Instance.SaveClientStoredData();
            return true;
        }
        public void RemoveBlockUser(string userName) {
            // Returns early for absent names, so no save happens.
            if (IsBlockUser(userName) == false)
            {
                return ;
            }
            BlockUserList.Remove(userName);
            SingletonObject < DataGame >.Instance.SaveClientStoredData();
        }
        public bool IsBlockUser(string userName) {
            var filteredList = BlockUserList.Where(s => s == userName);

            if (0 < filteredList.Count())
            {
                return true;
            }
            return false;
        }
        // ------------------------------------------------------------------ //


        // ================= Battle Log bar 비트 헬퍼 ================= //
        // idx = 0-based 카테고리 인덱스.
        public bool IsLogCategoryEnabled(int idx)
        {
            // Bit k means category k is disabled, e.g. idx 3 tests 0x8. A long shift uses only the
            // low 6 bits, so idx must be 0..63, or 64 aliases 0.
            return (LogCategoryDisabledMask & (1L << idx)) == 0;
        }
        public void SetLogCategoryEnabled(int idx, bool on)
        {
            if (on) LogCategoryDisabledMask &= ~(1L << idx);
            else    LogCategoryDisabledMask |= (1L << idx);
        }
    }
}
