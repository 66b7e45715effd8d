/*
 * Lists the character's battle parameters and the player's reward-bonus abilities as name and
 * value rows. Awake turns the template row into 102 rows, where row i stands for AbilityType i +
 * 1. UpdateItemList formats a value for each ability type it knows and hides the rows of all other
 * types. The Soldier comes from Battle during Awake and must be there before the first refresh.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI.Extensions;


#nullable enable
namespace TordeTec
{
  public class CharacterBattleParameter : MonoBehaviour
  {
    public GameObject listObj;
    private CharacterBattleParameter.ItemWiget[] itemList;
    private Soldier character;

    private void Awake()
    {
      // Row 0 is the template object itself, and the other 101 are clones of it.
      this.itemList = new CharacterBattleParameter.ItemWiget[102];
      int length = this.itemList.Length;
      for (int index = 0; index < length; ++index)
      {
        this.itemList[index] = new CharacterBattleParameter.ItemWiget();
        if (index == 0)
        {
          this.itemList[index].obj = this.listObj;
        }
        else
        {
          // Each clone is moved under the template's parent with worldPositionStays false, so it
          // joins the same layout as a sibling of the template.
          this.itemList[index].obj = Object.Instantiate<GameObject>(this.listObj, this.transform);
          this.itemList[index].obj.transform.SetParent(this.listObj.transform.parent, false);
        }
        this.itemList[index].name = this.itemList[index].obj.transform.Find("Name").gameObject.GetComponent<TextMeshProUGUI>();
        this.itemList[index].ability = this.itemList[index].obj.transform.Find("Ability").gameObject.GetComponent<TextMeshProUGUI>();
      }
      this.character = (Soldier) SingletonObject<Battle>.Instance.GetBattleUnit("Character", 0);
    }

    private void OnEnable()
    {
      if (this.itemList == null)
        return;
      this.UpdateItemList();
    }

    public void UpdateItemList()
    {
      if (this.itemList == null)
        return;
      int num = 0;
      foreach (CharacterBattleParameter.ItemWiget itemWiget in this.itemList)
      {
        // Rows map to ability values starting at 1; for example row 0 shows AbilityType 1 and row
        // 101 shows AbilityType 102.
        GameStruct.AbilityType abilityType = (GameStruct.AbilityType) (1 + num);
        ++num;
        string str = "";
        switch (abilityType)
        {
          case GameStruct.AbilityType.ABOUT_POWER:
            // SkillDamage is shown as a whole percentage; for example 1.5 shows 150%.
            str = $"{((double) this.character.BattleParam.SkillDamage * 100.0):N0}%";
            break;
          case GameStruct.AbilityType.GOLD_REWARD_UP:
            // These bonuses are multipliers shown as the part above 100%; for example 1.25 shows
            // 25%.
            str = $"{((double) SingletonObject<Player>.Instance.AbilityOpt.GoldRewardUp * 100.0 - 100.0).ToMoneyString()}%";
            break;
          case GameStruct.AbilityType.EXP_REWARD_UP:
            str = $"{((double) SingletonObject<Player>.Instance.AbilityOpt.ExpRewardUp * 100.0 - 100.0).ToMoneyString()}%";
            break;
          case GameStruct.AbilityType.ITEM_REWARD_UP:
            str = $"{((double) SingletonObject<Player>.Instance.AbilityOpt.ItemRewardUp * 100.0 - 100.0).ToMoneyString()}%";
            break;
          case GameStruct.AbilityType.EQUIPMENT_REWARD_UP:
            str = $"{((double) SingletonObject<Player>.Instance.AbilityOpt.EquipmentRewardUp * 100.0 - 100.0).ToMoneyString()}%";
            break;
          case GameStruct.AbilityType.DUNGEON_REWARD_UP:
            // Unlike its neighbors this value has no 100 subtracted, so for example 0.2 shows 20%.
            str = $"{((double) SingletonObject<Player>.Instance.AbilityOpt.DungeonRewardUp * 100.0).ToMoneyString()}%";
            break;
          case GameStruct.AbilityType.DUNGEON1_REWARD_UP:
            str = $"{((double) SingletonObject<Player>.Instance.AbilityOpt.Dungeon1RewardUp * 100.0 - 100.0).ToMoneyString()}%";
            break;
          case GameStruct.AbilityType.DUNGEON2_REWARD_UP:
            str = $"{((double) SingletonObject<Player>.Instance.AbilityOpt.Dungeon2RewardUp * 100.0 - 100.0).ToMoneyString()}%";
            break;
          case GameStruct.AbilityType.DUNGEON3_REWARD_UP:
            str = $"{((double) SingletonObject<Player>.Instance.AbilityOpt.Dungeon3RewardUp * 100.0 - 100.0).ToMoneyString()}%";
            break;
          case GameStruct.AbilityType.DUNGEON4_REWARD_UP:
            str = $"{((double) SingletonObject<Player>.Instance.AbilityOpt.Dungeon4RewardUp * 100.0 - 100.0).ToMoneyString()}%";
            break;
          case GameStruct.AbilityType.RAID_CHALLEGE_REWARD_UP:
            str = $"{((double) SingletonObject<Player>.Instance.AbilityOpt.RaidChallengeRewardUp * 100.0 - 100.0).ToMoneyString()}%";
            break;
          case GameStruct.AbilityType.TOWER_REWARD_UP:
            str = $"{((double) SingletonObject<Player>.Instance.AbilityOpt.TowerRewardUp * 100.0 - 100.0).ToMoneyString()}%";
            break;
          case GameStruct.AbilityType.DEFENSIVE_BATTLE_REWARD_UP:
            str = $"{((double) SingletonObject<Player>.Instance.AbilityOpt.DefensiveBattleRewardUp * 100.0 - 100.0).ToMoneyString()}%";
            break;
          default:
            // Rows of types with no case are deactivated, and nothing here turns them back on.
            itemWiget.obj.SetActive(false);
            break;
        }
        // Only active rows get their label and value; the label key is "TEXT_ABILITY_" plus the
        // enum name.
        if (itemWiget.obj.activeSelf)
        {
          itemWiget.name.text = SingletonObject<DataText>.Instance.GetText("TEXT_ABILITY_" + abilityType.ToString());
          itemWiget.ability.text = str;
        }
      }
    }

    private class ItemWiget
    {
      public GameObject obj;
      public TextMeshProUGUI name;
      public TextMeshProUGUI ability;
    }
  }
}
