/*
 * A switch preference whose checked state is stored in the default shared preferences under
 * PreferenceKey. The state is loaded when the view is bound and written back on each change.
 */
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Preferences;
using Android.Content;

namespace Jalvotec.Droid
{
	public class SimplePersistentSwitchPreference : SimpleSwitchPreference
	{
		public readonly string PreferenceKey;

		public SimplePersistentSwitchPreference(string title, string preferenceKey) : base(title)
		{
			PreferenceKey = preferenceKey;
		}

		ISharedPreferences _sp;

		protected override void BindToView()
		{
			base.BindToView();

			_sp = global::Android.Preferences.PreferenceManager.GetDefaultSharedPreferences (View.Context);
			// The value is loaded before subscribing, so the initial value is not written back.
			// Keys that are not set default to checked.
			SetDefaultValue();
			Checked.Changed += HandleCheckedChanged;
		}

		void HandleCheckedChanged (bool isChecked)
		{
			_sp.Edit ().PutBoolean (PreferenceKey, isChecked).Commit ();
		}

		void SetDefaultValue ()
		{
			Checked.Value = _sp.GetBoolean (PreferenceKey, true);
		}
	}
}
