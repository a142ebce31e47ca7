/*
 * Roster row holder for Forum items that always shows the sender's name on last messages and also
 * shows the team's short name.
 */
using Jalvotec.Core;
using Android.Views;

namespace Jalvotec.Droid
{
	public class RoomViewHolder : RosterItemViewHolder<Forum>
	{
		public RoomViewHolder(View v) : base(v)
		{
		}

		protected override bool ShowSenderIfNotSelf
		{
			get
			{
				return true;
			}
		}

		public override void UpdateForData(RosterItemUICache<Forum> item)
		{
			base.UpdateForData (item);
			_teamName.Text = item.Data.Team.ShortName;
		}
	}
}
