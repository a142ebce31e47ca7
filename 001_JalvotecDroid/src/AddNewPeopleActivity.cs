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
	/// SingleTop reuses the activity when it is already on top. AdjustPan keeps the layout size
	/// when the keyboard opens.
	/// </summary>
	[Activity(Label = "Add people", 
		LaunchMode = LaunchMode.SingleTop,
		Theme="@style/JalvotecPreferenceScreen",
		Icon="@drawable/ic_launcher",
		WindowSoftInputMode = SoftInput.AdjustPan)
	]
	public class AddNewPeopleActivity : OrgModifyingActivity
	{
		public AddNewPeopleActivity()
		{
		}
	}
}
