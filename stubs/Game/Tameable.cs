// Stand-in for the game's Tameable: a tamed creature's hover text, petting and follow command.
using UnityEngine;

public class Tameable : MonoBehaviour, Interactable
{
    public ZNetView m_nview;

    public Character m_character;

    public MonsterAI m_monsterAI;

    public bool m_commandable = true;

    public float m_lastPetTime;

    public EffectList m_petEffect = new EffectList();

    public string m_tameText = "$hud_tamelove";

    public bool m_haveRider;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<ZDOID, bool>("Command", RPC_Command);
        }
    }

    public bool IsTamed() => m_character != null && m_character.IsTamed();

    public bool HaveRider() => m_haveRider;

    public string GetHoverName() => m_character != null ? m_character.m_name : "";

    public string GetHoverText() => GetHoverName();

    /// <summary>Use on a tame: a commandable one is commanded, any other one is petted.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || alt || !IsTamed())
        {
            return false;
        }

        // Unlike the game, which also plays the pet effect when a tame is petted, this stub only
        // records the pet time.
        m_lastPetTime = Time.time;
        if (m_commandable)
        {
            Command(user, true);
        }
        else
        {
            user.Message(MessageHud.MessageType.Center, GetHoverName() + " " + m_tameText);
        }

        return true;
    }

    public void Command(Humanoid user, bool message)
    {
        m_nview.InvokeRPC("Command", user.GetZDOID(), message);
    }

    /// <summary>The monster follows the commanding player, or stops following it.</summary>
    public void RPC_Command(long sender, ZDOID characterID, bool message)
    {
        GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(characterID) : null;
        if (go == null || m_monsterAI == null)
        {
            return;
        }

        // This stub ignores the message flag, while the game also tells the player whether the
        // tame follows or stays.
        m_monsterAI.SetFollowTarget(m_monsterAI.GetFollowTarget() == go ? null : go);
    }
}
