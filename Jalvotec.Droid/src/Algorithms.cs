/*
 * Finds the largest value in a range for which a condition holds, where the condition is true up
 * to some point and false after it. ExpSearch doubles an upper bound until the condition fails or
 * the range ends, then hands the last passing bound and the first untested or failing one to
 * BinarySearch.
 */
using System;
using Android.Content;
using Android.Util;
using System.Linq;

namespace Jalvotec.Droid
{
    public static class Algorithms
    {
        public static int ExpSearch(int lowerBound, int last, Func<int,bool> cond)
        {
            // An empty or inverted range returns last without calling cond.
            if (lowerBound >= last) return last;
        
            // The Max keeps the bound moving when lowerBound is 0, since 0 * 2 would stay 0.
            int upperBound = Math.Max(lowerBound + 1, lowerBound * 2);
            while (upperBound <= last && cond(upperBound))
            {
                lowerBound = upperBound;
                upperBound *= 2;
            }

            // The answer lies between the last bound that passed and the first that failed, capped
            // at last.
            return BinarySearch(
                lowerBound,
                Math.Min(last, upperBound),
                cond);
        }

        /// <summary>
        /// Returns the largest value in [first, last] whose cond is true, taking first as the
        /// answer without testing it. With first 0, last 7 and cond true up to 5: mid 3 passes, mid
        /// 5 passes, mid 6 fails so last becomes 5, and 5 is returned.
        /// </summary>
        public static int BinarySearch(int first, int last, Func<int,bool> cond)
        {
            if (last < first) return first;
        
            int mid = (last + first) / 2;

            while (last > first)
            {
                if (cond(mid))
                {
                    if (mid == last)
                    {
                        first = mid;
                        break;
                    }

                    first = mid;
                    // Rounding up keeps mid above first, so each passing mid shrinks the range.
                    mid = (last + first + 1) / 2;
                }
                else
                {
                    last = mid - 1;
                    mid = (last + first) / 2;
                }
            }

            return first;
        }
    }
}
