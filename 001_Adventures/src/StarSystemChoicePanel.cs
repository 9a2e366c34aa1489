/*
 * Modal panel for choosing a star system for a hero. On Load it creates a
 * StarSystemManagementPanel from a prefab as its content and registers itself with
 * StarSystemManagementLine. Show takes an empire and a hero and puts the embedded panel in
 * selection mode for that empire. ValidateSystemAssignment reports the chosen system to the
 * academy screen and then hides the panel. Game load and unload are forwarded to the embedded
 * panel.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;	// Stack<>, List<>.

public class StarSystemChoicePanel : _ModalPanel

{
	public AcademyScreen AcademyScreen;
 	
	public Transform StarSystemManagementPanelPrefab;
	public AGEcontrol BackdropButton;

	private StarSystemManagementPanel starSystemManagementPanel;


	// =================================================
	// AGEcontrol : Properties
	// =================================================	
	
	public Empire CurrentEmpire { get; private set; }
	public Hero CurrentHero { get; private set; }
		
	// =================================================
	// AGEcontrol : Display
	// =================================================	
	
	public override void Load()
	{
		base.Load();

		// The instance becomes this panel's child named "1_ContentPanel", and its AGEcontrol is
		// stored in contentPanel. It is initialized and loaded here, before any Show uses it.
		Transform starSystemManagementPanelTransform = Instantiate(StarSystemManagementPanelPrefab) as Transform;
		starSystemManagementPanelTransform.parent = this.transform;
		starSystemManagementPanelTransform.name = "1_ContentPanel";

		contentPanel = starSystemManagementPanelTransform.GetComponent<AGEcontrol>();
		contentPanel.Init();

		starSystemManagementPanel = starSystemManagementPanelTransform.GetComponent<StarSystemManagementPanel>();
		starSystemManagementPanel.SetTabMode(false);
		starSystemManagementPanel.Load();

		// This is a static field, so it refers to whichever choice panel loaded most recently.
		StarSystemManagementLine.StarSystemChoiceScreen = this;
	}

	public override void LoadGame()
	{
		base.LoadGame();

		starSystemManagementPanel.LoadGame();
	}
	public override void UnloadGame()
	{
		base.UnloadGame();

		// Clears the references so an unloaded game's empire and hero are not kept.
		CurrentEmpire = null;
		CurrentHero = null;

		starSystemManagementPanel.UnloadGame();
	}

	public override void Show(params object[] parameters)
	{
		base.Show();

		// parameters[0] must be an Empire and parameters[1] a Hero. The as casts give null for
		// wrong types, which the asserts below catch.
		Diagnostics.Assert( null != parameters, "[StarSystemChoiceScreen] Show : Invalid null parameters.");
		Diagnostics.Assert( 1 < parameters.Length, "[StarSystemChoiceScreen] Show : Invalid parameters count. The paremeters must be 2.");
		CurrentEmpire = parameters[0] as Empire;
		CurrentHero = parameters[1] as Hero;
		Diagnostics.Assert( null != CurrentEmpire, "[StarSystemChoiceScreen] Show : Invalid first parameter. This must be an empire.");
		Diagnostics.Assert( null != CurrentHero, "[StarSystemChoiceScreen] Show : Invalid second parameter. This must be an hero.");

		starSystemManagementPanel.SetSelectionMode(true);
		starSystemManagementPanel.Show(CurrentEmpire);

		// Copies the content panel's right anchor percentage to the backdrop button, so their
		// right anchors match.
		BackdropButton.GetComponent<AGEformAnchor>().PercentRight = starSystemManagementPanel.GetComponent<AGEformAnchor>().PercentRight;
	}

	public override void Hide (bool instant)
	{
		base.Hide (instant);
	}

	public void ValidateSystemAssignment(StarSystem starSystem)
	{
		AcademyScreen.AcknowledgeStarSystemAssignment(CurrentHero, starSystem);
		Hide(false);
	}

	#region GameObject Event Reaction

	public void OnCancelCB(GameObject obj)
	{
		Hide(false);
	}

	#endregion
}
