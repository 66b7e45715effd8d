// Stand-in for the Spine runtime and spine-unity's SkeletonAnimation (not their code): plain holders.
// No skeleton is animated, so no animation event ever fires.
namespace Spine
{
    public class Animation
    {
        public Animation(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class EventData
    {
        public EventData(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class Event
    {
        public Event(EventData data)
        {
            Data = data;
        }

        public EventData Data { get; }
    }

    public class TrackEntry
    {
        public Animation Animation { get; set; }
    }

    public class AnimationState
    {
        public delegate void TrackEntryEventDelegate(TrackEntry trackEntry, Spine.Event e);

        public event TrackEntryEventDelegate Event;
    }
}

namespace Spine.Unity
{
    public class SkeletonAnimation : UnityEngine.MonoBehaviour
    {
        public Spine.AnimationState state = new Spine.AnimationState();
    }
}
