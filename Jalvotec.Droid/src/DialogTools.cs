/*
 * Builds the app's dialogs. Every one goes through ShowDialogWithView, which sets the title and
 * theme, shows the window and wires FocusableSpace views to cancel it. The list helpers put a
 * height-limited CollapsingListView, plus a confirm button for multi-select, into the shared outer
 * frame's content area. They report the choice through a callback and then dismiss the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Runtime;

namespace Jalvotec.Droid
{
	public static class DialogTools
	{	
		public static Dialog ShowMultiSelectDialog(Context c, IList<string> items, string title, IList<bool> selectedIndexes, Action<IList<bool>> selectionChanged)
		{
			var inflater = LayoutInflater.From (c);
			var frame = inflater.Inflate (Resource.Layout.dialog_outer_frame, null);
			var contentFrame = frame.FindViewById<ViewGroup> (Resource.Id.frame);
			// Inflated against contentFrame to get its layout parameters but not attached, so the
			// AddView below attaches it.
			var listView = (CollapsingListView)inflater.Inflate (Resource.Layout.multi_select_list, contentFrame, false);
			listView.MaxHeight = 216;
			listView.Adapter = new SimpleListAdapter (c, Resource.Layout.simple_list_item, Resource.Id.name, items);
			// selectedIndexes needs at least items.Count entries, or its indexer throws.
			for (int i = 0; i < items.Count; i++)
				listView.SetItemChecked (i, selectedIndexes [i]);
			var confirmButton = (TextView)inflater.Inflate (Resource.Layout.confirm_button, contentFrame, false);
			confirmButton.Text = "Confirm";
			contentFrame.AddView (listView);
			contentFrame.AddView (confirmButton);
			var dialog = ShowDialogWithView (c, frame, title);
			// Added once the dialog exists, since it dismisses it. Checked positions are read when
			// the button is clicked.
			confirmButton.Click += (sender, e) => HandleConfirmClick (listView.CheckedItemPositions, items, selectionChanged, dialog);
			return dialog;
		}

		public static Dialog ShowSingleSelectDialog<T>(Context c, IReadOnlyList<T> items, string title, int selectedIndex, Action<int> selectionChanged, Func<IReadOnlyList<T>, IListAdapter> adapterFactory, Action<ListView> additionalActions = null)
		{
			var inflater = LayoutInflater.From (c);
			var frame = inflater.Inflate (Resource.Layout.dialog_outer_frame, null);
			var contentFrame = frame.FindViewById<ViewGroup> (Resource.Id.frame);
			var listView = (CollapsingListView)inflater.Inflate (Resource.Layout.single_select_list, contentFrame, false);
			listView.MaxHeight = 216;
			listView.Adapter = adapterFactory (items);
			listView.SetItemChecked (selectedIndex, true);
			contentFrame.AddView (listView);
			var dialog = ShowDialogWithView (c, frame, title);
			// A tap reports its position and closes the dialog straight away, with no confirm
			// step.
			listView.ItemClick += (sender, e) => {
				selectionChanged (e.Position);
				dialog.Dismiss ();
			};
			// Runs after the dialog is shown. NoisePreference uses it to remove the dividers.
			if (additionalActions != null)
				additionalActions (listView);
			return dialog;
		}

		public static Dialog ShowDialogWithView(Context c, View frame, string title)
		{
			var titleView = frame.FindViewById<TextView> (Resource.Id.title);
			titleView.Text = title;
			var dialog = new Dialog (new ContextThemeWrapper (c, Resource.Style.DialogTheme));
			dialog.RequestWindowFeature ((int)WindowFeatures.NoTitle);
			dialog.Window.SetBackgroundDrawableResource (Android.Resource.Color.Transparent);
			frame.SetAllTypefacesFromTags ();
			dialog.SetContentView (frame);
			dialog.Window.SetLayout (ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
			dialog.Show ();
			// Each FocusableSpace cancels rather than dismisses, so cancel listeners such as a
			// DialogFragment's OnCancel run.
			var spaces = frame.AllChildViews ().OfType<FocusableSpace> ();
			foreach (var space in spaces)
			{
				space.Click += (sender, e) => dialog.Cancel ();
			}
			return dialog;
		}

		static void HandleConfirmClick(SparseBooleanArray boolArray, IList<string> items, Action<IList<bool>> selectionChanged, Dialog dialog)
		{
			// SparseBooleanArray.Get gives false for positions never checked, so there are always
			// items.Count entries. With 3 items and only position 1 checked, the result is [false,
			// true, false].
			var selectedStates = Enumerable.Range(0, items.Count).Select(i => boolArray.Get(i)).ToArray();
			selectionChanged(selectedStates);
			dialog.Dismiss();
		}
	}

	public class SimpleListAdapter : ArrayAdapter<string>
	{
		public SimpleListAdapter(Context context, int resource, int textViewResourceId, IList<string> items) : base(context, resource, textViewResourceId, items)
		{            
		}

		public override View GetView(int position, View convertView, ViewGroup parent)
		{
			var view = base.GetView(position, convertView, parent);
			view.SetAllTypefacesFromTags();
			return view;
		}
	}
}
