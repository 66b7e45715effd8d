// Stand-in for Unity's UnityEngine.ParticleSystem (not Unity's code); it emits nothing.
namespace UnityEngine
{
    /// <summary>
    /// Play and Stop only set isPlaying, here and on child systems; stopBehavior is never read.
    /// </summary>
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1,
    }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem ps in Targets(withChildren))
            {
                ps.isPlaying = true;
            }
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem ps in Targets(withChildren))
            {
                ps.isPlaying = false;
            }
        }

        ParticleSystem[] Targets(bool withChildren) =>
            withChildren && gameObject != null ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
    }
}
