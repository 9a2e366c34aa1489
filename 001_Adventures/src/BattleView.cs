/*
 * Runs the battle screen. When the view gains focus, a chain of state coroutines shows the loading
 * screen and loads a layout. It then builds two visual fleets from the battle manager's
 * simulation, waits for the opponent in multiplayer, runs the battle, tears everything down and
 * returns to the galaxy view. While the battle runs, handlers attached to the battle manager turn
 * phase, turn and heal notifications into timed events added to each phase. The phase update
 * coroutine wraps those events in locked compounds and, every frame, moves the fleets, recomputes
 * squadron proximity and executes the compounds against the shared timer. Camera control switches
 * between the director and the view controller.
 */
using System;
using System.Collections;
using UnityEngine;
using System.Collections.Generic;
using Steamworks;
using Random = UnityEngine.Random;

//Defines the ship motion view.
[RequireComponent(typeof(BattleViewController))]
public class BattleView : _View
{
	/// <summary>
	/// Supplies the layout prefabs. If it is left unset, Load falls back to a sibling component,
	/// and FSM_LoadLayout picks one layout at random from it using the star system index.
	/// </summary>
	public BattleLayouts	BattleLayouts;
	
	//Returns whether the camera can follow squadron rather than entities.
	public bool		CameraFollowAvailable { get; set; }
	
	public string BattleSequenceName = "Default";
		
	/// <summary>
	/// Holds one visual fleet per simulation fleet, at the same index as its simulation fleet.
	/// FSM_BuildFleets sizes it to two and FSM_Shutdown sets it back to null, so the phase and turn
	/// handlers depend on the build state having run first.
	/// </summary>
	public BattleFleet[] BattleFleets { get; private set; }
	
	//Returns the battle squadron fighting zones.
	public BattleSquadronFightingZone[]	BattleSquadronFightingZones { get; private set; }
	
	//Define camera follow availability event.
	public delegate void CameraFollowAvailableHandler(bool isAvailable);
	/// <summary>
	/// Raised with the computed availability from the expansion phase-begin handler on the first
	/// phase. Update raises it with false when availability is lost; Update never raises it with
	/// true.
	/// </summary>
	public CameraFollowAvailableHandler CameraFollowAvailableEvent;

	private readonly StaticString	name		= new StaticString("BattleView");
	/// <summary>
	/// Layer name that CullingMask resolves through LayerMask.NameToLayer and that LayerMaskName
	/// exposes.
	/// </summary>
	private readonly StaticString	layerMaskName = new StaticString("Default");
	/// <summary>
	/// These three sibling components are cached in Awake. The director also acts as the default
	/// camera controller and is the target of every follow-camera request.
	/// </summary>
	private BattleViewController	battleViewController;
	private Director				director;
	private AudioDirector			audioDirector;
	
	//Returns the culling mask.
	public override int	CullingMask
	{
		get { return LayerMask.NameToLayer((string)LayerMaskName); }
	}

	public override StaticString	LayerMaskName
	{
		get { return layerMaskName; }
	}

	//Returns the current battle phase (or null).
	public BattlePhase CurrentBattlePhase { get; set; }
	
	//Returns the battle layout.
	public BattleLayout	BattleLayout { get; private set; }
	
	//Returns the battle manager.
	public BattleManager BattleManager { get; private set; }

	/// <summary>
	/// Load sets this to either the vanilla or the expansion phase-begin handler, depending on the
	/// expansion pack flag. BattleManager_PhaseBegin does nothing except forward to it.
	/// </summary>
	public event BattleManager_PhaseBeginHandler	BattleManager_PhaseBeginImpl;
	
	public delegate void PhaseEventHandler(object sender, BattlePhase battlePhase);
	public delegate void BattleManager_PhaseBeginHandler(object sender, BattlePhase battlePhase);

	/// <summary>
	/// Raised by both phase-begin handlers, and only for phases whose round duration is positive.
	/// </summary>
	public event PhaseEventHandler	BattleCardsPlayed;
	/// <summary>
	/// Raised only by the expansion phase-begin handler, under the same positive round duration
	/// condition as BattleCardsPlayed.
	/// </summary>
	public event PhaseEventHandler	FleetTargetingCardPlayed;
	/// <summary>
	/// Raised by OnBeginPhase after CurrentBattlePhase is set and the audio director is notified,
	/// so subscribers see the new phase as current.
	/// </summary>
	public event PhaseEventHandler	BeginPhase;
	/// <summary>
	/// Raised by OnEndPhase before CurrentBattlePhase is cleared, so subscribers can still read the
	/// ending phase.
	/// </summary>
	public event PhaseEventHandler	EndPhase;
	/// <summary>
	/// Raised each time a phase's Locked flag is set. That happens to the first phase on its start,
	/// to the last phase in the expansion handler, and to the next phase when the timer comes
	/// within the lock duration of its start.
	/// </summary>
	public event PhaseEventHandler	LockPhase;

	//Returns the director.
	public override	ICameraController	CameraController
	{
		// The director is the camera controller by default. StartFreeCamMode can give the camera
		// service to the view controller instead.
		get { return this.director; }
	}

	//Returns the battle timer.
	public Timer	Timer
	{
		// FSM_Synchronize assigns the time service's timer at index 1 here, resets it and pauses
		// it. FSM_Battle resets and unpauses it, and every event start time in this class is
		// measured against its Value.
		get;
		private set;
	}

	//Returns the module name.
	public override StaticString		Name
	{
		get { return this.name; }
	}
	
	/// <summary>
	/// Collects one locked compound event per phase that produced events. Compounds are never
	/// removed during a battle, so each one keeps being executed on every frame of later phases
	/// until FSM_Battle clears the list at the next battle start.
	/// </summary>
	private List<BattleEvent> _battleEvents = new List<BattleEvent>();

	//Activates the module.
	public override void	Activate(bool active, params object[] parameters)
	{
		bool	ready = true;

		// The base activation runs first, then the battle manager is set up or released depending
		// on the flag.
		base.Activate(active, parameters);

		if (active)
		{
			// With no parameters, a BattleManager is built here from two generated fleets. Both
			// use the Line formation and the encounter is placed at the galaxy's star system at
			// index 1, so activation can proceed without a supplied manager.
			if (null == parameters || 0 == parameters.Length)
			{
				BattleManager = new BattleManager();
				
				// DEBUG: generate a random encounter
				Diagnostics.LogWarning("[BattleView] Activate: missing battle encounter, generating a random one...");
				BattleEncounter	battleEncounter = new BattleEncounter();
				List<Fleet> fleets = new List<Fleet>();
				// This path needs a BattleFleetGenerator on the same GameObject. The two fleets
				// are generated with different boolean arguments.
				BattleFleetGenerator battleFleetGenerator = GetComponent<BattleFleetGenerator>();
				fleets.Add(battleFleetGenerator.GenerateFleet("FleetA", true));
				fleets.Add(battleFleetGenerator.GenerateFleet("FleetB", false));
				battleEncounter.Fleets = fleets.ToArray();
				battleEncounter.FormationNames = new string[2];
				battleEncounter.FormationNames[0] = "Line";
				battleEncounter.FormationNames[1] = "Line";
				IGameService gameService = _Services.GetService<IGameService>();
				battleEncounter.StarSystem = gameService.Game.Galaxy.StarSystems[1];
				BattleManager.LoadEncounter(battleEncounter);
			}
			else
			{
				// If the first parameter is not a BattleManager, the property keeps its previous
				// value, and the assert below then checks that value against null.
				if (parameters[0] is BattleManager)
				{
					BattleManager = (BattleManager) parameters[0];
				}
				Diagnostics.Assert(null != BattleManager, "[BattleView] Activate: BattleManger is null");
			}
			
			// attach delegates
			BattleManager.PhaseBegin	+= BattleManager_PhaseBegin;
			// The phase begin, end, update, turn and heal handlers attached here produce every
			// battle event in this class. They are attached again on each activation with
			// parameters.
			BattleManager.PhaseEnd		+= BattleManager_PhaseEnd;
			BattleManager.PhaseUpdate	+= BattleManager_PhaseUpdate;
			BattleManager.TurnDone		+= BattleManager_DoTurn;
			BattleManager.HealDone      += BattleManager_DoHeal;
		
		}
		else
		{
			// dettach delegates
			if (null != BattleManager)
			{
				// Assigning null clears the whole invocation list of each member, including any
				// handlers other code attached. It is not limited to the ones this view added.
				BattleManager.PhaseBegin	= null;
				BattleManager.PhaseEnd		= null;
				BattleManager.PhaseUpdate	= null;
				BattleManager.TurnDone		= null;
                BattleManager.HealDone      = null;

				// Dropping the reference means a later activation without parameters builds a
				// fresh manager instead of reusing this one.
				BattleManager				= null;
			}
			
			if (null != this.director)
			{
			    // Turns the director back on, in case free camera mode left it disabled.
			    this.director.enabled = true;
			}

		    // Asks Unity to release assets that nothing references any more, after the battle
		    // objects have been dropped.
		    Resources.UnloadUnusedAssets();
		}
		
		// Retrieve the rich presence service.
		SteamFriends	steamFriends = SteamAPI.SteamFriends;
		// Rich presence is set on both activation and deactivation: the in-battle string when
		// activating and the in-game string when leaving. The step is skipped when the Steam
		// friends interface or the localization service is unavailable.
		if (null != steamFriends)
		{
			ILocalizationService	localizationService = _Services.GetService<ILocalizationService>();
			if (null != localizationService)
			{
				Diagnostics.Assert(ready == localizationService.Ready);
				
				string	richPresence = (string) (active ? localizationService.LocalizationDatatable.GetValue("%RichPresenceInBattle") : localizationService.LocalizationDatatable.GetValue("%RichPresenceInGame"));
				steamFriends.SetRichPresence("status", richPresence);
			}
		}
	}

	//Focus the module.
	public override void	Focus(bool focused)
	{
		base.Focus(focused);
		
		if (focused)
		{
			// Every gain of focus restarts the state machine at Ignition. Each state posts the
			// next one: Ignition, LoadSequence, LoadLayout, LoadSimulation, BuildFleets,
			// Synchronize, Battle and finally Shutdown.
			this.StartCoroutine(this.FiniteStateMachine("Ignition"));

			IGuiService	guiService = _Services.GetService<IGuiService>();
			guiService.Hide(false);
		}
	}
	
