/*
 * Identifies the default browser by reading the current user's http URL association ProgID from
 * the registry. It then reads that ProgID's shell open command under HKEY_CLASSES_ROOT and splits
 * it into executable path and argument text. Early exits return a BrowserInfo with only
 * Application set, to Unknown.
 */
using Microsoft.Win32;
using System;

namespace Brirero.Parcel
{
	/// <summary>
	/// Provides interaction to various services related to web browsers.
	/// </summary>
	public class BrowserInteraction
	{
		/// <summary>
		/// This enumeration lists valid browser application identifications.
		/// </summary>
		public enum BrowserApplication
		{
			Unknown,
			InternetExplorer,
			Edge,
			Chrome,
			Safari,
			Firefox,
			Opera
		}

		/// <summary>
		/// Result of GetDefaultBrowser; ProgID, Path and Arguments stay null when the lookup stops
		/// before reaching them.
		/// </summary>
		public struct BrowserInfo
		{
			public BrowserApplication Application;
			public string? ProgID, Path, Arguments;
		}

		public static BrowserInfo GetDefaultBrowser()
		{
			BrowserInfo ret = new BrowserInfo() { Application = BrowserApplication.Unknown, };
			string bpath = string.Empty;

#pragma warning disable CA1416, CS8602

			using (var userChoiceKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice")) {
				if (userChoiceKey == null) {
					ret.Application = BrowserApplication.Unknown;
					return ret;
				}

				var progIdValue = userChoiceKey.GetValue("Progid");
				if (progIdValue == null) {
					ret.Application = BrowserApplication.Unknown;
					return ret;
				}

				ret.ProgID = progIdValue.ToString();
				if (string.IsNullOrWhiteSpace(ret.ProgID)) {
					ret.Application = BrowserApplication.Unknown;
					return ret;
				}

				// Prefix tests classify the ProgID, and one Edge ProgID is matched exactly. An
				// unmatched ProgID stays Unknown but still goes on to the command lookup.
				if (ret.ProgID.StartsWith("IE.HTTP")) {
					ret.Application = BrowserApplication.InternetExplorer;
				} else if (ret.ProgID.StartsWith("MSEdgeHTM") || ret.ProgID == "AppXq0fevzme2pys62n3e0fbqa7peapykr8v") {
					ret.Application = BrowserApplication.Edge;
				} else if (ret.ProgID.StartsWith("ChromeHTML")) {
					ret.Application = BrowserApplication.Chrome;
				} else if (ret.ProgID.StartsWith("SafariHTML")) {
					ret.Application = BrowserApplication.Safari;
				} else if (ret.ProgID.StartsWith("FirefoxURL")) {
					ret.Application = BrowserApplication.Firefox;
				} else if (ret.ProgID.StartsWith("OperaStable")) {
					ret.Application = BrowserApplication.Opera;
				} else {
					ret.Application = BrowserApplication.Unknown;
				}

				using var cmdKey = Registry.ClassesRoot.OpenSubKey(ret.ProgID + @"\shell\open\command");
				if (cmdKey != null) {
					bpath = cmdKey?.GetValue(null).ToString();
					bpath = bpath.Trim();
					// A quoted command keeps its quotes in Path: for "C:\b\x.exe" --url, endIndex
					// is the closing quote, Path includes it, and Arguments starts two characters
					// later, past the quote and space.
					if (bpath.StartsWith("\"")) {
						int endIndex = bpath.IndexOf("\"", 1);

						if (endIndex > 0) {
							ret.Path = bpath.Substring(0, endIndex + 1);
						} else {
							ret.Path = bpath;
						}

						ret.Arguments = bpath.Substring(Math.Min(endIndex + 2, bpath.Length));
					} else {
						// Unquoted commands end the path at the first .exe, then .EXE: C:\b\x.exe
						// -u gives Path C:\b\x.exe and Arguments " -u" with its leading space.
						// With no match, Path is the whole command and Arguments is empty.
						int endIndex = bpath.IndexOf(".exe", 1);
						if (endIndex == -1) {
							endIndex = bpath.IndexOf(".EXE", 1);
						}

						if (endIndex > 0) {
							ret.Path = bpath.Substring(0, endIndex + 4);
						} else {
							ret.Path = bpath;
						}

						ret.Arguments = bpath.Substring(endIndex > 0 ? endIndex + 4 : bpath.Length);
					}
				}
			}

#pragma warning restore CA1416, CS8602

			return ret;
		}
	}
}
