/*
 * Moves the object straight up 5 world units over one second while replaying its Animation from
 * the start; calling Init again restarts from a new point.
 */
using UnityEngine;

namespace TordeTec
{
    public class FloatingFont : MonoBehaviour
    {
        bool done = false;
        float timer = 0.0f;
        float duration = 1.0f;
        Vector3 start = Vector3.zero;
        Vector3 end = Vector3.zero;

        void Start()
        {
            Init(transform.position);
        }

        public void Init(Vector2 pos)
        {
            done = false;
            timer = 0.0f;
            duration = 1.0f;

            // pos is a Vector2, so start and end get z = 0 whatever the transform's z was.
            start = pos;
            end = start + new Vector3(0, 5, 0);

            Animation animation = GetComponent<Animation>();
            animation.Rewind();
            animation.Play();
        }

        void Update()
        {
            if (timer < duration)
            {
                Vector3 lerp = Vector3.Lerp(start, end, timer / duration);
                transform.position = lerp;
            }
            else
            {
                done = true;
            }

            // The timer stops once it reaches duration, so the object rests at the last frame's
            // lerp, just short of end.
            if (done == false)
            {
                timer += Time.deltaTime;
            }
        }
    }
}
