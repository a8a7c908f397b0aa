// Stand-in for the UPS License web service (AccessLicenseAgreement and AccessLicense, path /webservices/License).
// A licence server's stand-in always refuses: both operations answer a SOAP fault whose detail is a UPS error
// (Errors/ErrorDetail: Severity "Hard", PrimaryErrorCode 250003 with a description naming the refused operation,
// and the Location of the developer licence number with the value the request sent). It never answers agreement
// text or an Access License Number.
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace UpsServer
{
	public static partial class Server
	{
		private static readonly XNamespace ErrorNs = "http://www.ups.com/XMLSchema/XOLTWS/Error/v1.1";

		private static void License(HttpListenerContext context)
		{
			XElement envelope = ReadSoap(context);
			string operation = envelope.Find("Body")?.Elements().FirstOrDefault()?.Name.LocalName ?? "(none)";
			ReplyFault(context, "An exception has been raised as a result of client data.",
				UpsError("250003", "No access licence is granted: " + operation + " refused by the stand-in licence server.",
					"/" + operation + "/DeveloperLicenseNumber", envelope.Text("DeveloperLicenseNumber")));
		}

		/// <summary>A UPS fault detail: one hard error with its code, description and the location it concerns.</summary>
		private static XElement UpsError(string code, string description, string xpath, string value)
		{
			return new XElement(ErrorNs + "Errors", new XAttribute(XNamespace.Xmlns + "err", ErrorNs),
				new XElement(ErrorNs + "ErrorDetail",
					new XElement(ErrorNs + "Severity", "Hard"),
					new XElement(ErrorNs + "PrimaryErrorCode", new XElement(ErrorNs + "Code", code), new XElement(ErrorNs + "Description", description)),
					new XElement(ErrorNs + "Location", new XElement(ErrorNs + "XPathOfElement", xpath), new XElement(ErrorNs + "OriginalValue", value))));
		}
	}
}
