/*
 * Enumerates a SparseBooleanArray lazily as index-value pairs in the array's ascending key order.
 * TrueItems keeps only the keys whose value is true; for example, {2:true, 5:false, 7:true} yields
 * 2 and 7. Size is read once, when enumeration begins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Util;

namespace Jalvotec.Droid
{
    public static class SparseBooleanArrayExtensions
    {
        public struct SparseBooleanArrayItem
        {
            public readonly int Index;
            public readonly bool Value;

            public SparseBooleanArrayItem(int index, bool value)
            {
                Index = index;
                Value = value;
            }
        }

        public static IEnumerable<SparseBooleanArrayItem> AllItems(this SparseBooleanArray a)
        {
            for (int i = 0, size = a.Size(); i < size; ++i)
            {
                yield return new SparseBooleanArrayItem(a.KeyAt(i), a.ValueAt(i));
            }
        }

        public static IEnumerable<int> TrueItems(this SparseBooleanArray a)
        {
            return AllItems(a)
                .Where(x => x.Value)
                .Select(x => x.Index);
        }
    }
}
