// Stand-in for the UPS web services, which cannot be reached here.
// A small console program on HttpListener, bound to 127.0.0.1 only: it reads each request, routes it by its
// path to the operation's handler, and answers what the handler computes from the request and its data file.
// Usage: UpsServer.exe <port>   (then set UPS_TEST_HOST=http://127.0.0.1:<port> for the plug-ins in test mode)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace UpsServer
{
	public static partial class Server
	{
		private static readonly XNamespace SoapEnv = "http://schemas.xmlsoap.org/soap/envelope/";
		private static readonly XNamespace CommonNs = "http://www.ups.com/XMLSchema/XOLTWS/Common/v1.0";
		private static readonly XNamespace ErrorNs = "http://www.ups.com/XMLSchema/XOLTWS/Error/v1.1";

		// Path (as the plug-ins' test URLs end) to the operation that answers it.
		private static readonly Dictionary<string, Action<HttpListenerContext>> Routes = new Dictionary<string, Action<HttpListenerContext>>(StringComparer.OrdinalIgnoreCase)
		{
			{ "/webservices/FreightRate", FreightRate },
			{ "/api/webservices/Track", Track },
			{ "/webservices/License", License },
			{ "/webservices/Registration", Registration },
			{ "/security/v1/oauth/authorize", OAuthAuthorize },
			{ "/security/v1/oauth/signin", OAuthSignIn },
			{ "/security/v1/oauth/token", OAuthToken },
			{ "/security/v1/oauth/refresh", OAuthRefresh },
		};

		public static int Main(string[] args)
		{
			if (args.Length != 1 || !int.TryParse(args[0], out int port))
			{
				Console.Error.WriteLine("Usage: UpsServer.exe <port>");
				return 2;
			}
			Start(port);
			Console.WriteLine("UPS stand-in listening on http://127.0.0.1:" + port + "/");
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}

		/// <summary>Starts listening on 127.0.0.1:port and serves requests on a background thread.</summary>
		public static HttpListener Start(int port)
		{
			var listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			new Thread(() =>
			{
				while (listener.IsListening)
				{
					HttpListenerContext context;
					try { context = listener.GetContext(); }
					catch (Exception) { break; }
					ThreadPool.QueueUserWorkItem(_ => Serve(context));
				}
			}) { IsBackground = true }.Start();
			return listener;
		}

		private static void Serve(HttpListenerContext context)
		{
			try
			{
				if (Routes.TryGetValue(context.Request.Url.AbsolutePath.TrimEnd('/'), out Action<HttpListenerContext> handler))
					handler(context);
				else
					Reply(context, 404, "text/plain", "No such operation: " + context.Request.Url.AbsolutePath);
			}
			catch (Exception ex)
			{
				Reply(context, 500, "text/plain", ex.Message);
			}
		}

		/// <summary>Reads the SOAP request and returns its Envelope.</summary>
		internal static XElement ReadSoap(HttpListenerContext context)
		{
			using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
				return XElement.Parse(reader.ReadToEnd());
		}

		/// <summary>The first descendant with this local name, in any namespace; null when there is none.</summary>
		internal static XElement Find(this XElement element, string localName)
		{
			return element?.Descendants().FirstOrDefault(e => e.Name.LocalName == localName);
		}

		/// <summary>The text of the first descendant with this local name, or "" when there is none.</summary>
		internal static string Text(this XElement element, string localName)
		{
			return element.Find(localName)?.Value ?? "";
		}

		/// <summary>Answers a SOAP envelope with this body element.</summary>
		internal static void ReplySoap(HttpListenerContext context, XElement body, int status = 200)
		{
			var envelope = new XElement(SoapEnv + "Envelope", new XAttribute(XNamespace.Xmlns + "soapenv", SoapEnv), new XElement(SoapEnv + "Body", body));
			Reply(context, status, "text/xml; charset=utf-8", envelope.ToString(SaveOptions.DisableFormatting));
		}

		/// <summary>Answers a SOAP fault (HTTP 500) whose detail is a UPS error: one hard error with its code,
		/// description and the location (element and value) it concerns.</summary>
		internal static void ReplyFault(HttpListenerContext context, string code, string description, string xpath, string value)
		{
			ReplySoap(context, new XElement(SoapEnv + "Fault",
				new XElement("faultcode", "soapenv:Client"),
				new XElement("faultstring", "An exception has been raised as a result of client data."),
				new XElement("detail",
					new XElement(ErrorNs + "Errors", new XAttribute(XNamespace.Xmlns + "err", ErrorNs),
						new XElement(ErrorNs + "ErrorDetail",
							new XElement(ErrorNs + "Severity", "Hard"),
							new XElement(ErrorNs + "PrimaryErrorCode", new XElement(ErrorNs + "Code", code), new XElement(ErrorNs + "Description", description)),
							new XElement(ErrorNs + "Location", new XElement(ErrorNs + "XPathOfElement", xpath), new XElement(ErrorNs + "OriginalValue", value)))))), 500);
		}

		internal static void Reply(HttpListenerContext context, int status, string contentType, string text)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			context.Response.StatusCode = status;
			context.Response.ContentType = contentType;
			context.Response.ContentLength64 = bytes.Length;
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
			context.Response.Close();
		}

		/// <summary>A data file shipped beside the program.</summary>
		internal static string DataFile(string name)
		{
			return Path.Combine(Path.GetDirectoryName(new Uri(typeof(Server).Assembly.CodeBase).LocalPath), name);
		}
	}
}
