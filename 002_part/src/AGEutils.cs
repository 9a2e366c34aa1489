using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// Helpers of the GUI toolkit: rectangle clipping, the inline colour codes of texts ("#RRGGBB#"
/// switches the colour, "#REVERT#" returns to the control's colour) and text truncation to a
/// control's width or to a number of characters.
/// </summary>
public static class AGEutils
{
	#region Fields

	public const string ColorFormatRevert = "#REVERT#";
	public const int ColorFormatLength = 8;

	#endregion

	#region Methods

	/// <summary>
	/// The intersection of two rectangles; an empty rectangle when they do not overlap.
	/// </summary>
	public static Rect ClipRectangle(Rect viewport, Rect rectangle)
	{
		float xMin = Mathf.Max(viewport.xMin, rectangle.xMin);
		float yMin = Mathf.Max(viewport.yMin, rectangle.yMin);
		float xMax = Mathf.Min(viewport.xMax, rectangle.xMax);
		float yMax = Mathf.Min(viewport.yMax, rectangle.yMax);
		if (xMax < xMin || yMax < yMin)
		{
			return new Rect(xMin, yMin, 0f, 0f);
		}

		return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
	}

	/// <summary>
	/// Copies the text into cleanLine without its colour codes.
	/// </summary>
	public static void CleanLine(string text, ref StringBuilder cleanLine)
	{
		cleanLine.Length = 0;
		if (string.IsNullOrEmpty(text))
		{
			return;
		}

		for (int index = 0; index < text.Length; index++)
		{
			if (AGEutils.IsColorFormatAt(text, index))
			{
				index += AGEutils.ColorFormatLength - 1;
				continue;
			}

			cleanLine.Append(text[index]);
		}
	}

	public static bool IsColorFormatRevert(StringBuilder colorFormat)
	{
		return colorFormat.ToString() == AGEutils.ColorFormatRevert;
	}

	/// <summary>
	/// Reads a "#RRGGBB#" code; false (and white) when it is not one.
	/// </summary>
	public static bool HexaKeyToColor(StringBuilder colorFormat, out Color color)
	{
		color = Color.white;
		string key = colorFormat.ToString();
		if (key.Length != AGEutils.ColorFormatLength || key[0] != '#' || key[AGEutils.ColorFormatLength - 1] != '#')
		{
			return false;
		}

		int value;
		if (!int.TryParse(key.Substring(1, 6), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out value))
		{
			return false;
		}

		color = new Color(((value >> 16) & 0xFF) / 255f, ((value >> 8) & 0xFF) / 255f, (value & 0xFF) / 255f, 1f);
		return true;
	}

	/// <summary>
	/// Sets the colour from a "#RRGGBB#" code, keeping its alpha; leaves it unchanged when the code
	/// cannot be read.
	/// </summary>
	public static void HexaKeyToColor(string colorCode, ref Color color)
	{
		Color parsed;
		if (colorCode != null && AGEutils.HexaKeyToColor(new StringBuilder(colorCode), out parsed))
		{
			parsed.a = color.a;
			color = parsed;
		}
	}

	public static void ColorToHexaKey(Color color, out string colorCode)
	{
		int red = Mathf.Clamp(Mathf.RoundToInt(color.r * 255f), 0, 255);
		int green = Mathf.Clamp(Mathf.RoundToInt(color.g * 255f), 0, 255);
		int blue = Mathf.Clamp(Mathf.RoundToInt(color.b * 255f), 0, 255);
		colorCode = "#" + red.ToString("X2") + green.ToString("X2") + blue.ToString("X2") + "#";
	}

	/// <summary>
	/// Keeps at most maxChars characters; a longer text ends with three truncation characters.
	/// </summary>
	public static void TruncateString(string text, int maxChars, ref string result, char truncationChar = '.')
	{
		if (text == null || text.Length <= maxChars)
		{
			result = text;
			return;
		}

		string ellipsis = new string(truncationChar, 3);
		result = text.Substring(0, Mathf.Max(0, maxChars - ellipsis.Length)) + ellipsis;
	}

