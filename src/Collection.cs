/*
 * Holds a collection's display name and its CollectionID.
 */
namespace UpgradeMonitor
{
    public class Collection
    {
        public string Name { get; set; }
        public string CollectionID { get; set; }
    }
}
