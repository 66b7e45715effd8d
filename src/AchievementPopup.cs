/*
 * Shows the player's achievements in three tabs (daily, repeat, permanent) on a fixed pool of
 * pre-placed row widgets and lets the player claim rewards one at a time or all at once. Awake
 * caches each row's child components and wires the buttons. Start builds a per-tab list of
 * achievement data, and updateItemList is the single redraw path. It refreshes each entry's reward
 * state from the player's storage, sorts claimable entries first, fills rows in order and hides
 * the rows left over. Tab changes, claims, re-enabling and the daily reset event all end in that
 * redraw. Hiding the popup can also open a one-time rating popup.
 */
using System.Collections.Generic;

using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using System;
using GameStruct;

namespace TordeTec
{
	public class AchievementPopup : PopupBase
	{
		/// <summary>
		/// Values double as indexes into menuList, notificationList and the typeList built in
		/// initSortingList, so the order here must match those arrays.
		/// </summary>
		public enum MenuType
		{
			DAILY = 0,
			REPEAT,
			PERMANENT,
		}

		/// <summary>
		/// One sortable entry per achievement: its static data plus the last reward state read from
		/// storage, which drives the sort order.
		/// </summary>
		class SortInfo
		{
			public GameStruct.AchievementData data;
			public GameStruct.REWARD_STATE rewardState;
		}

		/// <summary>
		/// Cached child components of one row in objList, so redraws avoid repeated Find calls.
		/// achievementId records which achievement the row currently shows, so a claim click can be
		/// mapped back to it.
		/// </summary>
		class ItemWiget
		{
			public GameObject frame;
			public TextMeshProUGUI level;
			public TextMeshProUGUI name;
			public Slider slider;
			public TextMeshProUGUI repeatCount;
			public GameObject mask;
			public TextMeshProUGUI completedText;
			public UnityEngine.UI.Button rewardBtn;
			public TextMeshProUGUI rewardValue;
			public UnityEngine.UI.Image rewardIcon;
			public int achievementId;
		};

		public GameObject[] menuList;
		public MenuType currentType;
		public GameObject[] objList;

		ItemWiget[] itemList;

		public GameObject[] notificationList;


		/// <summary>
		/// Built in Start, so it is null until then. Each method that reads it on enable or on an
		/// event checks for null first.
		/// </summary>
		Dictionary<MenuType, List<SortInfo>> sortingAchievementList;

		/* attrbuites */

		public TextMeshProUGUI title;
		public UnityEngine.UI.Button btnGetAll;
		public UnityEngine.UI.Button btnExit;

		void Awake()
		{
			// Subscribes to a static event, so the matching unsubscribe in OnDestroy is needed to
			// avoid calling back into a destroyed popup.
			Player.DailyAchievementResetEvent += updateList;

			btnExit.onClick.AddListener(() =>
			{
				Hide();
				SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP");
			});
			btnGetAll.onClick.AddListener(() =>
			{
				getAllReward();
				SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_GET_ITEM");
			});

			for (int i = (int)MenuType.DAILY; i <= (int)MenuType.PERMANENT; ++i)
			{
				// Copied into a per-iteration local so each lambda keeps its own tab value.
				MenuType type = (MenuType)i;

				menuList[i].GetComponent<UnityEngine.UI.Button>().onClick.AddListener(() =>
				{
					ChangeMenu(type);
					SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
				});
			}

			foreach (GameObject obj in notificationList)
			{
				obj.SetActive(false);
			}

			itemList = new ItemWiget[objList.Length];

			int itemIndex = 0;
			foreach (GameObject frame in objList)
			{
				itemList[itemIndex] = new ItemWiget();
				itemList[itemIndex].frame = frame;
				// Each path must exist under the row prefab. A missing child makes Find return
				// null, and the .gameObject access then throws.
				itemList[itemIndex].level = frame.transform.Find("IconFrame/Level").gameObject.GetComponent<TextMeshProUGUI>();
				itemList[itemIndex].name = frame.transform.Find("Name").gameObject.GetComponent<TextMeshProUGUI>();
				itemList[itemIndex].slider = frame.transform.Find("Slider").gameObject.GetComponent<Slider>();
				itemList[itemIndex].repeatCount = frame.transform.Find("Slider/Text_Value").gameObject.GetComponent<TextMeshProUGUI>();
				itemList[itemIndex].mask = frame.transform.Find("Dim").gameObject;
				itemList[itemIndex].completedText = frame.transform.Find("Dim/Text").gameObject.GetComponent<TextMeshProUGUI>();
				itemList[itemIndex].completedText.text = SingletonObject<DataText>.Instance.GetText("TEXT_QUEST_FINISHED");
				itemList[itemIndex].rewardBtn = frame.transform.Find("Button_Reward").gameObject.GetComponent<UnityEngine.UI.Button>();
				itemList[itemIndex].rewardValue = frame.transform.Find("Button_Reward/Text").gameObject.GetComponent<TextMeshProUGUI>();
				itemList[itemIndex].rewardIcon = frame.transform.Find("Button_Reward/Icon").gameObject.GetComponent<UnityEngine.UI.Image>();

				// Per-row copy of the loop index. Capturing itemIndex itself would give every
				// button the final value.
				int index = itemIndex;
				itemList[itemIndex].rewardBtn.GetComponent<UIButton>().SetAction((int count) =>
				{
					getReward(index, count);
				});



				++itemIndex;
			}

			// Tab labels use 1-based text keys, so tab 0 reads TEXT_MENU_QUEST_1.
			itemIndex = 1;
			foreach (GameObject menu in menuList)
			{
				string aliasString = $"TEXT_MENU_QUEST_{itemIndex}";
				menu.transform.Find("Text").gameObject.GetComponent<TextMeshProUGUI>().text = SingletonObject<DataText>.Instance.GetText(aliasString);
				++itemIndex;
			}

			title.text = SingletonObject<DataText>.Instance.GetText("TEXT_QUEST");
		}

