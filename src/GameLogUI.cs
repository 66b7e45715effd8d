/*
 * Supplies display data for game log entries: a text color, a font, and localized category labels.
 * ColorFor prefers the entry's palette index and otherwise picks a color by category.
 * CategoryLabelAlias gives a text alias that L turns into text through the DataText singleton.
 * ResolveFont asks the DataGame singleton for the font of the stored language, then falls back to
 * the font of a text object in the scene.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using GameStruct;

namespace TordeTec
{
public static class GameLogUI
{
    /// <summary>
    /// Palette indexed by ColorIdx; its eight entries make 0 to 7 the valid index range.
    /// </summary>
    static readonly Color[] GRADE = { Hex("626E8B"), Hex("34B153"), Hex("3C88F6"), Hex("FDB83A"),
                                       Hex("F1424B"), Hex("734DEE"), Hex("FFC900"), Hex("FFFFFF") };
    static Color Hex(string h) { ColorUtility.TryParseHtmlString("#" + h, out Color c); return c; }

    public static Color ColorFor(GameLogEntry e) {
        // Example: ColorIdx 3 returns the fourth palette color whatever the category, while -1 or
        // 8 falls through to the category switch.
        if (e.ColorIdx >= 0 && e.ColorIdx < GRADE.Length) return GRADE[e.ColorIdx];
        switch (e.Category) {
            case GameLogCategory.StageClear:   return Hex("6FCF6F");
            case GameLogCategory.StageFail:    return Hex("F1424B");
            case GameLogCategory.HeroDeath:    return Hex("9AA0AD");
            case GameLogCategory.HeroRevive:   return Hex("49D6E0");
            case GameLogCategory.HeroLevelUp:  return Hex("FFD84A");
            case GameLogCategory.BoxAcquire: case GameLogCategory.BoxOpen: return Hex("E8D48A");
            default: return Color.white;
        }
    }

    public static TMP_FontAsset ResolveFont() {
        TMP_FontAsset f = null;
        try { if (SingletonObject<DataGame>.Instance != null)
                f = SingletonObject<DataGame>.Instance.GetFont(SingletonObject<DataGame>.Instance.clientStoredData.Language, false); }
        catch { f = null; }
        // Reached when DataGame is absent, throws, or gives no font; the result can still be null
        // if the scene has no TextMeshProUGUI.
        if (f == null) { var any = UnityEngine.Object.FindFirstObjectByType<TextMeshProUGUI>(); if (any != null) f = any.font; }
        return f;
    }

    public static string CategoryLabelAlias(GameLogCategory c) {
        switch (c) {
            case GameLogCategory.StageClear: return "TEXT_LOG_CAT_STAGE_CLEAR";
            case GameLogCategory.StageFail:  return "TEXT_LOG_CAT_STAGE_FAIL";
            case GameLogCategory.HeroLevelUp:return "TEXT_LOG_CAT_HERO_LEVELUP";
            case GameLogCategory.HeroDeath:  return "TEXT_LOG_CAT_HERO_DEATH";
            case GameLogCategory.HeroRevive: return "TEXT_LOG_CAT_HERO_REVIVE";
            case GameLogCategory.BoxAcquire: return "TEXT_LOG_CAT_BOX_ACQUIRE";
            case GameLogCategory.BoxOpen:    return "TEXT_LOG_CAT_BOX_OPEN";
            case GameLogCategory.GearAcquire:return "TEXT_LOG_CAT_GEAR_ACQUIRE";
            case GameLogCategory.CubeSynthesis:return "TEXT_LOG_CAT_CUBE_SYNTH";
            case GameLogCategory.CubeSell:     return "TEXT_LOG_CAT_CUBE_SELL";
            case GameLogCategory.CubeCraft:    return "TEXT_LOG_CAT_CUBE_CRAFT";
            case GameLogCategory.CubeAwaken:   return "TEXT_LOG_CAT_CUBE_AWAKEN";
            case GameLogCategory.CubeEnchant:  return "TEXT_LOG_CAT_CUBE_ENCHANT";
            case GameLogCategory.CubeSocket:   return "TEXT_LOG_CAT_CUBE_SOCKET";
            case GameLogCategory.CubeExtract:  return "TEXT_LOG_CAT_CUBE_EXTRACT";
        }
        // Categories without a case get an empty alias.
        return "";
    }

    /// <summary>
    /// Without DataText the alias itself is returned, so the raw key is shown.
    /// </summary>
    public static string L(string alias)
        => SingletonObject<DataText>.Instance != null ? SingletonObject<DataText>.Instance.GetText(alias) : alias;
}
}
