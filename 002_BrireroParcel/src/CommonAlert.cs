/*
 * Holds one notice with code, message, severity and optional context fields, and formats it either
 * as a long labelled line or as a short bracketed one.
 */
using System;

namespace Brirero.Parcel
{
	public class CommonAlert
	{
		public enum CommonAlertSeverityType
		{
			UNKNOWN,
			DEBUG,
			INFO,
			WARNING
		}

		public string Code { get; set; }
		public string Message { get; set; }
		public CommonAlertSeverityType Severity { get; set; }

		public string? Source { get; set; }
		public string? Element { get; set; }
		public string? TransactionID { get; set; }

		/// <summary>
		/// Code and message must be non-empty; an empty string also throws ArgumentNullException.
		/// The property setters do not repeat this check.
		/// </summary>
		public CommonAlert(string code, string message, CommonAlertSeverityType severity, string? source = null, string? element = null, string? transactionid = null)
		{
			if(string.IsNullOrEmpty(code)) {
				throw new ArgumentNullException("code");
			}

			if(string.IsNullOrEmpty(message)) {
				throw new ArgumentNullException("message");
			}

			Code = code;
			Message = message;
			Severity = severity;
			Source = source;
			Element = element;
			TransactionID = transactionid;
		}

		public override string ToString()
		{
			string ret = "";

			// UNKNOWN and any value cast from outside the enum both print as Other.
			switch (Severity) {
				case CommonAlertSeverityType.DEBUG:
					ret += "Severity: \"Debug\", ";
					break;
				case CommonAlertSeverityType.INFO:
					ret += "Severity: \"Info\", ";
					break;
				case CommonAlertSeverityType.WARNING:
					ret += "Severity: \"Warning\", ";
					break;
				default:
					ret += "Severity: \"Other\", ";
					break;
			}

			ret += string.Format("Code: {0}, Message: \"{1}\"", Code, Message);
			// Optional fields are appended only when non-blank, so an alert with Source "  " and
			// the rest null prints just severity, code and message.
			if (!string.IsNullOrEmpty(Source?.Trim())) {ret += ", Source: " + Source;}
			if (!string.IsNullOrEmpty(Element?.Trim())) {ret += ", Element: " + Element;}
			if (!string.IsNullOrEmpty(TransactionID?.Trim())) {ret += ", Transaction ID: " + TransactionID;}

			return ret;
		}

		public string ToShortString()
			=> string.Format("[{0}] {1}", Code, Message);
	}
}
