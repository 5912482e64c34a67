// Stand-in for the game's networked-object view.
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;

    private readonly System.Collections.Generic.Dictionary<string, System.Delegate> m_functions = new System.Collections.Generic.Dictionary<string, System.Delegate>();

    private void Awake()
    {
        m_zdo = new ZDO();
    }

    public bool IsValid() => m_zdo != null;

    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    public ZDO GetZDO() => m_zdo;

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
