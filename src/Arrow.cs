/*
 * On any 2D trigger contact, the arrow calls Attacked on its owning Enemy if SetOwner was called
 * first, then destroys its own GameObject.
 */
using UnityEngine;

namespace TordeTec
{
    public class Arrow : MonoBehaviour
    {
        Enemy owner;

        public void SetOwner(Enemy owner_)
        {
            owner = owner_;
        }

        private void OnTriggerEnter2D(Collider2D collision)
        {
            if (null != owner) { owner.Attacked(); }
            Destroy(gameObject);
        }
    }
}
