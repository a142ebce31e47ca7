/*
 * Defines the services a host platform must supply to the core: directory handling, a SQLite
 * platform, HTTP client and request factories, WebSocket opening, device and version strings, and
 * MD5 hashing. Callers build requests and clients through the factories. Each request is filled in
 * through fluent Add calls and then run by the client's ExecuteTaskAsync. The enums mirror common
 * HTTP vocabulary. Underlying properties expose the wrapped implementation object.
 */
using System.Threading.Tasks;
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Threading;
using SQLite.Net.Attributes;
using System.Linq.Expressions;
using System.Reactive.Subjects;
using Stateless;


namespace Jalvotec.Core
{
    public interface IJalvotecPlatform
    {
        IDirectory Directory { get; }
        SQLite.Net.Interop.ISQLitePlatform SqlitePlatform { get; }
        IRestSharp RestSharp { get; }
        IWebSocketFactory WsFactory { get; }
        string UserAgent { get; }
        string DeviceType { get; }
        string ApplicationVersion { get; }

        /// <summary>
        /// Returns the MD5 digest of src as a string; the format depends on the implementation.
        /// </summary>
        string GetMD5(string src);
        bool ShouldInsertHrefsForInlineImages { get; }
    }

    public interface IDirectory
    {
        void CreateDirectory(string path);

        bool IsDirectoryEmpty(string path);

        void ClearDirectory(string databaseDirectory);
    }

    public interface IRestSharp
    {
        IRestClientFactory RestClientFactory { get; }
        IRestRequestFactory RestRequestFactory { get; }

        /// <summary>
        /// Splits a query string into name and value pairs; the sequence can hold repeated names.
        /// </summary>
        IEnumerable<Tuple<string, string>> ParseQueryString(string query);
        string UrlEncode(string str);
    }

    public interface IRestRequestFactory
    {
        IRestRequest Create();
        IRestRequest Create (string resource, Method method);
    }

    public enum DataFormat
    {
        Json,
        Xml
    }

    public interface IRestRequest
    {
        Method Method { get; set; }
        string Resource { get; set; }

        ISerializer JsonSerializer { get; set; }
        DataFormat RequestFormat { get; set; }
        IList<IFileParameter> Files {get;}


        /// <summary>
        /// Each Add method returns an IRestRequest, so the calls can be chained on one expression.
        /// </summary>
        IRestRequest AddParameter(string name, object value);
        IRestRequest AddParameter(string name, object value, ParameterType type);

        IRestRequest AddFile(string name, byte[] bytes, string fileName, string contentType);

        /// <summary>
        /// This overload takes a callback that writes the file body to a stream, instead of a byte
        /// array held in memory.
        /// </summary>
        IRestRequest AddFile(string name, Action<Stream> writer, string fileName, string contentType);

        IRestRequest AddBody(object obj);


        IRestRequest AddHeader(string name, string value);

        object Underlying { get; }
    }

    public interface IParameter
    {
        string Name { get; set; }
        object Value { get; set; }

        object Underlying { get; }
    }
        
    public interface IRestResponse
    {
        IList<IParameter> Headers { get; }
        Uri ResponseUri { get; set; }
        string Content { get; set; }
        HttpStatusCode StatusCode { get; set; }
        object Underlying { get; }
    }


    public interface IRestResponse<T> : IRestResponse
    {
        T Data { get; set; }
    }

	/// <summary>
	/// The explicit numbers fix each value's integer, so reordering the members does not change the
	/// values.
	/// </summary>
	public enum Method
    {
        GET = 0,
        POST = 1,
        PUT = 2,
        DELETE = 3,
        HEAD = 4,
        OPTIONS = 5,
        PATCH = 6
    }

    /// <summary>
    /// As with Method, the integers are pinned to each name.
    /// </summary>
    public enum ParameterType
    {
        Cookie = 0,
        GetOrPost = 1,
        UrlSegment = 2,
        HttpHeader = 3,
        RequestBody = 4,
        QueryString = 5
    }

    public interface IRestClientFactory
    {
        IRestClient Create ();

    }
    public interface IRestClient
    {
        CookieContainer CookieContainer { get; set; }
        string BaseUrl { get; set; }
        string UserAgent { get; set; }

        Uri BuildUri(IRestRequest request);
        /// <summary>
        /// The generic overload also returns typed Data, deserialized with the handlers registered
        /// through AddHandler.
        /// </summary>
        Task<IRestResponse<T>> ExecuteTaskAsync<T>(IRestRequest request, CancellationToken token);
        Task<IRestResponse> ExecuteTaskAsync(IRestRequest request, CancellationToken token);

        void AddHandler (string contentType, IDeserializer deserializer);

        object Underlying { get; }
    }



    public interface IDeserializer 
    {
        T Deserialize<T>(IRestResponse response);
        string RootElement { get; set;}
        string Namespace { get; set; }
        string DateFormat { get; set; }
    }


    public interface ISerializer
    {
        string Serialize(object obj);

        string RootElement { get; set; }

        string Namespace { get; set; }

        string DateFormat { get; set; }

        string ContentType { get;set; }
    }

    public interface IWebSocketFactory
    {
        /// <summary>
        /// The host passed in receives the Opened, Received, Closed and Error callbacks for the
        /// returned socket.
        /// </summary>
        IWebSocket Open(IWebSocketHost host, string url, string cookie);
    }

    public interface IWebSocket
    {
        void Close();
        void Send(string content);
    }

    public interface IWebSocketHost
    {
        void Opened();
        void Received(string content);
        void Closed();
        void Error();
    }

    public interface IFileParameter
    {
        long ContentLength { get; set; }
        Action<Stream> Writer { get; set; }
        string FileName { get; set; }
        string ContentType { get; set; }
        string Name { get; set; }
    }

    /// <summary>
    /// Upload outcomes, with InProgress for an upload that has not finished.
    /// </summary>
    public enum UploadStatus
    {
        Completed, InProgress, Error, Canceled
    }

    public enum ProcessStatus
    {
        Success, Failed, InProgress
    }

}
