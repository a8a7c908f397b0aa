// Registers stubs/browser/browser.exe (the stand-in for the user's web browser) as the default browser in Mono's
// registry, where BrowserInteraction.GetDefaultBrowser looks: the http UserChoice ProgId (HKCU) and that ProgId's
// shell\open\command (HKCR). Run from the repository root with Mono's C# shell: csharp stubs/browser/register.cs
using Microsoft.Win32;

string command = System.IO.Path.GetFullPath("stubs/browser/browser.exe") + " \"%1\"";
Registry.ClassesRoot.CreateSubKey(@"BrowserStandIn.HTTP\shell\open\command").SetValue(null, command);
Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice").SetValue("Progid", "BrowserStandIn.HTTP");
print("Default browser: " + command);
