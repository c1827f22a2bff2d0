/*
 * Carries two flags, both false until set: whether an update happened and whether a restart is
 * required.
 */
namespace SenseSettings
{
    public class MarketplaceUpdateStatus
    {
        public MarketplaceUpdateStatus()
        {
            this.IsUpdated = false;
            this.IsRestartRequired = false;
        }

        public bool IsUpdated { get; set; }
        public bool IsRestartRequired { get; set; }
    }
}
