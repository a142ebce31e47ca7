using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Jalvotec.Core
{
    /// <summary>
    /// The one Json.NET configuration shared by socket traffic, REST bodies and responses. Null
    /// fields are left out of what it writes.
    /// </summary>
    public class JsonSerializer : ISerializer, IDeserializer
    {
        public static readonly JsonSerializer SharedSerializer = new JsonSerializer();

        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        public Newtonsoft.Json.JsonSerializer Serializer { get; } = Newtonsoft.Json.JsonSerializer.Create(Settings);

        public string RootElement { get; set; }
        public string Namespace { get; set; }
        public string DateFormat { get; set; }
        public string ContentType { get; set; } = "application/json";

        public string Serialize(object obj)
        {
            return JsonConvert.SerializeObject(obj, Settings);
        }

        public T Deserialize<T>(string content)
        {
            return JsonConvert.DeserializeObject<T>(content, Settings);
        }

        public T Deserialize<T>(IRestResponse response)
        {
            return Deserialize<T>(response.Content);
        }
    }

    public static class RestClientExtensions
    {
        private static readonly int TimeoutMilliseconds = 20000;

        /// <summary>
        /// The request is cancelled after the timeout or through the caller's source, whichever
        /// comes first; either surfaces as a TaskCanceledException.
        /// </summary>
        public static Task<IRestResponse<T>> ExecuteRequestAsyncWithTimeout<T>(this IRestClient client, IRestRequest request, CancellationTokenSource cts = null)
        {
            return client.ExecuteTaskAsync<T>(request, CreateToken(cts));
        }

        public static Task<IRestResponse> ExecuteRequestAsyncWithTimeout(this IRestClient client, IRestRequest request, CancellationTokenSource cts = null)
        {
            return client.ExecuteTaskAsync(request, CreateToken(cts));
        }

        private static CancellationToken CreateToken(CancellationTokenSource cts)
        {
            var linked = CancellationTokenSource.CreateLinkedTokenSource(cts?.Token ?? CancellationToken.None);
            linked.CancelAfter(TimeoutMilliseconds);
            return linked.Token;
        }
    }
}
