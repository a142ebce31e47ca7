// Plain stand-in for dnikitin's HorizontalListView binding (dnikitin.HVListView). The app only
// names the type in a using alias, so it is an empty view group.
using Android.Content;
using Android.Util;

namespace dnikitin.HVListView
{
	public class HorizontalListView : Android.Views.ViewGroup
	{
		public HorizontalListView (Context context) : base (context) { }
		public HorizontalListView (Context context, IAttributeSet attrs) : base (context, attrs) { }
	}
}
