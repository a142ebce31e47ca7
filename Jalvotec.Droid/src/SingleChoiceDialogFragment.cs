/*
 * Shows a dialog that lists strings, and a tap on an item closes it and reports the item's index
 * and the fragment's tag to an ISingleChoiceListener. Show puts the items in Arguments under
 * "items", and OnCreate reads them back. The file also holds fluent Bundle helpers used to build
 * such arguments.
 */
using System;
using System.Collections.Generic;
using Android.Support.V4.App;
using Android.Support.V4;
using DialogFragment = Android.Support.V4.App.DialogFragment;
using FragmentManager = Android.Support.V4.App.FragmentManager;
using Android.App;
using Android.OS;
using Android.Content;

namespace Jalvotec.Droid
{
	public class SingleChoiceDialogFragment :
	DialogFragment
	{
		string[] _items;

		public SingleChoiceDialogFragment()
		{
		}

		public static void Show(FragmentManager fm, string[] items, string tag)
		{
			var fragment = new SingleChoiceDialogFragment();
			fragment.Arguments = new Bundle().AddStringArray("items", items);
			fragment.Show(fm, tag);
		}

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			_items = Arguments.GetStringArray("items");
		}

		public override Dialog OnCreateDialog(Bundle savedInstanceState)
		{
			var builder = new AlertDialog.Builder(Activity);

		    builder.SetTitle("Select Action");
		
		    // The button is labelled Cancel and only closes the dialog, so the listener gets no
		    // call.
		    builder.SetPositiveButton("Cancel", HandleCancel);
		
		    builder.SetItems(_items, HandleItemSelect);




			return builder.Create();
		}

		void HandleItemSelect (object sender, DialogClickEventArgs e)
		{
			((IDialogInterface)sender).Dismiss();
			var which = e.Which;
			var listener = this.GetListener<ISingleChoiceListener>();

			// Passing Tag lets a single listener tell apart several dialogs shown under different
			// tags.
			listener.ItemSelected(which, Tag);
		}

		void HandleCancel (object sender, DialogClickEventArgs e)
		{
			((IDialogInterface)sender).Dismiss();
		}
	}

	/// <summary>
	/// Each helper stores a value and returns the same bundle, so calls can be chained as in Show.
	/// </summary>
	public static class BundleExtensions
	{
		public static Bundle AddStringList(this Bundle b, string key, IList<string> value)
		{
			b.PutStringArrayList(key, value);
			return b;
		}

		public static Bundle AddStringArray(this Bundle b, string key, string[] value)
		{
			b.PutStringArray(key, value);
			return b;
		}

		public static Bundle AddInt(this Bundle b, string key, int value)
		{
			b.PutInt(key, value);
			return b;
		}

		public static Bundle AddBoolean(this Bundle b, string key, bool value)
		{
			b.PutBoolean(key, value);
			return b;
		}

		public static Bundle AddString(this Bundle b, string key, string value)
		{
			b.PutString(key, value);
			return b;
		}
	}
}
