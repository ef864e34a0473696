using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace MitaLia
{
    public static class Extensions
    {
        private class Comparer<T> : IComparer<T>
        {
            private readonly Comparison<T> comparison;

            public Comparer(Comparison<T> comparison)
            {
                this.comparison = comparison;
            }

            public int Compare(T x, T y)
            {
                return this.comparison(x, y);
            }
        }

        /// <summary>
        /// Reorders the collection in place with Move, so observers see moves rather than a reset.
        /// Each item is looked for among the places not yet sorted, so duplicates keep their count.
        /// </summary>
        public static void Sort<T>(this ObservableCollection<T> collection, Comparison<T> comparison)
        {
            var comparer = new Comparer<T>(comparison);
            var sortedList = collection.OrderBy(x => x, comparer).ToList();

            for (int i = 0; i < sortedList.Count(); i++)
            {
                collection.Move(i + collection.Skip(i).ToList().IndexOf(sortedList[i]), i);
            }
        }
        /// <summary>
        /// Returns true when the item equals any of the arguments, using default equality.
        /// </summary>
        public static bool In<T>(this T item, params T[] list)
        {
            return list.Contains<T>(item);
        }
    }

}
