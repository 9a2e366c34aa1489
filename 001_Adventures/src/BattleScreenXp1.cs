/*
 * Adds per-phase fleet-targeting choices to the battle screen. Show resets the targeting panel,
 * copies each phase's stored player targeting into the player's fleet info and subscribes to
 * battle-view and battle-manager events; Hide removes those subscriptions. A phase button opens
 * the panel for its phase. A choice button stores the chosen targeting in the battle sequence for
 * the local actor, updates the display and mails the choice to the opposing empire. The
 * card-played, battle-begun and lock-phase handlers keep the fleet infos in step with the battle
 * phases, and the lock-phase handler closes any panel still open on a locked phase.
 */
using System;

using UnityEngine;

public class BattleScreenXp1 : BattleScreen
{
	/// <summary>
	/// Panel where the player picks a targeting for one phase; its PhaseNumber records which phase
	/// is being edited.
	/// </summary>
	public FleetTargetingChoicePanel FleetTargetingChoicePanel;
	
	/// <summary>
	/// OnLockPhase reads this to decide whether the open panel must be closed.
	/// </summary>
	public bool FleetTargetingChoiceActive
	{
		get
		{
			return FleetTargetingChoicePanel.AGEcontrol.Visible;
		}
	}
	
	/// <summary>
	/// Sets IsGameLoaded, then calls LoadGame(3) on every fleet info, asserting that each one is a
	/// CombatFleetInfoXp1.
	/// </summary>
	public void LoadGame()
	{
		IsGameLoaded = true;
		for(int i = 0; i < fleetInfos.Length; i++)
		{
			CombatFleetInfoXp1 fleetInfo = fleetInfos[i] as CombatFleetInfoXp1;
			Diagnostics.Assert(null != fleetInfo);
			fleetInfo.LoadGame(3);
		}
	}
	
	public override void Load()
	{
		base.Load();
		
		FleetTargetingChoicePanel.Load();
	}
	
	/// <summary>
	/// Targetings already stored for the player fleet are pushed into fleetInfos[0] so the display
	/// matches the battle sequence; phases with no targeting are left untouched.
	/// </summary>
	public override void Show(params object[] parameters)
	{
		base.Show(parameters);
		FleetTargetingChoicePanel.Hide(false);
		
		for(int i = 0; i < BattleView.BattleManager.BattleSequence.BattlePhases.Length; i++)
		{
			FleetTargeting fleetTargeting = BattleView.BattleManager.BattleSequence.BattlePhases[i].FleetTargetings[PlayerFleet];
			
			if(null != fleetTargeting)
			{
				CombatFleetInfoXp1 fleetInfo = fleetInfos[0] as CombatFleetInfoXp1;
				fleetInfo.ChangeAction(i, fleetTargeting);
			}
		}
		
		if(null != BattleView)
		{
			// Added here and removed in Hide, so the handler is attached only while the screen is
			// shown; Bind and Unbind pair up the same way.
			BattleView.CameraFollowAvailableEvent += BattleView_CameraFollowAvailable;
		}
		
		Bind();
	}
	
	public override void Hide(bool instant)
	{
		base.Hide(instant);
		
		if(null != BattleView)
		{
			BattleView.CameraFollowAvailableEvent -= BattleView_CameraFollowAvailable;
		}
		Unbind();
	}
	
	/// <summary>
	/// The button's OnActivateData holds the phase number as text, so "2" opens the panel for phase
	/// 2.
	/// </summary>
	public void OnFleetTargetingOpenCB(GameObject obj)
	{
		int phaseNumber;
		Diagnostics.Assert(int.TryParse(obj.GetComponent<AGEcontrolButton>().OnActivateData, out phaseNumber));
		
		FleetTargetingChoicePanel.PhaseNumber = phaseNumber;
		FleetTargetingChoicePanel.Show(gameObject);
	}
	
