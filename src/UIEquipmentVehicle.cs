/*
 * Builds vehicle rows from one template and keeps their equip and unequip buttons matched to the
 * player's storage, always using the VEHICLE category. Start subscribes updateItemList to
 * Player.VehicleChangedEvent. For each data entry it reuses or clones the template and sets the
 * name and the "UI_Vehicle" icon. It writes an equip ability line and a holding ability line, and
 * wires listeners that capture the entry's Id. Equip and UnEquip call the same
 * Player.ChangeCostume used for costumes. updateItemList shows only owned rows and shows getInfo
 * when none are owned.
 */
using System.Collections.Generic;
using GameStruct;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
	public class UIEquipmentVehicle : MonoBehaviour
	{
		/// <summary>
		/// Keeps no ability text references, because the two ability lines are written once in
		/// Start and never changed afterwards.
		/// </summary>
		private class ItemWiget
		{
			public GameObject obj;
			public TextMeshProUGUI name;
			public Image costumeImg;
			public GameObject mask;
			public Button equipBtn;
			public Button unequipBtn;
			public int dataId;
		}

		public GameObject listObj;

		private ItemWiget[] itemList;

		public TextMeshProUGUI getInfo;

		private void Start()
		{
			Player.VehicleChangedEvent += updateItemList;
			List<VehicleData> vehicleDatas = new List<VehicleData>();
			// Sized up front so row index num matches the order of the data list.
			itemList = new ItemWiget[vehicleDatas.Count];
			int num = 0;
			foreach (VehicleData vehicleData in vehicleDatas)
			{
				itemList[num] = new ItemWiget();
				// Row 0 is the template itself, and later rows are clones moved beside it with
				// their local layout values kept.
				if (num == 0)
				{
					itemList[num].obj = listObj;
				}
				else
				{
					itemList[num].obj = Object.Instantiate(listObj, base.transform);
					itemList[num].obj.transform.SetParent(listObj.transform.parent, false);
				}
				GameObject obj = itemList[num].obj;
				itemList[num].name = ((Component)obj.transform.Find("Title/Text")).gameObject.GetComponent<TextMeshProUGUI>();
				itemList[num].name.text = SingletonObject<DataText>.Instance.GetText(vehicleData.NameAlias);
				itemList[num].costumeImg = ((Component)obj.transform.Find("CostumeImg")).gameObject.GetComponent<Image>();
				itemList[num].costumeImg.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_Vehicle", vehicleData.IconImg);
				itemList[num].mask = ((Component)obj.transform.Find("Mask")).gameObject;
				// Pass 0 writes EquipAbilityInfo into "EquipAbility", and pass 1 writes
				// HoldingAbilityInfo into "HoldingAbility", both with the same formatting.
				for (int i = 0; i < 2; i++)
				{
					TextMeshProUGUI textMeshProUGUI = null;
					AbilityInfo abilityInfo = default(AbilityInfo);
					if (i == 0)
					{
						textMeshProUGUI = ((Component)obj.transform.Find("EquipAbility")).gameObject.GetComponent<TextMeshProUGUI>();
						abilityInfo = vehicleData.EquipAbilityInfo;
					}
					else
					{
						textMeshProUGUI = ((Component)obj.transform.Find("HoldingAbility")).gameObject.GetComponent<TextMeshProUGUI>();
						abilityInfo = vehicleData.HoldingAbilityInfo;
					}
					string text = "";
					string key = "TEXT_ABILITY_" + abilityInfo.Type;
					double value = abilityInfo.Value;
					// DEFAULT shows "+value", except POINTS_SCORE, which shows "value%". LEVEL and
					// BATTLE_ATTACK use percents. There is no BATTLE_END branch here, so that
					// formula type produces empty text.
					if (AbilityFormulaType.DEFAULT == abilityInfo.FormulaType)
					{
						if (AbilityType.POINTS_SCORE == abilityInfo.Type)
						{
							text = $"{SingletonObject<DataText>.Instance.GetText(key)} {value}%";
						}
						else
						{
							text = $"{SingletonObject<DataText>.Instance.GetText(key)} +{value}";
						}
					}
					else if (AbilityFormulaType.LEVEL == abilityInfo.FormulaType)
					{
						text = $"{SingletonObject<DataText>.Instance.GetText(key)} {value}%";
					}
					else if (AbilityFormulaType.BATTLE_ATTACK == abilityInfo.FormulaType)
					{
						text = $"{SingletonObject<DataText>.Instance.GetText(key)} {SingletonObject<DataText>.Instance.GetText("TEXT_AMPLIFIER")} {value}%";
					}
					// Both texts are always assigned and never hidden, unlike the costume ability
					// slots.
					textMeshProUGUI.text = text;
				}
				itemList[num].equipBtn = ((Component)obj.transform.Find("Button_Equip")).gameObject.GetComponent<Button>();
				itemList[num].unequipBtn = ((Component)obj.transform.Find("Button_UnEquip")).gameObject.GetComponent<Button>();
				// A per-iteration local, so each equip listener keeps its own vehicle Id.
				int dataId = vehicleData.Id;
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
			SingletonObject<Player>.Instance.ChangeCostume(CostumeType.VEHICLE, costumeId);
		}

		private void UnEquip()
		{
			// An Id of 0 is the unequip value for the VEHICLE category.
			SingletonObject<Player>.Instance.ChangeCostume(CostumeType.VEHICLE, 0);
		}

		private void updateItemList()
		{
			_ = SingletonObject<DataGame>.Instance.CommonData;
			PropertyStorage storage = SingletonObject<Player>.Instance.Storage;
			int num = 0;
			// Cleared by any owned row, so getInfo shows only when no vehicle is owned.
			bool active = true;
			ItemWiget[] array = itemList;
			foreach (ItemWiget itemWiget in array)
			{
				CostumeProperty costume = storage.GetCostume(CostumeType.VEHICLE, itemWiget.dataId);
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
