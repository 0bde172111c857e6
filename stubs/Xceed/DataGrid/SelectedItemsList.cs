// Part of the stand-in for the Xceed DataGrid (not the real library, which is not served here): the
// IList<object> that DataGridContext.SelectedItems hands out, over the WPF DataGrid's own SelectedItems.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Xceed.Wpf.DataGrid
{
    internal class SelectedItemsList : IList<object>
    {
        private readonly DataGridControl grid;

        internal SelectedItemsList(DataGridControl grid)
        {
            this.grid = grid;
        }

        private IList Items
        {
            get { return grid.SelectedItems; }
        }

        public int Count
        {
            get { return Items.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public object this[int index]
        {
            get { return Items[index]; }
            set { Items[index] = value; }
        }

        // An item already selected stays selected once.
        public void Add(object item)
        {
            if (!Items.Contains(item))
            {
                Items.Add(item);
            }
        }

        public bool Remove(object item)
        {
            if (!Items.Contains(item))
            {
                return false;
            }
            Items.Remove(item);
            return true;
        }

        public bool Contains(object item)
        {
            return Items.Contains(item);
        }

        public int IndexOf(object item)
        {
            return Items.IndexOf(item);
        }

        public void Insert(int index, object item)
        {
            if (!Items.Contains(item))
            {
                Items.Insert(index, item);
            }
        }

        public void RemoveAt(int index)
        {
            Items.RemoveAt(index);
        }

        public void Clear()
        {
            Items.Clear();
        }

        public void CopyTo(object[] array, int arrayIndex)
        {
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }
            Items.CopyTo(array, arrayIndex);
        }

        public IEnumerator<object> GetEnumerator()
        {
            // A copy, so that selecting while enumerating does not break the loop.
            object[] copy = new object[Items.Count];
            Items.CopyTo(copy, 0);
            return ((IEnumerable<object>)copy).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
