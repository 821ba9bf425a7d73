/*
 * Holds one client list entry; the client filter matches on Name.
 */
namespace UpgradeMonitor
{
    public class Computer
    {
        public string ResourceId { get; set; }
        public string Name { get; set; }
    }
}
