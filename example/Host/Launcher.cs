// The loader's and the game's part: loads the plug-ins, then starts a local world (server and local player).
using BepInEx.Bootstrap;
using UnityEngine;

namespace Host
{
    public static class Launcher
    {
        public static void Start(string pluginsDir)
        {
            Chainloader.Start(pluginsDir);
            new GameObject("_GameMain", typeof(ZNet), typeof(global::Console));
            new ZDOMan();
            new GameObject("_ZoneCtrl", typeof(ZNetScene), typeof(RandEventSystem));
            Player.m_localPlayer = new GameObject("Player", typeof(ZNetView), typeof(Player)).GetComponent<Player>();
            ZNet.instance.m_characterID = Player.m_localPlayer.GetZDOID();
            Engine.Step();
        }
    }
}
