/*
 * Shows a ladder of promotion achievements, one row per PROMOTION achievement data entry. Each row
 * has a boss portrait, a title, point multipliers, a reward amount and challenge or reward
 * buttons. Start subscribes refresh handlers to Player events and builds the rows from a template.
 * It then calls initItemList for the static content and updateItemList for each row's state.
 * Challenge spends one INSIGHT quota and starts a boss battle, and GetReward claims the reward
 * through the row's achievementId.
 */
using System;
using System.Collections.Generic;
using GameStruct;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using IxbeNix;

namespace TordeTec
{
	public class UIGrowthPromotion : MonoBehaviour
	{
		private class ItemWiget
		{
			public GameObject obj;
			public Image iconFrame;
			public Image iconImg;
			public TextMeshProUGUI title;
			public TextMeshProUGUI ability;
			public TextMeshProUGUI completed;
			public TextMeshProUGUI reward;
			public GameObject mask;
			public Button challengeBtn;
			public Button rewardBtn;
			public int achievementId;
		}

		public GameObject listObj;

		private ItemWiget[] itemList;

		public TextMeshProUGUI leftQuota;

		/// <summary>
		/// Used to start the promotion fight, while the battle-in-progress check reads the Battle
		/// singleton.
		/// </summary>
		public Battle battle;

		private void Start()
		{
			Player.PromotionChangedEvent += updateItemList;
			Player.PromotionQuotaChangedEvent += updateQuota;
			// The number of achievements fixes the number of rows, and updateItemList walks this
			// same list in the same order.
			List<AchievementData> achievementDatasByType = SingletonObject<DataGame>.Instance.CommonData.GetAchievementDatasByType(AchievementType.PROMOTION);
			itemList = new ItemWiget[achievementDatasByType.Count];
			int num = 0;
			foreach (AchievementData item in achievementDatasByType)
			{
				itemList[num] = new ItemWiget();
				if (num == 0)
				{
					itemList[num].obj = listObj;
				}
				else
				{
					itemList[num].obj = UnityEngine.Object.Instantiate(listObj, base.transform);
					itemList[num].obj.transform.SetParent(listObj.transform.parent, false);
				}
				GameObject obj = itemList[num].obj;
				itemList[num].iconFrame = ((Component)obj.transform.Find("Icon/Frame")).gameObject.GetComponent<Image>();
				itemList[num].iconImg = ((Component)obj.transform.Find("Icon/Image")).gameObject.GetComponent<Image>();
				itemList[num].title = ((Component)obj.transform.Find("Title")).gameObject.GetComponent<TextMeshProUGUI>();
				itemList[num].ability = ((Component)obj.transform.Find("Content/Text")).gameObject.GetComponent<TextMeshProUGUI>();
				itemList[num].completed = ((Component)obj.transform.Find("Completed")).gameObject.GetComponent<TextMeshProUGUI>();
				itemList[num].reward = ((Component)obj.transform.Find("Button_Reward/Reward")).gameObject.GetComponent<TextMeshProUGUI>();
				itemList[num].mask = ((Component)obj.transform.Find("Button_Dim")).gameObject;
				itemList[num].challengeBtn = ((Component)obj.transform.Find("Button_Challenge")).gameObject.GetComponent<Button>();
				itemList[num].rewardBtn = ((Component)obj.transform.Find("Button_Reward")).gameObject.GetComponent<Button>();
				// Listeners capture the row position rather than an Id, so achievementId is read
				// at click time, after initItemList has set it.
				int index = num;
				itemList[num].challengeBtn.onClick.AddListener(delegate
				{
					Challenge(index);
					SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
				});
				itemList[num].rewardBtn.onClick.AddListener(delegate
				{
					GetReward(index);
					SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
				});
				((Component)obj.transform.Find("Button_Challenge/Text")).gameObject.GetComponent<TextMeshProUGUI>().text = SingletonObject<DataText>.Instance.GetText("TEXT_DUEL_CHALLENGE");
				((Component)obj.transform.Find("Button_Reward/Text")).gameObject.GetComponent<TextMeshProUGUI>().text = SingletonObject<DataText>.Instance.GetText("TEXT_PROMOTION_REWARD");
				itemList[num].completed.text = SingletonObject<DataText>.Instance.GetText("TEXT_PROMOTION_COMPLITED");
				num++;
			}
			// initItemList has to run first, since it sets the achievementId that GetReward
			// depends on.
			initItemList();
			updateItemList();
		}

