// Stand-in for the game's networked-object view.
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo = new ZDO();

    /// <summary>The ZDO the next view takes, when the scene loads an object from it.</summary>
    public static ZDO m_initZDO;

    /// <summary>Takes the ZDO the object is loaded from, else creates the object's networked data where the world has a ZDOMan.</summary>
    private void Awake()
    {
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else if (ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, name.GetHashCode());
        }
    }

    public bool IsValid()
    {
        return m_zdo != null;
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    /// <summary>Removes the object and its networked data.</summary>
    public void Destroy()
    {
        ZDOMan.instance.DestroyZDO(m_zdo);
        m_zdo = null;
        Object.Destroy(gameObject);
    }

    public bool IsOwner()
    {
        return IsValid() && m_zdo.IsOwner();
    }

    private readonly System.Collections.Generic.Dictionary<string, System.Delegate> m_functions = new System.Collections.Generic.Dictionary<string, System.Delegate>();

    public void Register(string name, System.Action<long> f)
    {
        m_functions[name] = f;
    }

    public void Register<T1, T2>(string name, System.Action<long, T1, T2> f)
    {
        m_functions[name] = f;
    }

    public void Unregister(string name)
    {
        m_functions.Remove(name);
    }

    /// <summary>The call reaches the handler registered under its name on this machine, sent by this session.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method, out System.Delegate f))
        {
            var args = new object[parameters.Length + 1];
            args[0] = ZDOMan.GetSessionID();
            parameters.CopyTo(args, 1);
            f.DynamicInvoke(args);
        }
    }
}
