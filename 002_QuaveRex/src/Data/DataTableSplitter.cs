using System;
using System.Collections.Generic;
using System.Data;

namespace QuaveRex.Data
{
    /// <summary>Cuts a source table into the tables that are posted one at a time; every part keeps
    /// the source's columns.</summary>
    internal static class DataTableSplitter
    {
        /// <summary>Consecutive parts of at most <paramref name="rows"/> rows, in source order.</summary>
        internal static List<DataTable> SplitTable(DataTable table, int rows)
        {
            List<DataTable> parts = new List<DataTable>();
            for(int first = 0; first < table.Rows.Count; first += rows)
            {
                DataTable part = table.Clone();
                for(int i = first; i < Math.Min(first + rows, table.Rows.Count); i++)
                {
                    part.ImportRow(table.Rows[i]);
                }
                parts.Add(part);
            }
            return parts;
        }

        /// <summary>One part for each distinct dtrandate value, earliest date first.</summary>
        internal static List<DataTable> SplitDateTable(DataTable table)
        {
            SortedDictionary<object, DataTable> parts = new SortedDictionary<object, DataTable>(Comparer<object>.Default);
            foreach(DataRow row in table.Rows)
            {
                object date = row["dtrandate"];
                if(!parts.TryGetValue(date, out DataTable part))
                {
                    part = table.Clone();
                    parts.Add(date, part);
                }
                part.ImportRow(row);
            }
            return new List<DataTable>(parts.Values);
        }
    }
}
