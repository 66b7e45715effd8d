/*
 * Draws a wireframe cube gizmo in the Scene view at Center with the given Size.
 */
using UnityEngine;

namespace TordeTec
{
    public class DebugCube : MonoBehaviour
    {
        public Vector3 Center;
        public Vector3 Size;

        private void OnDrawGizmos()
        {
            Gizmos.DrawWireCube(this.Center, this.Size);
        }
    }
}
