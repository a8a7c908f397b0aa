// Stand-in for the Watson web server package (namespaces WatsonWebserver and WatsonWebserver.Core), which is not
// served here. It holds only the types and members UPSOAuthProvider uses, written from those callers, and does the
// work on System.Net.HttpListener: it listens on the settings' host and port, refuses client addresses on the deny
// list, runs the pre-routing hook, then the static route that matches the method and path (else the default route),
// then the post-routing hook; it raises the started, stopped and exception events, logs requests and responses when
// the debug settings ask for it, and sends each response with the default headers.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using WatsonWebserver.Core;

namespace WatsonWebserver.Core
{
	public enum HttpMethod
	{
		GET, HEAD, PUT, POST, DELETE, PATCH, CONNECT, OPTIONS, TRACE
	}

	public enum AccessControlMode
	{
		/// <summary>Every client address is served except those on the deny list.</summary>
		DefaultPermit
	}

	public class WebserverSettings
	{
		public string Hostname { get; set; } = "localhost";
		public int Port { get; set; } = 8000;
		public IOSettings IO { get; set; } = new IOSettings();
		public AccessControlManager AccessControl { get; set; } = new AccessControlManager(AccessControlMode.DefaultPermit);
		public HeaderSettings Headers { get; set; } = new HeaderSettings();
		public DebugSettings Debug { get; set; } = new DebugSettings();

		/// <summary>The address the server listens on, e.g. "http://localhost:26080/".</summary>
		public string Prefix => "http://" + Hostname + ":" + Port + "/";

		public class IOSettings
		{
			/// <summary>Whether the connection is kept open after a response.</summary>
			public bool EnableKeepAlive { get; set; }
		}

		public class HeaderSettings
		{
			/// <summary>Sent with every response, before the response's own headers.</summary>
			public Dictionary<string, string> DefaultHeaders { get; set; } = new Dictionary<string, string>();
		}

		public class DebugSettings
		{
			/// <summary>Each request is written to Events.Logger.</summary>
			public bool Requests { get; set; }

			/// <summary>Each response is written to Events.Logger.</summary>
			public bool Responses { get; set; }
		}
	}

	public class AccessControlManager
	{
		public AccessControlManager(AccessControlMode mode)
		{
			Mode = mode;
		}

		public AccessControlMode Mode { get; set; }
		public IpMatcher DenyList { get; } = new IpMatcher();

		internal bool Permits(IPAddress address)
		{
			return !DenyList.Matches(address);
		}
	}

	/// <summary>A list of networks, each given as an address and a netmask.</summary>
	public class IpMatcher
	{
		private readonly List<KeyValuePair<byte[], byte[]>> _Networks = new List<KeyValuePair<byte[], byte[]>>();

		public void Add(string ip, string netmask)
		{
			byte[] address = IPAddress.Parse(ip).GetAddressBytes();
			byte[] mask = IPAddress.Parse(netmask).GetAddressBytes();
			if (address.Length != mask.Length)
				throw new ArgumentException("The address and the netmask are of different families.");
			lock (_Networks)
				_Networks.Add(new KeyValuePair<byte[], byte[]>(address, mask));
		}

		internal bool Matches(IPAddress address)
		{
			if (address.IsIPv4MappedToIPv6)
				address = address.MapToIPv4();
			byte[] bytes = address.GetAddressBytes();
			lock (_Networks)
			{
				return _Networks.Any(n => n.Key.Length == bytes.Length
					&& Enumerable.Range(0, bytes.Length).All(i => (bytes[i] & n.Value[i]) == (n.Key[i] & n.Value[i])));
			}
		}
	}

	public class WebserverRoutes
	{
		/// <summary>Runs before routing; a response it sends ends the request there.</summary>
		public Func<HttpContextBase, Task> PreRouting { get; set; }

		/// <summary>Runs after the route, when the response is complete.</summary>
		public Func<HttpContextBase, Task> PostRouting { get; set; }

		public RoutingGroup PreAuthentication { get; } = new RoutingGroup();
	}

	public class RoutingGroup
	{
		public StaticRouteManager Static { get; } = new StaticRouteManager();
	}

	/// <summary>Routes matched on the method and the exact path (without the query).</summary>
	public class StaticRouteManager
	{
		private readonly Dictionary<string, Func<HttpContextBase, Task>> _Routes = new Dictionary<string, Func<HttpContextBase, Task>>();

		public void Add(HttpMethod method, string path, Func<HttpContextBase, Task> handler)
		{
			lock (_Routes)
				_Routes.Add(method + " " + path, handler);
		}

		internal Func<HttpContextBase, Task> Match(HttpMethod method, string path)
		{
			lock (_Routes)
				return _Routes.TryGetValue(method + " " + path, out Func<HttpContextBase, Task> handler) ? handler : null;
		}
	}

