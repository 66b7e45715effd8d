/*
 * A serializable pair of a representative hero id and its revision.
 */
using System;

namespace TordeTec
{
    // 대표 영웅 정보.
    [Serializable]
    public sealed class RepresentativeHeroDto
    {
        public int RepresentativeHeroId;
        public long RepresentativeHeroRevision;
    }
}
