namespace GameStruct
{
    // Names of the sprite atlases (ResourceManager.GetSpriteFromAtlas takes the name as a string).
    public static class AddressableAssets
    {
        public enum AtlasName
        {
            UI_SkillIcon,
        }
    }
}
