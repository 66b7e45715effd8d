/*
 * Turns the Unity system language, or the game language reported by the Steam client, into the
 * game's Language enum. It returns (Language)(-1) when the source gives no supported language.
 * FromSteam also returns -1 when Steam is unavailable or its call throws. Choosing between the two
 * sources and applying FallbackDefault is left to callers.
 */
using System;
using GameStruct;
using UnityEngine;

namespace TordeTec
{
    public static class LanguageResolver
    {
        // Used when neither Steam nor the OS gives a supported language.
        public const Language FallbackDefault = Language.en;

        /// <summary>
        /// Maps Application.systemLanguage. Any language without a case, for example Italian, falls
        /// to the default and yields (Language)(-1), not FallbackDefault.
        /// </summary>
        public static Language FromSystem()
        {
            switch (Application.systemLanguage)
            {
                case SystemLanguage.Korean:     return Language.kr;
                case SystemLanguage.English:    return Language.en;
                case SystemLanguage.Japanese:   return Language.jp;

                // === 중국어 — 구분되지 않는 중국어는 간체로 매핑 ===
                case SystemLanguage.ChineseSimplified:
                    return Language.sc;
                case SystemLanguage.ChineseTraditional:
                    return Language.tc;
                case SystemLanguage.Chinese:
                    return Language.sc;

                case SystemLanguage.Spanish:    return Language.es;
                case SystemLanguage.Portuguese: return Language.pt;
                case SystemLanguage.Turkish:    return Language.tr;
                case SystemLanguage.Russian:    return Language.ru;
                case SystemLanguage.German:     return Language.de;
                case SystemLanguage.French:     return Language.fr;
                case SystemLanguage.Vietnamese: return Language.vn;
                case SystemLanguage.Indonesian: return Language.id;
                case SystemLanguage.Thai:       return Language.th;

                // === 지원하지 않는 언어 → 감지 불가 ===
                default:
                    return (Language)(-1);
            }
        }

        /// <summary>
        /// Reads the Steam game language name only when SteamAuth reports availability. An
        /// exception thrown by that call is caught and treated like no result.
        /// </summary>
        public static Language FromSteam()
        {
            // Steamworks.NET 사용 가능 여부 확인
            if (!SteamAuth.IsAvailable)
            {
                return (Language)(-1);  // 감지 불가
            }
            
            string lang;
            try
            {
                lang = Steamworks.SteamApps.GetCurrentGameLanguage();
            }
            catch (Exception)
            {
                return (Language)(-1);
            }
            
            // Steam 언어 코드 → Language 열거형 매핑
            switch (lang)
            {
                // Steam reports lower-case English language names, so matching is exact and
                // case-sensitive. For example, koreana maps to kr, while an unlisted name such as
                // italian returns (Language)(-1).
                case "koreana":    return Language.kr;
                case "english":    return Language.en;
                case "japanese":   return Language.jp;
                case "schinese":   return Language.sc;  // 간체 중국어
                case "tchinese":   return Language.tc;  // 번체 중국어
                case "turkish":    return Language.tr;
                case "russian":    return Language.ru;
                case "german":     return Language.de;
                case "french":     return Language.fr;
                case "vietnamese": return Language.vn;
                case "indonesian": return Language.id;
                case "thai":       return Language.th;

                // === 스페인어 — 중남미 스페인어도 es로 매핑 ===
                case "spanish": return Language.es;
                case "latam":   return Language.es;

                // === 포르투갈어 — 브라질 포르투갈어도 pt로 매핑 ===
                case "brazilian":
                case "portuguese": return Language.pt;

                // === 지원하지 않는 언어 → 감지 불가 ===
                default:
                    return (Language)(-1);
            }
        }
    }
}
