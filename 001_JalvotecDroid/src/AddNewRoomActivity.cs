using Android.App;
using Android.Views;
using Android.Widget;
using Jalvotec.Core;

namespace Jalvotec.Droid
{
	/// <summary>
	/// Adds nothing of its own; all behaviour comes from OrgModifyingActivity under this activity's
	/// attributes.
	/// </summary>
	[Activity(Label = "Add a room", 
		LaunchMode = Android.Content.PM.LaunchMode.SingleTop,
		Theme = "@style/JalvotecPreferenceScreen",
		Icon="@drawable/ic_launcher",
		WindowSoftInputMode = SoftInput.AdjustPan)]
	public class AddNewRoomActivity : OrgModifyingActivity
	{
		public AddNewRoomActivity()
		{
		}		
	}
}