	//Sets the free cam mode status.
	public void			StartFreeCamMode(bool enabled)
	{
		// Enabling unbinds and disables the director, gives camera control to the view controller
		// and lets it set its own starting position. Disabling rebinds the director to the service
		// camera and makes it the controller again. Without a director, disabling leaves the view
		// controller in charge.
		ICameraService cameraService = _Services.GetService<ICameraService>();
		if (enabled)
		{
			if (null != director)
			{
				director.OnUnbindCamera();
				director.enabled = false;
			}
			
			cameraService.CameraController = battleViewController;
			battleViewController.InitializeFreeCamPosition();
		}
		else
		{
			if (null != director)
			{
				director.OnBindCamera(cameraService.Camera);
				director.enabled = true;
			    cameraService.CameraController = director;
			}
		}
	}
	
	/// <summary>
	/// Forwards the follow-squadron request to the director with the given flag. Both branches do
	/// nothing when there is no director.
	/// </summary>
	public void			StartFollowCamMode(bool enabled)
	{
		ICameraService cameraService = _Services.GetService<ICameraService>();
		if (enabled)
		{
			if (director != null)
			{
				director.RequestFollowSquadron(true);
			}
		}
		else
		{
			if (director != null)
			{
				director.RequestFollowSquadron(false);
			}
		}
	}

	/// <summary>
	/// This method and the three that follow act only while the director reports that squadron
	/// following is applied. Calls outside follow mode are silently ignored.
	/// </summary>
	public void			FollowCamNextTarget()
	{
		if (director != null && director.FollowSquadronApplied)
		{
			director.RequestNextTarget();
		}
	}

	public void			FollowCamPreviousTarget()
	{
		if (director != null && director.FollowSquadronApplied)
		{
		    director.RequestPreviousTarget();
		}
	}

	public void			FollowCamNextShot()
	{
		if (director != null && director.FollowSquadronApplied)
		{
		    director.RequestNextShot();
		}
	}

	public void			FollowCamPreviousShot()
	{
		if (director != null && director.FollowSquadronApplied)
		{
		    director.RequestPreviousShot();
		}
	}
	
	//Gets the first free squadron fighting zone.
	public BattleSquadronFightingZone	GetFirstFreeSquadronFightingZone()
	{
		// Scans in index order, so the free zone with the lowest index wins. Returns null when
		// every zone is taken or the array is empty. BuildBattleSquadronFightingZones must have
		// filled the array first.
		for (int i = 0; i < BattleSquadronFightingZones.Length; i++)
		{
			if (BattleSquadronFightingZones[i].IsFree())
			{
				return BattleSquadronFightingZones[i];
			}
		}
		
		return null;
	}

	//Awake this instance.
	protected override void	Awake()
	{
		base.Awake();

		// RequireComponent only guarantees the view controller. The director and the audio
		// director are only asserted here, yet the rest of the class dereferences all three
		// without further checks.
		this.battleViewController = this.GetComponent<BattleViewController>();
		Diagnostics.Assert(null != this.battleViewController, "The 'BattleView' must have a 'BattleViewController' behaviour as sibling component.");

		this.director = this.GetComponent<Director>();
		Diagnostics.Assert(null != this.director, "The 'BattleView' must have a 'Director' behaviour as sibling component.");
		
		this.audioDirector = this.GetComponent<AudioDirector>();
		Diagnostics.Assert(null != this.audioDirector, "The 'BattleView' must have a 'AudioDirector' behaviour as sibling component.");
	}

	//Do the overall battle decoration.
	protected override	IEnumerator	Load()
	{
		base.Load();
		
		//select delegates
		if (DLC.ExpansionPack.Activated)
		{
		    // The expansion handler adds camera-follow refresh, initial squadron motion,
		    // last-phase squadron recall and the fleet-targeting event on top of the vanilla
		    // behaviour. The choice stays fixed until Load runs again.
		    this.BattleManager_PhaseBeginImpl = this.BattleManager_PhaseBegin_Xp1;
		}
		else
		{
		    this.BattleManager_PhaseBeginImpl = this.BattleManager_PhaseBegin_Vanilla;
		}
		
		IGameService	gameService = _Services.GetService<IGameService>();
		// Polls once per frame until the game service has been registered.
		while (null == gameService)
		{
			yield return null;
			gameService = _Services.GetService<IGameService>();
		}

		// The fallback lookup only logs an error when it fails. FSM_LoadLayout asserts the layouts
		// again before using them.
		if (null == this.BattleLayouts)
		{
			Diagnostics.LogWarning("[BattleView] Load: missing battle layouts, attempting lookup in hierarchy...");
			this.BattleLayouts = this.GetComponent<BattleLayouts>();
			if (null == this.BattleLayouts)
			{
				Diagnostics.LogError("[BattleView] Load: missing battle layouts.");
			}
		}

		// Load reports completion only after the director's own load coroutine has finished.
		yield return StartCoroutine(this.director.Load());
	}
	
	//Occurs when the battle phase begins.
	protected virtual void	OnBeginPhase(BattlePhase battlePhase)
	{
		Diagnostics.Log("[BattleView] OnBeginPhase: starting phase '" + battlePhase.Name + "' lasting " + battlePhase.Duration + ", Battle Timecode " + this.Timer.Value);

		// Stored before the audio director and the BeginPhase listeners run, so they all see this
		// phase as current.
		CurrentBattlePhase = battlePhase;
		
		//Notify the audio director
		audioDirector.OnPhaseBegin(battlePhase);
		
		//Invoke phase begin event
		if (null != BeginPhase)
		{
			BeginPhase.Invoke(this, battlePhase);
		}
	}
	
	//Occurs when the battle phase ends.
	protected virtual void	OnEndPhase(BattlePhase battlePhase)
	{
		//Invoke phase end event
		if (null != EndPhase)
		{
			EndPhase.Invoke(this, battlePhase);
		}
		
		Diagnostics.Log("[BattleView] OnEndPhase: ending phase '" + battlePhase.Name + "' lasting " + battlePhase.Duration + ", Battle Timecode " + this.Timer.Value);

		// Cleared after the listeners and the log, so CurrentBattlePhase is null between one phase
		// ending and the next beginning.
		CurrentBattlePhase = null;
	}
	
	//Update this instance.
	protected virtual void	Update()
	{
        // update the world view direction.
	    if (this.CameraService != null)
	    {
	        // Pushes the camera's world position into the global shader vector every frame, with w
	        // set to zero.
	        Shader.SetGlobalVector("CameraViewPosition", new Vector4(this.CameraService.Camera.transform.position.x, this.CameraService.Camera.transform.position.y, this.CameraService.Camera.transform.position.z, 0.0f));
	    }

	    // Only the change from available to unavailable is handled here. Once the director stops
	    // reporting that squadron follow is available, the flag drops and listeners receive false
	    // once. Turning the flag back on happens only in the expansion first-phase handler.
	    if (this.director != null && CameraFollowAvailable && !IsCameraFollowAvailable())
		{
			CameraFollowAvailable = false;

			if (CameraFollowAvailableEvent != null)
			{
				CameraFollowAvailableEvent(false);
			}
		}
	}
	
	//Returns whether camera can focus on squadron rather than entities.
	private bool		IsCameraFollowAvailable()
	{
		// Without a director, follow is reported as unavailable.
		if (director != null)
	    {
	        return director.FollowSquadronAvailable;
	    }
		return false;
	}
	
	/// <summary>
	/// Builds the visual fleet at one index as a child GameObject with an identity local transform.
	/// The fleet is bound to the simulation fleet and the layout spline at the same index, and to
	/// the formation named at that index in the encounter. BattleLayout must already be loaded
	/// because the spline comes from it.
	/// </summary>
	private IEnumerator BuildFleet(int index)
	{
	    Diagnostics.Log("BuildFleet : " + index);
	    GameObject	battleFleet = new GameObject(string.Format("BattleFleet[{0}]", index));
	    
	    battleFleet.transform.parent = transform;
	    battleFleet.transform.localPosition = Vector3.zero;
	    battleFleet.transform.localRotation = Quaternion.identity;
	    battleFleet.transform.localScale = Vector3.one;
	    BattleFleets[index] = battleFleet.AddComponent<BattleFleet>();
	    BattleFleets[index].Index = index;
	    BattleFleets[index].BattleSimulationFleet = BattleManager.BattleSimulation.BattleSimulationFleets[index];
	    BattleFleets[index].BattleSpline = BattleLayout.Splines[index];
	    
	    IFormationDatatable	formationDatatable = _Datatables.GetDatatable<IFormationDatatable>();
	    Diagnostics.Assert((null != formationDatatable));
	    // Formation names are looked up in the formation datatable. A missing name only trips the
	    // assert, and a null formation is still passed to BattleFormation.
	    Formation formation = formationDatatable.GetValue(BattleManager.BattleEncounter.FormationNames[index]);
	    Diagnostics.Assert(null != formation, "[BattleView] BuildFleet[" + index + "] : Cannot find the formation with name '"+ BattleManager.BattleEncounter.FormationNames[index] +"'.");
	    BattleFleets[index].BattleFormation = new BattleFormation(formation);

	    // The fleet finishes loading before the ownership check. The fleet whose empire matches
	    // the local player's becomes the view controller's player fleet; if neither matches, that
	    // reference is left unchanged.
	    yield return StartCoroutine(BattleFleets[index].Load());
	    if (SessionService.LocalPlayer.Empire == BattleFleets[index].BattleSimulationFleet.Fleet.Empire)
	    {
	        battleViewController.PlayerBattleFleet = BattleFleets[index];
	    }
	}
	
