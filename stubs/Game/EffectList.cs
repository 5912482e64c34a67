// Stand-in for the game's effect lists: Create spawns a copy of each effect prefab at the position.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID parentID = default(ZDOID))
    {
        return m_effectPrefabs.Select(prefab => Object.Instantiate(prefab, basePos, baseRot)).ToArray();
    }
}
