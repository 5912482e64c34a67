// Working replacement of the SeneaL UI mod: the plug-in the loader starts under its GUID.
using BepInEx;

namespace SeneaLUI
{
    [BepInPlugin("seneaL.valheim.ui", "SeneaL UI", "0.0.1")]
    public class Plugin : BaseUnityPlugin
    {
    }
}
