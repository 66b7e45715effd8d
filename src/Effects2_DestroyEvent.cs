using UnityEngine;

// Attach to all effect animation
public class Effects2_DestroyEvent : MonoBehaviour {
    /// <summary>
    /// Destroys the GameObject this is on, so whatever calls it removes the spawned effect.
    /// </summary>
    public void destroyEvent()
    {
        Destroy(gameObject);
    }
}
