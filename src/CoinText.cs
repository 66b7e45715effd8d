/*
 * TMP asks for a named sprite asset through the registered handler. On the first MPIGCoin request,
 * it builds an asset from the DataGame singleton's coin icon and caches it in a static field. If
 * there is no DataGame, no icon or no sprite shader, null is returned and nothing is cached, so
 * the next request tries again.
 */
using GameStruct;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore;

namespace TordeTec
{
    // Centralized "inline icon + number" support for the game's Coin currency.
    // Registers TMP_Text.OnSpriteAssetRequest so that <sprite="MPIGCoin"> resolves
    // to a sprite asset built at runtime from the game's coin item icon.
    public static class CoinText
    {
        public const string Icon = "<sprite=\"MPIGCoin\" index=0>";

        private static TMP_SpriteAsset asset;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            // Removing before adding leaves exactly one subscription even if Register runs more
            // than once.
            TMP_Text.OnSpriteAssetRequest -= Resolve;
            TMP_Text.OnSpriteAssetRequest += Resolve;
        }

        private static TMP_SpriteAsset Resolve(int hash, string name)
        {
            if (name != "MPIGCoin")
            {
                return null;
            }
            if (null != asset)
            {
                return asset;
            }

            var game = SingletonObject<DataGame>.Instance;
            var sprite = null != game ? game.GetItemIconSprite(ItemType.Coin, 0) : null;
            if (null == sprite)
            {
                return null;
            }
            asset = CreateSpriteAsset(sprite);
            return asset;
        }

        private static TMP_SpriteAsset CreateSpriteAsset(Sprite sprite)
        {
            var shader = Shader.Find("TextMeshPro/Sprite");
            if (null == shader)
            {
                return null;
            }

            // textureRect is in texture pixels, and its values are truncated to ints for the glyph
            // rect.
            var rect = sprite.textureRect;
            var spriteAsset = ScriptableObject.CreateInstance<TMP_SpriteAsset>();
            // Mark the asset as current so TMP does not try to upgrade its tables.
            JsonUtility.FromJsonOverwrite("{\"m_Version\":\"1.1.0\"}", spriteAsset);
            spriteAsset.name = "MPIGCoin";
            spriteAsset.spriteSheet = sprite.texture;
            spriteAsset.material = new Material(shader);
            spriteAsset.material.mainTexture = sprite.texture;

            // The metrics put 85% of the icon above the baseline. For example, a 64x64 icon rises
            // 54.4 above it, hangs 9.6 below it and advances 64.
            var glyph = new TMP_SpriteGlyph
            {
                index = 0,
                sprite = sprite,
                scale = 1f,
                glyphRect = new GlyphRect((int)rect.x, (int)rect.y, (int)rect.width, (int)rect.height),
                metrics = new GlyphMetrics(rect.width, rect.height, 0f, rect.height * 0.85f, rect.width),
            };
            spriteAsset.spriteGlyphTable.Add(glyph);

            // This single character sits at table index 0, which is what Icon's index=0 selects.
            var character = new TMP_SpriteCharacter(0xFFFE, glyph)
            {
                name = "coin",
                scale = 1f,
            };
            spriteAsset.spriteCharacterTable.Add(character);

            // The lookup tables are rebuilt after both tables are filled so the new glyph and
            // character can be found.
            spriteAsset.UpdateLookupTables();
            return spriteAsset;
        }

        /// <summary>
        /// For example, Amount("120") returns Icon followed by " 120".
        /// </summary>
        public static string Amount(string amount)
        {
            return Icon + " " + amount;
        }
    }
}
