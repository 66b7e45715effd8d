using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DG.Tweening;
using Assets.SimpleAndroidNotifications;
using CodeStage.AntiCheat.Storage;
using System.Xml;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using GameStruct;
using TMPro;

namespace TordeTec
{
    public class DataGame : SingletonObject<DataGame>
    {
        public delegate int ReadData(XmlDocument doc, bool versionOnly=false);
        // Index into ClientStoredData.ReservedBoolValues.
        public enum ReservedBoolIndex { DAMAGETEXT = 1 }
        private const string AUDIO_MIX_VERSION_KEY = "DH_AudioMixVersion";
        private const int CURRENT_AUDIO_MIX_VERSION = 1;

        private CommonData commonData = null;
        private Dictionary<CommonDataType, CommonDataInfo> commonDataInfoList = null;
        private Dictionary<CommonDataType, string> commonDataSaveFileNames = null;
        private string baseDataPath = "";
        public CommonData CommonData { get { return commonData; } }

        /// <summary>팀 테스트 빌드 여부. 디버그 UI 표시에 사용합니다.</summary>
        public bool IsTestMode = false;
        /// <summary>테스트 서버 사용 여부.</summary>
        public bool UseTestServer = false;

        // 현재 게임 진행 정보
        public ClientStoredData clientStoredData = null;

        public BattleFormula battleFormula = null;

        // 사운드 데이타 리스트
        private Dictionary<string, string> soundData;   // 사운드 어드레스 리스트

        /// <summary>등록된 효과음별 기본 출력 볼륨(0~1). 사운드 XML 노드 &lt;volume&gt; 에서 읽습니다.</summary>
        private Dictionary<string, float> soundVolumeData;
        
        // 폰트 데이타 리스트
        private Dictionary<Language, string> textFontData;

        // 타이틀 문자열 리스트
        List<string> titleStrings = null;

        public bool InstalledFromOfficialStore { get { return _installedFromOfficialStore; } set { _installedFromOfficialStore = value; } }
        private bool _installedFromOfficialStore = true;

        // 디버그 팝업
        public DebugPopup debugPopup;


        protected override void Init()
        {
            ApiConfig.ApplyTestServerFlag(UseTestServer);
            // 필요하면 Steam을 통해 다시 실행한다.
            if (SteamAuth.RestartThroughSteamIfNeeded(UseTestServer))
            {
                return;
            }

            // 로컬저장 데이타 불러오기
            LoadClientStoredData();
            DesktopAutoLaunch.MigrateSavedRegistration();
            // 데이터 로딩 완료됨
            IsInitialized = true;

            // 알림 권한 요청
            Assets.SimpleAndroidNotifications.Helpers.PermissionManager.RequestPostNotifications();
        }

        protected override void Release()
        {
            this.soundData?.Clear();
            this.soundVolumeData?.Clear();
            this.textFontData?.Clear();
            this.commonData?.Release();
        }

        protected override void PreInit()
        {
            Application.targetFrameRate = 30;

            baseDataPath = "act";

            battleFormula = new BattleFormula();
            commonData = new CommonData();
            commonData.Init();
            commonDataInfoList = new Dictionary<CommonDataType, CommonDataInfo>();
            commonDataSaveFileNames = new Dictionary<CommonDataType, string>();

            for(CommonDataType i=CommonDataType.TEXT; i<CommonDataType.MAX; i++)
            {
                CommonDataInfo info = new CommonDataInfo();
                info.ClientVersion = 0;
                info.ServerVersion = 0;
                this.commonDataInfoList.Add(i, info);
                this.commonDataSaveFileNames.Add(i, String.Format("data{0}", (int)i));
            }

            titleStrings = new List<string>();
            titleStrings.Add("H");
            titleStrings.Add("E");
            titleStrings.Add("R");
            titleStrings.Add("O");

            Transform testUi = transform.Find("TESTUI");
            if (null != testUi)
            {
                // 디버그 UI는 팀 테스트(IsTestMode) 빌드에서만 활성화됩니다.
                testUi.gameObject.SetActive(IsTestMode);
            }
        }

        /// <summary>
        /// 플랫폼에 따른 마켓 타입 반환
        /// </summary>
        /// <returns></returns>
        public MarketType GetMarketType()
        {
#if UNITY_ANDROID
            return MarketType.GOOGLE_PLAY;
#elif UNITY_IOS
            return MarketType.APPLE_STORE;
#else
            return MarketType.STEAM;
#endif
        }

        /// <summary>
        /// 디버그 정보 추가
        /// </summary>
        /// <param name="msg"></param>
        private void AddDebugInfo(string msg)
        {
        }

        // 로컬 저장된 데이터
        public void SaveClientStoredData()
        {
            ES3.Save<ClientStoredData>("client_data", clientStoredData);
        }

        private static bool IsCorruptClientStoredDataException(Exception ex)
        {
            return true;
        }

        /// <summary>
        /// 읽기 실패한 SaveFile.es3가 남으면 로그인 화면에서 데이터가 비어 보이므로 기본값으로 재생성합니다.
        /// </summary>
        private void RecreateCorruptClientStoredData(Exception loadException)
        {
            Debug.LogWarning("[LocalSave] SaveFile.es3 is unreadable and will be recreated: " + loadException.Message);
            ES3.DeleteFile();
            clientStoredData = new ClientStoredData();
            clientStoredData.SetLanguage();
            SaveClientStoredData();
            Debug.LogWarning("[LocalSave] Recreated SaveFile.es3 with default local settings.");
            AddDebugInfo("LoadClientStoredData, recreated corrupt SaveFile.es3");
        }

