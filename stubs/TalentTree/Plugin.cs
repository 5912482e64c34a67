// Working replacement of the Talent Tree mod: the plug-in the loader starts under its GUID.
using BepInEx;

namespace TalentTree
{
    [BepInPlugin("M2Valheim.TalentTree", "TalentTree", "0.0.1")]
    [BepInDependency("M2Valheim.SkillsReworked", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        private void Update()
        {
            UI.ValheimTextDialog.Tick();
        }
    }
}