	public static void TruncateString(string text, AGEcontrol control, ref string result, char truncationChar = '.')
	{
		AGEutils.TruncateString(text, control, control.Position.width, ref result, truncationChar);
	}

	/// <summary>
	/// Shortens the text, ending it with three truncation characters, until it fits the width in
	/// the control's style.
	/// </summary>
	public static void TruncateString(string text, AGEcontrol control, float width, ref string result, char truncationChar = '.')
	{
		AGEutils.TruncateStringWithSuffix(text, string.Empty, control, width, ref result, truncationChar);
	}

	public static void TruncateStringWithSuffix(string text, string suffix, AGEcontrol control, ref string result, char truncationChar = '.')
	{
		AGEutils.TruncateStringWithSuffix(text, suffix, control, control.Position.width, ref result, truncationChar);
	}

	/// <summary>
	/// Like TruncateString, but the suffix is always kept whole after the (possibly shortened)
	/// text.
	/// </summary>
	public static void TruncateStringWithSuffix(string text, string suffix, AGEcontrol control, float width, ref string result, char truncationChar = '.')
	{
		text = text ?? string.Empty;
		suffix = suffix ?? string.Empty;
		result = text + suffix;
		if (control.ComputeTextWidth(result) <= width)
		{
			return;
		}

		string ellipsis = new string(truncationChar, 3);
		for (int length = text.Length - 1; length >= 0; length--)
		{
			result = text.Substring(0, length) + ellipsis + suffix;
			if (control.ComputeTextWidth(result) <= width)
			{
				return;
			}
		}
	}

	/// <summary>
	/// Where a truncated text loses its characters.
	/// </summary>
	public enum TruncationPosition
	{
		AtMiddle,
	}

	public const TruncationPosition TruncateAtMiddle = TruncationPosition.AtMiddle;

	/// <summary>
	/// Shortens the text until it fits the control; at the middle, the start and end are kept around the
	/// three dots.
	/// </summary>
	public static void TruncateString(string text, AGEcontrol control, out string result, TruncationPosition position)
	{
		result = text ?? string.Empty;
		string whole = result;
		for (int removed = 1; removed <= whole.Length && control.ComputeTextWidth(result) > control.Position.width; removed++)
		{
			int head = (whole.Length - removed + 1) / 2;
			result = whole.Substring(0, head) + "..." + whole.Substring(head + removed);
		}
	}

	/// <summary>
	/// Localizes format (when it is a "%" key), then replaces key in it by the value, shortened so
	/// that the whole text fits the control.
	/// </summary>
	public static void TruncateStringWithSubst(string format, string key, string value, AGEcontrol control, ref string result, char truncationChar = '.')
	{
		string text = format;
		if (!string.IsNullOrEmpty(format) && format[0] == '%' && AGEcontrol.Localiser != null)
		{
			AGEcontrol.Localiser.LocalizeString(format, out text);
		}

		int index = text.IndexOf(key);
		if (index < 0)
		{
			AGEutils.TruncateString(text, control, ref result, truncationChar);
			return;
		}

		string prefix = text.Substring(0, index);
		string truncated = null;
		AGEutils.TruncateStringWithSuffix(value, text.Substring(index + key.Length), control, control.Position.width - control.ComputeTextWidth(prefix), ref truncated, truncationChar);
		result = prefix + truncated;
	}

	private static bool IsColorFormatAt(string text, int index)
	{
		return text[index] == '#' && index + AGEutils.ColorFormatLength - 1 < text.Length && text[index + AGEutils.ColorFormatLength - 1] == '#';
	}

	#endregion

	#region Nested Types

	/// <summary>
	/// Orders controls by name, the order in which their parents keep them.
	/// </summary>
	public class NameComparer : IComparer<AGEcontrol>
	{
		public int Compare(AGEcontrol left, AGEcontrol right)
		{
			return left.name.CompareTo(right.name);
		}
	}

	#endregion
}
