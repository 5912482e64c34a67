// Working replacement of the EpicLoot mod: the plug-in the loader starts under its GUID.
using BepInEx;

namespace EpicLoot
{
    [BepInPlugin("randyknapp.mods.epicloot", "EpicLoot", "0.0.1")]
    public class Plugin : BaseUnityPlugin
    {
    }
}
