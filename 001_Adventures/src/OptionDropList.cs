/*
 * Binds a drop list to an option whose attribute lists string items; each item is shown localized,
 * and a selection writes back the raw item at the selected index, not its displayed text, before
 * notifying the client object.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using Cyrotor;

public class OptionDropList : OptionBase
{
	public AGEcontrolDropList DropList;

    private string line = string.Empty;

	public override void SetContent(GameOption gameOption, GameObject clientObject)
	{
        base.SetContent(gameOption, clientObject);

		Diagnostics.Assert(gameOption.GameOptionAttribute is GameOptionDroplistAttribute);

		List<string> localizedList = new List<string>();
		List<string> tooltipsList = new List<string>();
		foreach (string item in (gameOption.GameOptionAttribute as GameOptionDroplistAttribute).Items)
		{
			localizedList.Add(Localize(item));

			// Tooltips are made only for non-empty items that do not start with a digit, so a list
			// with numeric items gets fewer tooltips than items.
			if (!string.IsNullOrEmpty(item) && !Char.IsDigit(item[0]))
			{
				tooltipsList.Add("General:" + item);
            }
        }

        DropList.ItemsList = localizedList.ToArray();
        DropList.TooltipsList = tooltipsList.ToArray();
		DropList.OnSelectionMethod = "OnOptionChangeCB";
        DropList.OnSelectionObject = gameObject;
    }

    public override void RefreshContent()
    {
        // The current value is turned into text and shown through the same localization as the
        // items.
        this.line = this.GameOption.GetValue().ToString();

        DropList.Text = Localize(this.line);

        // Numeric or empty values leave the previous tooltip in place.
        if (!string.IsNullOrEmpty(this.line) && !Char.IsDigit(this.line[0]))
        {
            DropList.Tooltip = "General:" + this.line;
        }
    }

    private void OnOptionChangeCB(GameObject obj)
    {
        string gameOptionValue =
            (this.GameOption.GameOptionAttribute as GameOptionDroplistAttribute).Items[DropList.OnSelectionItem];
        this.GameOption.Value = gameOptionValue;

        if (null != ClientObject)
        {
            ClientObject.SendMessage("OnOptionChangeCB", this.GameOption, SendMessageOptions.RequireReceiver);
        }
    }
}
