/*
 * Fills the end-of-battle popup with the outcome, rating change, win-streak message and reward
 * rows. Awake caches each reward row's icon, text and value components from objList and sets the
 * fixed localized headings. SetData shows the one title object that matches the result. It then
 * formats the rating change, fills one row per reward in list order and hides every row left over.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;


#nullable enable
namespace TordeTec
{
  public class BattleResultPopup : MonoBehaviour
  {
    public GameObject victoryTitle;
    public GameObject defeatTitle;
    public GameObject drawTitle;
    public TextMeshProUGUI title;
    public TextMeshProUGUI ratingDesc;
    public TextMeshProUGUI ratingChangedInfo;
    public TextMeshProUGUI rewardDesc;
    public TextMeshProUGUI consecutiveVictoryMessage;
    public GameObject[] objList;
    private BattleResultPopup.ItemWiget[] itemList;

    private void Awake()
    {
      this.itemList = new BattleResultPopup.ItemWiget[this.objList.Length];
      int index = 0;
      foreach (GameObject obj in this.objList)
      {
        this.itemList[index] = new BattleResultPopup.ItemWiget();
        this.itemList[index].obj = obj;
        this.itemList[index].rewardItemIcon = obj.transform.Find("Icon").gameObject.GetComponent<Image>();
        this.itemList[index].rewardItemText = obj.transform.Find("ItemText").gameObject.GetComponent<TextMeshProUGUI>();
        this.itemList[index].rewardItemValue = obj.transform.Find("Value").gameObject.GetComponent<TextMeshProUGUI>();
        ++index;
      }
      this.title.text = SingletonObject<DataText>.Instance.GetText("TEXT_BATTLE_RESULT");
      this.ratingDesc.text = $"[ {SingletonObject<DataText>.Instance.GetText("TEXT_RATING_CHANGED")} ]";
      this.rewardDesc.text = SingletonObject<DataText>.Instance.GetText("TEXT_EARNED_REWARDS");
    }

    public void SetData(
      GameStruct.BattleResult result,
      int prevRating,
      int currentRating,
      List<GameStruct.RewardData>? rewardList)
    {
      // Clears all three titles first so a popup reused after an earlier result does not keep the
      // old one showing; a result outside the three cases leaves none visible.
      this.victoryTitle.SetActive(false);
      this.defeatTitle.SetActive(false);
      this.drawTitle.SetActive(false);
      switch (result)
      {
        case GameStruct.BattleResult.DRAW:
          this.drawTitle.SetActive(true);
          break;
        case GameStruct.BattleResult.VICTORY:
          this.victoryTitle.SetActive(true);
          break;
        case GameStruct.BattleResult.DEFEAT:
          this.defeatTitle.SetActive(true);
          break;
      }
      // The streak message appears only at three or more consecutive wins, with the count passed
      // to the localized template.
      if (3 <= SingletonObject<Battle>.Instance.NumberOfConsecutiveWins)
        this.consecutiveVictoryMessage.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_CONSECUTIVE_KILL_MESSAGE", (object) SingletonObject<Battle>.Instance.NumberOfConsecutiveWins);
      else
        this.consecutiveVictoryMessage.text = "";
      // An unchanged rating shows grey "(+0)" and a gain shows yellow with an explicit plus. A
      // loss shows red, where the difference carries its own minus sign; for example 1200 to 1180
      // gives "(-20)".
      if (prevRating == currentRating)
        this.ratingChangedInfo.text = $"{prevRating} -> {currentRating} <color=grey>(+{currentRating - prevRating})</color>";
      else if (prevRating <= currentRating)
        this.ratingChangedInfo.text = $"{prevRating} -> {currentRating} <color=yellow>(+{currentRating - prevRating})</color>";
      else
        this.ratingChangedInfo.text = $"{prevRating} -> {currentRating} <color=red>({currentRating - prevRating})</color>";
      int index1 = 0;
      // Rows are filled in list order, so rewardList must have no more entries than objList and
      // itemList.
      if (rewardList != null && 0 < rewardList.Count)
      {
        for (int index2 = 0; index2 < rewardList.Count; ++index2)
        {
          this.objList[index2].SetActive(true);
          // ABNORMAL_ITEM rewards show the row's text element instead of an icon; this method does
          // not set that text.
          if (GameStruct.ItemType.ABNORMAL_ITEM == rewardList[index2].ItemType)
          {
            this.itemList[index2].rewardItemIcon.gameObject.SetActive(false);
            this.itemList[index2].rewardItemText.gameObject.SetActive(true);
          }
          else
          {
            this.itemList[index2].rewardItemIcon.gameObject.SetActive(true);
            this.itemList[index2].rewardItemText.gameObject.SetActive(false);
            this.itemList[index2].rewardItemIcon.sprite = SingletonObject<DataGame>.Instance.GetItemIconSprite(rewardList[index2].ItemType, rewardList[index2].DataId);
          }
          // Every reward's amount goes through ToDamageString, whatever the item type.
          this.itemList[index2].rewardItemValue.text = rewardList[index2].Value.ToDamageString();
          // index1 counts the filled rows, so the loop below hides only the unused ones; a null or
          // empty list hides them all.
          ++index1;
        }
      }
      for (; index1 < this.objList.Length; ++index1)
        this.objList[index1].SetActive(false);
    }

    private class ItemWiget
    {
      public GameObject obj;
      public Image rewardItemIcon;
      public TextMeshProUGUI rewardItemText;
      public TextMeshProUGUI rewardItemValue;
    }
  }
}
