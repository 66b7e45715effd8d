/*
 * Places league battle units and swaps the tiered arena background. TierIndex maps a league value
 * to one of eight tiers. Icon uses that tier to build the atlas sprite name, and Show uses it to
 * pick the background prefab. SpawnPosition reads authored slot transforms. Show keeps at most one
 * instantiated arena and replaces it only when the tier changes.
 */
using UnityEngine;

namespace TordeTec
{
public sealed class LeagueArenaPresentation : MonoBehaviour
{
    public Transform backgroundParent;
    public Transform[] ownSlots = new Transform[5];
    public Transform[] opponentSlots = new Transform[5];
    public Transform leftEdge;
    public Transform rightEdge;
    public GameObject[] tierPrefabs = new GameObject[8];

    private GameObject currentArena;
    private int currentTier = -1;

    public static int TierIndex(GameStruct.LeagueType league)
    {
        // Example: a league value of 5 gives tier 3; values below 2 give 0 and values above 9 give
        // 7.
        return Mathf.Clamp((int)league - 2, 0, 7);
    }

    public static Sprite Icon(GameStruct.LeagueData league)
    {
        // Tier 3 yields the sprite name league04 in the UI_Icon atlas.
        return SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_Icon",
            "league" + (TierIndex(league.League) + 1).ToString("D2"));
    }

    public Vector3 SpawnPosition(bool own, int slot, Transform unitParent, float halfWidth = 0f)
    {
        Transform[] rows = own ? ownSlots : opponentSlots;
        if (rows == null || rows.Length != 5 || rows[slot] == null)
            throw new System.InvalidOperationException("League formation is not authored in Main.");

        Vector3 world = rows[slot].position;
        if (leftEdge != null && rightEdge != null)
            world.x = Mathf.Clamp(world.x, leftEdge.position.x + halfWidth, rightEdge.position.x - halfWidth);
        // The result is local to unitParent when one is given, otherwise in world space.
        return unitParent != null ? unitParent.InverseTransformPoint(world) : world;
    }

    public void Show(GameStruct.LeagueType league)
    {
        int tier = TierIndex(league);
        if (backgroundParent == null || tierPrefabs == null || tierPrefabs.Length != 8 || tierPrefabs[tier] == null)
            throw new System.InvalidOperationException("League arena prefabs are not authored in Main.");

        // A same-tier call reuses the existing instance, including one that Hide left inactive.
        if (currentArena != null && currentTier != tier)
        {
            currentArena.SetActive(false);
            Destroy(currentArena);
            currentArena = null;
        }
        if (currentArena == null)
        {
            currentArena = Instantiate(tierPrefabs[tier], backgroundParent, false);
            currentTier = tier;
        }

        currentArena.transform.localPosition = Vector3.zero;
        currentArena.transform.localRotation = Quaternion.identity;
        currentArena.transform.localScale = Vector3.one;
        currentArena.SetActive(true);
    }

    public void Hide()
    {
        if (currentArena != null)
            currentArena.SetActive(false);
    }
}
}
