using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Jalvotec.Core
{
	internal class SearchManager
	{
		/// <summary>
		/// Sent as hs/he so the server wraps matched text in these markers for the UI.
		/// </summary>
		public const string SearchHighlightStartMarker = "★";
		public const string SearchHighlightEndMarker = "☆";

		CancellationTokenSource _cancellationSource;
		readonly IRestRequestFactory _restRequestFactory;
		readonly IRestClient _restClient;
		readonly ChatMessageReceiver _chatMessageReceiver;

		readonly string _rosterItemId;
		readonly ISubject<IReadOnlyList<DecodedMessage>> _results;
		/// <summary>
		/// Only text and silence messages are shown as search results.
		/// </summary>
		static readonly ISet<string> SearchResultsMessageTypes = new [] { "text", "silence" }.ToSet();

		/// <summary>
		/// Rapid Search calls are throttled at 250 so fewer requests reach the server.
		/// </summary>
		readonly Throttler _searchThrottler = new Throttler (250);

		// ReSharper disable ReplaceWithSingleAssignment
		public SearchManager (string rosterItemId, IRestRequestFactory restRequestFactory, IRestClient restClient, ChatMessageReceiver chatMessageReceiver)
		{
			_chatMessageReceiver = chatMessageReceiver;
			_rosterItemId = rosterItemId;
			_restClient = restClient;
			_restRequestFactory = restRequestFactory;
			_results = new Subject<IReadOnlyList<DecodedMessage>> ();
		}
		// ReSharper restore ReplaceWithSingleAssignment

		public IObservable<IReadOnlyList<DecodedMessage>> Results
		{
			get { return _results; }
		}

		/// <summary>
		/// Exchange takes and clears the source atomically, so two callers cannot cancel the same
		/// one twice.
		/// </summary>
		public void Abort ()
		{
			var source = Interlocked.Exchange (ref _cancellationSource, null);

			try {
				source?.Cancel ();
			} catch (Exception ex) {
				Debug.WriteLine ("");
				Debug.WriteLine (ex);
			}
		}

		async void SearchImp (string query)
		{
			// Cancels any search still running so an older reply cannot publish after a newer
			// query.
			Abort();

			IRestRequest request = _restRequestFactory.Create("rooms/{room_id}/search", Method.GET)
				.AddParameter("room_id", _rosterItemId, ParameterType.UrlSegment)
				.AddParameter("hs", SearchHighlightStartMarker, ParameterType.GetOrPost)
				.AddParameter("he", SearchHighlightEndMarker, ParameterType.GetOrPost)
				.AddParameter("q", query, ParameterType.GetOrPost);

			try {
				var cancellationSource = _cancellationSource = new CancellationTokenSource();
				IRestResponse<JObject> response = await _restClient.ExecuteRequestAsyncWithTimeout<JObject>(request, cancellationSource);

				IEnumerable<MessageData> results = response.Data["results"].ToObject<IList<MessageData>>().Where(m => SearchResultsMessageTypes.Contains(m.Type));
				IEnumerable<DecodedMessage> decodedMessages = results.Select(m => _chatMessageReceiver.DecodeMessage(_rosterItemId, m, highlightMentions: true));

				// Cleared before publishing so a later Abort does not cancel a request that has
				// finished. A newer search has put its own source there: this reply is stale.
				if (Interlocked.CompareExchange(ref _cancellationSource, null, cancellationSource) != cancellationSource)
					return;
				IReadOnlyList<DecodedMessage> searchResults = decodedMessages.ToReadOnlyList();

				_results.OnNext(searchResults);
			} catch (Exception e) {
				// Cancellation from Abort is expected and not logged; other errors are logged and
				// no result is published.
				if (!IsTaskCanceledException(e))
					Debug.WriteLine(e);
			}
		}

		public void Search (string query)
		{
			_searchThrottler.Fire (() => SearchImp (query), immediate: false);
		}

		/// <summary>
		/// Also checks AggregateException, flattened, because cancellation can arrive wrapped.
		/// </summary>
		static bool IsTaskCanceledException (Exception e)
		{
			if (e is TaskCanceledException)
				return true;

			AggregateException ag = e as AggregateException;

			return ag != null && ag.Flatten ().InnerExceptions.OfType<TaskCanceledException> ().Any ();
		}
	}
}
