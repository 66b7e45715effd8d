using GameStruct;
using UnityEngine;
using System.Collections.Generic;

namespace TordeTec
{ 
	public class FieldBoss : Enemy
	{
		public override void GiveReward()
		{
			// Only NORMAL contents grant rewards here.
			if (ContentsType.NORMAL != _contentsData.ContentsType)
			{
				return;
			}

			if ( true == IsBoss )
			{
				// 보스는 스테이지 정보에 설정된 경험치와 골드가 지급되며, 설정된 스테이지와 난이도에 따라 %(프로퍼티 gold_reward_scale)를 곱하여 지급한다.
				double gold = _contentsData.Gold;
				// Bonus multipliers apply only above 1, so a value of 1 or less never lowers the
				// reward.
				if ( 1 < SingletonObject<Player>.Instance.AbilityOpt.GoldRewardUp )
				{
					gold *= SingletonObject<Player>.Instance.AbilityOpt.GoldRewardUp;
				}

				double exp = _contentsData.Exp;
				if ( 1 < SingletonObject<Player>.Instance.AbilityOpt.ExpRewardUp )
				{
					exp *= SingletonObject<Player>.Instance.AbilityOpt.ExpRewardUp;
				}

				// The boss scales apply after the ability bonus, e.g. Gold 1000 × GoldRewardUp 1.5
				// × BossGoldScale 2 = 3000.
				exp *= _parameterData.BossExpScale;		// 프로퍼티
				gold *= _parameterData.BossGoldScale;	// 프로퍼티

				SingletonObject<Battle>.Instance.AddDropInfo(ItemType.EXP, 0, exp);
				SingletonObject<Battle>.Instance.AddDropInfo(ItemType.GOLD, 0, gold);

				SingletonObject<Player>.Instance.UpdateMoney(gold);
			}
			else
			{
				// 골드는 스테이지 정보에 설정된 골드가 지급되며, 설정된 스테이지에 따라 %(프로퍼티 gold_reward_scale)를 곱하여 지급한다.

				double gold = SingletonObject<Battle>.Instance.BattleContentsData.Gold;
				// 경험치는 지급되지 않는다.

				if (1 < SingletonObject<Player>.Instance.AbilityOpt.GoldRewardUp)
				{
					gold *= SingletonObject<Player>.Instance.AbilityOpt.GoldRewardUp;
				}

				// 보상 정보의 확률 합계를 1.0으로 환산하여 확률을 계산하여 보상을 얻으며 확률이 0 보상은 0~100 비율로 계산하여 보상을 결정한다. 
				// 랜덤 보상은 보상 정보에 설정된 보상 확률에 따라(합이 1일 경우) 1종류의 보상만 보상으로 가진다.
				double randomBoxRate = 1.0d;
								
				SingletonObject<Player>.Instance.UpdateMoney(gold);
				SingletonObject<Battle>.Instance.AddDropInfo(ItemType.GOLD, 0/*골드인 경우 무시*/, gold);

				// 보상 리스트 생성
				List<RandomRewardData> list = new List<RandomRewardData>();
				SingletonObject<DataGame>.Instance.CommonData.CalcRandombox(SingletonObject<Battle>.Instance.BattleContentsData.RandomBoxId, ref list);

				foreach( var elem in list )
				{
					double rewardBonusRate = 0;

					if ( ItemType.NONE == elem.RewardType )
					{
						// A NONE entry ends the method with return, so any entries after it in the
						// list are not granted.
						return;
					}
					else if ( elem.RewardType == ItemType.COSTUME )
					{
						if ( 1 < SingletonObject<Player>.Instance.AbilityOpt.ItemRewardUp )
						{
							rewardBonusRate = SingletonObject<Player>.Instance.AbilityOpt.ItemRewardUp;
						}
					}
					else if ( elem.RewardType == ItemType.EQUIP )
					{
						if ( 1 < SingletonObject<Player>.Instance.AbilityOpt.EquipmentRewardUp )
						{
							rewardBonusRate = SingletonObject<Player>.Instance.AbilityOpt.EquipmentRewardUp;
						}
					}

					long val = (long)GameUtil.Random(elem.ValueMin, elem.ValueMax + 1);
					// The factor is the bonus, or 1.0 without one. With no bonus the rolled value is kept. With
					// ItemRewardUp 1.5, a roll of 4 becomes (long)(4 × 1.5) = 6.
					val = (long)(val * (0 < rewardBonusRate ? rewardBonusRate : randomBoxRate));

					RewardData reward = new RewardData();
					reward.ItemType = elem.RewardType;
					reward.DataId = elem.Id;
					reward.Value = val;
					SingletonObject<Player>.Instance.GiveReward(reward);

					SingletonObject<Battle>.Instance.AddDropInfo(reward.ItemType, reward.DataId, reward.Value);
				}
			}
		}
	}
}
