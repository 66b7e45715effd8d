/*
 * Builds a list of costume or weapon-skin rows from one template object and keeps each row's equip
 * and unequip buttons matched to what the player's storage holds. Start first subscribes
 * updateItemList to the static Player.CostumeChangedEvent. For each data entry it reuses or clones
 * the template and fills in the name, the icon and up to three ability lines. It also adds button
 * listeners that capture the entry's Id. Equip and UnEquip both go through Player.ChangeCostume
 * with currentType, so currentType must be set before Start because it also picks the sprite atlas
 * and the storage category.
 */
using System.Collections.Generic;
using GameStruct;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using IxbeNix;

namespace TordeTec
{
	public class UIEquipmentCostume : MonoBehaviour
	{
		/// <summary>
		/// Child references found once by path under a row, so refreshes never search the hierarchy
		/// again.
		/// </summary>
		private class ItemWiget
		{
			public GameObject obj;
			public TextMeshProUGUI name;
			public Image costumeImg;
			public List<TextMeshProUGUI> abilityList;
			public GameObject mask;
			public Button equipBtn;
			public Button unequipBtn;
			/// <summary>
			/// Costume Id used by the equip listener and as the key for the storage lookup in
			/// updateItemList.
			/// </summary>
			public int dataId;
		}

		public GameObject listObj;

		private ItemWiget[] itemList;

		public TextMeshProUGUI getInfo;

		/// <summary>
		/// Chooses the icon atlas and the category sent to storage and ChangeCostume; types other
		/// than COSTUME and WEAPON keep the template's sprite.
		/// </summary>
		public CostumeType currentType;

		public ShopType currentShopType;

		private void Start()
		{
			// updateItemList runs at the end of Start and again each time this static event fires.
			Player.CostumeChangedEvent += updateItemList;
			List<CostumeData> costumeDatas = new List<CostumeData>();
			// Sized up front so row index num matches the order of the data list.
			itemList = new ItemWiget[costumeDatas.Count];
			int num = 0;
			foreach (CostumeData costumeData in costumeDatas)
			{
				itemList[num] = new ItemWiget();
				// Row 0 is the template object itself, and every later row is a clone of it.
				if (num == 0)
				{
					itemList[num].obj = listObj;
				}
				else
				{
					itemList[num].obj = Object.Instantiate(listObj, base.transform);
					// Created under this component, then moved beside the template; passing false
					// keeps the clone's local layout values instead of preserving its world
					// placement.
					itemList[num].obj.transform.SetParent(listObj.transform.parent, false);
				}
				GameObject obj = itemList[num].obj;
				itemList[num].name = ((Component)obj.transform.Find("Title/Text")).gameObject.GetComponent<TextMeshProUGUI>();
				itemList[num].name.text = SingletonObject<DataText>.Instance.GetText(costumeData.NameAlias);
				itemList[num].costumeImg = ((Component)obj.transform.Find("CostumeImg")).gameObject.GetComponent<Image>();
				if (CostumeType.COSTUME == currentType)
				{
					itemList[num].costumeImg.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_Costume", costumeData.IconImg);
				}
				else if (CostumeType.WEAPON == currentType)
				{
					itemList[num].costumeImg.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_WeaponSkin", costumeData.IconImg);
					Vector3 localPosition = itemList[num].costumeImg.transform.localPosition;
					// Weapon skin Id 1005 gets its own offset (-200, 5), and every other skin uses
					// (-194, 47); z is kept as it was.
					if (1005 == costumeData.Id)
					{
						itemList[num].costumeImg.transform.localPosition = new Vector3(-200f, 5f, localPosition.z);
					}
					else
					{
						itemList[num].costumeImg.transform.localPosition = new Vector3(-194f, 47f, localPosition.z);
					}
				}
				itemList[num].mask = ((Component)obj.transform.Find("Mask")).gameObject;
				itemList[num].abilityList = new List<TextMeshProUGUI>();
				// All three slots, HoldingAbility1 to HoldingAbility3, are hidden first, and only
				// slots that receive an ability are shown again. An entry with one ability
				// therefore leaves slots 2 and 3 hidden.
				for (int i = 1; i <= 3; i++)
				{
					TextMeshProUGUI component = ((Component)obj.transform.Find($"HoldingAbility{i}")).gameObject.GetComponent<TextMeshProUGUI>();
					((Component)component).gameObject.SetActive(value: false);
					itemList[num].abilityList.Add(component);
				}
				int num2 = 0;
				// Each ability takes the next slot in order, and abilityList has three slots, so
				// this relies on AbilityList holding at most three entries.
				foreach (AbilityInfo abilityInfo in costumeData.AbilityList)
				{
					AbilityInfo ability = abilityInfo;
					TextMeshProUGUI textMeshProUGUI = itemList[num].abilityList[num2];
					((Component)textMeshProUGUI).gameObject.SetActive(value: true);
					// A formula type that none of the branches below matches leaves the slot
					// visible with empty text.
					string text= "";
					// The key is built from the enum name, so AbilityType.POINTS_SCORE gives
					// "TEXT_ABILITY_POINTS_SCORE".
					string key = "TEXT_ABILITY_" + ability.Type;
					double value = ability.Value;
					// DEFAULT shows a plus sign, except POINTS_SCORE, which shows a percent. With
					// value 15 that gives "label +15" or "label 15%". The BATTLE_ATTACK and
					// BATTLE_END branches put an amplifier label before the percent.
					if (AbilityFormulaType.DEFAULT == ability.FormulaType)
					{
						if (AbilityType.POINTS_SCORE == ability.Type)
						{
							text = $"{SingletonObject<DataText>.Instance.GetText(key)} {value}%";
						}
						else
						{
							text = $"{SingletonObject<DataText>.Instance.GetText(key)} +{value}";
						}
					}
					else if (AbilityFormulaType.LEVEL == ability.FormulaType)
					{
						text = $"{SingletonObject<DataText>.Instance.GetText(key)} {value}%";
					}
					else if (AbilityFormulaType.BATTLE_ATTACK == ability.FormulaType)
					{
						text = $"{SingletonObject<DataText>.Instance.GetText(key)} {SingletonObject<DataText>.Instance.GetText("TEXT_AMPLIFIER")} {value}%";
					}
					else if (AbilityFormulaType.BATTLE_END == ability.FormulaType)
					{
						text = $"{SingletonObject<DataText>.Instance.GetText(key)} {SingletonObject<DataText>.Instance.GetText("TEXT_AMPLIFIER2")} {value}%";
					}
					textMeshProUGUI.text = text;
					num2++;
				}
				itemList[num].equipBtn = ((Component)obj.transform.Find("Button_Equip")).gameObject.GetComponent<Button>();
				itemList[num].unequipBtn = ((Component)obj.transform.Find("Button_UnEquip")).gameObject.GetComponent<Button>();
				// A per-iteration local, so each listener equips its own row's Id.
				int dataId = costumeData.Id;
				itemList[num].dataId = dataId;
				itemList[num].equipBtn.onClick.AddListener(delegate
				{
					Equip(dataId);
					SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_EQUIP");
				});
				itemList[num].unequipBtn.onClick.AddListener(delegate
				{
					UnEquip();
					SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_EQUIP");
				});
				num++;
			}
			getInfo.text = SingletonObject<DataText>.Instance.GetText("TEXT_COSTUME_GET_INFO");
			updateItemList();
		}

