/*
 * Loads localized text from XML assets into a table keyed by alias and then by language, and
 * resolves an alias to the player's current language with markup turned into Unity rich-text tags.
 * PreTextLoad and TextLoad each run a coroutine that reads one asset through ReadText and sets its
 * flag when done. ReadTextRef can then merge more aliases from the common game data. Every source
 * adds only aliases that are not yet present, so the first source to define an alias wins. GetText
 * and GetTextValue look up through ResolveRaw, fall back to English, and return the alias itself
 * when nothing is found.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using GameStruct;

namespace TordeTec
{
    public class DataText : SingletonObject<DataText>
    {
        /// <summary>
        /// Set only once the preload asset has been parsed; PreInit puts it back to false.
        /// </summary>
        public bool IsPreTextLoaded;
        /// <summary>
        /// Set only once the main text asset has been parsed; TextLoad checks it so the asset is
        /// not read twice.
        /// </summary>
        public bool IsTextLoaded;

        /// <summary>
        /// Alias to language to text. For aliases read from XML, the five base languages always get
        /// an entry, while the optional languages get one only when their text is non-empty.
        /// </summary>
        private Dictionary<string, Dictionary<Language, string>> aliasData = new Dictionary<string, Dictionary<Language, string>>();

        /// <summary>
        /// Handle of the main-load coroutine, so TextLoad starts at most one. It is never reset, so
        /// once loading ends IsTextLoaded does the guarding.
        /// </summary>
        private Coroutine procTextLoad;
        /// <summary>
        /// Reused by every CombineText call, which clears it before appending.
        /// </summary>
        private StringBuilder stringBuilder = new StringBuilder();

        /// <summary>
        /// No coroutine handle is kept here, so two calls made before loading ends start two reads;
        /// ReadText then skips every alias the first read already added.
        /// </summary>
        public void PreTextLoad()
        {
            if (IsPreTextLoaded == false)
            {
                StartCoroutine(ProcPreTextLoad());
            }
        }

        IEnumerator ProcPreTextLoad()
        {
            // ReadText does all its parsing before its single yield, so the flag becomes true one
            // frame after the load starts.
            yield return StartCoroutine(ReadText("Data/text_preload"));
            IsPreTextLoaded = true;
        }
        
        public void TextLoad()
        {
            if (procTextLoad == null && IsTextLoaded == false)
            {
                procTextLoad = StartCoroutine(ProcTextLoad());
            }
        }

        IEnumerator ProcTextLoad()
        {
            yield return StartCoroutine(ReadText("Data/text_client"));
            IsTextLoaded = true;
        }

        /// <summary>
        /// Fetches the TextAsset through ResourceManager, parses it as XML and walks every
        /// root/item node. The whole file is handled in one frame, before the yield; malformed XML
        /// makes LoadXml throw, and the caller's flag is then never set.
        /// </summary>
        IEnumerator ReadText(string path)
        {
            var textAsset = SingletonObject<ResourceManager>.Instance.GetResource<TextAsset>(path);
            var document = new XmlDocument();
            document.LoadXml(textAsset.text);
            var itemList = document.SelectNodes("root/item");
            foreach (XmlNode node in itemList)
            {
                var alias = GameUtil.GetString(node, "alias");
                var ko = GameUtil.GetString(node, "ko");
                var en = GameUtil.GetString(node, "en");
                var ct = GameUtil.GetString(node, "ct");
                var cs = GameUtil.GetString(node, "cs");
                var jp = GameUtil.GetString(node, "jp");

                // First occurrence wins: a repeated alias later in this file, or in a file read
                // later, is skipped entirely, including its optional languages.
                if (aliasData.ContainsKey(alias) == false)
                {
                    aliasData.Add(alias, new Dictionary<Language, string>());
                    aliasData[alias].Add(Language.English, en);
                    aliasData[alias].Add(Language.Korean, ko);
                    aliasData[alias].Add(Language.ChineseTraditional, ct);
                    aliasData[alias].Add(Language.ChineseSimplified, cs);
                    aliasData[alias].Add(Language.Japanese, jp);

                    // Tag names map to languages here, e.g. the "pt-br" element fills
                    // Language.Portuguese.
                    addOptionalLanguage(node, alias, Language.Spanish, "es");
                    addOptionalLanguage(node, alias, Language.Portuguese, "pt-br");
                    addOptionalLanguage(node, alias, Language.Turkish, "tr");
                    addOptionalLanguage(node, alias, Language.Russian, "ru");
                    addOptionalLanguage(node, alias, Language.German, "de");
                    addOptionalLanguage(node, alias, Language.French, "fr");
                    addOptionalLanguage(node, alias, Language.Vietnamese, "vi");
                    addOptionalLanguage(node, alias, Language.Indonesian, "id");
                    addOptionalLanguage(node, alias, Language.Thai, "th");
                }
            }

            yield return null;
        }

        /// <summary>
        /// Because existing keys are kept, aliases already loaded from XML take precedence over the
        /// common-data entries for the same alias.
        /// </summary>
        public void ReadTextRef()
        {
            var dic = DataGame.Instance.CommonData.GetTextAlias();
            if (dic == null)
            {
                return;
            }

            foreach(var data in dic)
            {
                if(!aliasData.ContainsKey(data.Key))
                {
                    aliasData.Add(data.Key, data.Value);
                }
            }
        }

        /// <summary>
        /// True for any known alias, even one with no text for the current language.
        /// </summary>
        public bool Contain(string alias)
        {
            return aliasData.ContainsKey(alias);
        }

        /// <summary>
        /// A missing or empty element adds no entry, so ResolveRaw falls back to English for that
        /// language.
        /// </summary>
        private void addOptionalLanguage(XmlNode node, string alias, Language lang, string tagName)
        {
            var value = GameUtil.GetString(node, tagName);
            if (!string.IsNullOrEmpty(value)) aliasData[alias].Add(lang, value);
        }

        /// <summary>
        /// Resolves the text for the current language, falling back to English.
        /// Returns null when the alias is unknown.
        /// </summary>
        private string ResolveRaw(string alias)
        {
            Dictionary<Language, string> dic;
            if (aliasData.TryGetValue(alias, out dic) == false) return null;

            // Read on every lookup, so a language change applies to the next call without
            // reloading anything.
            var lang = DataGame.Instance.clientStoredData.Language;

            string value;
            // The current language is used only when its text is non-empty. For example, with
            // Korean selected, an empty ko and an en of "Start", the result is "Start"; the
            // English entry is returned even when it is empty.
            if (dic.TryGetValue(lang, out value) && !string.IsNullOrEmpty(value)) return value;

            if (dic.TryGetValue(Language.English, out value)) return value;

            return null;
        }

        // The text whose alias is the TextType's name.
        public string GetText(TextType type)
        {
            return GetText(type.ToString());
        }

        /// <summary>
        /// An unknown alias comes back unchanged, e.g. GetText("BTN_OK") with no entry returns
        /// "BTN_OK". Found text only has its braces turned into angle brackets.
        /// </summary>
        public string GetText(string alias)
        {
            var raw = ResolveRaw(alias);
            return raw != null ? ConvertRichText(raw) : alias;
        }

        public string GetTextValue(string alias, params object[] values)
        {
            var raw = ResolveRaw(alias);
            if (raw != null)
            {
                string[] lines = raw.Split('@');
                // Needs at least one value per '@'. With two '@' and a single value, the alias
                // itself is returned.
                if (values.Length < lines.Length - 1)
                {
                    return alias;
                }

                string[] subStrs = new string[lines.Length];
                subStrs[0] = lines[0];
                int index;
                for (int i = 1; i < lines.Length; ++i)
                {
                    // A segment that is empty or fails the checks below leaves its slot null, so
                    // its text is dropped from the result along with the '@'.
                    bool parsed = false;
                    index = -1;
                    if (!string.IsNullOrEmpty(lines[i]))
                    {
                        // The placeholder's position sets how many digits are read: one digit
                        // through the tenth '@', two from the eleventh on. So "@10" in the third
                        // position reads index 1, and the "0" stays as text.
                        if (10 < i)
                        {
                            parsed = int.TryParse(lines[i].Substring(0, 2).ToString(), out index);
                        }
                        else
                        {
                            parsed = int.TryParse(lines[i][0].ToString(), out index);
                        }

                        // The index must fall inside values, and the segment must begin with its
                        // plain decimal form: "05" parses to 5 but does not start with "5", so
                        // that segment is dropped.
                        if (parsed && 0 <= index && index < values.Length && lines[i].StartsWith(index.ToString()))
                        {
                            // Strips the index digits and puts the value's default string form in
                            // their place.
                            subStrs[i] = string.Format("{0}{1}", values[index], lines[i].Remove(0, index.ToString().Length));
                        }
                    }
                }

                var value = "";
                for (int i = 0; i < subStrs.Length; ++i)
                {
                    value += subStrs[i];
                }

                // Color tags are rewritten first, then any remaining braces become angle brackets.
                var convertTextColor = this.ConvertTextColor(value);
                return this.ConvertRichText(convertTextColor);
            }

            return alias;
        }

        /// <summary>
        /// Replaces every brace, so "{b}Boss{/b}" becomes "&lt;b&gt;Boss&lt;/b&gt;"; literal braces
        /// in the text are turned into brackets too.
        /// </summary>
        public string ConvertRichText(string text)
        {
            text = text.Replace("{", "<");
            text = text.Replace("}", ">");

            return text;
        }

        /// <summary>
        /// Expects the fixed 15-character form "{color=#" plus six hex digits plus "}", e.g.
        /// "{color=#FF0000}Hot{/color}" becomes "&lt;color=#FF0000&gt;Hot&lt;/color&gt;". Replace
        /// rewrites every copy of the same tag at once. The new tag has the same length as the old
        /// one, so start + 14 still points just past it.
        /// </summary>
        public string ConvertTextColor(string text)
        {
            text = text.Replace("{/color}", "</color>");

            int start = 0;
            int searchFrom = 0;
            while (start >= 0)
            {
                start = text.IndexOf("{color=#", searchFrom);
                if (start >= 0)
                {
                    text = text.Replace(text.Substring(start, 15), "<color=#" + text.Substring(start + 8, 6) + ">");
                    searchFrom = start + 14;
                }
            }

            return text;
        }

        /// <summary>
        /// Keeps whatever lies between "{size=" and the next "}" as the size, e.g.
        /// "{size=40}Big{/size}" becomes "&lt;size=40&gt;Big&lt;/size&gt;".
        /// </summary>
        public string ConvertTextSize(string text)
        {
            text = text.Replace("{/size}", "</size>");

            int start = 0;
            int searchFrom = 0;
            while (start >= 0)
            {
                start = text.IndexOf("{size=", searchFrom);
                if (start >= 0)
                {
                    int end = text.IndexOf("}", start);
                    text = text.Replace(text.Substring(start, end - start + 1), "<size=" + text.Substring(start + 6, end - start - 6) + ">");
                    searchFrom = start + 7;
                }
            }

            return text;
        }

        /// <summary>
        /// Joins the parts in order; with no arguments it returns an empty string.
        /// </summary>
        public string CombineText(params string[] texts)
        {
            stringBuilder.Clear();
            for(int i = 0; i < texts.Length; ++i)
            {
                stringBuilder.Append(texts[i]);
            }

            return stringBuilder.ToString();
        }

        protected override void PreInit()
        {
            IsPreTextLoaded = false;
            IsTextLoaded = false;
        }

        protected override void Init()
        {
            IsInitialized = true;
        }

        /// <summary>
        /// Empties the alias table only; the loaded flags are reset in PreInit.
        /// </summary>
        protected override void Release()
        {
            aliasData.Clear();
        }
    }
}
