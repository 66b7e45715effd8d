/*
 * Fills a raid challenge reward popup, listing each damage threshold with its reward from game
 * data. Awake wires the exit button, then builds one row per reward entry by reusing the template
 * listObj for the first entry and cloning it for the rest. Row texts and the three header texts
 * are set once in Awake, so data that changes later is not reflected.
 */
using System;
using System.Collections.Generic;
using GameStruct;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace TordeTec
{
	public class RaidChallengeReward : PopupBase
	{
		private void Awake()
		{
			this.btnExit.onClick.AddListener(delegate()
			{
				this.Hide(false);
				SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP");
			});
			List<RaidChallengeRewardData> raidChallengeRewards = SingletonObject<DataGame>.Instance.CommonData.GetRaidChallengeRewards();
			// Sized to the reward list. With no rewards the array is empty and listObj keeps its
			// template text.
			this.itemList = new RaidChallengeReward.ItemWiget[raidChallengeRewards.Count];
			int num = 0;
			foreach (RaidChallengeRewardData raidChallengeRewardData in raidChallengeRewards)
			{
				this.itemList[num] = new RaidChallengeReward.ItemWiget();
				if (num == 0)
				{
					this.itemList[num].obj = this.listObj;
				}
				else
				{
					// Clones are moved under the template's parent with worldPositionStays false,
					// so they join the same container after the template in data order.
					this.itemList[num].obj = UnityEngine.Object.Instantiate<GameObject>(this.listObj, base.transform);
					this.itemList[num].obj.transform.SetParent(this.listObj.transform.parent, false);
				}
				GameObject obj = this.itemList[num].obj;
				// Each row looks up children named "Text_Damage" and "Text_Reward". A template
				// without them fails here.
				this.itemList[num].damage = obj.transform.Find("Text_Damage").gameObject.GetComponent<TextMeshProUGUI>();
				this.itemList[num].reward = obj.transform.Find("Text_Reward").gameObject.GetComponent<TextMeshProUGUI>();
				this.itemList[num].damage.text = raidChallengeRewardData.Damage.ToDamageString();
				this.itemList[num].reward.text = raidChallengeRewardData.Reward.Value.ToMoneyString();
				num++;
			}
			this.title.text = SingletonObject<DataText>.Instance.GetText("TEXT_RAID_CHALLENGE_REWARD");
			this.subTitle.text = SingletonObject<DataText>.Instance.GetText("TEXT_RAID_CHALLENGE_REWARD_SUB_TITLE");
			this.rewardDesc.text = SingletonObject<DataText>.Instance.GetText("TEXT_RAID_CHALLENGE_REWARD_DESC");
		}
		private void Start()
		{
		}
		public GameObject listObj;
		private RaidChallengeReward.ItemWiget[] itemList;
		public TextMeshProUGUI title;
		public TextMeshProUGUI subTitle;
		public TextMeshProUGUI rewardDesc;
		public Button btnExit;
		/// <summary>
		/// Keeps each row's object and its two text references.
		/// </summary>
		private class ItemWiget
		{
			public GameObject obj;
			public TextMeshProUGUI damage;
			public TextMeshProUGUI reward;
		}
	}
}
