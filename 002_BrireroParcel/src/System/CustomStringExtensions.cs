using System.Linq;
using System.Text;

namespace System
{
	/// <summary>
	/// This class contains extension methods for the String type.
	/// </summary>
	public static class CustomStringExtensions
	{
		/// <summary>
		/// Replaces all occurances of invalid strings with a given string.
		/// </summary>
		public static string ReplaceAllOccurances(this string value, string[] BadStrings, string GoodString = "")
		{
			// The bad strings are applied in array order, so the output of one replacement can be
			// matched by a later one.
			System.Text.StringBuilder sb = new System.Text.StringBuilder(value);
			BadStrings.ToList().ForEach(b =>
			{
				// Empty entries are skipped because StringBuilder.Replace rejects an empty search
				// string.
				if (b != "")
				{
					sb = sb.Replace(b, GoodString);
				}
			});

			return sb.ToString();
		}

		/// <summary>
		/// Replaces all occurances of invalid characters with a given character.
		/// </summary>
		public static string ReplaceAllOccurances(this string value, char[] BadChars, char GoodChar = '_')
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder(value);
			BadChars.ToList().ForEach(b =>
			{
				sb = sb.Replace(b, GoodChar);
			});

			return sb.ToString();
		}

		public static string ReplaceAllNonASCII(this string value, char GoodChar = '_')
		{
			// Null, empty and whitespace-only input comes back unchanged, so whitespace such as
			// tabs is not replaced in that case.
			if (string.IsNullOrWhiteSpace(value))
			{
				return value;
			}

			System.Text.StringBuilder sb = new StringBuilder(value.Length);
			for (int i = 0; i < value.Length; i++)
			{
				// Keeps only printable ASCII 32 through 126; tabs, newlines and every char above
				// 126 become GoodChar. A non-BMP character is two chars and yields two GoodChars.
				if (value[i] < 32 || value[i] > 126)
				{
					sb.Append(GoodChar);
				}
				else
				{
					sb.Append(value[i]);
				}
			}

			return sb.ToString();
		}
	}
}
