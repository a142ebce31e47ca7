/*
 * Shows a dialog with a title, a text and an OK icon button that dismisses it. The static Show
 * puts title and text into the Arguments bundle, OnCreate reads them back, and OnCreateDialog
 * builds the view from them. Because nothing is passed through the constructor, a fragment the
 * framework recreates through the empty constructor gets the same values back from its arguments.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.App;
using Android.Views;
using Android.Widget;
using Fragment = Android.Support.V4.App.Fragment;
using DialogFragment = Android.Support.V4.App.DialogFragment;
using FragmentManager = Android.Support.V4.App.FragmentManager;

namespace Jalvotec.Droid
{
	public class AnnouncementDialogFragment : DialogFragment
	{
		string _title;
		string _text;

		public AnnouncementDialogFragment(){ }

		public static void Show(FragmentManager fm, string title, string text)
		{
			var d = new AnnouncementDialogFragment {
				Arguments = new Bundle()
				.AddString("0", title)
				.AddString("1", text),
			};

			// Each call gets a new GUID tag, so no two dialogs shown this way share a tag.
			var tag = Guid.NewGuid().ToString();
			d.Show(fm, tag);
		}

		public override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);

			_title = Arguments.GetString ("0");
			_text = Arguments.GetString("1");
		}

		public override Dialog OnCreateDialog (Bundle savedInstanceState)
		{
			var inflater = LayoutInflater.From (Activity);
			var view = inflater.Inflate (Resource.Layout.AnnouncementDialog, null);
			var containerView = view.FindViewById<ViewGroup>(Resource.Id.AnnouncementDialogContainer);
			// The icon view is attached inside the container, and its ClickIconButton is used
			// below as the OK button.
			inflater.Inflate (Resource.Layout.IconView, containerView, true);

			var tv = view.FindViewById<TextView> (Resource.Id.AnnouncementDialogText);
			tv.Text = _text;

			var okButtonView = view.FindViewById(Resource.Id.ClickIconButton);
			okButtonView.Click += ((sender, e) => Dismiss());
			
			return DialogTools.ShowDialogWithView (Activity, view, _title);
		}
	}
}
