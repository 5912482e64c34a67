// Stand-in for the game's characters: Character, Humanoid and Player.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        ForestMonsters,
        Dverger,
    }

    public Faction m_faction;

    public bool m_boss;

    public bool m_tamed;

    /// <summary>Every character in the world.</summary>
    public static List<Character> GetAllCharacters() => s_characters;

    public bool IsTamed()
    {
        return m_tamed;
    }

    public bool IsBoss()
    {
        return m_boss;
    }

    public virtual bool IsPlayer() => false;

    public Faction GetFaction()
    {
        return m_faction;
    }

    public ZNetView m_nview;

    public bool IsRunning()
    {
        return m_run;
    }

    public static readonly System.Collections.Generic.List<Character> s_characters = new System.Collections.Generic.List<Character>();

    public string m_name = "";

    public Rigidbody m_body;

    public Rigidbody m_lastGroundBody;

    public Rigidbody m_lastAttachBody;

    public Collider m_lastGroundCollider;

    public bool m_run;

    public float m_radius = 0.5f;

    public float m_height = 1.8f;

    public float m_jumpForce = 10f;

    public float m_groundForceTimer;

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

    /// <summary>Shows the message to this character, on the message hud where there is one.</summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool force = false)
    {
        m_messages.Add(msg);
        if (MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg);
        }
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

    public SEMan m_seman = new SEMan();

    /// <summary>The messages shown to this character, oldest first.</summary>
    public readonly List<string> m_messages = new List<string>();

    public SEMan GetSEMan()
    {
        return m_seman;
    }

    public float m_health = 10f;

    public int m_level = 1;

    private float m_maxHealthNow;
    private float m_healthNow;

    public int GetLevel()
    {
        return m_level;
    }

    /// <summary>The max health is the base health of the character.</summary>
    public void SetupMaxHealth()
    {
        SetMaxHealth(m_health);
    }

    public float GetMaxHealth()
    {
        return m_maxHealthNow;
    }

    /// <summary>A lower max also lowers the current health to it.</summary>
    public void SetMaxHealth(float health)
    {
        m_maxHealthNow = health;
        m_healthNow = Mathf.Min(m_healthNow, health);
    }

    public float GetHealth()
    {
        return m_healthNow;
    }

    public void SetHealth(float health)
    {
        m_healthNow = Mathf.Clamp(health, 0f, m_maxHealthNow);
    }

    public float GetHealthPercentage()
    {
        return m_maxHealthNow > 0f ? m_healthNow / m_maxHealthNow : 0f;
    }

    public Skills GetSkills()
    {
        return GetComponent<Skills>();
    }

    public float GetSkillFactor(Skills.SkillType skill)
    {
        Skills skills = GetSkills();
        return skills != null ? skills.GetSkillFactor(skill) : 0f;
    }

    public Vector3 GetCenterPoint()
    {
        return transform.position;
    }

    /// <summary>Every live character within the radius of the point.</summary>
    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character c in s_characters)
        {
            if (Vector3.Distance(c.transform.position, point) <= radius)
            {
                characters.Add(c);
            }
        }
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData m_shoulderItem;

    public ItemDrop.ItemData m_rightItem;

    public ItemDrop.ItemData m_leftItem;

    public bool m_inAttack;

    /// <summary>Whether the last hide of the hand items played the sheathe animation.</summary>
    public bool m_hideAnimation;

    public bool InAttack()
    {
        return m_inAttack;
    }

    public ItemDrop.ItemData GetRightItem()
    {
        return m_rightItem;
    }

    public ItemDrop.ItemData GetLeftItem()
    {
        return m_leftItem;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && (item.m_equipped || item == m_rightItem || item == m_leftItem);
    }

    /// <summary>Empties the hands (the right one only when asked), with the sheathe animation when asked.</summary>
    public void HideHandItems(bool onlyRightHand, bool animation)
    {
        m_rightItem = null;
        if (!onlyRightHand)
        {
            m_leftItem = null;
        }

        m_hideAnimation = animation;
    }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return false;
        }

        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item != null)
        {
            item.m_equipped = false;
        }
    }

    /// <summary>Takes the item out of the inventory (unequipped first); the ground is not modelled.</summary>
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (item.m_equipped)
        {
            UnequipItem(item, false);
        }

        return inventory.m_inventory.Remove(item);
    }

    public void DrainEquipedItemDurability(ItemDrop.ItemData item, float dt)
    {
        item.m_durability -= dt;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public void Load(ZPackage pkg)
    {
        Debug.Log("Player " + name + " loaded");
    }

    public void OnSpawned(bool spawnValkyrie)
    {
        Debug.Log("Player " + name + " spawned" + (spawnValkyrie ? " with valkyrie" : ""));
    }

    public void OnRespawn()
    {
        Debug.Log("Player " + name + " respawned");
    }

    public bool m_inDodge;

    /// <summary>The equip time the last equip took.</summary>
    public float m_lastEquipDuration;

    public bool InDodge()
    {
        return m_inDodge;
    }

    /// <summary>No menu, chat or console holds the keys here, so the player always takes input.</summary>
    public bool TakeInput()
    {
        return true;
    }

    /// <summary>Accepted but left as it is during an attack; otherwise equips the item in the right hand
    /// (taking its equip time) or unequips it.</summary>
    public bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (!item.IsEquipable())
        {
            return false;
        }

        if (InAttack())
        {
            return true;
        }

        if (IsItemEquiped(item))
        {
            if (m_rightItem == item)
            {
                m_rightItem = null;
            }

            if (m_leftItem == item)
            {
                m_leftItem = null;
            }
        }
        else
        {
            m_lastEquipDuration = item.m_shared.m_equipDuration;
            m_rightItem = item;
        }

        return true;
    }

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

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    public Transform m_head;

    public EffectList m_skillLevelupEffects = new EffectList();

    private readonly HashSet<string> m_uniques = new HashSet<string>();

    public bool HaveUniqueKey(string name)
    {
        return m_uniques.Contains(name);
    }

    public void AddUniqueKey(string name)
    {
        m_uniques.Add(name);
    }

    public long GetPlayerID()
    {
        return GetInstanceID();
    }
}
