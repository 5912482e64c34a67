// Stand-in for the game's characters: Character, Humanoid and Player.
using UnityEngine;

public class Character : MonoBehaviour
{
    public static readonly System.Collections.Generic.List<Character> s_characters = new System.Collections.Generic.List<Character>();

    public string m_name = "";

    public ZNetView m_nview;

    public Rigidbody m_body;

    public Rigidbody m_lastGroundBody;

    public Rigidbody m_lastAttachBody;

    public Collider m_lastGroundCollider;

    public bool m_tamed;

    public bool m_run;

    public float m_radius = 0.5f;

    public float m_height = 1.8f;

    public float m_jumpForce = 10f;

    public float m_groundForceTimer;

    /// <summary>The messages shown to this character, oldest first.</summary>
    public readonly System.Collections.Generic.List<string> Messages = new System.Collections.Generic.List<string>();

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public static System.Collections.Generic.List<Character> GetAllCharacters() => s_characters;

    public bool IsTamed() => m_tamed;

    public virtual bool IsPlayer() => false;

    public void SetRun(bool run)
    {
        m_run = run;
    }

    public BaseAI GetBaseAI() => GetComponent<BaseAI>();

    public float GetRadius() => m_radius;

    public float GetHeight() => m_height;

    public void TimeoutGroundForce(float time)
    {
        m_groundForceTimer = time;
    }

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : default(ZDOID);

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        Messages.Add(msg);
    }

    /// <summary>The ship whose body the character last stood on.</summary>
    public Ship GetStandingOnShip() => m_lastGroundBody != null ? m_lastGroundBody.GetComponent<Ship>() : null;

    /// <summary>Jumping sets the body's upward speed.</summary>
    public void Jump(bool force)
    {
        if (m_body != null)
        {
            Vector3 v = m_body.linearVelocity;
            v.y = m_jumpForce;
            m_body.linearVelocity = v;
        }
    }
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public Transform m_eye;

    public int m_removeRayMask = -1;

    public float m_maxPlaceDistance = 8f;

    public string m_playerName = "";

    public GameObject m_hovering;

    public Character m_hoveringCreature;

    public static System.Collections.Generic.List<Player> GetAllPlayers() => System.Linq.Enumerable.ToList(System.Linq.Enumerable.OfType<Player>(s_characters));

    public override bool IsPlayer() => true;

    public string GetPlayerName() => m_playerName;

    public GameObject GetHoverObject() => m_hovering;

    public Character GetHoverCreature() => m_hoveringCreature;

    /// <summary>The player's own per-frame update; the stand-in player has nothing of its own to update.</summary>
    public void Update()
    {
    }

    /// <summary>Hands the use press to what the player aims at.</summary>
    public void Interact(GameObject go, bool hold, bool alt)
    {
        Interactable interactable = go.GetComponentInParent<Interactable>();
        if (interactable != null)
        {
            interactable.Interact(this, hold, alt);
        }
    }

    /// <summary>The hammer: removes the piece the camera aims at within reach of the eye.</summary>
    public bool RemovePiece()
    {
        if (GameCamera.instance == null || m_eye == null)
        {
            return false;
        }

        var ray = new Ray(GameCamera.instance.transform.position, GameCamera.instance.transform.forward);
        if (!Physics.Raycast(ray, out RaycastHit hit, 50f, m_removeRayMask) || Vector3.Distance(hit.point, m_eye.position) >= m_maxPlaceDistance)
        {
            return false;
        }

        Piece piece = hit.collider.GetComponentInParent<Piece>();
        if (piece == null)
        {
            return false;
        }

        Object.Destroy(piece.gameObject);
        return true;
    }
}
