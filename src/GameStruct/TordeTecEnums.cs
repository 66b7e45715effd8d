// Enums of the game's own TordeTec namespace that no file declares; kept beside the GameStruct enums.
namespace TordeTec
{
    /// <summary>Animation states of monsters, pets and enemy heroes (enemy, Pet, EnemyHero).</summary>
    public enum MonsterAnimations
    {
        Idle = 0,
        Walk = 1,
        Run = 2,
        Attack = 3,
        Cast = 4,
        Appear = 5,
        Dead = 6,
    }

    /// <summary>Animation states of hero characters (Character, PTCharacter, EnemyHero).</summary>
    public enum PlayerAnimations
    {
        Idle = 0,
        Run = 1,
        Attack1 = 2,
        Attack2 = 3,
        Special = 4,
        Happy = 5,
    }

    /// <summary>
    /// Random box kinds as the box-open API carries them (OpenBoxGrantDto.Kind, 0-2). Player.RewardsAndBoxes's log names the stage
    /// boss box Boss and the act boss box CurrentWorldBoss.
    /// </summary>
    public enum RandomBoxKind
    {
        Normal = 0,
        StageBoss = 1,
        Boss = StageBoss,
        ActBoss = 2,
        CurrentWorldBoss = ActBoss,
    }

    /// <summary>The way a unit faces.</summary>
    public enum Direction
    {
        LEFT = 0,
        RIGHT = 1,
    }

    /// <summary>Sound effect bus of SoundManager.PlaySFX.</summary>
    public enum SfxBus
    {
        UI = 0,
        BATTLE = 1,
    }

    /// <summary>Where a loaded resource came from (ResourceGroup entries).</summary>
    public enum ResourceSource
    {
        RESOURCE_MANAGER = 0,
    }
}
