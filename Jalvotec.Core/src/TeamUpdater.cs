using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

// ReSharper disable once CheckNamespace
// ReSharper disable once InconsistentNaming
namespace Jalvotec.Core
{
	public class TeamUpdater
	{
		readonly IRestRequestFactory _restRequestFactory;
		readonly JsonSerializer _json;
		readonly IRestClient _rest;

		// ReSharper disable ReplaceWithSingleAssignment
		public TeamUpdater (IRestRequestFactory requestFactory, IRestClient rest)
		{
			_restRequestFactory = requestFactory;
			_rest = rest;
			_json = JsonSerializer.SharedSerializer;
		}
		// ReSharper restore ReplaceWithSingleAssignment

		public async Task<bool> InvitePeople (string teamId, IList<string> emails, IList<string> forumIds = null)
		{
			foreach (string email in emails ) {
				bool hasError = await InviteUser (teamId, email, forumIds);

				if (hasError)
					return true;
			 }

			return false;
		}

		async Task<bool> InviteUser (string teamId, string email, IList<string> forumIds)
		{
			// Returns true when the reply is anything but 200 OK.
			IRestRequest request = _restRequestFactory.Create ("organizations/{organization_id}/invites", Method.POST)
				.AddParameter ("organization_id", teamId, ParameterType.UrlSegment)
				.AddParameter ("email", email, ParameterType.GetOrPost);

			if (forumIds != null) {
				foreach (var forumId in forumIds)
					request.AddParameter ("group_ids", forumId , ParameterType.GetOrPost);
			}

			request.AddHeader ("Accept", "*/*");
			request.AddHeader ("Content-Type", "application/json");

			var response = await _rest.ExecuteRequestAsyncWithTimeout (request);

			return response.StatusCode != System.Net.HttpStatusCode.OK;
		}

		// forums
		public async Task<bool> CreateForum (Team team, string name, IList<string> members = null)
		{
			// The client makes the group id itself and sends it in the PUT path.
			string uuid = CreateUUID ();

			return await CreateForumImpl (team.Id, uuid, name, members);
		}

		/// <summary>
		/// Two 32-character "N" GUIDs joined give 64 hex characters.
		/// </summary>
		static string CreateUUID ()
		{
			// trick to create an UUID with 64 chars
			return string.Join (string.Empty, Enumerable.Range (0, 2).Select (i => System.Guid.NewGuid ().ToString ("N")));
		}

		/// <summary>
		/// Members are granted only after the group is created with 200 OK; grant results are not
		/// folded into the return value.
		/// </summary>
		async Task<bool> CreateForumImpl (string teamId, string forumId, string name, IList<string> members = null)
		{
			IRestRequest request = _restRequestFactory.Create ("organizations/{organization_id}/groups/{group_id}", Method.PUT)
				.AddParameter ("organization_id", teamId, ParameterType.UrlSegment)
				.AddParameter ("group_id", forumId , ParameterType.UrlSegment)
				.AddParameter ("name", name , ParameterType.GetOrPost);

			request.AddHeader ("Accept", "*/*");
			request.AddHeader ("Content-Type", "application/json");

			var response = await _rest.ExecuteRequestAsyncWithTimeout (request);

			bool isError = response.StatusCode != System.Net.HttpStatusCode.OK;

		 	if (!isError && members != null) {
				foreach (var member in members ) {
					await GrantAccount (teamId, member, forumId);
				}
			}

			return isError;
		}

		// members
		async Task<bool> GrantAccount (string teamId, string accountId, string forumId)
		{
			IRestRequest request = _restRequestFactory.Create ("organizations/{org}/accounts/{member}/groups/{room}", Method.PUT)
				.AddParameter ("org", teamId, ParameterType.UrlSegment)
				.AddParameter ("member", accountId, ParameterType.UrlSegment)
				.AddParameter ("room", forumId , ParameterType.UrlSegment);

			request.AddHeader ("Accept", "*/*");
			request.AddHeader ("Content-Type", "application/json");

			var response = await _rest.ExecuteRequestAsyncWithTimeout (request);

			return response.StatusCode == System.Net.HttpStatusCode.NoContent;
		}
	}
}
