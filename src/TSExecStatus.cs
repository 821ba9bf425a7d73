/*
 * Holds one task sequence step row for the monitoring grid. The errors-only filter compares
 * ExitCode as text, and ActionOutput fills the output box when the row is selected.
 */
using System;

namespace UpgradeMonitor
{
    public class TSExecStatus
    {
        public DateTime ExecutionTime { get; set; }
        public string Step { get; set; }
        public string GroupName { get; set; }
        public string ActionName { get; set; }
        public string LastStatusMsgName { get; set; }
        public string MsgID { get; set; }
        public string ExitCode { get; set; }
        public string ActionOutput { get; set; }
        public string ComputerName { get; set; }
    }
}
