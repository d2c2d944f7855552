/*
 * Two IComparer implementations for DataGrid sorting that put every manually added row first.
 * Within each group, rows are ordered case-insensitively by type when the column's SortMemberPath
 * is "type", and by display name otherwise. The direction flips only the name or type comparison,
 * never the manual-first split.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Controls;
using ScoutUtil.Models;
using ScoutUtil.Utils.Common;

namespace ScoutUI
{
    /// <summary>
    /// Sorts the machine list by the clicked column's text, keeping manually added machines
    /// above the discovered ones in either direction.
    /// </summary>
    public class SortWithManualFirst : IComparer
    {
        private readonly ListSortDirection direction;
        private readonly DataGridColumn column;

        public SortWithManualFirst(ListSortDirection direction, DataGridColumn column)
        {
            this.direction = direction;
            this.column = column;
        }

        public int Compare(object x, object y)
        {
            RowCDFData a = (RowCDFData)x;
            RowCDFData b = (RowCDFData)y;
            // Rows that differ in IsManuallyAdded are decided here, before direction is applied,
            // so a manual row comes first in both ascending and descending order.
            if (a.IsManuallyAdded != b.IsManuallyAdded)
            {
                return a.IsManuallyAdded ? -1 : 1;
            }
            string path = column.SortMemberPath;
            // Any SortMemberPath other than "type" compares nameUI, or name when nameUI is null;
            // for example, "vm-B" against "VM-a" gives a positive result, so ascending puts VM-a
            // first.
            int result = string.Compare(path == "type" ? a.type : a.nameUI ?? a.name, path == "type" ? b.type : b.nameUI ?? b.name, StringComparison.OrdinalIgnoreCase);
            return direction == ListSortDirection.Ascending ? result : -result;
        }
    }

    /// <summary>
    /// The same order for the health check machine lists.
    /// </summary>
    public class HealthCheckSortWithManualFirst : IComparer
    {
        private readonly ListSortDirection direction;
        private readonly DataGridColumn column;

        public HealthCheckSortWithManualFirst(ListSortDirection direction, DataGridColumn column)
        {
            this.direction = direction;
            this.column = column;
        }

        public int Compare(object x, object y)
        {
            RowHealthCheckData a = (RowHealthCheckData)x;
            RowHealthCheckData b = (RowHealthCheckData)y;
            if (a.IsManuallyAdded != b.IsManuallyAdded)
            {
                return a.IsManuallyAdded ? -1 : 1;
            }
            string path = column.SortMemberPath;
            // Compares name directly, with no nameUI fallback.
            int result = string.Compare(path == "type" ? a.type : a.name, path == "type" ? b.type : b.name, StringComparison.OrdinalIgnoreCase);
            return direction == ListSortDirection.Ascending ? result : -result;
        }
    }
}
