/*
 * Collects a room name and some of the selected team's people, then returns a deferred call that
 * creates the forum. PickMembers snapshots the roster, keeps people of the current team and resets
 * every choice; the picker's callback replaces the choices. Prepare re-filters by the team it
 * receives, so picks are used only when PickMembers ran first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Views;
using Android.Widget;
using Jalvotec.Core;
using Dialog = Jalvotec.Core.Dialog;

namespace Jalvotec.Droid
{
	/// <summary>
	/// Creates a room in a team: its name and, optionally, some of the team's people as members.
	/// </summary>
	[Activity(Label = "Add a room", 
		LaunchMode = Android.Content.PM.LaunchMode.SingleTop,
		Theme = "@style/JalvotecPreferenceScreen",
		Icon="@drawable/ic_launcher",
		WindowSoftInputMode = SoftInput.AdjustPan)]
	public class AddNewRoomActivity : OrgModifyingActivity
	{
		IList<Dialog> _people = new List<Dialog>();
		IList<bool> _picked = new List<bool>();

		public AddNewRoomActivity()
		{
		}		

		protected override int LayoutId => Resource.Layout.AddNewRoomActivity;

		protected override IObservable<IReadOnlyList<Team>> Teams => Session.ForumsRoster.TeamsAllowingNewForums;

		protected override void OnCreate(Android.OS.Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			FindViewById<Button>(Resource.Id.roomMembers).Click += (sender, e) => PickMembers();
		}

		/// <summary>
		/// Members are chosen among the people of the selected team.
		/// </summary>
		void PickMembers()
		{
			var team = SelectedTeam;
			if (team == null)
				return;
			IReadOnlyList<Dialog> people = null;
			// Subscribing and disposing at once keeps whatever the roster delivers during
			// Subscribe as a snapshot.
			Session.DialogsRoster.Items.Subscribe(items => people = items).Dispose();
			_people = people.Where(d => d.Memberships.Any(m => m.TeamId == team.Id)).ToList();
			// Choices are index-aligned with _people, all starting unpicked.
			_picked = _people.Select(_ => false).ToList();
			PickSome(_people.Select(d => d.Name).ToList(), _picked, GetString(Resource.String.room_members), picked => _picked = picked);
		}

		protected override Func<Task<bool>> Prepare(Team team)
		{
			var name = FindViewById<EditText>(Resource.Id.roomName).Text.Trim();
			if (name.Length == 0)
				throw new UserInputException(GetString(Resource.String.room_name_missing));
			// Example: people picked under team A, then team B selected, keeps only those also in
			// B.
			var members = _people.Where((d, i) => _picked[i] && d.Memberships.Any(m => m.TeamId == team.Id)).Select(d => d.Id).ToList();
			// A name of only spaces trims to empty and throws above, before any creation runs.
			return () => Session.ForumsRoster.CreateForum(team, name, members);
		}
	}
}
