/*
 * Same shape as CommonAlert but for errors: it adds an optional Detail text, uses its own severity
 * scale, and formats to the same long and short string layouts.
 */
using System;

namespace Brirero.Parcel
{
	public class CommonError
	{
		public enum CommonErrorSeverityType
		{
			UNKNOWN,
			DEBUG,
			ERROR,
			CRITICAL
		}

		public string Code { get; set; }
		public string Message { get; set; }
		public string? Detail { get; set; }
		public CommonErrorSeverityType Severity { get; set; }

		public string? Source { get; set; }
		public string? Element { get; set; }
		public string? TransactionID { get; set; }

		/// <summary>
		/// Code and message must be non-empty, and empty strings throw ArgumentNullException too;
		/// detail and the context fields may be null.
		/// </summary>
		public CommonError(string code, string message, CommonErrorSeverityType severity, string? detail = null, string? source = null, string? element = null, string? transactionid = null)
		{
			if(string.IsNullOrEmpty(code)) {
				throw new ArgumentNullException("code");
			}

			if (string.IsNullOrEmpty(message)) {
				throw new ArgumentNullException("message");
			}

			this.Detail = detail;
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

			// UNKNOWN and out-of-range casts fall to Other.
			switch (Severity) {
				case CommonErrorSeverityType.DEBUG:
					ret += "Severity: \"Debug\", ";
					break;
				case CommonErrorSeverityType.ERROR:
					ret += "Severity: \"Error\", ";
					break;
				case CommonErrorSeverityType.CRITICAL:
					ret += "Severity: \"Critical\", ";
					break;
				default:
					ret += "Severity: \"Other\", ";
					break;
			}

			ret += string.Format("Code: {0}, Message: \"{1}\"", Code, Message);
			// Detail is quoted and placed before the context fields, and each field is skipped
			// when null or whitespace. For example, an ERROR with code E1, message Bad and Detail
			// x gives Severity: "Error", Code: E1, Message: "Bad", Detail: "x".
			if (!string.IsNullOrEmpty(Detail?.Trim())) {ret += ", Detail: \"" + Detail + "\"";}
			if (!string.IsNullOrEmpty(Source?.Trim())) {ret += ", Source: " + Source;}
			if (!string.IsNullOrEmpty(Element?.Trim())) {ret += ", Element: " + Element;}
			if (!string.IsNullOrEmpty(TransactionID?.Trim())) {ret += ", Transaction ID: " + TransactionID;}

			return ret;
		}

		public string ToShortString()
			=> string.Format("[{0}] {1}", Code, Message);
	}
}
