/*
 * Shared OnMeasure helper that caps a view's height. A positive MaxHeight in dp is converted to
 * pixels and replaces the height spec with an AT_MOST spec before the base measure runs; zero or
 * less leaves the spec as given.
 */
using System;
using Android.Content.Res;
using Android.Util;
using Android.Views;

namespace Jalvotec.Droid
{
    public static class MaxHeightTemplate
    {
        public static void OnMeasure(
            View view,
            int MaxHeight,
            int widthMeasureSpec,
            int heightMeasureSpec,
            Action<int, int> baseOnMeasure)
        {
            if (MaxHeight > 0)
            {
                // For example, 200 dp at a density of 2.0 becomes 400 px.
                var px = (int)TypedValue.ApplyDimension(ComplexUnitType.Dip, MaxHeight, view.Context.Resources.DisplayMetrics);
                heightMeasureSpec = View.MeasureSpec.MakeMeasureSpec(
                    px,
                    MeasureSpecMode.AtMost
                );
            }
            baseOnMeasure(widthMeasureSpec, heightMeasureSpec);
        }
    }
}