		/// <summary>
		/// Refuses unless the current battle content is LEAGUE or LEAGUE_USER, then requires at
		/// least one INSIGHT quota. It spends one quota before starting the fight, so a stored
		/// value of 3 becomes 2 and the label is refreshed.
		/// </summary>
		private void Challenge(int index)
		{
			if (BattleContentsType.LEAGUE != SingletonObject<Battle>.Instance.BattleContentsType && BattleContentsType.LEAGUE_USER != SingletonObject<Battle>.Instance.BattleContentsType)
			{
				Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_CANNOT_USE_CONTENTS_DURING_BATTLE_CHALLENGE"), 0f, false);
				return;
			}
			ContentQuotaProperty contentQuota = SingletonObject<Player>.Instance.Storage.GetContentQuota(ContentQuotaType.INSIGHT, 1);
			// A missing quota record is treated the same as zero quota.
			if (contentQuota == null || contentQuota.Value < 1)
			{
				Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_NOTIFICATION_NOT_ENOUGH_CONTENTQUOTA"), 0f, false);
				return;
			}
			// The existing ChargingTime is passed back unchanged, so only the count moves.
			SingletonObject<Player>.Instance.Storage.UpdateContentQuota(ContentQuotaType.INSIGHT, 1, contentQuota.ChargingTime, contentQuota.Value - 1);
			battle.ChallengeBoss(BattleContentsType.PROMOTION, 0);
			updateQuota();
		}

		private void GetReward(int index)
		{
			SingletonObject<Player>.Instance.GiveAchievementReward(itemList[index].achievementId, 1);
		}

		/// <summary>
		/// Row i is filled from military rank i + 1, so row 0 uses rank 1. The first boss in that
		/// rank sets the frame, portrait, name and title color by grade. Ranks must line up with
		/// the achievement order that updateItemList uses for the same rows.
		/// </summary>
		private void initItemList()
		{
			CommonData commonData = SingletonObject<DataGame>.Instance.CommonData;
			int num = 1;
			ItemWiget[] array = itemList;
			foreach (ItemWiget itemWiget in array)
			{
				MilitaryRankData militaryRank = commonData.GetMilitaryRank(num);
				int achievementId = militaryRank.AchievementId;
				AchievementData achievementData = commonData.GetAchievementData(achievementId, 0);
				CreatureData creature = commonData.GetCreature(militaryRank.BossList[0]);
				string itemFrameName = SingletonObject<DataGame>.Instance.GetItemFrameName(creature.Grade);
				itemWiget.iconFrame.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_Frame", itemFrameName);
				itemWiget.iconImg.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_HeroStanding", creature.IconImg);
				itemWiget.title.text = $"[{SingletonObject<DataGame>.Instance.GetItemClassText(creature.Grade)}] {SingletonObject<DataText>.Instance.GetTextValue("TEXT_GAINED_INSIGHT", SingletonObject<DataText>.Instance.GetText(creature.NameAlias))}";
				((Graphic)itemWiget.title).color = SingletonObject<DataGame>.Instance.GetGradeColor(creature.Grade);
				string key = "TEXT_ABILITY_" + AbilityType.POINTS_NORMAL;
				string key2 = "TEXT_ABILITY_" + AbilityType.POINTS_MONSTER;
				// AbilityValue is scaled by 0.01 and shown with no decimals for both point types,
				// so 1500 becomes "x15".
				string text = $"{SingletonObject<DataText>.Instance.GetText(key)} x{(double)militaryRank.AbilityValue * 0.01:N0}  {SingletonObject<DataText>.Instance.GetText(key2)} x{(double)militaryRank.AbilityValue * 0.01:N0}";
				itemWiget.ability.text = text;
				itemWiget.reward.text = achievementData.Reward.Value.ToMoneyString();
				// The Id comes from the rank data, and GetReward claims with this value.
				itemWiget.achievementId = achievementId;
				num++;
			}
		}