	//Do the battle.
	private IEnumerator	FSM_Battle()
	{
		Diagnostics.Log("[BattleView] FSM_Battle.");
		Diagnostics.Assert(null != BattleManager);
	
		// The timer was paused during synchronization. From here it runs from zero, and all phase
		// event start times are compared against it.
		Timer.Reset();
		Timer.Paused = false;

		// The action manager gets the same fleet array this view uses, so both index fleets the
		// same way.
		BattleManager.BattleActionManager.BattleFleets = BattleFleets;
		
		for (int i = 0; i < BattleFleets.Length; i++)
		{
			// Each fleet receives the full sequence duration and is reset before the first phase
			// begins.
			BattleFleets[i].BattleDuration = BattleManager.BattleSequence.Duration;
			BattleFleets[i].Reset();
		}
	
		//Wait the view to have focus first.
		yield return null;

		// Clearing here drops compound events left over from a previous battle on this view.
		_battleEvents.Clear();

		//Starts the battle
		Coroutine	battle = Coroutine.StartCoroutine(BattleManager.RunBattle());
		// RunBattle is stepped on a separate coroutine object, with RunFor(0.1f) called once per
		// frame, until that coroutine reports Finished.
		while (!battle.Finished)
		{
			battle.RunFor(0.1f);
			yield return null;
		}
		
		// Shutdown is posted only after the battle coroutine has finished.
		PostStateChange("Shutdown");
	}

	//Build the battle fleets.
	private IEnumerator	FSM_BuildFleets()
	{
		Diagnostics.Log("[BattleView] FSM_BuildFleets.");
		Diagnostics.Assert(null != BattleManager.BattleEncounter);
		Diagnostics.Assert(null != BattleManager.BattleEncounter.Fleets);
		// Everything from here assumes exactly two fleets. That includes the array size, the loop
		// bound and the index arithmetic used elsewhere to pick the opposing fleet.
		Diagnostics.Assert(2 == BattleManager.BattleSimulation.BattleSimulationFleets.Length);
		
		BattleFleets = new BattleFleet[2];

		for (int i = 0; i < 2; i++)
		{
		   // Fleets are built one after another, and each fleet's load finishes before the next
		   // fleet starts.
		   yield return StartCoroutine(BuildFleet(i));
		}
		
		// Zone count depends on every fleet's squadron count, so zones are built only after both
		// fleets exist.
		BuildBattleSquadronFightingZones();
		
		PostStateChange("Synchronize");
	}

	//Ignition of the battle view (startup parameters).
	private IEnumerator	FSM_Ignition()
	{
		bool	ready = true;

		Diagnostics.Log("[BattleView] FSM_Ignition.");
		
		IGuiService	guiService = _Services.GetService<IGuiService>();
		if (null != guiService)
		{
			Diagnostics.Assert(ready == guiService.Ready);
			LoadingScreen	loadingScreen;
			// The loading screen is shown with the encounter, so BattleManager must have been set
			// by Activate before the view gains focus.
			if (guiService.TryGetVallue<LoadingScreen>(LoadingScreen.Name, out loadingScreen))
			{
				loadingScreen.Show("GUI/DynamicBitmaps/Factions/sophonDescriptionWide", this.BattleManager.BattleEncounter);
			}
		}

		yield return null;
		
		PostStateChange("LoadSequence");
	}

	//Load the battle layout.
	private IEnumerator	FSM_LoadLayout()
	{
		Diagnostics.Log("[BattleView] FSM_LoadLayout.");
		Diagnostics.Assert(null != BattleLayouts, "[BattleView] FSM_LoadLayout: missing layouts.");
		
		// The random layout pick is keyed by the encounter's star system index.
		BattleLayout	layoutPrefab = BattleLayouts.Random(BattleManager.BattleEncounter.StarSystem.Index);
		if (null != layoutPrefab)
		{
			// Only a successful instantiation and layout load posts LoadSimulation. Neither
			// failure branch posts a next state.
			GameObject	gameObject = _GameObject.Instantiate(layoutPrefab.gameObject) as GameObject;
			if (null != gameObject)
			{
				BattleLayout = gameObject.GetComponent<BattleLayout>();
				Diagnostics.Assert(null != BattleLayout, "[BattleView] FSM_LoadLayout: the instantiated layout (" + layoutPrefab.name + ") does not contain a battle layout component.");
				yield return StartCoroutine(BattleLayout.Load(this.BattleManager.BattleEncounter.StarSystem));
				PostStateChange("LoadSimulation");
			}
			else
				Diagnostics.Assert("[BattleView] FSM_LoadLayout: failed to instanciate the layout prefab (" + layoutPrefab.name + ").");
		}
		else
			Diagnostics.Assert("[BattleView] FSM_LoadLayout: failed to randomize some layout prefab.");
		
		yield return null;
	}

	//Load the battle sequence.
	private IEnumerator	FSM_LoadSequence()
	{
		Diagnostics.Log("[BattleView] FSM_LoadSequence.");


        // Waits one frame, then hands over to LoadLayout.
        yield return null;

		PostStateChange("LoadLayout");
	}
	
	//Load the battle simulation.
	private IEnumerator	FSM_LoadSimulation()
	{
		Diagnostics.Log("[BattleView] FSM_LoadSimulation.");


		// Waits a tenth of a second before moving on to build the fleets.
		yield return new WaitForSeconds(0.1F);

		PostStateChange("BuildFleets");
	}

	//Shutdown the battle view.
	private IEnumerator	FSM_Shutdown()
	{
		Diagnostics.Log("[BattleView] FSM_Shutdown.");
		
		IGuiService	guiService = _Services.GetService<IGuiService>();
		if (null != guiService)
		{
			if (null != guiService.Screen)
			{
				// Hides the current screen first, then the GUI service itself.
				guiService.Screen.Hide(true);
			}

			guiService.Hide(false);
		}
		
		// The director is notified before any projectiles, fleets, zones or the layout are
		// destroyed.
		director.BattleEnded();
		
		//	Destroy GameObjects
		Projectile[]	projectiles = FindObjectsOfType(typeof(Projectile)) as Projectile[];
		// Every Projectile in the scene is destroyed, regardless of which fleet fired it.
		if (null != projectiles)
		{
			for (int i = 0; i < projectiles.Length; i++)
				_GameObject.Destroy(projectiles[i].gameObject);
		}

		if (null != BattleFleets)
		{
			for (int i = 0; i < BattleFleets.Length; i++)
			{
				// Each fleet is shut down before its GameObject is destroyed, and the array is
				// dropped afterwards.
				BattleFleets[i].Shutdown();
				Destroy(BattleFleets[i].gameObject);
			}
			BattleFleets = null;
		}
		
		// Zones are plain objects here, so they are unloaded rather than destroyed.
		if (null != BattleSquadronFightingZones)
		{
			for (int i = 0; i < BattleSquadronFightingZones.Length; i++)
				BattleSquadronFightingZones[i].Unload();
			BattleSquadronFightingZones = null;
		}

		if (null != BattleLayout)
		{
			Destroy(BattleLayout.gameObject);
			BattleLayout = null;
		}

		//	Shutdown battle manager
		BattleManager.Shutdown();
		// Because the manager is shut down and dropped here, a later Activate(false) finds it null
		// and skips detaching its delegates.
		BattleManager = null;

		//Shutdown the audio director
		audioDirector.Shutdown();

		// The one-second pause runs before the view change is posted.
		yield return new WaitForSeconds(1f);

		//	Post view change message
		IViewService	viewService = _Services.GetService<IViewService>();
		// Returns to GalaxyView through the view service's back navigation.
		viewService.PostViewChangeBack("GalaxyView");
	}
	
	//Do the battle synchronization.
	private IEnumerator	FSM_Synchronize()
	{
		bool	ready = true;

		Diagnostics.Log("[BattleView] FSM_Synchronize.");
		
		ISessionManagementService	sessionManagementService = _Services.GetService<ISessionManagementService>();
		Diagnostics.Assert(null != sessionManagementService);
		Diagnostics.Assert(ready == sessionManagementService.Ready);
		
		// whoAmI stays 0 in single-player sessions and is handed to the director as this side's
		// index.
		int			whoAmI = 0;
		Session	session = sessionManagementService.Session;
		// In multiplayer, the encounter status becomes Synchronizing unless it is already
		// Synchronized, and it becomes Resolving once this side has finished waiting.
		if (SessionMode.Single != session.SessionMode)
		{
			Encounter	encounter = this.BattleManager.BattleEncounter.Encounter;
			whoAmI = encounter.WhoAmI;
			if ("Synchronized" != encounter.Status)
			{
				Diagnostics.Log("1 - My status is : " + encounter.Status);
				encounter.Status = "Synchronizing";
			}
			
			// XOR with 1 maps actor 0 to actor 1 and actor 1 to actor 0, assuming exactly two
			// actors.
			int	other = encounter.WhoAmI ^ 1;
			// Only an interactive opponent gets a synchronization mail and a wait. Otherwise the
			// status goes straight to Resolving.
			if (Encounter.Mode.Interactive == encounter.Actors[other].Mode)
			{
				Diagnostics.Assert(null != sessionManagementService.Session.LocalPlayer);
				Diagnostics.Assert(null != sessionManagementService.Session.LocalPlayer.PlayerController);
				int	from = encounter.Actors[encounter.WhoAmI].Empire.Index;
				int to = encounter.Actors[other].Empire.Index;

				Diagnostics.Assert(from == SessionService.LocalPlayer.PlayerController.Player.Empire.Index);
				Diagnostics.Assert(from != to);
				
				// The mail goes from this side's empire index to the opponent's empire index, with
				// the Encounter.Synchronizing subject and the encounter ID.
				Mail	synchronizationMail = new Mail(from, to, "Encounter.Synchronizing", encounter.ID);
				sessionManagementService.Session.LocalPlayer.PlayerController.Mailbox.Send(synchronizationMail);
				
				Diagnostics.Log("2 - My status is : " + encounter.Status);
				// Yields once per frame until the encounter status reads Synchronized.
				do
				{
					yield return null;
				}
				while ("Synchronized" != encounter.Status);
			}
			
			encounter.Status = "Resolving";
		}
		
		ITimeService	timeService = _Services.GetService<ITimeService>();
		// The time service's timer at index 1 becomes the battle timer. It is reset here and stays
		// paused until FSM_Battle starts it.
		Timer = timeService.Timers[1];
		Diagnostics.Assert(null != timeService);
		Diagnostics.Assert(ready == timeService.Ready);
		Timer.Reset();
		Timer.Paused = true;
		
		// Synchronize audio motor
		this.audioDirector.Reset(this.BattleFleets);

		// Synchronize director
		director.BattleStart(this.BattleFleets, whoAmI);

		// The battle screen is shown with this view as its argument. After one second the loading
		// screen is hidden and the Battle state is posted.
		IGuiService	guiService = _Services.GetService<IGuiService>();
		if (null != guiService)
		{
			guiService.Show("20_BattleScreen", this);
		}
		
		yield return new WaitForSeconds(1f);

		if (null != guiService)
		{
			Diagnostics.Assert(ready == guiService.Ready);
			LoadingScreen	loadingScreen;
			if (guiService.TryGetVallue<LoadingScreen>(LoadingScreen.Name, out loadingScreen))
			{
				loadingScreen.Hide(false);
			}
		}

		PostStateChange("Battle");
	}

