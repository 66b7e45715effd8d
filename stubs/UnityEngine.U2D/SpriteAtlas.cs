// Stand-in for Unity's UnityEngine.U2D.SpriteAtlas (not Unity's code): there is no packed art, so every
// sprite asked for is a blank 4x4 sprite carrying the name asked for.
namespace UnityEngine.U2D
{
    public class SpriteAtlas : Object
    {
        public Sprite GetSprite(string name)
        {
            Sprite sprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
            sprite.name = name + "(Clone)";
            return sprite;
        }
    }
}
