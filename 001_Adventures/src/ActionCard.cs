using System;
using System.Collections.Generic;

using UnityEngine;

/// <summary>
/// Tooltip panel that shows one battle card: family title and color, counter family, title, image,
/// description and cost in dust.
/// </summary>
public class ActionCard : AGEtooltipPanel
{
	//////////////////////////////////////////////////
	#region Members

	public AGEcontrol			ActionBackdrop;
	public AGEcontrol			CategoryTitle;
	public AGEcontrol			ActionCost;
	public AGEcontrol			CounterTitle;

	public AGEcontrol			ActionTitle;
	public AGEcontrol			ActionImage;
	public AGEcontrol			ActionDescription;

	public AGEcontrolButton		ActionButton;

	public BattleCard			BattleCard;

	private Dictionary<string, AGEcontrolLabel> successImages;

	#endregion

	//////////////////////////////////////////////////
	#region Tooltip Init
	public override void InitTooltip(float fadeDuration)
	{
		base.InitTooltip(fadeDuration);
		// Only tooltips of class "Battlecard" are routed here; their content string is the card
		// name.
		this.SupportedClasses.Add("Battlecard");
		this.Init();
	}

	public void Init()
	{
		/* Find success images component */
		this.successImages = new Dictionary<string, AGEcontrolLabel>();
		// Children are matched by name suffix, so each of the three suffixes must occur at most
		// once or Add throws on the duplicate key.
		foreach (Transform child in this.transform) {
			if (child.name.EndsWith("SuccessRegular")) {
				this.successImages.Add("Regular", child.GetComponent<AGEcontrolLabel>());
			}
			else if (child.name.EndsWith("SuccessCounter")) {
				this.successImages.Add("Counter", child.GetComponent<AGEcontrolLabel>());
			}
			else if (child.name.EndsWith("SuccessCountered")) {
				this.successImages.Add("Countered", child.GetComponent<AGEcontrolLabel>());
			}
		}
		// Starts with the button hidden and full alpha; BattleCard may still be null here, which
		// is fine because the non-interactive branch never reads it.
		this.SetInteraction(false, false, string.Empty, null);
	}

	public override void SetTooltipContent(string tooltipClass, string content, object clientData)
	{
		// Content is looked up as a card name; an unknown name leaves the panel unchanged.
		BattleCard battlecard = _Datatables.GetDatatable<IDatatable<BattleCard>>().GetValue(content);

		if (battlecard != null)
		{
			// Passing -1 as available dust and naturalCost true keeps the cost uncolored in
			// tooltips regardless of funds.
			this.SetContent(battlecard, -1, clientData as Fleet, true);
		}
	}

	#endregion

	//////////////////////////////////////////////////
	#region API

	public void SetContent(BattleCard card, float availableDust, Fleet fleet = null, bool naturalCost = false)
	{
		this.BattleCard = card;

		BattleCardFamily family;
		IDatatable<BattleCardFamily> family_table = _Datatables.GetDatatable<IDatatable<BattleCardFamily>>();
		Diagnostics.Assert(null != family_table);

		if (family_table.TryGetValue(this.BattleCard.Family, out family))
		{
			AGEcontrol.Localiser.LocalizeString(family._GuiDatatableElement.Title, out CategoryTitle.Text);

			AGEutils.HexaKeyToColor(family._GuiDatatableElement.ColorCode, ref this.ActionBackdrop.LocalColor);
		}

		// The family out variable is reused, so after this call it holds the counter family, not
		// the card's own family.
		if (family_table.TryGetValue(this.BattleCard.Counter, out family))
		{
			AGEcontrol.Localiser.LocalizeString("%BattleCardCounterFormat", out CounterTitle.Text);
			// The color code is prefixed to the localized title so the counter category renders in
			// its family color.
			CounterTitle.Text = CounterTitle.Text.Replace("$Category", family._GuiDatatableElement.ColorCode + AGEcontrol.Localiser.LocalizeString(family._GuiDatatableElement.Title));
		}

		AGEutils.TruncateString(AGEcontrol.Localiser.LocalizeString(this.BattleCard._GuiDatatableElement.Title), ActionTitle, ref this.ActionTitle.Text);

		this.ActionImage.Image = AGEmanager.Instance.FindDynamicTexture(this.BattleCard._GuiDatatableElement.Icon.Large);
		this.ActionDescription.Text = this.BattleCard._GuiDatatableElement.Description;

		Empire empire = fleet != null ? fleet.Empire : null;
		Hero hero = fleet != null ? fleet.Hero : null;

		// Cost is rounded before comparing, so 10.4 shows and compares as 10.
		float cost = Mathf.Round(this.BattleCard.GetCost(empire, hero));
		// A zero cost is never shown as unaffordable, even with negative available dust.
		if (naturalCost || (cost == 0.0f || cost <= availableDust))
		{
			ActionCost.Text = cost + AGEmanager.Instance.FetchSymbol("Money");
		}
		else
		{
			// Red markup marks a cost above the available dust.
			ActionCost.Text = "#FF0000#" + cost + AGEmanager.Instance.FetchSymbol("Money");
		}
	}

	public void SetInteraction(bool interactive, bool fade, string method, GameObject client)
	{
		// A faded card is half transparent and never gets an active button.
		this.AGEcontrol.LocalAlpha = (fade == true ? 0.5f : 1);

		if (interactive == true && fade == false)
		{
			this.ActionButton.Visible = true;
			this.ActionButton.OnActivateMethod = method;
			this.ActionButton.OnActivateObject = client;
			// The button passes the card name back to the callback, so SetContent must run before
			// making the card interactive.
			this.ActionButton.OnActivateData = this.BattleCard.Name;
		}
		else
		{
			this.ActionButton.Visible = false;
		}
	}

	public void ApplySuccess(string success)
	{
		foreach (KeyValuePair<string, AGEcontrolLabel> successPair in this.successImages)
		{
			// Shows only the image whose key equals success; an unknown value hides all three.
			successPair.Value.Visible = successPair.Key == success;
			if (successPair.Value.Visible == true)
			{
				successPair.Value.GetComponent<AGEmodifierAlpha>().StartAnimation();
			}
		}
	}

	#endregion
}
