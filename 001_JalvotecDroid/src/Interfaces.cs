using Android.Views;
using Android.Widget;
using Jalvotec.Core;

namespace Jalvotec.Droid
{
    public interface ISingleChoiceListener
    {
        void ItemSelected (int index, string tag);
    }

    /// <summary>
    /// View holders are Java objects and are disposable, so they can be kept as a view tag and
    /// released with the view.
    /// </summary>
    public interface IViewHolder<TItem> : Android.Runtime.IJavaObject, System.IDisposable
    {
        void UpdateForData(TItem data);
    }

    /// <summary>
    /// Adapter that uses a single view type for every row.
    /// </summary>
    public interface IHomogenousListAdapter : IListAdapter
    {
        int ItemViewType { get; set; }
    }
}
