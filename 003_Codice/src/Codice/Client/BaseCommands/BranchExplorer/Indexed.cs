/*
 * Wraps either a dictionary or a sorted list keyed by guid behind one lookup method, so callers
 * need not know which collection was used.
 */
using System;
using System.Collections.Generic;

namespace Codice.Client.BaseCommands.BranchExplorer
{
    public class Indexed<T> where T : BrExObject
    {
        public static Indexed<T> FromDictionary(Dictionary<Guid, T> indexed)
        {
            Indexed<T> result = new Indexed<T>();

            result.mDictionary = indexed;

            return result;
        }

        public static Indexed<T> FromSortedList(SortedList<Guid, T> indexed)
        {
            Indexed<T> result = new Indexed<T>();

            result.mSortedList = indexed;

            return result;
        }

        /// <summary>
        /// Uses the dictionary if it was set and otherwise the sorted list. A missing guid yields
        /// default(T), which is null here because T is a class type.
        /// </summary>
        internal T Get(Guid g)
        {
            T resultForSortedList;
            if (mDictionary != null)
            {
                if (!mDictionary.TryGetValue(g, out resultForSortedList))
                    return default(T);

                return resultForSortedList;
            }

            if (!mSortedList.TryGetValue(g, out resultForSortedList))
                return default(T);

            return resultForSortedList;
        }

        Dictionary<Guid, T> mDictionary;
        SortedList<Guid, T> mSortedList;
    }
}
