// Stand-in for Unity's 2D physics components (Collider2D, BoxCollider2D, Rigidbody2D) (not Unity's code); nothing is simulated.
namespace UnityEngine
{
    public class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
    }

    public class Rigidbody2D : Component
    {
        public Vector2 linearVelocity { get; set; }
    }
}
