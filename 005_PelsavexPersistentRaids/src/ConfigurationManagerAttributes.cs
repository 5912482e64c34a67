namespace Pelsavex.PersistentRaids;

/// <summary>
/// Same shape as ConfigurationManager.ConfigurationManagerAttributes without the
/// dependency. Fields must stay public -- ConfigurationManager reflects on them;
/// IsAdminOnly:true hides the entry from non-admin players in the in-game F1 menu.
/// https://github.com/BepInEx/BepInEx.ConfigurationManager
/// </summary>
public class ConfigurationManagerAttributes
{
    /// <summary>
    /// This is nullable, so leaving it unset is distinct from false.
    /// </summary>
    public bool? IsAdminOnly;
}
