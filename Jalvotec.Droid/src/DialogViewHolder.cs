/*
 * Roster row holder for Dialog items that leaves the sender's name off last messages not sent by
 * the user.
 */
using Jalvotec.Core;
using Android.Views;

namespace Jalvotec.Droid
{
	public class DialogViewHolder : RosterItemViewHolder<Dialog>
	{
		public DialogViewHolder(View v) : base(v)
		{
		}

		protected override bool ShowSenderIfNotSelf
		{
			get
			{
				return false;
			}
		}
	}
}