        public void LoadClientStoredData()
        {
            try
            {
                Debug.Log("LoadClientStoredData 1");
                AddDebugInfo("start LoadClientStoredData");
                if (ES3.KeyExists("client_data"))
                {
                    Debug.Log("LoadClientStoredData 2");
                    clientStoredData = ES3.Load<ClientStoredData>("client_data");
                    if (clientStoredData == null)
                    {
                        throw new InvalidDataException("client_data is null.");
                    }
                    clientStoredData.SetLanguage();

                    AddDebugInfo("LoadClientStoredData finished");
                }
                else
                {
                    Debug.Log("LoadClientStoredData 3");
                    clientStoredData = new ClientStoredData();
                    clientStoredData.Init();
                    clientStoredData.SetLanguage();

                    SaveClientStoredData();

                    AddDebugInfo("no ClientStoredData, first init");



                }
            }
            catch (Exception loadException)
            {
                if (!IsCorruptClientStoredDataException(loadException))
                {
                    Debug.LogError("[LocalSave] Failed to load SaveFile.es3: " + loadException);
                    throw;
                }
                RecreateCorruptClientStoredData(loadException);
            }

            // 최초 1회: 예전 오디오 믹스 설정을 옮긴다.
            if (UnityEngine.PlayerPrefs.GetInt(AUDIO_MIX_VERSION_KEY, 0) < CURRENT_AUDIO_MIX_VERSION)
            {
                clientStoredData.MigrateLegacyAudioMix();
                SaveClientStoredData();
                UnityEngine.PlayerPrefs.SetInt(AUDIO_MIX_VERSION_KEY, CURRENT_AUDIO_MIX_VERSION);
                UnityEngine.PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// 데이탸 로딩
        /// </summary>
        public void Load()
        {
            // 저장된 언어로 다시 설정한다.
            clientStoredData.SetLanguage();

            LoadCommonData(CommonDataType.NULL, true);
            ReadSound();
            ReadFont();
        }

        // 암호 데이틀 파일 이름을 얻는다.
        private string getCommonDataFileName(CommonDataType type)
        {
            return commonDataSaveFileNames[type];
        }
        
        // 암호 데이터 파일 경로를 얻는다.
        private string getDataPath(CommonDataType type)
        {
            return baseDataPath + getCommonDataFileName(type);
        }

        // 압축된 데이터의 경로생성
        public void saveCompressedData(CommonDataType type, byte[] data)
        {
            ObscuredFile file = new ObscuredFile(getDataPath(type));
            var result = file.WriteAllBytes(data);
            if (!result.Success)
            {
                this.AddDebugInfo(String.Format("saveCompressedData, type:{0}, dataSize:{1}, failure", type, data.Length));
                throw new Exception(String.Format("{0} ({1})", result.Error, type));
            }
            this.AddDebugInfo(String.Format("saveCompressedData, type:{0}, dataSize:{1}, success", type, data.Length));
        }

        // 압축된 데이타의 로드
        public byte[] loadCompressedData(CommonDataType type)
        {
            byte[] result = null;
            ObscuredFile file = new ObscuredFile(getDataPath(type));
            var read = file.ReadAllBytes();
            if (read.Success)
            {
                result = read.Data;
                this.AddDebugInfo(String.Format("loadCompressedData, type:{0}, success", type));
            }
            else if (read.CheatingDetected)
            {
                this.AddDebugInfo(String.Format("loadCompressedData, type:{0}, data has been manipulated", type));
                throw new Exception(String.Format("data has been manipulated, type:{0}", type));
            }
            return result;
        }

        // 기본 데이타 에셋을 읽어들여 버전을 반환
        private int readCommonData(CommonDataType type, ReadData readData, bool versionOnly)
        {
            XmlDocument xmldoc = new XmlDocument();
            ObscuredFile file = new ObscuredFile(getDataPath(type));
            AddDebugInfo(String.Format("readCommonData, type:{0}, file does not exists", type));

            string dataPath = "";
            if (CommonDataType.TEXT == type) { dataPath = "Data/text_ref"; }
            else if (CommonDataType.TEXT_FIELD == type) { dataPath = "Data/text_ref_field"; }
            else if (CommonDataType.TEXT_HELP == type) { dataPath = "Data/text_ref_help"; }
            else if (CommonDataType.RULE_SERVER == type) { dataPath = "Data/rule_server"; }
            else if (CommonDataType.INSULT == type) { dataPath = "Data/insult"; }
            else if (CommonDataType.GROCERY == type) { dataPath = "Data/grocery"; }
            else if (CommonDataType.RANDOM_BOX == type) { dataPath = "Data/random_box"; }
            else if (CommonDataType.RANDOM_REWARD == type) { dataPath = "Data/random_reward"; }
            else if (CommonDataType.ACHIEVEMENT == type) { dataPath = "Data/achievement"; }
            else if (CommonDataType.ACHIEVEMENT_EVENT == type) { dataPath = "Data/achievement_event"; }
            else if (CommonDataType.CONTENT_QUOTA == type) { dataPath = "Data/content_quota"; }
            else if (CommonDataType.SHOP == type) { dataPath = "Data/shop"; }
            else if (CommonDataType.LEVEL == type) { dataPath = "Data/level_exp"; }
            else if (CommonDataType.LEVEL_STAT == type) { dataPath = "Data/level_stat"; }
            else if (CommonDataType.LEVEL_ABILITY == type) { dataPath = "Data/level_ability"; }
            else if (CommonDataType.PVP == type) { dataPath = "Data/pvp_data"; }
            else if (CommonDataType.BATTLE_CONTENT == type) { dataPath = "Data/battle_contents"; }
            else if (CommonDataType.GEAR == type) { dataPath = "Data/gear"; }
            else if (CommonDataType.GEAR_GRADE_PROFILE == type) { dataPath = "Data/gear_grade_profile"; }
            else if (CommonDataType.GEM == type) { dataPath = "Data/gem"; }
            else if (CommonDataType.AWAKEN_MATERIAL == type) { dataPath = "Data/awaken_material"; }
            else if (CommonDataType.ENCHANT_AFFIX == type) { dataPath = "Data/enchant_affix"; }
            else if (CommonDataType.GEAR_OPTION == type) { dataPath = "Data/gear_option"; }
            else if (CommonDataType.RUNE == type) { dataPath = "Data/rune"; }
            else if (CommonDataType.RUNE_LEVEL == type) { dataPath = "Data/rune_level"; }
            else if (CommonDataType.CONSTELLATION == type) { dataPath = "Data/constellation"; }
            else if (CommonDataType.MAP == type) { dataPath = "Data/map"; }
            else if (CommonDataType.SKILL == type) { dataPath = "Data/skill"; }
            else if (CommonDataType.DUEL_RANKING_REWARD == type) { dataPath = "Data/duel_ranking_reward"; }
            else if (CommonDataType.HELP == type) { dataPath = "Data/help"; }
            else if (CommonDataType.BONUS_GAME_REWARD == type) { dataPath = "Data/bonus_game_reward"; }
            else if (CommonDataType.RAID_CHALLENGE_REWARD == type) { dataPath = "Data/raid_challenge_reward"; }
            else if (CommonDataType.RAID_RANKING_REWARD == type) { dataPath = "Data/raid_ranking_reward"; }
            else if (CommonDataType.GUILD_EMBLEM == type) { dataPath = "Data/guild_emblem"; }
            else if (CommonDataType.GUILD_LEVEL == type) { dataPath = "Data/guild_level"; }
            else if (CommonDataType.DIMENSION_TOWER == type) { dataPath = "Data/dimension_tower"; }
            else if (CommonDataType.GUILD_BUFF == type) { dataPath = "Data/guild_buff"; }
            else if (CommonDataType.ASSIST_OPTION == type) { dataPath = "Data/assist_option"; }
            else if (CommonDataType.DUNGEON == type) { dataPath = "Data/dungeon"; }
            else if (CommonDataType.EVENT_DUNGEON == type) { dataPath = "Data/event_dungeon"; }
            else if (CommonDataType.CREATURE == type) { dataPath = "Data/creature"; }
            else if (CommonDataType.MONSTER_PARTY == type) { dataPath = "Data/monster_party"; }
            else if (CommonDataType.LEAGUE == type) { dataPath = "Data/league"; }
            else if (CommonDataType.HERO_PASSIVE == type) { dataPath = "Data/hero_passive"; }
            else if (CommonDataType.GEAR_COLLECTION == type) { dataPath = "Data/gear_collection"; }
            else if (CommonDataType.PET == type) { dataPath = "Data/pet"; }
            else if (CommonDataType.RAID == type) { dataPath = "Data/raid"; }
            else if (CommonDataType.DEFENSIVE_BATTLE == type) { dataPath = "Data/defensive_battle"; }
            else if (CommonDataType.MILITARY_RANK == type) { dataPath = "Data/military_rank"; }
            else if (CommonDataType.DEVIL_ABILITY == type) { dataPath = "Data/devil_ability"; }
            else if (CommonDataType.DEVIL_CHALLENGE_REWARD == type) { dataPath = "Data/devil_challenge_reward"; }
            else if (CommonDataType.LEVEL_STAT_CALCULATION == type) { dataPath = "Data/level_stat_calculation"; }
            else if (CommonDataType.HERO_PASSIVE_ABILITY == type) { dataPath = "Data/hero_passive_ability"; }
            else if (CommonDataType.SKILL_INTEGRATION_LEVEL == type) { dataPath = "Data/skill_integration_level"; }
            else if (CommonDataType.DUNGEON_REWARD == type) { dataPath = "Data/dungeon_reward"; }
            else if (CommonDataType.SYSTEM_CHAT == type) { dataPath = "Data/system_chat"; }
            else if (CommonDataType.GEAR_COLLECTION_UPGRADE_ABILITY == type) { dataPath = "Data/gear_collection_upgrade_ability"; }
            else if (CommonDataType.MONSTER_RACE == type) { dataPath = "Data/monster_race"; }
            else if (CommonDataType.DIMENSION_PLUNDER == type) { dataPath = "Data/dimension_plunder"; }
            else if (CommonDataType.HERO_COLLECTION == type) { dataPath = "Data/hero_collection"; }
            if (0 < dataPath.Length)
            {
                // x|해당타입의 다운로드파일이 없더라도 기본 데이타로 로딩한다.
                try
                {
                    AddDebugInfo(String.Format("readCommonData, save data from asset type:{0}, dataPath:{1}", type, dataPath));

                    TextAsset asset = SingletonObject<ResourceManager>.Instance.GetResource<TextAsset>(dataPath);
                    // Addressable에 미등록 상태면 null 이 떨어질 수 있다.
                    // GEAR_OPTION(장비 옵션)은 이 경우 로딩을 건너뛴다.
                    if (null == asset && type == CommonDataType.GEAR_OPTION)
                    {
                        AddDebugInfo(String.Format(
                            "readCommonData, asset null (Addressable 미등록?) type:{0}, dataPath:{1} — skip(코드 폴백)",
                            type, dataPath));
                        return 0;
                    }

                    xmldoc.LoadXml(asset.text);
                    int version = readData(xmldoc, versionOnly);
                    commonDataInfoList[type].ClientVersion = version;
                    return version;
                }
                catch (Exception e)
                {
                    AddDebugInfo(String.Format("readCommonData, type:{0}, failed to read local data", type));
                    throw new Exception(e.Message + ", (" + dataPath + ")");
                }
            }
            return 0;
        }

        // 서버에서 다운로드 받은 압축된 데이트로 최신화
        public void UpdateCommonData(CommonDataType type, byte[] compressedData)
        {
            saveCompressedData(type, compressedData);

            // 로드 호출
            LoadCommonData(type, true);

        }

        /// <summary>
        /// 서버에서 받은 최신 데이터 버전 정보를 저장한다.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="version"></param>
        public void SetCommonDataServerVersion(CommonDataType type, int version)
        {
            if (!commonDataInfoList.ContainsKey(type)) return;

            commonDataInfoList[type].ServerVersion = version;
        }

        /// <summary>
        /// 최신 데이터 정보에 클라 버저을 0으로 초기화한다. (최초 버전 체크시 호출)
        /// </summary>
        public void ResetCommonDataClientVersion()
        {
            for(CommonDataType i=CommonDataType.TEXT; i<CommonDataType.MAX; i++)
            {
                commonDataInfoList[i].ClientVersion = 0;
            }
        }

        /// <summary>
        /// 최신 유지되야할 버전 리스트 정보와 비교해서 다운로드해야 할 것은 다운로드 -> 로딩 과정을 반복한다.
        /// </summary>
        public bool CheckCommonDataVersions()
        {
            // 최신 유지해야 할 데이터를 체크한다.
            for (CommonDataType i = CommonDataType.TEXT; i < CommonDataType.MAX; i++)
            {
                if (!commonDataInfoList[i].IsMatched())
                {
                    // 서버에 아이템 다운로드 요청
                    SendPacket.Connect.DownloadDataReqPacket(i);
                    return false;
                }
            }

            return true;
        }

        // 암호 데이터를 로딩한다.
        public void LoadCommonData(CommonDataType type = CommonDataType.NULL, bool versionOnly = false)
        {
            if (CommonDataType.TEXT == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.TEXT, commonData.ReadText, versionOnly);
            }
            if (CommonDataType.TEXT_FIELD == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.TEXT_FIELD, commonData.ReadText, versionOnly);
            }
            if (CommonDataType.TEXT_HELP == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.TEXT_HELP, commonData.ReadText, versionOnly);
                if (!versionOnly) { DataText.Instance.ReadTextRef(); }
            }
            if (CommonDataType.RULE_SERVER == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.RULE_SERVER, commonData.ReadRuleServer, versionOnly);
            }
            if (CommonDataType.INSULT == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.INSULT, commonData.ReadInsult, versionOnly);
            }
            if (CommonDataType.GROCERY == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.GROCERY, commonData.ReadGrocery, versionOnly);
            }
            if (CommonDataType.RANDOM_BOX == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.RANDOM_BOX, commonData.ReadRandomBox, versionOnly);
            }
            if (CommonDataType.RANDOM_REWARD == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.RANDOM_REWARD, commonData.ReadRandomReward, versionOnly);
            }
            if (CommonDataType.ACHIEVEMENT == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.ACHIEVEMENT, commonData.ReadAchievement, versionOnly);
            }
            if (CommonDataType.ACHIEVEMENT_EVENT == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.ACHIEVEMENT_EVENT, commonData.ReadAchievement, versionOnly);
            }
            if (CommonDataType.CONTENT_QUOTA == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.CONTENT_QUOTA, commonData.ReadContentQuota, versionOnly);
            }
            if (CommonDataType.SHOP == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.SHOP, commonData.ReadShop, versionOnly);
            }
            if (CommonDataType.LEVEL == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.LEVEL, commonData.ReadLevel, versionOnly);
            }
            if (CommonDataType.LEVEL_STAT == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.LEVEL_STAT, commonData.ReadLevelStat, versionOnly);
            }
            if (CommonDataType.LEVEL_ABILITY == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.LEVEL_ABILITY, commonData.ReadLevelAbility, versionOnly);
            }
            if (CommonDataType.PVP == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.PVP, commonData.ReadPVP, versionOnly);
            }
            if (CommonDataType.BATTLE_CONTENT == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.BATTLE_CONTENT, commonData.ReadBattleContents, versionOnly);
            }
            if (CommonDataType.GEAR == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.GEAR, commonData.ReadGear, versionOnly);
            }
            if (CommonDataType.GEAR_GRADE_PROFILE == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.GEAR_GRADE_PROFILE, commonData.ReadGearGradeProfile, versionOnly);
            }
            if (CommonDataType.GEM == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.GEM, commonData.ReadGem, versionOnly);
            }
            if (CommonDataType.AWAKEN_MATERIAL == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.AWAKEN_MATERIAL, commonData.ReadAwakenMaterial, versionOnly);
            }
            if (CommonDataType.ENCHANT_AFFIX == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.ENCHANT_AFFIX, commonData.ReadEnchantAffix, versionOnly);
            }
            if (CommonDataType.GEAR_OPTION == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.GEAR_OPTION, commonData.ReadGearOption, versionOnly);
            }
            if (CommonDataType.RUNE == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.RUNE, commonData.ReadRune, versionOnly);
            }
            if (CommonDataType.RUNE_LEVEL == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.RUNE_LEVEL, commonData.ReadRuneLevel, versionOnly);
            }
            if (CommonDataType.CONSTELLATION == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.CONSTELLATION, commonData.ReadConstellation, versionOnly);
            }
            if (CommonDataType.MAP == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.MAP, commonData.ReadMap, versionOnly);
            }
            if (CommonDataType.SKILL == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.SKILL, commonData.ReadSkill, versionOnly);
            }
            if (CommonDataType.DUEL_RANKING_REWARD == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.DUEL_RANKING_REWARD, commonData.ReadDuelRankingReward, versionOnly);
            }
            if (CommonDataType.HELP == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.HELP, commonData.ReadHelp, versionOnly);
            }
            if (CommonDataType.BONUS_GAME_REWARD == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.BONUS_GAME_REWARD, commonData.ReadBonusGameReward, versionOnly);
            }
            if (CommonDataType.RAID_CHALLENGE_REWARD == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.RAID_CHALLENGE_REWARD, commonData.ReadRaidChallengeReward, versionOnly);
            }
            if (CommonDataType.RAID_RANKING_REWARD == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.RAID_RANKING_REWARD, commonData.ReadRaidRankingReward, versionOnly);
            }
            if (CommonDataType.GUILD_EMBLEM == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.GUILD_EMBLEM, commonData.ReadGuildEmblem, versionOnly);
            }
            if (CommonDataType.GUILD_LEVEL == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.GUILD_LEVEL, commonData.ReadGuildLevel, versionOnly);
            }
            if (CommonDataType.DIMENSION_TOWER == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.DIMENSION_TOWER, commonData.ReadDimensionTower, versionOnly);
            }
            if (CommonDataType.GUILD_BUFF == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.GUILD_BUFF, commonData.ReadGuildBuff, versionOnly);
            }
            if (CommonDataType.ASSIST_OPTION == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.ASSIST_OPTION, commonData.ReadAssistOption, versionOnly);
            }
            if (CommonDataType.DUNGEON == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.DUNGEON, commonData.ReadDungeon, versionOnly);
            }
            if (CommonDataType.EVENT_DUNGEON == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.EVENT_DUNGEON, commonData.ReadEventDungeon, versionOnly);
            }
            if (CommonDataType.CREATURE == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.CREATURE, commonData.ReadCreature, versionOnly);
            }
            if (CommonDataType.MONSTER_PARTY == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.MONSTER_PARTY, commonData.ReadMonsterParty, versionOnly);
            }
            if (CommonDataType.LEAGUE == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.LEAGUE, commonData.ReadLeague, versionOnly);
            }
            if (CommonDataType.HERO_PASSIVE == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.HERO_PASSIVE, commonData.ReadHeroPassive, versionOnly);
            }
            if (CommonDataType.GEAR_COLLECTION == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.GEAR_COLLECTION, commonData.ReadGearCollection, versionOnly);
            }
            if (CommonDataType.PET == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.PET, commonData.ReadPet, versionOnly);
            }
            if (CommonDataType.RAID == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.RAID, commonData.ReadRaid, versionOnly);
            }
            if (CommonDataType.DEFENSIVE_BATTLE == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.DEFENSIVE_BATTLE, commonData.ReadDefensiveBattle, versionOnly);
            }
            if (CommonDataType.MILITARY_RANK == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.MILITARY_RANK, commonData.ReadMilitaryRank, versionOnly);
            }
            if (CommonDataType.DEVIL_ABILITY == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.DEVIL_ABILITY, commonData.ReadDevilAbility, versionOnly);
            }
            if (CommonDataType.DEVIL_CHALLENGE_REWARD == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.DEVIL_CHALLENGE_REWARD, commonData.ReadDevilChallengeReward, versionOnly);
            }
            if (CommonDataType.LEVEL_STAT_CALCULATION == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.LEVEL_STAT_CALCULATION, commonData.ReadLevelStatCalculation, versionOnly);
            }
            if (CommonDataType.HERO_PASSIVE_ABILITY == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.HERO_PASSIVE_ABILITY, commonData.ReadHeroPassiveAbility, versionOnly);
            }
            if (CommonDataType.SKILL_INTEGRATION_LEVEL == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.SKILL_INTEGRATION_LEVEL, commonData.ReadSkillIntegrationLevel, versionOnly);
            }
            if (CommonDataType.DUNGEON_REWARD == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.DUNGEON_REWARD, commonData.ReadDungeonReward, versionOnly);
            }
            if(CommonDataType.SYSTEM_CHAT == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.SYSTEM_CHAT, commonData.ReadSystemChat, versionOnly);
            }
            if (CommonDataType.GEAR_COLLECTION_UPGRADE_ABILITY == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.GEAR_COLLECTION_UPGRADE_ABILITY, commonData.ReadGearCollectionUpgradeAbility, versionOnly);
            }
            if (CommonDataType.MONSTER_RACE == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.MONSTER_RACE, commonData.ReadMonsterRace, versionOnly);
            }
            if (CommonDataType.DIMENSION_PLUNDER == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.DIMENSION_PLUNDER, commonData.ReadDimensionPlunder, versionOnly);
            }
            if (CommonDataType.HERO_COLLECTION == type || type == CommonDataType.NULL)
            {
                readCommonData(CommonDataType.HERO_COLLECTION, commonData.ReadHeroCollection, versionOnly);
            }
        }

        // 사운드 정보를 읽어들임
        private void ReadSound()
        {
            this.soundData = new Dictionary<string, string>();
            this.soundVolumeData = new Dictionary<string, float>();

            TextAsset asset = SingletonObject<ResourceManager>.Instance.GetResource<TextAsset>("Data/sound");
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.LoadXml(asset.text);
            XmlNodeList list = xmldoc.SelectNodes("root/item");
            foreach (XmlNode item in list)
            {
                string alias = GameUtil.GetString(item, "alias");
                this.soundData[alias] = GameUtil.GetString(item, "path");

                var volumeNode = item.SelectSingleNode("volume");
                if (volumeNode != null)
                {
                    this.soundVolumeData[alias] = Mathf.Clamp01(GameUtil.GetFloat(item, "volume"));
                }
                else
                {
                    this.soundVolumeData[alias] = 1f;
                }
            }
        }
        

        // 폰트 정보를 읽어들임
        private void ReadFont()
        {
            this.textFontData = new Dictionary<Language, string>();

            TextAsset asset = SingletonObject<ResourceManager>.Instance.GetResource<TextAsset>("Data/font");
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.LoadXml(asset.text);
            XmlNodeList list = xmldoc.SelectNodes("root/item");
            foreach (XmlNode item in list)
            {
                Language lang = GameUtil.GetEnum<Language>(item, "lang");
                string str = GameUtil.GetString(item, "alias");

                if (!this.textFontData.ContainsKey(lang))
                {
                    this.textFontData.Add(lang, str);
                }
            }
        }

        private void Verify()
        {
            
        
        }

        /// <summary>
        /// 능력 텍스트 반환
        /// </summary>
        /// <param name="ability"></param>
        /// <returns></returns>
        public string GetAbilityText(AbilityType ability)
        {
            string alias = "TEXT_ABILITY_" + ability.ToString();
            return DataText.Instance.GetText(alias);
        }


        // 아이템 등급 클래스 반환 (등급 4단계마다 한 클래스)
        public ItemClass GetItemClass(ItemGrade grade)
        {
            int itemClass = 0;
            if (0 < (int)grade)
            {
                itemClass = (int)grade / 4;
            }
            return (ItemClass)itemClass;
        }

        /// <summary>
        /// 아이템의 등급 색을 반환
        /// </summary>
        /// <param name="grade"></param>
        /// <returns></returns>
        public Color GetGradeColor(ItemGrade grade)
        {
            ItemClass itemClass = this.GetItemClass(grade);
            Color color;
            color = new Color();
            if (ItemClass.NORMAL == itemClass)
            {
                ColorUtility.TryParseHtmlString("#626E8B", out color);// 회색
            }
            else if (ItemClass.BLUE == itemClass)
            {
                ColorUtility.TryParseHtmlString("#34B153", out color);// 초록
            }
            else if (ItemClass.RED == itemClass)
            {
                ColorUtility.TryParseHtmlString("#3C88F6", out color);// 파랑
            }
            else if (ItemClass.PURPLE == itemClass)
            {
                ColorUtility.TryParseHtmlString("#FDB83A", out color);// 주황
            }
            else if (ItemClass.GOLD == itemClass)
            {
                ColorUtility.TryParseHtmlString("#F1424B", out color);// 빨강
            }
            else if (ItemClass.TOPAZ == itemClass)
            {
                ColorUtility.TryParseHtmlString("#734DEE", out color);// 보라
            }
            else if (ItemClass.RAINBOW == itemClass)
            {
                ColorUtility.TryParseHtmlString("#FFC900", out color);// 노랑
            }
            else if (ItemClass.GODS == itemClass)
            {
                ColorUtility.TryParseHtmlString("#FFFFFF", out color);// 흰색
            }

            return color;
        }


        /// <summary>
        /// 아이템의 등급에 따른 스프라이트 이름 반환, resources/sprite/item 폴더내에 해당 스프라이트 있음.
        /// </summary>
        /// <param name="grade"></param>
        /// <returns></returns>
        public string GetItemFrameName(ItemGrade grade)
        {
            ItemClass itemClass = this.GetItemClass(grade);
            string itemFrameName = "";
            if (ItemClass.NORMAL == itemClass)
            {
                itemFrameName = "ItemFrame03_Gray";
            }
            else if (ItemClass.BLUE == itemClass)
            {
                itemFrameName = "ItemFrame03_Green";
            }
            else if (ItemClass.RED == itemClass)
            {
                itemFrameName = "ItemFrame03_Blue";
            }
            else if (ItemClass.PURPLE == itemClass)
            {
                itemFrameName = "ItemFrame03_Orange";
            }
            else if (ItemClass.GOLD == itemClass)
            {
                itemFrameName = "ItemFrame03_Red";
            }
            else if (ItemClass.TOPAZ == itemClass)
            {
                itemFrameName = "ItemFrame03_Purple";
            }
            else if (ItemClass.RAINBOW == itemClass)
            {
                itemFrameName = "ItemFrame03_Yellow";
            }
            else if (ItemClass.GODS == itemClass)
            {
                itemFrameName = "ItemFrame03_Hologram";
            }

            return itemFrameName;
        }


        /// <summary>
        /// 아이템의 등급에 따른 이펙트 프리팹 이름 반환, resources/prefab/item 폴더내에 해당 프리팹 있음.
        /// </summary>
        /// <param name="grade"></param>
        /// <returns></returns>
        public string GetItemPrefabName(ItemGrade grade)
        {
            ItemClass itemClass = this.GetItemClass(grade);
            string itemPrefabName = "";
            if (ItemClass.NORMAL == itemClass)
            {
                itemPrefabName = "ItemFrame2_Gray";
            }
            else if (ItemClass.BLUE == itemClass)
            {
                itemPrefabName = "ItemFrame2_White";
            }
            else if (ItemClass.RED == itemClass)
            {
                itemPrefabName = "ItemFrame2_Green";
            }
            else if (ItemClass.PURPLE == itemClass)
            {
                itemPrefabName = "ItemFrame2_Blue";
            }
            else if (ItemClass.GOLD == itemClass)
            {
                itemPrefabName = "ItemFrame2_Orange";
            }
            else if (ItemClass.TOPAZ == itemClass)
            {
                itemPrefabName = "ItemFrame2_Purple";
            }
            else if (ItemClass.RAINBOW == itemClass)
            {
                itemPrefabName = "ItemFrame2_Yellow";
            }
            else if (ItemClass.GODS == itemClass)
            {
                itemPrefabName = "ItemFrame2_Red";
            }
            return itemPrefabName;
        }


        /// <summary>
        /// 아이템의 등급에 따른 폰트 색상 이름 반환, resources/font2/color_table 폴더내에 해당 폰트 있음.
        /// </summary>
        /// <param name="grade"></param>
        /// <returns></returns>
        public string GetItemGradeColorName(ItemGrade grade)
        {
            ItemClass itemClass = this.GetItemClass(grade);
            string itemColorName = "";
            if (ItemClass.NORMAL == itemClass)
            {
                itemColorName = "black";
            }
            else if (ItemClass.BLUE == itemClass)
            {
                itemColorName = "white";
            }
            else if (ItemClass.RED == itemClass)
            {
                itemColorName = "green";
            }
            else if (ItemClass.PURPLE == itemClass)
            {
                itemColorName = "blue";
            }
            else if (ItemClass.GOLD == itemClass)
            {
                itemColorName = "orange";
            }
            else if (ItemClass.TOPAZ == itemClass)
            {
                itemColorName = "purple";
            }
            else if (ItemClass.RAINBOW == itemClass)
            {
                itemColorName = "yellow";
            }
            else if (ItemClass.GODS == itemClass)
            {
                itemColorName = "red";
            }
            return itemColorName;
        }



        public string GetItemClassText(ItemGrade grade)
        {
            ItemClass itemClass = this.GetItemClass(grade);
            string alias = "";
            if (ItemClass.NORMAL == itemClass)
            {
                alias = "TEXT_ITEM_CLASS_0";
            }
            else if (ItemClass.BLUE == itemClass)
            {
                alias = "TEXT_ITEM_CLASS_1";
            }
            else if (ItemClass.RED == itemClass)
            {
                alias = "TEXT_ITEM_CLASS_2";
            }
            else if (ItemClass.PURPLE == itemClass)
            {
                alias = "TEXT_ITEM_CLASS_3";
            }
            else if (ItemClass.GOLD == itemClass)
            {
                alias = "TEXT_ITEM_CLASS_4";
            }
            else if (ItemClass.TOPAZ == itemClass)
            {
                alias = "TEXT_ITEM_CLASS_5";
            }
            else if (ItemClass.RAINBOW == itemClass)
            {
                alias = "TEXT_ITEM_CLASS_6";
            }
            else if (ItemClass.GODS == itemClass)
            {
                alias = "TEXT_ITEM_CLASS_7";
            }

            return DataText.Instance.GetText(alias);
        }

        /// <summary>
        /// 등급 글씨
        /// </summary>
        /// <param name="grade"></param>
        /// <returns></returns>
        public string GetItemGradeChar(ItemGrade grade)
        {
            string num = "";

            if (grade == ItemGrade.NORMAL_NORMAL_0)
            {
                num = "4";
            }
            else if (ItemGrade.NORMAL_NORMAL_1 == grade)
            {
                num = "3";
            }
            else if (ItemGrade.NORMAL_NORMAL_2 == grade)
            {
                num = "2";
            }
            else if (ItemGrade.NORMAL_NORMAL_3 == grade)
            {
                num = "1";
            }
            else if (ItemGrade.BLUE_NORMAL_0 == grade)
            {
                num = "4";
            }
            else if (ItemGrade.BLUE_NORMAL_1 == grade)
            {
                num = "3";
            }
            else if (ItemGrade.BLUE_NORMAL_2 == grade)
            {
                num = "2";
            }
            else if (ItemGrade.BLUE_NORMAL_3 == grade)
            {
                num = "1";
            }
            else if (ItemGrade.RED_NORMAL_0 == grade)
            {
                num = "4";
            }
            else if (ItemGrade.RED_NORMAL_1 == grade)
            {
                num = "3";
            }
            else if (ItemGrade.RED_NORMAL_2 == grade)
            {
                num = "2";
            }
            else if (ItemGrade.RED_NORMAL_3 == grade)
            {
                num = "1";
            }
            else if (ItemGrade.PURPLE_NORMAL_0 == grade)
            {
                num = "4";
            }
            else if (ItemGrade.PURPLE_NORMAL_1 == grade)
            {
                num = "3";
            }
            else if (ItemGrade.PURPLE_NORMAL_2 == grade)
            {
                num = "2";
            }
            else if (ItemGrade.PURPLE_NORMAL_3 == grade)
            {
                num = "1";
            }
            else if (ItemGrade.GOLD_NORMAL_0 == grade)
            {
                num = "4";
            }
            else if (ItemGrade.GOLD_NORMAL_1 == grade)
            {
                num = "3";
            }
            else if (ItemGrade.GOLD_NORMAL_2 == grade)
            {
                num = "2";
            }
            else if (ItemGrade.GOLD_NORMAL_3 == grade)
            {
                num = "1";
            }
            else if (ItemGrade.TOPAZ_NORMAL_0 == grade)
            {
                num = "4";
            }
            else if (ItemGrade.TOPAZ_NORMAL_1 == grade)
            {
                num = "3";
            }
            else if (ItemGrade.TOPAZ_NORMAL_2 == grade)
            {
                num = "2";
            }
            else if (ItemGrade.TOPAZ_NORMAL_3 == grade)
            {
                num = "1";
            }
            else if (ItemGrade.RAINBOW_NORMAL_0 == grade)
            {
                num = "4";
            }
            else if (ItemGrade.RAINBOW_NORMAL_1 == grade)
            {
                num = "3";
            }
            else if (ItemGrade.RAINBOW_NORMAL_2 == grade)
            {
                num = "2";
            }
            else if (ItemGrade.RAINBOW_NORMAL_3 == grade)
            {
                num = "1";
            }
            else if (ItemGrade.GODS_NORMAL_0 == grade)
            {
                num = "4";
            }
            else if (ItemGrade.GODS_NORMAL_1 == grade)
            {
                num = "3";
            }
            else if (ItemGrade.GODS_NORMAL_2 == grade)
            {
                num = "2";
            }
            else if (ItemGrade.GODS_NORMAL_3 == grade)
            {
                num = "1";
            }

            return this.GetItemClassText(grade) + num;
        }


        /// <summary>
        /// 아이템의 등급 이름 반환
        /// </summary>
        /// <param name="grade"></param>
        /// <returns></returns>
        public string GetItemGradeFullName(ItemGrade grade)
        {
            string name = "";
            if (grade == ItemGrade.NORMAL_NORMAL_0 ||
                ItemGrade.NORMAL_NORMAL_1 == grade ||
                ItemGrade.NORMAL_NORMAL_2 == grade ||
                ItemGrade.NORMAL_NORMAL_3 == grade)
            {
                name = "Common";
            }
            else if (ItemGrade.BLUE_NORMAL_0 == grade ||
                ItemGrade.BLUE_NORMAL_1 == grade ||
                ItemGrade.BLUE_NORMAL_2 == grade ||
                ItemGrade.BLUE_NORMAL_3 == grade)
            {
                name = "Uncommon";
            }
            else if (ItemGrade.RED_NORMAL_0 == grade ||
                ItemGrade.RED_NORMAL_1 == grade ||
                ItemGrade.RED_NORMAL_2 == grade ||
                ItemGrade.RED_NORMAL_3 == grade)
            {
                name = "Magic";
            }
            else if (ItemGrade.PURPLE_NORMAL_0 == grade ||
                ItemGrade.PURPLE_NORMAL_1 == grade ||
                ItemGrade.PURPLE_NORMAL_2 == grade ||
                ItemGrade.PURPLE_NORMAL_3 == grade)
            {
                name = "Rare";
            }
            else if (ItemGrade.GOLD_NORMAL_0 == grade ||
                ItemGrade.GOLD_NORMAL_1 == grade ||
                ItemGrade.GOLD_NORMAL_2 == grade ||
                ItemGrade.GOLD_NORMAL_3 == grade)
            {
                name = "Epic";
            }
            else if (ItemGrade.TOPAZ_NORMAL_0 == grade ||
                ItemGrade.TOPAZ_NORMAL_1 == grade ||
                ItemGrade.TOPAZ_NORMAL_2 == grade ||
                ItemGrade.TOPAZ_NORMAL_3 == grade)
            {
                name = "Legendary";
            }
            else if (ItemGrade.RAINBOW_NORMAL_0 == grade ||
                ItemGrade.RAINBOW_NORMAL_1 == grade ||
                ItemGrade.RAINBOW_NORMAL_2 == grade ||
                ItemGrade.RAINBOW_NORMAL_3 == grade)
            {
                name = "Mythic";
            }
            else if (ItemGrade.GODS_NORMAL_0 == grade ||
                ItemGrade.GODS_NORMAL_1 == grade ||
                ItemGrade.GODS_NORMAL_2 == grade ||
                ItemGrade.GODS_NORMAL_3 == grade)
            {
                name = "Eternal";
            }

            return name;
        }

        public string GetHeroClassText(CreatureType creatureType)
        {
            string alias = "TEXT_CLASS_"+creatureType.ToString();
            return DataText.Instance.GetText(alias);
        }

        /// <summary>
        /// 사운드 클립 가져오기
        /// </summary>
        /// <param name="sound"></param>
        /// <returns></returns>
        public AudioClip GetSoundClip(string alias)
        {
            string address = this.GetSoundAddress(alias);
            if (!string.IsNullOrEmpty(address))
            {
                return SingletonObject<ResourceManager>.Instance.GetResource<AudioClip>(address);
            }
            return null;
        }

        /// <summary>
        /// 사운드 경로 반환
        /// </summary>
        /// <param name="sound"></param>
        /// <returns></returns>
        public string GetSoundAddress(string alias)
        {
            string str;
            if (this.soundData != null && this.soundData.TryGetValue(alias, out str))
            {
                return str;
            }
            return "";
        }

        /// <summary>
        /// sound.xml의 &lt;volume&gt; (없으면 1).
        /// </summary>
        public float GetSoundVolume(string alias)
        {
            float v;
            if (this.soundVolumeData != null && this.soundVolumeData.TryGetValue(alias, out v))
            {
                return v;
            }
            return 1f;
        }

        /// <summary>스테이지의 맵 데이터(BGM Addressable 주소)를 반환합니다.</summary>
        public string GetStageBGMAddress(int stage)
        {
            if (commonData == null || commonData.mapData == null) return "";
            return commonData.GetMapData(stage).BgmAddress ?? "";
        }

        /// <summary>
        /// 아이템 노출
        /// </summary>
        /// <param name="shopItem"></param>
        /// <returns></returns>
        public bool IsVisibleItemType(ItemType type)
        {
            if(ItemType.NULL < type && type < ItemType.ARTIFACT)
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// 아이템 이름 반환
        /// </summary>
        /// <param name="type">Type.</param>
        /// <param name="id">Identifier.</param>
        public string GetItemName(ItemType type, int id)
        {
            string name = "";

            if (type == ItemType.GOLD)
            {
                name = DataText.Instance.GetText("TEXT_GOLD");
            }
            else if (type == ItemType.DIAMOND)
            {
                name = DataText.Instance.GetText("TEXT_DIAMOND");
            }
            else if (type == ItemType.VIP)
            {
                name = DataText.Instance.GetText("NAME_VIP");
            }
            else if (type == ItemType.EXP)
            {
                name = DataText.Instance.GetText("TEXT_EXP");
            }
            else if (type == ItemType.EQUIPMENT)
            {
                name = String.Format("equipment{0}", id);
            }
            else if (type == ItemType.RANDOM_BOX)
            {
                RandomBoxData randomBoxData = commonData.GetRandomBoxData(id);
                if (randomBoxData.Id > 0)
                {
                    name = DataText.Instance.GetText(randomBoxData.NameAlias);
                }
                else
                {
                    name = String.Format("randombox{0}", id);
                }
            }
            else if (type == ItemType.GROCERY)
            {
                GroceryData groceryData = commonData.GetGroceryData(id);
                if (null != groceryData)
                {
                    name = DataText.Instance.GetText(groceryData.NameAlias);
                }
                else
                {
                    name = String.Format("grocery{0}", id);
                }
            }
            else if (type == ItemType.GEAR)
            {
                GearItemData g = commonData.GetGearData(id);
                name = (g != null) ? DataText.Instance.GetText(g.NameAlias) : String.Format("gear{0}", id);
            }
            else if (type == ItemType.GEM)
            {
                GemData gm = commonData.GetGemData(id);
                name = (gm != null) ? DataText.Instance.GetText(gm.NameAlias) : String.Format("gem{0}", id);
            }
            else if (type == ItemType.AWAKEN_MATERIAL)
            {
                AwakenMaterialData am = commonData.GetAwakenMaterialData(id);
                name = (am != null) ? DataText.Instance.GetText(am.NameAlias) : String.Format("awaken{0}", id);
            }
            else if (type == ItemType.ENCHANT_AFFIX_SCROLL)
            {
                // 스크롤은 "NAME_SCROLL_PREFIX/SUFFIX" alias로 조회한다.
                // 등급+명사 합성 원칙: [등급] + [스크롤].
                int sGrade = CommonData.GetScrollGrade(id) - 1; // 보관함 등급 순번 0~7(TEXT_ITEM_CLASS_0~7)
                string sGradeStr = (sGrade >= 0 && sGrade <= 7)
                    ? DataText.Instance.GetText("TEXT_ITEM_CLASS_" + sGrade) : "";
                string sKind = CommonData.GetScrollKind(id) == "SUFFIX" ? "NAME_SCROLL_SUFFIX" : "NAME_SCROLL_PREFIX";
                name = ComposeGradeNoun(sGradeStr, DataText.Instance.GetText(sKind));
            }

            return name;
        }

        /// <summary>
        /// 장비 이름을 GearData 원본 이름과 인챈트 접두·접미 이름으로 합성한다.
        /// </summary>
        public string GetGearDisplayName(GearInstanceProperty gear)
        {
            if (gear == null) return "";
            GearItemData gd = commonData.GetGearData(gear.GearId);
            string baseName = (gd != null) ? DataText.Instance.GetText(gd.NameAlias) : "";
            string prefix = "", suffix = "";
            if (gear.Enchants != null)
            {
                for (int i = 0; i < gear.Enchants.Count; i++)
                {
                    EnchantAffixData ea = commonData.GetEnchantAffixForEntry(gear.Enchants[i]);
                    if (ea == null) continue;
                    string an = DataText.Instance.GetText(ea.NameAlias);
                    if (ea.Kind == "PREFIX") prefix = an;
                    else if (ea.Kind == "SUFFIX") suffix = an;
                }
            }
            if (string.IsNullOrEmpty(prefix) && string.IsNullOrEmpty(suffix)) return baseName;
            if (clientStoredData != null && clientStoredData.Language == Language.ENGLISH)
            {
                // 영어는 접두사 + 이름 + 접미사 순서
                string jPrefix = baseName;
                if (!string.IsNullOrEmpty(prefix)) jPrefix = prefix + " " + jPrefix;
                if (!string.IsNullOrEmpty(suffix)) jPrefix = jPrefix + " " + suffix;
                return jPrefix;
            }
            string res = baseName;
            if (!string.IsNullOrEmpty(suffix)) res = suffix + " " + res;
            if (!string.IsNullOrEmpty(prefix)) res = prefix + " " + res;
            return res;
        }

        /// <summary>
        /// 명사가 앞에 오고 등급이 그 뒤에 오는 언어 여부.
        /// </summary>
        public static bool IsNounFirstLanguage(Language lang)
        {
            return lang == Language.JAPANESE
                || lang == Language.SPANISH_SPAIN || lang == Language.SPANISH_LATIN_AMERICA
                || lang == Language.BRAZILIAN_PORTUGUESE || lang == Language.FRENCH
                || lang == Language.GERMAN;
        }

        /// <summary>
        /// 등급+명사 합성 원칙: [등급] + [명사]. 단 명사가 앞에 오는 언어는
        /// 명사 뒤에 등급이 온다([명사] + [등급]).
        /// 등급 단어가 없으면 명사 단독으로 돌아간다.
        /// </summary>
        public string ComposeGradeNoun(string gradeWord, string noun)
        {
            if (string.IsNullOrEmpty(gradeWord)) return noun;
            bool nounFirst = clientStoredData != null && IsNounFirstLanguage(clientStoredData.Language);
            return nounFirst ? (noun + " " + gradeWord) : (gradeWord + " " + noun);
        }

        // ---------------------------------------------------------------------
        // 아이템 판매가
        // 장비: 등급 계수 × 장비 레벨 계수, round 후 하한 1.
        // 그 외: 등급 계수 그대로.
        // ---------------------------------------------------------------------
        private static readonly long[] SellBaseByGrade = { 1, 3, 9, 27, 81, 243, 972, 3888 };

        /// <summary>
        /// 화면 표시용 판매가(폴백 계산).
        /// </summary>
        /// <param name="gradeIdx">등급 순서 0~7(Normal..Eternal)</param>
        /// <param name="level">장비 레벨; 장비가 아니면 무시</param>
        /// <param name="isGear">장비 여부</param>
        public long GetSellPrice(int gradeIdx, int level, bool isGear)
        {
            int gi = Mathf.Clamp(gradeIdx, 0, SellBaseByGrade.Length - 1);
            long baseP = SellBaseByGrade[gi];
            if (!isGear) return baseP;
            double coef = (commonData != null) ? commonData.GetGearLevelCoef(level) : 1.0;
            long p = (long)System.Math.Round(baseP * coef);
            return p < 1 ? 1 : p;
        }

        #region Item Icon

        // 아이템 아이콘 반환
        public Sprite GetItemIconSprite(ItemType type, int id)
        {
            Sprite sprite = null;
            string iconName = GetIconName(type, id);
            if (type == ItemType.GOLD || type == ItemType.DIAMOND || type == ItemType.EXP || type == ItemType.GROCERY ||
                type == ItemType.VIP || type == ItemType.GEM || type == ItemType.AWAKEN_MATERIAL ||
                type == ItemType.ENCHANT_AFFIX_SCROLL)
            {
                if (0 < iconName.Length)
                {
                    sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_Item", iconName);
                }
            }
            else if (type == ItemType.GEAR)
            {
                if (0 < iconName.Length)
                {
                    sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_Gear", iconName);
                }
            }
            else if (type == ItemType.EQUIPMENT)
            {
                if (0 < iconName.Length)
                {
                    sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_Equipment", iconName);
                }
            }
            else if (type == ItemType.RANDOM_BOX)
            {
                if (0 < iconName.Length)
                {
                    sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_CommonIcon", iconName);
                }
            }
            else if (type == ItemType.BUNDLE_BOX)
            {
                if (0 < iconName.Length)
                {
                    sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_TreasurePlate", iconName);
                }
            }
            else if (type == ItemType.CREATURE)
            {
            }
            else if (type == ItemType.ARTIFACT)
            {
            }
            else if (type == ItemType.TRAJECTORY)
            {
            }
            else if (type == ItemType.ATTACK_TYPE)
            {
            }
            return sprite;
        }

        // 아이템 아이콘 명칭 반환
        public string GetIconName(ItemType type, int id)
        {
            string iconName = "";
            if (type == ItemType.GOLD)
            {
                iconName = "icon_gold_1";
            }
            else if (type == ItemType.DIAMOND)
            {
                iconName = "icon_diamond";
            }
            else if (type == ItemType.EXP)
            {
                iconName = "icon_exp";
            }
            else if (type == ItemType.VIP)
            {
                iconName = "icon_vip";
            }
            else if (type == ItemType.EQUIPMENT)
            {
            }
            else if (type == ItemType.RANDOM_BOX)
            {
                RandomBoxData item = commonData.GetRandomBoxData(id);
                if (null != item)
                {
                    iconName = item.Icon;
                }
            }
            else if (type == ItemType.GROCERY)
            {
                GroceryData item = commonData.GetGroceryData(id);
                if (null != item)
                {
                    iconName = item.Icon;
                }
            }
            else if (type == ItemType.GEAR)
            {
                GearItemData g = commonData.GetGearData(id);
                if (g != null) iconName = g.IconImg;
            }
            else if (type == ItemType.GEM)
            {
                GemData gm = commonData.GetGemData(id);
                if (gm != null) iconName = gm.IconImg;
            }
            else if (type == ItemType.AWAKEN_MATERIAL)
            {
                AwakenMaterialData am = commonData.GetAwakenMaterialData(id);
                if (am != null) iconName = am.IconImg;
            }
            else if (type == ItemType.ENCHANT_AFFIX_SCROLL)
            {
                // 스크롤 아이콘: 접두/접미 종류에 따라 아이콘을 고릅니다.
                iconName = CommonData.GetScrollKind(id) == "SUFFIX" ? "sc02" : "sc01";
            }

            return iconName;
        }

        // 아이템 등급 반환
        public ItemGrade GetItemGrade(ItemType type, int id)
        {
            ItemGrade grade = ItemGrade.NORMAL_NORMAL_0;
            if (type == ItemType.GOLD || type == ItemType.DIAMOND)
            {
                grade = ItemGrade.NORMAL_NORMAL_0;
            }
            else if (type == ItemType.GROCERY)
            {
                grade = commonData.GetGroceryData(id).Grade;
            }
            else if (type == ItemType.EQUIPMENT)
            {
                grade = ItemGrade.NORMAL_NORMAL_0;
            }
            else
            {
                grade = ItemGrade.NORMAL_NORMAL_0;
            }

            return grade;
        }
        #endregion Item Icon

        /// <summary>
        /// 폰트 반환
        /// </summary>
        /// <param name="lang"></param>
        /// <returns></returns>
        public string GetFontAlias(Language lang)
        {
            if (this.textFontData != null && this.textFontData.ContainsKey(lang))
            {
                return this.textFontData[lang];
            }
            return "";
        }

        /// <summary>
        /// 폰트 반환
        /// </summary>
        /// <param name="font"></param>
        /// <returns></returns>
        public TMP_FontAsset GetFont(Language lang, bool outline = false)
        {
            string path = "";
            if(-1 < (int)lang)
            {
                path = GetFontAlias(lang);
            }
            else
            {
                path = GetFontAlias(Language.ENGLISH);
            }

            if (!string.IsNullOrEmpty(path))
            {
                return SingletonObject<ResourceManager>.Instance.GetResource<TMP_FontAsset>(path);
            }
            return null;
        }




        public GameObject CreateEffectFromObjectPool(GameObject itemObj, string effectPrefabName, float duration, Vector3 postion = default, float scaleRatio = 1.0f)
        {
            GameObject effectDataObject = SingletonObject<ResourceManager>.Instance.GetResource<GameObject>(effectPrefabName);
            GameObject oEffect = SingletonObject<ObjectPool>.Instance.GetObject(effectPrefabName);
            if (null != oEffect)
            {
                oEffect.transform.SetParent(itemObj.transform, false); ;
                oEffect.transform.localPosition = postion;
                oEffect.transform.localRotation = effectDataObject.transform.localRotation;
                oEffect.transform.localScale = effectDataObject.transform.localScale * scaleRatio;
                SingletonObject<ObjectPool>.Instance.ReleaseObject(oEffect, duration);
            }
            return oEffect;
        }


        /// <summary>
        /// 아이템 프레임 생성
        /// </summary>
        /// <param name="transform"></param>
        /// <param name="parent"></param>
        /// <param name="itemType"></param>
        /// <param name="itemId"></param>
        /// <param name="usePool"></param>
        /// <returns></returns>
        public GameObject CreateItem(Transform transform, GameObject parent, ItemType itemType, int itemId, bool usePool, int itemCount)
        {
            string prefabName = "ItemFrame";
            GameObject item = SingletonObject<ResourceManager>.Instance.GetResource<GameObject>(prefabName);
            GameObject itemObj = null;
            if (usePool)
            {
                itemObj = SingletonObject<ObjectPool>.Instance.GetObject(prefabName);
            }
            else
            {
                itemObj = GameObject.Instantiate(item, transform);
            }

            if (null != itemObj)
            {
                itemObj.transform.localScale = item.transform.localScale;

                itemObj.transform.SetParent(parent.transform, false);
                itemObj.transform.Find("ItemIcon").GetComponent<Image>().sprite = GetItemIconSprite(itemType, itemId);
                itemObj.transform.Find("Count").GetComponent<TextMeshProUGUI>().text = "x" + itemCount.ToMoneyString();
            }
            return itemObj;
        }

        /// <summary>
        /// 영웅 아이템 프레임 생성
        /// </summary>
        /// <param name="transform"></param>
        /// <param name="parent"></param>
        /// <param name="itemType"></param>
        /// <param name="itemId"></param>
        /// <param name="usePool"></param>
        /// <returns></returns>
        public GameObject CreateHeroItem(CreatureData hero, Transform transform, GameObject parent, bool usePool, bool useEffect = false, bool showCount = false, int itemCount = 0)
        {
            ItemGrade grade = hero.Grade;
            string prefabName = GetItemPrefabName(grade);
            GameObject item = SingletonObject<ResourceManager>.Instance.GetResource<GameObject>(prefabName);
            GameObject itemObj = null;
            if (usePool)
            {
                itemObj = SingletonObject<ObjectPool>.Instance.GetObject(prefabName);
            }
            else
            {
                itemObj = GameObject.Instantiate(item, transform);
            }

            if (null != itemObj)
            {
                itemObj.transform.localScale = item.transform.localScale;

                itemObj.transform.SetParent(parent.transform, false);
                itemObj.transform.Find("ItemIcon").GetComponent<Image>().sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_HeroStanding", hero.IconImg);
                itemObj.transform.Find("Grade").GetComponent<TextMeshProUGUI>().text = GetItemGradeChar(grade);

                if (showCount && 0 < itemCount)
                {
                    itemObj.transform.Find("Count").gameObject.SetActive(true);
                    itemObj.transform.Find("Count").GetComponent<TextMeshProUGUI>().text = "x" + itemCount.ToString();
                }
                else
                {
                    itemObj.transform.Find("Count").gameObject.SetActive(false);
                }

                itemObj.transform.Find("LineFrame_Activation").GetComponent<Image>().gameObject.SetActive(false);
                if (useEffect)
                {
                    string effectName = "";
                    if ((int)ItemGrade.GODS_NORMAL_0 <= (int)grade)
                    {
                        // 빨간색 마법이펙트
                        effectName = "UIEffect/MagicEnchantRed";
                        itemObj.transform.Find("LineFrame_Activation").GetComponent<Image>().gameObject.SetActive(true);
                    }
                    else if ((int)ItemGrade.RAINBOW_NORMAL_0 <= (int)grade)
                    {
                        // 노란색 마법이펙트
                        effectName = "UIEffect/MagicEnchantYellow";
                        itemObj.transform.Find("LineFrame_Activation").GetComponent<Image>().gameObject.SetActive(true);
                    }
                    else if ((int)ItemGrade.TOPAZ_NORMAL_0 <= (int)grade)
                    {
                        // 파란색 마법이펙트
                        effectName = "UIEffect/MagicEnchantBlue";
                        itemObj.transform.Find("LineFrame_Activation").GetComponent<Image>().gameObject.SetActive(true);
                    }
                    if (0 < effectName.Length)
                    {
                        CreateEffectFromObjectPool(itemObj, effectName, 2.5f, Vector3.zero);
                    }
                }
            }
            return itemObj;
        }

        /// <summary>
        /// 스킬 아이템 프레임 생성
        /// </summary>
        /// <param name="transform"></param>
        /// <param name="parent"></param>
        /// <param name="itemType"></param>
        /// <param name="itemId"></param>
        /// <param name="usePool"></param>
        /// <returns></returns>
        public GameObject CreateSkillItem(SkillData skill, Transform transform, GameObject parent, bool usePool, bool showCount = false, int itemCount = 0)
        {
            ItemGrade grade = skill.Grade;
            string prefabName = GetItemPrefabName(grade);
            GameObject item = SingletonObject<ResourceManager>.Instance.GetResource<GameObject>(prefabName);
            GameObject itemObj = null;
            if (usePool)
            {
                itemObj = SingletonObject<ObjectPool>.Instance.GetObject(prefabName);
            }
            else
            {
                itemObj = GameObject.Instantiate(item, transform);
            }

            if (null != itemObj)
            {
                itemObj.transform.localScale = item.transform.localScale;

                itemObj.transform.SetParent(parent.transform, false);
                itemObj.transform.Find("ItemIcon").GetComponent<Image>().sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_SkillIcon", skill.IconImg);
                itemObj.transform.Find("Grade").GetComponent<TextMeshProUGUI>().text = GetItemGradeChar(grade);

                if (showCount && 0 < itemCount)
                {
                    itemObj.transform.Find("Count").gameObject.SetActive(true);
                    itemObj.transform.Find("Count").GetComponent<TextMeshProUGUI>().text = "x" + itemCount.ToString();
                }
                else
                {
                    itemObj.transform.Find("Count").gameObject.SetActive(false);
                }

                itemObj.transform.Find("LineFrame_Activation").GetComponent<Image>().gameObject.SetActive(false);
                {
                    string effectName = "";
                    if ((int)ItemGrade.TOPAZ_NORMAL_2 <= (int)grade)
                    {
                        // 빨간색 마법이펙트
                        effectName = "UIEffect/MagicEnchantRed";
                        itemObj.transform.Find("LineFrame_Activation").GetComponent<Image>().gameObject.SetActive(true);
                    }
                    else if ((int)ItemGrade.TOPAZ_NORMAL_0 <= (int)grade)
                    {
                        // 노란색 마법이펙트
                        effectName = "UIEffect/MagicEnchantYellow";
                        itemObj.transform.Find("LineFrame_Activation").GetComponent<Image>().gameObject.SetActive(true);
                    }
                    else if ((int)ItemGrade.GOLD_NORMAL_2 <= (int)grade)
                    {
                        // 파란색 마법이펙트
                        effectName = "UIEffect/MagicEnchantBlue";
                        itemObj.transform.Find("LineFrame_Activation").GetComponent<Image>().gameObject.SetActive(true);
                    }
                    if (0 < effectName.Length)
                    {
                        CreateEffectFromObjectPool(itemObj, effectName, 2.5f, Vector3.zero);
                    }
                }
            }
            return itemObj;
        }


        public void ClearPurchaseData()
        {
            clientStoredData.PurchaseProductId = "";
            clientStoredData.TestPurchaseToken = "";
            SaveClientStoredData();
        }

        /// <summary>
        /// 결제 취소를 확인해야할지 체크
        /// </summary>
        /// <returns></returns>
        public bool IsCancelPurchase()
        {
            bool isMarketProductId = string.IsNullOrEmpty(clientStoredData.PurchaseProductId);
            bool isSteamTransactionId = string.IsNullOrEmpty(clientStoredData.TestPurchaseToken);
            if (!isMarketProductId && !isSteamTransactionId) return true;

            return false;
        }


        /// <summary>
        /// color hex 치환
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public string ReplaceColorHex(string text, string oldHex, string colorHex)
        {
            return text.Replace(oldHex, colorHex);
        }


        public bool CheckReviewPredicate()
        {
            return false;
        }

        #region Save
        // 일시정지시(홈 버튼 눌러 화면을 완전히 벗어났을 때)
        private void OnApplicationPause(bool pause)
        {
            if (pause)
            {
                saveToClientStoredData();
            }
        }

        // 벗어났을 때(일시정지와 닫을 때 실행됨, 다른 앱 끌어다 놓을 때 등.)
        private void OnApplicationFocus(bool focus)
        {
            if (!focus)
            {
                this.saveToClientStoredData();
            }
        }

        // 닫을 때
        private void OnApplicationQuit()
        {
            saveToClientStoredData();
        }

        void saveToClientStoredData()
        {
            if (OnlineMode.Enabled) return;

            BinaryLog binaryLog = SingletonObject<BinaryLog>.Instance;
            if (null != binaryLog && binaryLog.IsInitialized) binaryLog.Flush();
        }
        #endregion Save



        /// <summary>
        /// 3d to UI
        /// </summary>
        /// <param name="cam"></param>
        /// <param name="canvas"></param>
        /// <param name="world"></param>
        /// <returns></returns>
        public Vector2 WorldToUI(Camera cam, RectTransform canvas, Vector3 world)
        {
            Vector2 result = new Vector2();

            Vector2 viewportPoint = cam.WorldToViewportPoint(world);
            result = new Vector2((viewportPoint.x * canvas.sizeDelta.x) - (canvas.sizeDelta.x * 0.5f), (viewportPoint.y * canvas.sizeDelta.y) - (canvas.sizeDelta.y * 0.5f));

            return result;
        }

        /// <summary>
        /// 리그명 반환
        /// </summary>
        /// <param name="leagueId"></param>
        /// <returns></returns>
        public string GetLeagueName(int leagueId)
        {
            LeagueData leagueData = this.CommonData.GetLeagueByDataId(leagueId);
            if (leagueData == null)
            {
                return "";
            }
            return string.Format("{0} {1}", DataText.Instance.GetText(leagueData.NameAlias), leagueData.SubId);
        }

        /// <summary>
        /// 영웅타입 체크
        /// </summary>
        /// <param name="creatureType"></param>
        /// <returns></returns>
        public bool IsHero(CreatureType creatureType)
        {
            if(CreatureType.WARMACHINE <= creatureType && creatureType <= CreatureType.ARCANIST)
            {
                return true;
            }
            return false;
        }

        public string GetBaugaPageName(int index)
        {
            return titleStrings[index];
        }

        /// <summary>
        /// 시간 포맷
        /// </summary>
        /// <param name="time"></param>
        /// <param name="hours"></param>
        /// <param name="minute"></param>
        /// <param name="second"></param>
        public void GetTimeFormat(int time, ref int hours, ref int minute, ref int second)
        {
            if (0 < time)
            {
                hours = time / 3600;
                minute = time % 3600;
                if (0 < minute)
                {
                    minute = minute / 60;
                }
                second = time % 3600;
                if (0 < second)
                {
                    second = second % 60;
                }
            }
        }

    }
}//namespace TordeTec
