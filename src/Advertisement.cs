/*
 * Holds one advertisement choice: its IDs, package and target collection; CollectionId supplies
 * the No Status count.
 */
namespace UpgradeMonitor
{
    public class Advertisement
    {
        public string AdvertisementId { get; set; }
        public string PackageName { get; set; }
        public string PackageId { get; set; }
        public string CollectionName { get; set; }
        public string CollectionId { get; set; }
    }
}
