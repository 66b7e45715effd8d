/*
 * Builds the format arguments for a skill description. Normally each base value is grown by its
 * per-level increase; a skill that raises damage rate instead gets its first value plus a
 * coloured, localized element name.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace TordeTec {
	internal static class SkillDamageText {
		public static object[] CreateArguments(GameStruct.SkillData valueSource, int level,
				Func<string, object[], string> localize) {
			var baseValues = valueSource?.BaseValues?.Count ?? 0;
			if (baseValues == 0) return Array.Empty<object>();
			bool elemented = valueSource.EffectList != null && valueSource.EffectList.Contains(
				GameStruct.SkillEffectType.IncreaseDamageRate);
			// A damage-rate skill always gets exactly two slots: the scaled first value and the
			// element text.
			var arguments = new object[elemented ? 2 : baseValues];
			for (var i = 0; i < (elemented ? 1 : baseValues); i++) {
				// A missing or too-short LevelUpValues list gives an increase of 0 for that index.
				var levelUp = i < valueSource.LevelUpValues?.Count ? valueSource.LevelUpValues[i] : 0;
				// For example, a base of 10 with an increase of 2.5 at level 3 gives 17.5, shown
				// as "17.5"; a result of 17.0 is shown as "17".
				arguments[i] = (valueSource.BaseValues[i] + levelUp * level).ToString("0.#");
			}
			if (elemented)
				arguments[1] = localize("TEXT_SKILL_ELEMENT_" + valueSource.Element, new object[] {
					"<color=#" + ColorHex(valueSource.Element) + ">", "</color>" });
			return arguments;
		}

		/// <summary>
		/// Any element not listed here falls back to white.
		/// </summary>
		internal static string ColorHex(GameStruct.ElementType element) => element switch {
			GameStruct.ElementType.FIRE => "FF7333",
			GameStruct.ElementType.WATER => "66CCFF",
			GameStruct.ElementType.EARTH => "FFE64D",			GameStruct.ElementType.WIND => "CC73FF",			_ => "FFFFFF",
		};
	}
}
