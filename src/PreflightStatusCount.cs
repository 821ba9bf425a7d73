/*
 * Holds the machine count for one preflight result, one Preflight chart slice.
 */
using System;

namespace UpgradeMonitor
{
    public class PreflightStatusCount
    {
        public Int32 Count { get; set; }
        public string Message { get; set; }
    }
}