		void OnDestroy()
		{
			Player.DailyAchievementResetEvent -= updateList;
		}

		// Use this for initialization
		void Start()
		{
			// Must run before updateItemList, which indexes the dictionary this creates.
			initSortingList();
			updateItemList(currentType);
		}

		public override void Hide( bool force = false)
		{
			// force skips removal from the PopupManager stack. The popup is still deactivated
			// below.
			if (null != SingletonObject<PopupManager>.Instance && !force)
			{
				SingletonObject<PopupManager>.Instance.DelPopup();
			}

			// The rating popup opens only while no review is recorded, the showing count is
			// exactly 1 and MaxLeagueId is at least 12. showRatingPopup raises the count to 2, so
			// the same condition cannot fire again.
			if (false == SingletonObject<DataGame>.Instance.clientStoredData.ReviewOk)
			{
				if (1 == SingletonObject<DataGame>.Instance.clientStoredData.ReviewShowingCount &&
					SingletonObject<Player>.Instance.MaxLeagueId >= 12)
				{
					showRatingPopup();
				}
			}

			gameObject.SetActive(false);
		}


		void showRatingPopup()
		{
			GameObject canvasPopup = GameObject.Find("Canvas Popup");

			// Instantiated under this popup, then re-parented to the "Canvas Popup" object with
			// worldPositionStays false, so it keeps its local layout there.
			GameObject obj = Instantiate(SingletonObject<ResourceManager>.Instance.GetResource<GameObject>("RatingPopup"), transform);
			obj.transform.SetParent(canvasPopup.transform, false);

			SingletonObject<DataGame>.Instance.clientStoredData.ReviewShowingCount++;
			SingletonObject<DataGame>.Instance.SaveClientStoredData();
		}

		public void ChangeMenu(MenuType type)
		{
			currentType = type;
			updateMenu();
		}

		/// <summary>
		/// Sets every tab label to grey, then sets the selected tab to yellow, and redraws the rows
		/// for that tab.
		/// </summary>
		void updateMenu()
		{
			Color color;
			ColorUtility.TryParseHtmlString("#BFBFBF", out color);

			foreach (GameObject menu in menuList)
			{
				menu.transform.Find("Text").gameObject.GetComponent<TextMeshProUGUI>().color = color;
			}

			ColorUtility.TryParseHtmlString("#FFED00", out color);
			menuList[(int)currentType].transform.Find("Text").gameObject.GetComponent<TextMeshProUGUI>().color = color;

			updateItemList(currentType);
		}

