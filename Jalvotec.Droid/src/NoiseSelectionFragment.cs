using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Jalvotec.Core;
using Dialog = Android.App.Dialog;
using DialogFragment = Android.Support.V4.App.DialogFragment;
using FragmentManager = Android.Support.V4.App.FragmentManager;

namespace Jalvotec.Droid
{
	/// <summary>
	/// Picks a room's noise level. The choices come in the order ChatFragment reads them: All,
	/// Default, Reduced, Off; the room's own level is checked, Default when it inherits one.
	/// </summary>
	public class NoiseSelectionFragment : DialogFragment
	{
		const string ForumIdKey = "forumId";
		static readonly NoiseLevel[] Levels = { NoiseLevel.Follow, NoiseLevel.Auto, NoiseLevel.Watch, NoiseLevel.Ignore };

		/// <summary>
		/// Only the forum id travels in the arguments, so the dialog survives being recreated.
		/// </summary>
		public static void Show(FragmentManager fm, Forum forum, string tag)
		{
			var fragment = new NoiseSelectionFragment();
			fragment.Arguments = new Bundle().AddString(ForumIdKey, forum.Id);
			fragment.Show(fm, tag);
		}

		public override Dialog OnCreateDialog(Bundle savedInstanceState)
		{
			var forum = JalvotecApp.Instance.Session.RosterItemManager.GetItemById(Arguments.GetString(ForumIdKey)) as Forum;
			var info = forum?.NoiseLevelInfo;
			var current = info == null || info.IsInherited ? NoiseLevel.Auto : info.Value;
			var labels = Levels.Select(l => l + ": " + l.GetDescription()).ToArray();
			return new AlertDialog.Builder(Activity)
				.SetTitle(Resource.String.noise_level_title)
				.SetSingleChoiceItems(labels, Array.IndexOf(Levels, current), HandleItemSelect)
				.Create();
		}

		void HandleItemSelect(object sender, DialogClickEventArgs e)
		{
			((IDialogInterface)sender).Dismiss();
			this.GetListener<ISingleChoiceListener>().ItemSelected(e.Which, Tag);
		}
	}
}
