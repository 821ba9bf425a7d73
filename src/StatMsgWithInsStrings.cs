/*
 * A mutable record with no logic that holds a machine name, insertion strings 1 to 5 and 10, a
 * timestamp and a 64-bit record id.
 */
using System;

namespace UpgradeMonitor
{
    public class StatMsgWithInsStrings
    {
        public string MachineName { get; set; }
        public string InsString1 { get; set; }
        public string InsString2 { get; set; }
        public string InsString3 { get; set; }
        public string InsString4 { get; set; }
        public string InsString5 { get; set; }
        public string InsString10 { get; set; }
        public DateTime dt { get; set; }
        public Int64 RecordId { get; set; }
    }
}