	public class ExceptionEventArgs : EventArgs
	{
		internal ExceptionEventArgs(Exception exception)
		{
			Exception = exception;
		}

		public Exception Exception { get; }
	}

	public class WebserverEvents
	{
		public event EventHandler<ExceptionEventArgs> ExceptionEncountered;
		public event EventHandler ServerStarted;
		public event EventHandler ServerStopped;

		/// <summary>Receives the server's log lines.</summary>
		public Action<string> Logger { get; set; }

		internal void RaiseExceptionEncountered(object sender, Exception exception) => ExceptionEncountered?.Invoke(sender, new ExceptionEventArgs(exception));
		internal void RaiseServerStarted(object sender) => ServerStarted?.Invoke(sender, EventArgs.Empty);
		internal void RaiseServerStopped(object sender) => ServerStopped?.Invoke(sender, EventArgs.Empty);
	}

	public class Timestamp
	{
		internal DateTime Start { get; } = DateTime.UtcNow;
		internal DateTime? End { get; set; }

		/// <summary>Milliseconds from the start to the end, or to now while the request runs.</summary>
		public double TotalMs => ((End ?? DateTime.UtcNow) - Start).TotalMilliseconds;
	}

	public class HttpContextBase
	{
		internal HttpContextBase(HttpListenerContext context, HttpMethod method, WebserverSettings settings)
		{
			Request = new HttpRequestBase(context.Request, method);
			Response = new HttpResponseBase(context.Response, settings);
		}

		public Timestamp Timestamp { get; } = new Timestamp();
		public HttpRequestBase Request { get; }
		public HttpResponseBase Response { get; }
	}

	public class HttpRequestBase
	{
		internal HttpRequestBase(HttpListenerRequest request, HttpMethod method)
		{
			Method = method;
			string raw = request.RawUrl;
			int query = raw.IndexOf('?');
			Url = new UrlDetails(request.Url.GetLeftPart(UriPartial.Authority) + raw, query < 0 ? raw : raw.Substring(0, query));
		}

		public HttpMethod Method { get; }
		public UrlDetails Url { get; }

		/// <summary>The URL as the client sent it, not decoded.</summary>
		public class UrlDetails
		{
			internal UrlDetails(string full, string rawWithoutQuery)
			{
				Full = full;
				RawWithoutQuery = rawWithoutQuery;
			}

			/// <summary>Scheme, host, port, path and query, e.g. "http://localhost:26080/upsolt?code=A".</summary>
			public string Full { get; }

			/// <summary>The path alone, e.g. "/upsolt".</summary>
			public string RawWithoutQuery { get; }
		}
	}

	public class HttpResponseBase
	{
		private readonly HttpListenerResponse _Response;
		private readonly WebserverSettings _Settings;
		private int _Sending = 0;

		internal HttpResponseBase(HttpListenerResponse response, WebserverSettings settings)
		{
			_Response = response;
			_Settings = settings;
		}

		public int StatusCode { get; set; } = 200;
		public string ContentType { get; set; }
		public NameValueCollection Headers { get; } = new NameValueCollection(StringComparer.OrdinalIgnoreCase);

		/// <summary>True once a Send has begun; a response is sent only once.</summary>
		internal bool ResponseSent => _Sending != 0;

		/// <summary>Sends the status and headers with no body. False when it was already sent or the client is gone.</summary>
		public Task<bool> Send()
		{
			return Write(new byte[0]);
		}

		/// <summary>Sends the status, the headers and the text (UTF-8), then closes the response.</summary>
		public Task<bool> Send(string data)
		{
			return Write(Encoding.UTF8.GetBytes(data ?? string.Empty));
		}

		private async Task<bool> Write(byte[] body)
		{
			if (Interlocked.Exchange(ref _Sending, 1) != 0)
				return false;
			try
			{
				_Response.StatusCode = StatusCode;
				if (ContentType != null)
					_Response.ContentType = ContentType;
				_Response.KeepAlive = _Settings.IO.EnableKeepAlive;
				foreach (KeyValuePair<string, string> header in _Settings.Headers.DefaultHeaders)
					SetHeader(header.Key, header.Value);
				foreach (string key in Headers.AllKeys)
					SetHeader(key, Headers.Get(key));
				_Response.ContentLength64 = body.Length;
				await _Response.OutputStream.WriteAsync(body, 0, body.Length);
				_Response.Close();
				return true;
			}
			catch (Exception)
			{
				_Response.Abort();
				return false;
			}
		}

		private void SetHeader(string name, string value)
		{
			if (string.Equals(name, "Connection", StringComparison.OrdinalIgnoreCase))
				_Response.KeepAlive = !string.Equals(value, "close", StringComparison.OrdinalIgnoreCase);
			else
				_Response.Headers[name] = value;
		}
	}

