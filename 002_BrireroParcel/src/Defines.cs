using System;
using System.Reflection;

/// <summary>
/// Holds the nested delimiter characters used to split fields and records, and reports this
/// assembly's version, name and product suite.
/// </summary>
internal class ReqExtDefines
{
	// Field and record delimiters (UTF-8 byte values)
	public const char DELIM_L1 = '§';	// UTF-8: 0xC2 0xA7
	public const char DELIM_L2 = '¶';	// UTF-8: 0xC2 0xB6
	public const char DELIM_L3 = 'µ';	// UTF-8: 0xC2 0xB5
	public const char DELIM_L4 = '÷';	// UTF-8: 0xC3 0xB7
	public const char DELIM_L5 = '«';	// UTF-8: 0xC2 0xAB

	/// <summary>
	/// This function retrieves the assembly version of this component if available.
	/// </summary>
	/// <returns>Component version number.</returns>
	public static string GetExtLibVersion()
	{
		// Both version methods read this assembly's own name, not the caller's, so they report
		// this component even when hosted by another program.
		AssemblyName assemblyname = typeof(ReqExtDefines).Assembly.GetName();
		System.Version? version = assemblyname.Version;
		if (version != null) { return version.ToString(); }
		return "Unknown";
	}

	/// <summary>
	/// This function retrieves the assembly name if available.
	/// </summary>
	/// <returns>Component name and version number or code "Unknown".</returns>
	public static string GetProductStamp()
	{
		AssemblyName assemblyname = typeof(ReqExtDefines).Assembly.GetName();
		System.Version? version = assemblyname.Version;
		// Returns "Unknown" without the name whenever the version is missing, even if the name
		// itself is present.
		if (version != null) { return assemblyname.Name + " " + version.ToString(); }
		return "Unknown";
	}

	/// <summary>
	/// This function retrieves the assembly suite if available.
	/// </summary>
	/// <returns>Product suite string if defined or DefaultValue.</returns>
	public static string GetProductSuite(string DefaultValue)
	{
		// An empty suite string counts as undefined, so DefaultValue is returned both when the
		// attribute is absent and when it holds an empty string.
		string sCheckStr = GetProductSuite();
		if (string.IsNullOrEmpty(sCheckStr)) {
			return DefaultValue;
		} else {
			return sCheckStr;
		}
	}

	/// <summary>
	/// This function retrieves the assembly suite if available.
	/// </summary>
	/// <returns>Product suite string if defined or blank.</returns>
	public static string GetProductSuite()
	{
		try {
			// Indexing [0] throws when the attribute is not applied; the catch below turns that
			// into an empty string.
			AssemblyProductSuite? myprodsuite = (AssemblyProductSuite?)typeof(ReqExtDefines).Assembly.GetCustomAttributes(typeof(AssemblyProductSuite), false)[0];
			if (myprodsuite != null) {
				if (myprodsuite.ProductSuite != null) {
					return myprodsuite.ProductSuite;
				} else {
					return string.Empty;
				}
			} else {
				return string.Empty;
			}
		} catch {
			return string.Empty;
		}
	}		
}

/// <summary>
/// Applied at assembly level so GetProductSuite can read it from this assembly's custom attributes.
/// </summary>
[AttributeUsageAttribute(AttributeTargets.Assembly)]
public sealed class AssemblyProductSuite : System.Attribute
{
	private string _ProductSuite;

	/// <summary>
	/// The parameterless form stores an empty string, which GetProductSuite treats the same as no
	/// attribute.
	/// </summary>
	public AssemblyProductSuite() : this(string.Empty) { }

	public AssemblyProductSuite(string NewProductSuiteInfo) 
		=> _ProductSuite = NewProductSuiteInfo;

	public string ProductSuite => _ProductSuite;
}
