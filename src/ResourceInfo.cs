using GameStruct;

namespace TordeTec
{
    /// <summary>One asset of a ResourceGroup: where it is loaded from, its key and how many copies.</summary>
    public class ResourceInfo
    {
        public ResourceSource Source;
        public string Name;
        public int Count;
    }
}