	//Occurs when the battle manager reports that the given battle phase begins.
	private void	BattleManager_PhaseBegin(object sender, BattlePhase battlePhase)
	{
		// Forwards every phase-begin notification to the handler Load selected.
		BattleManager_PhaseBeginImpl(sender, battlePhase);
	}

	/// <summary>
	/// On the first phase, this handler locks the phase, raises LockPhase and adds one arrival
	/// event per ship spanning the whole phase. On every phase it raises BattleCardsPlayed when the
	/// phase has a positive round duration.
	/// </summary>
	private void BattleManager_PhaseBegin_Vanilla(object sender, BattlePhase battlePhase)
	{
		this.OnBeginPhase(battlePhase);

		// Add the arrival events of entities on the first phase.
		if (battlePhase.Index == 0)
		{
			// Locking happens before the arrival events are added, and listeners are told through
			// LockPhase.
			battlePhase.Locked = true;

			if (this.LockPhase != null)
				this.LockPhase(this, battlePhase);

			// Create and add the arrival events
			foreach (BattleFleet battleFleet in BattleFleets)
			{
				foreach (BattleShip battleShip in battleFleet.BattleShips)
				{
					BattleEvent_Arrival	battleEvent = new BattleEvent_Arrival();

					battleEvent.StartTime	= battlePhase.StartTime;
					battleEvent.Duration	= battlePhase.Duration;
					battleEvent.BattleEntity= battleShip;
					
					battlePhase.BattleEvents.Add(battleEvent);
				}
			}
		}

		if (BattleCardsPlayed != null && battlePhase.RoundDuration > 0)
		{
			BattleCardsPlayed(this, battlePhase);
		}
	}

	/// <summary>
	/// Works like the vanilla handler but does more on the first and last phases. It also raises
	/// FleetTargetingCardPlayed under the same round-duration condition as BattleCardsPlayed.
	/// </summary>
	private void BattleManager_PhaseBegin_Xp1(object sender, BattlePhase battlePhase)
	{
        this.OnBeginPhase(battlePhase);

        // Add the arrival events of entities on the first phase.
        if (battlePhase.Index == 0)
        {
            //Rebuild entire checking because if the controller lose focus a frame just when it is open it will
            //close and wait for another building before openning.
            CameraFollowAvailable = IsCameraFollowAvailable();

            if (CameraFollowAvailableEvent != null)
            {
                CameraFollowAvailableEvent(CameraFollowAvailable);
            }

            // First-phase locking and arrival events match the vanilla handler.
            battlePhase.Locked = true;

            if (this.LockPhase != null)
                this.LockPhase(this, battlePhase);

            // Create and add the arrival events
            foreach (BattleFleet battleFleet in BattleFleets)
            {
                foreach (BattleShip battleShip in battleFleet.BattleShips)
                {
                    BattleEvent_Arrival battleEvent = new BattleEvent_Arrival();

                    battleEvent.StartTime = battlePhase.StartTime;
                    battleEvent.Duration = battlePhase.Duration;
                    battleEvent.BattleEntity = battleShip;

                    battlePhase.BattleEvents.Add(battleEvent);
                }

                // Each fleet's squadrons get two events at phase start: a 0.1-second retarget to
                // their mother ship and a FollowTarget motion state lasting the whole phase. Both
                // are grouped into one MotionEvents compound per fleet, which is added only if the
                // fleet had squadrons.
                BattleEvent_Compound compoundEvent = new BattleEvent_Compound("MotionEvents");

                for (int sqIndex = 0; sqIndex < battleFleet.BattleSquadrons.Count; sqIndex++)
                {
                    BattleSquadron battleSquadron = battleFleet.BattleSquadrons[sqIndex];
                    BattleEvent_Squadron_NewTarget newTargetEvent = new BattleEvent_Squadron_NewTarget();
                    newTargetEvent.BattleEntity = battleSquadron;
                    newTargetEvent.GameObject = battleSquadron.gameObject;
                    newTargetEvent.Target = battleSquadron.MotherShip;
                    newTargetEvent.StartTime = battlePhase.StartTime;
                    newTargetEvent.Duration = 0.1f;
                                        
                    compoundEvent.Add(newTargetEvent);

                    BattleEvent_Squadron_NewMotionState newMotionState = new BattleEvent_Squadron_NewMotionState();
                    newMotionState.BattleEntity = battleSquadron;
                    newMotionState.GameObject = battleSquadron.gameObject;
                    BattleSquadronMotionSequence.MotionState motionState = new BattleSquadronMotionSequence.MotionState(
                            BattleSquadronMotionSequence.MotionState.MotionManagementType.FollowTarget,
                            BattleSquadronMotionSequence.MotionState.SpeedManagementType.ClampOnDuration, 0f, 0f, false, 0.5f, 0.5f);
                    newMotionState.NewState = motionState;

                    newMotionState.StartTime = battlePhase.StartTime;
                    newMotionState.Duration = battlePhase.Duration;
                    newMotionState.RealDuration = battlePhase.Duration;

                    compoundEvent.Add(newMotionState);
                }

                if (compoundEvent.BattleEvents.Count > 0)
                {
                    battlePhase.BattleEvents.Add(compoundEvent);
                }
            }
        }

        //Manage fleet retreat.
        if (battlePhase.Index == BattleManager.BattleSequence.BattlePhases.Length - 1)
        {
            // The last phase is locked as it starts. Every squadron of a fleet whose simulation
            // fleet is not flagged Retreat is retargeted and given a GoToTarget motion state for
            // the whole phase.
            battlePhase.Locked = true;

            if (this.LockPhase != null)
                this.LockPhase(this, battlePhase);
            
            foreach (var battleFleet in BattleFleets)
            {
                // Fleets flagged Retreat are skipped and get no squadron events on the last phase.
                if (battleFleet.BattleSimulationFleet.Retreat)
                    continue;

                for (int sqIndex = 0; sqIndex < battleFleet.BattleSquadrons.Count; sqIndex++)
                {
                    BattleSquadron battleSquadron = battleFleet.BattleSquadrons[sqIndex];
                    BattleEvent_Squadron_NewTarget newTargetEvent = new BattleEvent_Squadron_NewTarget();
                    newTargetEvent.BattleEntity = battleSquadron;
                    newTargetEvent.GameObject = battleSquadron.gameObject;
                                        
                    // Without a mother ship, the loop keeps overwriting the target, so the last
                    // non-null ship in the fleet's array is used. If every entry is null, the
                    // target stays null.
                    if (battleSquadron.MotherShip != null)
                    {
                        newTargetEvent.Target = battleSquadron.MotherShip;
                    }
                    else
                    {
                        for (int bsIndex = 0; bsIndex < battleFleet.BattleShips.Length; bsIndex++)
                        {
                            if (battleFleet.BattleShips[bsIndex] != null)
                            {
                                newTargetEvent.Target = battleFleet.BattleShips[bsIndex];
                            }
                        }
                    }
                    
                    newTargetEvent.StartTime = battlePhase.StartTime;
                    newTargetEvent.Duration = 0.1f;
                    
                    // Unlike the first phase, these events go straight onto the phase instead of
                    // into a compound.
                    battlePhase.BattleEvents.Add(newTargetEvent);

                    BattleEvent_Squadron_NewMotionState newMotionState = new BattleEvent_Squadron_NewMotionState();
                    newMotionState.BattleEntity = battleSquadron;
                    newMotionState.GameObject = battleSquadron.gameObject;
                    BattleSquadronMotionSequence.MotionState motionState = new BattleSquadronMotionSequence.MotionState(
                            BattleSquadronMotionSequence.MotionState.MotionManagementType.GoToTarget,
                            BattleSquadronMotionSequence.MotionState.SpeedManagementType.ClampOnDuration, 0f, 0f, false, 0.5f, 0.5f);
                    newMotionState.NewState = motionState;

                    newMotionState.StartTime = battlePhase.StartTime;
                    newMotionState.Duration = battlePhase.Duration;
                    newMotionState.RealDuration = battlePhase.Duration;
                    battlePhase.BattleEvents.Add(newMotionState);
                }
            }
        }
                
        if (BattleCardsPlayed != null && battlePhase.RoundDuration > 0)
        {
            BattleCardsPlayed(this, battlePhase);
        }

        if (FleetTargetingCardPlayed != null && battlePhase.RoundDuration > 0)
        {
            FleetTargetingCardPlayed(this, battlePhase);
        }
    }

    /// <summary>
    /// For every ship that has a simulation ship, adds a one-second heal event ending exactly at
    /// the phase end, carrying that ship's healing for the current phase. A phase starting at 10
    /// and lasting 15 gets heal events from 24 to 25.
    /// </summary>
    private void BattleManager_DoHeal(object sender, BattlePhase battlePhase)
    {
        foreach (BattleFleet battleFleet in BattleFleets)
        {
            foreach (BattleShip battleShip in battleFleet.BattleShips)
            {
                if (null == battleShip)
                    continue;
                 if (battleShip.BattleSimulationShip == null)
                    continue;

                BattleEvent_Heal battleEvent = new BattleEvent_Heal();
                battleEvent.BattleEntity = battleShip;
                battleEvent.Healing = battleShip.BattleSimulationShip.CurrentPhaseHealing;
                battleEvent.StartTime = battlePhase.StartTime + battlePhase.Duration - 1.0f;
                battleEvent.Duration = 1.0f;

                battlePhase.BattleEvents.Add(battleEvent);
            }
        }
    }

