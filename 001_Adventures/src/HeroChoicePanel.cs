/*
 * Hosts a hero selection list inside a modal panel: Load builds the list from a prefab and links
 * it to the shared inspection panel, and Show fills it with the heroes of the empire passed as the
 * first parameter. Game load and unload, refresh and list-mode calls are passed on to the list,
 * which exists only after Load, so Load has to run before any of them.
 */
using UnityEngine;
using System;
using System.Xml.Serialization;


public class HeroChoicePanel : _ModalPanel
{
	public Transform HeroSelectionPanelPrefab;
	public HeroInspectionPanel HeroInspectionPanel;
	HeroSelectionPanel heroSelectionPanel;

	public Empire CurrentEmpire
	{
		get;
		private set;
	}

	override public void Load()
	{
		base.Load();

		// The list is created on each Load and becomes this panel's content control, so the base
		// modal logic acts on it.
		Transform heroSelectionPanelItem = UnityEngine.Object.Instantiate(HeroSelectionPanelPrefab) as Transform;
		heroSelectionPanelItem.parent = this.transform;
		heroSelectionPanelItem.name = "1_HeroSelectionPanel";

		this.contentPanel = heroSelectionPanelItem.GetComponent<AGEcontrol>();

		this.heroSelectionPanel = heroSelectionPanelItem.GetComponent<HeroSelectionPanel>();
		this.heroSelectionPanel.HeroInspectionPanel = this.HeroInspectionPanel;
		this.heroSelectionPanel.GetComponent<AGEformAnchor>().PercentBottom = 50 ;
		// The bottom anchor sits at 50 percent and is pulled down by half the list's height as
		// measured at this point.
		this.heroSelectionPanel.GetComponent<AGEformAnchor>().PixelOffsetBottom = -0.5f * this.heroSelectionPanel.AGEcontrol.Position.height;
		heroSelectionPanel.Load();
		
	}

	public void Refresh()
	{
		this.heroSelectionPanel.Refresh();
	}

	override public void LoadGame()
	{
		base.LoadGame();

		heroSelectionPanel.LoadGame();
	}

	override public void UnloadGame()
	{
		// The list is unloaded before the base class, the reverse of the order used in LoadGame.
		heroSelectionPanel.UnloadGame();
		
		base.UnloadGame();
	}

	override public void Show(params object[] parameters)
	{
		
		base.Show();


		Diagnostics.Assert(null != parameters, "[HeroChoiceScreen] Show : Invalid null parameters." );
		Diagnostics.Assert(parameters.Length > 0, "[HeroChoiceScreen] Show : Invalid parameters count. The paremeters must not be empty." );
		this.CurrentEmpire = parameters[0] as Empire;
		Diagnostics.Assert(null != this.CurrentEmpire,"[HeroChoiceScreen] Show : Invalid first parameter. This must be an empire.");
	
		// The list is filled and reset before its own Show receives the same parameters.
		heroSelectionPanel.SetHeroesList(this.CurrentEmpire.DepartmentOfEducation.Heroes);
		this.heroSelectionPanel.Reset();
		heroSelectionPanel.Show(parameters);
	}

	override public void Hide(bool instant)
	{
		base.Hide(instant);

		this.CurrentEmpire = null;
	}

	/// <summary>
	/// The client is stored as the list's validation target, and the third argument is always 0
	/// from here.
	/// </summary>
	public void SetListMode(HeroListMode mode, string location, GameObject client, object target)
	{
		heroSelectionPanel.ValidationClient = client;
		heroSelectionPanel.SetListMode(mode, location, 0, target);
	}

	public void OnCancelCB(GameObject obj)
	{
		Hide(false);
	}

}
