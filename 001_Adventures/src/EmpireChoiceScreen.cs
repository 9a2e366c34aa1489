/*
 * Drives the faction selection screen reached from NewGameScreen: Load fetches the faction
 * datatable, and each Show rebuilds one FactionChoice row per faction, then reselects
 * CurrentFaction. Clicking a row (OnFactionChoiceCB) highlights it, fills the trait list, the
 * description and the wide image, and updates the custom-faction and accept buttons from the
 * faction's Editable and IsValid flags. Accept writes the chosen faction to the local player and
 * returns to NewGameScreen. The add and modify buttons hand a faction to CustomFactionsScreen, and
 * delete goes through an OK/Cancel requester. factionSlots is created in Load and refilled by
 * every Refresh, so Load must run before Show.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static AGEcontrol;

public class EmpireChoiceScreen : _Screen
{
	public NewGameScreen NewGameScreen;
	public CustomFactionsScreen CustomFactionsScreen;

	public Transform FactionChoicePrefab;
	public Transform FactionTraitPrefab;
	public TraitsList TraitsList;
	public AGEcontrolLabel FactionDescriptionImage;
	public AGEcontrol FactionDescriptionText;
	public AGEcontrol FactionsTable;

	public AGEcontrol CustomizePanel;
	public AGEcontrolButton AddCustomButton;
	public AGEcontrolButton ModifyCustomButton;
	public AGEcontrolButton DeleteCustomButton;

	public AGEcontrolButton AcceptButton;
	/// <summary>
	/// Visible rows in table order, each tied to one non-hidden faction; cleared and refilled by
	/// Refresh and searched by the focus, apply and click handlers.
	/// </summary>
	private List<FactionChoice> factionSlots;

	/// <summary>
	/// Name of the selected faction; an empty value makes Refresh pick a default.
	/// </summary>
	public string CurrentFaction { get; set; }

	public IDatatable<Faction> Factions { get; private set; }

	override public void Load()
	{
		Factions = _Datatables.GetDatatable<IDatatable<Faction>>();
		Diagnostics.Assert(null != Factions);

		factionSlots = new List<FactionChoice>();

		TraitsList.Load(FactionTraitPrefab);
		FactionDescriptionText.Text = string.Empty;
	}

	override public void Show(params object[] parameters)
	{
		base.Show();
		Refresh();
		
		// The customize panel is shown unless the version label is exactly BETA or ALPHA.
		CustomizePanel.Visible = Application.Version.Label != "BETA" && Application.Version.Label != "ALPHA";
	}

	public void Refresh()
	{
		// Grows the table until it has one child per faction, and new rows start invisible.
		// Children are never removed, so when there are fewer factions than rows, the surplus rows
		// are hidden by the loop below.
		if (FactionsTable.GetChildrenControls().Count < Factions.GetValues().Length)
		{
			for (int i = FactionsTable.GetChildrenControls().Count; i < Factions.GetValues().Length; ++i)
			{
				Transform faction = Instantiate(FactionChoicePrefab) as Transform;
				faction.parent = FactionsTable.transform;
				faction.name = "Faction" + i;
				faction.GetComponent<AGEcontrol>().Init();
				faction.GetComponent<AGEcontrol>().Visible = false;
			}
		}
		factionSlots.Clear();

		// Index into the faction array, advanced once per child row, so row i shows faction i. A
		// hidden faction still uses up its row, which stays invisible and never enters
		// factionSlots. Example: factions A, hidden B and C give rows A (visible), B (invisible)
		// and C (visible), and factionSlots [A, C].
		int currentFaction = 0;
		FactionsTable.transform.parent.GetComponent<AGEcontrolScrollView>().ResetUp();
		for (int i = 0; i < FactionsTable.GetChildrenControls().Count; ++i)
		{
			FactionChoice factionChoice = FactionsTable.GetChildrenControls()[i].GetComponent<FactionChoice>();
			if (currentFaction >= Factions.GetValues().Length)
			{
				factionChoice.AGEcontrol.Visible = false;
				continue;
			}

			Faction faction = Factions.GetValues()[currentFaction++];
			if (faction.Hidden)
			{
				factionChoice.AGEcontrol.Visible = false;
				continue;
			}

			factionChoice.AGEcontrol.Visible = true;
			factionChoice.SetContent(faction, gameObject, "OnFactionChoiceCB");
			factionSlots.Add(factionChoice);
		}

		ISessionService sessionService = _Services.GetService<ISessionService>();
		Diagnostics.Assert(null != sessionService);
		// Default order: the local player's faction, then the first faction in the table.
		if (string.IsNullOrEmpty(CurrentFaction))
		{
			if (null != sessionService.LocalPlayer.Faction)
			{
				CurrentFaction = sessionService.LocalPlayer.Faction.Name;
			}
			else
			{
				CurrentFaction = Factions.GetValues()[0].Name;
			}
		}
		// A stored name that no longer resolves, such as a deleted custom faction, also falls back
		// to the first faction.
		Faction currentFactionValue;
		if (!Factions.TryGetValue(CurrentFaction, out currentFactionValue))
		{
			CurrentFaction = Factions.GetValues()[0].Name;
		}
		FocusFaction(CurrentFaction);
	}

	override public void MenuBack()
	{
		OnCancelCB(null);
	}

	/// <summary>
	/// Selects a faction by simulating a click on the slot whose toggle data equals the name. If no
	/// visible slot matches, nothing is highlighted and the buttons are not refreshed.
	/// </summary>
	void FocusFaction(string factionName)
	{
		CurrentFaction = factionName;
		for (int i = 0; i < factionSlots.Count; ++i)
		{
			if (factionSlots[i].Selection.OnSwitchData==CurrentFaction)
			{
				OnFactionChoiceCB(factionSlots[i].Selection.gameObject);
				break;
			}
		}
	}

	/// <summary>
	/// Modify and delete are enabled only for editable factions, and Accept only when the faction
	/// reports itself valid; each disabled button gets a tooltip key of its own.
	/// </summary>
	void RefreshCustomButtons()
	{
		Faction faction = Factions.GetValue(CurrentFaction);

		ModifyCustomButton.Enable = faction.Editable;
		DeleteCustomButton.Enable = faction.Editable;

		ModifyCustomButton.Tooltip = faction.Editable ? "General:ModifyCustomFaction" : "General:ModifyCustomFactionInvalid";
		DeleteCustomButton.Tooltip = faction.Editable ? "General:DeleteCustomFaction" : "General:DeleteCustomFactionInvalid";

		if (faction.IsValid)
		{
			AcceptButton.Enable = true;
			AcceptButton.Tooltip = "General:Accept";
		}
		else
		{
			AcceptButton.Enable = false;
			AcceptButton.Tooltip = "General:AcceptInvalidCustomFaction";
		}
	}

	/// <summary>
	/// Applies only the first slot whose toggle is on, then stops. Nothing is written when that
	/// faction is already the player's. In every case the screen hides and NewGameScreen is shown
	/// again.
	/// </summary>
	void OnApplyCB(GameObject ob)
	{
		bool registerDataInRegistry = true;
		for (int i = 0; i < factionSlots.Count; ++i)
		{
			if (!factionSlots[i].Selection.State)
			{
				continue;
			}
			ISessionService sessionService = _Services.GetService<ISessionService>();
			Diagnostics.Assert(null != sessionService);
			Faction faction;
			if (Factions.TryGetValue(factionSlots[i].Selection.OnSwitchData, out faction))
			{
				if (sessionService.LocalPlayer.Faction != faction)
				{
					IModificationService modificationService = _Services.GetService<IModificationService>();
					if (null != modificationService)
					{
						Diagnostics.Assert(registerDataInRegistry == modificationService.Ready);
						// Stores the chosen name in the registry preferences, then gives the
						// player a clone of the datatable entry and tells NewGameScreen that the
						// profile changed.
						modificationService.Registry.SetValue(Player.Preferences.RE_Faction, faction.Name);
					}
					sessionService.LocalPlayer.Faction = (Faction)faction.Clone();
					NewGameScreen.OnPlayerProfileChange(sessionService.LocalPlayer);
				}
			}
			break;
		}

		SetScaleDown();
		Hide(false);

		NewGameScreen.SetScaleUp();
		IGuiService guiService = _Services.GetService<IGuiService>();
        guiService.Show(NewGameScreen.name);
	}

	void OnAddCustomCB(GameObject ob)
	{
		IGuiService guiService = _Services.GetService<IGuiService>();
		IFactionDatatable factionDatatable = _Datatables.GetDatatable<IFactionDatatable>();
		if (null != factionDatatable)
		{
			string affinity = "AffinityTerran";
			string mapping = "AffinityMappingTerran";
			string[] traitNames = null;
			if (!string.IsNullOrEmpty(CurrentFaction))
			{
				Faction faction = factionDatatable.GetValue(CurrentFaction);
				// A custom faction is never based on the Random entry, so the loop takes the first
				// faction in table order whose name is not Random. If every entry were Random, the
				// last one would be used.
				if (faction.Name == "Random")
				{
					int i = 0;
					Faction[] factions = Factions.GetValues();
					while (faction.Name == "Random" && i < factions.Length)
					{
						faction = factions[i++];
					}
				}
				if (null != faction)
				{
					affinity = faction.Affinity;
					mapping = faction.AffinityMapping;
					traitNames = faction.Traits;
					// The new faction copies the base faction's affinity, mapping, traits and GUI
					// element, so it shows the same icon. It gets the default localized name and
					// description and the local player as author. It is then passed to
					// CustomFactionsScreen with NewFaction set.
					Faction newFaction = factionDatatable.CreateCustomFaction(affinity, mapping, traitNames);
					newFaction.LocalizedName = Localiser.LocalizeString("%DefaultCustomFactionName");
					newFaction.LocalizedDescription = Localiser.LocalizeString("%DefaultCustomFactionDescription");
					newFaction.Author = _Services.GetService<ISessionService>().LocalPlayer.Name;
					newFaction._GuiDatatableElement = faction._GuiDatatableElement;

					SetScaleUp();
					Hide(false);

					CustomFactionsScreen.SetScaleDown();
					CustomFactionsScreen.NewFaction = true;
					guiService.Show(CustomFactionsScreen.name, newFaction);
				}
			}
		}
	}

	void OnModifyCustomCB(GameObject ob)
	{
		SetScaleUp();
		Hide(false);

		CustomFactionsScreen.SetScaleDown();
		IGuiService guiService = _Services.GetService<IGuiService>();
		CustomFactionsScreen.NewFaction = false;
		// Passes the selected datatable entry itself, with NewFaction false.
		guiService.Show(CustomFactionsScreen.name, Factions.GetValue(CurrentFaction));
	}

	void OnDeleteCustomCB(GameObject ob)
	{
		// The requester calls DoDeleteCustom by name, only when the player confirms.
		RequesterPanel.Instance.RequestOKCancel("%DeleteCustomFactionConfirmationTitle", gameObject, "DoDeleteCustom");
	}

	void DoDeleteCustom()
	{
		if (!string.IsNullOrEmpty(CurrentFaction))
		{
			IFactionDatatable factionDatatable = _Datatables.GetDatatable<IFactionDatatable>();
			if (null != factionDatatable)
			{
				Faction faction = factionDatatable.GetValue(CurrentFaction);
				// Only editable, non-standard factions are removed. Refresh runs in every case; if
				// the entry was removed, CurrentFaction no longer resolves and Refresh reselects
				// the first faction.
				if (null != faction && faction.Editable && !faction.Standard)
				{
					factionDatatable.RemoveCustomFaction(faction);
				}
			}
		}
		Refresh();
	}

	void OnCancelCB(GameObject ob)
	{
		SetScaleDown();
		Hide(false);

		NewGameScreen.SetScaleUp();
		IGuiService guiService = _Services.GetService<IGuiService>();
        guiService.Show(NewGameScreen.name);
	}

	void OnFactionChoiceCB(GameObject ob)
	{
		AGEcontrolToggle faction = ob.GetComponent<AGEcontrolToggle>();		
		
		Faction factionValue;
		// Unknown toggle data leaves the display unchanged, but the buttons are still refreshed
		// from CurrentFaction.
		if (Factions.TryGetValue(faction.OnSwitchData, out factionValue))
		{		
			TraitsList.SetContentConsult(factionValue, true);

			// Turns on and animates the clicked toggle, and turns off and resets all the others.
			// This leaves at most one slot on, which is the slot OnApplyCB applies.
			for (int i = 0; i < factionSlots.Count; ++i)
			{
				if (factionSlots[i].Selection == faction)
				{
					factionSlots[i].Selection.State = true;
					factionSlots[i].Selection.GetComponent<AGEmodifierAlpha>().StartAnimation();
					CurrentFaction = factionValue.Name;
				}
				else
				{
					factionSlots[i].Selection.State = false;
					factionSlots[i].Selection.GetComponent<AGEmodifierAlpha>().Reset();
				}
			}

			AGEcontrolScrollView scrollView = FactionDescriptionText.GetParentControl().GetComponent<AGEcontrolScrollView>();
			GUIStyle scrollBarStyle = scrollView.GetVerticalScrollThumbStyle();
			FactionDescriptionText.transform.parent.GetComponent<AGEcontrolScrollView>().ResetUp();
			// Sets the text to the full height of the scroll view and to its width minus the
			// scroll thumb texture width, so the text does not run under the scroll bar.
			FactionDescriptionText.Position.width = scrollView.GetPrivatePosition().width - scrollBarStyle.normal.background.width;
			FactionDescriptionText.Position.height = scrollView.GetPrivatePosition().height;
			FactionDescriptionText.SetPrivatePosition(FactionDescriptionText.Position);
			Localiser.LocalizeString(factionValue.LocalizedDescription, out FactionDescriptionText.Text);
			FactionDescriptionText.ForceText(FactionDescriptionText.Text);
			// Typing time grows with text length: a 400-character description gets a duration of
			// 400 × 0.015 = 6.
			FactionDescriptionText.GetComponent<AGEmodifierTypewriter>().Duration = FactionDescriptionText.Text.Length * 0.015f;
			FactionDescriptionText.GetComponent<AGEmodifierTypewriter>().StartAnimation();
			// Releases the previous faction's dynamic texture before loading the new wide icon.
			if (null != FactionDescriptionImage.Image)
			{
				AGEmanager.Instance.ReleaseDynamicTexture(FactionDescriptionImage.Image.name);
			}
			FactionDescriptionImage.Image = AGEmanager.Instance.FindDynamicTexture(factionValue._GuiDatatableElement.Icon.Wide);
		}

		RefreshCustomButtons();
	}

	void OnFinishTextCB(GameObject ob)
	{
		// Jumps the typewriter to its end and sets both cursor fields to -1.
		FactionDescriptionText.GetComponent<AGEmodifierTypewriter>().ResetToEnd();
		FactionDescriptionText.CurrentLine = -1;
		FactionDescriptionText.CurrentCharInLine = -1;
	}
}
