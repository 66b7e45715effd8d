using System.Collections.Generic;
using GameStruct;

namespace TordeTec
{
    /// <summary>
    /// The hero order and inactive mask a league stage attempt was started with on the server.
    /// Battle lines the party up by it, and only its active heroes share the attempt's rewards.
    /// </summary>
    public sealed class ActiveStageFormation
    {
        private readonly List<CreatureType> _order;

        public ActiveStageFormation(IEnumerable<CreatureType> order, int inactiveMask)
        {
            _order = HeroFormation.NormalizeOrder(order);
            // Only the five class bits mean anything.
            InactiveMask = inactiveMask & 31;
        }

        public IEnumerable<CreatureType> Order => _order;
        public int InactiveMask { get; }

        /// <summary>True when the hero class takes part: it is in the order and not inactive.</summary>
        public bool Contains(CreatureType type)
        {
            return _order.Contains(type) && !HeroFormation.IsInactive(InactiveMask, type);
        }
    }
}
