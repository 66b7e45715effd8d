/*
 * Drives the client's startup and connection flow and turns server result codes into popups for
 * the player. CheckLanguageSelection picks a language on first run and then connects through the
 * network manager. CheckUserIdExists, LoadDataFromCloud and the banned-character popup go through
 * ConnectToServer instead. ConnectToServer shows the user agreement when no Guid is stored, or
 * sends a connect request carrying it. GameStart marks the first launch, hides TempCanvas and
 * loads the Main scene, while CreateObjectPool preloads pooled prefabs and publishes progress.
 * Most methods read and save the clientStoredData held by DataGame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using GameStruct;
using UnityEngine.Events;

namespace TordeTec
{
    /// <summary>
    /// Overrides PreInit, Init and Release from SingletonObject; the session fields below are reset
    /// in PreInit and Release.
    /// </summary>
    public class DataPlay : SingletonObject<DataPlay>
    {
        /// <summary>
        /// Set true only by the last pool-creation callback; CreateObjectPool checks it to skip
        /// building the pools again.
        /// </summary>
        public bool IsCreatePool;
        /// <summary>
        /// True from GameStart onward; PreInit and Release both set it back to false.
        /// </summary>
        public bool connectDone;
        /// <summary>
        /// Reset to 0 in both PreInit and Release.
        /// </summary>
        public long BattleKey;

        /// <summary>
        /// Number of pool-creation callbacks received so far; it only grows, and it feeds
        /// CreatePoolProgress.
        /// </summary>
        private int createPoolCount = 0;
        /// <summary>
        /// Fraction of pool entries whose callbacks have fired, rising from 0 to 1.
        /// </summary>
        public float CreatePoolProgress { get; private set; }

        /// <summary>
        /// Opened by the OK button of the version-mismatch popup, just before the app quits.
        /// </summary>
        public string StoreURL
        {
            get
            {
                return "";
            }
        }

        public string StoreReviewURL
        {
            get
            {
                return "";
            }
        }

        /// <summary>
        /// Sets connectDone, records the first launch once, hides TempCanvas if it is present, then
        /// loads the Main scene through SceneUtil.
        /// </summary>
        public void GameStart()
        {
            connectDone = true;

            // FirstOpen is written and saved only on the first run, so later launches skip the
            // save.
            if (!SingletonObject<DataGame>.Instance.clientStoredData.FirstOpen)
            {
                SingletonObject<DataGame>.Instance.clientStoredData.FirstOpen = true;
                SingletonObject<DataGame>.Instance.SaveClientStoredData();
            }

            // GameObject.Find returns null when no active object has this name, hence the check;
            // once deactivated here, Find will no longer return the canvas.
            var tempCanvas = GameObject.Find("TempCanvas");
            if (null != tempCanvas)
            {
                tempCanvas.gameObject.SetActive(false);
            }

            SceneUtil.Loading("Main");
        }

        /// <summary>
        /// Returns early only after a finished run has set IsCreatePool.
        /// </summary>
        public void CreateObjectPool()
        {
            if (true == IsCreatePool)
            { return; }

            CreatePool();
        }

        void CreatePool()
        {
            // Multiplier for most pool sizes: at 1.0 the casts keep the listed counts, so (int)(20
            // * 1.0f) is 20, while 0.5 would give 10. Entries written without it keep a fixed
            // count.
            float perfValue = 1.0f;

            // Each tuple is the name or path passed to ObjectPool.CreatePool and the number of
            // instances to create for it.
            List<(string, int)> poolList = new List<(string, int)>
            {
                ("SoundObject", (int)(20 * perfValue)),

                ("TextNotify", (int)(10 * perfValue)),
                ("DamageNotify", (int)(10 * perfValue)),
                ("CriticalDamageNotify", (int)(10 * perfValue)),
                ("DamageHurtNotify", (int)(20 * perfValue)),
                ("SkillDamageNotify", (int)(20 * perfValue)),
                ("CriticalEffect", (int)(10 * perfValue)),
                ("SpriteNotify", (int)(10 * perfValue)),
                ("LevelText", 20),

                ("UIEffect/BalloonPopExplosion", (int)(10 * perfValue)),
                ("UIEffect/MagicCircleBlastYellow", (int)(20 * perfValue)),
                ("UIEffect/SparkleAreaYellow", (int)(10 * perfValue)),
                ("UIEffect/MagicEnchantRed", (int)(30 * perfValue)),
                ("UIEffect/MagicEnchantYellow", (int)(30 * perfValue)),
                ("UIEffect/MagicEnchantBlue", (int)(30 * perfValue)),
                ("UIEffect/MagicEnchantGreen", (int)(10 * perfValue)),
                ("UIEffect/MagicChargeYellow", (int)(4 * perfValue)),
                ("UIEffect/MagicPillarBlastBlue", (int)(10 * perfValue)),
                ("UIEffect/MagicPillarBlastYellow", (int)(10 * perfValue)),
                ("ItemFrame2", 10),
                ("ItemFrame2_Gray", 60),
                ("ItemFrame2_Green", 60),
                ("ItemFrame2_Blue", 60),
                ("ItemFrame2_Purple", 60),
                ("ItemFrame2_Yellow", 60),
                ("ItemFrame2_Red", 60),
                ("ItemFrame2_White", 60),
                ("ItemFrame2_Orange", 60),

                ("SkillHitEffect/SwordHitMagicYellow", 10),
                ("SkillHitEffect/SwordHitMagicRed", 10),
                ("SkillHitEffect/SwordHitMagicGreen", 10),
                ("SkillHitEffect/SwordHitMagicBlue", 10),
                ("Skill/fx2_splatter_red", 100),
                ("Skill/bleeding", 30),
                ("Skill/arrow", 10),
                ("Skill/firearrow", 10),
                ("Skill/pj1_slash_red", 10),
                ("Skill/fireball", 10),
                ("Skill/bluemoon_orc_mage_eff", 10),
                ("Skill/dynamite_bom", 10),
                ("Skill/orc_mage_eff", 10),
                ("Skill/pixie_heart", 10),
                ("Skill/poison_spider_wep", 10),
                ("Skill/skeleton_wizard_1_eff", 10),
                ("Skill/skeleton_wizard_2_eff", 10),
                ("Skill/skeleton_wizard_3_eff", 10),
                ("Skill/spider_wep", 10),
                ("Skill/lightning", 10),
                ("Skill/sound_wave", 10),
                ("Skill/dark_lightning", 10),
                ("Skill/tentacle", 10),
                ("Skill/master_of_death_1_eff", 20),
                ("Skill/master_of_death_2_eff", 20),
                ("Skill/blood_lance", 10),
                ("Skill/blood_lance_throw", 10),
                ("Skill/blood_magic_cast", 10),
                ("Skill/blood_needle", 10),
                ("Skill/ancient_eye_skill", 10),
                ("Skill/anubis_skill", 10),
                ("Skill/blue_flame_skill", 10),
                ("Skill/golem_skill", 10),
                ("Skill/summoner_attack_down", 10),
                ("Skill/summoner_attack_up", 10),
                ("Skill/summoner_beam", 2),
                ("Skill/summoner_buff_cancel", 10),
                ("Skill/summoner_damage_bounce", 10),
                ("Skill/summoner_distortion", 10),
                ("Skill/summoner_divine_arrow", 10),
                ("Skill/summoner_eletric_shock", 10),
                ("Skill/summoner_fire_sword", 2),
                ("Skill/summoner_flame", 10),
                ("Skill/summoner_giant_thorn", 10),
                ("Skill/summoner_giants_strike", 2),
                ("Skill/summoner_glacier", 2),
                ("Skill/summoner_gods_wand", 10),
                ("Skill/summoner_greatsword", 2),
                ("Skill/summoner_ground_shockwave", 2),
                ("Skill/summoner_heal", 10),
                ("Skill/summoner_ice_crash", 2),
                ("Skill/summoner_ice_dragon", 2),
                ("Skill/summoner_Icelake", 2),
                ("Skill/summoner_ignite", 10),
                ("Skill/summoner_meteor", 2),
                ("Skill/summoner_poison_bomb", 10),
                ("Skill/summoner_purification", 10),
                ("Skill/summoner_reflect", 10),
                ("Skill/summoner_ruler_of_sea", 2),
                ("Skill/summoner_shock", 10),
                ("Skill/summoner_smite", 2),
                ("Skill/summoner_speed_up", 10),
                ("Skill/summoner_treatment", 10),
                ("Skill/summoner_water_dragon", 2),
                ("Skill/summoner_ectronic_spear", 2),
                ("Skill/summoner_sword_trap", 2),
                ("Skill/summoner_cross", 2),
                ("Skill/summoner_needle_rain", 2),
                ("Skill/summoner_shoot", 2),

                ("Hit/summoner_flamepad", 2),
                ("Hit/summoner_invincible", 10),
                ("Hit/summoner_vertigo", 10),
                ("Hit/summoner_poison_hit", 10),
                ("Hit/bluemoon_orc_mage_eff_hit", 10),
                ("Hit/dynamite_explosion", 10),
                ("Hit/master_of_death_1_hit", 20),
                ("Hit/master_of_death_2_hit", 20),
                ("Hit/orc_mage_hit", 10),
                ("Hit/poison_spider_wep_crash", 10),
                ("Hit/skeleton_wizard_1_hit", 10),
                ("Hit/skeleton_wizard_2_hit", 10),
                ("Hit/skeleton_wizard_3_hit", 10),
                ("Hit/spider_wep_crash", 10),


                ("Effect/fx_teleport", 20),
                ("Effect/fx_portal", 1),
                ("Effect/fx_darkPortal", 1),
                
                ("Hero/Archer", 2),
                ("Hero/Assassin", 2),
                ("Hero/Mage", 2),
                ("Hero/Swordman", 2),
                ("Hero/Warrior", 2),

                ("Pet/DragonGold", 2),
                ("Pet/WispFire", 2),
                ("Pet/DragonRed", 2),
                ("Pet/DragonSilver", 2),
                ("Pet/DragonBlack", 2),
                ("Pet/DragonBlue", 2),
                ("Pet/DragonGreen", 2),
                ("Pet/WispWind", 2),
                ("Pet/WispEarth", 2),
                ("Pet/DragonBronze", 2),
                ("Pet/WispWater", 2),
                ("Pet/DragonNight", 2),

                ("Pet/dlc_p001", 2),
                ("Pet/dlc_p002", 2),
                ("Pet/dlc_p003", 2),
                ("Pet/dlc_p004", 2),

                ("EnemyHero/EnemyArcher", 1),
                ("EnemyHero/EnemyAssassin", 1),
                ("EnemyHero/EnemyMage", 1),
                ("EnemyHero/EnemySwordman", 1),
                ("EnemyHero/EnemyWarrior", 1),
                ("EnemyHero/CharacterArcher", 1),
                ("EnemyHero/CharacterAssassin", 1),
                ("EnemyHero/CharacterMage", 1),
                ("EnemyHero/CharacterSwordman", 1),
                ("EnemyHero/CharacterWarrior", 1),

                ("Monster/ActBoss_Troll3", 1),
                ("Monster/ActBoss_OverlordOfDeath1", 1),
                ("Monster/ActBoss_VampireLord", 1),
                ("Monster/ActBoss_Anubis", 1),
            };

            // One CreatePool call per entry, and each call supplies a callback that advances the
            // shared counter.
            foreach (var pool in poolList)
            {
                SingletonObject<ObjectPool>.Instance.CreatePool(pool.Item1, pool.Item2, () =>
                {
                    // Progress is counted per entry, not per instance, so an entry of 100 and an
                    // entry of 1 each add the same step.
                    createPoolCount++;
                    // Both operands are cast to float so the division is not integer division;
                    // with 4 entries, the second callback sets 0.5.
                    CreatePoolProgress = (float)createPoolCount / (float)poolList.Count;

                    // IsCreatePool turns true only once every entry has reported back; if any
                    // callback never fires, it stays false.
                    if (createPoolCount >= poolList.Count)
                        IsCreatePool = true;
                });
            }
        }

        /// <summary>
        /// Only marks the singleton as initialized; no other setup happens here.
        /// </summary>
        protected override void Init()
        {
            IsInitialized = true;
        }

        /// <summary>
        /// Maps a server result code to the popup the player sees. Each case picks a DataText key,
        /// and only the duplicate-nickname and ban cases attach button actions.
        /// </summary>
        public void OnPacketFail(PACKET_RESULT result)
        {
            switch (result)
            {
                // Duplicate nickname: OK quits the application, and no handler is given for
                // Cancel.
                case PACKET_RESULT.FAIL_EVENT_DUPLICATED_NICK:
                    {
                        Popup.ShowOKCancel(
                            Popup.ExpandedSize,
                            SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_CONNECT_DUPLICATED_TITLE"),
                            SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_CONNECT_DUPLICATED_DESC"),
                            TextAlignmentOptions.MidlineLeft,
                            () =>
                            {
                                Application.Quit();
                            },
                            null,
                            okAlias: "TEXT_OK", cancelAlias: "TEXT_CANCEL");
                        break;
                    }
                // Both admin-ban results use the same layout: OK quits the application, and no
                // handler is given for Cancel.
                case PACKET_RESULT.FAIL_BANNED_BY_ADMIN:
                    {
                        Popup.ShowOKCancel(
                            Popup.DefaultSize,
                            SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_CONNECT_BANNED_TITLE"),
                            SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_CONNECT_BANNED_DESC"),
                            TextAlignmentOptions.Midline,
                            () =>
                            {
                                Application.Quit();
                            },
                            null,
                            okAlias: "TEXT_OK", cancelAlias: "TEXT_CANCEL");
                        break;
                    }
                case PACKET_RESULT.FAIL_BANNED_BY_ADMIN_TEMP:
                    {
                        Popup.ShowOKCancel(
                            Popup.DefaultSize,
                            SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_CONNECT_BANNED_TEMP_TITLE"),
                            SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_CONNECT_BANNED_TEMP_DESC"),
                            TextAlignmentOptions.Midline,
                            () =>
                            {
                                Application.Quit();
                            },
                            null,
                            okAlias: "TEXT_OK", cancelAlias: "TEXT_CANCEL");
                        break;
                    }
                // Banned character: OK drafts a support email and quits, while Cancel resets the
                // stored client data and connects again.
                case PACKET_RESULT.FAIL_BANNED_CHAR_BY_ADMIN:
                    {
                        Popup.ShowOKCancel(
                            Popup.DefaultSize,
                            SingletonObject<DataText>.Instance.GetText("TEXT_INVALID_USER_ID_TITLE"),
                            SingletonObject<DataText>.Instance.GetText("TEXT_INVALID_USER_ID_DESC"),
                            TextAlignmentOptions.Midline,
                            () =>
                            {
                                string email = "help@support.example";
                                // Subject and body go through EscapeUrl so that spaces and line
                                // breaks survive inside the mailto query string.
                                string subject = EscapeUrl(SingletonObject<DataText>.Instance.GetText("TEXT_REPORT_TITLE"));
                                // Appends the player's nickname, device model and operating system
                                // after a divider line under the localized report text.
                                string body = EscapeUrl(SingletonObject<DataText>.Instance.GetText("TEXT_REPORT_BODY")
                                    + "\n\n\n\n________\nGame : DeskHeroes\n\nNickname : " + SingletonObject<Player>.Instance.UserName
                                    + "\n\nDevice Model : " + SystemInfo.deviceModel
                                    + "\n\nDevice OS : " + SystemInfo.operatingSystem
                                    + "\n\n________\n");
                                // The mail client is opened first and Quit runs right after,
                                // inside the same handler.
                                Application.OpenURL("mailto:" + email + "?subject=" + subject + "&body=" + body);
                                Application.Quit();
                            },
                            () =>
                            {
                                // Resets stored data, reapplies the language and saves before
                                // connecting, so ConnectToServer reads the reset Guid; if that
                                // Guid is empty, it shows the user agreement instead of sending a
                                // request.
                                SingletonObject<DataGame>.Instance.clientStoredData.Init();
                                SingletonObject<DataGame>.Instance.clientStoredData.SetLanguage();
                                SingletonObject<DataGame>.Instance.SaveClientStoredData();
                                ConnectToServer();
                            },
                            okAlias: "TEXT_CC_QUESTION", cancelAlias: "TEXT_CREATE_NEW_CHARACTER");
                        break;
                    }
                // This result shows no popup at all.
                case PACKET_RESULT.FAIL_APP_VIOLATION:
                    {
                        break;
                    }
                case PACKET_RESULT.FAIL_UNKNOWN:
                case PACKET_RESULT.FAIL_DBERROR:
                    {
                        // Unknown and database failures share the generic error text.
                        Popup.ShowNotification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_ERROR"));
                        break;
                    }
                case PACKET_RESULT.FAIL_PACKET_PARAMETER_INVALID:
                    {
                        Popup.ShowNotification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_INVALID_PARAMETER"));
                        break;
                    }
                case PACKET_RESULT.SUCCESS_REPORT_CHAT_VIOLATION:
                case PACKET_RESULT.SUCCESS_REPORT_NICKNAME_VIOLATION:
                    {
                        // These two success results also arrive here and get a confirmation
                        // message rather than an error.
                        Popup.ShowNotification(SingletonObject<DataText>.Instance.GetText("TEXT_REPORT_CHAT_VIOLATION_OK"));
                        break;
                    }
                // All five of these membership conflicts collapse into one message.
                case PACKET_RESULT.FAIL_ALREADY_JOINED_GUILD:
                case PACKET_RESULT.FAIL_ALREADY_JOINED_ANOTHER_GUILD:
                case PACKET_RESULT.FAIL_ALREADY_WAITING_IN_OTHER_GUILD:
                case PACKET_RESULT.FAIL_ALREADY_WAITING_IN_SAME_GUILD:
                case PACKET_RESULT.FAIL_ALREADY_GUILD_MASTER:
                    {
                        Popup.ShowNotification(SingletonObject<DataText>.Instance.GetText("COMMON_GUILD_FAIL_GUILD_ALREADY_JOINED"));
                        break;
                    }
                case PACKET_RESULT.FAIL_GUILD_NOT_JOIN_COOL_TIME:
                case PACKET_RESULT.FAIL_GUILD_LEAVE_COOL_TIME:
                    {
                        Popup.ShowNotification(SingletonObject<DataText>.Instance.GetText("COMMON_GUILD_FAIL_REJOINED_TIME_LIMIT"));
                        break;
                    }
                case PACKET_RESULT.FAIL_GUILD_FULL:
                case PACKET_RESULT.FAIL_GUILD_MAX_MEMBER:
                case PACKET_RESULT.FAIL_WAITING_LIST_FULL:
                    {
                        Popup.ShowNotification(SingletonObject<DataText>.Instance.GetText("COMMON_GUILD_FAIL_GUILD_MEMBER_FULL"));
                        break;
                    }
                // These numeric codes all share one message key.
                case (PACKET_RESULT)71:
                case (PACKET_RESULT)84:
                case (PACKET_RESULT)92:
                case (PACKET_RESULT)94:
                case (PACKET_RESULT)97:
                case (PACKET_RESULT)100:
                case (PACKET_RESULT)105:
                    {
                        Popup.ShowNotification(SingletonObject<DataText>.Instance.GetText("COMMON_GUILD_FAIL_NOT_GUILD_MEMBER"));
                        break;
                    }
                case PACKET_RESULT.FAIL_NOT_WAITING_LIST:
                case PACKET_RESULT.FAIL_GUILD_CANCEL:
                    {
                        Popup.ShowNotification(SingletonObject<DataText>.Instance.GetText("COMMON_GUILD_FAIL_NOT_IN_WAITING_LIST"));
                        break;
                    }
                case PACKET_RESULT.FAIL_WAITING_LIST_FAIL_ALREADY_JOINED:
                case PACKET_RESULT.FAIL_ALREADY_IN_WAITING_LIST:
                    {
                        Popup.ShowNotification(SingletonObject<DataText>.Instance.GetText("APPLY_GUILD_FAIL_ALREADY_IN_WAITING_LIST"));
                        break;
                    }
                case (PACKET_RESULT)74:
                case (PACKET_RESULT)75:
                case (PACKET_RESULT)78:
                case (PACKET_RESULT)88:
                case (PACKET_RESULT)90:
                case (PACKET_RESULT)93:
                case (PACKET_RESULT)95:
                case (PACKET_RESULT)98:
                case (PACKET_RESULT)101:
                    {
                        Popup.ShowNotification(SingletonObject<DataText>.Instance.GetText("COMMON_GUILD_FAIL_NO_AUTHORITY"));
                        break;
                    }
                case PACKET_RESULT.FAIL_GUILD_MSG_ZERO:
                case PACKET_RESULT.FAIL_GUILD_NOTICE_INVALID:
                    {
                        Popup.ShowNotification(SingletonObject<DataText>.Instance.GetText("COMMON_GUILD_FAIL_INVALID_NOTICE"));
                        break;
                    }
                // Codes in this group use the enum's own name as the text key; for a value with no
                // named member, ToString yields its digits, so the digits become the key.
                case (PACKET_RESULT)60:
                case (PACKET_RESULT)61:
                case (PACKET_RESULT)63:
                case (PACKET_RESULT)67:
                case (PACKET_RESULT)68:
                case (PACKET_RESULT)76:
                case (PACKET_RESULT)82:
                case (PACKET_RESULT)83:
                case (PACKET_RESULT)85:
                case (PACKET_RESULT)87:
                case (PACKET_RESULT)89:
                case (PACKET_RESULT)91:
                case (PACKET_RESULT)99:
                case (PACKET_RESULT)102:
                case (PACKET_RESULT)103:
                case (PACKET_RESULT)104:
                case (PACKET_RESULT)107:
                case (PACKET_RESULT)108:
                    {
                        Popup.ShowNotification(SingletonObject<DataText>.Instance.GetText(result.ToString()));
                        break;
                    }
                case (PACKET_RESULT)10:
                case (PACKET_RESULT)11:
                case (PACKET_RESULT)12:
                case (PACKET_RESULT)41:
                case (PACKET_RESULT)42:
                case (PACKET_RESULT)43:
                case (PACKET_RESULT)44:
                case (PACKET_RESULT)51:
                case (PACKET_RESULT)52:
                case (PACKET_RESULT)53:
                case (PACKET_RESULT)54:
                case (PACKET_RESULT)55:
                case (PACKET_RESULT)56:
                case (PACKET_RESULT)57:
                    {
                        // The key is built from a prefix, so a member named X looks up
                        // TEXT_NOTIFICATION_X.
                        string str = "TEXT_NOTIFICATION_" + result.ToString();
                        Popup.ShowNotification(SingletonObject<DataText>.Instance.GetText(str));
                        break;
                    }
                default:
                    {
                        // Any code without a case shows its raw number; a result of 200, for
                        // example, displays ErrorCode:200.
                        Popup.ShowNotification(string.Format("ErrorCode:{0}", (int)result));
                        break;
                    }
            }
        }

        /// <summary>
        /// Chooses a language on the first run, then always hands off to
        /// NetworkManager.ConnectToServer, not to this class's own ConnectToServer.
        /// </summary>
        public void CheckLanguageSelection()
        {
            // ReservedBoolValues[3] serves as the language-already-chosen flag; it is set and
            // saved below, so this block runs once per stored data set.
            if (SingletonObject<DataGame>.Instance.clientStoredData.ReservedBoolValues[3] == false)
            {
                Language language;
                string source;
                // The order is Steam first, then the OS, then LanguageResolver.FallbackDefault; a
                // resolver returning Language.None had no answer.
                var steamLang = LanguageResolver.FromSteam();
                if (steamLang != Language.None)
                {
                    language = steamLang;
                    source = "steam";
                }
                else
                {
                    var osLang = LanguageResolver.FromSystem();
                    if (osLang != Language.None)
                    {
                        language = osLang;
                        source = "os";
                    }
                    else
                    {
                        language = LanguageResolver.FallbackDefault;
                        source = "default";
                    }
                }

                SingletonObject<DataGame>.Instance.clientStoredData.Language = language;
                SingletonObject<DataGame>.Instance.clientStoredData.ReservedBoolValues[3] = true;
                SingletonObject<DataGame>.Instance.SaveClientStoredData();
                // Logs the chosen language, where it came from, and the raw system language for
                // comparison.
                UnityEngine.Debug.Log($"[Language] first-run auto-select: {language} (source={source}, os={Application.systemLanguage})");
            }

            // Runs on every call, including calls where the language was already chosen earlier.
            SingletonObject<NetworkManager>.Instance.ConnectToServer();
        }

        /// <summary>
        /// OK opens StoreURL and quits the application; no handler is given for Cancel.
        /// </summary>
        public void VersionNotMatched()
        {
            Popup.ShowOKCancel(
                Popup.DefaultSize,
                SingletonObject<DataText>.Instance.GetText("TEXT_NOTMATCH_VERSION_TITLE"),
                SingletonObject<DataText>.Instance.GetText("TEXT_NOTMATCH_VERSION_CONTENT_1"),
                TextAlignmentOptions.Midline,
                () =>
                {
                    Application.OpenURL(StoreURL);
                    Application.Quit();
                },
                null,
                okAlias: "TEXT_OK", cancelAlias: "TEXT_CANCEL");
        }

        /// <summary>
        /// Connects only when a Guid is stored; with none, this method does nothing.
        /// </summary>
        public void CheckUserIdExists()
        {
            if (!string.IsNullOrEmpty(SingletonObject<DataGame>.Instance.clientStoredData.Guid))
            {
                ConnectToServer();
            }
        }

        /// <summary>
        /// Calls NetworkManager.Loading(true), sets a language when it is still None, then
        /// connects.
        /// </summary>
        public void LoadDataFromCloud()
        {
            SingletonObject<NetworkManager>.Instance.Loading(true);

            if (Language.None == SingletonObject<DataGame>.Instance.clientStoredData.Language)
            {
                SingletonObject<DataGame>.Instance.clientStoredData.SetLanguage();
            }

            ConnectToServer();
        }

        /// <summary>
        /// Without a stored Guid, this shows the user agreement and sends nothing; otherwise
        /// ConnectReq sends the stored Guid.
        /// </summary>
        public void ConnectToServer()
        {
            if (string.IsNullOrEmpty(SingletonObject<DataGame>.Instance.clientStoredData.Guid))
            {
                // Needs an active object named TempCanvas, because Find returns null otherwise and
                // the SetParent call below would throw; GameStart deactivates that object.
                var tempCanvas = GameObject.Find("TempCanvas");

                GameObject userAgreementObj = Instantiate(
                    SingletonObject<ResourceManager>.Instance.GetResource<GameObject>("UserAgreement"), transform);
                // Passing false for worldPositionStays keeps the prefab's local position, scale
                // and anchors relative to the canvas, instead of preserving its world placement.
                userAgreementObj.transform.SetParent(tempCanvas.transform, false);
                Popup.SetCanvas();
                return;
            }

            SendPacket.Connect.ConnectReq(
                SingletonObject<DataGame>.Instance.clientStoredData.Guid);
        }

        /// <summary>
        /// Returns connectDone and BattleKey to the values PreInit sets, and clears the events
        /// registered on CurrentVisibleAreaChange.
        /// </summary>
        protected override void Release()
        {
            connectDone = false;
            BattleKey = 0;

            CurrentVisibleAreaChange.ClearEvent();
            CurrentVisibleAreaChange = new RectTransform();
        }

        protected override void PreInit()
        {
            BattleKey = 0;
            // NeverSleep stops the device screen from dimming or sleeping while the app runs.
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            connectDone = false;
        }

        /// <summary>
        /// Holder for a RectTransform that carries events; Release clears its events.
        /// </summary>
        public EventableType<RectTransform> CurrentVisibleAreaChange = new RectTransform();
        private Vector3 l_notify_pos = new Vector3(-274.75f, 0f, 0f);
        private Vector3 r_notify_pos = new Vector3(274.75f, 0f, 0f);

        /// <summary>
        /// UnityWebRequest.EscapeURL encodes spaces as '+', and mailto URIs do not read '+' as a
        /// space. A literal '+' is already escaped as %2B, so the Replace only touches spaces: 'Bug
        /// report' becomes 'Bug+report', then 'Bug%20report'.
        /// </summary>
        internal static string EscapeUrl(string url)
        {
            return UnityWebRequest.EscapeURL(url).Replace("+", "%20");
        }
    }
}
