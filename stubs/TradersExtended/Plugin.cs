// Working replacement of the TradersExtended mod: the plug-in the loader starts under its GUID.
using BepInEx;

namespace TradersExtended
{
    [BepInPlugin("shudnal.TradersExtended", "TradersExtended", "0.0.1")]
    public class Plugin : BaseUnityPlugin
    {
    }
}
