/*
 * Lists the session's teams with a checkbox on each row, where checked means the team is expanded.
 * OnCreate wires up the list and adapter. OnResume subscribes to the roster's teams on the UI
 * thread, and each update refreshes the empty-state view, the adapter rows and the checked states.
 * Tapping a row toggles that team's collapsed flag in the roster, and the change comes back
 * through the subscription. Each row's holder shows the team name and an unread-count badge tinted
 * by the team's color.
 */
using System.Collections.Generic;

using Android.App;
using Android.Content.PM;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Content;
using Jalvotec.Core;
using Android.Support.V4.App;
using Java.Interop;
using System.Linq;

namespace Jalvotec.Droid
{
    [Activity(Label="Teams", Theme = "@style/JalvotecPreferenceScreen", LaunchMode = LaunchMode.SingleInstance, Icon = "@drawable/ic_launcher", WindowSoftInputMode = SoftInput.AdjustResize)]
	public class TeamsRosterActivity : BaseActivity
	{
	    TeamsRoster _roster;
        ListView _listView;
        StaticListAdapter<Team> _adapter;

		protected override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);
		    
		    _roster = JalvotecApp.Instance.Session.TeamsRoster;

	        SetContentView(Resource.Layout.TeamsRosterActivity);

	        // Show the Up button in the action bar.
	        ActionBar.SetDisplayHomeAsUpEnabled(true);
		    
		    _listView = FindViewById<ListView> (Resource.Id.research_activity_listview);
            _listView.Adapter = _adapter = StaticListAdapter.Create<Team>(Resource.Layout.OrgRowView,v => new OrgRowViewHolder(v));
		    _listView.ItemClick += HandleItemClick;
        }

	    void HandleItemClick (object sender, AdapterView.ItemClickEventArgs e)
	    {
	        // e.Position is used directly as an adapter index, so the list must have no header
	        // rows ahead of the teams.
	        var team = _adapter [e.Position];
	        _roster.ToggleTeamCollapsed (team);
	    }

	    protected override void OnResume ()
	    {
	        base.OnResume ();
            // The subscription is made on every resume and handed to KeepUntilPause, so updates
            // are tied to the resumed period.
            KeepUntilPause(_roster.Teams.SubscribeOnUIThread(UpdateItems));
	    }

        private void UpdateItems (IReadOnlyList<Team> items)
        {
            // The zeroTeams view is visible only when the new list is empty.
            this.FindViewById(Resource.Id.zeroTeams).SetVisibleOrGone (items.Count == 0);
            _adapter.UpdateItems (items);
            // Checked states must be applied after the adapter holds the new list so the indices
            // match. For example, with 3 teams where the second is collapsed, rows 0 and 2 end up
            // checked.
            UpdateChecks();
        }

	    private void UpdateChecks ()
	    {
	        for (int i = 0; i < _adapter.Count; i++)
	        {
	            var item = _adapter [i];
	            _listView.SetItemChecked(i, !item.IsCollapsed);
	        }
	    }

	    class OrgRowViewHolder : BaseViewHolder<Team>
        {
            private readonly TextView _nameView;
            private readonly TextView _countView;
            private readonly View _view;
            private Team _data;
            private CheckBox _checkBox;

            public OrgRowViewHolder(View v)
            {
                _view = v;
                _nameView = v.FindViewById<TextView>(Resource.Id.textOrgName);
                _countView = v.FindViewById<TextView>(Resource.Id.textUnreadCount);
                // The first CheckBox found among the row's descendant views is used.
                _checkBox = v.AllChildViews().OfType<CheckBox>().First();
                // The row is redrawn when its check state changes, because badge visibility
                // depends on whether the row is checked.
                _checkBox.CheckedChange += HandleCheckedChange;

                _nameView.Selected = true;
            }
            
            void HandleCheckedChange (object sender, CheckBox.CheckedChangeEventArgs e)
            {
                Update();
            }

            public override void UpdateForData(Team data)
            {
                _data = data;
                Update();
            }

            void Update()
            {
                _nameView.Text = _data.Name;
                // The badge shows only when the unread count is above 0, the color is not White,
                // and the row is unchecked. For example, 5 unread with a non-White color on an
                // expanded (checked) row stays hidden.
                _countView.SetVisibleOrGone(_data.UnreadCount > 0 && _data.UnreadCountColor != NotificationColor.White && !((ICheckable)_view).Checked);
                // The badge background is tinted with the color resource that UnreadCountColor
                // maps to.
                _countView.Background.SetFilter(_countView.Resources.GetColor(_data.UnreadCountColor.ToAndroidColorId ()));
                _countView.Text = _data.UnreadCount.ToString();
            }
        }
	}
}
