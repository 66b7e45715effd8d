namespace BrateBex
{
    /// <summary>
    /// The mod's text lookup. Texts are written in English and no translation table ships with
    /// the mod, so every text, null, and text already formatted or looked up pass through
    /// unchanged; L may be applied to a label any number of times.
    /// </summary>
    public static class ModLang
    {
        public static string L(string text)
        {
            return text;
        }
    }
}
