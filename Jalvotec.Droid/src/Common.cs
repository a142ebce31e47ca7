/*
 * Adapts the RestSharp HTTP library to the portable interfaces of Jalvotec.Core, so shared code
 * can build requests, execute them and read responses without referencing RestSharp.
 * RestSharpPlatform is the entry point: its factories create RestClientWrapper and
 * RestRequestWrapper objects, each wrapping one fresh RestSharp object and forwarding its
 * properties. Wrappers expose the wrapped object through Underlying, and other wrappers cast it
 * back when they hand a portable object to RestSharp. Enum values cross the boundary through
 * RestSharpConversions in both directions. Serializers and deserializers are adapted in both
 * directions, and an existing adapter is unwrapped rather than wrapped again.
 */
using RestSharp;
using System.Web;
using RestSharp.Deserializers;
using RestSharp.Serializers;

namespace Jalvotec.Droid
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Net;
	using System.Threading;
	using System.Threading.Tasks;

	using Jalvotec.Core;

    using System.Collections.Specialized;
    using System.Linq;
	/// <summary>
	/// Presents a RestSharp FileParameter as a portable IFileParameter. Every setter writes
	/// straight into the wrapped FileParameter, so edits made through a wrapper taken from
	/// RestRequestWrapper.Files change the request itself.
	/// </summary>
	internal sealed class FileParameterWrapper : IFileParameter
	{
		/// <summary>
		/// Public so RestRequestWrapper.Files can hand the original FileParameter back to RestSharp
		/// instead of copying it.
		/// </summary>
		public readonly FileParameter Parameter;

		public FileParameterWrapper(FileParameter parameter)
		{
			this.Parameter = parameter;
		}

		/// <summary>
		/// The Files projection creates a new wrapper for each element it wraps, so two wrappers
		/// count as equal when they hold the same FileParameter (compared with ==), not when they
		/// are the same wrapper instance.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}

			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}

			if (obj.GetType() != typeof(FileParameterWrapper))
			{
				return false;
			}

			FileParameterWrapper p = (FileParameterWrapper)obj;
			return p.Parameter == this.Parameter;
		}

		/// <summary>
		/// Hashes the wrapped parameter to stay consistent with Equals; a wrapper built around null
		/// throws a NullReferenceException here.
		/// </summary>
		public override int GetHashCode()
		{
			return this.Parameter.GetHashCode();
		}

		public long ContentLength
		{
			get
			{
				return this.Parameter.ContentLength;
			}

			set
			{
				this.Parameter.ContentLength = value;
			}
		}

		public Action<Stream> Writer
		{
			get
			{
				return this.Parameter.Writer;
			}

			set
			{
				this.Parameter.Writer = value;
			}
		}

		public string FileName
		{
			get
			{
				return this.Parameter.FileName;
			}

			set
			{
				this.Parameter.FileName = value;
			}
		}

		public string ContentType
		{
			get
			{
				return this.Parameter.ContentType;
			}

			set
			{
				this.Parameter.ContentType = value;
			}
		}

		public string Name
		{
			get
			{
				return this.Parameter.Name;
			}

			set
			{
				this.Parameter.Name = value;
			}
		}
	}

	/// <summary>
	/// Presents a RestSharp Parameter (a response header) as a portable IParameter, with setters
	/// writing through to it.
	/// </summary>
	internal sealed class ParameterWrapper : IParameter
	{
		private readonly Parameter _parameter;

		public ParameterWrapper(Parameter parameter)
		{
			this._parameter = parameter;
		}

		public string Name
		{
			get
			{
				return this._parameter.Name;
			}

			set
			{
				this._parameter.Name = value;
			}
		}

		public object Value
		{
			get
			{
				return this._parameter.Value;
			}

			set
			{
				this._parameter.Value = value;
			}
		}

		/// <summary>
		/// Returns the wrapped Parameter so the Headers projections can cast an IParameter back
		/// into a RestSharp Parameter.
		/// </summary>
		public object Underlying
		{
			get
			{
				return this._parameter;
			}
		}
	}

	internal sealed class RestClientFactory : IRestClientFactory
	{
		public RestClientFactory()
		{
		}

		/// <summary>
		/// Every call builds a separate RestClient, so cookies, base URL and handlers set on one
		/// client do not affect another.
		/// </summary>
		public IRestClient Create()
		{
			return new RestClientWrapper(new RestClient());
		}
	}

	internal sealed class RestClientWrapper : IRestClient
	{
		private readonly RestClient _restClient;

		public RestClientWrapper(RestClient restClient)
		{
			this._restClient = restClient;
		}

		/// <summary>
		/// The request's Underlying must be a RestSharp IRestRequest, as it is for requests from
		/// RestRequestFactory; any other IRestRequest makes this cast throw InvalidCastException.
		/// </summary>
		public Uri BuildUri(IRestRequest request)
		{
			return this._restClient.BuildUri((RestSharp.IRestRequest)request.Underlying);
		}

		/// <summary>
		/// Runs the request in RestSharp, then Select wraps the typed RestSharp response in
		/// RestResponseWrapper&lt;T&gt;, so callers see only the portable response.
		/// </summary>
		public Task<IRestResponse<T>> ExecuteTaskAsync<T>(IRestRequest request, CancellationToken token)
		{
			return this._restClient.ExecuteTaskAsync<T>((RestSharp.IRestRequest)request.Underlying, token)
				.Select(x => (IRestResponse<T>)new RestResponseWrapper<T>(x));
		}

		/// <summary>
		/// Untyped variant; the result is wrapped in the non-generic RestResponseWrapper.
		/// </summary>
		public Task<IRestResponse> ExecuteTaskAsync(IRestRequest request, CancellationToken token)
		{
			return this._restClient.ExecuteTaskAsync((RestSharp.IRestRequest)request.Underlying, token)
				.Select(x => (IRestResponse)new RestResponseWrapper(x));
		}

		/// <summary>
		/// The Core deserializer is adapted with RestSharpDeserializer. When RestSharp deserializes
		/// a response with this content type, the response is wrapped again before it reaches the
		/// Core deserializer.
		/// </summary>
		public void AddHandler(string contentType, IDeserializer deserializer)
		{
			this._restClient.AddHandler(contentType, new RestSharpDeserializer(deserializer));
		}

		public CookieContainer CookieContainer
		{
			get
			{
				return this._restClient.CookieContainer;
			}

			set
			{
				this._restClient.CookieContainer = value;
			}
		}

		/// <summary>
		/// Converts between string and Uri. Null stays null in both directions, and the getter
		/// returns OriginalString, so the text that was set comes back unchanged. The setter uses
		/// new Uri(value), which throws UriFormatException for relative or malformed text such as
		/// "api/v1".
		/// </summary>
		public string BaseUrl
		{
			get
			{
				return this._restClient.BaseUrl?.OriginalString;
			}

			set
			{
				this._restClient.BaseUrl = value == null ? null : new Uri(value);
			}
		}

		public string UserAgent
		{
			get
			{
				return this._restClient.UserAgent;
			}

			set
			{
				this._restClient.UserAgent = value;
			}
		}

		public object Underlying
		{
			get
			{
				return this._restClient;
			}
		}
	}

	internal sealed class RestRequestFactory : IRestRequestFactory
	{
		public RestRequestFactory()
		{
		}

		public IRestRequest Create()
		{
			return new RestRequestWrapper(new RestRequest());
		}

		/// <summary>
		/// The method is converted with RestSharpConversions.ToRestSharp, so a method outside the
		/// seven mapped verbs throws NotImplementedException before any request is built.
		/// </summary>
		public IRestRequest Create(string resource, Method method)
		{
			return new RestRequestWrapper(
				new RestRequest(resource, RestSharpConversions.ToRestSharp(method)));
		}
	}

	internal sealed class RestRequestWrapper : IRestRequest
	{
		private readonly RestRequest _restRequest;

		public RestRequestWrapper(RestRequest restRequest)
		{
			this._restRequest = restRequest;
		}

		/// <summary>
		/// Every Add method changes the wrapped request and returns this wrapper, so calls can be
		/// chained.
		/// </summary>
		public IRestRequest AddParameter(string name, object value)
		{
			this._restRequest.AddParameter(name, value);
			return this;
		}

		public IRestRequest AddParameter(string name, object value, ParameterType type)
		{
			this._restRequest.AddParameter(name, value, type.ToRestSharp());
			return this;
		}

		public IRestRequest AddFile(string name, byte[] bytes, string fileName, string contentType)
		{
			this._restRequest.AddFile(name, bytes, fileName, contentType);
			return this;
		}

		/// <summary>
		/// Passes a content length of 0 because only a writer callback is given; the length can be
		/// changed afterwards through the matching entry in Files.
		/// </summary>
		public IRestRequest AddFile(string name, Action<Stream> writer, string fileName, string contentType)
		{
			this._restRequest.AddFile(name, writer, fileName, 0, contentType);
			return this;
		}

		public IRestRequest AddBody(object obj)
		{
			this._restRequest.AddBody(obj);
			return this;
		}

		public IRestRequest AddHeader(string name, string value)
		{
			this._restRequest.AddHeader(name, value);
			return this;
		}

		public Method Method
		{
			get
			{
				return this._restRequest.Method.ToPortable();
			}

			set
			{
				this._restRequest.Method = value.ToRestSharp();
			}
		}

		public string Resource
		{
			get
			{
				return this._restRequest.Resource;
			}

			set
			{
				this._restRequest.Resource = value;
			}
		}

		/// <summary>
		/// When the request's serializer is a RestSharpSerializer, the getter returns the Core
		/// serializer inside it instead of wrapping the wrapper. The setter likewise unwraps a
		/// RestSharpSerializerWrapper, so setting a serializer and reading it back yields the same
		/// instance.
		/// </summary>
		public ISerializer JsonSerializer
		{
			get
			{
				RestSharpSerializer serializer = this._restRequest.JsonSerializer as RestSharpSerializer;
				
				return serializer != null ? serializer.Implementation : new RestSharpSerializerWrapper(this._restRequest.JsonSerializer);
			}

			set
			{
				RestSharpSerializerWrapper wrapper = value as RestSharpSerializerWrapper;
				this._restRequest.JsonSerializer = wrapper != null ? wrapper.Implementation : new RestSharpSerializer(value);
			}
		}

		public DataFormat RequestFormat
		{
			get
			{
				return this._restRequest.RequestFormat.ToPortable();
			}

			set
			{
				this._restRequest.RequestFormat = value.ToRestSharp();
			}
		}

        /// <summary>
        /// Items coming out are wrapped in FileParameterWrapper. Going in, a FileParameterWrapper
        /// gives back its own FileParameter, while any other IFileParameter is copied field by
        /// field into a new FileParameter, so later edits to that foreign object do not reach the
        /// request.
        /// </summary>
        public IList<IFileParameter> Files
        {
            get
            {
                return this._restRequest.Files
                    .MutableProjection(
                        p => (IFileParameter)new FileParameterWrapper(p),
                        p =>  p as FileParameterWrapper != null ? ((FileParameterWrapper)p).Parameter : new FileParameter{Name = p.Name, Writer = p.Writer, FileName = p.FileName, ContentLength = p.ContentLength, ContentType = p.ContentType});
            }
        }

		public object Underlying
		{
			get
			{
				return this._restRequest;
			}
		}
	}

	/// <summary>
	/// Implements both the generic and the non-generic portable response, so one typed result can
	/// be used wherever either interface is expected.
	/// </summary>
	internal sealed class RestResponseWrapper<T> : IRestResponse<T>, IRestResponse
	{
		private readonly RestSharp.IRestResponse<T> _response;

		public RestResponseWrapper(RestSharp.IRestResponse<T> response)
		{
			this._response = response;
		}

		public T Data
		{
			get
			{
				return this._response.Data;
			}

			set
			{
				this._response.Data = value;
			}
		}

		/// <summary>
		/// Going in, the projection casts Underlying to Parameter. ParameterWrapper items work, but
		/// another IParameter whose Underlying is not a RestSharp Parameter throws
		/// InvalidCastException.
		/// </summary>
		public IList<IParameter> Headers
		{
			get
			{
				return this._response.Headers.MutableProjection(
					p => (IParameter)new ParameterWrapper(p),
					p => (Parameter)p.Underlying);
			}
		}

		public Uri ResponseUri
		{
			get
			{
				return this._response.ResponseUri;
			}

			set
			{
				this._response.ResponseUri = value;
			}
		}

		public string Content
		{
			get
			{
				return this._response.Content;
			}

			set
			{
				this._response.Content = value;
			}
		}

		public HttpStatusCode StatusCode
		{
			get
			{
				return this._response.StatusCode;
			}

			set
			{
				this._response.StatusCode = value;
			}
		}

		public object Underlying
		{
			get
			{
				return this._response;
			}
		}
	}

    /// <summary>
    /// Non-generic counterpart used by the untyped ExecuteTaskAsync and by RestSharpDeserializer to
    /// pass RestSharp responses to Core code.
    /// </summary>
    public sealed class RestResponseWrapper : IRestResponse
    {
        private readonly RestSharp.IRestResponse _response;

        public RestResponseWrapper(RestSharp.IRestResponse response)
        {
            this._response = response;
        }

        public IList<IParameter> Headers
        {
            get
            {
                return this._response.Headers.MutableProjection(
                    p => (IParameter)new ParameterWrapper(p),
                    p => (Parameter)p.Underlying);
            }
        }

        public Uri ResponseUri
        {
            get
            {
                return this._response.ResponseUri;
            }

            set
            {
                this._response.ResponseUri = value;
            }
        }

        public string Content
        {
            get
            {
                return this._response.Content;
            }

            set
            {
                this._response.Content = value;
            }
        }

        public HttpStatusCode StatusCode
        {
            get
            {
                return this._response.StatusCode;
            }

            set
            {
                this._response.StatusCode = value;
            }
        }

        public object Underlying
        {
            get
            {
                return this._response;
            }
        }
    }

	public static class RestSharpConversions
	{
		/// <summary>
		/// Maps the six library parameter kinds one to one; any other library value throws
		/// NotImplementedException.
		/// </summary>
		public static ParameterType ToPortable(this RestSharp.ParameterType parameter)
		{
			switch (parameter)
			{
				case RestSharp.ParameterType.Cookie:
					return ParameterType.Cookie;
				case RestSharp.ParameterType.GetOrPost:
					return ParameterType.GetOrPost;
				case RestSharp.ParameterType.HttpHeader:
					return ParameterType.HttpHeader;
				case RestSharp.ParameterType.QueryString:
					return ParameterType.QueryString;
				case RestSharp.ParameterType.RequestBody:
					return ParameterType.RequestBody;
				case RestSharp.ParameterType.UrlSegment:
					return ParameterType.UrlSegment;
				default:
					throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Maps the portable parameter kind to the library one; AddParameter relies on it to pass
		/// the type through.
		/// </summary>
		public static RestSharp.ParameterType ToRestSharp(this ParameterType parameter)
		{
			switch (parameter)
			{
				case ParameterType.Cookie:
					return RestSharp.ParameterType.Cookie;
				case ParameterType.GetOrPost:
					return RestSharp.ParameterType.GetOrPost;
				case ParameterType.HttpHeader:
					return RestSharp.ParameterType.HttpHeader;
				case ParameterType.QueryString:
					return RestSharp.ParameterType.QueryString;
				case ParameterType.RequestBody:
					return RestSharp.ParameterType.RequestBody;
				case ParameterType.UrlSegment:
					return RestSharp.ParameterType.UrlSegment;
				default:
					throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Only the seven verbs listed are mapped; any other Core method value throws
		/// NotImplementedException.
		/// </summary>
		public static RestSharp.Method ToRestSharp(this Method method)
		{
			switch (method)
			{
				case Core.Method.DELETE:
					return RestSharp.Method.DELETE;
				case Core.Method.GET:
					return RestSharp.Method.GET;
				case Core.Method.HEAD:
					return RestSharp.Method.HEAD;
				case Core.Method.OPTIONS:
					return RestSharp.Method.OPTIONS;
				case Core.Method.PATCH:
					return RestSharp.Method.PATCH;
				case Core.Method.POST:
					return RestSharp.Method.POST;
				case Core.Method.PUT:
					return RestSharp.Method.PUT;
				default:
					throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Inverse of ToRestSharp for methods. Converting one of the seven verbs there and back
		/// returns the same value, while any other library method throws.
		/// </summary>
		public static Method ToPortable(this RestSharp.Method method)
		{
			{
				switch (method)
				{
					case RestSharp.Method.DELETE:
						return Core.Method.DELETE;
					case RestSharp.Method.GET:
						return Core.Method.GET;
					case RestSharp.Method.HEAD:
						return Core.Method.HEAD;
					case RestSharp.Method.OPTIONS:
						return Core.Method.OPTIONS;
					case RestSharp.Method.PATCH:
						return Core.Method.PATCH;
					case RestSharp.Method.POST:
						return Core.Method.POST;
					case RestSharp.Method.PUT:
						return Core.Method.PUT;
					default:
						throw new NotImplementedException();
				}
			}
		}

		/// <summary>
		/// Only Json and Xml are mapped, in both this and the reverse conversion; any other value
		/// throws NotImplementedException.
		/// </summary>
		public static DataFormat ToPortable(this RestSharp.DataFormat format)
		{
			switch (format)
			{
				case RestSharp.DataFormat.Json:
					return DataFormat.Json;
				case RestSharp.DataFormat.Xml:
					return DataFormat.Xml;
				default:
					throw new NotImplementedException();
			}
		}

		public static RestSharp.DataFormat ToRestSharp(this DataFormat format)
		{
			switch (format)
			{
				case DataFormat.Json:
					return RestSharp.DataFormat.Json;
				case DataFormat.Xml:
					return RestSharp.DataFormat.Xml;
				default:
					throw new NotImplementedException();
			}
		}
	}

	/// <summary>
	/// Lets a Core deserializer serve as a RestSharp content handler. RestSharp passes its own
	/// response, which is wrapped before it reaches Core. The properties forward to the single Core
	/// instance, so a value set here is seen by every client that shares that deserializer.
	/// </summary>
	internal sealed class RestSharpDeserializer : RestSharp.Deserializers.IDeserializer
	{
		private readonly Jalvotec.Core.IDeserializer _deserializer;

		public RestSharpDeserializer(Core.IDeserializer deserializer)
		{
			this._deserializer = deserializer;
		}

		public T Deserialize<T>(RestSharp.IRestResponse response)
		{
			return this._deserializer.Deserialize<T>(new RestResponseWrapper(response));
		}

		public string RootElement
		{
			get
			{
				return this._deserializer.RootElement;
			}

			set
			{
				this._deserializer.RootElement = value;
			}
		}

		public string Namespace
		{
			get
			{
				return this._deserializer.Namespace;
			}

			set
			{
				this._deserializer.Namespace = value;
			}
		}

		public string DateFormat
		{
			get
			{
				return this._deserializer.DateFormat;
			}

			set
			{
				this._deserializer.DateFormat = value;
			}
		}
	}

	/// <summary>
	/// Entry point for shared code. It creates one client factory and one request factory along
	/// with the platform and returns the same instances on every access.
	/// </summary>
	public sealed class RestSharpPlatform : IRestSharp
	{
		private readonly IRestClientFactory _restClientFactory = new RestClientFactory();

		private readonly IRestRequestFactory _restRequestFactory = new RestRequestFactory();

		public RestSharpPlatform()
		{
		}

        /// <summary>
        /// Flattens the parsed collection into one tuple per value, keeping keys that repeat. For
        /// example, "a=1&amp;a=2&amp;b=3" yields (a,1), (a,2), (b,3), with values URL-decoded by
        /// HttpUtility.
        /// </summary>
        public IEnumerable<Tuple<string, string>> ParseQueryString(string query)
        {
            NameValueCollection coll = HttpUtility.ParseQueryString(query);
            return coll.AllKeys.SelectMany(coll.GetValues, (key, value) => Tuple.Create(key, value));
        }

        /// <summary>
        /// HttpUtility.UrlEncode encodes a space as "+", so "a b" becomes "a+b".
        /// </summary>
        public string UrlEncode(string str)
        {
            return HttpUtility.UrlEncode(str);
        }

		public IRestClientFactory RestClientFactory { get { return this._restClientFactory; } }

		public IRestRequestFactory RestRequestFactory { get { return this._restRequestFactory; } }
	}

	/// <summary>
	/// Lets a Core serializer serve as a RestSharp serializer, with every member forwarded.
	/// Implementation is public so the JsonSerializer getter can recover the Core object instead of
	/// wrapping it again.
	/// </summary>
	internal sealed class RestSharpSerializer : RestSharp.Serializers.ISerializer
	{
		public readonly Core.ISerializer Implementation;

		public RestSharpSerializer(ISerializer value)
		{
			this.Implementation = value;
		}

		public string Serialize(object obj)
		{
			return this.Implementation.Serialize(obj);
		}

		public string RootElement
		{
			get
			{
				return this.Implementation.RootElement;
			}

			set
			{
				this.Implementation.RootElement = value;
			}
		}

		public string Namespace
		{
			get
			{
				return this.Implementation.Namespace;
			}

			set
			{
				this.Implementation.Namespace = value;
			}
		}

		public string DateFormat
		{
			get
			{
				return this.Implementation.DateFormat;
			}

			set
			{
				this.Implementation.DateFormat = value;
			}
		}

		public string ContentType
		{
			get
			{
				return this.Implementation.ContentType;
			}

			set
			{
				this.Implementation.ContentType = value;
			}
		}
	}

	/// <summary>
	/// Lets a RestSharp serializer serve as a Core serializer. Serialize and ContentType forward
	/// directly.
	/// </summary>
	internal sealed class RestSharpSerializerWrapper : ISerializer
	{
		public readonly RestSharp.Serializers.ISerializer Implementation;

		public RestSharpSerializerWrapper(RestSharp.Serializers.ISerializer jsonSerializer)
		{
			this.Implementation = jsonSerializer;
		}

		public string Serialize(object obj)
		{
			return this.Implementation.Serialize(obj);
		}

		/// <summary>
		/// RootElement, Namespace and DateFormat exist only on RestSharp's XML serializer
		/// interface. For any other serializer these getters return null and the setters silently
		/// do nothing.
		/// </summary>
		public string RootElement
		{
			get
			{
				return (this.Implementation as RestSharp.Serialization.Xml.IXmlSerializer)?.RootElement;
			}

			set
			{
				if (this.Implementation is RestSharp.Serialization.Xml.IXmlSerializer xml) xml.RootElement = value;
			}
		}

		public string Namespace
		{
			get
			{
				return (this.Implementation as RestSharp.Serialization.Xml.IXmlSerializer)?.Namespace;
			}

			set
			{
				if (this.Implementation is RestSharp.Serialization.Xml.IXmlSerializer xml) xml.Namespace = value;
			}
		}

		public string DateFormat
		{
			get
			{
				return (this.Implementation as RestSharp.Serialization.Xml.IXmlSerializer)?.DateFormat;
			}

			set
			{
				if (this.Implementation is RestSharp.Serialization.Xml.IXmlSerializer xml) xml.DateFormat = value;
			}
		}

		public string ContentType
		{
			get
			{
				return this.Implementation.ContentType;
			}

			set
			{
				this.Implementation.ContentType = value;
			}
		}
	}
}
