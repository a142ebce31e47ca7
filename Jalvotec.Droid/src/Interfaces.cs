/*
 * Two small contracts: a listener for a chosen index and tag, and a list adapter whose item view
 * type can be set.
 */
using Android.Views;
using Android.Widget;
using Jalvotec.Core;

namespace Jalvotec.Droid
{
    public interface ISingleChoiceListener
    {
        void ItemSelected (int index, string tag);
    }

    public interface IHomogenousListAdapter : IListAdapter
    {
        int ItemViewType { get; set; }
    }
}
