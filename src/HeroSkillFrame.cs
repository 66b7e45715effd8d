/*
 * Drives a hero skill panel for one of five classes. SetClass builds nine fixed rows of slots: an
 * ultimate active skill from ActiveGroupByRow and passive IDs that map to the class's stat types.
 * RefreshRows draws those slots into row widgets, and SelectSlot fills the detail panel and sets
 * each button's state. The button handlers ask Player to level up, adjust, reset or equip. While a
 * request is pending, shown stat points are reduced and the buttons are locked until a Player
 * event arrives or the 15 second timeout in Update runs out. Resolve must fill rowTr and the UI
 * references before rows render, and SetClass guarantees this.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using GameStruct;
namespace TordeTec {

public class HeroSkillFrame : MonoBehaviour
{
    private const int GroupCount = 9;
    // 행별 궁극(13~18) 스킬 그룹, 행별 패시브 ID(스탯 인덱스+1)
    private static readonly int[] ActiveGroupByRow = { 13, 14, 0, 15, 0, 16, 0, 17, 18 };
    /// <summary>
    /// Passive IDs for each of the nine rows. Each ID minus one indexes the class's PassiveStats
    /// array. For example, row 4 holds IDs 6 and 7, which read stats[5] and stats[6]; for Warrior
    /// these are EvasivenessChance and HpRegen. Rows 2, 4 and 6 hold two passives, and their
    /// ActiveGroupByRow entry is 0, so they have no active slot.
    /// </summary>
    private static readonly int[][] PassiveIdsByRow = { new[] { 1 }, new[] { 2 }, new[] { 3, 4 }, new[] { 5 }, new[] { 6, 7 }, new[] { 8 }, new[] { 9, 10 }, new[] { 11 }, new[] { 12 } };
    /// <summary>
    /// Twelve stat types per class, in passive ID order (ID 1 is index 0). GetPassiveLevel also
    /// uses this table to find the stat whose current cap clamps a stored level.
    /// </summary>
    public static readonly Dictionary<CreatureType, AbilityType[]> PassiveStats = new Dictionary<CreatureType, AbilityType[]>
    {
        { CreatureType.UnitClass_Warrior,  new[]{ AbilityType.Strength, AbilityType.ParryChance, AbilityType.DefencePenetration, AbilityType.PerfectParryChance, AbilityType.EvasivenessReflect, AbilityType.EvasivenessChance, AbilityType.HpRegen, AbilityType.DebuffSuccessPct, AbilityType.Dexterity, AbilityType.MoveSpeedPct, AbilityType.ParryReflect, AbilityType.GoldGainPct } },
        { CreatureType.UnitClass_Archer,   new[]{ AbilityType.HpRegen, AbilityType.Accuracy, AbilityType.ParryReflect, AbilityType.BattleOilGainPct, AbilityType.AttackSpdPercentage, AbilityType.Strength, AbilityType.DefencePenetration, AbilityType.PerfectParryChance, AbilityType.Dexterity, AbilityType.CriticalHit, AbilityType.EvasivenessReflect, AbilityType.GoldGainPct } },
        { CreatureType.UnitClass_Magician, new[]{ AbilityType.Dexterity, AbilityType.Accuracy, AbilityType.CriticalHit, AbilityType.SkillArea, AbilityType.ParryReflect, AbilityType.AttackSpdPercentage, AbilityType.Defence, AbilityType.BattleOilGainPct, AbilityType.HpRegen, AbilityType.DebuffSuccessPct, AbilityType.ElementalDamagePct, AbilityType.GoldGainPct } },
        { CreatureType.UnitClass_Cleric,   new[]{ AbilityType.HpRegen, AbilityType.Dexterity, AbilityType.CriticalHit, AbilityType.BattleOilGainPct, AbilityType.Accuracy, AbilityType.LimitResource, AbilityType.ActiveSkillCdrPct, AbilityType.SkillArea, AbilityType.Defence, AbilityType.AttackSpdPercentage, AbilityType.ParryReflect, AbilityType.GoldGainPct } },
        { CreatureType.UnitClass_Thief,    new[]{ AbilityType.GoldGainPct, AbilityType.LimitResource, AbilityType.HpRegen, AbilityType.GoldFindChance, AbilityType.ElementalDamagePct, AbilityType.PassiveMaxHealthPct, AbilityType.ActiveSkillCdrPct, AbilityType.DebuffSuccessPct, AbilityType.CriticalHit, AbilityType.MoveSpeedPct, AbilityType.BattleOilGainPct, AbilityType.Strength } },
    };
    // 패시브 타입별 아이콘 스프라이트 이름 (스킬 아이콘 아틀라스 = UI_SkillIcon)
    private static readonly Dictionary<AbilityType, string> PassiveIconByAbility = new Dictionary<AbilityType, string>
    {
        { AbilityType.Strength,             "skill_passive_1" },
        { AbilityType.DefencePenetration,   "skill_passive_2" },
        { AbilityType.EvasivenessReflect,   "skill_passive_3" },
        { AbilityType.EvasivenessChance,    "skill_passive_3" },
        { AbilityType.HpRegen,              "skill_passive_4" },
        { AbilityType.Dexterity,            "skill_passive_5" },
        { AbilityType.ParryReflect,         "skill_passive_6" },
        { AbilityType.AttackSpdPercentage,  "skill_passive_7" },
        { AbilityType.CriticalHit,          "skill_passive_8" },
        { AbilityType.Defence,              "skill_passive_9" },
        { AbilityType.ElementalDamagePct,   "skill_passive_10" },
        { AbilityType.Accuracy,             "skill_passive_11" },
        { AbilityType.ActiveSkillCdrPct,    "skill_passive_12" },
        { AbilityType.GoldGainPct,          "skill_passive_13" },
        { AbilityType.BattleOilGainPct,     "skill_passive_14" },
        { AbilityType.ParryChance,          "skill_passive_15" },
        { AbilityType.PerfectParryChance,   "skill_passive_16" },
        { AbilityType.ManaGainPct,          "skill_passive_17" },
        { AbilityType.SkillArea,            "skill_passive_18" },
        { AbilityType.GoldFindChance,       "skill_passive_19" },
        { AbilityType.LimitResource,        "skill_passive_20" },
        { AbilityType.PassiveMaxHealthPct,  "skill_passive_21" },
        { AbilityType.DebuffSuccessPct,     "skill_passive_22" },
        { AbilityType.MoveSpeedPct,         "skill_passive_23" },
    };
    /// <summary>
    /// The same atlas supplies both active skill icons and passive sprites, in the widgets and in
    /// the detail panel.
    /// </summary>
    private const string SkillAtlas = "UI_SkillIcon";

    /// <summary>
    /// Any field left empty in the inspector is filled by Resolve from fixed child paths under this
    /// object.
    /// </summary>
    [Header("상세 패널 (비우면 자동 탐색)")]
    [SerializeField] private Image detailIcon;
    [SerializeField] private TextMeshProUGUI detailLevel;
    [SerializeField] private TextMeshProUGUI detailName;
    [SerializeField] private TextMeshProUGUI detailDesc;
    [SerializeField] private TextMeshProUGUI detailCooltime;
    [Header("버튼 (비우면 자동 탐색)")]
    [SerializeField] private Button btnLevelUp;
    [SerializeField] private Button btnDecrease;
    [SerializeField] private Button btnMax;
    [SerializeField] private Button btnReset;
    [SerializeField] private Button btnEquip;
    [SerializeField] private Button btnUnEquip;
    [Header("스탯 포인트 (비우면 자동 탐색)")]
    [SerializeField] private TextMeshProUGUI statPointText;

    /// <summary>
    /// Used for every storage lookup and for the hero ID formula. It keeps its default value until
    /// SetClass accepts a class.
    /// </summary>
    private CreatureType currentClass;
    /// <summary>
    /// Filled by Resolve from children named HeroSkillListItem_1 to HeroSkillListItem_9.
    /// RefreshRows skips null entries.
    /// </summary>
    private readonly Transform[] rowTr = new Transform[9];
    // 위젯마다 채워진 Slot을 추적 → 선택 표시 갱신에 사용
    private readonly List<KeyValuePair<Transform, Slot>> _widgetSlots = new List<KeyValuePair<Transform, Slot>>();
    /// <summary>
    /// Stays null until SetClass runs. The event handlers check it before refreshing.
    /// </summary>
    private List<List<Slot>> groups;
    /// <summary>
    /// Compared by reference against slots, so a slot from an earlier BuildGroups never matches a
    /// new widget.
    /// </summary>
    private Slot selected;
    /// <summary>
    /// isActive decides which fields count: skill for an active slot, or passiveType and passiveId
    /// for a passive one.
    /// </summary>
    private class Slot { public bool isActive; public SkillData skill; public AbilityType passiveType; public int passiveId; }

    public void SetClass(CreatureType type)
    {
        // Relies on the five class values lying next to each other in enum order. Any other value
        // is ignored, and the panel keeps its previous class and slots.
        if (type < CreatureType.UnitClass_Warrior || type > CreatureType.UnitClass_Thief) return;
        currentClass = type;
        // Must run before RefreshRows, because rows are read from rowTr and the buttons get their
        // listeners here.
        Resolve();
        groups = BuildGroups(type);
        // Cleared so that a slot from the previous class is not highlighted while the new rows
        // render.
        selected = null;
        RefreshRows();
        // Selects row 0's first slot, which is the active skill of group 13, so the detail panel
        // never starts empty.
        if (groups.Count > 0 && groups[0].Count > 0) SelectSlot(groups[0][0]);
    }

    // --- 빌드 ---------------------------------------------------------
    private List<List<Slot>> BuildGroups(CreatureType type)
    {
        CommonData cd = TordeTec.SingletonObject<DataGame>.Instance.CommonData;
        // Falls back to twelve default values if the class has no entry. The five classes SetClass
        // accepts all have one.
        AbilityType[] stats = PassiveStats.ContainsKey(type) ? PassiveStats[type] : new AbilityType[12];
        // 모든 행은 보유 여부와 무관하게 고정 배정
        var groups = new List<List<Slot>>();
        // Every row gets the same slots whatever the player owns, so the widget count per row
        // stays fixed.
        for (int i = 0; i < 9; i++)
        {
            var items = new List<Slot>();
            // A value of 0 means the row has no active skill. Otherwise it is the skill group
            // looked up for this class.
            int act = ActiveGroupByRow[i];
            if (act > 0)
            {
                SkillData sk = cd.GetSkillData(type, act);
                // The slot is added even if the lookup returns null. The null skill is then
                // handled by the checks in RenderWidget and SelectSlot.
                items.Add(new Slot { isActive = true, skill = sk });
            }
            foreach (int pid in PassiveIdsByRow[i])
            {
                int idx = pid - 1;
                // Passive IDs run from 1 to 12, so with a 12-entry stats array the index check
                // only matters for a shorter array.
                items.Add(new Slot { isActive = false, passiveType = idx < stats.Length ? stats[idx] : AbilityType.Strength, passiveId = pid });
            }
            groups.Add(items);
        }
        return groups;
    }

    // --- 행 갱신 ------------------------------------------------------
    private void RefreshRows()
    {
        if (groups == null) return;
        // Storage may be null. The helpers below then report level 0 for skills and level 1 for
        // the hero.
        PropertyStorage st = Player.Instance != null ? Player.Instance.Storage : null;
        int activeHeroLevel = GetActiveHeroLevel(st);
        // Cleared first so the selection list only holds widgets drawn in this pass.
        _widgetSlots.Clear();

        for (int i = 0; i < 9; i++)
        {
            Transform row = rowTr[i];
            if (row == null) continue;
            // Each row unlocks at a hero level given by SkillDomainRules for its index. For
            // example, a row that needs level 20 stays locked for a level 15 hero.
            int unlockLv = SkillDomainRules.SkillRowUnlockLevel(i);
            bool unlocked = activeHeroLevel >= unlockLv;
            // Supports two layouts: widgets under a "Content" child, or directly under the row.
            // The same applies to the "Locked" overlay.
            Transform content = row.Find("Content");
            if (content == null) content = row;
            Transform locked = content.Find("Locked");
            if (locked == null) locked = row.Find("Locked");
            if (locked != null)
            {
                locked.gameObject.SetActive(!unlocked);
                var txt = FindTMP(locked, "Text");
                // The unlock text is only written while locked. The overlay is hidden otherwise,
                // so stale text is never visible.
                if (txt != null && !unlocked)
                    txt.text = TV("TEXT_SKILL_UNLOCK_AT", "{0} 레벨 달성 시 해금", unlockLv);
            }

            var items = groups[i];
            int w = 0;
            // Widgets are matched by name prefix in child order, and w counts only matching
            // children. For example, a row with two passive slots and three widgets shows the
            // first two and hides the third. Widgets in locked rows are still rendered under the
            // overlay.
            foreach (Transform child in content)
            {
                if (!child.name.StartsWith("HeroSkillWidget")) continue;
                if (w < items.Count)
                {
                    child.gameObject.SetActive(true);
                    RenderWidget(child, items[w], st);
                }
                else child.gameObject.SetActive(false);
                w++;
            }
        }

        // The stat point label is refreshed with the rows so it picks up any pending cost.
        RefreshStatPoint();
    }

    private bool levelUpRequestPending;
    private int pendingStatPointCost;
    private float pendingUntil;

    /// <summary>
    /// Shows the hero's stat points minus the cost of a pending request.
    /// </summary>
    private void RefreshStatPoint()
    {
        if (statPointText == null) return;
        int stat = 0;
        var storage = Player.Instance != null ? Player.Instance.Storage : null;
        if (storage != null)
        {
            var hero = storage.GetHeroStatus(currentClass, ActiveHeroId());
            if (hero != null) stat = hero.StatPoint;
        }
        // For example, 5 points with a pending cost of 1 shows 4. Max keeps the value from going
        // below zero.
        if (levelUpRequestPending) stat = Mathf.Max(0, stat - pendingStatPointCost);
        statPointText.text = TV("TEXT_SKILL_STAT_POINTS", "남은 스탯 포인트  {0}", stat);
    }

    private void RenderWidget(Transform widget, Slot slot, PropertyStorage storage)
    {
        Image iconImg = FindImg(widget, "ItemIcon");
        TextMeshProUGUI lvTxt = FindTMP(widget, "Level");
        Transform eqTr = FindChildRecursive(widget, "Equipped");
        // 스프라이트 없는 위젯 배경 이미지는 숨김
        var bgImg = widget.GetComponent<Image>();
        // A background Image with no sprite is disabled, so that it does not draw as a plain
        // rectangle.
        if (bgImg != null && bgImg.sprite == null) bgImg.enabled = false;

        Sprite spr = null;
        if (slot.isActive && slot.skill != null)
        {
            spr = TordeTec.SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas(SkillAtlas, slot.skill.IconImg);
            // Shows the clamped current level against the skill's max, for example "Lv.3/10".
            if (lvTxt != null) lvTxt.text = "Lv." + GetActiveLevel(storage, slot.skill) + "/" + GetActiveMaxLevel(slot.skill);
        }
        else
        {
            spr = GetPassiveSprite(slot.passiveType);
            int charLevel = GetActiveHeroLevel(storage);
            // A passive's shown max is its current cap at the hero's level, not its final max
            // level.
            int curMax = GetPassiveCurrentMaxLevel(slot.passiveType, charLevel);
            if (lvTxt != null) lvTxt.text = "Lv." + GetPassiveLevel(storage, slot.passiveId) + "/" + curMax;
        }

        if (iconImg != null) { iconImg.sprite = spr; iconImg.enabled = (spr != null); }

        // 선택된 Slot 인스턴스와 같은 위젯만 선택 표시 (참조 대조)
        _widgetSlots.Add(new KeyValuePair<Transform, Slot>(widget, slot));

        // The child named "Equipped" is used here as the selection highlight, shown only on the
        // widget whose slot is the selected instance.
        if (eqTr != null) eqTr.gameObject.SetActive(object.ReferenceEquals(slot, selected));

        // 장착 스킬 좌상단 'E' 표시
        var equippedMark = ensureEquippedMark(widget);
        // The "E" mark shows only for active skills that Player reports as equipped for this
        // class.
        if (equippedMark != null) equippedMark.gameObject.SetActive(slot.isActive && slot.skill != null && IsSkillEquipped(slot.skill));

        var btn = widget.GetComponent<Button>();
        if (btn != null)
        {
            // RenderWidget runs on every refresh, so old listeners are removed first; otherwise
            // each click would select several times.
            btn.onClick.RemoveAllListeners();
            // Copied into a local so that each lambda keeps its own slot.
            Slot s = slot;
            btn.onClick.AddListener(() => SelectSlot(s));
        }
    }

    private Sprite GetPassiveSprite(AbilityType type)
    {
        string nm;
        // Returns null for stat types with no icon entry. Callers then hide the image.
        if (PassiveIconByAbility.TryGetValue(type, out nm) && !string.IsNullOrEmpty(nm)) return TordeTec.SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas(SkillAtlas, nm);
        return null;
    }

    // --- 상세/버튼 ----------------------------------------------------
    private void SelectSlot(Slot slot)
    {
        selected = slot;
        PropertyStorage st = Player.Instance != null ? Player.Instance.Storage : null;
        int lv = 0;

        if (slot.isActive && slot.skill != null)
        {
            lv = GetActiveLevel(st, slot.skill);
            SetDetailIcon(TordeTec.SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas(SkillAtlas, slot.skill.IconImg));
            if (detailName != null) detailName.text = TordeTec.SingletonObject<DataText>.Instance.GetText(slot.skill.NameAlias);
            if (detailDesc != null) detailDesc.text = FormatActiveSkillDesc(slot.skill, lv);
            if (detailCooltime != null)
            {
                detailCooltime.gameObject.SetActive(true);
                // Formats with "0.#", so 12.5 shows as "12.5" and 12.0 as "12".
                detailCooltime.text = TV("TEXT_COOLTIME_INFO", "쿨타임 {0}초", slot.skill.Cooltime.ToString("0.#"));
            }
            if (detailLevel != null) detailLevel.text = "Lv." + lv + "/" + GetActiveMaxLevel(slot.skill);
        }
        else
        {
            string nameAlias = StatusPopup.AbilityLabelAlias(slot.passiveType);
            string nm = TordeTec.SingletonObject<DataText>.Instance.GetText(nameAlias);
            lv = GetPassiveLevel(st, slot.passiveId);
            SetDetailIcon(GetPassiveSprite(slot.passiveType));
            if (detailName != null) detailName.text = nm;
            // The description shows the gain per level and the total at the current level. For
            // example, 0.5 per level at level 4 shows +2.
            double perLv = BattleParameterCalculator.PassiveValuePerLevel(slot.passiveType);
            int charLevel = GetActiveHeroLevel(st);
            int maxLv = BattleParameterCalculator.PassiveMaxLevel(slot.passiveType);
            int curMax = GetPassiveCurrentMaxLevel(slot.passiveType, charLevel);
            if (detailDesc != null)
            {
                string desc = TV("TEXT_SKILL_PASSIVE_DESC", "{0} 레벨당 +{1} (현재 +{2})", nm, FormatPassiveValue(slot.passiveType, perLv), FormatPassiveValue(slot.passiveType, lv * perLv));
                // A negative result means no later hero level raises the cap, so the next-cap line
                // is added only when it is zero or more.
                int nextCapLevel = SkillDomainRules.NextPassiveCapHeroLevel(maxLv, charLevel);
                if (nextCapLevel >= 0)
                {
                    int finalMax = SkillDomainRules.PassiveInvestmentMaxLevel(maxLv, nextCapLevel);
                    desc += "\n" + TV("TEXT_SKILL_PASSIVE_CAP_NEXT", "현재 최대 Lv.{0} / 최종 Lv.{1} · 캐릭터 Lv.{2}에 Lv.{3} 해금", curMax, maxLv, nextCapLevel, finalMax);
                }
                detailDesc.text = desc;
            }
            if (detailCooltime != null) detailCooltime.gameObject.SetActive(false);
            if (detailLevel != null) detailLevel.text = "Lv." + lv + "/" + curMax;
        }

        // Uses the localized reset label when the text service exists, or the built-in fallback
        // otherwise.
        SetActionLabel(btnReset, TordeTec.SingletonObject<DataText>.Instance != null ? TordeTec.SingletonObject<DataText>.Instance.GetText("TEXT_RESET") : "초기화");
        SetActionLabel(btnLevelUp, "+");
        SetActionLabel(btnDecrease, "−");
        SetActionLabel(btnMax, "MAX");
        bool canEquip = false;
        int charLv = GetActiveHeroLevel(st);
        // Equip is offered only for active slots, only when the base hero record exists, and only
        // when SkillDomainRules allows it at this hero level and skill level.
        canEquip = slot.isActive && st != null && st.GetHeroStatus(currentClass, ClassBaseHeroId()) != null
            && SkillDomainRules.CanEquipProgressionActive(slot.skill, charLv, lv);
        // Because of the short-circuit, equipped is false whenever equipping is not allowed, so
        // both equip buttons are hidden in that case.
        bool equipped = canEquip && Player.Instance != null && Player.Instance.IsClassSkillEquipped(currentClass, slot.skill.GroupId);
        if (btnEquip != null) btnEquip.gameObject.SetActive(canEquip && !equipped);
        if (btnUnEquip != null) btnUnEquip.gameObject.SetActive(canEquip && equipped);
        // Reset and decrease need a level above zero and no request in flight.
        if (btnReset != null) btnReset.interactable = lv > 0 && !levelUpRequestPending;
        if (btnDecrease != null) { btnDecrease.gameObject.SetActive(true); btnDecrease.interactable = lv > 0 && !levelUpRequestPending; }
        if (btnMax != null) btnMax.gameObject.SetActive(true);

        if (btnLevelUp != null)
        {
            // Active skills cap at the skill's max level. Passives cap at the current hero-level
            // cap.
            int maxLv = slot.isActive && slot.skill != null ? GetActiveMaxLevel(slot.skill) : GetPassiveCurrentMaxLevel(slot.passiveType, charLv);

            HeroStatusProperty hh = st != null ? st.GetHeroStatus(currentClass, ClassBaseHeroId()) : null;
            int statPt = hh != null ? hh.StatPoint : 0;
            // The same pending deduction as RefreshStatPoint, so the button can't spend points
            // that are already committed.
            if (levelUpRequestPending) statPt = Mathf.Max(0, statPt - pendingStatPointCost);

            bool unlockedSkill = slot.isActive
                ? slot.skill != null && SkillDomainRules.IsActiveSkillUnlocked(charLv, slot.skill.GroupId)
                : SkillDomainRules.IsPassiveSkillUnlocked(charLv, slot.passiveId);
            // Level up needs all of these: no pending request, an unlocked skill, room below the
            // max, and at least one point. For example, a level 3/10 skill with 0 points stays
            // disabled.
            btnLevelUp.interactable = !levelUpRequestPending && unlockedSkill && lv < maxLv && statPt >= 1;
            // MAX follows the level-up button, because both need the same conditions.
            if (btnMax != null) btnMax.interactable = btnLevelUp.interactable;
        }

        refreshSelectionMarks();
    }

    // 선택이 바뀔 때마다 모든 위젯의 선택 표시 갱신
    private void refreshSelectionMarks()
    {
        // Only toggles the highlight on widgets already drawn. Icons and levels are not drawn
        // again.
        for (int i = 0; i < _widgetSlots.Count; i++)
        {
            var eqTr = FindChildRecursive(_widgetSlots[i].Key, "Equipped");
            if (eqTr != null) eqTr.gameObject.SetActive(object.ReferenceEquals(_widgetSlots[i].Value, selected));
        }
    }

    // 장착 'E' 마크. 없으면 코드로 생성 (좌상단)
    private TextMeshProUGUI ensureEquippedMark(Transform widget)
    {
        // Reused once created. Layout and style are applied again on every call, so a mark
        // authored in the prefab is restyled the same way.
        Transform t = widget.Find("EquippedMark");
        TextMeshProUGUI tmp;
        RectTransform rt;
        if (t != null) { tmp = t.GetComponent<TextMeshProUGUI>(); rt = (RectTransform)t; }
        else
        {
            GameObject go = new GameObject("EquippedMark", typeof(RectTransform));
            rt = go.GetComponent<RectTransform>();
            rt.SetParent(widget, false);
            tmp = go.AddComponent<TextMeshProUGUI>();
            var font = GameLogUI.ResolveFont();
            if (font != null) tmp.font = font;
            // Raycasts are off so clicks on the mark still reach the widget's Button.
            tmp.raycastTarget = false;
            // Placed last among its siblings so it draws above the icon.
            go.transform.SetAsLastSibling();
        }
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        // Anchored and pivoted at the top-left, 4 units right and 2 units down, in a 24 by 24 box.
        rt.anchoredPosition = new Vector2(4f, -2f);
        rt.sizeDelta = new Vector2(24, 24);
        tmp.text = "E"; tmp.fontSize = 20; tmp.fontStyle = FontStyles.Bold;
        tmp.color = Color.white;
        tmp.alignment = TextAlignmentOptions.TopLeft;
        return tmp;
    }

    private void SetDetailIcon(Sprite spr)
    {
        if (detailIcon == null) return;
        detailIcon.sprite = spr;
        detailIcon.enabled = (spr != null);
        // 스프라이트 없는 아이콘이 빈 네모로 보이지 않도록 오브젝트 자체도 숨김
        if (detailIcon.gameObject.activeSelf != (spr != null)) detailIcon.gameObject.SetActive(spr != null);
    }

    private static void SetActionLabel(Button button, string value)
    {
        if (button == null) return;
        // Searches inactive children too, so the label is set even while it is hidden.
        var label = button.GetComponentInChildren<TextMeshProUGUI>(true);
        if (label != null) label.text = value;
    }

    private void OnLevelUp()
    {
        // Ignored while a request is pending, so one click can't be sent twice.
        if (selected == null || Player.Instance == null || levelUpRequestPending) return;
        int level = GetActiveHeroLevel(Player.Instance.Storage);
        // Unlock is checked again here, separately from the button's interactable state, before
        // any request is sent.
        if (!(selected.isActive
            ? selected.skill != null && SkillDomainRules.IsActiveSkillUnlocked(level, selected.skill.GroupId)
            : SkillDomainRules.IsPassiveSkillUnlocked(level, selected.passiveId))) return;
        int heroId = ActiveHeroId();
        // Player spends the stat point. A false result leaves the panel unchanged.
        bool ok = selected.isActive
            ? Player.Instance.LevelUpActiveSkillByStatPoint(currentClass, heroId, selected.skill.GroupId)
            : Player.Instance.LevelUpPassiveSkillByStatPoint(currentClass, heroId, selected.passiveId);
        if (ok)
        {
            // In online mode the result is awaited. The pending flag locks the buttons and hides
            // one point until a Player event clears it, or until 15 seconds pass.
            if (OnlineMode.Enabled) { levelUpRequestPending = true; pendingStatPointCost = 1; pendingUntil = Time.unscaledTime + 15f; }
            // Rows are refreshed before the slot is reselected, so the widget list that the
            // highlight uses is current.
            RefreshRows(); SelectSlot(selected);
            playLevelUpFx();
        }
    }

    // 레벨업 연출: 마법부여 이펙트 + 스킬 아이콘 펀치
    private void playLevelUpFx()
    {
        if (detailIcon == null || TordeTec.SingletonObject<DataGame>.Instance == null) return;
        TordeTec.SingletonObject<DataGame>.Instance.CreateEffectFromObjectPool(
            detailIcon.gameObject, "UIEffect/MagicEnchantYellow", 1.5f, Vector3.zero, 1f);
        Transform t = detailIcon.transform;
        // DOKill(true) completes any running tween first, so the punch starts from the resting
        // scale.
        t.DOKill(true);
        // Punches the scale by 0.18 over 0.3 seconds with vibrato 6 and elasticity 0.7. SetLink
        // ties the tween to the icon's GameObject.
        t.DOPunchScale(Vector3.one * 0.18f, 0.3f, 6, 0.7f).SetLink(t.gameObject);
    }

    /// <summary>
    /// maximum is true for the MAX button and false for the decrease button.
    /// </summary>
    private void OnAdjustSkill(bool maximum)
    {
        if (selected == null || (selected.isActive && selected.skill == null) || Player.Instance == null || levelUpRequestPending) return;
        var hero = Player.Instance.Storage.GetHeroStatus(currentClass, ClassBaseHeroId());
        int level = selected.isActive ? GetActiveLevel(Player.Instance.Storage, selected.skill) : GetPassiveLevel(Player.Instance.Storage, selected.passiveId);
        int maxLevel = selected.isActive ? GetActiveMaxLevel(selected.skill) : GetPassiveCurrentMaxLevel(selected.passiveType, GetActiveHeroLevel(Player.Instance.Storage));
        // For MAX the predicted cost is the points that can actually be spent. For example, 3
        // points at level 2 of 10 gives min(3, 8) = 3. Decrease predicts a cost of 0.
        int cost = maximum ? Mathf.Min(hero != null ? hero.StatPoint : 0, maxLevel - level) : 0;
        // MAX with nothing to spend (no points, or already at the cap) returns without a request.
        if (maximum && cost <= 0) return;
        bool ok = selected.isActive
            ? Player.Instance.AdjustActiveSkillByStatPoint(currentClass, selected.skill.GroupId, maximum)
            : Player.Instance.AdjustPassiveSkillByStatPoint(currentClass, selected.passiveId, maximum);
        if (!ok) return;
        // After a successful request the pending state is set with the predicted cost, so the
        // label shows points minus the cost until an event or the timeout.
        levelUpRequestPending = true; pendingStatPointCost = cost; pendingUntil = Time.unscaledTime + 15f;
        RefreshRows(); SelectSlot(selected);
        if (maximum) playLevelUpFx();
    }

    private void OnResetSkill()
    {
        if (selected == null || Player.Instance == null || levelUpRequestPending) return;
        PropertyStorage st = Player.Instance.Storage;
        int current = selected.isActive ? GetActiveLevel(st, selected.skill) : GetPassiveLevel(st, selected.passiveId);
        // A skill at level 0 has nothing to reset, so no request is sent.
        if (current <= 0) return;
        int heroId = ActiveHeroId();
        bool ok = selected.isActive
            ? Player.Instance.ResetActiveSkillByStatPoint(currentClass, heroId, selected.skill.GroupId)
            : Player.Instance.ResetPassiveSkillByStatPoint(currentClass, heroId, selected.passiveId);
        if (ok)
        {
            // Pending cost is 0, so the shown points are not reduced while the reset is awaited.
            if (OnlineMode.Enabled) { levelUpRequestPending = true; pendingStatPointCost = 0; pendingUntil = Time.unscaledTime + 15f; }
            RefreshRows(); SelectSlot(selected);
        }
    }

    private void OnSkillSlotChanged()
    {
        if (groups == null) return;
        // A slot change means the server state has arrived, so pending is cleared before the rows
        // are drawn again from storage.
        ClearLevelUpPending(); RefreshRows();
        if (selected != null) SelectSlot(selected);
    }

    private void OnProgressionChanged()
    {
        // Cleared even before groups exist, so a response that arrives early does not leave the
        // panel locked.
        ClearLevelUpPending();
        if (groups == null) return;
        RefreshRows();
        if (selected != null) SelectSlot(selected);
    }

    /// <summary>
    /// The skill ID is ignored. Any skill level change refreshes the whole panel.
    /// </summary>
    private void OnSkillLevelChanged(int skillId) { OnProgressionChanged(); }

    private void ClearLevelUpPending()
    {
        levelUpRequestPending = false;
        pendingStatPointCost = 0;
        pendingUntil = 0f;
    }

    private void Update()
    {
        // Acts as a timeout fallback. If no Player event clears the pending state within 15
        // unscaled seconds, it is cleared here and the panel redraws from storage.
        if (!levelUpRequestPending || Time.unscaledTime < pendingUntil) return;
        ClearLevelUpPending();
        RefreshRows();
        if (selected != null) SelectSlot(selected);
    }

    private void OnEnable()
    {
        // 장착/해제·레벨 변경 이벤트를 받아 슬롯 표시 갱신
        Player.SkillSlotChangedEvent += OnSkillSlotChanged;
        // Hero skill level-ups and hero level changes share one handler, because both can change
        // levels, caps and unlocks.
        Player.HeroSkillLevelUpEvent += OnProgressionChanged;
        Player.SkillLevelUpEvent += OnSkillLevelChanged;
        Player.HeroLevelChangedEvent += OnProgressionChanged;
    }
    private void OnDisable()
    {
        // Each subscription in OnEnable is removed here, so a disabled panel receives no static
        // Player events.
        Player.SkillSlotChangedEvent -= OnSkillSlotChanged;
        Player.HeroSkillLevelUpEvent -= OnProgressionChanged;
        Player.SkillLevelUpEvent -= OnSkillLevelChanged;
        Player.HeroLevelChangedEvent -= OnProgressionChanged;
        // Pending is cleared so the panel is not locked when it is opened again.
        ClearLevelUpPending();
    }

    private bool IsSkillEquipped(SkillData skill)
    {
        return skill != null && Player.Instance != null && Player.Instance.IsClassSkillEquipped(currentClass, skill.GroupId);
    }

    // 장착 버튼 — 선택된 액티브 스킬을 이 클래스에 장착할 팝업을 띄움
    private void OnClickEquip()
    {
        if (selected == null || !selected.isActive || selected.skill == null || Player.Instance == null) return;
        // 배우기 전(레벨 0)에는 장착 불가
        if (GetActiveLevel(Player.Instance.Storage, selected.skill) < 1) return;
        // 팝업을 씬에서 직접 찾아 호출
        if (equipSkillPopup == null)
            equipSkillPopup = UnityEngine.Object.FindFirstObjectByType<EquipSkillPopup>(FindObjectsInactive.Include);
        if (equipSkillPopup != null)
            equipSkillPopup.Show(currentClass, selected.skill.GroupId);
    }
    // 장착 해제 버튼 — 이 클래스 장착에서 제거
    private void OnClickUnEquip()
    {
        if (selected == null || !selected.isActive || selected.skill == null || Player.Instance == null) return;
        // Unequips right away, then redraws so the "E" mark and the equip buttons update.
        Player.Instance.UnequipClassSkill(currentClass, selected.skill.GroupId, true);
        RefreshRows(); SelectSlot(selected);
    }
    private EquipSkillPopup equipSkillPopup;

    /// <summary>
    /// Hero ID is (class value - 1) * 100 + 1. For example, a class value of 3 gives 201.
    /// </summary>
    private int ClassBaseHeroId() { return ((int)currentClass - 1) * 100 + 1; }
    private int ActiveHeroId() { return ClassBaseHeroId(); }
    private int GetActiveHeroLevel(PropertyStorage storage)
    {
        // Defaults to level 1 when there is no storage, no hero, or a level of 0 or less. Unlock
        // and cap checks then use the lowest level.
        if (storage == null) return 1;
        var hero = storage.GetHeroStatus(currentClass, ClassBaseHeroId());
        return (hero == null || hero.Level <= 0) ? 1 : hero.Level;
    }
    // 적용 레벨에 따른 스킬 설명
    public static string FormatActiveSkillDesc(SkillData skill, int level)
    {
        // Returns an empty string when the text service, the skill or its description alias is
        // missing.
        if (TordeTec.SingletonObject<DataText>.Instance == null || skill == null || string.IsNullOrEmpty(skill.DescAlias)) return "";
        // HitSkillId가 있으면 표시용 수치 출처 스킬로 설명 생성
        SkillData displaySkill = skill;
        // When HitSkillId is set, the numbers come from the skill that ResolveDisplayValueSource
        // returns. The text alias and range still come from the original skill.
        if (skill.HitSkillId > 0 && TordeTec.SingletonObject<DataGame>.Instance != null
            && TordeTec.SingletonObject<DataGame>.Instance.CommonData != null)
            displaySkill = SkillDomainRules.ResolveDisplayValueSource(TordeTec.SingletonObject<DataGame>.Instance.CommonData, skill);
        // A source skill with no base values uses the plain description text, with no arguments.
        if ((displaySkill.BaseValues != null ? displaySkill.BaseValues.Count : 0) == 0)
            return AppendActiveSkillRange(skill, TordeTec.SingletonObject<DataText>.Instance.GetText(skill.DescAlias));
        // Builds the format arguments for the given level. Each nested alias is resolved through
        // the text service.
        object[] args = SkillDamageText.CreateArguments(displaySkill, level, (alias, values) => TordeTec.SingletonObject<DataText>.Instance.GetTextValue(alias, values));
        return AppendActiveSkillRange(skill, TordeTec.SingletonObject<DataText>.Instance.GetTextValue(skill.DescAlias, args));
    }

    // 적 대상 스킬은 시전 사거리를, 자신/아군 대상 스킬은 제한 없음을 설명에 덧붙인다.
    private static string AppendActiveSkillRange(SkillData skill, string description)
    {
        string rangeLine = null;
        // Only skills that target enemies get a numeric range. Self and all-member skills get the
        // unlimited line, and any other target gets no line.
        if (skill.Target == SkillTarget.Enemy || skill.Target == SkillTarget.AllEnemy)
        {
            if (skill.TargetRange > 0f)
            {
                double skillArea = 0.0;
                var st = Player.Instance != null ? Player.Instance.Storage : null;
                if (st != null && TordeTec.SingletonObject<DataGame>.Instance != null
                    && skill.CreatureType >= CreatureType.UnitClass_Warrior && skill.CreatureType <= CreatureType.UnitClass_Thief)
                {
                    // Prefers the hero equipped for the skill's class and falls back to that
                    // class's base hero ID.
                    var hero = st.GetEquippedHero(skill.CreatureType) ?? st.GetHeroStatus(skill.CreatureType, ((int)skill.CreatureType - 1) * 100 + 1);
                    if (hero != null)
                    {
                        var calc = new BattleParameterCalculator();
                        // Runs the full battle parameter calculation only to read SkillArea, which
                        // can extend the cast range.
                        skillArea = calc.Calculate(hero, st, null, null).SkillArea;
                    }
                }
                float range = SkillDomainRules.EffectiveCastRange(skill, skillArea);
                // Formats with "0.##", so 3.456 shows as "3.46".
                rangeLine = TV("TEXT_SKILL_CAST_RANGE", "시전 사정거리: {0}", range.ToString("0.##"));
            }
        }
        else if (skill.Target == SkillTarget.Self || skill.Target == SkillTarget.AllMember)
            rangeLine = TV("TEXT_SKILL_CAST_RANGE_UNLIMITED", "시전 사정거리: 제한 없음");
        // The range line goes on its own line below the description.
        return string.IsNullOrEmpty(rangeLine) ? description : description + "\n" + rangeLine;
    }
    private static string FormatPassiveValue(AbilityType ability, double value)
    {
        return SkillDomainRules.FormatPassiveDisplayValue(ability, value);
    }

    // --- 데이터/표시 --------------------------------------------------
    private int GetActiveLevel(PropertyStorage storage, SkillData skill)
    {
        if (storage == null || skill == null) return 0;
        SkillProperty sp = storage.GetSkill(skill.CreatureType, skill.GroupId);
        // The stored level is clamped by SkillDomainRules. A missing record counts as 0.
        return SkillDomainRules.ClampLevel(skill, sp != null ? sp.Level : 0);
    }
    private int GetActiveMaxLevel(SkillData skill)
    {
        // Uses 10 when the skill is null or has no positive MaxLevel.
        return (skill != null && skill.MaxLevel > 0) ? skill.MaxLevel : 10;
    }
    private int GetPassiveLevel(PropertyStorage storage, int passiveId)
    {
        if (storage == null) return 0;
        // The same hero ID formula as ClassBaseHeroId.
        int heroId = ((int)currentClass - 1) * 100 + 1;
        HeroPassiveProperty hp = storage.GetHeroPassive(heroId, passiveId);
        int stored = hp != null ? hp.Level : 0;

        AbilityType[] arr;
        // A stored level above the current hero-level cap is shown at the cap. For example, stored
        // 8 with a cap of 5 reads as 5.
        if (PassiveStats.TryGetValue(currentClass, out arr) && passiveId >= 1 && passiveId <= arr.Length)
        {
            // 현재 최대 레벨을 넘지 않도록 제한
            return Math.Max(0, Math.Min(stored, GetPassiveCurrentMaxLevel(arr[passiveId - 1], GetActiveHeroLevel(storage))));
        }
        // An ID outside the class table is only kept from going negative.
        return Math.Max(0, stored);
    }

    private static int GetPassiveCurrentMaxLevel(AbilityType ability, int heroLevel)
    {
        // The stat's final max level, limited by what the current hero level allows.
        return SkillDomainRules.PassiveInvestmentMaxLevel(BattleParameterCalculator.PassiveMaxLevel(ability), heroLevel);
    }

    // --- 헬퍼 --------------------------------------------------------
    // 알라이어스 텍스트 → 없으면 한국어 기본 포맷
    private static string TV(string alias, string koFmt, params object[] a)
    {
        // Localized text is used unless it is empty or equals the alias itself, which counts as a
        // missing entry.
        if (TordeTec.SingletonObject<DataText>.Instance != null)
        {
            string t = TordeTec.SingletonObject<DataText>.Instance.GetTextValue(alias, a);
            if (!string.IsNullOrEmpty(t) && t != alias) return t;
        }
        // Falls back to the built-in format. If the format and arguments don't match, the raw
        // format string is returned instead of throwing.
        try { return string.Format(koFmt, a); } catch { return koFmt; }
    }

    private static TextMeshProUGUI FindTMP(Transform root, string path) { Transform t = root.Find(path); return (t != null) ? t.GetComponent<TextMeshProUGUI>() : null; }
    private static Image FindImg(Transform root, string path) { Transform t = root.Find(path); return (t != null) ? t.GetComponent<Image>() : null; }
    /// <summary>
    /// Searches depth-first in child order and returns the first match at any depth, or null.
    /// </summary>
    private static Transform FindChildRecursive(Transform root, string name)
    {
        foreach (Transform c in root)
        {
            if (c.name == name) return c;
            Transform f = FindChildRecursive(c, name);
            if (f != null) return f;
        }
        return null;
    }

    private bool resolved;
    private void Resolve()
    {
        // Runs once. References assigned after the first call are not searched for again.
        if (resolved) return;
        if (detailIcon == null) detailIcon = FindImg(transform, "LeftSide/ItemIcon");
        if (detailLevel == null) detailLevel = FindTMP(transform, "LeftSide/Level");
        if (detailName == null) detailName = FindTMP(transform, "LeftSide/SkillName");
        if (detailDesc == null) detailDesc = FindTMP(transform, "RightSide/Desc");
        if (detailCooltime == null) detailCooltime = FindTMP(transform, "RightSide/Cooltime");
        if (btnDecrease == null)
        {
            Transform t = transform.Find("RightSide/Button_Decrease");
            if (t != null) btnDecrease = t.GetComponent<Button>();
        }
        if (btnMax == null)
        {
            Transform t = transform.Find("RightSide/Button_Max");
            if (t != null) btnMax = t.GetComponent<Button>();
        }
        if (btnLevelUp == null)
        {
            Transform t = transform.Find("RightSide/Button_LevelUp");
            if (t != null) btnLevelUp = t.GetComponent<Button>();
        }
        if (btnReset == null)
        {
            Transform t = transform.Find("RightSide/Button_Reset");
            // Button_Reset is searched for anywhere below this object if it is not at its usual
            // path.
            if (t == null) t = FindChildRecursive(transform, "Button_Reset"); // 에셋 어디에 있든 자동 탐색
            if (t != null) btnReset = t.GetComponent<Button>();
        }
        if (btnEquip == null)
        {
            Transform t = transform.Find("LeftSide/Button_Equip");
            if (t != null) btnEquip = t.GetComponent<Button>();
        }
        if (btnUnEquip == null)
        {
            Transform t = transform.Find("LeftSide/Button_UnEquip");
            if (t != null) btnUnEquip = t.GetComponent<Button>();
        }
        // Listeners are added once, so calling Resolve again cannot stack click handlers.
        if (!listenersHooked)
        {
            if (btnLevelUp != null) btnLevelUp.onClick.AddListener(OnLevelUp);
            if (btnReset != null) btnReset.onClick.AddListener(OnResetSkill);
            if (btnDecrease != null) btnDecrease.onClick.AddListener(() => OnAdjustSkill(false));
            if (btnMax != null) btnMax.onClick.AddListener(() => OnAdjustSkill(true));
            if (btnEquip != null) btnEquip.onClick.AddListener(OnClickEquip);
            if (btnUnEquip != null) btnUnEquip.onClick.AddListener(OnClickUnEquip);
            listenersHooked = true;
        }
        if (statPointText == null)
        {
            Transform t = FindChildRecursive(transform, "StatPoint");
            if (t == null) t = FindChildRecursive(transform, "StatPointText");
            if (t != null) statPointText = t.GetComponent<TextMeshProUGUI>();
        }
        Transform content = transform.Find("ScrollRect/Content");
        // Each row is found by its 1-based name under ScrollRect/Content. With no content node,
        // all nine entries are null and no row renders.
        for (int i = 0; i < 9; i++) rowTr[i] = (content != null) ? content.Find("HeroSkillListItem_" + (i + 1)) : null;
        resolved = true;
    }
    private bool listenersHooked;
}
}