		/// <summary>
		/// Writes the current INSIGHT count together with the configured ChargingValue into the
		/// daily challenge label, for example 2 and 3.
		/// </summary>
		private void updateQuota()
		{
			ContentQuotaData contentQuotaData = SingletonObject<DataGame>.Instance.CommonData.GetContentQuotaData(ContentQuotaType.INSIGHT, 1);
			ContentQuotaProperty contentQuota = SingletonObject<Player>.Instance.Storage.GetContentQuota(ContentQuotaType.INSIGHT, 1);
			leftQuota.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_DAILY_CHALLENGE_COUNT", contentQuota.Value, contentQuotaData.ChargingValue);
		}

		/// <summary>
		/// Walks the achievements in order and sets one of four states per row. A stored
		/// achievement with Finished 1 shows the reward button. A stored achievement with any other
		/// Finished value shows the completed label under a dimmed mask. The first achievement with
		/// no stored record gets an active challenge button, and later unrecorded ones are masked
		/// and not interactable. For stored A, then unrecorded B and C: A shows its state, B can be
		/// challenged, and C is locked.
		/// </summary>
		private void updateItemList()
		{
			CommonData commonData = SingletonObject<DataGame>.Instance.CommonData;
			PropertyStorage storage = SingletonObject<Player>.Instance.Storage;
			List<AchievementData> achievementDatasByType = commonData.GetAchievementDatasByType(AchievementType.PROMOTION);
			int num = 0;
			int num2 = 0;
			ItemWiget itemWiget = null;
			foreach (AchievementData item in achievementDatasByType)
			{
				itemWiget = itemList[num2];
				AchievementProperty achievement = storage.GetAchievement(item.Id);
				if (achievement != null)
				{
					if (1 == achievement.Finished)
					{
						itemWiget.mask.SetActive(value: false);
						((Component)itemWiget.completed).gameObject.SetActive(value: false);
						((Component)itemWiget.challengeBtn).gameObject.SetActive(value: false);
						((Component)itemWiget.rewardBtn).gameObject.SetActive(value: true);
					}
					else
					{
						itemWiget.mask.SetActive(value: true);
						((Component)itemWiget.completed).gameObject.SetActive(value: true);
						((Component)itemWiget.challengeBtn).gameObject.SetActive(value: false);
						((Component)itemWiget.rewardBtn).gameObject.SetActive(value: false);
						// The alpha change stays on the Image, so this mask keeps 0.65 on later
						// refreshes.
						Color color = itemWiget.mask.GetComponent<Image>().color;
						color.a = 0.65f;
						((Graphic)itemWiget.mask.GetComponent<Image>()).color = color;
					}
				}
				else if (0 == num)
				{
					// Remembers the first open achievement, so every later unrecorded row is
					// locked. An Id of 0 would leave num at 0 and open the next row as well.
					num = item.Id;
					itemWiget.mask.SetActive(value: false);
					((Component)itemWiget.completed).gameObject.SetActive(value: false);
					((Component)itemWiget.challengeBtn).gameObject.SetActive(value: true);
					((Component)itemWiget.rewardBtn).gameObject.SetActive(value: false);
					((Selectable)itemWiget.challengeBtn).interactable = true;
				}
				else
				{
					itemWiget.mask.SetActive(value: true);
					((Component)itemWiget.completed).gameObject.SetActive(value: false);
					((Component)itemWiget.challengeBtn).gameObject.SetActive(value: true);
					((Component)itemWiget.rewardBtn).gameObject.SetActive(value: false);
					((Selectable)itemWiget.challengeBtn).interactable = false;
				}
				num2++;
			}
			// Each list refresh also refreshes the quota label.
			updateQuota();
		}
	}
}
