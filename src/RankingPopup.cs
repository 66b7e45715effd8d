/*
 * Shows a ranking popup that runs in one of two modes, chosen by the inspector flag
 * supportedLeagueBoards. In legacy mode, tab clicks send server packets, and the replies arrive
 * through the Set*RankingData methods, which store the lists and redraw pooled row widgets in
 * updateItemList. In league mode there are only stage and league tabs, and ChangeMenu clears the
 * rows, increments boardReadSequence and starts an ApiClient coroutine. That coroutine's callback
 * drops any response whose captured sequence, session, board type or active state no longer
 * matches, and turns the rest into BoardRow lists that SetBoard draws. OnEnable subscribes to
 * nickname, portrait and title events and starts the first read; OnDisable undoes those
 * subscriptions and invalidates pending reads.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using GameStruct;
using UnityEngine.Serialization;
using System;
using System.Globalization;
using UnityEngine.UI.Extensions;

namespace TordeTec {
    /// <summary>
    /// Nearly every method first branches on supportedLeagueBoards, so the two modes share fields
    /// and row objects but follow separate code paths.
    /// </summary>
    public class RankingPopup : PopupBase {
        /// <summary>
        /// Tab objects indexed by (int)MenuType, so the legacy Awake loop and updateMenu need at
        /// least as many entries as STAGE through GUILD.
        /// </summary>
        public GameObject[] menuList;
        public RankingPopup.MenuType currentType;
        /// <summary>
        /// Row objects shared by both modes. In league mode, row i shows rows[i], and the own row
        /// is found at index displayedOwnRank - 1, so that lookup assumes rank k sits in row k - 1.
        /// </summary>
        public GameObject[] objList;
        /// <summary>
        /// Built only by the legacy Awake, one entry per objList element, so it stays null in
        /// league mode; the legacy setters check for null before redrawing.
        /// </summary>
        private ItemWiget[] itemList;
        public RectTransform scrollFrame;

        public TextMeshProUGUI title;
        public TextMeshProUGUI subTitle;
        public TextMeshProUGUI myRankText;
        public TextMeshProUGUI myScore;
        public TextMeshProUGUI refreshInfo;

        public Button btnExit;

        /// <summary>
        /// Selects the league-mode path in Awake, Start, ChangeMenu, OnEnable, Hide and the data
        /// setters.
        /// </summary>
        public bool supportedLeagueBoards = false;
        public Button supportedStageTab;
        public Button supportedLeagueTab;
        public TextMeshProUGUI supportedStatus;
        public TextMeshProUGUI ownNickname;
        public Button changeNicknameButton;
        public ChangeUserName nicknamePopup;
        public Button changeTitleButton;
        public RankingTitlePopup titlePopup;
        public RankerProfilePopup profilePopup;
        public Button leagueFilterButton;
        public GameObject leagueFilterOptions;
        public Button[] leagueTierButtons;
        public TextMeshProUGUI leagueRewardNote;
        /// <summary>
        /// Zero means no tier has been chosen. Tiers are 1-based, so tier t uses TierAliases[t -
        /// 1]. OnEnable resets it to zero, and a league response overwrites it with the tier the
        /// server returned.
        /// </summary>
        private int selectedLeagueTier = 0;
        /// <summary>
        /// Eight text keys indexed by tier - 1; the filter label, the tier buttons and the snapshot
        /// labels all read from this array.
        /// </summary>
        private static readonly string[] TierAliases = {
            "NAME_LEAGUE_BRONZE", "NAME_LEAGUE_SILVER", "NAME_LEAGUE_GOLD",
            "NAME_LEAGUE_PLATINUM", "NAME_LEAGUE_DIAMOND", "NAME_LEAGUE_MASTER",
            "NAME_LEAGUE_GRAND_MASTER", "NAME_LEAGUE_CHALLENGER"
        };
        /// <summary>
        /// The default value means no snapshot is known. SetBoard leaves Info buttons
        /// non-interactable until a board response supplies one.
        /// </summary>
        private DateTime profileSnapshotUtc = default(DateTime);
        /// <summary>
        /// Raised by league-mode ChangeMenu after the rows are cleared and before the API read
        /// starts.
        /// </summary>
        public Action<MenuType> BoardRequested;
        /// <summary>
        /// The numeric order matters: legacy code loops from STAGE to GUILD and indexes menuList by
        /// value. RETIRED_DUEL is hidden, and LEAGUE is reachable only in league mode.
        /// </summary>
        public enum MenuType {
            STAGE, BATTLE_POWER, RETIRED_DUEL, RAID, GUILD, LEAGUE
        }

        /// <summary>
        /// Caches child components of one legacy row object, looked up by child name in Awake.
        /// </summary>
        private class ItemWiget {
            public GameObject frame;
            public TextMeshProUGUI rank, userName, score, guildName;
            public Image topRankerIcon, guildMark;
        }

        /// <summary>
        /// One league-mode board row. Stage boards fill HighestStage and BestClearSeconds, league
        /// boards fill Rating, and both fill the rank, name, title and hero fields.
        /// </summary>
        public sealed class BoardRow {
            public long Rank;
            public string UserName;
            public int HighestStage;
            public double? BestClearSeconds;
            public int Rating;
            public int TitleId;
            public int RepresentativeHeroId = 1;
        }

        /// <summary>
        /// Read generation counter. It is incremented by a new board read, OnDisable, a title
        /// change and a profile refresh, and each API callback compares it with its captured value
        /// so that superseded responses are ignored.
        /// </summary>
        private int boardReadSequence;
        private List<GameStruct.BattlePowerRankingUser> battlePowerRankingList;
        private List<GameStruct.StageRankingUser> stageRankingList;
        private List<GameStruct.RaidRankingUser> raidRankingList;
        private List<GameStruct.GuildRaidRankingInfo> guildRaidRankingList;
        /// <summary>
        /// Legacy own rank. It comes from the server for battle power and stage, and is recomputed
        /// from the visible list for raid and guild.
        /// </summary>
        private int myRank;
        /// <summary>
        /// Rank of the caller's highlighted row in league mode, with zero meaning none. It guards
        /// ApplyOwnTitle and RefreshOwnPortrait.
        /// </summary>
        private long displayedOwnRank = 0;

        /// <summary>
        /// Wires listeners once. The league branch returns early, so the legacy tab labels and row
        /// caching never run in that mode.
        /// </summary>
        void Awake() {
            if (supportedLeagueBoards) {
                btnExit.onClick.AddListener(delegate { Hide(); });
                if (leagueFilterButton != null)
                    leagueFilterButton.onClick.AddListener(delegate { leagueFilterOptions.SetActive(!leagueFilterOptions.activeSelf); });
                if (leagueTierButtons != null)
                    for (var tierButtonIndex = 0; tierButtonIndex < leagueTierButtons.Length; tierButtonIndex++) { int tier = tierButtonIndex + 1; leagueTierButtons[tierButtonIndex].onClick.AddListener(delegate {
                        leagueFilterOptions.SetActive(false);
                        if (selectedLeagueTier == tier) return;
                        selectedLeagueTier = tier;
                        if (profilePopup != null) profilePopup.Hide();
                        ChangeMenu(MenuType.LEAGUE); }); }
                // The options panel itself carries a Button, so a click anywhere on it closes the
                // panel.
                if (leagueFilterOptions != null) leagueFilterOptions.GetComponent<Button>().onClick.AddListener(delegate { leagueFilterOptions.SetActive(false); });
                supportedStageTab.onClick.AddListener(delegate { ChangeMenu(MenuType.STAGE); });
                supportedLeagueTab.onClick.AddListener(delegate { ChangeMenu(MenuType.LEAGUE); });
                // The nickname and title popups open only while the league UI is unlocked;
                // SetAsLastSibling draws them above the ranking popup.
                if (changeNicknameButton != null) changeNicknameButton.onClick.AddListener(delegate { if (!PopupManager.IsLeagueUiLocked && nicknamePopup != null) { nicknamePopup.transform.SetAsLastSibling(); nicknamePopup.gameObject.SetActive(true); } });
                if (changeTitleButton != null) changeTitleButton.onClick.AddListener(delegate { if (!PopupManager.IsLeagueUiLocked && titlePopup != null) { titlePopup.transform.SetAsLastSibling(); titlePopup.gameObject.SetActive(true); } });
                return;
            }
            // Legacy exit closes through the base Hide and plays the popup sound effect.
            btnExit.onClick.AddListener (
                                delegate {
                    Hide ();
                    SingletonObject<SoundManager>.Instance.PlaySFX ("SOUND_EFFECT_POPUP");
                } );

            // Relies on the enum order from STAGE to GUILD and skips the hidden RETIRED_DUEL tab.
            for (MenuType i = MenuType.STAGE; i <= MenuType.GUILD; i++) {
                if (i != MenuType.RETIRED_DUEL) {
                    MenuType type = i; // 람다식 변수 캡처링을 위한 코드 !!
                    menuList [(int)i].GetComponent<Button>().onClick.AddListener(
                                delegate {
                        ChangeMenu (type);
                        SingletonObject<SoundManager>.Instance.PlaySFX ("SOUND_SFX_BUTTON");
                    });
                }
            }
            menuList[(int)MenuType.STAGE].transform.Find("Text").GetComponent<TextMeshProUGUI>().text   = SingletonObject<DataText>.Instance.GetText("TEXT_LEAGUE");
            menuList[(int)MenuType.BATTLE_POWER].transform.Find("Text").GetComponent<TextMeshProUGUI>().text    = SingletonObject<DataText>.Instance.GetText("TEXT_BATTLE_POWER");
            menuList[(int)MenuType.RETIRED_DUEL].SetActive(false); // 숨김
            menuList[(int)MenuType.RAID].transform.Find("Text").GetComponent<TextMeshProUGUI>().text   = SingletonObject<DataText>.Instance.GetText("TEXT_RAID");
            menuList[(int)MenuType.GUILD].transform.Find("Text").GetComponent<TextMeshProUGUI>().text   = SingletonObject<DataText>.Instance.GetText("TEXT_GUILD");

            //랭킹 아이템은 Prefab으로 배열에 루프로 처리
            itemList = new ItemWiget[objList.Length];
            // Each row prefab must contain children named Text_Rank, Text_Name, Text_Score,
            // Icon_Medal, Icon_GuildMark and Text_GuildName, because a missing child makes Find
            // return null and the GetComponent call throw.
            int cnt = 0;
            foreach (GameObject obj in objList) {
                itemList[cnt] = new ItemWiget();
                itemList[cnt].frame = obj;
                itemList[cnt].rank   = obj.transform.Find("Text_Rank").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[cnt].userName  = obj.transform.Find("Text_Name").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[cnt].score  = obj.transform.Find("Text_Score").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[cnt].topRankerIcon  = obj.transform.Find("Icon_Medal").gameObject.GetComponent<Image>();
                itemList[cnt].guildMark  = obj.transform.Find("Icon_GuildMark").gameObject.GetComponent<Image>();
                itemList[cnt].guildName  = obj.transform.Find("Text_GuildName").gameObject.GetComponent<TextMeshProUGUI>();
                cnt++;
            }

            //하단 텍스트들 타이틀 명칭 설정
            title.text = SingletonObject<DataText>.Instance.GetText ("TEXT_MENU_RANK"); //랭킹 조회
            myRankText.text = SingletonObject<DataText>.Instance.GetText ("TEXT_RANKING_MY_RANK"); //내 순위

            refreshInfo.text = SingletonObject<DataText>.Instance.GetText ("TEXT_RANKING_REFRESH_INFO");
        }

        /// <summary>
        /// Legacy mode draws whatever data is cached for currentType at startup. League mode draws
        /// from OnEnable instead.
        /// </summary>
        private void Start() {
            if (supportedLeagueBoards) return;
            updateMenu();
            updateItemList(currentType);
        }

        /// <summary>
        /// League mode maps every type except LEAGUE to STAGE. Incrementing the sequence first
        /// makes any response already in flight fail its check, and clearing displayedOwnRank stops
        /// title or portrait refreshes from writing into a stale row.
        /// </summary>
        public void ChangeMenu(MenuType type) {
            if (supportedLeagueBoards) {
                boardReadSequence++;
                currentType = type == MenuType.LEAGUE ? MenuType.LEAGUE : MenuType.STAGE;
                displayedOwnRank = 0;
                RefreshLeagueFilter();
                ApplyBoardViewportLayout();
                DeskTabStyle.Apply(supportedStageTab, currentType == MenuType.STAGE, false);
                DeskTabStyle.Apply(supportedLeagueTab, currentType == MenuType.LEAGUE, false);
                // Clear stale global or legacy rows immediately. A failed request must
                // not leave the previously selected board looking current.
                foreach (var legacyRow in objList) if (legacyRow != null) legacyRow.SetActive(false);
                // This placeholder stays visible until the read callback replaces it with a label
                // or a failure message.
                supportedStatus.text = GameLogUI.L("TEXT_UPDATE_IS_IN_PREPARATION");
                myScore.text = "—";
                // Stops inertia and jumps the row list back to the top so the new board starts at
                // rank 1.
                if (objList.Length > 0 && objList[0] != null) {
                    var cleared = objList[0].GetComponentInParent<ScrollRect>();
                    if (cleared != null) { cleared.StopMovement(); cleared.verticalNormalizedPosition = 1f; }
                }
                // Listeners learn of the board switch before the read is issued, so they run even
                // if the read fails at once.
                BoardRequested?.Invoke(currentType);
                if (currentType == MenuType.LEAGUE) ReadLeagueBoard();
                else ReadStageBoard();
                return;
            }
            // Legacy mode redirects the hidden RETIRED_DUEL to STAGE, then only sends a request.
            // The tab highlight and the rows change when the matching Set*RankingData reply
            // arrives.
            if (type == MenuType.RETIRED_DUEL)
                type = MenuType.STAGE;
            currentType = type;
            
            if (MenuType.BATTLE_POWER == type) {
                SendPacket.Server.BattlePowerRankingReq ();
            } else if (MenuType.STAGE == type) {
                SendPacket.Server.StageRankingReq ();
            } else if (MenuType.RAID == type) {
                SendPacket.Server.RaidRankingReq ();
            } else if (MenuType.GUILD == type) {
                SendPacket.Server.GuildRaidRankingReq ();
            }
        }

        /// <summary>
        /// Greys every tab label and then whitens the current one, so currentType must index an
        /// existing menuList entry.
        /// </summary>
        private void updateMenu() {
            Color col;
            ColorUtility.TryParseHtmlString("#BFBFBF", out col);
            foreach (GameObject menu in menuList) {
                menu.transform.Find("Text").gameObject.GetComponent<TextMeshProUGUI>().color = col;
            }

            ColorUtility.TryParseHtmlString("#FFFFFF", out col);            
            menuList[(int) currentType].transform.Find ("Text").gameObject.GetComponent<TextMeshProUGUI> ().color = col;
        }

        /// <summary>
        /// Stores the list and the server-supplied own rank, and redraws only once Awake has built
        /// itemList.
        /// </summary>
        public void SetBattlePowerRankingData(List<BattlePowerRankingUser> list, int rank_) {
            if (supportedLeagueBoards) return;
            battlePowerRankingList = list;
            myRank = rank_;
            updateMenu ();
            if (itemList != null)
                updateItemList(currentType);
        }

        public void SetStageRankingData(List<StageRankingUser> list, int rank_) {
            if (supportedLeagueBoards) return;
            stageRankingList = list;
            myRank = rank_;
            updateMenu ();
			if (itemList != null)
            	updateItemList(currentType);
        }

        /// <summary>
        /// Raid replies carry no own rank, so myRank is reset to zero and updateItemList fills it
        /// in if the player appears in the list.
        /// </summary>
        public void SetRaidRankingData(List<RaidRankingUser> list) {
            if (supportedLeagueBoards) return;
            raidRankingList = list;
            myRank = 0;
            updateMenu ();
			if (itemList != null)
            	updateItemList(currentType);
        }

        public void SetGuildRaidRankingData(List<GuildRaidRankingInfo> list) {
            if (supportedLeagueBoards) return;
            guildRaidRankingList = list;
            myRank = 0; // 길드에서는 클라이언트측 내 랭킹 그대로 표시 
            updateMenu ();
			if (itemList != null)
            	updateItemList(currentType);
        }

        /// <summary>
        /// Reads currentType to pick the list. Rows past the list length are hidden, and list
        /// entries past itemList.Length are never shown.
        /// </summary>
        private void updateItemList(MenuType type) {
            
            int itemCount = 0;
            
            if (MenuType.BATTLE_POWER == currentType) 
            {
                if (null != battlePowerRankingList) {
                    itemCount = battlePowerRankingList.Count;
                }   
            } 

            else if (MenuType.STAGE == currentType) {
                if (null != stageRankingList) {
                    itemCount = stageRankingList.Count;
                }
            }

            else if (MenuType.RAID == currentType) {
                if (null != raidRankingList) {
                    itemCount = raidRankingList.Count;
                }
            }

            else if (MenuType.GUILD == currentType) {
                if (null != guildRaidRankingList)
                    itemCount = guildRaidRankingList.Count;
            }

            // cnt is both the list index and the row index, so the rank shown is cnt + 1.
            int cnt = 0;
            
            foreach (ItemWiget item in itemList) {
                if (itemCount <= cnt) {
                    item.frame.SetActive(false);
                    continue;
                }

                item.frame.SetActive(true);

                int rank = cnt + 1;
                
                long userNo = 0;
                string strUserName = "";
                string strMeasurRecord = "";
                int emblemId = 1;

                // Battle power, raid and guild scores use ToDamageString, while stage shows the
                // rating with a "pt" suffix, for example 1520 becomes "1520pt".
                if(MenuType.BATTLE_POWER == currentType) {
                    BattlePowerRankingUser user= battlePowerRankingList[cnt];

                    userNo = user.UserNo;
                    strUserName = user.UserName;
                    strMeasurRecord   = user.BattlePower.ToDamageString();
                } else if (MenuType.STAGE == currentType) {
                    StageRankingUser user = stageRankingList[cnt];

                    userNo = user.UserNo;
                    strUserName  = user.UserName;
                    strMeasurRecord   = user.Rating.ToString() + "pt";
                } else if (MenuType.RAID == currentType) {
                    RaidRankingUser user = raidRankingList[cnt];

                    userNo = user.UserNo;
                    strUserName  = user.UserName;
                    strMeasurRecord   = user.MaxDamage.ToDamageString();
                } else if (MenuType.GUILD == currentType) {
                    GuildRaidRankingInfo info = guildRaidRankingList[cnt];
                    // For guild rows userNo holds the guild number, and the later own-rank check
                    // compares it with the player's GuildNo.
                    userNo = info.GuildNo;
                    strUserName  = info.GuildName;
                    strMeasurRecord   = info.TotalDamage.ToDamageString();
                    emblemId = info.EmblemId;
                }                                         
                
                // Guild rows swap the player name for the guild name and emblem. When no emblem
                // data exists, the row keeps whatever sprite it had before.
                if (MenuType.GUILD == currentType) {
                    item.guildName.gameObject.SetActive (true);
                    item.guildMark.gameObject.SetActive (true);

                    item.userName.gameObject.SetActive (false);
                    item.guildName.text = strUserName;

                    GuildEmblemData data = SingletonObject<DataGame>.Instance.CommonData.GetGuildEmblemData(emblemId);
                    if(null != data) {
                        item.guildMark.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_GuildMark", data.IconName);    
                    }
                    
                } else {
                    item.userName.gameObject.SetActive (true);
                    item.guildName.gameObject.SetActive (false);
                    item.guildMark.gameObject.SetActive (false);

                    item.userName.text = strUserName;
                }    
                
                // The first three rows show the medal icon instead of the rank text; for example
                // cnt 2 is rank 3 with a medal and cnt 3 is rank 4 as text. The rank text is still
                // set in both cases.
                if (cnt < 3) {
                    item.rank.gameObject.SetActive(false);
                    item.topRankerIcon.gameObject.SetActive(true);
                } else {
                    item.rank.gameObject.SetActive(true);
                    item.topRankerIcon.gameObject.SetActive(false);
                }

                item.rank.text   = rank.ToString ();
                item.score.text  = strMeasurRecord;
                
                // A raid or guild own rank is found only if the player or guild is among the
                // displayed rows. Otherwise myRank stays zero and the out-of-rank text appears.
                if(MenuType.RAID == currentType) {
                    if(SingletonObject<Player>.Instance.UserNo == userNo) {
                        myRank = rank;
                    }
                }

                if(MenuType.GUILD == currentType) {
                    if(SingletonObject<Player>.Instance.UserProperty.GuildNo == userNo) {
                        myRank = rank;
                    }
                }

                cnt++;
            }
            
            if (MenuType.GUILD == currentType) {
                myRankText.text = SingletonObject<DataText>.Instance.GetText ("TEXT_RANKING_MY_GUILD_RANK"); //내 순위
            } else {
                myRankText.text = SingletonObject<DataText>.Instance.GetText ("TEXT_RANKING_MY_RANK"); //내 순위
            }
            
            // Any positive myRank is shown as a plain number; zero or a negative value shows the
            // out-of-rank text.
            if (0 < myRank) {
                myScore.text = string.Format ("{0}", myRank);
            }
            else {
                 myScore.text  = SingletonObject<DataText>.Instance.GetText ("TEXT_OUT_OF_RANK"); //순위밖
            }
        }

        /// <summary>
        /// Stage zero shows "-". Any other stage is formatted as BossRank-BossNo, so BossRank 3 and
        /// BossNo 7 give "3-7".
        /// </summary>
        private string getStageName(int stage) {
            if (0 == stage)
                return "-";

            BattleContentsData data = SingletonObject<DataGame>.Instance.CommonData.GetBattleContentsData (stage);

            return string.Format ("{0}-{1}", data.BossRank, data.BossNo);
        }

        /// <summary>
        /// Legacy mode defers to the base class. In league mode a locked UI deactivates the popup
        /// at once, which runs OnDisable. Otherwise it sets labels and subscribes the handlers that
        /// OnDisable removes. It resets the tier so the first league read asks for no specific
        /// tier, then reloads the current board.
        /// </summary>
        public override void OnEnable() {
            if (!supportedLeagueBoards) { base.OnEnable(); return; }
            if (PopupManager.IsLeagueUiLocked) { gameObject.SetActive(false); return; }
            // Registers the horizontal extent from 0 to half the popup width with PopupZone;
            // OnDisable unregisters it.
            PopupZone.RegisterBounds(this, 0f, ((RectTransform)transform).rect.width / 2f);
            title.text = GameLogUI.L("TEXT_MENU_RANK");
            supportedStageTab.GetComponentInChildren<TextMeshProUGUI>(true).text = GameLogUI.L("TEXT_RANKING_MAX_STAGE");
            supportedLeagueTab.GetComponentInChildren<TextMeshProUGUI>(true).text = GameLogUI.L("TEXT_LEAGUE");
            myRankText.text = GameLogUI.L("TEXT_RANKING_MY_RANK");
            if (changeNicknameButton != null) changeNicknameButton.GetComponentInChildren<TextMeshProUGUI>(true).text = GameLogUI.L("TEXT_CHANGE_NICKNAME");
            if (changeTitleButton != null) changeTitleButton.GetComponentInChildren<TextMeshProUGUI>(true).text = GameLogUI.L("TEXT_TITLE");
            Player.NicknameChangedEvent += OnNicknameChanged;
            RepresentativeHeroSelection.Changed += RefreshOwnPortrait;
            selectedLeagueTier = 0;
            if (titlePopup != null) titlePopup.TitleChanged += OnTitleChanged;
            RefreshOwnNickname();
            ChangeMenu(currentType);
        }

        /// <summary>
        /// Runs in both modes. Incrementing the sequence makes every pending board callback fail
        /// its check once the popup closes. Removing handlers that were never added is a no-op for
        /// C# events, so legacy mode is unaffected.
        /// </summary>
        private void OnDisable() {
            boardReadSequence++;
            if (profilePopup != null) profilePopup.Hide();
            Player.NicknameChangedEvent -= OnNicknameChanged;
            RepresentativeHeroSelection.Changed -= RefreshOwnPortrait;
            if (leagueFilterOptions != null) leagueFilterOptions.SetActive(false);
            if (nicknamePopup != null) nicknamePopup.Hide(true);
            if (titlePopup != null) { titlePopup.TitleChanged -= OnTitleChanged; titlePopup.Hide(true); }
            PopupZone.UnregisterBounds(this);
        }

        /// <summary>
        /// richText is turned off so markup characters in a nickname appear literally instead of
        /// being interpreted.
        /// </summary>
        private void RefreshOwnNickname() {
            if (ownNickname == null || SingletonObject<Player>.Instance == null) return;
            ownNickname.richText = false;
            ownNickname.text = GameStruct.NicknameRules.Display(SingletonObject<Player>.Instance.UserNo, SingletonObject<Player>.Instance.UserProperty.UserName);
        }
        /// <summary>
        /// Rows display names, so a nickname change also reloads the current board while the popup
        /// is active.
        /// </summary>
        private void OnNicknameChanged() { RefreshOwnNickname(); if (isActiveAndEnabled) ChangeMenu(currentType); }
        /// <summary>
        /// Only valid titles, by the true-flag check, are applied, and only while the popup is
        /// active.
        /// </summary>
        private void OnTitleChanged(int titleId) {
            if (!isActiveAndEnabled || !GameStruct.TitleRules.IsValid(titleId, true)) return;
            ApplyOwnTitle(titleId);
            // A Start response already in transit may still name the old title. Retire
            // it by sequence, but do not clear the highlighted own row.
            boardReadSequence++;
        }
        /// <summary>
        /// Touches the own row only when displayedOwnRank lies between 1 and objList.Length and
        /// that row is currently shown.
        /// </summary>
        private void ApplyOwnTitle(int titleId) {
            if (displayedOwnRank > 0 && displayedOwnRank <= objList.Length) {
                GameObject ownRow = objList[displayedOwnRank - 1];
                if (ownRow != null && ownRow.activeSelf) SetRowTitle(ownRow, titleId);
            }
        }

        /// <summary>
        /// "league" selects the league board and any other value selects stage. The call is ignored
        /// unless that board is the active one. Clearing the snapshot and disabling every Info
        /// button stops profile opens with the expired snapshot until the re-read binds new
        /// buttons.
        /// </summary>
        public void RefreshExpiredProfile(string board) {
            MenuType expected = board == "league" ? MenuType.LEAGUE : MenuType.STAGE;
            if (!supportedLeagueBoards || !isActiveAndEnabled || currentType != expected || PopupManager.IsLeagueUiLocked) return;
            boardReadSequence++;
            profileSnapshotUtc = default(DateTime);
            foreach (var row in objList) {
                var info = row != null ? row.transform.Find("Info") : null;
                if (info != null) info.GetComponent<Button>().interactable = false;
            }
            if (currentType == MenuType.LEAGUE) ReadLeagueBoard(true);
            else ReadStageBoard(true);
        }

        /// <summary>
        /// Maps a rating to its league, falling back to the last league when none matches, and
        /// returns the 1-based tier. ReadLeagueBoard passes it to the response's IsValid check.
        /// </summary>
        private static int RatingTier(int rating) {
            CommonData data = SingletonObject<DataGame>.Instance.CommonData;
            return LeagueArenaPresentation.TierIndex((data.GetLeague(rating) ?? data.GetLastLeague()).League) + 1;
        }

        /// <summary>
        /// With no tier selected, the filter button shows tier 1's name and icon, but no tier
        /// button is highlighted. Icon names use two digits, so tier 3 becomes "league03".
        /// </summary>
        private void RefreshLeagueFilter() {
            bool isLeague = currentType == MenuType.LEAGUE;
            if (leagueFilterOptions != null) leagueFilterOptions.SetActive(false);
            if (leagueRewardNote != null) {
                leagueRewardNote.gameObject.SetActive(isLeague);
                leagueRewardNote.text = GameLogUI.L("TEXT_RANKING_GLOBAL_REWARD_NOTE");
            }
            if (leagueFilterButton == null) return;
            leagueFilterButton.gameObject.SetActive(isLeague);
            int tier = selectedLeagueTier > 0 ? selectedLeagueTier : 1;
            leagueFilterButton.GetComponentInChildren<TextMeshProUGUI>(true).text = GameLogUI.L(TierAliases[tier - 1]) + " ▼";
            leagueFilterButton.transform.Find("Icon").GetComponent<Image>().sprite =
                SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_Icon", "league" + tier.ToString("D2"));
            // Assumes leagueTierButtons is assigned and has no more than the eight entries in
            // TierAliases.
            for (int i = 0; i < leagueTierButtons.Length; i++) {
                leagueTierButtons[i].GetComponentInChildren<TextMeshProUGUI>(true).text = GameLogUI.L(TierAliases[i]);
                leagueTierButtons[i].transform.Find("Icon").GetComponent<Image>().sprite =
                    SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_Icon", "league" + (i + 1).ToString("D2"));
                DeskTabStyle.Apply(leagueTierButtons[i], i + 1 == selectedLeagueTier, false);
            }
        }

        /// League needs room after its tier controls; stage keeps the original clip.
        private void ApplyBoardViewportLayout() {
            // Prefers the ScrollRect above the first row and falls back to scrollFrame. League
            // mode moves the viewport down to y -40 with height 450, while stage uses y -5 with
            // height 520; both are 1000 wide.
            var rows = objList != null && objList.Length > 0 && objList[0] != null ? objList[0].GetComponentInParent<ScrollRect>() : null;
            var viewport = rows != null ? rows.transform as RectTransform : scrollFrame;
            if (viewport == null) return;
            bool league = currentType == MenuType.LEAGUE;
            viewport.anchoredPosition = new Vector2(0, league ? -40f : -5f);
            viewport.sizeDelta = new Vector2(1000, league ? 450f : 520f);
        }

        /// Only the caller's highlighted global-league row is derived from
        /// local portrait state; the server rows keep their supplied heroes.
        private void RefreshOwnPortrait() {
            // Rebinds only the own row's portrait to the current local hero selection; other rows
            // are left alone.
            if (displayedOwnRank < 1 || displayedOwnRank > objList.Length) return;
            RepresentativeHeroSelection.BindPortrait(
                objList[displayedOwnRank - 1].transform.Find("Representative"),
                RepresentativeHeroSelection.Current);
        }

        /// <summary>
        /// The sequence is captured before the async call so the callback can tell whether a newer
        /// read, a close or a title change has superseded it. A requested tier of zero is sent as
        /// null. A response is rejected if it fails validation or names a tier other than the one
        /// requested.
        /// </summary>
        private void ReadLeagueBoard(bool profileExpired = false) {
            ApiClient api = ApiClient.Instance;
            // Replace turns the two characters backslash and n in the localized text into real
            // line breaks.
            supportedStatus.text = GameLogUI.L(profileExpired ? "TEXT_RANKER_PROFILE_REFRESHING" : "TEXT_LEAGUE_RANKING_LOADING").Replace("\\n", "\n");
            int sequence = boardReadSequence;
            if (api == null || !api.IsCurrentSession(api.SessionGeneration)) {
                supportedStatus.text = GameLogUI.L("TEXT_LEAGUE_RANKING_FAILED"); return;
            }
            long session = api.SessionGeneration;
            int requestedTier = selectedLeagueTier;
            api.StartCoroutine(api.GetLeagueTierRanking(requestedTier != 0 ? (int?)requestedTier : null, (ApiResult<LeagueTierPageDto> result) => {
                if (this == null || !isActiveAndEnabled || sequence != boardReadSequence || currentType != MenuType.LEAGUE || PopupManager.IsLeagueUiLocked || !api.IsCurrentSession(session)) return;
                if (result == null || !result.Ok || result.Data == null || !result.Data.IsValid(RatingTier)
                    || (requestedTier > 0 && result.Data.Tier != requestedTier)) {
                    supportedStatus.text = GameLogUI.L("TEXT_LEAGUE_RANKING_FAILED"); return;
                }
                var dto = result.Data;
                // Adopts the tier the server answered with, so a null request ends with that tier
                // shown as selected in the filter.
                selectedLeagueTier = dto.Tier;
                RefreshLeagueFilter();
                profileSnapshotUtc = dto.SnapshotUtc;
                var rows = new List<BoardRow>(dto.Rows.Length);
                foreach (var item in dto.Rows) rows.Add(new BoardRow { Rank = item.Rank, UserName = item.UserName, Rating = item.Rating, TitleId = item.TitleId, RepresentativeHeroId = item.RepresentativeHeroId });
                // An empty tier shows the empty text. Otherwise the label is built from the tier
                // name and the number of rows returned.
                string label = dto.TotalRanked == 0
                    ? GameLogUI.L("TEXT_LEAGUE_TIER_EMPTY")
                    : SingletonObject<DataText>.Instance.GetTextValue("TEXT_LEAGUE_TIER_SNAPSHOT", GameLogUI.L(TierAliases[dto.Tier - 1]), dto.Rows.Length).Replace("\\n", "\n");
                SetBoard(MenuType.LEAGUE, rows, dto.OwnListedRank, profileExpired
                    ? GameLogUI.L("TEXT_RANKER_PROFILE_REFRESHED").Replace("\\n", "\n") : label);
                // Runs after SetBoard and overwrites its plain rank with the tier-specific own
                // text, or with the out-of-rank text when Own is null.
                myScore.text = dto.Own == null ? GameLogUI.L("TEXT_OUT_OF_RANK")
                    : SingletonObject<DataText>.Instance.GetTextValue("TEXT_LEAGUE_TIER_OWN", GameLogUI.L(TierAliases[dto.Own.Tier - 1]), dto.Own.Row.Rank, dto.Own.GlobalRank).Replace("\\n", "\n");
            }, session));
        }
        /// <summary>
        /// Follows the same capture-and-guard pattern as ReadLeagueBoard but has no tier filter and
        /// accepts only the STAGE board.
        /// </summary>
        private void ReadStageBoard(bool profileExpired = false) {
            ApiClient api = ApiClient.Instance;
            supportedStatus.text = GameLogUI.L(profileExpired ? "TEXT_RANKER_PROFILE_REFRESHING" : "TEXT_STAGE_RANKING_LOADING").Replace("\\n", "\n");
            int sequence = boardReadSequence;
            if (api == null || !api.IsCurrentSession(api.SessionGeneration)) {
                supportedStatus.text = GameLogUI.L("TEXT_STAGE_RANKING_FAILED"); return; }
            long session = api.SessionGeneration;
            api.StartCoroutine(api.GetStageRanking((ApiResult<StageRankingPageDto> result) => {
                if (this == null || !isActiveAndEnabled || sequence != boardReadSequence || currentType != MenuType.STAGE || PopupManager.IsLeagueUiLocked || !api.IsCurrentSession(session)) return;
                if (result == null || !result.Ok || result.Data == null || !result.Data.IsValid()) { supportedStatus.text = GameLogUI.L("TEXT_STAGE_RANKING_FAILED"); return; }
                var dto = result.Data;
                profileSnapshotUtc = dto.SnapshotUtc;
                var rows = new List<BoardRow>(dto.Rows.Length);
                // Clear times arrive in milliseconds and are converted to seconds, so 12345
                // becomes 12.345.
                foreach (var item in dto.Rows) rows.Add(new BoardRow { Rank = item.Rank, UserName = item.UserName, HighestStage = item.HighestClear, BestClearSeconds = item.BestClearMilliseconds / 1000.0, TitleId = item.TitleId, RepresentativeHeroId = item.RepresentativeHeroId });
                var invariant = CultureInfo.InvariantCulture;
                string label = dto.TotalRanked == 0 ? GameLogUI.L("TEXT_STAGE_RANKING_EMPTY") : string.Empty;
                SetBoard(MenuType.STAGE, rows, dto.HighlightedOwnRank, profileExpired
                    ? GameLogUI.L("TEXT_RANKER_PROFILE_REFRESHED").Replace("\\n", "\n") : label);
                // When Own is null, the rank text set by SetBoard stays. Otherwise it becomes
                // "rank / stage score", for example "42 / " followed by the StageScore text.
                if (dto.Own != null) myScore.text = dto.Own.Rank.ToString(invariant) + " / " + StageScore(dto.Own.HighestClear, dto.Own.BestClearMilliseconds / 1000.0);
            }, session));
        }
        /// <summary>
        /// Ordinals 1 to 200 are split into five difficulties of 40 stages each. For example
        /// ordinal 85 gives (84)/40 = 2, the nightmare label, and 84%40+1 = 5 as the stage. Seconds
        /// print with three decimals and an "s" suffix, and anything out of range prints "—".
        /// </summary>
        private static string StageScore(int ordinal, double? seconds) {
            if (ordinal < 1 || ordinal > 200) return "—";
            string[] labels = { "TEXT_DIFFICULTY_NORMAL", "TEXT_DIFFICULTY_HARD", "TEXT_DIFFICULTY_NIGHTMARE", "TEXT_DIFFICULTY_HELL", "TEXT_DIFFICULTY_INFERNO" };
            return GameLogUI.L(labels[(ordinal - 1) / 40]) + " " + LeagueStage.GetDisplay((ordinal - 1) % 40 + 1) + "\n" + (seconds.HasValue ? seconds.Value.ToString("0.000", CultureInfo.InvariantCulture) + " s" : "—");
        }
        /// <summary>
        /// Shows the league name for the rating, falling back to the last league, with the rating
        /// on a second line. Without DataGame the name becomes "—".
        /// </summary>
        private static string LeagueScore(int rating) {
            LeagueData league = SingletonObject<DataGame>.Instance != null ? (SingletonObject<DataGame>.Instance.CommonData.GetLeague(rating) ?? SingletonObject<DataGame>.Instance.CommonData.GetLastLeague()) : null;
            return (league != null ? SingletonObject<DataGame>.Instance.GetLeagueName(league.DataId) : "—") + "\n" + rating.ToString(CultureInfo.InvariantCulture) + " pt";
        }
        /// <summary>
        /// In league mode, force is not used: the popup closes through an enclosing layout
        /// controller's CloseRanking when one exists, or deactivates itself.
        /// </summary>
        public override void Hide(bool force = false) { if (supportedLeagueBoards) { var layout = GetComponentInParent<BattlePopupLayoutController>(); if (layout != null) layout.CloseRanking(); else gameObject.SetActive(false); } else base.Hide(force); }

        /// <summary>
        /// Ignores calls for a board other than the current one, or made while the popup is hidden.
        /// The row whose Rank equals ownRank gets a gold rank and the local hero portrait.
        /// </summary>
        public void SetBoard(MenuType type, IReadOnlyList<BoardRow> rows, long ownRank, string snapshotLabel) {
            if (!supportedLeagueBoards || type != currentType || !gameObject.activeInHierarchy) return;
            displayedOwnRank = ownRank;
            supportedStatus.text = snapshotLabel ?? string.Empty;
            myScore.text = ownRank > 0 ? ownRank.ToString() : GameLogUI.L("TEXT_OUT_OF_RANK");
            for (int i = 0; i < objList.Length; i++) {
                GameObject obj = objList[i];
                bool has = rows != null && i < rows.Count;
                obj.SetActive(has); if (!has) continue;
                BoardRow row = rows[i];
                var rank = obj.transform.Find("Text_Rank").GetComponent<TextMeshProUGUI>(); rank.text = row.Rank.ToString();
                rank.color = row.Rank == ownRank ? new Color(1, 0.83f, 0.3f) : Color.white;
                var name = obj.transform.Find("Text_Name").GetComponent<TextMeshProUGUI>(); name.richText = false; name.text = row.UserName ?? string.Empty;
                SetRowTitle(obj, row.TitleId);
                RepresentativeHeroSelection.BindPortrait(
                    obj.transform.Find("Representative"),
                    row.Rank == ownRank ? RepresentativeHeroSelection.Current : row.RepresentativeHeroId);
                Transform infoTransform = obj.transform.Find("Info");
                if (infoTransform != null) {
                    Button info = infoTransform.GetComponent<Button>();
                    // Listeners are removed first because rows are reused on every draw, and
                    // stacked handlers would open several profiles.
                    info.onClick.RemoveAllListeners();
                    // Rank, snapshot and tier are copied at bind time, so a later refresh cannot
                    // change which profile an old button requests.
                    long profileRank = row.Rank; DateTime snapshot = profileSnapshotUtc;
                    int profileTier = selectedLeagueTier;
                    info.interactable = profilePopup != null && snapshot != default(DateTime);
                    infoTransform.GetComponentInChildren<TextMeshProUGUI>().text = GameLogUI.L("TEXT_INFORMATION");
                    info.onClick.AddListener(delegate { if (!PopupManager.IsLeagueUiLocked && profilePopup != null) profilePopup.Show(type == MenuType.LEAGUE ? "league" : "stage", profileRank, snapshot, type == MenuType.LEAGUE ? (int?)profileTier : null); });
                }
                // The score format follows currentType, which matches type after the guard at the
                // top.
                string score = currentType == MenuType.STAGE ? StageScore(row.HighestStage, row.BestClearSeconds) : LeagueScore(row.Rating);
                obj.transform.Find("Text_Score").GetComponent<TextMeshProUGUI>().text = score;
                Transform leagueIconTransform = obj.transform.Find("Icon_League");
                if (leagueIconTransform != null) {
                    // Only league boards show a tier icon; a stage row clears the sprite, and the
                    // icon object is hidden whenever no sprite results.
                    LeagueData league = type == MenuType.LEAGUE && SingletonObject<DataGame>.Instance != null
                        ? (SingletonObject<DataGame>.Instance.CommonData.GetLeague(row.Rating)
                           ?? SingletonObject<DataGame>.Instance.CommonData.GetLastLeague())
                        : null;
                    Image leagueIcon = leagueIconTransform.GetComponent<Image>();
                    leagueIcon.sprite = league == null ? null : LeagueArenaPresentation.Icon(league);
                    leagueIcon.gameObject.SetActive(leagueIcon.sprite != null);
                }
            }
            // Size the scroll content to the bottom of the last visible row,
            // but never below the viewport height.
            int visibleRows = Mathf.Min(objList.Length, rows == null ? 0 : rows.Count);
            if (objList.Length > 0 && objList[0] != null) {
                var rowScroll = objList[0].GetComponentInParent<ScrollRect>();
                if (rowScroll != null) {
                    RectTransform lastRow = visibleRows > 0 ? (RectTransform)objList[visibleRows - 1].transform : null;
                    // For example, a last visible row at anchored y -630 with height 70 gives 700,
                    // and the content keeps the larger of that and the viewport height.
                    float contentHeight = lastRow == null ? 0f : -lastRow.anchoredPosition.y + lastRow.rect.height;
                    rowScroll.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
                        Mathf.Max(rowScroll.viewport.rect.height,
                                  contentHeight));
                }
            }
        }
        /// <summary>
        /// An invalid title by the false-flag check shows "-" and hides the icon. Rows lacking the
        /// title text or icon children are skipped for that part.
        /// </summary>
        private static void SetRowTitle(GameObject row, int titleId) {
            bool valid = TitleRules.IsValid(titleId, false);
            var text = row.transform.Find("Text_Title");
            if (text != null) {
                var title = text.GetComponent<TextMeshProUGUI>();
                title.richText = false;
                title.text = valid ? GameLogUI.L(TitleRules.NameAlias(titleId)) : "-";
            }
            var icon = row.transform.Find("Icon_Title");
            if (icon != null) {
                var image = icon.GetComponent<Image>();
                image.gameObject.SetActive(valid);
                image.sprite = valid ? SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_Icon", TitleRules.IconName(titleId)) : null;
            }
        }
    }
}