	/// <summary>
	/// Called per simulated round. It turns the simulation's round results into timed events on the
	/// phase in several passes over the fleets: fighting groups, then ship fire and squadron
	/// motion, then point defense, then one fighting-zone refresh. Round r of a phase is treated as
	/// starting at StartTime + r × RoundDuration and lasting one RoundDuration.
	/// </summary>
	private void	BattleManager_DoTurn(object sender, BattlePhase battlePhase, int round)
	{
	    //Set fighting infos used to play animation
	    //This code is located here because the simulation makes ship change destination target and our
	    //visual part need to be coherent with it, we just assign the same target to battleships (that will have
	    //the same impact as it does other views) but we also take care of squadrons related fighting.
	    foreach (var battleFleet in BattleFleets)
	    {
	        BattleFleet otherFleet = BattleFleets[(battleFleet.Index + 1) % BattleFleets.Length];
	        for (int sqIndex = 0; sqIndex < battleFleet.BattleSquadrons.Count; sqIndex++)
	        {
	            BattleSquadron battleSquadron = battleFleet.BattleSquadrons[sqIndex];
	            // First pass: every live squadron drops last round's fighting group. Squadrons
	            // whose current motion sequence needs synchronization then join the valid group
	            // for their squadron target, so grouped squadrons later share one set of motion
	            // states.
	            if (battleSquadron != null && !battleSquadron.IsDestroyed)
                {
                    //Unload previous group
                    if (battleSquadron.CurrentFightingGroup != null)
                    {
                        battleSquadron.CurrentFightingGroup.Unload();
                        battleSquadron.CurrentFightingGroup = null;
                    }

                    if (battleSquadron.BattleSimulationSubShip != null)
                    {
                        BattleSquadronMotionSequence motionSequence = null;
                        if (battleSquadron.BattleSimulationSubShip.CurrentBattleState != null)
                        {
                            motionSequence = battleSquadron.BattleSimulationSubShip.CurrentBattleState.AssociatedState.MotionSequence;
                        }

                        if (motionSequence != null && motionSequence.NeedsSynchronization)
                        {
                            //Retrieve the squadron target if it has choosen a target.
                            BattleSquadron targetSquadron = null;
                            
                            // The simulation target is mapped back to its visual squadron by
                            // asking each fleet in turn. If no fleet knows it, null is passed to
                            // GetValidFightingGroup.
                            if (battleSquadron.BattleSimulationSubShip.SubShipTarget != null)
                            {
                                //Find corresponding squadron.
                                for (int i = 0; i < BattleFleets.Length; i++)
                                {
                                    targetSquadron = BattleFleets[i].GetBattleSquadron(battleSquadron.BattleSimulationSubShip.SubShipTarget);
                                    if (targetSquadron != null)
                                        break;
                                }
                            }

                            //Search if a related fight group exist for the given engagment.
                            BattleSquadronFightingGroup validFightingGroup = battleSquadron.GetValidFightingGroup(targetSquadron);

                            if (validFightingGroup != null)
                            {
                                validFightingGroup.AddSquadron(battleSquadron);
                            }
                        }
                    }
	            }
	        }
	    }

	    //Generate events based on simulation informations.
		foreach (var battleFleet in BattleFleets)
	    {
	        // Second pass: salvos that touched a ship this round become one defense event for that
	        // ship. The defense event holds one fire event per shooter within each weapon class.
	        BattleFleet	otherFleet = BattleFleets[(battleFleet.Index + 1) % BattleFleets.Length];
	
	        foreach (var battleShip in battleFleet.BattleShips)
	        {
	            if (null == battleShip)
					continue;
	
	            BattleEvent_Defense	defenseEvent = new BattleEvent_Defense();
	            defenseEvent.BattleEntity = battleShip;
				defenseEvent.GameObject = battleShip.gameObject;
				
				//	Filter
				BattleSimulation_Ship	battlesimulationship = battleShip.BattleSimulationShip;
				// A ship without a simulation counterpart is skipped, and its freshly created
				// defense event is discarded.
				if (null == battlesimulationship)
					continue;

				//Sort the salvos by weapon type (beam, mass projectile, ...)
	            foreach (var battleSimulationSalvoList in battlesimulationship.TouchedSalvosByWeaponClasses)
				{
	                // Each key is a weapon class. Salvos in the same class are grouped and sorted
	                // together.
	                StaticString battleSimulationSalvoListWeaponClass = battleSimulationSalvoList.Key;
                    List<BattleSimulation_Salvo> battleSimulationSalvos = battleSimulationSalvoList.Value;
					
					//Sort the salvos by shooter (the one that will fire first will be the first element in the list)
                    battleSimulationSalvos.Sort(new BattleSimulation_Salvo.CompareByInstigator());
					
	                // After sorting by instigator, each shooter's salvos are consecutive. A change
	                // of instigator closes the current fire master and opens a new one.
	                BattleSimulation_Ship	currentSalvoInstigator		= null;
	                BattleEvent_Fire		defenseEventFireMaster		= null;
	                BattleShip				defenseEventFireInstigator	= null;
					
	                foreach (var battleSimulationSalvo in battleSimulationSalvos)
					{
						if (currentSalvoInstigator != battleSimulationSalvo.Instigator)
						{
							currentSalvoInstigator = battleSimulationSalvo.Instigator;
							
							//Add the master
							if (null != defenseEventFireMaster && 0 < defenseEventFireMaster.Threads.Count)
							{
								// A finished master is added only if it gathered at least one
								// thread. Its start is pushed back by a random amount up to half a
								// round, which staggers shooters.
								defenseEventFireMaster.StartTime   += Random.Range(0.0f, 0.5f * battlePhase.RoundDuration);
								defenseEvent.Add(defenseEventFireMaster);
							}
							
							//Generate the master
	                        defenseEventFireInstigator = otherFleet.BattleShips[currentSalvoInstigator.Index];
							if (!defenseEvent.Instigators.Contains(defenseEventFireInstigator))
							{
								defenseEvent.Instigators.Add(defenseEventFireInstigator);
							}
							
							// The new master starts TurnBeforeReach rounds before the current
							// round. With phase start 30, round 3, TurnBeforeReach 2 and
							// five-second rounds, it starts at 30 + (3 − 2) × 5 = 35, before the
							// random stagger is added.
							defenseEventFireMaster = new BattleEvent_Fire();
	                        defenseEventFireMaster.WeaponClass = battleSimulationSalvoListWeaponClass;
	                        defenseEventFireMaster.Instigator = defenseEventFireInstigator;
							defenseEventFireMaster.BattleEntity = defenseEventFireInstigator;
							defenseEventFireMaster.GameObject = defenseEventFireInstigator.gameObject;
							
							// starting time is : the 'round number' minus the 'turn before arriving salvos reach the target' multiply by the 'round capacity'
							defenseEventFireMaster.StartTime    = battlePhase.StartTime + (((float) round - (float) battleSimulationSalvo.WeaponModule.Simulation.TurnBeforeReach) * battlePhase.RoundDuration);

							defenseEventFireMaster.Duration     = 0.0f;	// unknown at this level !
						}
						
						Diagnostics.Assert(null != defenseEvent);
						Diagnostics.Assert(null != defenseEventFireMaster);
						
						// Defense statistics are updated for every salvo, including salvos that
						// produce no thread.
						defenseEvent.UpdateStatistics(battleSimulationSalvo);
						
						//	Generate the thread (if 0.0f < and error are kept !)
						Thread	thread = defenseEventFireInstigator.BattleShipWeapons.Acquire(this.BattleManager.BattleSimulation.LastRoundNumber, battleSimulationSalvo, battleShip);
						if (null != thread)
						{
							// Zero-length threads are dropped. Kept threads last at least
							// TurnBeforeReach rounds, and the master lasts as long as its longest
							// thread: a 4-second thread with TurnBeforeReach 2 and five-second
							// rounds becomes 10 seconds.
							if (0.0f < thread.Duration)
							{
								defenseEventFireMaster.Threads.Add(thread);
								// duration of master : the max duration of all children threads
								{
									// ths - minus the 'turn before arrive' multiply by the 'round capacity'
									thread.Duration         = Math.Max(thread.Duration, battleSimulationSalvo.WeaponModule.Simulation.TurnBeforeReach * battlePhase.RoundDuration);
									defenseEventFireMaster.Duration = Math.Max(defenseEventFireMaster.Duration, thread.Duration);
								}
							}
						}
	                    else if (battleSimulationSalvo.WillTouch && 0.0f < battleSimulationSalvo.Damage)
						{
							defenseEventFireMaster.ExtraDamage += battleSimulationSalvo.Damage;	// all threads already acquired (see above)
						}


                        // Damage sums every touching salvo with positive damage, whether or not a
                        // thread was created for it.
                        if (battleSimulationSalvo.WillTouch && 0.0f < battleSimulationSalvo.Damage)
                        {
                            defenseEventFireMaster.Damage += battleSimulationSalvo.Damage;
                        }
	                }
					
					//Add the master
					if (null != defenseEventFireMaster && 0 < defenseEventFireMaster.Threads.Count)
					{
						defenseEventFireMaster.StartTime += Random.Range(0.0f, 0.5f * battlePhase.RoundDuration);
						
						defenseEvent.Add(defenseEventFireMaster);
					}
				}
				// The ship's touched-salvo map is emptied after use, so the next round fills it
				// from scratch.
				battlesimulationship.TouchedSalvosByWeaponClasses.Clear();
				
				// Only ships that received at least one fire event get a defense event on the
				// phase.
				if (0 != defenseEvent.BattleEvents.Count)
				{
				    // When the simulation reports the ship at zero health or below, the defense
				    // event is marked destroyed. Its fire events are then scanned in end-time
				    // order, accumulating Damage plus ExtraDamage. The first event whose running
				    // total exceeds the recorded turn-start health is marked Decisive, and the
				    // scan stops there.
				    if (defenseEvent.BattleShip != null && defenseEvent.BattleShip.BattleSimulationShip.Health <= 0)
				    {
				        float totalDamagesHandled = 0.0f;
				        float shipInitialHealth = defenseEvent.BattleShip.BattleSimulationShip.HealthAtTurnStart;
				        defenseEvent.Destroyed = true;

                        //Find the fire that will kill the ship.
				        List<BattleEvent> sortedEvents = new List<BattleEvent>(defenseEvent.BattleEvents);

				        sortedEvents.Sort(delegate(BattleEvent left, BattleEvent right)
				        {
                            return left.EndTime.CompareTo(right.EndTime); 
                        });

				        for (int evtIndex = 0; evtIndex < sortedEvents.Count; evtIndex++)
				        {
				            if (sortedEvents[evtIndex] is BattleEvent_Fire)
				            {
				                BattleEvent_Fire fireEvent = sortedEvents[evtIndex] as BattleEvent_Fire;
                                totalDamagesHandled += fireEvent.Damage + fireEvent.ExtraDamage;

				                if (totalDamagesHandled > shipInitialHealth)
				                {
				                    fireEvent.Decisive = true;
				                    break;
				                }
				                else
				                {
                                    defenseEvent.BattleShip.BattleSimulationShip.HealthAtTurnStart -= totalDamagesHandled;
				                }
				            }
				        }
				    }

					battlePhase.BattleEvents.Add(defenseEvent);
				}
			}

	        //Generating squadron fighting events.
	        BattleEvent_Compound compoundEvent = new BattleEvent_Compound("MotionEvents");

	        // Third pass, for each live squadron of this fleet: a target change this round becomes
	        // a 0.1-second NewTarget event at the round start. A ship target takes precedence over
	        // a squadron target.
	        for (int sqIndex = 0; sqIndex < battleFleet.BattleSquadrons.Count; sqIndex++)
	        {
	            BattleSquadron battleSquadron = battleFleet.BattleSquadrons[sqIndex];
	            if (battleSquadron != null && !battleSquadron.IsDestroyed && battleSquadron.BattleSimulationSubShip != null)
	            {
	                //We got a new target now, it means that a new engagement order has been set
	                if (battleSquadron.BattleSimulationSubShip.TargetChangedThisRound)
	                {
	                    BattleEvent_Squadron_NewTarget newTargetEvent = new BattleEvent_Squadron_NewTarget();
	                    newTargetEvent.BattleEntity = battleSquadron;
	                    newTargetEvent.GameObject = battleSquadron.gameObject;
	                    BattleEntity newBattleEntity = null;

	                    if (battleSquadron.BattleSimulationSubShip.ShipTarget != null)
	                    {
	                        for (int i = 0; i < BattleFleets.Length; i++)
	                        {
	                            newBattleEntity = BattleFleets[i].GetBattleShip(battleSquadron.BattleSimulationSubShip.ShipTarget);
	                            if (newBattleEntity != null)
	                                break;
	                        }
	                    }
	                    else if (battleSquadron.BattleSimulationSubShip.SubShipTarget != null)
	                    {
	                        for (int i = 0; i < BattleFleets.Length; i++)
	                        {
	                            newBattleEntity = BattleFleets[i].GetBattleSquadron(battleSquadron.BattleSimulationSubShip.SubShipTarget);
	                            if (newBattleEntity != null)
	                                break;
	                        }
	                    }

	                    // The target stays null when neither simulation target maps to a visual
	                    // entity. With phase start 20, round 2 and five-second rounds, the event
	                    // starts at 30.
	                    newTargetEvent.Target = newBattleEntity;                        
	                    newTargetEvent.StartTime = battlePhase.StartTime + round * battlePhase.RoundDuration;
	                    newTargetEvent.Duration = 0.1f;

	                    compoundEvent.Add(newTargetEvent);
	                }

	                BattleSquadronMotionSequence motionSequence = null;
	                if (battleSquadron.BattleSimulationSubShip.CurrentBattleState != null)
	                {
	                    motionSequence = battleSquadron.BattleSimulationSubShip.CurrentBattleState.AssociatedState.MotionSequence;
	                }

	                // A state change this round forgets the remembered last motion state, so no
	                // carry-over offset is applied below.
	                if (battleSquadron.BattleSimulationSubShip.StateChangedThisRound)
	                {
	                    battleSquadron.PreviousRoundLastTheoricalMotionState = null;
	                }

	                if (motionSequence != null)
	                {
	                    List<BattleSquadron.MotionStateData> motionData = null;

	                    // Grouped squadrons use the group's shared motion states, which are built
	                    // once per round by the first member that finds the group uninitialized.
	                    // Ungrouped squadrons compute their own states for this round.
	                    if (battleSquadron.CurrentFightingGroup != null)
	                    {
	                        //In that case state has been already generated for this round.
	                        if (!battleSquadron.CurrentFightingGroup.HasBeenInitialized())
	                            battleSquadron.CurrentFightingGroup.BuildFightingStates(motionSequence,battlePhase.StartTime + round * battlePhase.RoundDuration, battlePhase.RoundDuration);
	                        
	                        motionData = battleSquadron.CurrentFightingGroup.BattleSequenceMotionStates;
	                    }
	                    else
	                    {
                            motionData = battleSquadron.GetMotionStatesToPlayThisRound(motionSequence, battlePhase.StartTime + round * battlePhase.RoundDuration,
                                                                                    battlePhase.RoundDuration);
	                    }

                        
	                    // Motion states are laid end to end from the round start. Unless the state
	                    // was reset this round, the chain starts later by the time still left on
	                    // the previous round's last state, keeping motion continuous across
	                    // rounds.
	                    float motionStartTimeSteps = battlePhase.StartTime + round * battlePhase.RoundDuration;
	                    if (!battleSquadron.BattleSimulationSubShip.StateResetedThisRound && battleSquadron.PreviousRoundLastTheoricalMotionState != null)
	                    {
	                        motionStartTimeSteps += battleSquadron.PreviousRoundLastTheoricalMotionState.GetRemainingTime(battlePhase.StartTime + round * battlePhase.RoundDuration);
	                    }

	                    // Each state starts where the previous one ended, advancing by its real
	                    // duration. The event's Duration is at least 0.1 seconds, so a zero-length
	                    // state still gets a 0.1-second event without shifting the next start.
	                    for (int i = 0; i < motionData.Count; i++)
	                    {
                            bool performingAttack = false;
	                        float attackStartingTime = 0.0f;

                            //Generate the event that set the motion state for that code.
                            BattleEvent_Squadron_NewMotionState newMotionState = new BattleEvent_Squadron_NewMotionState();
                            newMotionState.NewState = motionData[i].MotionState;
                            newMotionState.BattleEntity = battleSquadron;
	                        float motionDuration = motionData[i].Duration;

                            newMotionState.StartTime = motionStartTimeSteps;
                            newMotionState.Duration = Mathf.Max(motionDuration, 0.1f);
	                        newMotionState.RealDuration = motionDuration;

                            compoundEvent.Add(newMotionState);

                            motionStartTimeSteps += motionDuration;

	                        // The last state of the round is remembered with its start and real
	                        // duration, which feed the carry-over offset computed next round.
	                        if (i == motionData.Count - 1)
	                        {
	                            battleSquadron.PreviousRoundLastTheoricalMotionState = new BattleSquadron.MotionStateData(motionData[i].MotionState,
	                                                                                                                newMotionState.StartTime,
	                                                                                                                newMotionState.RealDuration);
	                        }

	                        if (motionData[i].MotionState.PerformAttack)
	                        {
                                //The exact target does not matter here, only whether we have one.
	                            performingAttack = true;
	                        }
	                        float motionStartTime = battlePhase.StartTime + round * battlePhase.RoundDuration;

	                        //We want to attack something, generate an event for him.
                            //Whether the target is still alive is the simulation's job; the view is only responsible for display.
                            if (performingAttack &&
                                battleSquadron.BattleSimulationSubShip.SubShipTarget != null)
	                        {
	                            // Squadron-target attack: the visual squadron is found across the
	                            // fleets. An attack event is made only when the target has
	                            // incoming salvos recorded for this attacker's subship class.
	                            BattleSquadron targetSquadron = null;
	                            for (int i2 = 0; i2 < BattleFleets.Length; i2++)
	                            {
	                                targetSquadron = BattleFleets[i2].GetBattleSquadron(battleSquadron.BattleSimulationSubShip.SubShipTarget);
	                                if (targetSquadron != null)
	                                    break;
	                            }

                                if (targetSquadron != null && battleSquadron.BattleSimulationSubShip.SubShipTarget.IncomingSalvosBySubShipClasses.ContainsKey(battleSquadron.BattleSimulationSubShip.SubShipModule.SubShipClass))
	                            {
                                    // These are working copies of the target's round-start health
                                    // and subship count. Each matching salvo lowers them, and the
                                    // results are written back to the simulation target, so later
                                    // attackers and the point-defense pass start from the reduced
                                    // values.
                                    float targetHealth = battleSquadron.BattleSimulationSubShip.SubShipTarget.HealthAtRoundBeginning;
                                    int targetSubShipCount = battleSquadron.BattleSimulationSubShip.SubShipTarget.RemainingQuantityAtRoundBeginning;
                                    
                                    List<BattleSimulation_SubShipSalvo> incomingSalvos = battleSquadron.BattleSimulationSubShip.SubShipTarget.IncomingSalvosBySubShipClasses[battleSquadron.BattleSimulationSubShip.SubShipModule.SubShipClass];

	                                BattleEvent_Squadron_Fire squadronFightEvent = new BattleEvent_Squadron_Fire();
	                                squadronFightEvent.BattleEntity = targetSquadron;
	                                squadronFightEvent.GameObject = targetSquadron.gameObject;
	                                squadronFightEvent.Instigator = battleSquadron;

	                                //Compute effective attack start & end time from motion state description
	                                float attackIntervalStart = Random.Range(motionData[i].MotionState.AttackStartingRatioMin,
	                                                                         motionData[i].MotionState.AttackStartingRatioMax);
	                                float attackIntervalEnd = Random.Range(motionData[i].MotionState.AttackEndingRatioMin,
	                                                                       motionData[i].MotionState.AttackEndingRatioMax);

	                               

	                                // The attack window is a random fraction of this motion
	                                // state's real duration. With start 12, real duration 4 and
	                                // ratios 0.25 and 0.75, the attack runs from 13 to 15, giving
	                                // a duration of 2.
	                                attackStartingTime = newMotionState.StartTime + newMotionState.RealDuration * attackIntervalStart;
	                                float attackEndingTime = newMotionState.StartTime + newMotionState.RealDuration * attackIntervalEnd;
	                                squadronFightEvent.StartTime =  attackStartingTime;
	                                squadronFightEvent.Duration = attackEndingTime - attackStartingTime;

	                                for (int i2 = 0; i2 < incomingSalvos.Count; i2++)
	                                {
	                                    // Only salvos fired by this squadron's own simulation
	                                    // subship are counted.
	                                    if (incomingSalvos[i2].Instigator == battleSquadron.BattleSimulationSubShip)
	                                    {
	                                        squadronFightEvent.Salvos.Add(incomingSalvos[i2]);
	                                        squadronFightEvent.Damage += incomingSalvos[i2].Damage;

	                                        //Render the right amount of dying subjects. ( this case impacts only squadrons ).
	                                        if (targetHealth > 0)
	                                        {
	                                            // The remaining subship count is health divided by
	                                            // per-subship max health, rounded up. Health 100,
	                                            // max 25, count 4 and a 30-damage salvo give 70 and
	                                            // ceil(2.8) = 3, so one subship is shown as
	                                            // destroyed.
	                                            float newHealth = Mathf.Max(targetHealth - incomingSalvos[i2].Damage, 0.0f);
	                                            int newCount = Mathf.CeilToInt(newHealth / targetSquadron.BattleSimulationSubShip.MaxHealthPerSubShipProperty.Value);
                                                squadronFightEvent.EntitiesDestroyedCount += targetSubShipCount - newCount;

                                                targetHealth = newHealth;
                                                targetSubShipCount = newCount;

                                                battleSquadron.BattleSimulationSubShip.SubShipTarget.HealthAtRoundBeginning = targetHealth;
                                                battleSquadron.BattleSimulationSubShip.SubShipTarget.RemainingQuantityAtRoundBeginning = targetSubShipCount;
                                            }
	                                    }
	                                }

	                                battlePhase.BattleEvents.Add(squadronFightEvent);
	                            }
	                        }
                            else if (performingAttack && battleSquadron.BattleSimulationSubShip.ShipTarget != null)
                            {
                                // Ship-target attack: it uses the same window and salvo filtering
                                // as a squadron target, but tracks only health. The ship counts as
                                // one destroyed entity once its turn-start health reaches zero or
                                // below.
                                BattleShip targetShip = null;
                                for (int i2 = 0; i2 < BattleFleets.Length; i2++)
                                {
                                    targetShip = BattleFleets[i2].GetBattleShip(battleSquadron.BattleSimulationSubShip.ShipTarget);
                                    if (targetShip != null)
                                    break;
                                }
                                
                                if (targetShip != null && battleSquadron.BattleSimulationSubShip.ShipTarget.IncomingSalvosBySubShipClasses.ContainsKey(battleSquadron.BattleSimulationSubShip.SubShipModule.SubShipClass))
                                {
                                    float targetHealth = battleSquadron.BattleSimulationSubShip.ShipTarget.HealthAtTurnStart;
                                    
                                    List<BattleSimulation_SubShipSalvo> incomingSalvos = battleSquadron.BattleSimulationSubShip.ShipTarget.IncomingSalvosBySubShipClasses[battleSquadron.BattleSimulationSubShip.SubShipModule.SubShipClass];

                                    BattleEvent_Squadron_Fire squadronFightEvent = new BattleEvent_Squadron_Fire();
                                    squadronFightEvent.BattleEntity = targetShip;
                                    squadronFightEvent.GameObject = targetShip.gameObject;
                                    squadronFightEvent.Instigator = battleSquadron;

                                    //Compute effective attack start & end time from motion state description
                                    float attackIntervalStart = Random.Range(motionData[i].MotionState.AttackStartingRatioMin,
                                                                             motionData[i].MotionState.AttackStartingRatioMax);
                                    float attackIntervalEnd = Random.Range(motionData[i].MotionState.AttackEndingRatioMin,
                                                                           motionData[i].MotionState.AttackEndingRatioMax);

                                   

                                    attackStartingTime = newMotionState.StartTime + newMotionState.RealDuration * attackIntervalStart;
                                    float attackEndingTime = newMotionState.StartTime + newMotionState.RealDuration * attackIntervalEnd;
                                    squadronFightEvent.StartTime =  attackStartingTime;
                                    squadronFightEvent.Duration = attackEndingTime - attackStartingTime;

                                    for (int i2 = 0; i2 < incomingSalvos.Count; i2++)
                                    {
                                        if (incomingSalvos[i2].Instigator == battleSquadron.BattleSimulationSubShip)
                                        {
                                            squadronFightEvent.Salvos.Add(incomingSalvos[i2]);
                                            squadronFightEvent.Damage += incomingSalvos[i2].Damage;

                                            //Render destruction of the target ship.
                                            if (targetHealth > 0)
                                            {
                                                // Health is not clamped here. It is written back to
                                                // the simulation ship, so later events this round
                                                // start from the lowered value.
                                                float newHealth = targetHealth - incomingSalvos[i2].Damage;
                                                targetHealth = newHealth;

                                                battleSquadron.BattleSimulationSubShip.ShipTarget.HealthAtTurnStart = targetHealth;

                                                if (targetHealth <= 0)
                                                {
                                                    squadronFightEvent.EntitiesDestroyedCount = 1;
                                                }
                                            }
                                        }
                                    }

                                    battlePhase.BattleEvents.Add(squadronFightEvent);
                                }
                            }
	                    }
	                }
	            }
	        }

	        // The fleet's motion compound joins the phase only if it received at least one event.
	        if (compoundEvent.BattleEvents.Count > 0)
	        {
                battlePhase.BattleEvents.Add(compoundEvent);
            }
        }

	    //Generate PD events.
	    foreach (var battleFleet in BattleFleets)
	    {
	        // Point-defense pass: each salvo aimed at a live squadron becomes one event. The
	        // firing ship is looked up in the opposing fleet by its simulation Index.
	        BattleFleet otherFleet = BattleFleets[(battleFleet.Index + 1) % BattleFleets.Length];

	        for (int sqIndex = 0; sqIndex < battleFleet.BattleSquadrons.Count; sqIndex++)
	        {
	            BattleSquadron battleSquadron = battleFleet.BattleSquadrons[sqIndex];
	            if (battleSquadron != null && !battleSquadron.IsDestroyed && battleSquadron.BattleSimulationSubShip != null)
	            {
	                for (int i = 0; i < battleSquadron.BattleSimulationSubShip.IncomingPointDefenseSalvos.Count; i++)
	                {
	                    BattleSimulation_PointDefenseSalvo pdSalvo = battleSquadron.BattleSimulationSubShip.IncomingPointDefenseSalvos[i];
	                    PointDefenseModule.PointDefenseReflection reflection = pdSalvo.Instigator.PointDefenseModule.Reflection;

                        BattleEvent_PointDefense_Fire defenseEvent = new BattleEvent_PointDefense_Fire();

                        float squadronHealth = battleSquadron.BattleSimulationSubShip.HealthAtRoundBeginning;
                        int squadronShipCount = battleSquadron.BattleSimulationSubShip.RemainingQuantityAtRoundBeginning;

	                    defenseEvent.BattleEntity = battleSquadron;
                        defenseEvent.GameObject = battleSquadron.gameObject;
                        defenseEvent.Instigator = otherFleet.BattleShips[pdSalvo.Instigator.BattleSimulationShip.Index];
                        float attackStartingDelay = Random.Range(0.0f, reflection.AttackStartingDelayMax);
                        float attackEndingDelay = Random.Range(0.0f, reflection.AttackEndingDelayMax);

                        // The defense window is the round shortened by random delays at both ends.
                        // Phase start 0, round 2, five-second rounds and delays of 1 and 0.5 give
                        // 11 to 14.5, a 3.5-second event.
                        float defenseStartingTime = battlePhase.StartTime + round * battlePhase.RoundDuration + attackStartingDelay;
                        float defenseEndingTime = battlePhase.StartTime + (round + 1) * battlePhase.RoundDuration - attackEndingDelay;
                        defenseEvent.StartTime = defenseStartingTime;
                        defenseEvent.Duration = defenseEndingTime - defenseStartingTime;

                        defenseEvent.Salvo = pdSalvo;
                        defenseEvent.Damage += pdSalvo.Damage;

	                    //Render destruction of the target squadron.
	                    if (squadronHealth > 0)
	                    {
	                        // Uses the same rounded-up count rule as squadron attacks. Writing the
	                        // values back means the next salvo in the list starts from the reduced
	                        // health and count.
	                        float newHealth = Mathf.Max(squadronHealth - pdSalvo.Damage, 0.0f);
	                        int newCount = Mathf.CeilToInt(newHealth / battleSquadron.BattleSimulationSubShip.MaxHealthPerSubShipProperty.Value);
	                        defenseEvent.EntitiesToDestroyCount += squadronShipCount - newCount;

	                        squadronHealth = newHealth;
	                        squadronShipCount = newCount;

	                        battleSquadron.BattleSimulationSubShip.HealthAtRoundBeginning = squadronHealth;
	                        battleSquadron.BattleSimulationSubShip.RemainingQuantityAtRoundBeginning = squadronShipCount;
	                    }
	                    
                        battlePhase.BattleEvents.Add(defenseEvent);
                    }
                }
            }
        }

	    // A single fighting-zone refresh per round is placed 0.01 seconds before the round start,
	    // just ahead of the round's own events in time.
	    BattleEvent_Squadron_RefreshFightingZones fightingZones = new BattleEvent_Squadron_RefreshFightingZones();
	    fightingZones.FightingZones = BattleSquadronFightingZones;
	    fightingZones.StartTime = battlePhase.StartTime + round * battlePhase.RoundDuration - 0.01f;
	    fightingZones.Duration = 0.1f;

	    battlePhase.BattleEvents.Add(fightingZones);
	}
	