	/// <summary>
	/// Choice buttons carry "phase,name"; for example "1,Focus" gives phase 1 and the datatable key
	/// "Focus". The panel closes first, then the targeting is looked up, stored, displayed and
	/// sent.
	/// </summary>
	public void OnFleetTargetingChoiceCB(GameObject obj)
	{
		FleetTargetingChoicePanel.Hide(false);
		
		int phaseNumber = 0;
		string[] strs = obj.GetComponent<AGEcontrolButton>().OnActivateData.Split(',');
		Diagnostics.Assert(2 == strs.Length);
		Diagnostics.Assert(int.TryParse(strs[0], out phaseNumber));
		string fleetTargetingName = strs[1];
		
		// notify the other player that there is a choice to make and send the choice
		Encounter encounter = BattleView.BattleManager.BattleEncounter.Encounter;
		
		IFleetTargetingDatatable datatableFleetTargeting = _Datatables.GetDatatable<IFleetTargetingDatatable>();
		Diagnostics.Assert(null != datatableFleetTargeting);
		FleetTargeting fleetTargeting = null;
		Diagnostics.Assert(datatableFleetTargeting.TryGetValue(fleetTargetingName, out fleetTargeting));
		// The choice is stored under encounter.WhoAmI, the local actor's index in the encounter.
		encounter.BattleManager.BattleSequence.BattlePhases[phaseNumber].FleetTargetings[encounter.WhoAmI] = fleetTargeting;
		CombatFleetInfoXp1 fleetInfo = fleetInfos[0] as CombatFleetInfoXp1;
		fleetInfo.ChangeAction(phaseNumber, fleetTargeting);
		
		// XOR with 1 maps actor 0 to 1 and actor 1 to 0, so the encounter is treated as having
		// exactly two actors.
		int otherActor = encounter.WhoAmI ^ 1;
		int e0 = encounter.Actors[encounter.WhoAmI].Empire.Index;
		int e1 = encounter.Actors[otherActor].Empire.Index;
		Diagnostics.Assert(null != encounter.Actors[otherActor].Empire.Player.PlayerController);
		Diagnostics.Assert(e0 != e1);

		// The message body is "ID;phase;actor;name"; for example "12;1;0;Focus" means encounter
		// 12, phase 1, actor 0.
		string content = string.Format("{0};{1};{2};{3}", encounter.ID, phaseNumber, encounter.WhoAmI, fleetTargeting.Name);
		encounter.Actors[encounter.WhoAmI].Empire.Player.PlayerController.Mailbox.Send(new Mail(e0, e1, "Encounter.FleetTargetingChoice", content));
	}
	
	/// <summary>
	/// Zero-duration phases are ignored. For any other phase, the player's targeting is shown and
	/// every fleet info starts its targeting phase at that index.
	/// </summary>
	public void OnFleetTargetingCardsPlayed(object sender, BattlePhase battlePhase)
	{
		if(0f != battlePhase.Duration)
		{
			CombatFleetInfoXp1 fleetInfo = fleetInfos[0] as CombatFleetInfoXp1;
			FleetTargeting fleetTargeting = battlePhase.FleetTargetings[PlayerFleet];
			fleetInfo.ChangeAction(battlePhase.Index, fleetTargeting);
			
			for(int i = 0; i < fleetInfos.Length; i++)
			{
				(fleetInfos[i] as CombatFleetInfoXp1).StartTargetingPhase(battlePhase.Index);
			}			
		}
	}
	
	/// <summary>
	/// Acts only the first time a phase is locked. It then closes the action or targeting panel if
	/// either is open on that phase, so no choice can still be made for it.
	/// </summary>
	public override void OnLockPhase(object sender, BattlePhase battlePhase)
	{
		CombatFleetInfoXp1 fleetInfo = fleetInfos[0] as CombatFleetInfoXp1;
		if(!fleetInfo.IsPhaseLocked(battlePhase.Index))
		{
			fleetInfo.LockPhase(battlePhase.Index);
			
			if(ActionChoiceActive && battlePhase.Index == ActionChoicePanel.PhaseNumber)
			{
				ActionChoicePanel.Hide(false);
			}
			
			if(FleetTargetingChoiceActive && battlePhase.Index == FleetTargetingChoicePanel.PhaseNumber)
			{
				FleetTargetingChoicePanel.Hide(false);
			}
		}
	}
	
