/*
 * Exposes account settings for editing: reads come from the latest Account pushed by the roster
 * manager's Account observable and cached in _account by AccountChanged. Noise-level setters
 * change the manager's CurrentAccount profile locally, while display name, email and password
 * changes go through SaveUserProperties, which PUTs a JSON dictionary to accounts/{account_id}.
 * Until the first Account arrives, getters fall back to empty strings or NoiseLevel.Auto.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace Jalvotec.Core
{
	public class SettingsController
	{
		readonly RosterItemManager _rosterItemManager;
		readonly IRestRequestFactory _restRequestFactory;
		readonly IRestClient _restClient;
		Account _account;


		internal SettingsController (RosterItemManager rosterItemManager, IRestRequestFactory restRequestFactory, IRestClient restClient)
		{
			_rosterItemManager = rosterItemManager;
			_restClient = restClient;
			_restRequestFactory = restRequestFactory;

			// This subscription is what fills _account; the getters and SaveUserProperties depend
			// on it having fired.
			rosterItemManager.Account.Subscribe (AccountChanged);
		}

		void AccountChanged (Account account)
		{
			_account = account;
		}

		public string Email
		{
			get { return _account == null ? string.Empty : _account.Email; }
        }

		public NoiseLevel RestrictedNoiseLevel
		{
			get
			{
				return _account == null ? NoiseLevel.Auto : _account.Profile.RestrictedNoiseLevel;
			}
			set
			{
                // Setters write to _rosterItemManager.CurrentAccount, not _account, and send nothing to the
                // server.
                _rosterItemManager.CurrentAccount.Profile.RestrictedNoiseLevel = value;
			}
		}

		public NoiseLevel UnrestrictedNoiseLevel
		{
			get
			{
				return _account == null ? NoiseLevel.Auto : _account.Profile.UnrestrictedNoiseLevel;
			}
			set
			{
                _rosterItemManager.CurrentAccount.Profile.UnrestrictedNoiseLevel = value;
			}
		}

		public NoiseLevel SupportNoiseLevel
		{
			get
			{
				return _account == null ? NoiseLevel.Auto : _account.Profile.SupportNoiseLevel;
			}
			set
			{
                _rosterItemManager.CurrentAccount.Profile.SupportNoiseLevel = value;

			}
		}

		public string DisplayName
		{
			get { return _account == null ? string.Empty : _account.Name; }
			// The setter starts an async save and returns before it finishes; the getter keeps
			// returning _account.Name until the subscription delivers a new Account.
			set { ChangeDisplayName (value); }
		}

		async void ChangeDisplayName (string newValue)
		{
			bool isOK = await SaveUserProperties (new Dictionary<string, string> {
				// @formatter:off
                { "name", newValue }
                // @formatter:on
            });
		}

		public Task<bool> ChangeEmail (string newValue, string confirmPassword)
		{
			return ChangePasswordProtectedValue ("email", newValue, confirmPassword);
		}

		public Task<bool> ChangePassword (string newValue, string confirmPassword)
		{
			return ChangePasswordProtectedValue ("password", newValue, confirmPassword);
		}

		/// <summary>
		/// The current password goes in confirm_password alongside the changed field, e.g.
		/// {"email": new, "confirm_password": pwd}.
		/// </summary>
		Task<bool> ChangePasswordProtectedValue (string key, string newValue, string confirmPassword)
		{
			return SaveUserProperties (new Dictionary<string, string> {
				// @formatter:off
                { key, newValue },
                { "confirm_password", confirmPassword }
                // @formatter:on
            });
		}

		async Task<bool> SaveUserProperties (IDictionary<string, string> keyValuePairs)
		{
			// Needs _account set: _account.Id fills the account_id URL segment, so calling before
			// the first Account arrives throws before the try block.
			IRestRequest request = _restRequestFactory.Create ("accounts/{account_id}", Method.PUT);

			request.AddParameter ("account_id", _account.Id, ParameterType.UrlSegment);
			request.JsonSerializer = JsonSerializer.SharedSerializer;
			request.RequestFormat = DataFormat.Json;

			request.AddBody (keyValuePairs);

			try {
                IRestResponse<object> response = await _restClient.ExecuteRequestAsyncWithTimeout<object>(request, null);

				// Only 200 OK and 204 NoContent count as success; any other status, or any
				// exception from the request, yields false.
				return response.StatusCode == System.Net.HttpStatusCode.OK || response.StatusCode == System.Net.HttpStatusCode.NoContent;
			} catch (System.Exception ex) {
				Debug.WriteLine (ex);

				return false;
			}
		}
	}
}
