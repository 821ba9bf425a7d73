/*
 * Holds one machine's result: a success flag, the execution time, the result as hex text and as an
 * integer, and log text.
 */
using System;

namespace UpgradeMonitor
{
    public class AssmentResult
    {
        public Boolean Success { get; set; }
        public DateTime ExecutionTime { get; set; }
        public String HexResult  { get; set; }
        public Int32 IntResult { get; set; }
        public String Machine { get; set; }
        public String LogText { get; set; }
    }
}
