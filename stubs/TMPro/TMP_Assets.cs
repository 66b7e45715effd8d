// Stand-in for TextMesh Pro's TMP_Asset, TMP_FontAsset, TMP_SpriteAsset, TMP_SpriteGlyph and TMP_SpriteCharacter (not TextMesh Pro's code).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;

namespace TMPro
{
    public abstract class TMP_Asset : ScriptableObject
    {
        public Material material;
    }

    // No glyph data is loaded: every printable character counts as present.
    public class TMP_FontAsset : TMP_Asset
    {
        /// <summary>
        /// searchFallbacks and tryAddCharacter are ignored here, whereas TextMesh Pro searches
        /// fallback fonts only when asked and may add missing glyphs to a dynamic font.
        /// </summary>
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            return !char.IsControl(character);
        }
    }

    public class TMP_SpriteAsset : TMP_Asset
    {
        public Texture spriteSheet;

        public List<TMP_SpriteGlyph> spriteGlyphTable { get; } = new List<TMP_SpriteGlyph>();
        public List<TMP_SpriteCharacter> spriteCharacterTable { get; } = new List<TMP_SpriteCharacter>();

        // Links each character to the glyph in spriteGlyphTable with its glyphIndex.
        public void UpdateLookupTables()
        {
            Dictionary<uint, TMP_SpriteGlyph> glyphs = new Dictionary<uint, TMP_SpriteGlyph>();
            foreach (TMP_SpriteGlyph glyph in spriteGlyphTable)
            {
                if (glyph != null)
                    glyphs[glyph.index] = glyph;
            }
            foreach (TMP_SpriteCharacter character in spriteCharacterTable)
            {
                if (character != null && glyphs.TryGetValue(character.glyphIndex, out TMP_SpriteGlyph found))
                    character.glyph = found;
            }
        }
    }

    public class TMP_SpriteGlyph
    {
        public uint index { get; set; }
        public GlyphMetrics metrics { get; set; }
        public GlyphRect glyphRect { get; set; }
        public float scale { get; set; } = 1f;
        public Sprite sprite;
    }

    public class TMP_SpriteCharacter
    {
        public TMP_SpriteCharacter(uint unicode, TMP_SpriteGlyph glyph)
        {
            this.unicode = unicode;
            this.glyph = glyph;
            glyphIndex = glyph != null ? glyph.index : 0;
        }

        public uint unicode { get; set; }
        public TMP_SpriteGlyph glyph { get; set; }
        public uint glyphIndex { get; set; }
        public string name { get; set; }
        public float scale { get; set; } = 1f;
    }
}
