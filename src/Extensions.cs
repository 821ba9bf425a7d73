/*
 * Adds HasItems, true when a collection has at least one element; the chart code uses it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UpgradeMonitor
{
    public static class Extensions
    {
        public static bool HasItems<T>(this ICollection<T> sequence) 
        {
            return sequence.Count() > 0;
        }
    }
}