		/// <summary>
		/// Looks up the achievement the row showed at its last redraw. count comes from the
		/// UIButton action.
		/// </summary>
		void getReward(int index, int count)
		{
			var achievementId = itemList[index].achievementId;
			SingletonObject<Player>.Instance.GiveAchievementReward(achievementId, count);
			updateList();
		}

		/// <summary>
		/// Claims every reward of the AchievementType matching the current tab, then redraws so
		/// button states follow the new storage values.
		/// </summary>
		void getAllReward()
		{
			if (currentType == MenuType.DAILY)
				SingletonObject<Player>.Instance.GiveAllAchievementReward(GameStruct.AchievementType.ACHIEVEMENT_DAILY);
			else if (MenuType.REPEAT == currentType)
				SingletonObject<Player>.Instance.GiveAllAchievementReward(GameStruct.AchievementType.ACHIEVEMENT_REPEAT);
			else if (MenuType.PERMANENT == currentType)
				SingletonObject<Player>.Instance.GiveAllAchievementReward(GameStruct.AchievementType.ACHIEVEMENT_PERMANENT);

			updateList();
		}

		public override void OnEnable()
		{
			if (null != SingletonObject<PopupManager>.Instance)
			{
				SingletonObject<PopupManager>.Instance.AddPopup(this);
			}

			// On the first enable this runs before Start has built the list. The early return
			// leaves the first draw to Start.
			if (null == sortingAchievementList)
				return;

			updateItemList(currentType);
		}

		void updateList()
		{
			if (null == sortingAchievementList)
				return;

			updateItemList(currentType);
		}

		/// <summary>
		/// typeList follows the MenuType order, so typeList[i] is the achievement type for tab i.
		/// Every entry starts as IMPOSSIBLE until updateItemList reads storage.
		/// </summary>
		void initSortingList()
		{
			sortingAchievementList = new Dictionary<MenuType, List<SortInfo>>();
			List<GameStruct.AchievementType> typeList = new List<GameStruct.AchievementType>();
			typeList.Add(GameStruct.AchievementType.ACHIEVEMENT_DAILY);
			typeList.Add(GameStruct.AchievementType.ACHIEVEMENT_REPEAT);
			typeList.Add(GameStruct.AchievementType.ACHIEVEMENT_PERMANENT);

			for (int i = (int)MenuType.DAILY; i <= (int)MenuType.PERMANENT; ++i)
			{
				GameStruct.AchievementType type = typeList[i];
				MenuType achievementType = (MenuType)i;

				var achievementDataList = SingletonObject<DataGame>.Instance.CommonData.GetAchievementDatasByType(type);

				sortingAchievementList.Add(achievementType, new List<SortInfo>());
				for (int j = 0; j < achievementDataList.Count; j++)
				{
					var data = achievementDataList[j];

					SortInfo info = new SortInfo();
					info.data = data;
					info.rewardState = GameStruct.REWARD_STATE.IMPOSSIBLE;

					sortingAchievementList[achievementType].Add(info);
				}
			}
		}

