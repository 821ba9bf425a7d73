/*
 * Holds the machine count for one assessment result, one pie slice each.
 */
using System;

namespace UpgradeMonitor
{
    public class AssesmentStatus
    {
        public Int32 Count { get; set; }
        public string StatusMsg { get; set; }
    }
}
