// Stand-in for Unity's animation types (Animator, AnimatorStateInfo, Animation, StateMachineBehaviour) (not Unity's code); nothing animates.
namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
        Int = 3,
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0,
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
    }

    public struct AnimatorStateInfo
    {
        /// <summary>The state's length in seconds; 0 in the stand-in, which has no clips.</summary>
        public float length { get; set; }
    }

    /// <summary>An Animator with no controller: it has no states and no parameters, so setting one does nothing.</summary>
    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
        public AnimatorCullingMode cullingMode { get; set; }
        public bool fireEvents { get; set; } = true;

        public AnimatorControllerParameter[] parameters => new AnimatorControllerParameter[0];

        /// <summary>A stable hash of the name (FNV-1a), the same for the same name in every run.</summary>
        public static int StringToHash(string name)
        {
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name ?? string.Empty)
                {
                    h = (h ^ c) * 16777619;
                }
                return (int)h;
            }
        }

        public void SetInteger(string name, int value)
        {
        }

        public void SetTrigger(string name)
        {
        }

        public bool HasState(int layerIndex, int stateID) => false;

        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default;

        public void Rebind()
        {
        }

        public void Update(float deltaTime)
        {
        }
    }

    public class Animation : Behaviour
    {
        /// <summary>False: the stand-in has no clip to play.</summary>
        public bool Play() => false;

        public void Rewind()
        {
        }
    }

    public abstract class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
        }
    }
}