		void updateItemList(MenuType type)
		{
			// An entry with no stored property keeps its previous rewardState. That is IMPOSSIBLE
			// unless it was set earlier.
			foreach (SortInfo info in sortingAchievementList[type])
			{
				var data = info.data;
				AchievementProperty property = SingletonObject<Player>.Instance.Storage.GetAchievement(data.Id);
				if (property != null)
					info.rewardState = (GameStruct.REWARD_STATE)property.Finished;
			}

			// Resulting order: CAN_RECEIVE first, then IMPOSSIBLE, then RECEIVED. The final else
			// covers a being any state other than CAN_RECEIVE or IMPOSSIBLE: it ties with RECEIVED
			// and sorts after IMPOSSIBLE.
			sortingAchievementList[type].Sort((a, b) =>
			{
				if (GameStruct.REWARD_STATE.CAN_RECEIVE == a.rewardState && GameStruct.REWARD_STATE.CAN_RECEIVE == b.rewardState)
					return 0;

				if (GameStruct.REWARD_STATE.CAN_RECEIVE == a.rewardState)
					return -1;
				else if (GameStruct.REWARD_STATE.CAN_RECEIVE == b.rewardState)
					return 1;
				else if (GameStruct.REWARD_STATE.IMPOSSIBLE == a.rewardState)
				{
					if (GameStruct.REWARD_STATE.RECEIVED == b.rewardState)
					{
						return -1;
					}
					return 0;
				}
				else
				{
					if (GameStruct.REWARD_STATE.RECEIVED == b.rewardState)
					{
						return 0;
					}
					return 1;
				}
			});

			int index = 0;

			bool hasRewardToGet = false;

			foreach (SortInfo sortingInfo in sortingAchievementList[type])
			{
				var data = sortingInfo.data;
				// Defaults for an achievement with no stored progress: level 1, no progress, not
				// claimable.
				int subId = 1;
				int repeatCount = 0;
				GameStruct.REWARD_STATE state = GameStruct.REWARD_STATE.IMPOSSIBLE;

				AchievementProperty property = SingletonObject<Player>.Instance.Storage.GetAchievement(data.Id);


				if (property != null)
				{
					subId = property.SubId;
					repeatCount = property.RepeatCount;
					state = (GameStruct.REWARD_STATE)property.Finished;
				}

				// Entries with SubId 0 or less are always shown. Entries that belong to a level
				// chain are shown only at the player's current level. With chain entries at SubId
				// 1, 2 and 3 and a stored SubId of 2, only the SubId 2 entry fills a row.
				if (0 >= data.SubId || data.SubId == subId)
				{
					ItemWiget wiget = itemList[index];
					if (GameStruct.AchievementType.ACHIEVEMENT_REPEAT == data.Type)
					{
						wiget.level.gameObject.SetActive(true);
						wiget.level.text = "Lv." + subId;
					}
					else
					{
						wiget.level.gameObject.SetActive(false);
					}

					if (0 < repeatCount)
					{
						// Fraction of the target reached, for example 3 of 10 gives 0.3.
						float progress = (float)repeatCount / data.RepeatCount;
						wiget.slider.value = progress;
					}
					else
					{
						wiget.slider.value = 0.0f;
					}

					wiget.name.text = SingletonObject<DataText>.Instance.GetText(data.NameAlias);
					wiget.repeatCount.text = $"{repeatCount}/{data.RepeatCount}";
					wiget.rewardIcon.sprite = SingletonObject<DataGame>.Instance.GetItemIconSprite(data.Reward.ItemType, data.Reward.DataId);
					wiget.rewardValue.text = data.Reward.Value.ToMoneyString();

					if (GameStruct.REWARD_STATE.RECEIVED == state)
					{
						wiget.mask.SetActive(true);
						wiget.rewardBtn.interactable = false;
					}
					else if (GameStruct.REWARD_STATE.CAN_RECEIVE == state)
					{
						wiget.mask.SetActive(false);
						wiget.rewardBtn.interactable = true;

						hasRewardToGet = true;
					}
					else
					{
						wiget.mask.SetActive(false);
						wiget.rewardBtn.interactable = false;
					}

					wiget.frame.SetActive(true);
					wiget.achievementId = data.Id;

					++index;
				}
			}


			// Rows beyond the last filled index are hidden, so a shorter list leaves no stale rows
			// from the previous tab.
			for (; index < itemList.Length; ++index)
			{
				itemList[index].frame.SetActive(false);
			}

			// Get-all is enabled only when at least one shown row is claimable.
			if (hasRewardToGet)
			{
				btnGetAll.interactable = true;
			}
			else
			{
				btnGetAll.interactable = false;
			}
		}

		/// <summary>
		/// Polled every frame. Badges 0, 1 and 2 follow the daily, repeat and permanent completion
		/// notifications, in tab order.
		/// </summary>
		void Update()
		{
			if (SingletonObject<ContentsNotification>.Instance.IsContentsAvailable(NotificationType.ACHIEVEMENT_DAILY_COMPLETED))
			{
				notificationList[0].SetActive(true);
			}
			else
			{
				notificationList[0].SetActive(false);
			}

			if (SingletonObject<ContentsNotification>.Instance.IsContentsAvailable(NotificationType.ACHIEVEMENT_REPEAT_COMPLETED))
			{
				notificationList[1].SetActive(true);
			}
			else
			{
				notificationList[1].SetActive(false);
			}

			if (SingletonObject<ContentsNotification>.Instance.IsContentsAvailable(NotificationType.ACHIEVEMENT_PERMANENT_COMPLETED))
			{
				notificationList[2].SetActive(true);
			}
			else
			{
				notificationList[2].SetActive(false);
			}
		}
	}
}
