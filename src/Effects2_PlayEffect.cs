/*
 * Pressing space spawns every effect prefab at its spawn location, using this object's local
 * rotation.
 */
using UnityEngine;

// Only this script is required for scene
public class Effects2_PlayEffect : MonoBehaviour
{
    [SerializeField] private GameObject[] m_Effects;
    [SerializeField] private Vector3[] m_SpawnLocations;

    void Update () {
        if (Input.GetKeyDown("space"))
        {
            for (int i = 0; i < m_Effects.Length; i++)
            {
                // Index i pairs the arrays, so m_SpawnLocations needs at least as many entries as
                // m_Effects.
                Vector3 spawnPosition = m_SpawnLocations[i];
                var instance = Instantiate(m_Effects[i], spawnPosition, gameObject.transform.localRotation);
            }
        }
    }
}
