/*
 * Builds the text of one effect row and orders rows within a table. The float SetEffect rounds and
 * formats the value and turns a negative value's sign into the value text, then passes it to the
 * string SetEffect. That overload joins the optional parts, skipping empty ones and localizing any
 * part that starts with '%'. The comparer works on AGEcontrols and reads each one's EffectItem
 * component to compare.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One row of an effect table filled by EffectMapper: "&lt;operation&gt;&lt;value&gt; &lt;element&gt;",
/// then the "per", "to" and "from" scopes, the condition, the duration and the application scope
/// when given. Rows sort by SortingElement, then by SortingPriority, largest first.
/// </summary>
public class EffectItem : MonoBehaviour
{
	#region Fields

	public AGEcontrol AGEcontrol;

	public AGEcontrol EffectText;

	#endregion

	#region Properties

	public string SortingElement
	{
		get;
		set;
	}

	public float SortingPriority
	{
		get;
		set;
	}

	#endregion

	#region Methods

	/// <summary>
	/// Puts the row at the table's depth and clears it for reuse.
	/// </summary>
	public void Init(float z)
	{
		this.AGEcontrol.Z = z;
		this.EffectText.Z = z;
		this.EffectText.Text = string.Empty;
		this.AGEcontrol.Tooltip = string.Empty;
	}

	public void SetEffect(string operation, float value, string element, string per, string from, string to, string baseOperation, string baseValue, string condition, bool forceOperation, bool roundValue, string valueFormat, int duration, string applicationScope)
	{
		if (roundValue)
		{
			value = Mathf.Round(value);
		}

		if (string.IsNullOrEmpty(valueFormat))
		{
			// The default format drops trailing zeros and shows at most one decimal, so 12.0 gives
			// "12" and 1.5 gives "1.5".
			valueFormat = "#####0.#";
		}

		// A negative addition reads "-3", not "+-3".
		string valueText;
		if (value < 0f && (operation == "+" || operation == "-"))
		{
			// For a subtraction the sign flips as well: operation "-" with value -3 gives "+3".
			// The operation is emptied, so the string overload prints no sign of its own.
			valueText = (operation == "+" ? "-" : "+") + (-value).ToString(valueFormat);
			operation = string.Empty;
		}
		else
		{
			valueText = value.ToString(valueFormat);
		}

		this.SetEffect(operation, valueText, element, per, from, to, baseOperation, baseValue, condition, forceOperation, duration, applicationScope);
	}

	public void SetEffect(string operation, string value, string element, string per, string from, string to, string baseOperation, string baseValue, string condition, bool forceOperation, int duration, string applicationScope)
	{
		System.Text.StringBuilder text = new System.Text.StringBuilder();
		if (!string.IsNullOrEmpty(baseValue))
		{
			// A base value comes before everything else, followed by its operation, for example
			// "10 x 2".
			text.Append(baseValue).Append(' ').Append(baseOperation).Append(' ');
		}

		// Without forceOperation only a sign is kept, so a plain value shows as "12".
		if (forceOperation || operation == "-")
		{
			text.Append(operation);
		}

		text.Append(value);
		EffectItem.Append(text, " ", element);
		EffectItem.Append(text, " / ", per);
		EffectItem.Append(text, " ", to);
		EffectItem.Append(text, " ", from);
		EffectItem.Append(text, " ", condition);
		if (duration > 0)
		{
			// A duration of 1 uses the singular title and any larger duration the plural one; zero
			// or a negative duration adds nothing.
			text.Append(" (").Append(duration).Append(' ').Append(AGEcontrol.Localiser.LocalizeString(duration > 1 ? "%TurnsTitle" : "%TurnTitle")).Append(')');
		}

		EffectItem.Append(text, " ", applicationScope);
		this.EffectText.Text = text.ToString();
	}

	public void SetEffect(string description)
	{
		this.EffectText.Text = EffectItem.Localize(description);
	}

	private static void Append(System.Text.StringBuilder text, string separator, string part)
	{
		if (!string.IsNullOrEmpty(part))
		{
			text.Append(separator).Append(EffectItem.Localize(part));
		}
	}

	private static string Localize(string text)
	{
		// Other text is shown unchanged. When no Localiser is set, a '%' key is also shown
		// unchanged.
		if (!string.IsNullOrEmpty(text) && text[0] == '%' && null != AGEcontrol.Localiser)
		{
			return AGEcontrol.Localiser.LocalizeString(text);
		}

		return text;
	}

	#endregion

	#region Nested types

	public class EffectItemComparer : IComparer<AGEcontrol>
	{
		public int Compare(AGEcontrol x, AGEcontrol y)
		{
			EffectItem left = (null != x) ? x.GetComponent<EffectItem>() : null;
			EffectItem right = (null != y) ? y.GetComponent<EffectItem>() : null;
			if (null == left || null == right)
			{
				// A control without an EffectItem sorts after one that has it, and two such
				// controls compare as equal.
				return (null == left ? 1 : 0) - (null == right ? 1 : 0);
			}

			int result = string.CompareOrdinal(left.SortingElement, right.SortingElement);
			if (0 == result)
			{
				// The arguments are swapped so that the larger priority comes first: a priority of
				// 5 sorts before 2.
				result = right.SortingPriority.CompareTo(left.SortingPriority);
			}

			return result;
		}
	}

	#endregion
}
