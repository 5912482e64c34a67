// Stand-in for the game's effect lists: prefabs spawned together at a point.
using System.Linq;
using UnityEngine;
// Stand-in for the game's list of effect prefabs: Create spawns a copy of each at the position.
using System.Collections.Generic;

public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID parentID = default(ZDOID))
    {
        return m_effectPrefabs.Select(prefab => Object.Instantiate(prefab, basePos, baseRot)).ToArray();
    }
}
