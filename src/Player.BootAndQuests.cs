/*
 * Runs the player's boot sequence, either offline from locally stored data or online through a
 * retrying server login coroutine, and handles paid assist-option rerolls and achievement (quest)
 * progress. Both boot paths end in initGame, which builds the first-stage achievement lookup that
 * DoQuest needs and then sets connectSuccessReceived, so later start calls do nothing. Online,
 * onlineBootRoutine loops on login attempts with exponential backoff. Account-block, maintenance
 * and version-gate errors are routed to popups, and connection troubleshooting hints go to
 * ServerStatePopup. DoQuest and CheckAchievementCompleted call each other, so completing the last
 * beginner quest also advances achievement 1.
 */
namespace TordeTec
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Cryptography;
    using DG.Tweening;
    using GameStruct;
    using Kirurobo;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Spine;
    using Spine.Unity;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    public partial class Player : SingletonObject<Player>
    {
        public void DrawAssistOption(int shopId, int count)
        {
            // While a high-grade result is pending, every call is a no-op; the flag is set further
            // down when a roll reaches HERO_0 or above.
            if (assistOptionLocked)
            {
                return;
            }

            int pageIndex = UserProperty.AssistOptionPage;
            ShopData shopData = commonData.GetShopData(ShopType.ASSIST_OPTION, shopId);
            // Locked slots are counted once up front only to work out the price; the reroll loop
            // below re-reads each slot's lock state.
            int lockedSlotCount = 0;
            int availableSlotCount = GetAvailableAssistOptionSlotCount();
            for (int i = 0; i < availableSlotCount; ++i)
            {
                AssistOptionProperty prop = Storage.GetAssistOptionByIndex(pageIndex, i);
                if (prop != null && 0 < prop.Locked)
                {
                    lockedSlotCount++;
                }
            }
            // The cost scales with the unlocked slots: with 6 available slots of which 2 are
            // locked, 4 slots are rerolled and each draw costs PriceValue * 4.
            int requestSlotCount = availableSlotCount - lockedSlotCount;
            if (requestSlotCount < 1)
            {
                Popup.Notification(DataText.Instance.GetText(TextType.TEXT_TATTOO_ALL_SLOT_LOCKED));
                return;
            }
            List<AssistOptionData> assistOptionDatas = commonData.GetAssistOptionDatas();
            RandomBoxData randomBoxData = commonData.GetRandomBoxData(shopData.Reward.DataId);
            int requestPrice = shopData.PriceValue * requestSlotCount;
            // Each iteration is one paid draw that rerolls every unlocked slot; it stops early on
            // an unsupported currency, too little grocery, or a high-grade hit.
            for (int drawCount = 0; drawCount < count; ++drawCount)
            {
                // Only grocery-priced shop entries are handled; any other price type ends the loop
                // before anything is charged.
                if (ItemType.PK_GROCERY != shopData.PriceType)
                {
                    break;
                }

                ItemProperty groceryProp = Storage.GetItem(ItemType.PK_GROCERY, shopData.PriceDataId);
                if (groceryProp == null || groceryProp.Count < requestPrice)
                {
                    Popup.Notification(DataText.Instance.GetText(TextType.TEXT_NOTIFICATION_NOT_ENOUGH_GROCERY));
                    break;
                }
                // The full price is deducted before any slot is rolled, so a draw that stops
                // partway through the slots has still been paid in full.
                Storage.UpdateItem(ItemType.PK_GROCERY, shopData.PriceDataId, -requestPrice, false);
                for (int i = 0; i < availableSlotCount; ++i)
                {
                    AssistOptionProperty prop = Storage.GetAssistOptionByIndex(pageIndex, i);
                    if (prop != null && 0 < prop.Locked)
                    {
                        continue;
                    }
                    // Weighted grade roll: starting at GRADE1, each weight that the roll is not
                    // below is subtracted and the grade steps up one. With weights {60,30,10} and
                    // roll 75, 75 >= 60 leaves 15 at GRADE2, and 15 < 30 stops there.
                    ItemGrade itemGrade = ItemGrade.GRADE1;
                    float prob = UnityEngine.Random.Range(0, randomBoxData.TotalGradeProb);
                    foreach (int gradeProb in randomBoxData.GradeProbs)
                    {
                        if (prob < gradeProb)
                        {
                            break;
                        }
                        prob -= gradeProb;
                        itemGrade++;
                    }
                    // The integer Random.Range excludes its upper bound, so dataId covers 1
                    // through assistOptionDatas.Count inclusive.
                    int dataId = UnityEngine.Random.Range(1, assistOptionDatas.Count + 1);
                    ItemClass itemClass = SingletonObject<DataGame>.Instance.GetItemClass(itemGrade);
                    AssistOptionData optionData = commonData.GetAssistOptionData(dataId);
                    // GradeValueList holds one ceiling per item class from COMMON_0 upward, and
                    // each class's range starts just above the previous class's ceiling. With
                    // ceilings {5,10,20} and the second class, min is 6 and max is 11, so the
                    // value lands in 6..10.
                    int abilityMax = optionData.GradeValueList[(int)itemClass - (int)ItemClass.COMMON_0] + 1;
                    int abilityMin = 1;
                    if (ItemClass.COMMON_0 < itemClass)
                    {
                        abilityMin = optionData.GradeValueList[(int)itemClass - (int)ItemClass.COMMON_0 - 1] + 1;
                    }
                    int abilityValue = UnityEngine.Random.Range(abilityMin, abilityMax);
                    // An empty slot gets a new record on the current page with Locked 0; an
                    // existing unlocked slot is overwritten in place.
                    if (prop == null)
                    {
                        prop = new AssistOptionProperty
                        {
                            UserNo = UserNo,
                            PageIndex = (byte)pageIndex,
                            SlotIndex = (byte)i,
                            DataId = optionData.Id,
                            Grade = (short)itemGrade,
                            AbilityValue = abilityValue,
                            Locked = 0,
                        };
                        Storage.AddAssistOption(pageIndex, prop);
                    }
                    else
                    {
                        Storage.UpdateAssistOption(pageIndex, i, dataId, (short)itemGrade, abilityValue);
                    }
                    bool isTestMode = SingletonObject<DataGame>.Instance.IsTestMode;
                    // A HERO_0-or-higher result freezes further rerolls until assistOptionLocked
                    // is cleared elsewhere, and notifies listeners with the option id, slot and
                    // class. The break leaves the remaining slots of this draw with their previous
                    // options, and the check after the slot loop ends all remaining draws.
                    if (ItemClass.HERO_0 <= itemClass)
                    {
                        assistOptionLocked = true;
                        if (null != HigherAssistOptionAcquisitionEvent)
                        {
                            HigherAssistOptionAcquisitionEvent(dataId, i, itemClass);
                        }
                        break;
                    }
                }
                if (assistOptionLocked)
                {
                    break;
                }
            }
            // Ability totals are recomputed and listeners are notified after the loop, even when
            // no draw went through.
            updateAbilityOption();

            if (null != AssistOptionChangedEvent)
            {
                AssistOptionChangedEvent();
            }
        }

        /// <summary>
        /// Adds count to an achievement's progress and marks it finished once the requirement for
        /// its current SubId is met. Progress is keyed by the achievement's first-stage data from
        /// achievementFirstDatas, so ids missing from that map, or calls made before initGame fills
        /// it, are ignored.
        /// </summary>
        public void DoQuest(int achievementId, int count = 1)
        {
            if (achievementFirstDatas == null || achievementFirstDatas.Count == 0)
            {
                return;
            }

            AchievementData achievementData = null;
            if (achievementFirstDatas.ContainsKey(achievementId))
            {
                achievementData = achievementFirstDatas[achievementId];
            }

            if (achievementData == null)
            {
                return;
            }

            DateTime serverTime = SingletonObject<DataServer>.Instance.GetServerTime();
            AchievementProperty achievementProp = Storage.GetAchievement(achievementId);
            // A first call creates the record with RepeatCount equal to count. A call with count 0
            // therefore creates it at zero progress.
            if (achievementProp == null)
            {
                achievementProp = new AchievementProperty
                {
                    UserNo = UserNo,
                    Id = achievementId,
                    SubId = achievementData.SubId,
                    RepeatCount = count,
                    Finished = 0,
                    ResetTime = serverTime
                };

                Storage.AddAchievement(achievementProp);
            }
            else
            {
                // Finished value 2 ends all further progress. A daily achievement already at 1
                // also stops counting, while other types keep accumulating past completion.
                if (2 == achievementProp.Finished)
                {
                    return;
                }

                if (AchievementType.DAILY == achievementData.Type && 1 == achievementProp.Finished)
                {
                    return;
                }

                Storage.UpdateAchievementRepeatCount(achievementId, achievementProp.RepeatCount + count);
            }

            // The record is read again so the check below sees the stored count and SubId after
            // the add or update.
            achievementProp = Storage.GetAchievement(achievementId);
            AchievementData croppedData = commonData.GetAchievementData(achievementProp.Id, achievementProp.SubId);

            if (croppedData == null)
            {
                return;
            }

            // The requirement comes from the data row for the record's current SubId, which can
            // differ from the first-stage row used for the type check.
            if (croppedData.RepeatCount <= achievementProp.RepeatCount)
            {
                Storage.UpdateAchievementReward(achievementProp.Id, (byte)1, serverTime);

                // Title-level achievements grant their reward right away. If the record is still
                // marked 1 afterwards, a zero-count call re-checks the next stage without adding
                // progress, and this repeats for each further stage already met.
                if (AchievementType.CHARACTERTITLE_LEVEL == achievementData.Type)
                {
                    GiveAchievementReward(achievementId, 1);

                    if (null != CharacterTitleLevelChangedEvent)
                    {
                        CharacterTitleLevelChangedEvent();
                    }

                    achievementProp = Storage.GetAchievement(achievementId);
                    if (achievementProp != null && 1 == achievementProp.Finished)
                    {
                        DoQuest(achievementId, 0);
                    }
                }
            }

            // Called on every progress update so that finishing the last beginner quest
            // immediately advances achievement 1.
            CheckAchievementCompleted();
        }

        /// <summary>
        /// Asks ContentsNotification to re-evaluate the ads buff and each achievement-category
        /// badge.
        /// </summary>
        void checkNotification()
        {
            SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.BUFF_ADS_READY);
            SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.ACHIEVEMENT_DAILY_COMPLETED);
            SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.ACHIEVEMENT_REPEAT_COMPLETED);
            SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.ACHIEVEMENT_PERMANENT_COMPLETED);
            SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.ACHIEVEMENT_PASS_COMPLETED);
            SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.ACHIEVEMENT_EVENT_PASS_COMPLETED);
            SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.ACHIEVEMENT_EVENT_COMPLETED);
            SingletonObject<ContentsNotification>.Instance.UpdateNotification(NotificationType.ACHIEVEMENT_VIP_COMPLETED);
        }

        /// <summary>
        /// Once every beginner quest from BEGINNER_QUEST_FIRST up to, but not including,
        /// BEGINNER_QUEST_END has a record with nonzero Finished, one progress step is added to
        /// achievement 1.
        /// </summary>
        public void CheckAchievementCompleted()
        {
            AchievementProperty firstProp = Storage.GetAchievement(1);
            // Once achievement 1 is finished, the check stops; this also ends the recursion
            // through DoQuest, which calls back here.
            if (firstProp != null && 0 != firstProp.Finished)
            {
                return;
            }

            AchievementDataId achievementDataId = AchievementDataId.BEGINNER_QUEST_FIRST;
            // The loop breaks at the first quest with no record or with Finished 0. The counter
            // equals BEGINNER_QUEST_END only when none of them broke it.
            for (; achievementDataId < AchievementDataId.BEGINNER_QUEST_END; ++achievementDataId)
            {
                AchievementProperty achievementProp = Storage.GetAchievement((int)achievementDataId);
                if (achievementProp == null || 0 == achievementProp.Finished)
                {
                    break;
                }
            }

            if (AchievementDataId.BEGINNER_QUEST_END == achievementDataId)
            {
                DoQuest(1, 1);
            }
        }

        /// <summary>
        /// Returns 0 when the achievement has no stored record yet.
        /// </summary>
        int getAchievementRepeatCount(AchievementDataId achievementDataId)
        {
            var ret = 0;
            var achievementProp = Storage.GetAchievement((int)achievementDataId);
            if (achievementProp != null)
            {
                ret = achievementProp.RepeatCount;
            }

            return ret;
        }

        /// <summary>
        /// Records the highest stage cleared in a dungeon. An existing record is only ever raised,
        /// never lowered, and a first clear creates one. Stage is narrowed to short for storage.
        /// </summary>
        public void UpdateDungeonClear(int dungeonId, int stage)
        {
            DungeonProperty dungeonProp = Storage.GetDungeon(dungeonId);

            if (null != dungeonProp)
            {
                if (dungeonProp.ClearStage < stage)
                {
                    Storage.UpdateDungeon(dungeonId, (short)stage);
                }
            }
            else
            {
                DungeonProperty dungeon = new DungeonProperty
                {
                    UserNo = UserNo,
                    DataId = dungeonId,
                    ClearStage = (short)stage,
                };

                Storage.AddDungeon(dungeon);
            }
        }

        /// <summary>
        /// NONE acts as "check everything". Only the ranking-rating achievement is handled, and its
        /// progress catches up to the current rating by the difference: rating 1500 against a count
        /// of 1200 adds 300. A lower rating never reduces progress.
        /// </summary>
        void checkAchievementRepeatCount(AchievementDataId achievementDataId)
        {
            if (AchievementDataId.RANKING_RATING == achievementDataId || AchievementDataId.NONE == achievementDataId)
            {
                int repeatCount = getAchievementRepeatCount(AchievementDataId.RANKING_RATING);
                int rating = Storage.RankingProp.Rating;
                if (repeatCount < rating)
                {
                    DoQuest((int)AchievementDataId.RANKING_RATING, rating - repeatCount);
                }
            }
        }

        void initGame()
        {
            // Maps each achievement group to the first entry its dictionary enumerates. If two
            // groups yield the same first id, the first one seen is kept.
            achievementFirstDatas = new Dictionary<int, AchievementData>();
            foreach (Dictionary<int, AchievementData> achievementData in commonData.GetAchievementDatas().Values)
            {
                AchievementData firstData = achievementData.Values.FirstOrDefault();
                if (firstData != null && !achievementFirstDatas.ContainsKey(firstData.Id))
                {
                    achievementFirstDatas.Add(firstData.Id, firstData);
                }
            }

            // Any exception thrown during the boot steps below closes the application.
            try
            {
                initContentQuota();

                checkHeroCollectionAchievement();

                AutoHeroSynthesis = SingletonObject<DataGame>.Instance.clientStoredData.AutoHeroSynthesis;

                updateAbilityOption();

                checkAchievementRepeatCount(AchievementDataId.NONE);

                // Refreshes every notification type from BUFF_ADS_READY up to, but not including,
                // MAX.
                for (NotificationType notificaionType = NotificationType.BUFF_ADS_READY; notificaionType < NotificationType.MAX; ++notificaionType)
                {
                    SingletonObject<ContentsNotification>.Instance.UpdateNotification(notificaionType);
                }

                SingletonObject<BinaryLog>.Instance.ResetPrevSaveTime();

                // Offline reward and league-finish checks run locally only in offline mode.
                if (!OnlineMode.Enabled)
                {
                    GiveOfflineReward();
                }

                AdjustMaxHeroAbility();

                if (!OnlineMode.Enabled)
                {
                    checkLeagueBattleFinished();
                }

                SingletonObject<DataPlay>.Instance.GameStart();
                // Set last, after the game has started, so that StartOfflineGame and
                // StartOnlineGame return early on any later call.
                connectSuccessReceived = true;
            }
            catch (Exception ex)
            {
                Application.Quit();
            }
        }

        void updateStoredData()
        {
            // Stamps the property storage version on the client data and persists it, as
            // StartOfflineGame does before initGame.
            SingletonObject<DataGame>.Instance.clientStoredData.PropertyStorageVer = 26;
            SingletonObject<DataGame>.Instance.SaveClientStoredData();
        }

        /// <summary>
        /// Boots without a server by using a placeholder server (level 1, number 1), battle key 0
        /// and the local clock as server time. It then loads the saved storage or builds a default
        /// one, normalizes it and starts the game.
        /// </summary>
        public void StartOfflineGame()
        {
            if (connectSuccessReceived)
            {
                return;
            }

            serverProp = new ServerProperty();
            serverProp.ServerLevel = 1;
            serverProp.ServerNo = 1;

            serverMergerProp = new ServerMergerReservationProperty();

            SingletonObject<DataPlay>.Instance.BattleKey = 0;
            SingletonObject<DataServer>.Instance.SetServerTime(DateTime.Now);

            propStorage = TryLoadOfflineStorage();
            // Null means no loadable offline storage was found; the flag also drives the
            // client-data setup below.
            bool isFreshStorage = propStorage == null;
            if (isFreshStorage)
            {
                propStorage = BuildDefaultStorage();
            }
            NormalizeAfterLoad(propStorage);
            RefreshCostumeCollections();
            InvalidateRuneBonus();

            lastUpdatedTime = Storage.UserProp.LastUpdated;

            this.UserProperty.ServerLevel = serverProp.ServerLevel;
            this.UserProperty.ServerNo = serverProp.ServerNo;

            ClientStoredData clientStoredData = SingletonObject<DataGame>.Instance.clientStoredData;
            // A fresh storage sets reserved slots 0, 1, 5 and 6 to 1. A loaded one only raises
            // slot 0 to at least 1 and leaves the others as saved.
            if (isFreshStorage)
            {
                clientStoredData.ReservedIntValues[0] = 1;
                clientStoredData.ReservedIntValues[1] = 1;
                clientStoredData.ReservedIntValues[5] = 1;
                clientStoredData.ReservedIntValues[6] = 1;
            }
            else if (clientStoredData.ReservedIntValues[0] < 1)
            {
                clientStoredData.ReservedIntValues[0] = 1;
            }
            SingletonObject<DataGame>.Instance.clientStoredData.PropertyStorageVer = 26;
            SingletonObject<DataGame>.Instance.SaveClientStoredData();

            // initGame runs after storage and client data are ready, and the binary log is then
            // saved at once.
            initGame();
            SingletonObject<BinaryLog>.Instance.ForceSaving();
        }

        public void StartOnlineGame()
        {
            // Both guards stop duplicate boots: one after a successful start, the other while a
            // login coroutine is already running. The coroutine is hosted on ApiClient's
            // component.
            if (connectSuccessReceived) return;
            if (_onlineBootRunning) return;
            _onlineBootRunning = true;
            ApiClient.Instance.StartCoroutine(onlineBootRoutine());
        }

        /// <summary>
        /// Retries login until it returns a state. Account-block and maintenance popups end the
        /// routine once shown, and the version-gate popup re-enters the loop without a delay. Every
        /// other failure waits with exponential backoff and, after a while, shows the server-state
        /// popup with connection hints.
        /// </summary>
        IEnumerator onlineBootRoutine()
        {
            ApiResult<LoginResponseDto> result = null;
            int attempt = 0;
            float bootStart = Time.realtimeSinceStartup;
            bool connectionHealthChecked = false;
            while (true)
            {
                result = null;
                string steamTicket = null;
                // A Steam Web API ticket is requested only when Steam auth is available. Without a
                // ticket and with ApiConfig.IsLive set, no login is sent and result stays null, so
                // the attempt counts as a failure.
                if (SteamAuth.IsAvailable)
                    yield return SteamAuth.TryGetWebApiTicket(t => steamTicket = t);
                if (!string.IsNullOrEmpty(steamTicket))
                {
                    // The finally block releases the ticket after the login call, including when
                    // the coroutine is stopped while it waits.
                    try { yield return ApiClient.Instance.Login("steam", steamTicket, r => result = r); }
                    finally { SteamAuth.ReleaseWebApiTicket(); }
                    // A failed Steam login falls back to the dev login only outside live config,
                    // and only when the error is not a gate, block or maintenance error, because
                    // those must reach the handlers below.
                    if ((result == null || !result.Ok) && !isBootGateBlockingError(result)
                        && !isAccountBlockedError(result) && !isServerMaintenanceError(result) && !ApiConfig.IsLive)
                    {
                        Debug.LogWarning("[OnlineBoot] 스팀 로그인 실패 → dev 폴백: code=" + (result == null ? "no-response" : result.ErrorCode) +
                                         " http=" + (result == null ? 0 : result.HttpStatus) + " body=" + (result == null ? "" : result.RawBody));
                        yield return ApiClient.Instance.LoginDev(ApiConfig.DevSteamId, r => result = r);
                    }
                }
                else if (!ApiConfig.IsLive)
                {
                    yield return ApiClient.Instance.LoginDev(ApiConfig.DevSteamId, r => result = r);
                }
                string err = result == null ? "null" : result.ErrorCode;
                // Success requires an Ok result with non-null Data and Data.state; anything else
                // continues to the error handling.
                if (result != null && result.Ok && result.Data != null && result.Data.state != null) break;   // 성공.
                if (isAccountBlockedError(result))
                {
                    Debug.LogError("[OnlineBoot] 계정 차단(ACCOUNT_BLOCKED) — 로그인 중단(재시도 없음). body=" + (result == null ? "" : result.RawBody));
                    ServerStatePopup.Dismiss();
                    DateTime? blockedUntilUtc = ApiClient.ParseBlockedUntilUtc(result.RawBody);
                    bool blockPromptShown = false;
                    // Shows the block popup and waits until it is destroyed (Unity's == treats a
                    // destroyed object as null) or the appeal button is pressed. After an appeal
                    // it waits one frame and then for the popup to close before showing it again.
                    // Closing without an appeal leaves the loop.
                    while (true)
                    {
                        bool appealRequested = false;
                        GameObject block = showAccountBlockedPopup(blockedUntilUtc, () => appealRequested = true);
                        // If the popup could not be created, nothing has been shown, so the flow
                        // falls through to the later checks and the normal retry.
                        if (null == block)
                        {
                            break;
                        }

                        blockPromptShown = true;
                        while (null != block && !appealRequested)
                        {
                            yield return null;
                        }

                        if (!appealRequested)
                        {
                            break;
                        }

                        yield return null;
                        while (null != block)
                        {
                            yield return null;
                        }
                    }

                    // Once the block popup has been shown, the routine ends with no further login
                    // attempt; its cancel button quits the app.
                    if (blockPromptShown)
                    {
                        yield break;
                    }
                }
                if (isServerMaintenanceError(result))
                {
                    Debug.LogError("[OnlineBoot] 서버 점검 게이트(SERVER_UNDER_MAINTENANCE) — 로그인 중단(재시도 없음).");
                    ServerStatePopup.Dismiss();
                    bool maintenancePromptShown = false;
                    // Same show, wait and re-show cycle as the block popup. Here the OK button
                    // opens the external link before the popup is shown again.
                    while (true)
                    {
                        bool discordRequested = false;
                        GameObject block = showServerMaintenancePopup(() => discordRequested = true);
                        if (null == block)
                        {
                            break;
                        }

                        maintenancePromptShown = true;
                        while (null != block && !discordRequested)
                        {
                            yield return null;
                        }

                        if (!discordRequested)
                        {
                            break;
                        }

                        yield return null;
                        while (null != block)
                        {
                            yield return null;
                        }
                    }

                    if (maintenancePromptShown)
                    {
                        yield break;
                    }
                }

                // Version or data-contract gate errors offer Retry or Quit. Closing the popup or
                // pressing Retry jumps straight back to a new login attempt without touching the
                // attempt count or the backoff.
                if (result != null && isBootGateBlockingError(result))
                {
                    Debug.LogError("[OnlineBoot] 부팅 게이트 오류(" + result.ErrorCode + ") — 클라 업데이트 안내(재시도 가능)");
                    ServerStatePopup.Dismiss();
                    bool retryRequested = false;
                    GameObject gateBlock = null;
                    try
                    {
                        gateBlock = Popup.ShowOKCancel(Popup.DefaultSize, DataText.Instance.GetText(TextType.TEXT_NOTMATCH_VERSION_TITLE), DataText.Instance.GetText(TextType.TEXT_NOTMATCH_VERSION_CONTENT_1), TextAlignmentOptions.Center,
                            () => retryRequested = true, () => Application.Quit(), TextType.TEXT_RETRY.ToString(), TextType.TEXT_APP_CLOSE_TITLE.ToString());
                    }
                    catch (Exception e) { Debug.LogException(e); }
                    // If the popup failed to appear, the gate error is handled as an ordinary
                    // failure with backoff.
                    if (gateBlock != null)
                    {
                        while (gateBlock != null && !retryRequested) yield return null;
                        Debug.Log("[OnlineBoot] 게이트 팝업 닫힘(재시도=" + retryRequested + ") — 로그인 재진입");
                        continue;
                    }
                }

                attempt++;
                // Backoff doubles per attempt and is capped at 30 s: attempts 1 to 4 wait 2, 4, 8
                // and 16 s. From attempt 5 on the exponent stops at 4, giving 32 s, which the cap
                // cuts to 30 s.
                float delay = Mathf.Min(30f, 2f * (1 << Mathf.Min(attempt - 1, 4)));
                float elapsed = Time.realtimeSinceStartup - bootStart;
                // && binds tighter than ||, so the popup appears from the second failure once 5 s
                // have passed, or after 15 s regardless of the attempt count.
                if (attempt >= 2 && elapsed >= 5f || elapsed >= 15f)
                {
                        ServerStatePopup.Show();
                    // Connection diagnosis runs only once per boot. A separate health probe is
                    // started only when the device has a network interface and the login got no
                    // HTTP response at all.
                    if (null != ServerStatePopup.Instance && !connectionHealthChecked)
                    {
                        connectionHealthChecked = true;
                        bool hasInterface = Application.internetReachability != NetworkReachability.NotReachable;
                        bool loginHttpResponded = result != null && result.HttpStatus > 0;
                        // Troubleshooting is a displayable guide, not an emergency health-check trigger.
                        // Reuse only the completed login result and show it immediately for transport-path errors.
                        ServerStatePopup.SetTroubleshootingAvailable(
                            hasInterface ? connectionTroubleshootingGuide(result) : ServerStatePopup.TroubleshootingGuide.None,
                            "login:" + connectionDiagnosticCode(result));

                        if (hasInterface && !loginHttpResponded)
                        {
                            ApiClient.Instance.StartCoroutine(connectionHealthProbeRoutine(result));
                        }
                        else
                        {
                            Debug.LogWarning("[ConnectionTroubleshooting] login=" + connectionDiagnosticCode(result) +
                                " health=skipped/" + (hasInterface ? "login-http-response" : "no-interface") +
                                " httpResponse=" + loginHttpResponded + " showGuide=false reachability=" + Application.internetReachability);
                        }
                    }
                }
                // While the server-state popup is up, retries wait at most STORAGE_SYNC_INTERFAL
                // seconds.
                if (null != ServerStatePopup.Instance)
                {
                    delay = Mathf.Min(delay, STORAGE_SYNC_INTERFAL);
                }
                Debug.LogWarning("[OnlineBoot] 로그인/상태 로드 실패(" + err + ") — " + delay + "s 후 재시도 #" + attempt);
                // Realtime waiting keeps the backoff independent of Time.timeScale.
                yield return new WaitForSecondsRealtime(delay);
            }
            ServerStatePopup.Dismiss();
            // The revoked-session latch is reset before the new state is applied, so a revocation
            // during this session can show its popup again.
            _sessionRevokedNotified = false;   // 새 세션 — '다른 기기 로그인' 팝업 래치 리셋.
            applyServerStateAndBoot(result.Data);
            presentOfflineRewardFromLogin(result.Data);
            SteamAchievements.ClearOfflineClaimRequestId();
        }

        /// <summary>
        /// Error codes that mean client and server data or capabilities disagree. These are
        /// answered with the update/retry popup rather than a plain retry.
        /// </summary>
        static bool isBootGateBlockingError(ApiResult<LoginResponseDto> r)
        {
            return r != null && (r.ErrorCode == "SERVER_DATA_FINGERPRINT_MISMATCH" || r.ErrorCode == "DATA_FINGERPRINT_MISMATCH"
                || r.ErrorCode == "DATA_FINGERPRINT_REQUIRED"
                || r.ErrorCode == "CLIENT_UPDATE_REQUIRED"
                || r.ErrorCode == "SERVER_CAPABILITY_CONTRACT_MISMATCH"
                || r.ErrorCode == "SERVER_LEGACY_FIELD_AUTHORITY_UNSUPPORTED"
                || r.ErrorCode == "SERVER_FIELD_AUTHORITY_EPOCH_INVALID");
        }

        static bool isAccountBlockedError(ApiResult<LoginResponseDto> r)
        {
            return r != null && r.ErrorCode == "ACCOUNT_BLOCKED";
        }

        static bool isServerMaintenanceError(ApiResult<LoginResponseDto> r)
        {
            return r != null && r.ErrorCode == "SERVER_UNDER_MAINTENANCE";
        }

        /// <summary>
        /// Calls the health endpoint after a login that got no HTTP response, then replaces the
        /// popup's troubleshooting hint with a combined verdict.
        /// </summary>
        static System.Collections.IEnumerator connectionHealthProbeRoutine(ApiResult<LoginResponseDto> loginFailure)
        {
            ApiResult<Newtonsoft.Json.Linq.JObject> health = null;
            yield return ApiClient.Instance.CheckHealth(r => health = r);
            bool loginHttpResponded = loginFailure != null && loginFailure.HttpStatus > 0;
            bool healthHttpResponded = health != null && health.HttpStatus > 0;
            ServerStatePopup.TroubleshootingGuide loginGuide = connectionTroubleshootingGuide(loginFailure);
            ServerStatePopup.TroubleshootingGuide healthGuide = connectionTroubleshootingGuide(health);
            ServerStatePopup.TroubleshootingGuide combinedGuide = ServerStatePopup.TroubleshootingGuide.None;
            // A hint is offered only when neither request got an HTTP response. A TLS-type guide
            // from either call wins over a general network guide, and an HTTP response from either
            // request means no guide.
            if (!loginHttpResponded && !healthHttpResponded)
            {
                combinedGuide = loginGuide == ServerStatePopup.TroubleshootingGuide.DnsTls
                                || healthGuide == ServerStatePopup.TroubleshootingGuide.DnsTls
                    ? ServerStatePopup.TroubleshootingGuide.DnsTls
                    : loginGuide == ServerStatePopup.TroubleshootingGuide.GeneralNetwork
                      || healthGuide == ServerStatePopup.TroubleshootingGuide.GeneralNetwork
                        ? ServerStatePopup.TroubleshootingGuide.GeneralNetwork
                        : ServerStatePopup.TroubleshootingGuide.None;
            }

            ServerStatePopup.SetTroubleshootingAvailable(
                combinedGuide,
                "login:" + connectionDiagnosticCode(loginFailure) + " health:" + connectionDiagnosticCode(health));
            Debug.LogWarning("[ConnectionTroubleshooting] login=" + connectionDiagnosticCode(loginFailure) +
                " health=" + connectionDiagnosticCode(health) + " httpResponse=" + (loginHttpResponded || healthHttpResponded) +
                " guide=" + combinedGuide + " reachability=" + Application.internetReachability);
        }

        /// <summary>
        /// A transport failure is a result with HTTP status 0 and an error code starting with
        /// "NETWORK_", compared ordinally.
        /// </summary>
        static bool isTransportPathFailure<T>(ApiResult<T> result)
        {
            return result != null && result.HttpStatus == 0 && !string.IsNullOrEmpty(result.ErrorCode) &&
                   result.ErrorCode.StartsWith("NETWORK_", System.StringComparison.Ordinal);
        }

        /// <summary>
        /// NETWORK_TLS maps to the DNS/TLS guide and any other NETWORK_ code to the general network
        /// guide. Results that are not transport failures get None.
        /// </summary>
        static ServerStatePopup.TroubleshootingGuide connectionTroubleshootingGuide<T>(ApiResult<T> result)
        {
            if (!isTransportPathFailure(result))
            {
                return ServerStatePopup.TroubleshootingGuide.None;
            }

            return result.ErrorCode == "NETWORK_TLS"
                ? ServerStatePopup.TroubleshootingGuide.DnsTls
                : ServerStatePopup.TroubleshootingGuide.GeneralNetwork;
        }

        /// <summary>
        /// Formats a result as "code/status", for example "NETWORK_TLS/0". An empty code becomes
        /// "unknown" and a null result "no-result".
        /// </summary>
        static string connectionDiagnosticCode<T>(ApiResult<T> result)
        {
            if (result == null)
            {
                return "no-result";
            }

            return (string.IsNullOrEmpty(result.ErrorCode) ? "unknown" : result.ErrorCode) + "/" + result.HttpStatus;
        }

        /// <summary>
        /// Builds and shows the block popup, or returns null if anything throws, which the boot
        /// loop treats as "not shown". OK opens the external link and then calls onAppeal; Cancel
        /// quits the app.
        /// </summary>
        GameObject showAccountBlockedPopup(DateTime? untilUtc, System.Action onAppeal)
        {
            try
            {
                string title = null != SingletonObject<DataText>.Instance
                    ? SingletonObject<DataText>.Instance.GetText(TextType.TEXT_ACCOUNT_BLOCKED_TITLE) : null;
                // A lookup that returns empty or echoes its own key name counts as missing text,
                // and the built-in fallback is used.
                if (string.IsNullOrEmpty(title) || title == "TEXT_ACCOUNT_BLOCKED_TITLE") title = "계정 이용 제한";
                string body;
                if (untilUtc.HasValue)
                {
                    // The unblock time is shown in local time with an invariant-culture format, so
                    // the string is the same whatever the device locale.
                    string local = untilUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                    body = null != SingletonObject<DataText>.Instance
                        ? SingletonObject<DataText>.Instance.GetTextValue(TextType.TEXT_ACCOUNT_BLOCKED_BODY_UNTIL.ToString(), local) : null;
                    // The localized body gets the time through its formatted argument. If the time
                    // is still missing, "<0>" or "{0}" placeholders are replaced, and as a last
                    // resort the time is appended on a new line.
                    if (string.IsNullOrEmpty(body) || body == "TEXT_ACCOUNT_BLOCKED_BODY_UNTIL")
                        body = "이 계정은 서버 보호 정책에 따라 이용이 제한되었습니다.\n제한 해제: " + local + "\n문의는 디스코드로 부탁드립니다.";
                    else if (!body.Contains(local))
                        body = body.Replace("<0>", local).Replace("{0}", local);
                    if (!body.Contains(local))
                        body = body + "\n" + local;
                }
                else
                {
                    body = null != SingletonObject<DataText>.Instance
                        ? SingletonObject<DataText>.Instance.GetText(TextType.TEXT_ACCOUNT_BLOCKED_BODY) : null;
                    if (string.IsNullOrEmpty(body) || body == "TEXT_ACCOUNT_BLOCKED_BODY")
                        body = "이 계정은 서버 보호 정책에 따라 이용이 제한되었습니다.\n문의는 디스코드로 부탁드립니다.";
                }
                return Popup.ShowOKCancel(new Vector2(560f, 360f), title, body, TextAlignmentOptions.Center, () =>
                {
                    Application.OpenURL("https://community.example/invite");
                    if (onAppeal != null)
                    {
                        onAppeal();
                    }
                }, () => Application.Quit(), TextType.TEXT_HOMEPAGE.ToString(), TextType.TEXT_APP_CLOSE_TITLE.ToString());
            }
            catch (Exception e) { Debug.LogException(e); return null; }
        }

        /// <summary>
        /// Shows the maintenance popup, or returns null on any exception. OK opens the external
        /// link and then calls onDiscord; Cancel quits the app.
        /// </summary>
        GameObject showServerMaintenancePopup(System.Action onDiscord)
        {
            try
            {
                string title = null != SingletonObject<DataText>.Instance
                    ? SingletonObject<DataText>.Instance.GetText(TextType.TEXT_SERVER_MAINTENANCE_GATE_TITLE) : null;
                if (string.IsNullOrEmpty(title) || title == "TEXT_SERVER_MAINTENANCE_GATE_TITLE") title = "서버 점검 중";
                string body = null != SingletonObject<DataText>.Instance
                    ? SingletonObject<DataText>.Instance.GetText(TextType.TEXT_SERVER_MAINTENANCE_GATE_BODY) : null;
                if (string.IsNullOrEmpty(body) || body == "TEXT_SERVER_MAINTENANCE_GATE_BODY")
                    body = "현재 서버 점검이 진행 중입니다.\n자세한 안내는 디스코드/스팀 공지를 확인해 주세요.";
                return Popup.ShowOKCancel(new Vector2(560f, 340f), title, body, TextAlignmentOptions.Center, () =>
                {
                    Application.OpenURL("https://community.example/invite");
                    if (onDiscord != null)
                    {
                        onDiscord();
                    }
                }, () => Application.Quit(), TextType.TEXT_HOMEPAGE.ToString(), TextType.TEXT_APP_CLOSE_TITLE.ToString());
            }
            catch (Exception e) { Debug.LogException(e); return null; }
        }

        /// <summary>
        /// Handles the server ending this session. The latch makes only the first call per session
        /// show anything; it is cleared again in onlineBootRoutine after a successful login. The
        /// branch is picked from ApiClient.TerminalAuthCode.
        /// </summary>
        void onSessionRevokedByServer()
        {
            if (_sessionRevokedNotified) return; _sessionRevokedNotified = true;
            if (ApiClient.TerminalAuthCode == "ACCOUNT_BLOCKED")
            {
                Debug.LogError("[Online] 이 계정이 서버에서 차단됨(ACCOUNT_BLOCKED) — 서버 동기화 중단.");
                // No appeal callback is passed, so the block popup is shown once and not shown
                // again after the link is opened.
                showAccountBlockedPopup(ApiClient.TerminalAuthUntilUtc, null);
                return;
            }
            if (ApiClient.TerminalAuthCode == "SERVER_UNDER_MAINTENANCE")
            {
                Debug.LogError("[Online] 서버 점검 게이트로 세션 종료(SERVER_UNDER_MAINTENANCE) — 안내 후 종료.");
                ServerStatePopup.Dismiss();
                showServerMaintenancePopup(null);
                return;
            }
            if (ApiClient.TerminalAuthCode == "DATA_FINGERPRINT_MISMATCH" || ApiClient.TerminalAuthCode == "CLIENT_UPDATE_REQUIRED")
            {
                Debug.LogError("[Online] 서버 강제 업데이트 정책으로 세션 종료(" + ApiClient.TerminalAuthCode + ") — 업데이트 안내 후 종료.");
                ServerStatePopup.Dismiss();
                // The update-notice coroutine is started at most once on this component and its
                // handle is kept in _dataFingerprintPopupRoutine.
                if (null == _dataFingerprintPopupRoutine)
                {
                    _dataFingerprintPopupRoutine = base.StartCoroutine(showDataFingerprintPopupUntilQuit());
                }
                return;
            }
            // Any other terminal code is treated as a login from another device and gets an
            // informational popup whose buttons have no callbacks.
            Debug.LogError("[Online] 이 세션이 다른 기기 로그인으로 종료됨(SESSION_REVOKED) — 서버 동기화 중단.");
            try
            {
                string titel = null != SingletonObject<DataText>.Instance ? SingletonObject<DataText>.Instance.GetText(TextType.TEXT_SESSION_REVOKED_TITLE) : "연결 종료";
                if (string.IsNullOrEmpty(titel) || titel == "TEXT_SESSION_REVOKED_TITLE") titel = "연결 종료";
                string body = null != SingletonObject<DataText>.Instance ? SingletonObject<DataText>.Instance.GetText(TextType.TEXT_SESSION_REVOKED_BODY) : null;
                if (string.IsNullOrEmpty(body) || body == "TEXT_SESSION_REVOKED_BODY") body = "다른 기기에서 로그인되어 연결이 종료되었습니다.\n게임을 재시작하면 이 기기로 다시 연결됩니다.";
                Popup.ShowOKCancel(new Vector2(560f, 320f), titel, body, TextAlignmentOptions.Center, null, null, TextType.TEXT_OK.ToString(), TextType.TEXT_CANCEL.ToString());
            }
            catch (Exception ex) { Debug.LogException(ex); }
        }
    }
}
