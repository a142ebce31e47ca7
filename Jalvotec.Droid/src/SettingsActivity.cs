/*
 * Builds a settings screen by adding preference objects, in order, to one root layout:
 * notification switches, three noise levels and credential fields. Noise levels and the display
 * name are written straight to the session's SettingsController. Email and password changes are
 * first checked locally and then need the current password from a dialog. DoneEditing starts the
 * async change behind a progress dialog, and the result comes back through a static event that
 * either shows a confirmation or resets the field. Signing out from the menu finishes the activity
 * and logs out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using Jalvotec.Core;
using Chat = Jalvotec.Core.Chat;
using Orientation = Android.Widget.Orientation;
using Android.Text;

namespace Jalvotec.Droid
{
	[Activity(
		Label = "Settings", 
		LaunchMode = Android.Content.PM.LaunchMode.SingleTop,
		Theme = "@style/JalvotecPreferenceScreen",
		Icon="@drawable/ic_launcher",
		WindowSoftInputMode=SoftInput.AdjustResize
	)]
	public class SettingsActivity : BaseActivity, IEditTextFragmentListener
	{
		const string AnErrorOccured = "An error occured. Maybe you did type a wrong password?";
		SettingsController _settings;
		ViewGroup _rootLayout;
		SimplePersistentSwitchPreference _notificationsSoundPref;
		SimplePersistentSwitchPreference _notificationsVibratePref;
		NoisePreference _restrictedRooms;
		NoisePreference _unrestrictedRooms;
		NoisePreference _jalvotecSupportRooms;
		EditTextPreference _emailPreference;
		EditTextPreference _displayNamePreference;
		EditTextPreference _passwordPreference;

		/// <summary>
		/// The session is read on every access, so this always gives the app's current session.
		/// </summary>
		static Session Session { get {  return JalvotecApp.Instance.Session; } }

		/// <summary>
		/// Holds every preference added through AddPreference, in screen order. The list is used to
		/// destroy them and, for text fields, to save and restore state by position.
		/// </summary>
		readonly List<SimplePreference> _allPreferences = new List<SimplePreference>();

		public SettingsActivity() {
		}

		protected override void OnCreate (Bundle savedInstanceState)
		{
			// This must be set before SetUpPreferences, which reads stored values from it.
			_settings = Session.SettingsController;

			base.OnCreate(savedInstanceState);
			SetContentView (Resource.Layout.SettingsScreen);
			ActionBar.SetDisplayHomeAsUpEnabled (true);
			
			_rootLayout = FindViewById<ViewGroup> (Resource.Id.RootLayout);
			SetUpPreferences ();

			var versionView = FindViewById<TextView>(Resource.Id.VersionView);
			versionView.Text = string.Format("v {0} ({1})", Configuration.VERSION, Configuration.REV);

			Window.DecorView.SetAllTypefacesFromTags ();

			// Each instance subscribes here and unsubscribes in OnDestroy. Because the events are
			// static, a change result reaches whichever instance is subscribed when it completes,
			// including one recreated in the meantime, and no instance if none is.
			FinishedEmailChange += HandleFinishedEmailChange;
			FinishedPasswordChange += HandleFinishedPasswordChange;
		}

		protected override void OnDestroy ()
		{
			FinishedEmailChange -= HandleFinishedEmailChange;
			FinishedPasswordChange -= HandleFinishedPasswordChange;

			foreach (var p in _allPreferences) {
				p.OnDestroy ();
			}
			_allPreferences.Clear ();

			base.OnDestroy ();
		}

		void HandleFinishedPasswordChange (bool ok)
		{
			HideProgressDialog ();
			// A failed password change empties the field again and shows the generic error toast.
			if (!ok) {
				ResetPasswordField ();
				JalvotecApp.ShowToast (AnErrorOccured, false);
			}
		}

		void HandleFinishedEmailChange (bool ok)
		{
			HideProgressDialog ();
			if (ok) {
				// On success the dialog names the email still in the field. On failure the field
				// goes back to the stored email.
				ShowEmailConfirmationDialog (_emailPreference.Value.Value);
			} else {
				ResetEmailField ();
				
				JalvotecApp.ShowToast (AnErrorOccured, false);
			}
		}

		void ResetEmailField()
		{
			_emailPreference.Value.Value = _settings.Email;
		}

		void ResetPasswordField()
		{
			_passwordPreference.Value.Value = string.Empty;
		}

		void SetUpPreferences()
		{
			AddCategory ("Notifications");
			_notificationsSoundPref = AddSimplePersistentSwitchPreference ("Sound", PreferenceKeys.NotificationSound);
			_notificationsVibratePref = AddSimplePersistentSwitchPreference ("Vibrate", PreferenceKeys.NotificationVibration);
			
			AddCategory ("Noise control");
			_restrictedRooms = AddNoisePreference ("Restricted rooms");
			_unrestrictedRooms = AddNoisePreference ("Unrestricted rooms");
			_jalvotecSupportRooms = AddNoisePreference ("Jalvotec support rooms");
			// This runs once all three noise rows exist and again after each change, because their
			// widths are equalized across all three.
			AlignNoisePreferences ();
			
			AddCategory ("Credentials");
			_emailPreference = AddEditTextPreference ("Email", inputType: InputTypes.ClassText | InputTypes.TextVariationEmailAddress);
			_displayNamePreference = AddEditTextPreference ("Display name", inputType: InputTypes.Null);
			_passwordPreference = AddEditTextPreference ("New password", inputType: InputTypes.ClassText | InputTypes.TextVariationPassword);
			
			_restrictedRooms.Changed += HandleNoiseLevelChanged;
			_unrestrictedRooms.Changed += HandleNoiseLevelChanged;
			_jalvotecSupportRooms.Changed += HandleNoiseLevelChanged;

			_restrictedRooms.Value.Value = _settings.RestrictedNoiseLevel;
			_unrestrictedRooms.Value.Value = _settings.UnrestrictedNoiseLevel;
			_jalvotecSupportRooms.Value.Value = _settings.SupportNoiseLevel;

			_displayNamePreference.Value.Value = _settings.DisplayName;
			// The display name is subscribed after its initial value is set. It uses Value.Changed
			// rather than ValueChangedByUser, which email and password use, so a change is saved
			// at once with no password check.
			_displayNamePreference.Value.Changed += HandleDisplayNameChanged;

			ResetEmailField ();
			_emailPreference.ValueChangedByUser += HandleEmailChanged;

			ResetPasswordField ();
			_passwordPreference.ValueChangedByUser += HandlePasswordChanged;
		}

		void HandlePasswordChanged (string newPassword)
		{
			// An invalid new password is rejected before the current one is asked for. A valid one
			// opens the dialog tagged SetNewPassword, and the change itself starts only in
			// DoneEditing.
			if (!Utils.IsValidPassword (newPassword)) {
				JalvotecApp.ShowToast ("Invalid password", isLong: false);
				ResetPasswordField ();
				return;
			}

			ShowConfirmPasswordDialog (Tags.SetNewPassword);
		}

		void HandleEmailChanged(string newEmail)
		{
			if (!Utils.IsValidEmail(newEmail)) {
				JalvotecApp.ShowToast ("Invalid email", isLong: false);
				ResetEmailField ();
				return;
			}

			ShowConfirmPasswordDialog (Tags.SetNewEmail);
		}

		void HandleDisplayNameChanged(string name)
		{
			_settings.DisplayName = name;
		}

		void HandleNoiseLevelChanged(NoisePreference p, NoiseLevel value)
		{
			// Reference comparison picks the matching setting, and a preference that is not one of
			// the three throws.
			if (p == _restrictedRooms) {
				_settings.RestrictedNoiseLevel = value;
			}
			else if (p == _unrestrictedRooms) {
				_settings.UnrestrictedNoiseLevel = value;
			}
			else if (p == _jalvotecSupportRooms) {
				_settings.SupportNoiseLevel = value;
			}
			else {
				throw new NotImplementedException();
			}
			AlignNoisePreferences ();
		}

		void AlignNoisePreferences()
		{
			NoisePreference.EqualizeWidth (_rootLayout, _restrictedRooms, _unrestrictedRooms, _jalvotecSupportRooms);
		}

		SimplePersistentSwitchPreference AddSimplePersistentSwitchPreference(string title, string key)
		{
			return AddPreference(new SimplePersistentSwitchPreference(title, key));
		}

		SimpleSwitchPreference AddSimpleSwitchPreference(string title)
		{
			return AddPreference(new SimpleSwitchPreference(title));
		}

		NoisePreference AddNoisePreference(string title)
		{
			return AddPreference(new NoisePreference(title));
		}

		EditTextPreference AddEditTextPreference(string title, InputTypes inputType = InputTypes.Null)
		{
			return AddPreference (new EditTextPreference (title, inputType));
		}

		T AddPreference<T>(T p) where T: SimplePreference
		{
			// Each view is created against the root layout and appended, so the call order in
			// SetUpPreferences is the order on screen.
			var v = p.CreateView (_rootLayout);
			_rootLayout.AddView (v);
			_allPreferences.Add (p);
			return p;
		}

		void AddCategory(string title)
		{
			var tv = (TextView)LayoutInflater.Inflate (Resource.Layout.CategoryTitleView, _rootLayout, false);
			tv.Text = title;
			_rootLayout.AddView (tv);
		}

		protected override void OnSaveInstanceState (Bundle outState)
		{
			base.OnSaveInstanceState (outState);
			int pos = 0;
			// Text fields are keyed by their position among EditTextPreferences (email 0, display
			// name 1, password 2), so restoring works only if the additions keep the same order.
			foreach(var p in _allPreferences.OfType<EditTextPreference>()) {
				p.SaveState(outState, pos++);
			}
		}

		protected override void OnRestoreInstanceState (Bundle savedInstanceState)
		{
			base.OnRestoreInstanceState (savedInstanceState);
			int pos = 0;
			foreach(var p in _allPreferences.OfType<EditTextPreference>()) {
				p.RestoreState(savedInstanceState, pos++);
			}
		}

		static event Action<bool> FinishedEmailChange;
		static event Action<bool> FinishedPasswordChange;

		static void OnFinishedEmailChange(bool ok)
		{
			var handler = FinishedEmailChange;
			if (handler != null) {
				handler(ok);
			}
		}

		static void OnFinishedPasswordChange (bool ok)
		{
			var handler = FinishedPasswordChange;
			if (handler != null) {
				handler(ok);
			}
		}

		static class Tags
		{
			public const string SetNewPassword = "SetNewPassword";
			public const string SetNewEmail = "SetNewEmail";
		}

		void ShowConfirmPasswordDialog(string tag)
		{
			EditTextDialogFragment.Show(SupportFragmentManager, tag, "Password Verification", "Your password",
				inputType: InputTypes.ClassText | InputTypes.TextVariationPassword,
				description: "Please enter your current password to complete the action."
			);
		}

		async void ChangePassword(string value, string currentPassword)
		{
			var ok = await _settings.ChangePassword(value, currentPassword);
			OnFinishedPasswordChange(ok);
		}

		async void ChangeEmail(string value, string currentPassword)
		{
			var ok = await _settings.ChangeEmail(value, currentPassword);
			OnFinishedEmailChange (ok);
		}

		public bool DoneEditing (string currentPassword, string tag)
		{
			// An invalid current password shows a toast and returns false without starting any
			// change.
			if (!Utils.IsValidPassword (currentPassword)) {
				JalvotecApp.ShowToast ("Invalid password", isLong: false);
				return false;
			}

			// The tag set by ShowConfirmPasswordDialog picks which change to run, and the new
			// value is read from its field at this moment. The progress dialog cannot be cancelled
			// and is hidden by the finished handlers.
			switch (tag) {
			case Tags.SetNewPassword:
				ShowProgressDialog(cancelable: false);
				// ChangePassword and ChangeEmail are async void and return at their first await,
				// so DoneEditing returns true while the request is still running.
				ChangePassword(_passwordPreference.Value.Value, currentPassword);
				break;
			case Tags.SetNewEmail:
				ShowProgressDialog(cancelable: false);
				ChangeEmail(_emailPreference.Value.Value, currentPassword);
				break;
			default:
				throw new NotImplementedException();
			}
			return true;
		}

		public void CanceledEditing (string tag)
		{
			// Cancelling the password dialog drops the pending new value by resetting the field
			// that the tag names.
			switch (tag) {
			case Tags.SetNewPassword:
				ResetPasswordField ();
				break;
			case Tags.SetNewEmail:
				ResetEmailField ();
				break;
			default:
				throw new NotImplementedException();
			}
		}

		void ShowEmailConfirmationDialog(string email)
		{
			var text = string.Format ("A confirmation link has been sent to your new e-mail address ({0}). Please, check your inbox.", email);
			AnnouncementDialogFragment.Show (SupportFragmentManager, "Confirm your e-mail", text);
		}

		public override bool OnCreateOptionsMenu (IMenu menu)
		{
			base.OnCreateOptionsMenu (menu);
			MenuInflater.Inflate (Resource.Menu.settings, menu);
			return true;
		}


		public override bool OnOptionsItemSelected (IMenuItem item)
		{
			switch (item.ItemId) {
			case Resource.Id.SignOutMenuItem:
				Finish ();
				Session.Logout ();
				return true;
			}
			return base.OnOptionsItemSelected (item);
		}
	}

}
