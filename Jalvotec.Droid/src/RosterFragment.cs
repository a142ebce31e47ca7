/*
 * Binds a roster's sorted, filtered items to a single-choice list and rebuilds the rows through
 * the subclass's PreRenderItem and view holder on each update. While resumed, it combines the
 * roster with the session's opened chats so it can check the open chat's row. Taps go to the
 * activity's IRosterListener, and the action bar search view writes the roster's Filter.
 * DialogsFragment binds the dialogs roster and adds an add-people menu item.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using Android.OS;
using Android.Views;
using Android.Widget;
using Jalvotec.Core;

namespace Jalvotec.Droid
{
	/// <summary>
	/// A list of a roster's items. A tap reports the item to the IRosterListener, the open chat's
	/// row is checked, and a search view in the action bar filters the roster.
	/// </summary>
	public abstract class RosterFragment<T> : StaticViewFragment where T : RosterItem
	{
		ListView _listView;
		StaticListAdapter<RosterItemUICache<T>> _adapter;

		protected abstract Roster<T> Roster { get; }

		protected abstract IViewHolder<RosterItemUICache<T>> CreateViewHolder(View v);

		protected abstract RosterItemUICache<T> PreRenderItem(T item);

		protected Session Session => JalvotecApp.Instance.Session;

		protected override int LayoutId => Resource.Layout.RosterFragment;

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			// Needed for the search item; the host activity turns this menu on and off with the
			// page.
			HasOptionsMenu = true;
		}

		public override void OnViewCreated(View view, Bundle savedInstanceState)
		{
			base.OnViewCreated(view, savedInstanceState);
			_adapter = StaticListAdapter.Create<RosterItemUICache<T>>(Resource.Layout.RosterItem, CreateViewHolder);
			_listView = view.FindViewById<ListView>(Resource.Id.rosterList);
			_listView.ChoiceMode = ChoiceMode.Single;
			_listView.Adapter = _adapter;
			_listView.ItemClick += (sender, e) => this.GetListener<IRosterListener>().RosterItemSelected(_adapter[e.Position].Data);
		}

		public override void OnResume()
		{
			base.OnResume();
			KeepUntilPause(Roster.Items
				.CombineLatest(Session.OpenedChats.StartWith(ReadOnlyCollections<Chat>.Empty), (items, chats) => new { items, chats })
				.SubscribeOnUIThread(x => UpdateItems(x.items, x.chats)));
		}

		void UpdateItems(IReadOnlyList<T> items, IReadOnlyList<Chat> openedChats)
		{
			// Nothing is drawn until OnViewCreated has built the adapter.
			if (_adapter == null)
				return;
			_adapter.UpdateItems(items.Select(PreRenderItem).ToReadOnlyList());
			// Rows follow items one to one, so the index of the first item that has an opened chat
			// is its row. With items [a, b, c] and c open, row 2 is checked.
			var openIndex = items.FindIndex(i => openedChats.Any(c => c.Id == i.Id));
			_listView.ClearChoices();
			if (openIndex >= 0)
				_listView.SetItemChecked(openIndex, true);
		}

		public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
		{
			inflater.Inflate(Resource.Menu.roster, menu);
			var searchItem = menu.FindItem(Resource.Id.rosterSearch);
			var searchView = (SearchView)searchItem.ActionView;
			SearchViewPimp.SetSearchViewLook(searchView, GetString(Resource.String.roster_filter_hint));
			// The search text starts from the roster's current filter. Each change sets Filter,
			// which narrows Items by a case-insensitive match on names.
			searchView.SetQuery(Roster.Filter, false);
			searchView.QueryTextChange += (sender, e) => Roster.Filter = e.NewText;
			searchItem.SetOnActionExpandListener(this);
			_itemsToHideWhenExpanded = Enumerable.Range(0, menu.Size()).Select(menu.GetItem).Where(i => i != searchItem).ToList();
			base.OnCreateOptionsMenu(menu, inflater);
		}
	}

	/// <summary>
	/// The people list: the account's dialogs.
	/// </summary>
	public class DialogsFragment : RosterFragment<Dialog>
	{
		protected override Roster<Dialog> Roster => Session.DialogsRoster;

		protected override IViewHolder<RosterItemUICache<Dialog>> CreateViewHolder(View v)
		{
			return new DialogViewHolder(v);
		}

		protected override RosterItemUICache<Dialog> PreRenderItem(Dialog item)
		{
			return new RosterItemUICache<Dialog>(item);
		}

		public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
		{
			inflater.Inflate(Resource.Menu.people, menu);
			base.OnCreateOptionsMenu(menu, inflater);
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			// Only the add-people item is handled here; every other item goes to the base.
			if (item.ItemId != Resource.Id.addNewPeople)
				return base.OnOptionsItemSelected(item);
			this.StartActivity<AddNewPeopleActivity>();
			return true;
		}
	}
}
