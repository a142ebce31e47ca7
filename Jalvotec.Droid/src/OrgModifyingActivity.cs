using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Android.Widget;
using Jalvotec.Core;

namespace Jalvotec.Droid
{
	/// <summary>
	/// A change to one of the account's teams: the team picker, the check of the user's input, a
	/// progress dialog while the server works, and a toast for a mistake or a failure.
	/// </summary>
	public abstract class OrgModifyingActivity : BaseActivity
	{
		Spinner _teamView;
		TeamsAdapter _teams;

		protected OrgModifyingActivity() : base()
		{
		}

		protected static Session Session => JalvotecApp.Instance.Session;

		protected abstract int LayoutId { get; }

		protected abstract IObservable<IReadOnlyList<Team>> Teams { get; }

		/// <summary>
		/// Checks the input, throwing UserInputException for a mistake, and returns the change to
		/// make; the change reports true when it failed.
		/// </summary>
		protected abstract Func<Task<bool>> Prepare(Team team);

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			SetContentView(LayoutId);
			ActionBar.SetDisplayHomeAsUpEnabled(true);
			_teams = new TeamsAdapter(this);
			_teamView = FindViewById<Spinner>(Resource.Id.orgTeam);
			_teamView.Adapter = _teams;
			FindViewById<Button>(Resource.Id.orgDone).Click += (sender, e) => Apply();
			KeepUntilDestroy(Teams.SubscribeOnUIThread(teams => _teams.Items = teams));
		}

		protected Team SelectedTeam => _teams.ItemAt(_teamView.SelectedItemPosition);

		async void Apply()
		{
			Func<Task<bool>> change;
			try
			{
				change = Prepare(SelectedTeam ?? throw new UserInputException(GetString(Resource.String.org_no_team)));
			}
			catch (UserInputException e)
			{
				JalvotecApp.ShowToast(e);
				return;
			}
			ShowProgressDialog();
			var failed = await change();
			RunOnUiThread(() =>
			{
				HideProgressDialog();
				if (failed)
					JalvotecApp.ShowToast(Resource.String.org_change_failed);
				else
					Finish();
			});
		}

		/// <summary>
		/// Lets the user tick some of the names; the ticks come back in the same order.
		/// </summary>
		protected void PickSome(IList<string> names, IList<bool> picked, string title, Action<IList<bool>> done)
		{
			DialogTools.ShowMultiSelectDialog(this, names, title, picked, done);
		}

		class TeamsAdapter : StaticSpinnerAdapter<Team>
		{
			public TeamsAdapter(Context c) : base(c)
			{
			}

			public override string GetDisplayName(Team item)
			{
				return item.Name;
			}
		}
	}
}
