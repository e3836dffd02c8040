/*
 * Compares keys but never reports two as equal, so a SortedList/SortedDictionary can hold several
 * entries with the same key (e.g. files with the same time stamp). Such a list cannot find or remove
 * an entry by its key; use it by position.
 */
using System;
using System.Collections.Generic;

namespace SyvoMex.Common.Infrastructure
{
    public class DuplicateKeyComparer<TKey> : IComparer<TKey> where TKey : IComparable
    {
        public int Compare(TKey x, TKey y)
        {
            var result = x.CompareTo(y);

            return result == 0 ? 1 : result;
        }
    }
}
