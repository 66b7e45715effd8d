/*
 * Runs a three-tab menu whose tab buttons and frames are indexed by MenuType. Awake wires each
 * tab's click to ChangeMenu, and Start applies the initial currentType. The arrays menuList and
 * frameList must follow enum order and hold at least three entries.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using UnityEngine.Events;
using IxbeNix;

namespace TordeTec
{
	public class UIEquipmentCostumeMenu : MonoBehaviour
	{
		public enum MenuType
		{
			COSTUME = 0,
			WEAPON = 1,
			VEHICLE = 2,
		}

		public GameObject[] menuList;

		public GameObject[] frameList;

		public MenuType currentType;

		private void Awake()
		{
			// The copy into type matters because a for-loop variable is shared by every closure.
			// Without it, each click would pass the loop's final value, 3, which indexes past both
			// arrays.
			for (MenuType menuType = MenuType.COSTUME; menuType <= MenuType.VEHICLE; menuType = (MenuType)(menuType + 1))
			{
				MenuType type = menuType;
				menuList[(int)menuType].GetComponent<Button>().onClick.AddListener(delegate
				{
					ChangeMenu(type);
				});
			}
		}

		private void Start()
		{
			updateMenu();
		}

		public void ChangeMenu(MenuType type)
		{
			currentType = type;
			updateMenu();
		}

		/// <summary>
		/// Every tab is reset to grey and every frame is hidden before the current tab is set to
		/// yellow and its frame shown, so exactly one tab stays highlighted.
		/// </summary>
		private void updateMenu()
		{
			Color color;
			ColorUtility.TryParseHtmlString("#D4D4D4", out color);
			GameObject[] array = menuList;
			foreach (GameObject gameObject in array)
			{
				Transform transform = gameObject.transform.Find("Text");
				((Graphic)((Component)transform).gameObject.GetComponent<TextMeshProUGUI>()).color = color;
			}
			GameObject[] array2 = frameList;
			foreach (GameObject gameObject2 in array2)
			{
				gameObject2.SetActive(value: false);
			}
			ColorUtility.TryParseHtmlString("#FFD84C", out color);
			Transform transform2 = menuList[(int)currentType].transform.Find("Text");
			((Graphic)((Component)transform2).gameObject.GetComponent<TextMeshProUGUI>()).color = color;
			frameList[(int)currentType].SetActive(value: true);
		}
	}
}
