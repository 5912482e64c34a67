/*
 * Carries the admin-only flag attached to each configuration setting.
 */
namespace Pelsavex.PersistentRaids
{
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }
}
