/*
 * Shows the session's forum roster through the shared roster fragment, with RoomViewHolder for
 * each row and a cache that wraps each forum as is, with nothing pre-rendered. Its options menu
 * adds the rooms entries and opens AddNewRoomActivity when the add-room item is picked.
 */
using System.Reactive.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Support.V4.App;
using Android.Views;
using Android.Widget;
using Jalvotec.Core;

using Com.Nostra13.Universalimageloader.Core;

namespace Jalvotec.Droid
{
	public class RoomsFragment : RosterFragment<Forum>
	{
		public RoomsFragment()
		{
		}

		protected override Roster<Forum> Roster
		{
			get
			{
				return Session.ForumsRoster; 
			}
		}

		protected override IViewHolder<RosterItemUICache<Forum>> CreateViewHolder (View v)
		{
			return new RoomViewHolder(v);
		}

		protected override RosterItemUICache<Forum> PreRenderItem (Forum item)
		{
			return new RosterItemUICache<Forum> (item); 
		}

		public override void OnCreateOptionsMenu (IMenu menu, MenuInflater inflater)
		{
			inflater.Inflate (Resource.Menu.rooms, menu);
			base.OnCreateOptionsMenu (menu, inflater);
		}

		public override bool OnOptionsItemSelected (IMenuItem item)
		{
			// Only the add-room id is handled here; any other id goes to the base handler, which
			// decides the result.
			switch (item.ItemId) 
			{
			case Resource.Id.addNewRoom:
				AddNewRoom ();
				return true;
			}
			return base.OnOptionsItemSelected (item);
		}

		private void AddNewRoom ()
		{
			this.StartActivity<AddNewRoomActivity> ();
		}
		
	}
}
