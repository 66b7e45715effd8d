using UnityEngine;

namespace TordeTec
{
    /// <summary>
    /// Defines no behaviour of its own beyond an empty Start.
    /// </summary>
    public class CriticalEffect : MonoBehaviour
    {
        // Start is called before the first frame update
        void Start()
        {
        }
    }
}