	//Occurs every frame while the battle phase is playing.
	private IEnumerator	BattleManager_PhaseUpdate(object sender, BattlePhase battlePhase)
	{
		// The next phase is looked up once, at the start. On the last phase it is null, which
		// disables both the lock check and the battle-over test.
		BattlePhase	nextBattlePhase = this.BattleManager.GetNextPhase(battlePhase);

		// Setup the director
		this.director.ComputeShotsSequence(battlePhase);

		// All events added to this phase are locked and wrapped in one compound. The compound is
		// begun once and appended to the shared list; a phase with no events adds nothing.
		if (0 != battlePhase.BattleEvents.Count)
		{
			BattleEvent_Compound battlePhaseCompoundEvent = new BattleEvent_Compound();
			
			foreach (BattleEvent battleEvent in battlePhase.BattleEvents)
			{
				battleEvent.Locked = true;
				battlePhaseCompoundEvent.Add(battleEvent );
			}

			battlePhaseCompoundEvent.Locked = true;
			battlePhaseCompoundEvent.Begin();
			
			_battleEvents.Add(battlePhaseCompoundEvent);
			Diagnostics.Log("[BattleView] BattleManager_PhaseUpdate: " + battlePhase.BattleEvents.Count + " event(s) registered.");
		}
		
		// Loops until the shared timer passes the phase end, yielding with the default coroutine
		// order after each frame.
		while (this.Timer.Value < battlePhase.StartTime + battlePhase.Duration)
		{
			// Fleets move first and the combined squadron list is rebuilt every frame, so
			// detection uses current positions.
			List<BattleSquadron>	battleSquadrons = new List<BattleSquadron>();
			for (int i = 0; i < BattleFleets.Length; i++)
			{
				BattleFleets[i].Move();
				battleSquadrons.AddRange(BattleFleets[i].BattleSquadrons);
			}
			
			ComputeBattleSquadronsDetection(battleSquadrons);

			// Every compound registered during this battle is executed with the current timer
			// value, not only the compound for the current phase.
			foreach (BattleEvent battleEvent in _battleEvents)
			{
				battleEvent.Time = this.Timer.Value;
				battleEvent.Execute();
			}
			
			// Test lock phase condition
			if (	null != nextBattlePhase
			    &&	!nextBattlePhase.Locked
			    &&	nextBattlePhase.StartTime - BattleManager.BattleSequence.LockDuration <= Timer.Value)
			{
				// The next phase is locked once, when the timer reaches LockDuration before its
				// start. A next phase starting at 20 with a lock duration of 3 is locked at timer
				// 17.
				nextBattlePhase.Locked = true;
				
				if (this.LockPhase != null)
					this.LockPhase(this, nextBattlePhase);
			}

			if (nextBattlePhase != null)
			{
				// The battle counts as over when some fleet has no ship that is non-null, not
				// destroyed and not a zombie. The outer loop stops at the first such fleet.
				bool battleIsOver = false;

				for (int indexFleet = 0; !battleIsOver && indexFleet < BattleFleets.Length; ++indexFleet)
				{
                    BattleFleet battleFleet = BattleFleets[indexFleet];

                    battleIsOver = true;

                    for (int indexShip = 0; indexShip < battleFleet.BattleShips.Length; ++indexShip)
					{
						BattleShip	battleShip = battleFleet.BattleShips[indexShip];
						if (null == battleShip)
							continue;
						
						if (battleShip.Destroyed)
							continue;

						if (battleShip.Zombie)
							continue;
						
						battleIsOver = false;
						break;
					}
				}
                				
				// Case of ships retreating
                if (this.BattleManager.Retreat) 
                {
                    // Under retreat, the battle also ends once the time spent in this phase
                    // reaches TurnsLeftBeforeRetreat rounds. Two rounds of five seconds end it 10
                    // seconds into the phase.
                    float deltaTime = Timer.Value - battlePhase.StartTime;

                    //Manage retreat
                    if (deltaTime >= this.BattleManager.TurnsLeftBeforeRetreat * battlePhase.RoundDuration)
                    {
                        Diagnostics.Log("[BattleView] BattleManager_PhaseUpdate: acknowledging retreat after " + this.BattleManager.TurnsLeftBeforeRetreat + " round(s).");
                        battleIsOver = true;
                    }
                }
				
				if (battleIsOver)
				{
					Diagnostics.Log("[BattleView] BattleManager_PhaseUpdate: skipping phase because the battle is over...");

					// Skip this phase
					float deltaTime = battlePhase.StartTime + battlePhase.Duration - Timer.Value;
					// The current phase is cut short so that it ends at the current timer value.
					battlePhase.Duration -= deltaTime;
					
					// Later phases are pulled forward. Each start moves earlier by the accumulated
					// gap, and every phase except the last is set to zero length, so the last
					// phase begins at the current time with its full duration. Example: current
					// phase 0–10 at timer 4, followed by A at 10 and B at 20, each 10 long: A
					// moves to 4 with length 0, and B moves to 4 keeping 10.
					while (nextBattlePhase != null)
					{
						nextBattlePhase.StartTime -= deltaTime;
						deltaTime += nextBattlePhase.Duration;
						
						if (null != this.BattleManager.GetNextPhase(nextBattlePhase))
							nextBattlePhase.Duration = 0f;

						nextBattlePhase = this.BattleManager.GetNextPhase(nextBattlePhase);
					}
					
					BattleManager.BattleSequence.Duration -= battlePhase.Duration;
					battlePhase.Duration = this.Timer.Value - battlePhase.StartTime;

					// After the rescheduling, listeners get the retreat event, the director's
					// current realization is cancelled, and the loop exits without waiting for the
					// old phase end.
					RaiseRetreatEvent();
					this.director.CancelCurrentRealization();
					break;
				}
			}
			
			yield return Coroutine.CoroutineOrder.Default;
		}
	}

