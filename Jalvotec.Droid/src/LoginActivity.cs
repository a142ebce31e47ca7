/*
 * Collects an email and password. On every edit it looks up sign-in methods for the trimmed email
 * and shows them in a spinner when any of them is an enterprise method. Submitting either opens
 * the enterprise sign-in page for the chosen method or starts a password login behind a progress
 * dialog. The session's LoginFinished event then closes the screen on success or shows a message
 * chosen by the error.
 */
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using Jalvotec.Core;

namespace Jalvotec.Droid
{
	/// <summary>
	/// Sign-in: an email and password, or an enterprise sign-in method found for the email as it is
	/// typed. On success it finishes, back to the conversations.
	/// </summary>
	[Activity(Label = "Jalvotec", Theme = "@style/JalvotecTheme", LaunchMode = LaunchMode.SingleTop, Icon = "@drawable/ic_launcher", WindowSoftInputMode = SoftInput.AdjustResize)]
	public class LoginActivity : BaseActivity
	{
		ClearableEditText _email;
		EditText _password;
		Spinner _method;
		TextView _message;
		LoginMethodsAdapter _methods;

		static Session Session => JalvotecApp.Instance.Session;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			SetContentView(Resource.Layout.LoginActivity);
			_email = FindViewById<ClearableEditText>(Resource.Id.loginEmail);
			_password = FindViewById<EditText>(Resource.Id.loginPassword);
			_method = FindViewById<Spinner>(Resource.Id.loginMethod);
			_message = FindViewById<TextView>(Resource.Id.loginMessage);
			_methods = new LoginMethodsAdapter(this);
			_method.Adapter = _methods;
			// Every keystroke triggers a lookup. The answer returns through LoginMethodsObservable
			// and is handled on the UI thread by ShowMethods.
			_email.TextChanged += (sender, e) => Session.CheckLoginMethods(_email.Text.Trim());
			FindViewById<Button>(Resource.Id.loginButton).Click += (sender, e) => SignIn();
			Session.LoginFinished += HandleLoginFinished;
			KeepUntilDestroy(Session.LoginMethodsObservable.SubscribeOnUIThread(ShowMethods));
		}

		protected override void OnDestroy()
		{
			Session.LoginFinished -= HandleLoginFinished;
			base.OnDestroy();
		}

		/// <summary>
		/// The method choice shows only when the email has an enterprise sign-in.
		/// </summary>
		void ShowMethods(IReadOnlyList<LoginMethod> methods)
		{
			_methods.Items = methods;
			_method.SetVisibleOrGone(methods.Any(m => m.IsEnterprise));
		}

		void SignIn()
		{
			var email = _email.Text.Trim();
			if (!Utils.IsValidEmail(email))
			{
				_message.SetText(Resource.String.login_invalid_email);
				return;
			}
			_message.Text = string.Empty;
			var method = _methods.ItemAt(_method.SelectedItemPosition);
			// An enterprise method skips the password and the progress dialog; the started
			// activity gets the sign-in URL for this email and method in its "0" extra. A null
			// method falls through to a password login.
			if (method != null && method.IsEnterprise)
			{
				StartActivity(new Intent(this, typeof(EnterpriseLoginActivity)).PutExtra("0", Session.GetEnterpriseLoginUrl(email, method.Id)));
				return;
			}
			ShowProgressDialog();
			Session.Login(email, _password.Text);
		}

		void HandleLoginFinished(LoginError? error)
		{
			RunOnUiThread(() =>
			{
				HideProgressDialog();
				if (error == null)
				{
					Finish();
					return;
				}
				// Any error other than bad credentials or a server error shows the network
				// message.
				_message.SetText(error == LoginError.BadCredentials ? Resource.String.login_bad_credentials
					: error == LoginError.ServerError ? Resource.String.login_server_error
					: Resource.String.login_network_error);
			});
		}

		class LoginMethodsAdapter : StaticSpinnerAdapter<LoginMethod>
		{
			public LoginMethodsAdapter(Context c) : base(c)
			{
			}

			/// <summary>
			/// The spinner shows each method by its display name.
			/// </summary>
			public override string GetDisplayName(LoginMethod item)
			{
				return item.DisplayName;
			}
		}
	}
}
