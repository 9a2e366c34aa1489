using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One running contract in the empire inspection panel: the other party, what each side gives,
/// for how many turns it has run, and a button to break it that calls back with the row index.
/// </summary>
public class CurrentDeal : MonoBehaviour
{
	#region Fields

	public AGEcontrol DealControl;

	public AGEcontrol PartnerName;

	public AGEcontrol GivenTerms;

	public AGEcontrol ReceivedTerms;

	public AGEcontrol Duration;

	public AGEcontrolButton BreakButtonBack;

	#endregion

	#region Properties

	public DepartmentOfForeignAffairs.Contract Contract
	{
		get;
		private set;
	}

	#endregion

	#region Methods

	public void SetContent(Empire playerEmpire, DepartmentOfForeignAffairs.Contract contract, GameObject client, string breakMethod, int lineIndex)
	{
		this.Contract = contract;
		Empire partner = (contract.InstigatorEmpire == playerEmpire) ? contract.OtherEmpire : contract.InstigatorEmpire;
		this.PartnerName.LocalColor = partner.Color;
		AGEutils.TruncateString(GuiHelpers.GetEmpireName(partner.Player, partner.Player.Faction), this.PartnerName, ref this.PartnerName.Text);
		this.GivenTerms.Text = CurrentDeal.ListTerms(contract.GetTermsDealedByEmpire(playerEmpire));
		this.ReceivedTerms.Text = CurrentDeal.ListTerms(contract.GetTermsDealedByEmpire(partner));
		this.Duration.Text = contract.OnGoingSince.ToString();

		this.BreakButtonBack.OnActivateMethod = breakMethod;
		this.BreakButtonBack.OnActivateObject = client;
		this.BreakButtonBack.OnActivateData = lineIndex.ToString();
	}

	private static string ListTerms(List<Term> terms)
	{
		if (null == terms)
		{
			return string.Empty;
		}

		string[] names = new string[terms.Count];
		for (int i = 0; i < terms.Count; i++)
		{
			names[i] = terms[i].LocalizedName;
		}

		return string.Join(", ", names);
	}

	#endregion
}
