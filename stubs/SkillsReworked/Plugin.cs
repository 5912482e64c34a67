// Working replacement of the SkillsReworked mod: the plug-in the loader starts under its GUID.
using BepInEx;

namespace SkillsReworked
{
    [BepInPlugin("M2Valheim.SkillsReworked", "SkillsReworked", "0.0.1")]
    public class Plugin : BaseUnityPlugin
    {
    }
}
