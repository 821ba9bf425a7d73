/*
 * Holds one task sequence status with its machine count, one slice of that chart.
 */
namespace UpgradeMonitor
{
    public class TSStatus
    {
        public int Count { get; set; }
        public string Message { get; set; }
    }
}