	//Initialize the battle squadron fighting zones.
	private void		BuildBattleSquadronFightingZones()
	{
		// One zone per squadron of the smaller fleet: the count is the minimum squadron count over
		// all fleets. A fleet with no squadrons therefore yields an empty zone array.
		int	battleSquadronsCount = int.MaxValue;
		
		for (int i = 0; i < BattleFleets.Length; i++)
		{
			if (BattleFleets[i].BattleSquadrons.Count < battleSquadronsCount)
			{
				battleSquadronsCount = BattleFleets[i].BattleSquadrons.Count;
			}
		}

		BattleSquadronFightingZones = new BattleSquadronFightingZone[battleSquadronsCount];
		
		// Zones are scattered randomly inside a sphere around a fixed centre, and the sphere grows
		// with the number of ten-zone waves. Twelve zones give ceil(1.2) = 2 waves and a scatter
		// radius of DefaultRadius × 1.1 × 3.
		Vector3 zonesFirstWaveCenter		= new Vector3(-5500.0f, 600.0f, 4500.0f);
		int		zonesWavesCountWorstcase	= Mathf.CeilToInt(battleSquadronsCount / 10.0f);

		for (int i = 0; i < battleSquadronsCount; i++)
		{
			Vector3 zonePositionRandomDeviation = Random.insideUnitSphere * BattleSquadronFightingZone.DefaultRadius * 1.1f * (zonesWavesCountWorstcase + 1);
			Vector3 zonePositionEffective = zonesFirstWaveCenter + zonePositionRandomDeviation;

			// Each zone receives its position, this transform and this view, and it stores its
			// array index.
			BattleSquadronFightingZones[i] = new BattleSquadronFightingZone(zonePositionEffective, transform, this);
			BattleSquadronFightingZones[i].Index = i;
		}
	}

