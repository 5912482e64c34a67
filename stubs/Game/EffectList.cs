// Stand-in for the game's list of effect prefabs: Create spawns a copy of each at the position.
using System.Collections.Generic;
using UnityEngine;

public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID parentID = default(ZDOID))
    {
        var created = new List<GameObject>();
        foreach (GameObject prefab in m_effectPrefabs)
        {
            GameObject instance = Object.Instantiate(prefab, basePos, baseRot);
            if (baseParent != null)
            {
                instance.transform.SetParent(baseParent, true);
            }

            created.Add(instance);
        }

        return created.ToArray();
    }
}
