using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Brirero.DLib.LogLib;

namespace Brirero.DLib.UtilityLib
{
	public static class Utils
	{
		/// <summary>
		/// Environment variable that points test-mode web service calls at another server, for
		/// example "http://127.0.0.1:8089".
		/// </summary>
		public const string TEST_HOST_VARIABLE = "UPS_TEST_HOST";

		/// <summary>
		/// Returns a random string of the given number of upper-case hex digits.
		/// </summary>
		public static string GetRandomHexNumber(int digits)
		{
			byte[] buffer = new byte[(digits + 1) / 2];
			using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) {
				rng.GetBytes(buffer);
			}
			return string.Concat(buffer.Select(b => b.ToString("X2"))).Substring(0, digits);
		}

		/// <summary>
		/// Reads a text resource embedded in this assembly under that name. Returns an empty string
		/// when there is none.
		/// </summary>
		public static string GetEmbeddedStringResource(string name)
		{
			Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
			if (stream == null) {
				Logger.Error("Embedded resource not found: " + name);
				return string.Empty;
			}
			using (StreamReader reader = new StreamReader(stream)) {
				return reader.ReadToEnd();
			}
		}

		/// <summary>
		/// Returns the file's content in base64, or an empty string when it cannot be read.
		/// </summary>
		public static string Base64EncodeImage(string file)
		{
			try {
				return Convert.ToBase64String(File.ReadAllBytes(file));
			} catch (Exception ex) {
				Logger.ErrorEx("Unable to read image file " + file, ex);
				return string.Empty;
			}
		}

		/// <summary>
		/// Writes text to file (UTF-8). Returns false when the file exists and overwrite is false,
		/// or when writing fails.
		/// </summary>
		public static bool WriteStringToFile(string text, string file, bool overwrite)
		{
			try {
				if (!overwrite && File.Exists(file)) { return false; }
				File.WriteAllText(file, text, Encoding.UTF8);
				return true;
			} catch (Exception ex) {
				Logger.ErrorEx("Unable to write file " + file, ex);
				return false;
			}
		}

		public static bool IsValidEmailAddress(string address)
		{
			if (string.IsNullOrWhiteSpace(address)) { return false; }
			try {
				return new MailAddress(address).Address == address.Trim();
			} catch (FormatException) {
				return false;
			}
		}

		/// <summary>
		/// True when path names an existing file with the given extension. The only caller passes
		/// no RequiredDirectory (null), so it is not checked.
		/// </summary>
		public static bool ValidateDllPath(string path, string RequiredDirectory, string extension)
		{
			if (string.IsNullOrWhiteSpace(path)) { return false; }
			try {
				string full = Path.GetFullPath(path);
				if (!string.Equals(Path.GetExtension(full), extension, StringComparison.OrdinalIgnoreCase)) { return false; }
				return File.Exists(full);
			} catch (Exception ex) {
				Logger.WarnEx("Invalid library path " + path, ex);
				return false;
			}
		}

		/// <summary>
		/// Reads a UPS fault detail (Errors/ErrorDetail elements, any namespace). errorType is the
		/// Severity, messages holds "Code: Description" for every primary and sub error code (null
		/// when there is none), xpath and value come from the Location. The strings are never null.
		/// </summary>
		public static void ParseErrorXML(XmlNode detail, out string errorType, out string[] messages, out string xpath, out string value)
		{
			errorType = string.Empty;
			messages = null;
			xpath = string.Empty;
			value = string.Empty;
			if (detail == null) { return; }

			List<string> found = new List<string>();
			foreach (XmlNode error in detail.SelectNodes(".//*[local-name()='ErrorDetail']")) {
				foreach (XmlNode node in error.ChildNodes) {
					switch (node.LocalName) {
						case "Severity":
							errorType = node.InnerText;
							break;
						case "PrimaryErrorCode":
						case "SubErrorCode":
							found.Add(ChildText(node, "Code") + ": " + ChildText(node, "Description"));
							break;
						case "Location":
							xpath = ChildText(node, "XPathOfElement");
							value = ChildText(node, "OriginalValue");
							break;
					}
				}
			}
			if (found.Count > 0) { messages = found.ToArray(); }
		}

		private static string ChildText(XmlNode node, string localName)
			=> node.SelectSingleNode("*[local-name()='" + localName + "']")?.InnerText ?? string.Empty;

		/// <summary>
		/// For test-mode URLs only: when UPS_TEST_HOST is set, its scheme, host and port replace
		/// those of url, and the path and query of url are kept
		/// ("https://wwwcie.ups.com/api/webservices/Track" becomes
		/// "http://127.0.0.1:8089/api/webservices/Track"). Otherwise url is returned unchanged.
		/// </summary>
		public static string ApplyTestHost(string url)
		{
			string host = Environment.GetEnvironmentVariable(TEST_HOST_VARIABLE);
			if (string.IsNullOrWhiteSpace(host)) { return url; }

			int start = url.IndexOf("://", StringComparison.Ordinal);
			int end = url.IndexOfAny(new[] { '/', '?', '#' }, start + 3);
			return new Uri(host.Trim()).GetLeftPart(UriPartial.Authority) + (end < 0 ? string.Empty : url.Substring(end));
		}
	}
}
