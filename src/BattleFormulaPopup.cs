/*
 * Shows a battle-formula popup with one tab button per MenuType and a set of formula text rows.
 * Awake wires the exit and tab buttons, finds each row's "Formula" text and sets the localized
 * title. A tab click goes through ChangeMenu and updateMenu, which stores the type, recolors the
 * tab labels and asks updateItemList to refresh the rows. The player's Soldier is fetched in
 * Start, and OnEnable refreshes only once that reference exists.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;


#nullable enable
namespace TordeTec
{
  public class BattleFormulaPopup : PopupBase
  {
    public TextMeshProUGUI title;
    public GameObject[] menuList;
    public BattleFormulaPopup.MenuType currentType;
    public GameObject[] objList;
    private BattleFormulaPopup.ItemWiget[] itemList;
    public Button btnExit;
    private Soldier character;

    private void Awake()
    {
      this.btnExit.onClick.AddListener((UnityAction) (() =>
      {
        this.Hide();
        SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP");
      }));
      // Walks every MenuType from DAMAGE to ETC and uses each value as an index into menuList, so
      // menuList needs at least three entries in enum order.
      for (BattleFormulaPopup.MenuType t = BattleFormulaPopup.MenuType.DAMAGE; t <= BattleFormulaPopup.MenuType.ETC; ++t)
      {
        // Copies the loop variable so each closure keeps its own tab; capturing t would give every
        // button the value t has after the loop.
        BattleFormulaPopup.MenuType type = t;
        this.menuList[(int) t].GetComponent<Button>().onClick.AddListener((UnityAction) (() =>
        {
          this.ChangeMenu(type);
          SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
        }));
      }
      this.itemList = new BattleFormulaPopup.ItemWiget[this.objList.Length];
      int index = 0;
      foreach (GameObject obj in this.objList)
      {
        this.itemList[index] = new BattleFormulaPopup.ItemWiget();
        // Each objList entry needs a child named "Formula" carrying a TextMeshProUGUI, or this
        // line throws.
        this.itemList[index].formula = obj.transform.Find("Formula").gameObject.GetComponent<TextMeshProUGUI>();
        ++index;
      }
      this.title.text = SingletonObject<DataText>.Instance.GetText("TEXT_BATTLE_FORMULA");
    }

    private void Start()
    {
      this.character = (Soldier) SingletonObject<Battle>.Instance.GetBattleUnit("Character", 0);
      this.updateItemList(this.currentType);
    }

    public override void OnEnable()
    {
      // Registers with PopupManager only when that singleton exists.
      if ((Object) null != (Object) SingletonObject<PopupManager>.Instance)
        SingletonObject<PopupManager>.Instance.AddPopup((PopupBase) this);
      // The first OnEnable runs before Start has set character, so this skips that refresh and
      // leaves it to Start.
      if ((Object) null == (Object) this.character)
        return;
      this.updateItemList(this.currentType);
    }

    public void ChangeMenu(BattleFormulaPopup.MenuType type)
    {
      this.currentType = type;
      this.updateMenu();
    }

    private void updateMenu()
    {
      Color color;
      // Every tab label is first set to grey, then the selected tab (indexed by currentType) is
      // set to white.
      ColorUtility.TryParseHtmlString("#BFBFBF", out color);
      foreach (GameObject menu in this.menuList)
        menu.transform.Find("Text").gameObject.GetComponent<TextMeshProUGUI>().color = color;
      ColorUtility.TryParseHtmlString("#FFFFFF", out color);
      this.menuList[(int) this.currentType].transform.Find("Text").gameObject.GetComponent<TextMeshProUGUI>().color = color;
      this.updateItemList(this.currentType);
    }

    private void updateItemList(BattleFormulaPopup.MenuType type)
    {
    }

    public enum MenuType
    {
      DAMAGE,
      HP,
      ETC,
    }

    private class ItemWiget
    {
      public TextMeshProUGUI formula;
    }
  }
}
