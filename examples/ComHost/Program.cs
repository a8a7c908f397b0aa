// ComHost: the shortest stand-in for the host program that drives the plug-ins.
// It creates a COM class of Brirero.Parcel by its ProgId, sets properties, calls methods and prints the results.
// Usage: ComHost.exe <ProgId> [Property=value ...] [Method[:arg1,arg2...] | Property ...]
// A bare property name prints the property's value at that point.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

/// <summary>
/// Creates the class of the shipped plug-in assembly whose ProgId matches the first argument, then
/// works through the remaining arguments strictly in order, so a property must be set before the
/// method that needs it. "Name=value" sets a property, a bare property name prints its current
/// value, and anything else calls a method with comma-separated arguments. Each value's text is
/// converted to the target type. The result state is printed at the end, then the object is
/// disposed if it supports that. Exit code 2 marks any usage or lookup error.
/// </summary>
internal static class Program
{
	private static int Main(string[] args)
	{
		if (args.Length == 0)
		{
			Console.Error.WriteLine("Usage: ComHost.exe <ProgId> [Property=value ...] [Method[:arg1,arg2...] | Property ...]");
			return 2;
		}
		Type type = typeof(IExtensionLib).Assembly.GetTypes()
			.FirstOrDefault(t => t.GetCustomAttribute<ProgIdAttribute>()?.Value == args[0]);
		if (type == null)
		{
			Console.Error.WriteLine("No class with ProgId " + args[0]);
			return 2;
		}
		object lib = Activator.CreateInstance(type);
		foreach (string arg in args.Skip(1))
		{
			int eq = arg.IndexOf('=');
			// eq > 0 rather than >= 0: an argument starting with '=' is not a setter and falls
			// through to method lookup.
			if (eq > 0)
			{
				PropertyInfo prop = type.GetProperty(arg.Substring(0, eq), BindingFlags.Public | BindingFlags.Instance);
				if (prop == null)
				{
					Console.Error.WriteLine("No property " + arg.Substring(0, eq));
					return 2;
				}
				prop.SetValue(lib, ConvertText(arg.Substring(eq + 1), prop.PropertyType));
				continue;
			}
			// An argument containing ':' never reads a property, so "Name:" always means a method
			// call.
			PropertyInfo read = arg.IndexOf(':') < 0 ? type.GetProperty(arg, BindingFlags.Public | BindingFlags.Instance) : null;
			if (read != null)
			{
				Console.WriteLine(arg + " = " + Convert.ToString(read.GetValue(lib), CultureInfo.InvariantCulture));
				continue;
			}
			int colon = arg.IndexOf(':');
			string name = colon < 0 ? arg : arg.Substring(0, colon);
			// "Method:" with nothing after the colon yields one empty-string argument, not zero
			// arguments.
			string[] values = colon < 0 ? new string[0] : arg.Substring(colon + 1).Split(',');
			// Takes the first overload that accepts this many arguments: "Foo:x" matches Foo(a, b
			// = 1), since it has 1 required and 2 in total.
			MethodInfo method = type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
				.Where(m => m.Name == name)
				.FirstOrDefault(m => m.GetParameters().Count(p => !p.IsOptional) <= values.Length && m.GetParameters().Length >= values.Length);
			if (method == null)
			{
				Console.Error.WriteLine("No method " + name + " with " + values.Length + " argument(s)");
				return 2;
			}
			ParameterInfo[] parameters = method.GetParameters();
			// Parameters beyond the given values receive their declared default.
			object[] callArgs = parameters.Select((p, i) => i < values.Length ? ConvertText(values[i], p.ParameterType) : p.DefaultValue).ToArray();
			object result = method.Invoke(lib, callArgs);
			Console.WriteLine(name + " = " + (method.ReturnType == typeof(void) ? "(void)" : Convert.ToString(result, CultureInfo.InvariantCulture)));
		}
		PrintResult(lib);
		(lib as IDisposable)?.Dispose();
		return 0;
	}

	private static object ConvertText(string text, Type type)
	{
		return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
	}

	private static void PrintResult(object lib)
	{
		// Plug-ins implementing IExtensionLib also list every error and alert. Other objects print
		// only those of the five named properties they have.
		if (lib is IExtensionLib ext)
		{
			Console.WriteLine("ResultCode = " + ext.ResultCode);
			Console.WriteLine("ResultString = " + ext.ResultString);
			for (int i = 0; i < ext.ErrorCount; i++)
				Console.WriteLine("Error[" + i + "] = " + ext.GetErrorString(i));
			for (int i = 0; i < ext.AlertCount; i++)
				Console.WriteLine("Alert[" + i + "] = " + ext.GetAlertString(i));
			Console.WriteLine("TransactionLog = " + ext.TransactionLog);
			return;
		}
		foreach (string name in new[] { "ResultCode", "ResultString", "HasError", "Error", "TransactionLog" })
		{
			PropertyInfo prop = lib.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
			if (prop != null)
				Console.WriteLine(name + " = " + prop.GetValue(lib));
		}
	}
}
