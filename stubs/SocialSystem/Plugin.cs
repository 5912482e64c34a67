// Working replacement of the SocialSystem mod: the plug-in the loader starts under its GUID.
using BepInEx;

namespace SocialSystem
{
    [BepInPlugin("M2Valheim.SocialSystem", "SocialSystem", "0.0.1")]
    public class Plugin : BaseUnityPlugin
    {
    }
}