	/// <summary>
	/// Rebuilds proximity from scratch on every call. First, each squadron's close lists are reset
	/// and filled with every non-null ship inside its detection radius. Then each unordered pair of
	/// squadrons is tested once, using the first squadron's radius, and a hit links the two
	/// squadrons both ways.
	/// </summary>
	private void		ComputeBattleSquadronsDetection(List<BattleSquadron> battleSquadrons)
	{
		//First pass to get close entities.
		for (int i = 0; i < battleSquadrons.Count; i++)
		{
			BattleSquadron	battleSquadron = battleSquadrons[i];

			battleSquadron.ResetCloseSquadronsLists();
			battleSquadron.ResetCloseShipList();

			for (int j = 0; j < BattleFleets.Length; j++)
			{
				for (int k = 0; k < BattleFleets[j].BattleShips.Length; k++)
				{
					BattleShip	battleShip = BattleFleets[j].BattleShips[k];
					
					if (null == battleShip)
						continue;

					if (battleSquadron.ShipIsInDetectionRadius(battleShip))
					{
						battleSquadron.AddCloseShip(battleShip);
					}
				}
			}
		}

		//Second pass, we can link squadrons and ships together by proximity.
		for (int i = 0; i < battleSquadrons.Count - 1; i++)
		{
			BattleSquadron	battleSquadron = battleSquadrons[i];

			if (null == battleSquadron || battleSquadron.IsDestroyed)
				continue;

			// Starting j at i + 1 visits each pair once. The symmetric AddCloseSquadron calls
			// cover both directions.
			for (int j = i + 1; j < battleSquadrons.Count; j++)
			{
				BattleSquadron	otherBattleSquadron = battleSquadrons[j];

				if (null == otherBattleSquadron)
					continue;

				if (battleSquadron.SquadronIsInDetectionRadius(otherBattleSquadron))
				{
					battleSquadron.AddCloseSquadron(otherBattleSquadron);
					otherBattleSquadron.AddCloseSquadron(battleSquadron);
				}
			}
		}
	}
	
	//Raise retreat event
	private void RaiseRetreatEvent()
	{
		// Raised only from the phase update loop when it ends the battle early, whether because a
		// fleet has no usable ships or because the retreat delay has elapsed.
		if (null != RetreatEvent)
		{
			RetreatEvent(this);
		}
	}

	//Occurs when the battle phase ends.
	private void	BattleManager_PhaseEnd(object sender, BattlePhase battlePhase)
	{
		// Forwards the end of a phase to OnEndPhase, which raises EndPhase and then clears the
		// current phase.
		this.OnEndPhase(battlePhase);
	}

	public delegate void RetreatEventHandler(object sender);
	/// <summary>
	/// Listeners receive only this view as sender. The phase that was cut short is not passed
	/// along.
	/// </summary>
	public event RetreatEventHandler RetreatEvent;
}
