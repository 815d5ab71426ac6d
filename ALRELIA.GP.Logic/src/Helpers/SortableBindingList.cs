/*
 * Adds column sorting to BindingList by sorting its inner list in place with a comparer built from
 * a PropertyDescriptor. It records the key and direction for the grid and then raises a Reset.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace ALRELIA.GP.Logic.Helpers
{
    /// <summary>
    /// A BindingList that a grid can sort by any column (property).
    /// </summary>
    public class SortableBindingList<T> : BindingList<T>
    {
        private bool _isSorted;
        private PropertyDescriptor _sortProperty;
        private ListSortDirection _sortDirection;

        protected override bool SupportsSortingCore { get { return true; } }
        protected override bool IsSortedCore { get { return _isSorted; } }
        protected override PropertyDescriptor SortPropertyCore { get { return _sortProperty; } }
        protected override ListSortDirection SortDirectionCore { get { return _sortDirection; } }

        protected override void ApplySortCore(PropertyDescriptor prop, ListSortDirection direction)
        {
            // Only the default constructor exists, so Items is the List<T> that BindingList
            // creates, and the cast holds.
            List<T> items = (List<T>)Items;
            items.Sort(delegate(T a, T b)
            {
                // Comparer.Default compares through IComparable: nulls come first, and values of
                // mismatched types throw. List.Sort is not stable, so rows with equal keys may
                // swap places.
                int result = Comparer.Default.Compare(prop.GetValue(a), prop.GetValue(b));
                return direction == ListSortDirection.Ascending ? result : -result;
            });
            _sortProperty = prop;
            _sortDirection = direction;
            _isSorted = true;
            // Reset makes a bound grid redraw every row, since all positions may have moved.
            OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
        }

        /// <summary>
        /// Clears the sort state only; the rows keep their sorted order.
        /// </summary>
        protected override void RemoveSortCore()
        {
            _isSorted = false;
            _sortProperty = null;
        }
    }
}
