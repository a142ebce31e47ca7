using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content.PM;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Jalvotec.Core;

namespace Jalvotec.Droid
{
	/// <summary>
	/// Invites people to a team by email, optionally into some of its rooms. SingleTop reuses the
	/// activity when it is already on top. AdjustPan keeps the layout size when the keyboard opens.
	/// </summary>
	[Activity(Label = "Add people", 
		LaunchMode = LaunchMode.SingleTop,
		Theme="@style/JalvotecPreferenceScreen",
		Icon="@drawable/ic_launcher",
		WindowSoftInputMode = SoftInput.AdjustPan)
	]
	public class AddNewPeopleActivity : OrgModifyingActivity
	{
		IList<Forum> _rooms = new List<Forum>();
		IList<bool> _picked = new List<bool>();

		public AddNewPeopleActivity()
		{
		}

		protected override int LayoutId => Resource.Layout.AddNewPeopleActivity;

		protected override IObservable<IReadOnlyList<Team>> Teams => Session.DialogsRoster.InvitableTeams;

		protected override void OnCreate(Android.OS.Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			FindViewById<Button>(Resource.Id.peopleRooms).Click += (sender, e) => PickRooms();
		}

		/// <summary>
		/// The invited people may be added to some of the selected team's rooms.
		/// </summary>
		void PickRooms()
		{
			var team = SelectedTeam;
			if (team == null)
				return;
			IReadOnlyList<Forum> rooms = null;
			Session.ForumsRoster.Items.Subscribe(items => rooms = items).Dispose();
			_rooms = rooms.Where(f => f.TeamId == team.Id).ToList();
			_picked = _rooms.Select(_ => false).ToList();
			PickSome(_rooms.Select(f => f.Name).ToList(), _picked, GetString(Resource.String.people_rooms), picked => _picked = picked);
		}

		/// <summary>
		/// Emails are separated by commas, semicolons or spaces; each must be valid.
		/// </summary>
		protected override Func<Task<bool>> Prepare(Team team)
		{
			var emails = FindViewById<EditText>(Resource.Id.peopleEmails).Text
				.Split(new[] { ',', ';', ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
			if (emails.Count == 0 || emails.Any(e => !Utils.IsValidEmail(e)))
				throw new UserInputException(GetString(Resource.String.people_invalid_email));
			var rooms = _rooms.Where((f, i) => _picked[i] && f.TeamId == team.Id).Select(f => f.Id).ToList();
			return () => Session.DialogsRoster.InvitePeople(team, emails, rooms);
		}
	}
}
