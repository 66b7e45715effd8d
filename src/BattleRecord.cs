/*
 * Shows the player's battle record from RankingProp as rows of a label and a value. Awake builds a
 * widget for each objList entry from its "Name" and "Ability" children. UpdateItemList walks the
 * widgets in order. The first six use the daily counters and the next six use the all-time
 * counters. Each group of six shows the overall win rate, the monster win rate, the win rate
 * without monsters, then the win count, monster wins and wins without monsters.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI.Extensions;
using GameStruct;


#nullable enable
namespace TordeTec
{
  public class BattleRecord : MonoBehaviour
  {
    private const int NUMBER_OF_RECORDS = 6;
    public GameObject[] objList;
    private BattleRecord.ItemWiget[] itemList;

    private void Awake()
    {
      this.itemList = new BattleRecord.ItemWiget[this.objList.Length];
      int index = 0;
      foreach (GameObject obj in this.objList)
      {
        this.itemList[index] = new BattleRecord.ItemWiget();
        this.itemList[index].name = obj.transform.Find("Name").gameObject.GetComponent<TextMeshProUGUI>();
        this.itemList[index].value = obj.transform.Find("Ability").gameObject.GetComponent<TextMeshProUGUI>();
        ++index;
      }
    }

    private void OnEnable()
    {
      // Returns when Awake has not built the widgets.
      if (this.itemList == null)
        return;
      this.UpdateItemList();
    }

    public void UpdateItemList()
    {
      if (this.itemList == null)
        return;
      RankingProperty rankingProp = SingletonObject<Player>.Instance.Storage.RankingProp;
      int num1 = 0;
      int num2 = 0;
      foreach (BattleRecord.ItemWiget itemWiget in this.itemList)
      {
        int num3;
        int num4;
        int num5;
        int num6;
        // Widget positions 0 to 5 read the daily counters and every later position reads the
        // all-time counters.
        if (num1 < 6)
        {
          num3 = rankingProp.DailyWin;
          num4 = rankingProp.DailyLose;
          num5 = rankingProp.DailyMonsterWin;
          num6 = rankingProp.DailyMonsterLose;
        }
        else
        {
          num3 = rankingProp.Win;
          num4 = rankingProp.Lose;
          num5 = rankingProp.MonsterWin;
          num6 = rankingProp.MonsterLose;
        }
        // Wins and losses outside monster battles, found by subtraction; for example 10 wins with
        // 4 monster wins gives 6.
        int num7 = num3 - num5;
        int num8 = num4 - num6;
        // Resets the label counter at the seventh widget, so the all-time group reuses the labels
        // TEXT_BATTLE_RECORD_1 to _6.
        if (num1 == 6)
          num2 = 0;
        // Past the twelfth widget only this label is set, with keys numbered from 7, because the
        // switch has no matching case.
        itemWiget.name.text = SingletonObject<DataText>.Instance.GetText($"TEXT_BATTLE_RECORD_{num2 + 1}");
        switch (num1)
        {
          case 0:
          case 6:
            double num9 = 0.0;
            int num10 = num3 + num4;
            // No games gives 0.0%, wins only give 100%, and otherwise the rate is the share of
            // wins; for example 3 wins and 1 loss gives 75.0% with N1 formatting.
            if (0 < num10)
            {
              if (0 < num3 && num4 <= 0)
                num9 = 100.0;
              else if (num3 <= 0 && 0 < num4)
                num9 = 0.0;
              else
                num9 = (double) num3 / (double) num10 * 100.0;
            }
            ((TMP_Text) itemWiget.value).text = $"{num9:N1}%";
            break;
          case 1:
          case 7:
            double num12 = 0.0;
            int num13 = num5 + num6;
            if (0 < num13)
            {
              if (0 < num5 && num6 <= 0)
                num12 = 100.0;
              else if (num5 <= 0 && 0 < num6)
                num12 = 0.0;
              else
                num12 = (double) num5 / (double) num13 * 100.0;
            }
            ((TMP_Text) itemWiget.value).text = $"{num12:N1}%";
            break;
          case 2:
          case 8:
            double num15 = 0.0;
            int num16 = num7 + num8;
            if (0 < num16)
            {
              if (0 < num7 && num8 <= 0)
                num15 = 100.0;
              else if (num7 <= 0 && 0 < num8)
                num15 = 0.0;
              else
                num15 = (double) num7 / (double) num16 * 100.0;
            }
            ((TMP_Text) itemWiget.value).text = $"{num15:N1}%";
            break;
          case 3:
          case 9:
            ((TMP_Text) itemWiget.value).text = num3.ToMoneyString();
            break;
          case 4:
          case 10:
            ((TMP_Text) itemWiget.value).text = num5.ToMoneyString();
            break;
          case 5:
          case 11:
            ((TMP_Text) itemWiget.value).text = num7.ToMoneyString();
            break;
        }
        ++num1;
        ++num2;
      }
    }

    private class ItemWiget
    {
      public TextMeshProUGUI name;
      public TextMeshProUGUI value;
    }
  }
}
