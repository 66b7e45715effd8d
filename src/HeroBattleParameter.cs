/*
 * Shows a hero's battle stats as a list of label/value rows. Awake turns the single template row
 * in listObj into ten rows and creates the calculator. UpdateList sets the creature and refreshes,
 * and OnEnable refreshes again once Awake has run. A refresh looks up the creature and its hero
 * status, then computes the battle parameters with BattleParameterCalculator. It maps row i to
 * AbilityType value i + 1, formats the value for that type, and hides rows whose type has no
 * display.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.UI.Extensions;
using GameStruct;

namespace TordeTec
{
    public class HeroBattleParameter : MonoBehaviour
    {
        public GameObject listObj;
        private ItemWiget[] itemList;    //표시할 DPS종류만큼

        private BattleParameterCalculator battleParamCalculator;    //계산을 위한 툴

        private int creatureId;

        void Awake()
        {
            // Fixed at ten rows, so only AbilityType values 1 to 10 can ever be shown.
            itemList = new ItemWiget[10];

            //리스트 초기화
            int count = itemList.Length;
            for (int idx = 0; idx < count; ++idx)
            {
                itemList[idx] = new ItemWiget();

                //아이템 하나 생성시 복사(idx 0 값은 원본)
                if (idx == 0)
                {
                    itemList[idx].obj = listObj;
                }
                else
                {
                    // Clones are created under this object, then moved to the template's parent
                    // with worldPositionStays false. They end up as siblings of the template,
                    // keeping its local layout.
                    itemList[idx].obj = Instantiate( listObj, transform );
                    itemList[idx].obj.transform.SetParent(listObj.transform.parent, false);
                }

                // Each row needs children named Name and Ability.
                itemList[idx].name = itemList[idx].obj.transform.Find("Name").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[idx].ability = itemList[idx].obj.transform.Find("Ability").gameObject.GetComponent<TextMeshProUGUI>();
            }

            //계산용 객체 생성
            battleParamCalculator = new BattleParameterCalculator();
        }

        /// <summary>
        /// 표시할 크리쳐 ID 갱신
        /// </summary>
        /// <param name="creatureId_"></param>
        public void UpdateList( int creatureId_ )
        {
            creatureId = creatureId_;
            updateItemList();
        }

        void OnEnable()
        {
            if (itemList == null)
            {
                return;
            }

            updateItemList();
        }



        /// <summary>
        /// 새로운 리스트로 갱신
        /// </summary>
        void updateItemList()
        {
            //일단 아무 아이템도 선택되지 않은 상태
            if ( creatureId == 0 )
            {
                // With no creature selected (id 0), the rows are left as they are.
                return;
            }

            //공동데이터 및 PlayerStorage 접근용
            GameStruct.CommonData commonData = SingletonObject<DataGame>.Instance.CommonData;
            GameStruct.PropertyStorage Storage = SingletonObject<Player>.Instance.Storage;

            //크리쳐 정보 읽어들이기
            GameStruct.CreatureData creature = commonData.GetCreature(creatureId);
            if (creature == null)
            {
                return;
            }

            //스테이터스 값 가져오기
            HeroStatusProperty hero = Storage.GetHeroStatus(creature.Type, creatureId);
            // If the player's storage has no status for this creature, nothing is updated.
            if (hero == null)
            {
                return;
            }


            //공격력 및 체력은 계산 클래스를 통해서 받고, 나머지는 스테이터스에서 직접 추출.
            //(현재 보유 전리품에 대해서 미리보기의 경우는 고려하지 않음 - 현재 보유 상태에서만 계산 및 특성 무시)
            GameStruct.BattleParameter parameter = battleParamCalculator.Calculate(hero, Storage, null, null);

            // index drives the ability type, so row 0 shows AbilityType 1, row 1 shows 2, and so
            // on.
            int index = 0;
            foreach ( ItemWiget item in itemList )
            {
                // Every row is switched on first; a case below may switch it off again.
                item.obj.SetActive(true);

                GameStruct.AbilityType type = (GameStruct.AbilityType)(1 + index);
                string ability = "";
                switch (type)
                {
                    case GameStruct.AbilityType.BattleDamage:
                        ability = parameter.Damage.ToDamageString();
                        break;
                    case GameStruct.AbilityType.BattleHp:
                        ability = parameter.Hp.ToDamageString();
                        break;
                    case GameStruct.AbilityType.BattleCriticalDamage:
                        ability = (parameter.CriticalDamage * 100d).ToDamageString() + "%";
                        break;
                    case GameStruct.AbilityType.BattleCriticalAttack:
                        // CriticalProb is scaled by 0.01 for display, so 1234 shows as 12.34%.
                        // CriticalResist uses the same scale with one decimal, so 1234 shows as
                        // 12.3%.
                        ability = string.Format("{0:N2}%", parameter.CriticalProb * 0.01);
                        break;
                    case GameStruct.AbilityType.BattleCriticalResist:
                        ability = string.Format("{0:N1}%", parameter.CriticalResist * 0.01);
                        break;
                    case GameStruct.AbilityType.BattleArmor:
                        ability = string.Format("{0:N0}", parameter.Armor);
                        break;
                    case GameStruct.AbilityType.BattleSpeed:
                        // Speeds are ratios: 1.25 shows as 125.0%.
                        ability = string.Format("{0:N1}%", parameter.AttackSpeed * 100d);
                        break;
                    case GameStruct.AbilityType.BattleMoveSpeed:
                        ability = string.Format("{0:N1}%", parameter.MoveSpeed * 100d);
                        break;
                    case GameStruct.AbilityType.BattleNormalSkillDamage:
                        // Skill damage is shown only for creatures whose active skill id is at
                        // least 1.
                        if (creature.ActiveSkillId < 1)
                        {
                            item.obj.SetActive(false);
                        }
                        else
                        {
                            ability = string.Format("{0:N0}%", parameter.SkillDamage * 100d);
                        }
                        break;
                    default:
                        // Any ability type without a case here hides its row.
                        item.obj.SetActive(false);
                        break;
                }

                // Incremented before the text is set; type was already taken for this row.
                ++index;

                //오브젝트가 활성화됐을 때만 세팅
                if (item.obj.activeSelf)
                {
                    // Hidden rows get no text. The label key is TEXT_ABILITY_ plus the enum name,
                    // for example TEXT_ABILITY_BattleArmor.
                    item.name.text = SingletonObject<DataText>.Instance.GetText("TEXT_ABILITY_" + type.ToString());
                    item.ability.text = ability;
                }
            }
        }

        /// <summary>
        /// Name and value labels for one stat row.
        /// </summary>
        private class ItemWiget
        {
            public GameObject obj;
            public TextMeshProUGUI name;
            public TextMeshProUGUI ability;
        }
    }
}
