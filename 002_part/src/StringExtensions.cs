using System.Collections.Generic;

/// <summary>
/// String helpers used on the hot paths of the simulation (tag matching).
/// </summary>
public static class StringExtensions
{
	#region Methods

	/// <summary>
	/// Yields the parts of the text between separators one at a time, without building an array.
	/// Empty parts are yielded too, like string.Split.
	/// </summary>
	public static IEnumerable<string> SplitFast(this string text, char separator)
	{
		int start = 0;
		for (int index = 0; index < text.Length; index++)
		{
			if (text[index] == separator)
			{
				yield return text.Substring(start, index - start);
				start = index + 1;
			}
		}

		yield return text.Substring(start);
	}

	#endregion
}
