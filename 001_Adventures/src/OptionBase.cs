/*
 * Base for one row of the options screen: stores the option and an optional client object, and
 * shows the option's localized title; subclasses bind their own control, read the value in
 * RefreshContent and notify the client on change.
 */
using System;

using UnityEngine;

using Cyrotor;

public class OptionBase : MonoBehaviour
{
	public AGEcontrol Title;

	public GameOption GameOption { get; private set; }

	protected GameObject ClientObject { get; private set; }

	public virtual void SetContent(GameOption gameOption, GameObject clientObject)
	{
		Diagnostics.Assert(null != gameOption);
		GameOption = gameOption;
		ClientObject = clientObject;

		Title.Text = "%" + gameOption.GameOptionAttribute.Title + "Title";

        string keyname = "%" + gameOption.GameOptionAttribute.Title + "Description";
        // The tooltip is set only when localizing the description key returns something other than
        // the key itself.
        if (keyname != AGEcontrol.Localiser.LocalizeString(keyname))
        {
            Title.Tooltip = "General:" + gameOption.GameOptionAttribute.Title;
        }
	}

	public virtual void RefreshContent()
	{
	}

	/// <summary>
	/// Builds %&lt;input&gt;Title; text input falls back to that key, while input starting with a
	/// digit, such as 8, falls back to 8 itself.
	/// </summary>
	protected string Localize(string input)
	{
		if (String.IsNullOrEmpty(input))
		{
			return String.Empty;
		}

		string key = "%" + input + "Title";
		// To be able to display values as text or number
        return AGEcontrol.Localiser.LocalizeStringDefaults(key, Char.IsDigit(input[0]) ? input : key);
	}
}