	/// <summary>JSON through System.Text.Json; an object it cannot write (an exception, say) is written as its text.</summary>
	public class SerializationHelper
	{
		public string SerializeJson(object obj, bool pretty)
		{
			var options = new JsonSerializerOptions { WriteIndented = pretty, ReferenceHandler = ReferenceHandler.IgnoreCycles, Converters = { new JsonStringEnumConverter() } };
			try
			{
				return JsonSerializer.Serialize(obj, obj?.GetType() ?? typeof(object), options);
			}
			catch (NotSupportedException)
			{
				return JsonSerializer.Serialize(obj.ToString(), options);
			}
		}
	}

	public abstract class WebserverBase : IDisposable
	{
		protected WebserverBase(WebserverSettings settings, Func<HttpContextBase, Task> defaultRoute)
		{
			Settings = settings ?? throw new ArgumentNullException(nameof(settings));
			DefaultRoute = defaultRoute ?? throw new ArgumentNullException(nameof(defaultRoute));
		}

		public WebserverSettings Settings { get; }
		public WebserverRoutes Routes { get; } = new WebserverRoutes();
		public WebserverEvents Events { get; } = new WebserverEvents();
		public SerializationHelper Serializer { get; } = new SerializationHelper();

		/// <summary>Serves every request no static route matches.</summary>
		protected Func<HttpContextBase, Task> DefaultRoute { get; }

		public abstract void Start();
		public abstract void Stop();

		public virtual void Dispose()
		{
			Stop();
		}
	}
}

namespace WatsonWebserver
{
	public class Webserver : WebserverBase
	{
		private readonly object _Lock = new object();
		private HttpListener _Listener;

		public Webserver(WebserverSettings settings, Func<HttpContextBase, Task> defaultRoute)
			: base(settings, defaultRoute)
		{
		}

		/// <summary>Listens on Settings.Prefix; requests are served on the thread pool until Stop.</summary>
		public override void Start()
		{
			lock (_Lock)
			{
				if (_Listener != null)
					throw new InvalidOperationException("The web server is already listening.");
				var listener = new HttpListener();
				listener.Prefixes.Add(Settings.Prefix);
				listener.Start();
				_Listener = listener;
				new Thread(() => Accept(listener)) { IsBackground = true, Name = "Webserver " + Settings.Prefix }.Start();
			}
			Events.RaiseServerStarted(this);
		}

		/// <summary>Stops listening and frees the port; Start may be called again.</summary>
		public override void Stop()
		{
			lock (_Lock)
			{
				if (_Listener == null)
					return;
				_Listener.Close();
				_Listener = null;
			}
			Events.RaiseServerStopped(this);
		}

		private void Accept(HttpListener listener)
		{
			while (true)
			{
				HttpListenerContext context;
				try
				{
					context = listener.GetContext();
				}
				catch (Exception)
				{
					return; // closed by Stop
				}
				Task.Run(() => Serve(context));
			}
		}

		private async Task Serve(HttpListenerContext context)
		{
			if (!Enum.TryParse(context.Request.HttpMethod, true, out HttpMethod method))
			{
				context.Response.StatusCode = 405;
				context.Response.Close();
				return;
			}

			var ctx = new HttpContextBase(context, method, Settings);
			if (Settings.Debug.Requests)
				Events.Logger?.Invoke("Request: " + method + " " + ctx.Request.Url.Full + " from " + context.Request.RemoteEndPoint);

			try
			{
				if (!Settings.AccessControl.Permits(context.Request.RemoteEndPoint.Address))
				{
					ctx.Response.StatusCode = 403;
				}
				else
				{
					if (Routes.PreRouting != null)
						await Routes.PreRouting(ctx);
					if (!ctx.Response.ResponseSent)
						await (Routes.PreAuthentication.Static.Match(method, ctx.Request.Url.RawWithoutQuery) ?? DefaultRoute)(ctx);
				}
			}
			catch (Exception e)
			{
				Events.RaiseExceptionEncountered(this, e);
				ctx.Response.StatusCode = 500;
			}

			// A route that left its response unsent is answered here with the status alone.
			await ctx.Response.Send();
			ctx.Timestamp.End = DateTime.UtcNow;

			try
			{
				if (Routes.PostRouting != null)
					await Routes.PostRouting(ctx);
			}
			catch (Exception e)
			{
				Events.RaiseExceptionEncountered(this, e);
			}

			if (Settings.Debug.Responses)
				Events.Logger?.Invoke("Response: " + method + " " + ctx.Request.Url.RawWithoutQuery + " " + ctx.Response.StatusCode + " (" + ctx.Timestamp.TotalMs + " ms)");
		}
	}
}
