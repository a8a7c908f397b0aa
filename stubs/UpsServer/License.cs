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
		private static void License(HttpListenerContext context)
		{
			XElement envelope = ReadSoap(context);
			string operation = envelope.Find("Body")?.Elements().FirstOrDefault()?.Name.LocalName ?? "(none)";
			ReplyFault(context, "250003", "No access licence is granted: " + operation + " refused by the stand-in licence server.",
				"/" + operation + "/DeveloperLicenseNumber", envelope.Text("DeveloperLicenseNumber"));
		}
	}
}
