/*
 * Drives the battle-screen HUD around a Battle instance. Awake subscribes handlers to static
 * Battle, Player and packet events, Init later stores the battle and wires the buttons, and
 * OnDestroy removes the handlers from both. On a content switch, BattleChanged hides the mode
 * panels, bumps an epoch counter and starts a delayed coroutine that reveals the right panel;
 * league coroutines recheck that epoch, so one from an earlier switch gives up. updateLeagueHud
 * decides which league portals and auto-challenge buttons show. Update polls every frame for
 * pending offline rewards, forfeit availability and the wave and timer sliders, and keeps the
 * entry points gated by HeldLegacyContentEnabled hidden.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using GameStruct;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace TordeTec
{
	/// <summary>
	/// Init(Battle) must be called before the first Update, because Update reads battle.PassedTime
	/// and battle.LeagueProgress through the battle field without a null check.
	/// </summary>
	public class UIWorld : MonoBehaviour
	{
		/// <summary>
		/// Set by Init. League logic reads this field, while several other paths read
		/// SingletonObject&lt;Battle&gt;.Instance instead.
		/// </summary>
		private Battle battle;
		public GameObject uiCommonMenu;
		public GameObject uiHunting;
		public GameObject uiDuel;
		public TextMeshProUGUI leagueStatusLabel;
		/// <summary>
		/// Shown by showBloodCurseTitle when the battle times out, and hidden by
		/// LeagueControlChanged once the battle no longer reports LeagueTimeout.
		/// </summary>
		public GameObject leagueBloodCurse;
		public GameObject leagueIntroTemplate;
		/// <summary>
		/// Gives the timer slider's placement during LEAGUE_USER battles; BattleChanged copies its
		/// anchoredPosition and sizeDelta onto the slider.
		/// </summary>
		public RectTransform leagueTimerAnchor;
		/// <summary>
		/// The slider's own placement, captured once by BattleChanged so that it can be restored
		/// after a LEAGUE_USER battle.
		/// </summary>
		private Vector2 campaignTimerPosition;
		private Vector2 campaignTimerSize;
		/// <summary>
		/// Guards the one-time capture of campaignTimerPosition and campaignTimerSize.
		/// </summary>
		private bool timerPositionCaptured;
		public GameObject uiRaid;
		public GameObject uiTower;
		public GameObject bottomMenu;
		public GameObject bossWarning;
		public GameObject victoryEffect;
		public GameObject stageTitle;
		public GameObject itemDropInfo;
		public GameObject offlineReward;
		public GameObject duelStartEffect;
		public GameObject raidReward;
		public GameObject towerReward;
		public GameObject dungeonReward;
		public GameObject devilsWorldReward;
		public GameObject popupAchievement;
		public GameObject popupChatting;
		public GameObject popupGuild;
		public GameObject popupBattleFormula;
		public GameObject maxUserLevelBuffItem;
		public GameObject popupRoulette;
		public GameObject popupMap;
		public GameObject popupEventItem;
		public GameObject popupRanking;
		public Slider sliderWave;
		public Button btnBossChallenge;
		public Toggle toggleBossRepeat;
		/// <summary>
		/// The FormerlySerializedAs attribute lets serialized scene data stored under bossDungeon
		/// still bind to this field.
		/// </summary>
		[FormerlySerializedAs("bossDungeon")]
		public GameObject nextChallenge;
		public Button buttonAutoChallengeOn;
		public Button buttonAutoChallengeOff;
		public Button btnAchievement;
		public Button btnLotteryTicket;
		public Button btnEventDungeon;
		public Button btnEventItem;
		public Button btnMainNotice;
		public Button btnBattleFormula;
		public Button btnChatting;
		public Button btnGuild;
		public Button btnBonusGift;
		public Button btnMap;
		public Button btnRanking;
		public Slider sliderBossChallengeTimeLimit;
		public GameObject imgBuffItemNotification;
		public GameObject imgQuestNotification;
		public GameObject imgChattingNotification;
		public GameObject imgPassNotification;
		public GameObject imgGuildNotification;
		public GameObject imgEventNotification;
		public GameObject imgVipNotification;
		public GameObject buffItemFrame;
		public GameObject imgGuildLocked;
		public UIMainMenu uiMainMenu;
		/// <summary>
		/// Set from the victory event by BattleVictory; read and reset by the next BattleChanged.
		/// </summary>
		private bool bossClear;
		private BattleContentsType battleContentsType;
		/// <summary>
		/// Holds the type that was current before the most recent BattleChanged.
		/// </summary>
		private BattleContentsType prevBattleContentsType;
		/// <summary>
		/// Seconds to wait after an act boss battle is running before the escape portal may appear.
		/// ShowVictoryTitle also uses it as part of a 2-second wait.
		/// </summary>
		private const float ACT_BOSS_ESCAPE_REVEAL_DELAY = 0.4f;
		/// <summary>
		/// Incremented by every BattleChanged. ShowLeagueBattleUi captures the value and quits if
		/// it has changed, so a coroutine from an earlier battle cannot reveal UI for the current
		/// one.
		/// </summary>
		private int _leagueHudEpoch;
		/// <summary>
		/// Set only by ShowLeagueBattleUi after the reveal delay, and cleared by every
		/// BattleChanged and HideStageMovePortals. updateLeagueHud needs it before it shows the
		/// escape portal.
		/// </summary>
		private bool _actBossEscapeReady;
		/// <summary>
		/// Refreshed by unlockContents from the player's current tutorial quest.
		/// </summary>
		private AchievementDataId _tutorialQuestId;
		/// <summary>
		/// Found or created later by ensureAutomationButtonRoutine; stays null until that coroutine
		/// finds the DPS HUD icon.
		/// </summary>
		private Button _btnAutomation;
		/// <summary>
		/// The sprite on the button when it was found or created; refreshAutomationIcon swaps back
		/// to it when automation is off.
		/// </summary>
		private Sprite _automationInactiveSprite;
		private Sprite _automationActiveSprite;
		/// <summary>
		/// Clone of nextChallenge that updateEscapePortal creates on the first show and reuses
		/// afterwards.
		/// </summary>
		private GameObject _escapePortal;
		/// <summary>
		/// Stage or forfeit label on the escape portal, created on the first show.
		/// </summary>
		private TextMeshProUGUI _escapeStageLabel;

		/// <summary>
		/// Names of main-canvas children that EnsureHudOrder moves to the end of the sibling list
		/// in this order, so the last entry draws on top. Names that are not found are skipped.
		/// </summary>
		private static readonly string[] HUD_ORDER = new string[]
		{
			"BattleReviveHud",
			"BattleRandomBoxHud",
			"BandStageTooltip",
			"BattleLogBar",
			"BattleDpsHud",
			"MenuDock",
			"MarketRestrictionHud"
		};

		/// <summary>
		/// Always false. Every block it guards is skipped, and DisableHeldLegacyEntrypoints keeps
		/// the related buttons and badges hidden.
		/// </summary>
		private static bool HeldLegacyContentEnabled
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Detaches each handler added in Awake and Init. The events are static, so a handler left
		/// attached would keep this destroyed component reachable and still be invoked.
		/// </summary>
		private void OnDestroy()
		{
			Battle.BattleChangedEvent -= this.BattleChanged;
			Battle.LeagueControlChangedEvent -= this.LeagueControlChanged;
			Battle.StageMoveStartedEvent -= this.HideStageMovePortals;
			Battle.AutoChallengeChangedEvent -= this.updateLeagueHud;
			Battle.BattleVictoryEvent -= this.BattleVictory;
			Battle.BattleDefeatedEvent -= this.BattleDefeated;
			Battle.ItemDropEvent -= this.AddItemDropInfo;
			Battle.RaidResultEvent -= this.ShowRaidReward;
			Battle.TowerResultEvent -= this.ShowTowerReward;
			Battle.BattleTimeoutEvent -= this.showBloodCurseTitle;
			Player.DungeonResultEvent -= this.ShowDungeonReward;
			Player.DevilsWorldResultEvent -= this.ShowDevilsWorldReward;
			// Removing a newly built delegate works because delegate equality compares the target
			// and the method.
			ProcessPacket.RecvSuccessPacketEvent -= new ProcessPacket.RecvSuccessPacketHandler(this.processPacket);
			Player.TutorialQuestShortCutEvent -= this.openContents;
			Player.AutomationConfigChangedEvent -= refreshAutomationLock;
			Player.DlcOwnershipHintChangedEvent -= refreshAutomationLock;
			AutomationMode.StateChanged -= refreshAutomationIcon;
			Player.TutorialCompletedEvent -= new Player.TutorialCompletedHandler(this.processTutorial);
			Player.BattleResultEvent -= new Player.BattleResultHandler(this.ShowBattleResult);
			Player.DefensiveBattleResultEvent -= this.ShowDefensiveBattleReward;
		}

		/// <summary>
		/// Subscribes before Init runs, so battle events raised early already reach this component.
		/// The LEAGUE default and the hidden title and wave slider set the starting HUD state.
		/// </summary>
		private void Awake()
		{
			// Runs first so that the gated entry points are already inactive before the first
			// rendered frame.
			DisableHeldLegacyEntrypoints();
			Battle.BattleChangedEvent += this.BattleChanged;
			Battle.LeagueControlChangedEvent += this.LeagueControlChanged;
			Battle.StageMoveStartedEvent += this.HideStageMovePortals;
			Battle.BattleVictoryEvent += this.BattleVictory;
			Battle.BattleDefeatedEvent += this.BattleDefeated;
			Battle.ItemDropEvent += this.AddItemDropInfo;
			Battle.RaidResultEvent += this.ShowRaidReward;
			Battle.TowerResultEvent += this.ShowTowerReward;
			Battle.BattleTimeoutEvent += this.showBloodCurseTitle;
			Player.DungeonResultEvent += this.ShowDungeonReward;
			Player.DevilsWorldResultEvent += this.ShowDevilsWorldReward;
			ProcessPacket.RecvSuccessPacketEvent += new ProcessPacket.RecvSuccessPacketHandler(this.processPacket);
			Player.TutorialQuestShortCutEvent += this.openContents;
			Player.TutorialCompletedEvent += new Player.TutorialCompletedHandler(this.processTutorial);
			Player.BattleResultEvent += new Player.BattleResultHandler(this.ShowBattleResult);
			Player.DefensiveBattleResultEvent += this.ShowDefensiveBattleReward;
			// Starts as LEAGUE, so updateLeagueHud and Update's wave-slider branch treat the first
			// screen as league until BattleChanged reports another type.
			this.battleContentsType = BattleContentsType.LEAGUE;
			this.bossClear = false;
			this.stageTitle.SetActive(false);
			this.sliderWave.gameObject.SetActive(false);
		}

		/// <summary>
		/// Hides the offline reward object and then tries to show a pending reward. The half-second
		/// throttle in TryShowPendingOfflineReward lets Update keep retrying.
		/// </summary>
		private void Start()
		{
			this.offlineReward.SetActive(false);
			TryShowPendingOfflineReward();
			this.unlockContents();
		}

		/// <summary>
		/// Stores the battle, creates each auxiliary HUD through its Ensure call, places
		/// nextChallenge and wires the click listeners. Every call adds another set of listeners
		/// and another AutoChallengeChangedEvent subscription, so it should run once per instance.
		/// </summary>
		public void Init(Battle b)
		{
			this.battle = b;
			BattleRandomBoxHud.Ensure();
			BattleLogBar.Ensure();
			BattleReviveHud.Ensure();
			BattleDpsHud.Ensure();
			MarketRestrictionHud.Ensure();
			BandStageTooltip.Ensure();
			MenuDock.Ensure();
			// Reparenting to the root canvas with worldPositionStays true keeps the portal in the
			// same place on screen while lifting it out of nested panels; SetAsLastSibling makes
			// it draw last.
			if (null != this.nextChallenge)
			{
				Canvas componentInParent = this.nextChallenge.GetComponentInParent<Canvas>(true);
				if (null != componentInParent)
				{
					this.nextChallenge.transform.SetParent(componentInParent.rootCanvas.transform, true);
					this.nextChallenge.transform.SetAsLastSibling();
				}
				// Lines the portal up vertically with the auto-challenge button and keeps its own
				// x.
				if (null != this.buttonAutoChallengeOn)
				{
					Vector3 position = this.nextChallenge.transform.position;
					position.y = this.buttonAutoChallengeOn.transform.position.y;
					this.nextChallenge.transform.position = position;
				}
			}
			// Runs after the Ensure calls so that the HUD objects they create can be found and
			// reordered.
			EnsureHudOrder();
			if (null != this.toggleBossRepeat)
			{
				this.toggleBossRepeat.onValueChanged.AddListener(new UnityEngine.Events.UnityAction<bool>(this.showBossRepeatPopup));
			}
			// Subscribed here rather than in Awake; OnDestroy removes it together with the Awake
			// subscriptions.
			Battle.AutoChallengeChangedEvent += this.updateLeagueHud;
			if (null != this.buttonAutoChallengeOn)
			{
				// The On button is visible only while auto challenge is on, so clicking it turns
				// auto challenge off. The Off button does the reverse.
				this.buttonAutoChallengeOn.onClick.AddListener(delegate()
				{
					this.setAutoChallenge(false);
					SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
				});
			}
			if (null != this.buttonAutoChallengeOff)
			{
				this.buttonAutoChallengeOff.onClick.AddListener(delegate()
				{
					this.setAutoChallenge(true);
					SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
				});
			}
			// Passes the battle so that the icon search coroutine can run on it when it is active.
			ensureAutomationButton(b);
			Player.AutomationConfigChangedEvent += refreshAutomationLock;
			Player.DlcOwnershipHintChangedEvent += refreshAutomationLock;
			AutomationMode.StateChanged += refreshAutomationIcon;
			if (null != this.nextChallenge)
			{
				Button component = this.nextChallenge.GetComponent<Button>();
				if (null != component)
				{
					component.onClick.AddListener(delegate()
					{
						// Hides the portal only when GoToNextStage reports success; the button
						// sound plays either way.
						if (battle.GoToNextStage())
						{
							this.nextChallenge.SetActive(false);
						}
						SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
					});
				}
			}
			// Skipped because HeldLegacyContentEnabled is false, so these buttons get no
			// listeners.
			if (HeldLegacyContentEnabled)
			{
				this.btnAchievement.onClick.AddListener(delegate()
				{
					this.ShowAchievement();
					SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
				});
				this.btnChatting.onClick.AddListener(delegate()
				{
					this.ShowChatting();
					SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
				});
				this.btnGuild.onClick.AddListener(delegate()
				{
					this.ShowGuild();
					SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
				});
			}
			// Among the menu popup buttons, only the battle formula button is wired whatever the
			// gate says.
			this.btnBattleFormula.onClick.AddListener(delegate()
			{
				this.ShowBattleFormula();
				SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
			});
			if (HeldLegacyContentEnabled)
			{
				this.btnMainNotice.onClick.AddListener(delegate()
				{
					this.ShowMainNotice();
					SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
				});
				this.btnBonusGift.onClick.AddListener(delegate()
				{
					this.ShowBonusGift();
					SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
				});
				this.btnLotteryTicket.onClick.AddListener(delegate()
				{
					this.ShowLotteryTicket();
					SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
				});
				this.btnEventDungeon.onClick.AddListener(delegate()
				{
					this.ShowEventDungeon();
					SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
				});
				this.btnEventItem.onClick.AddListener(delegate()
				{
					this.ShowEventItem();
					SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
				});
				this.btnRanking.onClick.AddListener(delegate()
				{
					this.ShowRanking();
					SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
				});
				this.btnMap.onClick.AddListener(delegate()
				{
					// The map opens only during HUNTING_NORMAL battles; in any other mode the
					// click is ignored without a sound.
					if (BattleContentsType.HUNTING_NORMAL != SingletonObject<Battle>.Instance.BattleContentsType)
					{
						return;
					}
					this.ShowMap();
					SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
				});
			}
			// When the server rule enables the event item shop, the price item of the first
			// GROCERY shop entry supplies the event button's icon. It needs at least one GROCERY
			// entry, because it reads shopDatas[0].
			if (0 < (int)SingletonObject<DataGame>.Instance.CommonData.GetRuleServer("ENABLE_EVENT_ITEM_SHOP"))
			{
				List<ShopData> shopDatas = SingletonObject<DataGame>.Instance.CommonData.GetShopDatas(ShopType.GROCERY);
				GroceryData groceryData = SingletonObject<DataGame>.Instance.CommonData.GetGroceryData(shopDatas[0].PriceDataId);
				if (null != groceryData)
				{
					this.btnEventItem.transform.Find("Icon").gameObject.GetComponent<Image>().sprite = SingletonObject<DataGame>.Instance.GetItemIconSprite(ItemType.MATERIAL, groceryData.Id);
				}
			}
			// Sets the notice label's text; the button itself is hidden again by the
			// DisableHeldLegacyEntrypoints call just below.
			this.btnMainNotice.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = SingletonObject<DataText>.Instance.GetText("TEXT_MAIN_NOTICE");
			this.btnBonusGift.gameObject.SetActive(false);
			DisableHeldLegacyEntrypoints();
			// A positive EVENT_DUNGEON_ID rule loads that event dungeon's icon and short name onto
			// its button; zero or less leaves the button as it is.
			int ruleServer = (int)SingletonObject<DataGame>.Instance.CommonData.GetRuleServer("EVENT_DUNGEON_ID");
			if (0 < ruleServer)
			{
				EventDungeonData eventDungeonData = SingletonObject<DataGame>.Instance.CommonData.GetEventDungeonData(ruleServer);
				if (null != eventDungeonData)
				{
					this.btnEventDungeon.transform.Find("Icon").GetComponent<Image>().sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_TreasurePlate", eventDungeonData.IconImg);
					this.btnEventDungeon.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = SingletonObject<DataText>.Instance.GetText(eventDungeonData.SimpleNameAlias);
				}
			}
			// Endless pulse on the bonus gift button: it scales to 1.2 over 0.1s, back to 1 over
			// 0.1s, then pauses 1.2s, so each loop lasts 1.4s. SetLoops(-1) repeats it with no
			// end.
			Sequence sequence = DOTween.Sequence();
			sequence.Append(this.btnBonusGift.transform.DOScale(1.2f, 0.1f).SetEase(Ease.InQuad));
			sequence.Append(this.btnBonusGift.transform.DOScale(1f, 0.1f).SetEase(Ease.OutQuad));
			sequence.AppendInterval(1.2f);
			sequence.SetLoops(-1, LoopType.Restart);
		}

		/// <summary>
		/// Waits one frame so that buttons created during the current frame exist before
		/// UISoundFeedback wires them. The caller has to start it as a coroutine.
		/// </summary>
		public System.Collections.IEnumerator WireUiSoundFeedbackNextFrame()
		{
			yield return null;
			UISoundFeedback.WireAllButtons();
			yield break;
		}

		/// <summary>
		/// Receives every successful packet and shows ranking responses in popupRanking. If the
		/// ranking popup's supportedLeagueBoards flag is set, the four ranking responses are
		/// ignored here.
		/// </summary>
		private void processPacket(PROTOCOL protocol, FreeNet.CPacket msg)
		{
			if (this.popupRanking != null && popupRanking.GetComponent<RankingPopup>().supportedLeagueBoards)
			{
				PROTOCOL protocol2 = protocol;
				if (protocol2 == PROTOCOL.USER_MAX_VALUE_RANKING_R || protocol2 == PROTOCOL.BATTLE_POWER_VALUE_RANKING_R || protocol2 == PROTOCOL.RAID_VALUE_RANKING_R || protocol2 == PROTOCOL.GUILD_RAID_VALUE_RANKING_R)
				{
					return;
				}
			}
			switch (protocol)
			{
			case PROTOCOL.USER_MAX_VALUE_RANKING_R:
			{
				// A null Ranking list shows a refresh-soon notice instead of opening the popup.
				// Each of the four ranking cases follows the same pattern.
				StageRankingSuccessResPacket sc = msg.pop_object<StageRankingSuccessResPacket>();
				if (null == sc.Ranking)
				{
					Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_RANKING_REFRESH_SOON"), 0f, false);
					return;
				}
				this.popupRanking.GetComponent<RankingPopup>().SetStageRankingData(sc.Ranking, sc.MyRank);
				this.popupRanking.SetActive(true);
				return;
			}
			case PROTOCOL.BATTLE_POWER_VALUE_RANKING_R:
			{
				BattlePowerRankingSuccessResPacket sc2 = msg.pop_object<BattlePowerRankingSuccessResPacket>();
				if (null == sc2.Ranking)
				{
					Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_RANKING_REFRESH_SOON"), 0f, false);
					return;
				}
				this.popupRanking.GetComponent<RankingPopup>().SetBattlePowerRankingData(sc2.Ranking, sc2.MyRank);
				this.popupRanking.SetActive(true);
				return;
			}
			case PROTOCOL.RAID_VALUE_RANKING_R:
			{
				RaidRankingSuccessResPacket sc3 = msg.pop_object<RaidRankingSuccessResPacket>();
				if (null == sc3.Ranking)
				{
					Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_RANKING_REFRESH_SOON"), 0f, false);
					return;
				}
				this.popupRanking.GetComponent<RankingPopup>().SetRaidRankingData(sc3.Ranking);
				this.popupRanking.SetActive(true);
				return;
			}
			case PROTOCOL.GUILD_RAID_VALUE_RANKING_R:
			{
				GuildRaidRankingSuccessResPacket sc4 = msg.pop_object<GuildRaidRankingSuccessResPacket>();
				if (null == sc4.Ranking)
				{
					Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_RANKING_REFRESH_SOON"), 0f, false);
					return;
				}
				this.popupRanking.GetComponent<RankingPopup>().SetGuildRaidRankingData(sc4.Ranking);
				this.popupRanking.SetActive(true);
				return;
			}
			// ACHIEVEMENT_PUSH has its own case but, like the default, takes no action.
			case PROTOCOL.ACHIEVEMENT_PUSH:
				break;
			default:
				return;
			}
		}

		/// <summary>
		/// Does nothing while the league UI lock is on. Otherwise it finds the battle popup layout
		/// controller, inactive ones included, and asks it to open the RANKING menu.
		/// </summary>
		public void ShowRanking()
		{
			if (PopupManager.IsLeagueUiLocked)
			{
				return;
			}
			BattlePopupLayoutController battlePopupLayoutController = UnityEngine.Object.FindFirstObjectByType<BattlePopupLayoutController>(FindObjectsInactive.Include);
			if (battlePopupLayoutController != null)
			{
				battlePopupLayoutController.OnMenuButton(UIMainMenu.MenuType.RANKING);
			}
		}

		/// <summary>
		/// Changes on the toggle go straight to setAutoChallenge.
		/// </summary>
		private void showBossRepeatPopup(bool bOn) { setAutoChallenge(bOn); }

		/// <summary>
		/// Clears the boss-defeat latch and applies the choice to the battle. It then saves
		/// battle.AutoBossChallenge rather than the requested value, so the stored flag matches
		/// what the battle accepted. Nothing is saved when DataGame or its stored data is missing.
		/// </summary>
		private void setAutoChallenge(bool on)
		{
			if (null == battle) { return; }
			battle.SetBossDefeatIngore(false);   // pressing either button clears the loss-escape latch
			battle.RepeatBossChallenge(on);
			// persist the player's choice
			DataGame dg = SingletonObject<DataGame>.Instance;
			if (null != dg && dg.clientStoredData != null)
			{
				dg.clientStoredData.SetAutoChallengeEnabled(battle.AutoBossChallenge);
				dg.SaveClientStoredData();
			}
			refreshAutoChallengeButtons();
		}

		/// <summary>
		/// Shows exactly one of the On and Off buttons to mirror battle.AutoBossChallenge, or
		/// neither while the battle reports LeagueUiLocked.
		/// </summary>
		private void refreshAutoChallengeButtons()
		{
			if (null == battle) { return; }
			if (battle.LeagueUiLocked)
			{
				if (buttonAutoChallengeOn != null) { buttonAutoChallengeOn.gameObject.SetActive(false); }
				if (buttonAutoChallengeOff != null) { buttonAutoChallengeOff.gameObject.SetActive(false); }
				return;
			}
			if (null != buttonAutoChallengeOn)
			{
				Transform p = buttonAutoChallengeOn.transform.parent;
				// Turns back on up to four inactive ancestors of the On button, stopping at
				// uiHunting or the root. Example: for button → A → B → uiHunting, A and B are
				// activated and the loop stops at uiHunting, which is left to the callers.
				for (int d = 0; d < 4 && null != p && p.gameObject != uiHunting; d++, p = p.parent)
				{
					if (!p.gameObject.activeSelf) { p.gameObject.SetActive(true); }
				}
			}
			bool auto = battle.AutoBossChallenge;
			if (null != buttonAutoChallengeOn) { buttonAutoChallengeOn.gameObject.SetActive(auto); }
			if (null != buttonAutoChallengeOff) { buttonAutoChallengeOff.gameObject.SetActive(!auto); }
		}

		/// <summary>
		/// League victories only record the farm stage and skip the victory effect. With auto
		/// challenge on, _leagueFarmStage becomes -1; otherwise it becomes the stored current
		/// stage, which lets updateLeagueHud show the next-stage portal.
		/// </summary>
		private void BattleVictory(BattleContentsType type, bool bossClear_)
		{
			if (BattleContentsType.LEAGUE == type || BattleContentsType.LEAGUE_USER == type)
			{
				if (BattleContentsType.LEAGUE == type) { this._leagueFarmStage = battle.AutoBossChallenge ? -1 : SingletonObject<DataGame>.Instance.clientStoredData.ReservedIntValues[0]; }
				return;
			}
			// Other modes spawn the victory effect, which lasts 0.9s under auto challenge and 2s
			// otherwise. They also hide every mode panel and the timer, and keep bossClear for the
			// next BattleChanged.
			GameObject gameObject = UnityEngine.Object.Instantiate<GameObject>(this.victoryEffect, new Vector3(0f, 638f, 0f), Quaternion.identity);
			gameObject.transform.SetParent(base.transform, false);
			if (SingletonObject<Battle>.Instance.AutoBossChallenge)
			{
				UnityEngine.Object.Destroy(gameObject, 0.9f);
			}
			else
			{
				UnityEngine.Object.Destroy(gameObject, 2f);
			}
			this.uiCommonMenu.SetActive(false);
			this.uiHunting.SetActive(false);
			this.uiDuel.SetActive(false);
			this.uiRaid.SetActive(false);
			this.uiTower.SetActive(false);
			this.sliderBossChallengeTimeLimit.gameObject.SetActive(false);
			this.bossClear = bossClear_;
			base.StartCoroutine(this.ShowVictoryTitle(type));
		}

		/// <summary>
		/// Only waits. HUNTING_BOSS waits 0.3s plus 0.9s under auto challenge or 2.1s otherwise,
		/// 1.2s or 2.4s in total. PROMOTION, DIMENSION_PLUNDER and EVENT_DUNGEON wait 0.4 + 1.6 =
		/// 2.0s, and other types end at once.
		/// </summary>
		private IEnumerator ShowVictoryTitle(BattleContentsType type)
		{
			if (type == BattleContentsType.HUNTING_BOSS)
			{
				yield return new WaitForSeconds(0.3f);
				if (SingletonObject<Battle>.Instance.AutoBossChallenge)
				{
					yield return new WaitForSeconds(0.9f);
				}
				else
				{
					yield return new WaitForSeconds(2.1f);
				}
			}
			else if (type == BattleContentsType.PROMOTION || type == BattleContentsType.DIMENSION_PLUNDER || type == BattleContentsType.EVENT_DUNGEON)
			{
				yield return new WaitForSeconds(ACT_BOSS_ESCAPE_REVEAL_DELAY);
				yield return new WaitForSeconds(1.6f);
			}
			yield break;
		}

		/// <summary>
		/// Uses the stored battleContentsType because the event carries no type. In LEAGUE with
		/// auto challenge off, a defeat records the current stage as the farm stage, so the
		/// next-stage portal stays available. With auto challenge on, or with no battle, the farm
		/// stage resets to -1.
		/// </summary>
		private void BattleDefeated()
		{
			if (BattleContentsType.LEAGUE == this.battleContentsType)
			{
				_leagueFarmStage = battle != null && !battle.AutoBossChallenge ? SingletonObject<DataGame>.Instance.clientStoredData.ReservedIntValues[0] : -1;
				refreshAutoChallengeButtons();
			}
		}

		/// <summary>
		/// Closes popups if the league lock is on, refreshes the HUD, shows the status label only
		/// while LeagueControlPending, and hides the blood curse title unless the battle still
		/// reports a timeout.
		/// </summary>
		private void LeagueControlChanged()
		{
			CloseLeaguePopups();
			updateLeagueHud();
			if (leagueStatusLabel != null)
			{
				leagueStatusLabel.gameObject.SetActive(battle != null && battle.LeagueControlPending);
				leagueStatusLabel.text = battle != null ? battle.LeagueStatusText : "";
			}
			if (leagueBloodCurse != null)
			{
				if (battle == null || !battle.LeagueTimeout)
				{
					leagueBloodCurse.SetActive(false);
				}
			}
		}

		/// <summary>
		/// Does nothing unless the league UI lock is on. Otherwise it closes popups through every
		/// route the UI uses: the popup manager, the quick menu, the main layout popups, and
		/// finally each active PopupBase found in the scene.
		/// </summary>
		private void CloseLeaguePopups()
		{
			if (!PopupManager.IsLeagueUiLocked)
			{
				return;
			}

			if (SingletonObject<PopupManager>.Instance != null)
			{
				SingletonObject<PopupManager>.Instance.CloseAllPopups();
			}
			BattleQuickMenu openMenu = UnityEngine.Object.FindFirstObjectByType<BattleQuickMenu>(FindObjectsInactive.Include);
			if (openMenu != null)
			{
				openMenu.Close();
			}
			BattlePopupLayoutController battleLayout = UnityEngine.Object.FindFirstObjectByType<BattlePopupLayoutController>(FindObjectsInactive.Include);
			if (battleLayout != null)
			{
				battleLayout.CloseAllMainPopups();
			}
			PopupBase[] popups = UnityEngine.Object.FindObjectsByType<PopupBase>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
			for (int i = 0; i < popups.Length; i++)
			{
				popups[i].Hide(true);
			}
		}

		/// <summary>
		/// Handles every content switch. It swaps or restores the timer placement, bumps the epoch
		/// to cancel stale league coroutines, hides the portals and records the previous type. It
		/// then either schedules the league HUD, or hides the hunting HUD, spawns the boss warning
		/// and starts that mode's delayed reveal.
		/// </summary>
		private void BattleChanged(BattleContentsType type)
		{
			// Captured before the swap below, so even a first call with LEAGUE_USER records the
			// slider's own placement rather than the anchor's.
			if (!timerPositionCaptured)
			{
				campaignTimerPosition = sliderBossChallengeTimeLimit.transform.GetComponent<RectTransform>().anchoredPosition;
				campaignTimerSize = sliderBossChallengeTimeLimit.transform.GetComponent<RectTransform>().sizeDelta;
				timerPositionCaptured = true;
			}
			// LEAGUE_USER with an anchor set takes the anchor's placement; every other case
			// restores the captured one.
			sliderBossChallengeTimeLimit.transform.GetComponent<RectTransform>().anchoredPosition = type == BattleContentsType.LEAGUE_USER && leagueTimerAnchor != null ? leagueTimerAnchor.anchoredPosition : campaignTimerPosition;
			sliderBossChallengeTimeLimit.transform.GetComponent<RectTransform>().sizeDelta = type == BattleContentsType.LEAGUE_USER && leagueTimerAnchor != null ? leagueTimerAnchor.sizeDelta : campaignTimerSize;
			CloseLeaguePopups();
			// Pre-increment: the new value is both stored and passed to ShowLeagueBattleUi, so
			// only the coroutine started by this call passes its epoch checks.
			int hudEpoch = ++_leagueHudEpoch;
			_actBossEscapeReady = false;
			if (null != _escapePortal)
			{
				_escapePortal.SetActive(false);
			}
			this.prevBattleContentsType = this.battleContentsType;
			this.battleContentsType = type;
			if (BattleContentsType.LEAGUE != type && null != this.nextChallenge)
			{
				this.nextChallenge.SetActive(false);
			}
			if (BattleContentsType.LEAGUE != type && null != _escapePortal)
			{
				_escapePortal.SetActive(false);
			}
			// ID_752 or later hides the bottom menu here; unlockContents hides it in both of its
			// branches as well.
			if (_tutorialQuestId >= AchievementDataId.ID_752)
			{
				this.bottomMenu.SetActive(false);
			}
			if (BattleContentsType.LEAGUE == type || BattleContentsType.LEAGUE_USER == type)
			{
				this.uiHunting.SetActive(false);
				this.uiDuel.SetActive(false);
				this.uiRaid.SetActive(false);
				this.uiTower.SetActive(false);
				this.stageTitle.SetActive(false);
				this.sliderBossChallengeTimeLimit.gameObject.SetActive(false);
				// The intro is spawned only for LEAGUE_USER, when a template is set and the battle
				// does not ask to skip the introduction.
				if (BattleContentsType.LEAGUE_USER == type && null != this.leagueIntroTemplate)
				{
					if (battle == null || !battle.SkipLeagueIntroduction)
					{
						GameObject intro = UnityEngine.Object.Instantiate<GameObject>(this.leagueIntroTemplate, this.transform, false);
						intro.SetActive(true);
					}
				}
				// immediate is true only for LEAGUE_USER with SkipLeagueIntroduction, which
				// removes the 1.8s wait before the HUD appears.
				base.StartCoroutine(this.ShowLeagueBattleUi(hudEpoch, type == BattleContentsType.LEAGUE_USER && battle != null && battle.SkipLeagueIntroduction));
				// Uses up the bossClear flag set by the last victory.
				if (this.bossClear)
				{
					this.bossClear = false;
					return;
				}
			}
			else
			{
				// Non-league modes reset bossClear and hide the hunting HUD, timer and title until
				// their reveal coroutine runs.
				this.bossClear = false;
				this.uiHunting.SetActive(false);
				this.sliderBossChallengeTimeLimit.gameObject.SetActive(false);
				this.stageTitle.SetActive(false);
				// The boss warning is spawned for every non-league mode except TOWER and
				// DEFENSIVE_BATTLE.
				if (BattleContentsType.TOWER != type && BattleContentsType.DEFENSIVE_BATTLE != type)
				{
					GameObject gameObject = UnityEngine.Object.Instantiate<GameObject>(this.bossWarning, new Vector3(0f, 516f, 0f), Quaternion.identity);
					gameObject.transform.SetParent(base.transform, false);
				}
				// Each mode starts its own delayed reveal, and TOWER also hides the bottom menu.
				// Types with no case here, such as HUNTING_NORMAL, start no coroutine.
				if (BattleContentsType.DUNGEON == type)
				{
					base.StartCoroutine(this.ShowDungeonUi());
					return;
				}
				if (BattleContentsType.RAID == type)
				{
					base.StartCoroutine(this.ShowRaidUi());
					return;
				}
				if (BattleContentsType.TOWER == type)
				{
					this.bottomMenu.SetActive(false);
					base.StartCoroutine(this.ShowTowerUi());
					return;
				}
				if (BattleContentsType.DEFENSIVE_BATTLE == type)
				{
					base.StartCoroutine(this.ShowDefensiveBattleUi());
					return;
				}
				if (BattleContentsType.PROMOTION == type)
				{
					base.StartCoroutine(this.ShowPromotionUi());
					return;
				}
				if (BattleContentsType.DIMENSION_PLUNDER == type)
				{
					base.StartCoroutine(this.ShowDimensionPlunderUi());
					return;
				}
				if (BattleContentsType.DEVILS_WORLD == type)
				{
					base.StartCoroutine(this.ShowDevilsWorldUi());
					return;
				}
				if (BattleContentsType.HUNTING_BOSS == type)
				{
					base.StartCoroutine(this.ShowBossUi(type));
				}
			}
		}

		/// <summary>
		/// Called when a stage move starts. Clearing _actBossEscapeReady keeps the escape portal
		/// hidden until ShowLeagueBattleUi sets it again for the new stage.
		/// </summary>
		private void HideStageMovePortals()
		{
			_actBossEscapeReady = false;
			if (null != nextChallenge)
			{
				nextChallenge.SetActive(false);
			}
			if (null != _escapePortal)
			{
				_escapePortal.SetActive(false);
			}
		}

		/// <summary>
		/// After the intro delay, shows the hunting panel for LEAGUE or the duel panel for
		/// LEAGUE_USER, shows the stage toast and refreshes the HUD. On an act boss stage it then
		/// waits until the battle is running, plus 0.4s, before it enables the escape portal. Every
		/// wait is followed by a check against _leagueHudEpoch, so a newer BattleChanged cancels
		/// this run.
		/// </summary>
		private IEnumerator ShowLeagueBattleUi(int hudEpoch, bool immediate = false)
		{
			if (!immediate)
			{
				yield return new WaitForSeconds(1.8f);
			}
			if (hudEpoch != _leagueHudEpoch)
			{
				yield break;
			}
			bool duel = (BattleContentsType.LEAGUE_USER == this.battleContentsType);
			this.uiHunting.SetActive(!duel);
			if (this.uiDuel != null)
			{
				this.uiDuel.SetActive(duel);
			}
			// The timer slider shows only in LEAGUE_USER duels.
			this.sliderBossChallengeTimeLimit.gameObject.SetActive(BattleContentsType.LEAGUE_USER == this.battleContentsType);
			int stage = -1;
			if (BattleContentsType.LEAGUE == this.battleContentsType)
			{
				stage = SingletonObject<DataGame>.Instance.clientStoredData.ReservedIntValues[0];
				showStageTitleToast(stage);
			}
			updateLeagueHud();
			// Non-league battles and stages that are not act boss stages stop here; for
			// LEAGUE_USER, stage stays -1.
			if (BattleContentsType.LEAGUE != this.battleContentsType || !LeagueStage.IsActBossStage(stage))
			{
				yield break;
			}
			// The WaitUntil also returns when the epoch changes or battle becomes null, so the
			// check after it tells a real start apart from a cancellation.
			yield return new WaitUntil(() => hudEpoch != _leagueHudEpoch || null == battle || battle.InBattle);
			if (hudEpoch != _leagueHudEpoch || null == battle || !battle.InBattle)
			{
				yield break;
			}
			yield return new WaitForSeconds(ACT_BOSS_ESCAPE_REVEAL_DELAY);
			// Also rechecks the stored stage, so the portal is not enabled if the stage changed
			// during the delay.
			if (hudEpoch != _leagueHudEpoch || BattleContentsType.LEAGUE != this.battleContentsType || !battle.InBattle || SingletonObject<DataGame>.Instance.clientStoredData.ReservedIntValues[0] != stage)
			{
				yield break;
			}
			_actBossEscapeReady = true;
			updateLeagueHud();
			yield break;
		}

		/// <summary>
		/// Works in two modes. While LeagueControlPending, it hides all league controls and shows
		/// the escape portal as a forfeit button only when CanForfeitLeagueMatch. Otherwise, in
		/// LEAGUE only, it syncs the toggle, refreshes the auto buttons, shows the wave slider
		/// except on act boss stages, and decides both portals.
		/// </summary>
		private void updateLeagueHud()
		{
			if (battle != null && battle.LeagueControlPending)
			{
				if (nextChallenge != null)
				{
					nextChallenge.SetActive(false);
				}
				if (sliderWave != null)
				{
					sliderWave.gameObject.SetActive(false);
				}
				if (toggleBossRepeat != null)
				{
					toggleBossRepeat.gameObject.SetActive(false);
				}
				if (buttonAutoChallengeOn != null)
				{
					buttonAutoChallengeOn.gameObject.SetActive(false);
				}
				if (buttonAutoChallengeOff != null)
				{
					buttonAutoChallengeOff.gameObject.SetActive(false);
				}
				// Stage 0 is passed because the forfeit label shows text rather than a stage
				// number.
				updateEscapePortal(battle.CanForfeitLeagueMatch, 0, true);
				return;
			}
			if (BattleContentsType.LEAGUE != this.battleContentsType) { return; }
			int stage = SingletonObject<DataGame>.Instance.clientStoredData.ReservedIntValues[0];
			if (null != toggleBossRepeat)
			{
				// SetIsOnWithoutNotify keeps showBossRepeatPopup from firing, which would save and
				// reapply the setting again.
				toggleBossRepeat.SetIsOnWithoutNotify(battle.AutoBossChallenge);
			}
			refreshAutoChallengeButtons();
			if (null != sliderWave)
			{
				sliderWave.gameObject.SetActive(!LeagueStage.IsActBossStage(stage));
			}
			if (null != nextChallenge)
			{
				bool actBossStage = LeagueStage.IsActBossStage(stage);
				// A stage counts as cleared if it is the farm stage recorded on victory or defeat,
				// or if IsLeagueStageAlreadyCleared says so. Example: stage 7 with farm stage 7,
				// not an act boss and no move pending, shows the portal pointing at stage 8.
				bool stageCleared = (stage == _leagueFarmStage) || IsLeagueStageAlreadyCleared(stage);
				bool stageMoveAnimating = null != battle && battle.StageMoveRequested;
				bool showNextPortal = stageCleared && !actBossStage && !stageMoveAnimating;
				nextChallenge.SetActive(showNextPortal);
				if (showNextPortal)
				{
					alignNextChallengeToAutoButton();
					updateNextChallengePortalIcon(stage);
				}
				// The escape portal shows only on an act boss stage after the reveal delay, and
				// only while no stage move is running.
				updateEscapePortal(actBossStage && _actBossEscapeReady && !stageMoveAnimating, stage);
			}
		}

		/// <summary>
		/// Looks for the "Canvas Main" object. GameObject.Find sees only active objects, so the
		/// fallback scans every loaded Canvas, inactive ones included, and keeps one that belongs
		/// to a valid scene, which leaves out prefab assets.
		/// </summary>
		private void EnsureHudOrder()
		{
			GameObject mainCanvas = GameObject.Find("Canvas Main");
			if (null == mainCanvas)
			{
				foreach (Canvas c in Resources.FindObjectsOfTypeAll<Canvas>())
				{
					GameObject go = c.gameObject;
					if (go.name == "Canvas Main" && go.scene.IsValid())
					{
						mainCanvas = go;
						break;
					}
				}
			}
			if (null == mainCanvas)
			{
				return;
			}

			Transform canvasRoot = mainCanvas.transform;
			// nextChallenge is moved last first, then each HUD_ORDER entry in turn, so the HUD
			// objects end up drawn above the portal. The portal is moved only if it is a direct
			// child of the canvas.
			if (null != nextChallenge && nextChallenge.transform.parent == canvasRoot)
			{
				nextChallenge.transform.SetAsLastSibling();
			}
			for (int i = 0; i < HUD_ORDER.Length; i++)
			{
				Transform child = canvasRoot.Find(HUD_ORDER[i]);
				if (null != child)
				{
					child.SetAsLastSibling();
				}
			}
		}

		/// <summary>
		/// Reads stored progress values, clamping v[1] and v[6] to at least 1 as seasonId and
		/// playerLeague. If seasonId is below playerLeague, every stage counts as cleared; if they
		/// are equal, stages below v[5] count. Example: 2, 2 and v[5]=10 clears stage 9 but not
		/// stage 10. If seasonId is greater, or DataGame is missing, it returns false.
		/// </summary>
		private bool IsLeagueStageAlreadyCleared(int stage)
		{
			if (null == SingletonObject<DataGame>.Instance) { return false; }
			int[] v = SingletonObject<DataGame>.Instance.clientStoredData.ReservedIntValues;
			int seasonId = v[1] >= 1 ? v[1] : 1;
			int playerLeague = v[6] >= 1 ? v[6] : 1;
			if (seasonId < playerLeague) { return true; }
			return seasonId == playerLeague && stage < v[5];
		}

		/// <summary>
		/// Returns if the button already exists. Otherwise it picks an active host for the
		/// coroutine: the given battle, then the singleton Battle, then this component. If none is
		/// active it does nothing, since StartCoroutine needs an active host.
		/// </summary>
		private void ensureAutomationButton(Battle host = null)
		{
			if (_btnAutomation != null) { return; }
			MonoBehaviour starter = host != null && host.isActiveAndEnabled
				? host
				: SingletonObject<Battle>.Instance != null && SingletonObject<Battle>.Instance.isActiveAndEnabled
					? SingletonObject<Battle>.Instance
					: gameObject.activeInHierarchy ? (MonoBehaviour)this : null;
			if (starter != null) { starter.StartCoroutine(ensureAutomationButtonRoutine()); }
		}

		/// <summary>
		/// Polls every frame, for at most 10 real-time seconds, for the DPS HUD icon while a
		/// BattleDpsHud exists; with no BattleDpsHud the loop ends at once. The button goes in the
		/// same parent, one icon height plus 24 above it, and an existing "AutomationIcon" child is
		/// reused. Example: an 80-high icon at y 0 puts the button at y 104.
		/// </summary>
		private IEnumerator ensureAutomationButtonRoutine()
		{
			float deadline = Time.realtimeSinceStartup + 10f;
			Transform bar = null;
			while (bar == null && (FindFirstObjectByType<BattleDpsHud>(FindObjectsInactive.Include)) != null)
			{
				bar = BattleDpsHud.FindIcon();
				if (bar == null && Time.realtimeSinceStartup > deadline) { yield break; }
				if (bar == null) { yield return null; }
			}
			// Rechecks _btnAutomation because another run of this coroutine may have set it during
			// the waits.
			if (bar == null || _btnAutomation != null) { yield break; }
			Transform parent = bar.parent;
			RectTransform slotRt = bar as RectTransform;
			Transform existing = parent.Find("AutomationIcon");
			if (existing != null) { _btnAutomation = existing.GetComponent<Button>(); }
			if (_btnAutomation == null)
			{
				GameObject go = new GameObject("AutomationIcon", typeof(RectTransform), typeof(Image), typeof(Button));
				RectTransform rt = go.transform as RectTransform;
				rt.SetParent(parent, false);
				rt.anchorMin = slotRt.anchorMin;
				rt.anchorMax = slotRt.anchorMax;
				rt.pivot = slotRt.pivot;
				rt.sizeDelta = slotRt.sizeDelta;
				rt.anchoredPosition = slotRt.anchoredPosition + new Vector2(0, slotRt.sizeDelta.y + 24f);
				Image img = go.GetComponent<Image>();
				// Sprite fallback: the automation atlas sprite if found. Otherwise it uses the DPS
				// icon's sprite tinted black at 0.55 alpha, with a gear sprite, or an amber fill,
				// drawn inset 4 units on top.
				Sprite sym = SingletonObject<ResourceManager>.Instance != null ? SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_CommonIcon", "btn_automation") : null;
				Image barImg = bar.GetComponent<Image>();
				img.sprite = sym != null ? sym : (barImg != null ? barImg.sprite : null);
				img.color = sym != null ? Color.white : new Color(0f, 0f, 0f, 0.55f);
				img.raycastTarget = true;
				if (null == sym)
				{
					GameObject ko = new GameObject("Sym", typeof(RectTransform), typeof(Image));
					RectTransform krt = ko.transform as RectTransform;
					krt.SetParent(rt, false);
					krt.anchorMin = Vector2.zero;
					krt.anchorMax = Vector2.one;
					krt.offsetMin = new Vector2(4f, 4f);
					krt.offsetMax = new Vector2(-4f, -4f);
					Image kimg = ko.GetComponent<Image>();
					Sprite gear = SingletonObject<ResourceManager>.Instance != null ? SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_CommonIcon", "icon_settings") : null;
					if (null != gear)
					{
						kimg.sprite = gear;
						kimg.color = Color.white;
					}
					else
					{
						kimg.color = new Color(1f, 0.82f, 0.30f, 1f);
					}
					kimg.raycastTarget = false;
				}
				Button btn = go.GetComponent<Button>();
				// With no transition, the sprite set by refreshAutomationIcon is the only visual
				// state.
				btn.transition = Selectable.Transition.None;
				_btnAutomation = btn;
			}
			// Clearing first keeps a reused button from collecting duplicate onClickAutomation
			// handlers.
			_btnAutomation.onClick.RemoveAllListeners();
			_btnAutomation.onClick.AddListener(onClickAutomation);
			Image gearImage = _btnAutomation.GetComponent<Image>();
			// The sprite chosen above becomes the inactive sprite, so refreshAutomationIcon can
			// swap back to it.
			_automationInactiveSprite = gearImage != null ? gearImage.sprite : null;
			_automationActiveSprite = SingletonObject<ResourceManager>.Instance != null
				? SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_CommonIcon", "btn_automation_active") : null;
			refreshAutomationLock();
			yield break;
		}

		/// <summary>
		/// The button is visible only while AutomationPopup.IsOwnedHint() is true; the icon is
		/// refreshed either way.
		/// </summary>
		private void refreshAutomationLock()
		{
			if (_btnAutomation != null) { _btnAutomation.gameObject.SetActive(AutomationPopup.IsOwnedHint()); }
			refreshAutomationIcon();
		}

		/// <summary>
		/// Retries loading the active sprite if it was missing. It shows the active sprite while
		/// AutomationMode.IsOn, and the inactive one when automation is off or the active sprite is
		/// unavailable.
		/// </summary>
		private void refreshAutomationIcon()
		{
			if (_btnAutomation == null) { return; }
			Image img = _btnAutomation.GetComponent<Image>();
			if (img == null) { return; }
			if (_automationActiveSprite == null && SingletonObject<ResourceManager>.Instance != null)
			{
				_automationActiveSprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_CommonIcon", "btn_automation_active");
			}
			img.sprite = AutomationMode.IsOn && _automationActiveSprite != null ? _automationActiveSprite : _automationInactiveSprite;
		}

		private void onClickAutomation()
		{
			SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
			AutomationPopup.Toggle();
		}

		/// <summary>
		/// Waits one frame, then shows the shortcut hint once outside the editor, using the stored
		/// desktop preference as the shown flag.
		/// </summary>
		public IEnumerator ShowShortcutHintOnFirstRunNextFrame()
		{
			yield return null;
			if (!Application.isEditor && !DesktopPrefs.GetShortcutHintShown())
			{
				ShowShortcutHintPopup();
			}
			yield break;
		}

		/// <summary>
		/// Builds the popup in code: a 680×430 card centred under "Canvas Top", or the main canvas,
		/// with a title, four shortcut lines and an OK button. Any earlier card with the same name
		/// is replaced. The card is destroyed on OK or after 15 seconds, whichever comes first.
		/// </summary>
		public static void ShowShortcutHintPopup()
		{
			CanvasMain mainCanvas = UnityEngine.Object.FindFirstObjectByType<CanvasMain>();
			if (null == mainCanvas || null == SingletonObject<DataText>.Instance)
			{
				return;
			}
			// The flag is saved before anything is built, so the hint is not offered again even if
			// building stops partway.
			DesktopPrefs.SetShortcutHintShown();
			GameObject canvasTopObj = GameObject.Find("Canvas Top");
			Transform parent = canvasTopObj != null ? canvasTopObj.transform : mainCanvas.transform;
			Transform existing = parent.Find("ShortcutHintPopup");
			if (null != existing)
			{
				// Destroy takes effect at the end of the frame, so the old card briefly exists
				// alongside the new one.
				UnityEngine.Object.Destroy(existing.gameObject);
			}

			TMP_FontAsset font = GameLogUI.ResolveFont();
			GameObject card = new GameObject("ShortcutHintPopup", typeof(RectTransform), typeof(Image));
			RectTransform cardRect = card.transform as RectTransform;
			cardRect.SetParent(parent, false);
			cardRect.SetAsLastSibling();
			cardRect.anchorMin = cardRect.anchorMax = cardRect.pivot = new Vector2(0.5f, 0.5f);
			card.AddComponent<PopupZoneFollower>();
			cardRect.sizeDelta = new Vector2(680f, 430f);
			DeskPopupFrame.StyleFrameImagePlain(card.GetComponent<Image>());

			TextMeshProUGUI title = new GameObject("Title", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
			title.transform.SetParent(cardRect, false);
			if (null != font) { title.font = font; }
			title.fontSize = 34f;
			title.fontStyle = FontStyles.Bold;
			title.alignment = TextAlignmentOptions.Center;
			title.text = SingletonObject<DataText>.Instance.GetText("TEXT_HINT_SHORTCUTS_TITLE");
			RectTransform titleRt = title.rectTransform;
			titleRt.pivot = new Vector2(0.5f, 1f);
			titleRt.anchorMin = titleRt.anchorMax = new Vector2(0.5f, 1f);
			titleRt.anchoredPosition = new Vector2(0f, -32f);
			titleRt.sizeDelta = new Vector2(600f, 46f);

			// K and S wrap the key names in a TextMeshPro mark highlight; each line applies the
			// same mark inline to its second key.
			const string K = "<mark=#FFFFFF2E padding=\"14,14,10,10\">Ctrl</mark>";
			const string S = "<mark=#FFFFFF2E padding=\"14,14,10,10\">Shift</mark>";
			TextMeshProUGUI body = new GameObject("Body", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
			body.transform.SetParent(cardRect, false);
			if (null != font) { body.font = font; }
			body.fontSize = 28f;
			// Auto sizing shrinks the four lines from 28 down to 18 when they do not fit the
			// 560×240 body area.
			body.enableAutoSizing = true;
			body.fontSizeMin = 18f;
			body.fontSizeMax = 28f;
			body.alignment = TextAlignmentOptions.Left;
			body.lineSpacing = 30f;
			body.text = K + " + <mark=#FFFFFF2E padding=\"14,14,10,10\">+</mark>  :  " + SingletonObject<DataText>.Instance.GetText("TEXT_HINT_SCALE_IN") + "\n"
				+ K + " + <mark=#FFFFFF2E padding=\"14,14,10,10\">-</mark>  :  " + SingletonObject<DataText>.Instance.GetText("TEXT_HINT_SCALE_OUT") + "\n"
				+ S + " + <mark=#FFFFFF2E padding=\"14,14,10,10\">F11</mark>  :  " + SingletonObject<DataText>.Instance.GetText("TEXT_HINT_SIZE_RESTORE") + "\n"
				+ S + " + <mark=#FFFFFF2E padding=\"14,14,10,10\">F12</mark>  :  " + SingletonObject<DataText>.Instance.GetText("TEXT_HINT_POS_RESTORE");
			RectTransform bodyRt = body.rectTransform;
			bodyRt.pivot = new Vector2(0.5f, 0.5f);
			bodyRt.anchorMin = bodyRt.anchorMax = new Vector2(0.5f, 0.5f);
			bodyRt.anchoredPosition = new Vector2(36f, 6f);
			bodyRt.sizeDelta = new Vector2(560f, 240f);

			GameObject okObj = new GameObject("Button_OK", typeof(RectTransform), typeof(Image), typeof(Button));
			okObj.transform.SetParent(cardRect, false);
			RectTransform okRt = okObj.transform as RectTransform;
			okRt.pivot = new Vector2(0.5f, 0f);
			okRt.anchorMin = okRt.anchorMax = new Vector2(0.5f, 0f);
			okRt.anchoredPosition = new Vector2(0f, 26f);
			okRt.sizeDelta = new Vector2(220f, 64f);
			Button okBtn = okObj.GetComponent<Button>();
			DeskPopupFrame.StyleButton(okBtn);
			TextMeshProUGUI okLabel = new GameObject("T", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
			okLabel.transform.SetParent(okRt, false);
			if (null != font) { okLabel.font = font; }
			okLabel.fontSize = 28f;
			okLabel.fontStyle = FontStyles.Bold;
			okLabel.alignment = TextAlignmentOptions.Center;
			okLabel.color = Color.white;
			okLabel.text = SingletonObject<DataText>.Instance.GetText("TEXT_OK");
			RectTransform okLabelRt = okLabel.rectTransform;
			okLabelRt.anchorMin = Vector2.zero;
			okLabelRt.anchorMax = Vector2.one;
			okLabelRt.offsetMin = Vector2.zero;
			okLabelRt.offsetMax = Vector2.zero;
			// The null check covers the case where the 15-second timed destroy has already run,
			// because Unity's null comparison reports destroyed objects as null.
			okBtn.onClick.AddListener(delegate()
			{
				if (null != SingletonObject<SoundManager>.Instance)
				{
					SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
				}
				if (null != card)
				{
					UnityEngine.Object.Destroy(card);
				}
			});

			UISoundFeedback.Play("SOUND_SFX_POPUP_OPEN");
			UnityEngine.Object.Destroy(card, 15f);
		}

		/// <summary>
		/// Sets the portal's world y to that of the auto button that is active, preferring On, then
		/// Off, then On even if inactive; x is kept.
		/// </summary>
		private void alignNextChallengeToAutoButton()
		{
			if (null == nextChallenge) { return; }
			RectTransform anchor = null;
			if (null != buttonAutoChallengeOn && buttonAutoChallengeOn.gameObject.activeInHierarchy)
			{
				anchor = buttonAutoChallengeOn.transform as RectTransform;
			}
			else if (null != buttonAutoChallengeOff && buttonAutoChallengeOff.gameObject.activeInHierarchy)
			{
				anchor = buttonAutoChallengeOff.transform as RectTransform;
			}
			else if (null != buttonAutoChallengeOn)
			{
				anchor = buttonAutoChallengeOn.transform as RectTransform;
			}
			if (null == anchor) { return; }
			Vector3 p = nextChallenge.transform.position;
			p.y = anchor.position.y;
			nextChallenge.transform.position = p;
		}

		private TextMeshProUGUI _nextStageLabel;

		/// <summary>
		/// Builds the label on first use and then updates its text to the stage display string.
		/// </summary>
		private void updateNextChallengeStageLabel(int nextStage)
		{
			if (null == nextChallenge) { return; }
			if (null == _nextStageLabel)
			{
				_nextStageLabel = makePortalStageLabel(nextChallenge.transform);
			}
			_nextStageLabel.text = LeagueStage.GetDisplay(nextStage);
		}

		/// <summary>
		/// Creates a 56×22 strip anchored to the parent's top centre, pivoted at its bottom and set
		/// 18 units down, so it overlaps the portal's top edge. The background image is disabled,
		/// and neither part blocks raycasts, so clicks still reach the portal button.
		/// </summary>
		private TextMeshProUGUI makePortalStageLabel(Transform parent)
		{
			GameObject bar = new GameObject("NextStageLabel", typeof(RectTransform), typeof(Image));
			bar.transform.SetParent(parent, false);
			var rt = bar.GetComponent<RectTransform>();
			rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
			rt.pivot = new Vector2(0.5f, 0f);
			rt.anchoredPosition = new Vector2(0f, -18f);
			rt.sizeDelta = new Vector2(56f, 22f);
			var barImage = bar.GetComponent<Image>();
			barImage.enabled = false;
			barImage.raycastTarget = false;

			var textObj = new GameObject("Text", typeof(RectTransform));
			var textRt = textObj.GetComponent<RectTransform>();
			textRt.SetParent(rt, false);
			textRt.anchorMin = Vector2.zero;
			textRt.anchorMax = Vector2.one;
			textRt.offsetMax = textRt.offsetMin = Vector2.zero;

			var label = textObj.AddComponent<TextMeshProUGUI>();
			var font = GameLogUI.ResolveFont();
			if (null != font) { label.font = font; }
			label.fontSize = 15f;
			label.fontStyle = FontStyles.Bold;
			label.alignment = TextAlignmentOptions.Center;
			label.color = Color.white;
			label.raycastTarget = false;
			return label;
		}

		/// <summary>
		/// Creates the escape portal on the first show by cloning nextChallenge, mirrors its x
		/// about the anchor and lines its y up with the auto buttons. A click forfeits the league
		/// match while control is pending, and otherwise escapes the act boss stage. In forfeit
		/// mode the label is 112 wide and shows exit text; otherwise it is 56 wide and shows the
		/// previous stage.
		/// </summary>
		private void updateEscapePortal(bool show, int stage, bool leagueForfeit = false)
		{
			if (null == nextChallenge) { return; }
			if (null == _escapePortal)
			{
				// There is nothing to hide before the portal exists, so a hide request returns
				// without cloning.
				if (!show) { return; }
				_escapePortal = UnityEngine.Object.Instantiate<GameObject>(nextChallenge, nextChallenge.transform.parent);
				_escapePortal.name = "EscapePortal";
				// The cloned tooltip is disabled, and the cloned stage label is destroyed so that
				// makePortalStageLabel builds a separate one later.
				DeskTooltipTrigger tip = _escapePortal.GetComponent<DeskTooltipTrigger>();
				if (null != tip) { tip.enabled = false; }
				_escapePortal.transform.SetSiblingIndex(nextChallenge.transform.GetSiblingIndex() + 1);
				Transform stageName = _escapePortal.transform.Find("NextStageLabel");
				if (null != stageName) { UnityEngine.Object.Destroy(stageName.gameObject); }
				RectTransform rt = _escapePortal.transform as RectTransform;
				RectTransform src = nextChallenge.transform as RectTransform;
				rt.anchorMin = src.anchorMin;
				rt.anchorMax = src.anchorMax;
				rt.pivot = src.pivot;
				// Mirrored x: a nextChallenge at x=120 puts the escape portal at x=-120 with the
				// same y.
				rt.anchoredPosition = new Vector2(-src.anchoredPosition.x, src.anchoredPosition.y);
				Button btn = _escapePortal.GetComponent<Button>();
				if (null != btn)
				{
					// Clears the cloned button's runtime listeners before attaching the escape or
					// forfeit action.
					btn.onClick.RemoveAllListeners();
					btn.onClick.AddListener(delegate()
					{
						if (battle.LeagueControlPending)
						{
							battle.TryForfeitLeagueMatch();
						}
						else
						{
							battle.EscapeActBossStage();
						}
						SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
					});
				}
				UiPortalIcon icon = _escapePortal.GetComponent<UiPortalIcon>();
				if (null == icon) { icon = _escapePortal.AddComponent<UiPortalIcon>(); }
				// The escape icon plays the normal portal's idle frames; if the prefab or its
				// PortalEffect is missing, it keeps the cloned frames.
				GameObject fxPrefab = SingletonObject<ResourceManager>.Instance.GetResource<GameObject>("Effect/fx_portal");
				PortalEffect portal = null != fxPrefab ? fxPrefab.GetComponent<PortalEffect>() : null;
				if (null != portal) { icon.SetFrames(portal.idleFrames); }
			}
			if (show)
			{
				RectTransform rt = _escapePortal.transform as RectTransform;
				RectTransform src = nextChallenge.transform as RectTransform;
				// Placement is worked out again on every show because nextChallenge may have
				// moved. Forfeit mode then reparents the portal under this component and keeps its
				// world position; the normal case places it just after nextChallenge.
				rt.SetParent(src.parent, true);
				rt.anchorMin = src.anchorMin;
				rt.anchorMax = src.anchorMax;
				rt.pivot = src.pivot;
				rt.anchoredPosition = new Vector2(-src.anchoredPosition.x, src.anchoredPosition.y);
				if (leagueForfeit)
				{
					rt.SetParent(base.transform, true);
				}
				else
				{
					rt.SetSiblingIndex(src.GetSiblingIndex() + 1);
				}
			}
			_escapePortal.SetActive(show);
			if (!show) { return; }
			RectTransform anchor = null;
			if (null != buttonAutoChallengeOn && buttonAutoChallengeOn.gameObject.activeInHierarchy)
			{
				anchor = buttonAutoChallengeOn.transform as RectTransform;
			}
			else if (null != buttonAutoChallengeOff && buttonAutoChallengeOff.gameObject.activeInHierarchy)
			{
				anchor = buttonAutoChallengeOff.transform as RectTransform;
			}
			else if (null != buttonAutoChallengeOn)
			{
				anchor = buttonAutoChallengeOn.transform as RectTransform;
			}
			if (null != anchor)
			{
				Vector3 p = _escapePortal.transform.position;
				p.y = anchor.position.y;
				_escapePortal.transform.position = p;
			}
			if (null == _escapeStageLabel)
			{
				_escapeStageLabel = makePortalStageLabel(_escapePortal.transform);
			}
			_escapeStageLabel.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, leagueForfeit ? 112f : 56f);
			// Example: stage 12 shows LeagueStage.GetDisplay(11); Mathf.Max keeps the shown stage
			// at 1 or more.
			_escapeStageLabel.text = leagueForfeit ? SingletonObject<DataText>.Instance.GetText(battle != null ? battle.LeagueExitLabelAlias : "TEXT_LEAGUE_FORFEIT") : LeagueStage.GetDisplay(Mathf.Max(1, stage - 1));
		}

		/// <summary>
		/// Labels the portal with the next stage, capped at 40, and uses the dark portal frames
		/// when that next stage is an act boss stage. Example: curStage 40 gives nextStage 40. If a
		/// resource is missing, the previous frames stay.
		/// </summary>
		private void updateNextChallengePortalIcon(int curStage)
		{
			UiPortalIcon icon = nextChallenge.GetComponent<UiPortalIcon>();
			if (null == icon)
			{
				icon = nextChallenge.AddComponent<UiPortalIcon>();
			}
			int nextStage = Mathf.Min(curStage + 1, 40);
			updateNextChallengeStageLabel(nextStage);
			string resPath = LeagueStage.IsActBossStage(nextStage) ? "Effect/fx_darkPortal" : "Effect/fx_portal";
			GameObject fxPrefab = SingletonObject<ResourceManager>.Instance.GetResource<GameObject>(resPath);
			if (null == fxPrefab)
			{
				return;
			}
			PortalEffect portal = fxPrefab.GetComponent<PortalEffect>();
			if (null == portal)
			{
				return;
			}
			icon.SetFrames(portal.idleFrames);
		}

		/// <summary>
		/// Sets the title to the stage name and display, resets alpha to 1, brings the title to the
		/// front and starts the timed fade.
		/// </summary>
		private void showStageTitleToast(int stage)
		{
			if (null == stageTitle) { return; }
			string intro = LeagueStage.GetStageName(stage) + " " + LeagueStage.GetDisplay(stage);
			StageTitle st = stageTitle.GetComponent<StageTitle>();
			if (null != st) { st.SetRegionName(intro); }
			CanvasGroup cg = stageTitle.GetComponent<CanvasGroup>();
			if (null != cg) { cg.alpha = 1f; }
			stageTitle.transform.SetAsLastSibling();
			stageTitle.SetActive(true);
			base.StartCoroutine(stageTitleToastRoutine(cg));
		}

		/// <summary>
		/// Holds for 1.6s, then fades alpha linearly from 1 to 0 over 0.5s of scaled time, then
		/// deactivates the title. Without a CanvasGroup it deactivates right after the hold.
		/// Overlapping calls each run their own fade.
		/// </summary>
		private IEnumerator stageTitleToastRoutine(CanvasGroup cg)
		{
			yield return new WaitForSeconds(1.6f);
			if (null != cg)
			{
				const float dur = 0.5f;
				float t = dur;
				while (t > 0f)
				{
					t -= Time.deltaTime;
					cg.alpha = Mathf.Clamp01(t / dur);
					yield return null;
				}
			}
			if (null != stageTitle) { stageTitle.SetActive(false); }
			yield break;
		}

		/// <summary>
		/// -1 means no farm stage. BattleVictory and BattleDefeated set it, and updateLeagueHud
		/// compares the current stage with it.
		/// </summary>
		private int _leagueFarmStage = -1;
		private int _leagueToastStage = -1;

		/// <summary>
		/// Each mode's reveal waits 1.8s and then shows the timer slider, plus uiRaid for raids and
		/// devils world, or uiTower for tower and defensive battles.
		/// </summary>
		private IEnumerator ShowDungeonUi()
		{
			yield return new WaitForSeconds(1.8f);
			this.sliderBossChallengeTimeLimit.gameObject.SetActive(true);
			yield break;
		}

		private IEnumerator ShowRaidUi()
		{
			yield return new WaitForSeconds(1.8f);
			this.uiRaid.SetActive(true);
			this.sliderBossChallengeTimeLimit.gameObject.SetActive(true);
			yield break;
		}

		/// <summary>
		/// Hunting boss reveals sooner under auto challenge, after 0.8s instead of 1.8s.
		/// </summary>
		private IEnumerator ShowBossUi(BattleContentsType type)
		{
			if (SingletonObject<Battle>.Instance.AutoBossChallenge)
			{
				yield return new WaitForSeconds(0.8f);
			}
			else
			{
				yield return new WaitForSeconds(1.8f);
			}
			this.sliderBossChallengeTimeLimit.gameObject.SetActive(true);
			yield break;
		}

		private IEnumerator ShowDevilsWorldUi()
		{
			yield return new WaitForSeconds(1.8f);
			this.uiRaid.SetActive(true);
			this.sliderBossChallengeTimeLimit.gameObject.SetActive(true);
			yield break;
		}

		private IEnumerator ShowTowerUi()
		{
			yield return new WaitForSeconds(1.8f);
			this.uiTower.SetActive(true);
			this.sliderBossChallengeTimeLimit.gameObject.SetActive(true);
			yield break;
		}

		private IEnumerator ShowDefensiveBattleUi()
		{
			yield return new WaitForSeconds(1.8f);
			this.uiTower.SetActive(true);
			this.sliderBossChallengeTimeLimit.gameObject.SetActive(true);
			yield break;
		}

		private IEnumerator ShowPromotionUi()
		{
			yield return new WaitForSeconds(1.8f);
			this.sliderBossChallengeTimeLimit.gameObject.SetActive(true);
			yield break;
		}

		private IEnumerator ShowDimensionPlunderUi()
		{
			yield return new WaitForSeconds(1.8f);
			this.sliderBossChallengeTimeLimit.gameObject.SetActive(true);
			yield break;
		}

		/// <summary>
		/// Each gated Show method returns at once while HeldLegacyContentEnabled is false.
		/// </summary>
		public void ShowAchievement()
		{
			if (!HeldLegacyContentEnabled)
			{
				return;
			}
			this.popupAchievement.SetActive(true);
		}

		public void ShowChatting()
		{
			if (!HeldLegacyContentEnabled)
			{
				return;
			}
			this.popupChatting.SetActive(true);
		}

		/// <summary>
		/// Past the gate, a player whose MaxLeagueId is below the server's guild admission league
		/// gets a notice naming that league instead of the popup.
		/// </summary>
		public void ShowGuild()
		{
			if (!HeldLegacyContentEnabled)
			{
				return;
			}
			int ruleServer = (int)SingletonObject<DataGame>.Instance.CommonData.GetRuleServer("LEAGUE_LIMIT_FOR_GUILD_ADMISSION");
			if (SingletonObject<Player>.Instance.MaxLeagueId < ruleServer)
			{
				string textValue = SingletonObject<DataText>.Instance.GetTextValue("TEXT_SPECIAL_CONTENTS_OPEN_CONDITION", new object[]
				{
					SingletonObject<DataText>.Instance.GetText("TEXT_CHAT_GUILD"),
					SingletonObject<DataGame>.Instance.GetLeagueName(ruleServer)
				});
				Popup.Notification(textValue, 0f, false);
				return;
			}
			this.popupGuild.SetActive(true);
		}

		public void ShowBonusGift()
		{
			if (!HeldLegacyContentEnabled)
			{
				return;
			}
			this.popupRoulette.SetActive(true);
		}

		public void ShowLotteryTicket()
		{
			if (!HeldLegacyContentEnabled)
			{
				return;
			}
		}

		public void ShowEventDungeon()
		{
			if (!HeldLegacyContentEnabled)
			{
				return;
			}
		}

		public void ShowEventItem()
		{
			if (!HeldLegacyContentEnabled)
			{
				return;
			}
			this.popupEventItem.SetActive(true);
		}

		public void ShowMap()
		{
			if (!HeldLegacyContentEnabled)
			{
				return;
			}
			this.popupMap.SetActive(true);
		}

		/// <summary>
		/// Not gated; opens the battle formula popup directly.
		/// </summary>
		public void ShowBattleFormula()
		{
			this.popupBattleFormula.SetActive(true);
		}

		/// <summary>
		/// Builds the server merger notice when merger data exists. The merge time is Created plus
		/// 7 days, shown as year/month/day and hour with the hour padded to two digits, so hour 5
		/// prints as 05.
		/// </summary>
		public void ShowMainNotice()
		{
			if (!HeldLegacyContentEnabled)
			{
				return;
			}
			ServerMergerReservationProperty serverMergerProp = SingletonObject<Player>.Instance.ServerMergerProp;
			if (null == serverMergerProp)
			{
				return;
			}
			DateTime dateTime = serverMergerProp.Created.AddDays(7.0);
			string str = string.Format("{0}/{1}/{2} {3:00}", new object[]
			{
				dateTime.Year,
				dateTime.Month,
				dateTime.Day,
				dateTime.Hour
			});
			int serverLevel = SingletonObject<Player>.Instance.ServerProp.ServerLevel;
			string textValue = SingletonObject<DataText>.Instance.GetTextValue("TEXT_DIMENSION_MERGER_INFO_DESC", new object[]
			{
				serverLevel,
				serverMergerProp.MergedServerNo1,
				serverLevel,
				serverMergerProp.MergedServerNo2,
				str,
				serverMergerProp.NewServerLevel,
				serverMergerProp.NewServerNo
			});
			Popup.ShowOKCancel(Popup.ExpandedSize, SingletonObject<DataText>.Instance.GetText("TEXT_DIMENSION_MERGER_INFO_TITLE"), textValue, TextAlignmentOptions.Left, null, null, "TEXT_OK", "TEXT_CANCEL", false);
		}

		public void ShowBattleResult(BattleResult result, int prevRating, int currentRating, List<RewardData> rewardList)
		{
		}

		/// <summary>
		/// Each reward coroutine waits 1.2s, turns the reward panel on and fills it, then after
		/// 0.15s snaps alpha to 1 and pops the scale to 1.25 and back to 1 over 0.2s.
		/// </summary>
		public void ShowRaidReward(double damage, long rewardDiamond)
		{
			base.StartCoroutine(this.showRaidReward(damage, rewardDiamond));
		}

		private IEnumerator showRaidReward(double damage, long rewardDiamond)
		{
			yield return new WaitForSeconds(1.2f);
			this.raidReward.SetActive(true);
			this.raidReward.GetComponent<RaidReward>().SetData(damage, rewardDiamond);
			Sequence rewardSeq = DOTween.Sequence();
			rewardSeq.AppendInterval(0.15f);
			rewardSeq.Append(this.raidReward.GetComponent<CanvasGroup>().DOFade(1f, 0f));
			rewardSeq.Append(this.raidReward.transform.DOScale(1.25f, 0.1f).SetEase(Ease.InQuad));
			rewardSeq.Append(this.raidReward.transform.DOScale(1f, 0.1f).SetEase(Ease.OutQuad));
			yield break;
		}

		public void ShowDevilsWorldReward(double damage, RewardData reward)
		{
			base.StartCoroutine(this.showDevilsWorldReward(damage, reward));
		}

		private IEnumerator showDevilsWorldReward(double damage, RewardData reward)
		{
			yield return new WaitForSeconds(1.2f);
			this.devilsWorldReward.SetActive(true);
			this.devilsWorldReward.GetComponent<DevilsWorldReward>().SetData(damage, reward);
			Sequence rewardSeq = DOTween.Sequence();
			rewardSeq.AppendInterval(0.15f);
			rewardSeq.Append(this.devilsWorldReward.GetComponent<CanvasGroup>().DOFade(1f, 0f));
			rewardSeq.Append(this.devilsWorldReward.transform.DOScale(1.25f, 0.1f).SetEase(Ease.InQuad));
			rewardSeq.Append(this.devilsWorldReward.transform.DOScale(1f, 0.1f).SetEase(Ease.OutQuad));
			yield break;
		}

		public void ShowTowerReward(long killCount, RewardData reward)
		{
			base.StartCoroutine(this.showTowerReward(killCount, reward));
		}

		private IEnumerator showTowerReward(long killCount, RewardData reward)
		{
			yield return new WaitForSeconds(1.2f);
			this.towerReward.SetActive(true);
			this.towerReward.GetComponent<TowerReward>().SetData(killCount, reward);
			Sequence rewardSeq = DOTween.Sequence();
			rewardSeq.AppendInterval(0.15f);
			rewardSeq.Append(this.towerReward.GetComponent<CanvasGroup>().DOFade(1f, 0f));
			rewardSeq.Append(this.towerReward.transform.DOScale(1.25f, 0.1f).SetEase(Ease.InQuad));
			rewardSeq.Append(this.towerReward.transform.DOScale(1f, 0.1f).SetEase(Ease.OutQuad));
			yield break;
		}

		/// <summary>
		/// Defensive battles reuse the tower reward panel, widening the kill count to long.
		/// </summary>
		public void ShowDefensiveBattleReward(int killCount, RewardData reward)
		{
			base.StartCoroutine(this.showTowerReward((long)killCount, reward));
		}

		public void ShowDungeonReward(int clearStage, RewardData reward)
		{
			base.StartCoroutine(this.showDungeonReward(clearStage, reward));
		}

		private IEnumerator showDungeonReward(int clearStage, RewardData reward)
		{
			yield return new WaitForSeconds(1.2f);
			this.dungeonReward.SetActive(true);
			this.dungeonReward.GetComponent<DungeonReward>().SetData(clearStage, reward);
			Sequence rewardSeq = DOTween.Sequence();
			rewardSeq.AppendInterval(0.15f);
			rewardSeq.Append(this.dungeonReward.GetComponent<CanvasGroup>().DOFade(1f, 0f));
			rewardSeq.Append(this.dungeonReward.transform.DOScale(1.25f, 0.1f).SetEase(Ease.InQuad));
			rewardSeq.Append(this.dungeonReward.transform.DOScale(1f, 0.1f).SetEase(Ease.OutQuad));
			yield break;
		}

		/// <summary>
		/// Suppressed while any popup is open. Only MATERIAL and ITEM drops notify, with the value
		/// cut to an int (3.9 shows as 3) and 0.65 passed as the last argument.
		/// </summary>
		public void AddItemDropInfo(ItemType type, int dataId, double value)
		{
			if (0 < SingletonObject<PopupManager>.Instance.GetPopupCount())
			{
				return;
			}
			if (ItemType.MATERIAL == type || ItemType.ITEM == type)
			{
				SingletonObject<Player>.Instance.ShowItemAcquisitionNotification(type, dataId, (double)((int)value), 0.65f);
			}
		}

		public bool ShowOfflineReward(OfflineRewardData d) { return this.showOfflineRewardPopup(d); }

		/// <summary>
		/// Unscaled time before which TryShowPendingOfflineReward returns early; each attempt moves
		/// it 0.5s ahead.
		/// </summary>
		private float nextOfflinePopupAttempt;

		/// <summary>
		/// Checks at most once every 0.5s of unscaled time. It needs the pending flag, a finished
		/// tutorial, and some gold, exp, mastery exp or league defense result. The flag is cleared
		/// and acknowledged only when the popup opens, so a refused attempt is retried later.
		/// </summary>
		private void TryShowPendingOfflineReward()
		{
			if (SingletonObject<Player>.Instance == null || Time.unscaledTime < nextOfflinePopupAttempt)
			{
				return;
			}
			nextOfflinePopupAttempt = Time.unscaledTime + 0.5f;
			if (!SingletonObject<Player>.Instance.OfflineRewardNeedsPopup
				|| !SingletonObject<Player>.Instance.IsTutorialQuestFinished())
			{
				return;
			}
			OfflineRewardData data = SingletonObject<Player>.Instance.OfflineRewardData;
			// LeagueDefense may be null, and ?? false treats that as having no results.
			if (data.Gold > 0d || data.Exp > 0d || data.MasteryExp > 0L
				|| (data.LeagueDefense?.HasResults ?? false))
			{
				if (ShowOfflineReward(data))
				{
					SingletonObject<Player>.Instance.OfflineRewardNeedsPopup = false;
					SingletonObject<Player>.Instance.AckOfflineRewardShown();
				}
			}
		}

		/// <summary>
		/// Refuses while the league UI is locked or the battle is not ready to present. It creates
		/// the prefab under this transform and moves it to "Canvas Top" if that exists. If the
		/// popup ends up inactive in the hierarchy it is destroyed and false is returned, so the
		/// caller retries.
		/// </summary>
		private bool showOfflineRewardPopup(OfflineRewardData rewardData)
		{
			if (PopupManager.IsLeagueUiLocked || SingletonObject<Battle>.Instance == null
				|| !SingletonObject<Battle>.Instance.OfflineRewardPresentationReady)
			{
				return false;
			}
			GameObject o = SingletonObject<ResourceManager>.Instance.GetResource<GameObject>("OfflineRewardPopup");
			if (null == o)
			{
				return false;
			}
			GameObject go = UnityEngine.Object.Instantiate<GameObject>(o, this.transform);
			GameObject canvasTop = GameObject.Find("Canvas Top");
			if (null != canvasTop)
			{
				go.transform.SetParent(canvasTop.transform, false);
			}
			if (!go.activeInHierarchy)
			{
				UnityEngine.Object.Destroy(go);
				return false;
			}
			go.GetComponent<OfflinewReward>().SetData(rewardData);
			SteamAchievements.OnOfflineReward(rewardData.OfflineTime, rewardData.MaxSingleOfflineTime);
			// The reward is reset only after SetData and the achievement hook have read
			// rewardData.
			SingletonObject<Player>.Instance.ResetOfflineReward();
			return true;
		}

		/// <summary>
		/// Reloads _tutorialQuestId from the player and hides the buff frame. Both branches hide
		/// bottomMenu; the value is still stored for BattleChanged's check.
		/// </summary>
		private void unlockContents()
		{
			this._tutorialQuestId = SingletonObject<Player>.Instance.GetCurrentTutorialQuestId();
			this.buffItemFrame.SetActive(false);
			if (this._tutorialQuestId >= AchievementDataId.ID_752)
			{
				this.bottomMenu.SetActive(false);
				return;
			}
			this.bottomMenu.SetActive(false);
		}

		/// <summary>
		/// A finished tutorial quest only re-runs unlockContents.
		/// </summary>
		private void processTutorial(AchievementDataId id)
		{
			this.unlockContents();
		}

		/// <summary>
		/// Refreshes the unlocked state; opening the achievement or chat popup depends on the gate,
		/// which is false.
		/// </summary>
		private void openContents(TutorialQuestType type)
		{
			this.unlockContents();
			if (!HeldLegacyContentEnabled)
			{
				return;
			}
			if (TutorialQuestType.ACHIEVEMENT == type)
			{
				this.ShowAchievement();
				return;
			}
			if (TutorialQuestType.CHATTING == type)
			{
				this.ShowChatting();
			}
		}

		/// <summary>
		/// Switches the label to the resolved font and the localized blood curse text before
		/// showing it.
		/// </summary>
		private void showBloodCurseTitle()
		{
			if (leagueBloodCurse != null)
			{
				TMPro.TextMeshProUGUI label = leagueBloodCurse.GetComponent<TMPro.TextMeshProUGUI>();
				if (label != null)
				{
					label.font = GameLogUI.ResolveFont();
					label.text = GameLogUI.L("TEXT_BLOOD_CURSE_DESC");
				}
				leagueBloodCurse.SetActive(true);
			}
		}

		/// <summary>
		/// Each frame it retries the offline reward, hides the gated entry points again, resyncs
		/// the league HUD when needed, and drives the wave and timer sliders. The gated
		/// notification block that follows runs only if HeldLegacyContentEnabled is true.
		/// </summary>
		private void Update()
		{
			TryShowPendingOfflineReward();
			DisableHeldLegacyEntrypoints();
			if (battle != null && battle.LeagueControlPending)
			{
				// The HUD is rebuilt only when the escape portal's visibility differs from
				// CanForfeitLeagueMatch, not every frame.
				bool escapeShown = _escapePortal != null && _escapePortal.activeSelf;
				bool forfeitAvailable = battle.CanForfeitLeagueMatch;
				if (escapeShown != forfeitAvailable)
				{
					updateLeagueHud();
				}
			}
			// Every branch here leaves the notice button hidden, whatever the merger state or
			// menu.
			if (null == SingletonObject<Player>.Instance.ServerMergerProp)
			{
				this.btnMainNotice.gameObject.SetActive(false);
			}
			else if (this.uiMainMenu.currentType == UIMainMenu.MenuType.NONE)
			{
				this.btnMainNotice.gameObject.SetActive(false);
			}
			else
			{
				this.btnMainNotice.gameObject.SetActive(false);
			}
			if (BattleContentsType.LEAGUE == this.battleContentsType && null != this.sliderWave)
			{
				// League progress is clamped to 0..1 for the wave slider.
				this.sliderWave.value = Mathf.Clamp01(battle.LeagueProgress);
			}
			// Timer fill is PassedTime divided by the mode's limit: LeagueTimeLimit for league
			// playback, 45s for RAID, 30s for DEVILS_WORLD and DEFENSIVE_BATTLE, 20s for DUNGEON
			// and DIMENSION_PLUNDER, 40s for TOWER, and 10s otherwise. Example: 15s into a raid
			// gives 15/45 ≈ 0.33. The Slider clamps the value to its own range.
			if (0f < battle.PassedTime)
			{
				float curTime = 0f;
				if (battle.HasLeaguePlayback)
				{
					curTime = battle.PassedTime / battle.LeagueTimeLimit;
				}
				else if (BattleContentsType.RAID == this.battleContentsType)
				{
					curTime = battle.PassedTime / 45f;
				}
				else if (BattleContentsType.DEVILS_WORLD == this.battleContentsType
					|| BattleContentsType.DEFENSIVE_BATTLE == this.battleContentsType)
				{
					curTime = battle.PassedTime / 30f;
				}
				else if (BattleContentsType.DUNGEON == this.battleContentsType
					|| BattleContentsType.DIMENSION_PLUNDER == this.battleContentsType)
				{
					curTime = battle.PassedTime / 20f;
				}
				else if (BattleContentsType.TOWER == this.battleContentsType)
				{
					curTime = battle.PassedTime / 40f;
				}
				else
				{
					curTime = battle.PassedTime / 10f;
				}
				this.sliderBossChallengeTimeLimit.value = curTime;
			}
			else
			{
				this.sliderBossChallengeTimeLimit.value = 0f;
			}

			// Badge and button updates for the gated menu; with the gate false only the final else
			// branch runs.
			if (HeldLegacyContentEnabled)
			{
				if (SingletonObject<ContentsNotification>.Instance.IsContentsAvailable(NotificationType.BUFF_ADS_READY))
				{
					this.imgBuffItemNotification.SetActive(true);
				}
				else
				{
					this.imgBuffItemNotification.SetActive(false);
				}
				if (SingletonObject<ContentsNotification>.Instance.IsContentsAvailable(NotificationType.ACHIEVEMENT_DAILY_COMPLETED) || SingletonObject<ContentsNotification>.Instance.IsContentsAvailable(NotificationType.ACHIEVEMENT_REPEAT_COMPLETED) || SingletonObject<ContentsNotification>.Instance.IsContentsAvailable(NotificationType.ACHIEVEMENT_PERMANENT_COMPLETED))
				{
					this.imgQuestNotification.SetActive(true);
				}
				else
				{
					this.imgQuestNotification.SetActive(false);
				}
				if (SingletonObject<ContentsNotification>.Instance.IsContentsAvailable(NotificationType.ACHIEVEMENT_PASS_COMPLETED))
				{
					this.imgPassNotification.SetActive(true);
				}
				else
				{
					this.imgPassNotification.SetActive(false);
				}
				if (SingletonObject<ContentsNotification>.Instance.IsContentsAvailable(NotificationType.ACHIEVEMENT_VIP_COMPLETED))
				{
					this.imgVipNotification.SetActive(true);
				}
				else
				{
					this.imgVipNotification.SetActive(false);
				}
				if (SingletonObject<ContentsNotification>.Instance.IsContentsAvailable(NotificationType.NEW_CHATTING))
				{
					this.imgChattingNotification.SetActive(true);
				}
				else
				{
					this.imgChattingNotification.SetActive(false);
				}
				SingletonObject<ContentsNotification>.Instance.IsContentsAvailable(NotificationType.MAIL_REMAINED);
				if (SingletonObject<Player>.Instance.IsTutorialQuestFinished())
				{
					if (!this.offlineReward.activeSelf && !this.popupRoulette.activeSelf)
					{
						ContentQuotaProperty contentQuota = SingletonObject<Player>.Instance.Storage.GetContentQuota(ContentQuotaType.MINIGAME_ROULETTE, 1);
						if (null != contentQuota)
						{
							if (0 < contentQuota.Value)
							{
								if (0 < SingletonObject<Player>.Instance.MaxLeagueId)
								{
									this.btnBonusGift.gameObject.SetActive(false);
								}
								else
								{
									this.btnBonusGift.gameObject.SetActive(false);
								}
							}
							else
							{
								this.btnBonusGift.gameObject.SetActive(false);
							}
						}
					}
					else
					{
						this.btnBonusGift.gameObject.SetActive(false);
					}
					if (!this.offlineReward.activeSelf && !this.btnBonusGift.gameObject.activeSelf)
					{
						if (null != SingletonObject<Player>.Instance.Storage.GetLotteryTicketProperty())
						{
							if (0 < SingletonObject<Player>.Instance.Storage.GetLotteryTicketProperty().LotteryNumbers)
							{
								this.btnLotteryTicket.gameObject.SetActive(false);
							}
							else
							{
								this.btnLotteryTicket.gameObject.SetActive(false);
							}
						}
						else
						{
							this.btnLotteryTicket.gameObject.SetActive(false);
						}
					}
					else
					{
						this.btnLotteryTicket.gameObject.SetActive(false);
					}
				}
				else
				{
					this.btnBonusGift.gameObject.SetActive(false);
					this.btnLotteryTicket.gameObject.SetActive(false);
				}
				if (SingletonObject<ContentsNotification>.Instance.IsContentsAvailable(NotificationType.GUILD_ATTENDANCE_REWARD))
				{
					this.imgGuildNotification.SetActive(true);
				}
				else
				{
					this.imgGuildNotification.SetActive(false);
				}
				this.imgGuildLocked.gameObject.SetActive(false);
				int ruleServer = (int)SingletonObject<DataGame>.Instance.CommonData.GetRuleServer("LEAGUE_LIMIT_FOR_GUILD_ADMISSION");
				if (SingletonObject<Player>.Instance.MaxLeagueId < ruleServer)
				{
					this.imgGuildLocked.gameObject.SetActive(true);
				}
				else
				{
					this.imgGuildLocked.gameObject.SetActive(false);
				}
				if (0 < (int)SingletonObject<DataGame>.Instance.CommonData.GetRuleServer("ENABLE_EVENT_ITEM_SHOP"))
				{
					this.btnEventItem.gameObject.SetActive(true);
					if (SingletonObject<ContentsNotification>.Instance.IsContentsAvailable(NotificationType.ACHIEVEMENT_EVENT_PASS_COMPLETED) || SingletonObject<ContentsNotification>.Instance.IsContentsAvailable(NotificationType.ACHIEVEMENT_EVENT_COMPLETED) || SingletonObject<ContentsNotification>.Instance.IsContentsAvailable(NotificationType.EVENT_DAILY_FREE_PACKAGE) || SingletonObject<ContentsNotification>.Instance.IsContentsAvailable(NotificationType.EVENT_ADS_READY))
					{
						this.imgEventNotification.SetActive(true);
					}
					else
					{
						this.imgEventNotification.SetActive(false);
					}
				}
				else
				{
					this.btnEventItem.gameObject.SetActive(false);
				}
			}
			else
			{
				DisableHeldLegacyEntrypoints();
			}
		}

		/// <summary>
		/// Runs from Awake, Init and every Update, so while the gate is false any gated button or
		/// badge switched on elsewhere is switched off again within a frame. Nothing is done while
		/// the gate is true.
		/// </summary>
		private void DisableHeldLegacyEntrypoints()
		{
			if (HeldLegacyContentEnabled)
			{
				return;
			}
			SetInactive(this.btnAchievement);
			SetInactive(this.btnLotteryTicket);
			SetInactive(this.btnEventDungeon);
			SetInactive(this.btnEventItem);
			SetInactive(this.btnMainNotice);
			SetInactive(this.btnChatting);
			SetInactive(this.btnGuild);
			SetInactive(this.btnBonusGift);
			SetInactive(this.btnMap);
			SetInactive(this.btnRanking);
			SetInactive(this.imgBuffItemNotification);
			SetInactive(this.imgQuestNotification);
			SetInactive(this.imgPassNotification);
			SetInactive(this.imgChattingNotification);
			SetInactive(this.imgGuildNotification);
			SetInactive(this.imgEventNotification);
			SetInactive(this.imgVipNotification);
			SetInactive(this.imgGuildLocked);
		}

		/// <summary>
		/// Calls SetActive only when the object is active, so repeated calls each frame change
		/// nothing, and ignores null references. The two overloads take a component or a
		/// GameObject.
		/// </summary>
		private static void SetInactive(UnityEngine.Component component)
		{
			if (component != null && component.gameObject.activeSelf)
			{
				component.gameObject.SetActive(false);
			}
		}

		private static void SetInactive(GameObject obj)
		{
			if (obj != null && obj.activeSelf)
			{
				obj.SetActive(false);
			}
		}
	}
}
