// Stand-in for the game's world zones: the height of solid ground under a point.
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    private void Awake()
    {
        instance = this;
    }

    public float GetSolidHeight(Vector3 p)
    {
        GetSolidHeight(p, out float height, 1000);
        return height;
    }

    /// <summary>The first collider hit straight down from heightMargin above the point.</summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin)
    {
        height = p.y;
        if (!Physics.Raycast(p + Vector3.up * heightMargin, Vector3.down, out RaycastHit hit, heightMargin * 2f, -1, QueryTriggerInteraction.Ignore))
        {
            return false;
        }

        height = hit.point.y;
        return true;
    }
}
