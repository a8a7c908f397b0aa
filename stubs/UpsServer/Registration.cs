// Stand-in for the UPS Registration web service (ProcessRegister and ProcessManageAccount, path /webservices/Registration):
// a plain account service that keeps the accounts registered since it started, in memory.
// Rules it answers by:
// - The UPSSecurity UsernameToken needs a user name and a password; otherwise a SOAP fault (250002).
// - ProcessRegister needs Username, Password and ShipperAccount/AccountNumber; a missing one is a SOAP fault (250001)
//   naming it. It records the request under its Username (a later registration of the same name replaces it).
// - ProcessManageAccount answers for the account registered under the UsernameToken's user name; none is a fault (250004).
// - Account status, from the shipper account number: a number ending in "9" is "020" (suspended); any other is "010"
//   (linked) on ProcessRegister and "040" (active) on ProcessManageAccount.
// - The answer's Disclaimer names the user, the account number and name, the customer
//   and company names, and where notices go (the e-mail address, or none when NotificationCode is "00").
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace UpsServer
{
	public static partial class Server
	{
		private static readonly XNamespace RegistrationNs = "http://www.ups.com/XMLSchema/XOLTWS/Registration/v1.0";
		private static readonly ConcurrentDictionary<string, XElement> Accounts = new ConcurrentDictionary<string, XElement>();

		private static void Registration(HttpListenerContext context)
		{
			XElement envelope = ReadSoap(context);
			XElement token = envelope.Find("UsernameToken");
			string user = token.Text("Username");
			if (user.Length == 0 || token.Text("Password").Length == 0)
			{
				ReplyFault(context, "250002", "Invalid Authentication Information: user name and password are required.", "/UPSSecurity/UsernameToken", user);
				return;
			}

			XElement request = envelope.Find("Body").Elements().First();
			bool register = request.Name.LocalName == "RegisterRequest";
			if (register)
			{
				string missing = new[] { "Username", "Password", "AccountNumber" }.FirstOrDefault(name => request.Text(name).Length == 0);
				if (missing != null)
				{
					ReplyFault(context, "250001", "Missing required element: " + missing + ".", "/RegisterRequest//" + missing, "");
					return;
				}
				user = request.Text("Username");
				Accounts[user] = request;
			}
			else if (!Accounts.TryGetValue(user, out request))
			{
				ReplyFault(context, "250004", "No account is registered for user " + user + ".", "/UPSSecurity/UsernameToken/Username", user);
				return;
			}

			string number = request.Text("AccountNumber");
			string[] status = number.EndsWith("9") ? new[] { "020", "Account " + number + " is suspended." }
				: register ? new[] { "010", "Account " + number + " is linked to user " + user + "." }
				: new[] { "040", "Account " + number + " of user " + user + " is active." };
			string notices = request.Text("NotificationCode") == "00" ? "no e-mail notices" : "notices go to " + request.Text("EmailAddress");
			string disclaimer = string.Format("User {0}, account {1} ({2}) of {3}, {4}: {5}.", user, number, request.Text("AccountName"),
				request.Text("CustomerName"), request.Text("CompanyName"), notices);

			ReplySoap(context, new XElement(RegistrationNs + (register ? "RegisterResponse" : "ManageAccountResponse"),
				new XAttribute(XNamespace.Xmlns + "reg", RegistrationNs), new XAttribute(XNamespace.Xmlns + "common", CommonNs),
				new XElement(CommonNs + "Response",
					new XElement(CommonNs + "ResponseStatus", new XElement(CommonNs + "Code", "1"), new XElement(CommonNs + "Description", "Success"))),
				new XElement(RegistrationNs + "ShipperAccountStatus", new XElement(RegistrationNs + "Code", status[0]), new XElement(RegistrationNs + "Description", status[1])),
				new XElement(RegistrationNs + "Disclaimer", disclaimer)));
		}
	}
}