	/// <summary>
	/// fleetInfos[0] receives the player fleet and fleetInfos[1] the enemy fleet. The bool and the
	/// fleet index tell each info which side it shows, and both route the same callback names to
	/// this screen's game object.
	/// </summary>
	protected override void InitializeBattleview()
	{
		Hero hero = BattleView.BattleFleets[PlayerFleet].BattleSimulationFleet.Fleet.Hero;
		Single maxHealth = BattleView.BattleFleets[PlayerFleet].BattleSimulationFleet.MaxHealth;
		Int32 shipNumber = BattleView.BattleFleets[PlayerFleet].BattleSimulationFleet.LivingShips.Count;
		
		CombatFleetInfoXp1 fleetInfo = fleetInfos[0] as CombatFleetInfoXp1;
		Diagnostics.Assert(null != fleetInfo);
		fleetInfo.InitContent(
			BattleView.BattleFleets[PlayerFleet].BattleSimulationFleet.Fleet,
			hero, 
			shipNumber, 
			maxHealth, 
			BattleView.BattleManager.BattleSequence.BattlePhases,
			BattleView.BattleManager.BattleSimulation.SelectedFleetSorting[PlayerFleet],
			true, PlayerFleet, 
			"OnActionOpenCB", gameObject,
			"OnFleetTargetingOpenCB", gameObject);
		 
		fleetInfo.UpdateStrength(shipNumber, maxHealth);
		
		hero = BattleView.BattleFleets[EnemyFleet].BattleSimulationFleet.Fleet.Hero;
		maxHealth = BattleView.BattleFleets[EnemyFleet].BattleSimulationFleet.MaxHealth;
		shipNumber = BattleView.BattleFleets[EnemyFleet].BattleSimulationFleet.LivingShips.Count;
		
		fleetInfo = fleetInfos[1] as CombatFleetInfoXp1;
		Diagnostics.Assert(null != fleetInfo);
		fleetInfo.InitContent(
			BattleView.BattleFleets[EnemyFleet].BattleSimulationFleet.Fleet,
			hero, 
			shipNumber, 
			maxHealth, 
			BattleView.BattleManager.BattleSequence.BattlePhases,
			BattleView.BattleManager.BattleSimulation.SelectedFleetSorting[EnemyFleet],
			false, EnemyFleet,
			"OnActionOpenCB", gameObject,
			"OnFleetTargetingOpenCB", gameObject);
		
		fleetInfo.UpdateStrength(shipNumber, maxHealth);
	}
	
	private void Bind()
	{
		BattleView.FleetTargetingCardPlayed += OnFleetTargetingCardsPlayed;
		BattleView.BattleManager.BattleBegun += BattleManager_BattleBegun;
	}
	
	/// <summary>
	/// The null checks let Unbind run even when the battle view or its manager is already gone.
	/// </summary>
	private void Unbind()
	{
		if(null != BattleView)
		{
			BattleView.FleetTargetingCardPlayed -= OnFleetTargetingCardsPlayed;
			
			if(null != BattleView.BattleManager)
			{
				BattleView.BattleManager.BattleBegun -= BattleManager_BattleBegun;
			}
		}
	}

	/// <summary>
	/// When the battle starts, re-shows the player's targeting for every phase with a non-zero
	/// duration, covering all phases at once instead of one per card played.
	/// </summary>
	private void BattleManager_BattleBegun(object sender)
	{
		BattlePhase[] phases = BattleView.BattleManager.BattleSequence.BattlePhases;
		
		for(int i = 0; i < phases.Length; ++i)
		{
			if(0.0f != phases[i].Duration)
			{
				CombatFleetInfoXp1 fleetInfo = fleetInfos[0] as CombatFleetInfoXp1;
				FleetTargeting fleetTargeting = phases[i].FleetTargetings[PlayerFleet];
				fleetInfo.ChangeAction(phases[i].Index, fleetTargeting);
			}
		}
	}
	
	/// <summary>
	/// Each call flips the whole screen's visibility.
	/// </summary>
	private void OnHideHUDCB(GameObject control)
	{
		AGEcontrol.Visible = !AGEcontrol.Visible;
	}
	
	/// <summary>
	/// When following is unavailable, the toggle is switched off, disabled and retitled, and
	/// followCamEnabled is cleared. When it becomes available again, the toggle is only re-enabled,
	/// and its state and followCamEnabled stay as they were.
	/// </summary>
	private void BattleView_CameraFollowAvailable(Boolean available)
	{
		if(true != available)
		{
			followCamEnabled = false;
			FollowCamToggle.State = false;
			FollowCamToggle.Enable = false;
			FollowCamToggle.Tooltip = "General:FollowCamDisabled";
		}
		else
		{
			FollowCamToggle.Enable = true;
			FollowCamToggle.Tooltip = "General:FollowCam";
		}
	}
}
