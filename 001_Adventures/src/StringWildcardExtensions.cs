using System;
using System.Text.RegularExpressions;

/// <summary>
/// Wildcard matching of names, as order processors are registered: '*' stands for any run of
/// characters and '?' for one character.
/// </summary>
public static class StringWildcardExtensions
{
	extension(string)
	{
		public static bool WildcardCompare(string text, string pattern, bool ignoreCase)
		{
			if (null == text || null == pattern)
				return false;

			string expression = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
			return Regex.IsMatch(text, expression, ignoreCase ? RegexOptions.IgnoreCase | RegexOptions.CultureInvariant : RegexOptions.CultureInvariant);
		}
	}
}
