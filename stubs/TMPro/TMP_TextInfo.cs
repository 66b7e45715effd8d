// Stand-in for TextMesh Pro's TMP_TextInfo, TMP_LinkInfo and TMP_TextUtilities (not TextMesh Pro's code).
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace TMPro
{
    // The links found in a text's <link="id">…</link> tags.
    public class TMP_TextInfo
    {
        // Stands for an inline <sprite> when sizes are estimated.
        internal const char SpriteMark = '\uFFFC';

        public int linkCount;
        public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];

        internal static TMP_TextInfo Parse(string text, bool richText)
        {
            TMP_TextInfo result = new TMP_TextInfo();
            if (!richText || string.IsNullOrEmpty(text))
                return result;
            List<TMP_LinkInfo> links = new List<TMP_LinkInfo>();
            int i = 0;
            while ((i = text.IndexOf('<', i)) >= 0)
            {
                int close = text.IndexOf('>', i + 1);
                if (close < 0)
                    break;
                string tag = text.Substring(i + 1, close - i - 1);
                if (tag.StartsWith("link=", StringComparison.OrdinalIgnoreCase))
                    links.Add(new TMP_LinkInfo(Unquote(tag.Substring(5))));
                i = close + 1;
            }
            result.linkInfo = links.ToArray();
            result.linkCount = links.Count;
            return result;
        }

        // The text without its tags; a <sprite> tag becomes SpriteMark. A '<' that starts no tag
        // (not followed by a letter, '/' or '#', or never closed) stays as text.
        internal static string StripTags(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";
            StringBuilder sb = new StringBuilder(text.Length);
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                int close = c == '<' ? text.IndexOf('>', i + 1) : -1;
                if (close > i + 1 && (char.IsLetter(text[i + 1]) || text[i + 1] == '/' || text[i + 1] == '#'))
                {
                    if (string.Compare(text, i + 1, "sprite", 0, 6, StringComparison.OrdinalIgnoreCase) == 0)
                        sb.Append(SpriteMark);
                    i = close + 1;
                    continue;
                }
                sb.Append(c);
                i++;
            }
            return sb.ToString();
        }

        private static string Unquote(string value)
        {
            value = value.Trim();
            if (value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[value.Length - 1] == value[0])
                return value.Substring(1, value.Length - 2);
            return value;
        }
    }

    public struct TMP_LinkInfo
    {
        private readonly string linkId;

        internal TMP_LinkInfo(string linkId)
        {
            this.linkId = linkId;
        }

        public string GetLinkID()
        {
            return linkId ?? "";
        }
    }

    public static class TMP_TextUtilities
    {
        // No glyphs are laid out here, so no point falls on a link.
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera)
        {
            return -1;
        }
    }
}
