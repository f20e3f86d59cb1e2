/*
 * Builds a one-off diagnostic text. It writes a timestamped header with GC and working-set
 * figures, then a census of every object that FindObjectsOfType returns, grouped by runtime type
 * and sorted by count and then by type name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VeldeNia.Common
{
    /// <summary>
    /// A plain-text memory report: the managed heap and collection counts, then the live engine
    /// objects counted by type, most numerous first.
    /// </summary>
    public static class HeapPoop
    {
        public static StringBuilder Create()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Memory report " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC");
            // Passing false asks for the current estimate without forcing a collection first, so
            // taking the report doesn't itself free memory.
            sb.AppendLine("Managed heap: " + GC.GetTotalMemory(false) + " bytes");
            sb.AppendLine("Process working set: " + Environment.WorkingSet + " bytes");
            for (int gen = 0; gen <= GC.MaxGeneration; gen++)
                sb.AppendLine("Collections of generation " + gen + ": " + GC.CollectionCount(gen));

            var counts = new Dictionary<Type, int>();
            foreach (var obj in UnityEngine.Object.FindObjectsOfType(typeof(UnityEngine.Object)))
                counts.IncValue(obj.GetType());
            sb.AppendLine();
            sb.AppendLine("Live objects by type (" + counts.Values.Sum() + " in all):");
            // ThenBy on the full name gives types with equal counts a fixed order, so two reports
            // line up.
            foreach (var kvp in counts.OrderByDescending(k => k.Value).ThenBy(k => k.Key.FullName))
                sb.AppendLine(kvp.Value.ToString().PadLeft(8) + "  " + kvp.Key.FullName);
            return sb;
        }
    }
}
