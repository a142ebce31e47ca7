/*
 * Callback contracts for choosing a roster item, finishing or cancelling a tagged text edit (where
 * finishing returns a bool), and a plain cancel notification.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Support.V4.App;
using Android.Views;
using Jalvotec.Core;
using Android.OS;
using Java.Interop;
using Android.Widget;
using Android.Graphics;
using Android.Runtime;
using Android.Util;
using Android.Webkit;
using HorizontalListView = dnikitin.HVListView.HorizontalListView;

namespace Jalvotec.Droid
{
    public interface IRosterListener
    {
        void RosterItemSelected(RosterItem it);
    }

	public interface IEditTextFragmentListener
	{
		bool DoneEditing (string text, string tag);
		void CanceledEditing (string tag);
	}

	public interface ICancelListener
	{
		void OnCancel ();
	}
}
