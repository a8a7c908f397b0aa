// Stand-in for the UPS FreightRate SOAP service (ProcessFreightRate, UPS Ground Freight Pricing).
// It refuses with a SOAP fault (error 250002) a request whose UPSSecurity header has an empty Username, Password
// or AccessLicenseNumber. Otherwise it rates the request by this rule of its own (amounts in USD, 2 decimals):
// - each commodity costs Weight/Value x FreightClass / 100 (500 lbs of class 70 cost 350.00);
// - LND_GROSS is the sum of the commodities, DSCNT 30 % of it, AFTR_DSCNT the gross less the discount,
//   FUEL_SUR 10 % of AFTR_DSCNT; TotalShipmentCharge = AFTR_DSCNT + FUEL_SUR;
// - when the request carries AlternateRateOptions, one AlternateRatesResponse of that code and description
//   rates the same gross at a 40 % discount (LND_GROSS, DSCNT, AFTR_DSCNT);
// - a commodity whose weight or freight class is not a positive number cannot be rated: the answer is then a
//   success with an Alert naming it, and no rates and no total.
using System.Globalization;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace UpsServer
{
	public static partial class Server
	{
		private static readonly XNamespace FreightNs = "http://www.ups.com/XMLSchema/XOLTWS/FreightRate/v1.0";

		private static void FreightRate(HttpListenerContext context)
		{
			XElement request = ReadSoap(context);
			if (request.Text("Username") == "" || request.Text("Password") == "" || request.Text("AccessLicenseNumber") == "")
			{
				ReplyFault(context, "250002", "Invalid Authentication Information.", "/UPSSecurity", "");
				return;
			}

			var answer = new XElement(FreightNs + "FreightRateResponse",
				new XElement(CommonNs + "Response",
					new XElement(CommonNs + "ResponseStatus", new XElement(CommonNs + "Code", "1"), new XElement(CommonNs + "Description", "Success"))));
			decimal gross = 0;
			int number = 0;
			foreach (XElement commodity in request.Descendants().Where(e => e.Name.LocalName == "Commodity"))
			{
				number++;
				bool rated = decimal.TryParse(commodity.Find("Weight").Text("Value"), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal weight)
					& decimal.TryParse(commodity.Text("FreightClass"), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal freightClass);
				if (!rated || weight <= 0 || freightClass <= 0)
				{
					answer.Element(CommonNs + "Response").Add(new XElement(CommonNs + "Alert",
						new XElement(CommonNs + "Code", "9360001"), new XElement(CommonNs + "Description", "Commodity " + number + " cannot be rated.")));
					ReplySoap(context, answer);
					return;
				}
				gross += decimal.Round(weight * freightClass / 100, 2);
			}

			decimal afterDiscount = gross - decimal.Round(gross * 0.30m, 2);
			decimal fuel = decimal.Round(afterDiscount * 0.10m, 2);
			answer.Add(FreightRateItems(gross, 0.30m),
				new XElement(FreightNs + "Rate", FreightCode("Type", "FUEL_SUR", "Fuel Surcharge"), FreightFactor(fuel)),
				new XElement(FreightNs + "TotalShipmentCharge", new XElement(FreightNs + "CurrencyCode", "USD"), new XElement(FreightNs + "MonetaryValue", FreightMoney(afterDiscount + fuel))));
			XElement alternate = request.Find("AlternateRateOptions");
			if (alternate != null)
				answer.Add(new XElement(FreightNs + "AlternateRatesResponse",
					FreightCode("AlternateRateType", alternate.Text("Code"), alternate.Text("Description")), FreightRateItems(gross, 0.40m)));
			ReplySoap(context, answer);
		}

		/// <summary>The LND_GROSS, DSCNT and AFTR_DSCNT rate items of this gross at this discount.</summary>
		private static XElement[] FreightRateItems(decimal gross, decimal discountRate)
		{
			decimal discount = decimal.Round(gross * discountRate, 2);
			return new[]
			{
				new XElement(FreightNs + "Rate", FreightCode("Type", "LND_GROSS", "Gross Charges"), FreightFactor(gross)),
				new XElement(FreightNs + "Rate", FreightCode("Type", "DSCNT", "Discount"), FreightFactor(discount)),
				new XElement(FreightNs + "Rate", FreightCode("Type", "AFTR_DSCNT", "After Discount"), FreightFactor(gross - discount)),
			};
		}

		private static XElement FreightCode(string name, string code, string description)
		{
			return new XElement(FreightNs + name, new XElement(FreightNs + "Code", code), new XElement(FreightNs + "Description", description));
		}

		private static XElement FreightFactor(decimal amount)
		{
			return new XElement(FreightNs + "Factor", new XElement(FreightNs + "Value", FreightMoney(amount)), FreightCode("UnitOfMeasurement", "USD", "US Dollars"));
		}

		private static string FreightMoney(decimal amount)
		{
			return amount.ToString("0.00", CultureInfo.InvariantCulture);
		}
	}
}