		private void Equip(int costumeId)
		{
			SingletonObject<Player>.Instance.ChangeCostume(currentType, costumeId);
		}

		private void UnEquip()
		{
			// An Id of 0 is passed as the unequip value for the current category, so the unequip
			// button needs no row Id.
			SingletonObject<Player>.Instance.ChangeCostume(currentType, 0);
		}

		private void updateItemList()
		{
			CommonData commonData = SingletonObject<DataGame>.Instance.CommonData;
			PropertyStorage storage = SingletonObject<Player>.Instance.Storage;
			int num = 0;
			// Starts true and is cleared by any owned row, so getInfo shows only when nothing is
			// owned, including when there are no rows at all.
			bool active = true;
			ItemWiget[] array = itemList;
			foreach (ItemWiget itemWiget in array)
			{
				// A null result means the item is not owned, and the row is hidden completely.
				CostumeProperty costume = storage.GetCostume(currentType, itemWiget.dataId);
				if (costume != null)
				{
					itemWiget.obj.SetActive(value: true);
					itemWiget.mask.SetActive(value: false);
					// EquipState 0 shows Equip; any other value shows UnEquip.
					if (0 == costume.EquipState)
					{
						((Component)itemWiget.equipBtn).gameObject.SetActive(value: true);
						((Component)itemWiget.unequipBtn).gameObject.SetActive(value: false);
					}
					else
					{
						((Component)itemWiget.equipBtn).gameObject.SetActive(value: false);
						((Component)itemWiget.unequipBtn).gameObject.SetActive(value: true);
					}
					active = false;
				}
				else
				{
					itemWiget.obj.SetActive(value: false);
				}
				num++;
			}
			((Component)getInfo).gameObject.SetActive(active);
		}
	}
}
