/*
 * Drives one star system's marker on the galaxy map. It turns cursor input into fleet move orders,
 * path previews, a switch to the system view and a tooltip. It keeps one orbit slot per empire
 * that has fleets there, plays a hover scale animation, and shows an invasion or blockade circle
 * and guard shields in response to galaxy, turn and fleet events. LoadGame must run before Load
 * and before any cursor handler, because only LoadGame fetches the session service those methods
 * use. UnloadGame undoes every subscription LoadGame makes.
 */
#region Using Directives
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

using UnityEngine;
#endregion

/// <summary>
/// The GetComponent, Destroy and StartCoroutine calls below show that this runs as a Unity
/// component on the star system's game object, through its base class.
/// </summary>
public class StarSystemCursorTarget : GalaxyViewCursorTarget {
	#region Constructor
	/// <summary>
	/// The click implementation is chosen once, here, so changing the expansion flag after
	/// construction does not change which handler CursorClick runs.
	/// </summary>
	public StarSystemCursorTarget() {
		if (DLC.ExpansionPack.Activated) {
			cursorClick_Impl = CursorClick_Xp1;
		} else {
			cursorClick_Impl = CursorClick_Vanilla;
		}
	}
	#endregion

	#region Client Data
	/// <summary>
	/// An opaque value that callers attach to this target; this class only clears it in UnloadGame.
	/// </summary>
	public object ClientData { get; set; }
	#endregion

	#region Private Fields
	private StarSystem starSystem;

	/// <summary>
	/// Holds only the local player's slot; slots for every other empire go in the list below.
	/// </summary>
	private OrbitCursorTarget ownerSlotCursorTarget;
	private List<OrbitCursorTarget> otherSlotCursorTargets = new List<OrbitCursorTarget>();
	/// <summary>
	/// Set by Load and kept so that RefreshEmpireSlot can instantiate slots later, as fleets
	/// arrive.
	/// </summary>
	private UnityEngine.Object otherSlotPrefab;
	private UnityEngine.Object ownerSlotPrefab;

	/// <summary>
	/// Seconds into the hover animation, moving between 0 and scaleAnimationTime; scalingDirection
	/// sets the sign of each step.
	/// </summary>
	private float scaleCounter = 0f;

	private Transform storedTransform;

	/// <summary>
	/// Container for the guard shield objects, created in LoadGame; a child count of zero is read
	/// as meaning no shields exist yet.
	/// </summary>
	private Transform shieldTransformParent;

	/// <summary>
	/// Render queue given to every material of every slot; Load replaces this initial value with
	/// its argument.
	/// </summary>
	private int indexSlot = 3070;

	private ISoundService soundService;
	private ISessionService sessionService;

	/// <summary>
	/// +1 grows the marker on hover, -1 shrinks it back.
	/// </summary>
	private float scalingDirection = 1f;
	/// <summary>
	/// These initial values are overwritten in Awake from the game registry.
	/// </summary>
	private float initialScale = 1f;
	private float maxScale = 2f;
	private float scaleAnimationTime = 0.5f;

	/// <summary>
	/// Z rotation for each other-empire slot, indexed by how many other slots already exist: the
	/// first gets 50 degrees and the second 100. There are eight entries.
	/// </summary>
	private float[] slotAngles = { 50.0f, 100.0f, 150.0f, 25.0f, 75.0f, 125.0f, 175.0f, 200.0f };
	#endregion

	#region Public Properties
	public GalaxyView GalaxyView { get; set; }
	/// <summary>
	/// The setter copies LocalizedName only for a non-null system, so setting null, as UnloadGame
	/// does, keeps the previous name.
	/// </summary>
	public StarSystem StarSystem {
		get { return starSystem; }
		internal set {
			starSystem = value;
			if (starSystem != null) {
				LocalizedName = starSystem.LocalizedName;
			}
		}
	}
	public StaticString LocalizedName { get; private set; }
	public UnityEngine.GameObject Circle { get; set; }
	public OrbitCursorTarget OwnerSlotCursorTarget {
		get { return ownerSlotCursorTarget; }
	}
	/// <summary>
	/// Builds a new read-only wrapper on each get, so callers cannot add or remove slots.
	/// </summary>
	public ReadOnlyCollection<OrbitCursorTarget> OtherSlotCursorTargets {
		get { return otherSlotCursorTargets.AsReadOnly(); }
	}
	public AnimationCurve RotationCircleDuringScaling { get; set; }
	#endregion

	#region CursorTarget Implementation
	/// <summary>
	/// Looks the Transform up once and reuses the cached reference afterwards.
	/// </summary>
	public Transform GetTransform() {
		if(storedTransform == null) {
			storedTransform = GetComponent<Transform>();
		}
		return storedTransform;
	}

	/// <summary>
	/// Pressing the right button in Default mode with fleets selected previews a path to here for
	/// the first selected fleet, but only if a local human player owns that fleet.
	/// </summary>
	public override void CursorDown(int mouseButtonIndex, GalaxyViewCursor.Commands command) {
		base.CursorDown(mouseButtonIndex, command);
		if (mouseButtonIndex == 1 && command == GalaxyViewCursor.Commands.Default
			&& 0 < Fleet.SelectedFleets.Length) {
			Fleet f = Fleet.SelectedFleets[0];
			Player player = f.Empire.Player;
			if (player.IsLocal && player.PlayerController is HumanPlayerController) {
				DisplayPath(f);
			}
		}
	}

	/// <summary>
	/// Releasing the right button in Default mode, or the left button in Move mode, orders every
	/// selected fleet to move here. Fleets that belong to other empires are skipped before the
	/// order is sent.
	/// </summary>
	public override void CursorUp(int mouseButtonIndex, GalaxyViewCursor.Commands command) {
		base.CursorUp(mouseButtonIndex, command);
		if ((mouseButtonIndex == 1 && command == GalaxyViewCursor.Commands.Default)
			|| (mouseButtonIndex == 0 && command == GalaxyViewCursor.Commands.Move)) {
			Fleet[] selectedList = Fleet.SelectedFleets;
			// client side checking
			Empire local = sessionService.LocalPlayer.Empire;
			for (int i = 0; i < selectedList.Length; i++) {
				if (local != selectedList[i].Empire) {
					continue;
				}
				GalaxyFleetManager.Instance.OrderMoveFleet(selectedList[i], starSystem);
			}
		}
	}

	/// <summary>
	/// Forwards to whichever implementation the constructor chose.
	/// </summary>
	public override void CursorClick(int mouseButtonIndex, GalaxyViewCursor.Commands command) {
		cursorClick_Impl(mouseButtonIndex, command);
	}
	#endregion

	#region Events
	private delegate void CursorClickHandler(int mouseButtonIndex, GalaxyViewCursor.Commands command);
	/// <summary>
	/// Holds the single click handler assigned in the constructor.
	/// </summary>
	private event CursorClickHandler cursorClick_Impl;
	#endregion

	/// <summary>
	/// A left click in Default mode opens the system view once any member of the local player's
	/// alliance has explored the system. If InvisibleForEnnemies rounds above zero and another
	/// empire owns the system, the view opens only at Peace or Alliance. For example, a value of
	/// 0.4 rounds to 0 and adds no check, while 0.6 rounds to 1 and needs the diplomatic status.
	/// </summary>
	private void CursorClick_Xp1(int mouseButtonIndex, GalaxyViewCursor.Commands command) {
		base.CursorClick(mouseButtonIndex, command);
		if (mouseButtonIndex == 0 && command == GalaxyViewCursor.Commands.Default) {
			IViewService viewService = _Services.GetService<IViewService>();
			// AnyOn against the alliance bits means exploration by any ally counts, not only by
			// the local empire.
			if (viewService != null && StarSystem.ExplorationBits.AnyOn(sessionService.LocalPlayer.Empire.AllianceBits.Bits)) {
					bool okForInvisibleSystem = true;
                    if (Mathf.RoundToInt(StarSystem.GetPropertyValue(SimulationObjectProperties.InvisibleForEnnemies)) > 0)
					{
						Player localPlayer = sessionService.LocalPlayer;
						if (localPlayer != null)
						{
							// Unowned systems and systems the local empire owns skip the diplomacy
							// check and stay enterable.
							if (StarSystem.Empire != null && localPlayer.Empire != StarSystem.Empire)
							{
								DiplomaticStatusDatatableElement diploStatus = StarSystem.Empire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(localPlayer.Empire);

								okForInvisibleSystem = (diploStatus.Name == DiplomaticStatusDatatableElement.Peace) ||
									(diploStatus.Name == DiplomaticStatusDatatableElement.Alliance);
							}
						}

					}
					if (okForInvisibleSystem) {
						// The skybox settings are sent only when the object has that component, so
						// the view receives either one setting or two.
						SkyboxSettings skyboxSettings = gameObject.GetComponent<SkyboxSettings>();
						object[] viewSettings = skyboxSettings != null ?
							new object[] { StarSystem, skyboxSettings } : new object[] { StarSystem };
						//ici on post l'envoie de l'envoie de la vue en envoyant aussi le contenu de starsystem
						viewService.PostViewChange("StarSystemView", viewSettings);
						//ici on envoit le bruit d'envoi de la vue
						soundService.Play2DSound("GUI/Main_GUI/GUI_EnterSystem_01");
					}
				}

		}
	}

	/// <summary>
	/// Runs the same steps as CursorClick_Xp1 and is used when the expansion flag is off.
	/// </summary>
	private void CursorClick_Vanilla(int mouseButtonIndex, GalaxyViewCursor.Commands command) {
		base.CursorClick(mouseButtonIndex, command);
		if (mouseButtonIndex == 0 && command == GalaxyViewCursor.Commands.Default) {
			IViewService viewService = _Services.GetService<IViewService>();
			if (viewService != null && StarSystem.ExplorationBits.AnyOn(sessionService.LocalPlayer.Empire.AllianceBits.Bits)) {
					bool okForInvisibleSystem = true;
                    if (Mathf.RoundToInt(StarSystem.GetPropertyValue(SimulationObjectProperties.InvisibleForEnnemies)) > 0)
					{
						Player localPlayer = sessionService.LocalPlayer;
						if (localPlayer != null)
						{
							if (StarSystem.Empire != null && localPlayer.Empire != StarSystem.Empire)
							{
								DiplomaticStatusDatatableElement diploStatus = StarSystem.Empire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(localPlayer.Empire);

								okForInvisibleSystem = (diploStatus.Name == DiplomaticStatusDatatableElement.Peace) ||
									(diploStatus.Name == DiplomaticStatusDatatableElement.Alliance);
							}
						}

					}
					if (okForInvisibleSystem) {
						SkyboxSettings skyboxSettings = gameObject.GetComponent<SkyboxSettings>();
						object[] viewSettings = skyboxSettings != null ?
							new object[] { StarSystem, skyboxSettings } : new object[] { StarSystem };
						//ici on post l'envoie de l'envoie de la vue en envoyant aussi le contenu de starsystem
						viewService.PostViewChange("StarSystemView", viewSettings);
						//ici on envoit le bruit d'envoi de la vue
						soundService.Play2DSound("GUI/Main_GUI/GUI_EnterSystem_01");
					}
				}

		}
	}

	/// <summary>
	/// Hovering while the right button is held, or in Move mode, refreshes the path preview. The
	/// tooltip is forced on every entry.
	/// </summary>
	public override void CursorEnter(GalaxyViewCursor.Commands command) {
		base.CursorEnter(command);

		if (Input.GetMouseButton(1) || command == GalaxyViewCursor.Commands.Move) {
			if (0 < Fleet.SelectedFleets.Length) {
				Fleet f = Fleet.SelectedFleets[0];
				Player player = f.Empire.Player;
				if (player.IsLocal && player.PlayerController is HumanPlayerController) {
					DisplayPath(f);
				}
			}
		}
		// Tooltip
		AGEmanager.Instance.ForceTooltip("StarSystem:Dummy", starSystem, false, 0f);
	}

	/// <summary>
	/// Paths are cleared only when fleets are selected, but the tooltip is reset on every exit.
	/// </summary>
	public override void CursorExit(GalaxyViewCursor.Commands command) {
		base.CursorExit(command);

		if (Input.GetMouseButton(1) || command == GalaxyViewCursor.Commands.Move) {
			// clear paths
			if(Fleet.SelectedFleets.Length > 0)
				HidePath();
		}
		// Tooltip
		AGEmanager.Instance.ResetTooltip();
	}

	/// <summary>
	/// Stores the prefabs and render queue, then builds a slot for each player that has an empire.
	/// This relies on sessionService, which is set in LoadGame.
	/// </summary>
	public void Load(UnityEngine.Object ownerSlotPrefab, UnityEngine.Object otherSlotPrefab, int indexSlot) {

		soundService = _Services.GetService<ISoundService>();

		this.ownerSlotPrefab = ownerSlotPrefab;
		this.otherSlotPrefab = otherSlotPrefab;
		this.indexSlot = indexSlot;

		for (int i = 0; i < sessionService.Players.Count; ++i) {
			Empire empire = sessionService.Players[i].Empire;
			if (empire != null) {
				RefreshEmpireSlot(empire);
			}
		}
	}

	/// <summary>
	/// Makes this empire's slot match its presence here. For the local player, fleets or hangar
	/// ships create or keep the owner slot, and having neither destroys it. For other empires,
	/// fleets create a slot and no fleets destroy it.
	/// </summary>
	public void RefreshEmpireSlot(Empire empire, bool fleetLeavingItsParking = false) {
		if (empire == null) { return; }

		// recherche d'une flotte du joueur du slot au vu de la starsystem du slot
		Fleet[] fleets = empire.DepartmentOfDefense.GetFleetByStarSystem(starSystem);
		// Ill possible d'avoir une liste nulle quand le player est en train de charger la partie et que sa
		// derniere flotte part d'une star systeme (mais que la flotte n'est plus dans sa liste)... (voir
		// DepartmentOfDefense.FleetLeavingParking).

		int fleetCount = 0;
		if (fleets != null) {
			fleetCount = fleets.Length;
			// The leaving fleet is still listed here. For example, a list with one fleet and the
			// flag set gives a count of 0, so the empire is treated as having no fleet.
			if (fleetCount > 0 && fleetLeavingItsParking) {
				// decrement from one because the fleet leaving its orbit has already been added in
				// in the list of fleets for the origin star system (which is the starSystem of the slot).
				--fleetCount;
				Diagnostics.Assert(fleetCount >= 0);
			}
		}

		// recherche d'une flotte d'un random player du slot au vu de la starsystem du slot
		bool fleetFound = fleetCount > 0;

		Player player = sessionService.LocalPlayer;

		if (empire.Player == player) {
			if (fleetFound == false) {
				// Hangar ships alone keep the owner slot alive; null entries in the array are not
				// counted.
				Ship[] ships = empire.DepartmentOfDefense.GetHangarByStarSystem(starSystem);
				int shipCount = 0;
				if(ships != null) {
					for (int i=0; i<ships.Length; i++) {
						if(ships[i] != null) {
							shipCount ++;
						}
					}
				}
				
				fleetFound = shipCount > 0;
				
				if (fleetFound == false && ownerSlotCursorTarget != null) {

					ownerSlotCursorTarget.Selected = false;
					ownerSlotCursorTarget.Highlighted = false;
					Destroy(ownerSlotCursorTarget.gameObject);
					ownerSlotCursorTarget = null;

					// The guard shields are also removed, but only when the local empire is this
					// system's invader.
					if (StarSystem.Invader != null && StarSystem.Invader == player.Empire) {
						ClearShieldsGuard();
					}

					return;
				}
			}

			// The new slot gets its render queue and the galaxy view's layer before InitializeSlot
			// parents it under this object.
			if (fleetFound && ownerSlotCursorTarget == null) {
				// s'il n'y a pas d'orbiting slot - on en instancie un et on l'initialize
				GameObject slot = Instantiate(ownerSlotPrefab) as GameObject;

				// change render queue
				SetSlotRenderQueue(slot);

				// le layer
				slot.SetLayerRecursively(LayerMask.NameToLayer(this.GalaxyView.LayerMaskName));

				ownerSlotCursorTarget = slot.GetComponent<OrbitCursorTarget>();
				ownerSlotCursorTarget.StarSystem = StarSystem;

				InitializeSlot(ownerSlotCursorTarget, empire);
				return;

			}

			// Reached when only hangar ships justified the slot: the slot stays, but its ship
			// dummy is cleaned.
			if (fleetFound && fleetCount == 0 && null != ownerSlotCursorTarget && null != ownerSlotCursorTarget.ShipDummy) {
				ownerSlotCursorTarget.CleanShipDummy();
				return;
			}

		} else {
			bool removed = false;

			// Removes only the first slot that matches; creation below refuses duplicates, so
			// there is at most one per empire.
			if (!fleetFound) {
				// s'il y a un slot - on le detruit
				for (int i = 0; i < otherSlotCursorTargets.Count; ++i) {
					if (otherSlotCursorTargets[i].Owner == empire) {
						otherSlotCursorTargets[i].Selected = false;
						otherSlotCursorTargets[i].Highlighted = false;
						Destroy(otherSlotCursorTargets[i].gameObject);
						otherSlotCursorTargets.RemoveAt(i);
						removed = true;
						break;
					}
				}

				return;
			} else {
				// Il y a une flotte de alle joueur

				// s'il y a dï¿½jï¿½ slot - on fait rien
				for (int i = 0; i < otherSlotCursorTargets.Count; ++i) {
					if (otherSlotCursorTargets[i].Owner == empire) {
						return;
					}
				}

				// s'il n'y a pas de slot - on creer un slot
				if (!removed) {
					CreateOtherSlot(empire);
				}
			}
		}

	}

	/// <summary>
	/// Checks the owner slot first, then the other slots; returns null when the empire has none.
	/// </summary>
	public OrbitCursorTarget GetEmpireSlot(Empire empire) {
		if (OwnerSlotCursorTarget != null && OwnerSlotCursorTarget.Owner == empire) {
			return OwnerSlotCursorTarget;
		}

		for (int i = 0; i < otherSlotCursorTargets.Count; ++i) {
			if (otherSlotCursorTargets[i].Owner == empire) {
				return otherSlotCursorTargets[i];
			}
		}

		return null;
	}

	/// <summary>
	/// Clamps the counter and starts the grow animation. Nothing happens when Circle is null, which
	/// also protects the Circle rotation inside the coroutine.
	/// </summary>
	public void CursorEnter() {
		if (Circle != null) {
			ResetCounter();

			scalingDirection = 1f;

			StartCoroutine("FSM_ScaleAnimation");
		}
	}

	public void CursorExit() {
		if (Circle != null) {
			ResetCounter();

			scalingDirection = -1f;

			StartCoroutine("FSM_ScaleAnimation");
		}
	}

	#region Loaded Game Management
	/// <summary>
	/// Subscribes to blockade, invasion and guard events, to every empire's fleet collection
	/// changes and to turn starts. It then creates the shield container and replays the current
	/// state: an invasion, if any, takes precedence over a blockade. Finally it starts guard
	/// shields when any local fleet here is guarding.
	/// </summary>
	public void LoadGame() {
		bool Simulation = true;
		Diagnostics.Assert(null != GalaxyView);
		Diagnostics.Assert(null != GalaxyView.Galaxy);

		GalaxyView.Galaxy.BlocusStarted += BlocusStarted;
		GalaxyView.Galaxy.BlocusEnded += BlocusEnded;
		GalaxyView.Galaxy.InvasionStarted += InvasionStarted;
		GalaxyView.Galaxy.InvasionEnded += InvasionEnded;
		GalaxyView.Galaxy.InvasionAborted += InvasionAborted;

		GalaxyView.Galaxy.GuardRefreshed += GuardRefreshed;

		sessionService = _Services.GetService<ISessionService>();
		Diagnostics.Assert(null != sessionService);

		foreach (Empire empire in GalaxyView.Galaxy.Empires) {
			empire.DepartmentOfDefense.FleetsByStarSystemCollectionChanged += DepartmentOfDefense_FleetsByStarSystemCollectionChanged;
		}

		IGameService gameService = _Services.GetService<IGameService>();
		Diagnostics.Assert(null != gameService);
		// The game service must already report ready when this runs.
		Diagnostics.Assert(Simulation == gameService.Ready);
		gameService.TurnBegun += GameService_TurnBegun;

		// The container sits at this object's origin with unit scale, so the shields follow the
		// marker's transform.
		GameObject go = new GameObject("[Locks]");
		go.transform.parent = gameObject.transform;
		go.transform.localPosition = Vector3.zero;
		go.transform.localScale = Vector3.one;
		shieldTransformParent = go.transform;

		// Unowned systems show neither an invasion circle nor a blockade circle.
		if(starSystem.Empire != null) {
			if (starSystem.Invader != null) {
				InvasionStarted(starSystem.Empire, starSystem.Invader, starSystem);
			}
			else if(starSystem.IsUnderBlocus && starSystem.Grind != null) {
				BlocusStarted(StarSystem, starSystem.Grind);
			}
		}

		Fleet[] fleets = sessionService.LocalPlayer.Empire.DepartmentOfDefense.GetFleetByStarSystem(starSystem);
		if(fleets != null && fleets.Length > 0) {
			bool guarding = false;
			// A single guarding fleet among the local fleets is enough to start the shields.
			foreach(Fleet fleet in fleets) {
				guarding |= fleet.IsGuarding;
			}

			if(guarding) {
				StartGuard();
			}
		}
	}

	/// <summary>
	/// Reverses every subscription made in LoadGame, destroys the circle, shields, slots and
	/// Circle, and drops references so that this target no longer reacts to events.
	/// </summary>
	public void UnloadGame() {
		Diagnostics.Assert(null != GalaxyView);
		Diagnostics.Assert(null != GalaxyView.Galaxy);

		GalaxyView.Galaxy.BlocusStarted -= BlocusStarted;
		GalaxyView.Galaxy.BlocusEnded -= BlocusEnded;
		GalaxyView.Galaxy.InvasionStarted -= InvasionStarted;
		GalaxyView.Galaxy.InvasionEnded -= InvasionEnded;
		GalaxyView.Galaxy.InvasionAborted -= InvasionAborted;

		GalaxyView.Galaxy.GuardRefreshed -= GuardRefreshed;

		foreach (Empire empire in GalaxyView.Galaxy.Empires) {
			empire.DepartmentOfDefense.FleetsByStarSystemCollectionChanged -= DepartmentOfDefense_FleetsByStarSystemCollectionChanged;
		}

		ClearCircleInvasion();
		ClearShieldsGuard();

		currentGuard = null;

		if (shieldTransformParent != null && shieldTransformParent.gameObject != null) {
			Destroy(shieldTransformParent.gameObject);
		}

		Destroy(ownerSlotCursorTarget);
		ownerSlotCursorTarget = null;

		for (int i = 0; i < otherSlotCursorTargets.Count; ++i) {
			Destroy(otherSlotCursorTargets[i]);
		}
		otherSlotCursorTargets = null;

		Destroy(Circle);
		Circle = null;

		ClientData = null;

		GalaxyView = null;

		StarSystem = null;
	}

	/// <summary>
	/// Creates shields only when the container is empty: one for each two-system warp or wormhole
	/// touching this system. It then tints every shield with realGuard's color, or with the local
	/// empire's color when realGuard is null.
	/// </summary>
	public void StartGuard(Empire realGuard = null) {
		Empire localEmpire = sessionService.LocalPlayer.Empire;
		if (shieldTransformParent != null && shieldTransformParent.childCount == 0) {
			UnityEngine.Object resource = Resources.Load(shieldGuardPath);
			if (resource) {
				List<Link> links = new List<Link>();

				// Warps and wormholes are gathered into one list; the Contains check keeps a link
				// from being added twice.
				foreach(Link link in GalaxyView.Galaxy.Warps) {
					for(int j = 0; j < link.StarSystems.Length; ++j) {
						if (link.StarSystems[j] == StarSystem && !links.Contains(link)) {
							links.Add(link);
						}
					}
				}

				foreach (Link link in GalaxyView.Galaxy.Wormholes) {
					for (int j = 0; j < link.StarSystems.Length; ++j) {
						if (link.StarSystems[j] == StarSystem && !links.Contains(link)) {
							links.Add(link);
						}
					}
				}

				for (int i = 0; i < links.Count; ++i) {
					// Links that do not join exactly two systems are skipped, yet i still numbers
					// the shields, so the names can skip numbers.
					if(links[i].StarSystems.Length == 2) {
						GameObject shieldGo = Instantiate(resource) as GameObject;
						shieldGo.name = "lock" + i;
						shieldGo.transform.parent = shieldTransformParent;

						// Places the shield distanceStarSystemToLock units from the system, toward
						// the neighbour. For example, a system at (0,0,0) with a neighbour at
						// (10,0,0) gives dir (1,0,0) and a shield at (2,0,0).
						Vector3 otherStarSystemPos = StarSystem == links[i].StarSystems[0] ? links[i].StarSystems[1].Position : links[i].StarSystems[0].Position;
						Vector3 dir = Vector3.Normalize(otherStarSystemPos - StarSystem.Position);
						shieldGo.transform.position = StarSystem.Position + (dir * distanceStarSystemToLock);
						shieldGo.transform.localScale = Vector3.one;

						shieldGo.transform.localRotation = Quaternion.Euler(new Vector3(310f, 0f, 0f));

						shieldGo.renderer.material.renderQueue = shieldGuardRenderIndex;

						shieldGo.SetLayerRecursively(LayerMask.NameToLayer(GalaxyView.LayerMaskName));
					}
				}
			}
		}

		if(shieldTransformParent != null) {
			Color guardColor = realGuard != null ? realGuard.Color : localEmpire.Color;
			for (int i = 0; i < shieldTransformParent.childCount; ++i) {
				shieldTransformParent.GetChild(i).gameObject.renderer.material.SetColor("InvaderColor", guardColor);
			}
		}
	}

	/// <summary>
	/// With a known guard, the shields are recolored to that guard; without one, they are removed.
	/// </summary>
	public void StopGuard() {
		if (currentGuard != null) {
			if (shieldTransformParent != null) {
				for (int i = 0; i < shieldTransformParent.childCount; ++i) {
					shieldTransformParent.GetChild(i).gameObject.renderer.material.SetColor("InvaderColor", currentGuard.Color);
				}
			}
		}
		else {
			ClearShieldsGuard();
		}
	}
	#endregion

	/// <summary>
	/// Loads the scale settings before any hover animation can run.
	/// </summary>
	protected override void Awake() {
		InitializeScaleValues();
	}

	/// <summary>
	/// Each frame this advances the counter by the rendering timer's delta times the direction,
	/// then lerps the marker's scale. It stops once the counter leaves [0, scaleAnimationTime). The
	/// shields are counter-scaled and pinned to the world positions captured at the start, so they
	/// keep their size and place. Example: initial 1, max 1.6 and time 0.2 with the counter at 0.1
	/// give a scale of 1.3 and a shield scale of about 0.769.
	/// </summary>
	private IEnumerator FSM_ScaleAnimation() {

		List<Vector3> oldPositions = new List<Vector3>();
		if (shieldTransformParent != null && shieldTransformParent.childCount > 0) {
			for (int i = 0; i < shieldTransformParent.childCount; ++i) {
				oldPositions.Add(shieldTransformParent.GetChild(i).transform.position);
			}
		}

		while (true) {
			ITimeService timeService = _Services.GetService<ITimeService>();
			// Timer 0 of the time service is the timer used to drive this animation.
			Timer renderingTimer = timeService.Timers[0];
			scaleCounter += renderingTimer.Delta * scalingDirection;
			if (scaleCounter < 0f || scaleCounter >= scaleAnimationTime) {
				StopCoroutine("FSM_ScaleAnimation");
				break;
			};

			float newScale = Mathf.Lerp(initialScale, maxScale, scaleCounter / scaleAnimationTime);
			gameObject.transform.localScale = new Vector3(newScale, newScale, newScale);

			if (shieldTransformParent != null && shieldTransformParent.childCount > 0) {

				float invScale = 1f / newScale;

				for (int i = 0; i < shieldTransformParent.childCount; i++) {
					shieldTransformParent.GetChild(i).transform.localScale = new Vector3(invScale, invScale, invScale);

					if (i < oldPositions.Count) {
						shieldTransformParent.GetChild(i).transform.position = oldPositions[i];
					}
				}

			}

			if (RotationCircleDuringScaling != null) {
				Circle.transform.eulerAngles = new Vector3(0f, RotationCircleDuringScaling.Evaluate(scaleCounter / scaleAnimationTime), 0f);
			}

			yield return null;
		}

		oldPositions.Clear();
	}

	/// <summary>
	/// The coroutine stops just past an end, for example at 0.21 when the time is 0.2. Clamping
	/// back to 0.2 makes a reversed animation start exactly from the edge.
	/// </summary>
	private void ResetCounter() {
		if (scaleCounter < 0f) {
			scaleCounter = 0f;
		} else if (scaleCounter >= scaleAnimationTime) {
			scaleCounter = scaleAnimationTime;
		}
	}

	/// <summary>
	/// When a registry key is absent, the defaults used are 1, 1.6 and 0.2 seconds, not the field
	/// initializers.
	/// </summary>
	private void InitializeScaleValues() {
		IGameService gameService = _Services.GetService<IGameService>();
		Diagnostics.Assert(null != gameService);

		initialScale = gameService.GameInfo.Registry.GetValue<float>("/Game/Galaxy/StarSystemScaling/InitialScale", 1f);
		maxScale = gameService.GameInfo.Registry.GetValue<float>("/Game/Galaxy/StarSystemScaling/MaxScale", 1.6f);
		scaleAnimationTime = gameService.GameInfo.Registry.GetValue<float>("/Game/Galaxy/StarSystemScaling/ScaleAnimationTime", 0.200f);
	}

	/// <summary>
	/// The angle is read before the slot is added, so the count of existing other slots selects the
	/// entry in slotAngles.
	/// </summary>
	private void CreateOtherSlot(Empire empire) {
		// instanciate the slot
		GameObject slot = Instantiate(otherSlotPrefab) as GameObject;
		SetSlotRenderQueue(slot);

		// le layer
		slot.SetLayerRecursively(LayerMask.NameToLayer(this.GalaxyView.LayerMaskName));

		OrbitCursorTarget slotCursorTarget = slot.GetComponent<OrbitCursorTarget>();

		InitializeSlot(slotCursorTarget, empire);

		// l'angle du slot
		float angle = slotAngles[otherSlotCursorTargets.Count];
		slotCursorTarget.transform.eulerAngles += new Vector3(0f, 0f, angle);

		otherSlotCursorTargets.Add(slotCursorTarget);
	}

	/// <summary>
	/// Parents the slot under this marker at its origin with unit scale, and makes its active state
	/// match this object.
	/// </summary>
	private void InitializeSlot(OrbitCursorTarget slot, Empire empire) {
		soundService = _Services.GetService<ISoundService>();
		Diagnostics.Assert(null != soundService);

		slot.StarSystem = StarSystem;
		slot.ChangeOwner(empire);

		slot.transform.parent = this.transform;
		slot.transform.localPosition = Vector3.zero;
		slot.transform.localScale = Vector3.one;

		slot.gameObject.SetActive(this.gameObject.activeSelf);
	}

	/// <summary>
	/// Holding Ctrl selects Dijkstra, otherwise A_Star; holding Shift requests a repeating path.
	/// Old paths are cleared first, and a path is drawn only when it has a current movement.
	/// </summary>
	private void DisplayPath(Fleet fleet) {
		if (null != PathLayer.Instance) {
			HidePath();

			// Creating path
			PathMethod pathType = (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) ? PathMethod.Dijkstra : PathMethod.A_Star);
			bool repeat = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

			FleetScheduler.MovementDestination mvtDest = new FleetScheduler.MovementDestination(starSystem, pathType);

			GalaxyPath path = GalaxyFleetManager.Instance.GetFleetPath(fleet, mvtDest, repeat);
			if (null != path && null != path.CurrentMovement) {
				PathLayer.Instance.CreatePath(new GalaxyPath[] { path });
			}
		}
	}

	private void HidePath() {
		if (null != PathLayer.Instance) {
			PathLayer.Instance.ClearPaths();
		}
	}

	/// <summary>
	/// Applies indexSlot to every material of every renderer in the slot, including renderers on
	/// child objects.
	/// </summary>
	private void SetSlotRenderQueue(GameObject slot) {

		Renderer[] renderers = slot.GetComponentsInChildren<Renderer>();
		if(renderers != null) {
			for(int i=0; i<renderers.Length; i++) {
				if(renderers[i].materials != null) {
					for(int j=0; j<renderers[i].materials.Length; j++) {
						renderers[i].materials[j].renderQueue = indexSlot;
					}
				}
			}
		}
	}

	/// <summary>
	/// Reacts only for this system, only when it is not in the middle of an invasion, and only when
	/// the local empire has explored it. The circle shows the owner's and the grinder's colors with
	/// the blockade map fully opaque.
	/// </summary>
	private void BlocusStarted(StarSystem starSystem, Empire grind) {
		Empire localEmpire = sessionService.LocalPlayer.Empire;
		if (this.StarSystem == starSystem && starSystem.CurrentInvasionState != StarSystem.InvasionState.During && starSystem.ExplorationBits.AllOn(localEmpire.Bit)) {
			if (circleInvasion == null) {
				CreateCircleInvasion(grind);
			}

			if (circleInvasion != null) {
				RefreshCircleInvasionShaderProperties(false, StarSystem.Empire.Color, grind.Color);
			}
		}
	}

	private void BlocusEnded(StarSystem starSystem, Empire grind) {
		if (this.StarSystem == starSystem) {
			ClearCircleInvasion();
		}
	}

	/// <summary>
	/// A null guard clears the shields. Otherwise the guard's shields are shown when its guard bit
	/// is set here and the local empire has a fleet at this system.
	/// </summary>
	private void GuardRefreshed(StarSystem starSystem, Empire grind) {
		if(StarSystem == starSystem) {
			if(grind == null) {
				ClearShieldsGuard();
				currentGuard = null;
			}
			else if(grind != null && starSystem.GuardBits.AnyOn(grind.Bit)) {
				Empire localEmpire = sessionService.LocalPlayer.Empire;
				List<Fleet> fleetsAtSystem = null;
				if (localEmpire.DepartmentOfDefense.FleetsByStarSystemIndex.TryGetValue(starSystem.Index, out fleetsAtSystem)) {
					for (int i = 0; i < fleetsAtSystem.Count; ++i) {
						if (fleetsAtSystem[i].Empire == localEmpire) {
							currentGuard = grind;
							StartGuard(grind);
							break;
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// The circle is created if needed; passing true sets the blockade map's opacity to 0 while the
	/// invasion runs.
	/// </summary>
	private void InvasionStarted(Empire currentOwner, Empire invader, StarSystem starSystem) {
		if (StarSystem == starSystem) {
			if (circleInvasion == null) {
				CreateCircleInvasion(invader);
			}

			RefreshCircleInvasionShaderProperties(true, currentOwner.Color, invader.Color);
		}
	}

	/// <summary>
	/// Both empires' slots are refreshed because the end of an invasion can change which fleets
	/// remain here.
	/// </summary>
	private void InvasionEnded(Empire currentOwner, Empire invader, StarSystem starSystem) {
		if (StarSystem == starSystem) {
			ClearCircleInvasion();

			RefreshEmpireSlot(currentOwner);
			RefreshEmpireSlot(invader);
		}
	}

	/// <summary>
	/// If a blockade continues, the blockade map is made opaque again; otherwise the circle is
	/// removed.
	/// </summary>
	private void InvasionAborted(Empire currentOwner, StarSystem system) {
		if (system == StarSystem && circleInvasion != null && circleInvasion.renderer != null) {
			if (system.IsUnderBlocus) {
				circleInvasion.renderer.material.SetFloat("OpacityMapBlocus", 1f);
			}
			else {
				ClearCircleInvasion();
			}
		}
	}

	/// <summary>
	/// At each turn start during an invasion, the shader receives the current control value and the
	/// loss expected next turn.
	/// </summary>
	private void GameService_TurnBegun(IGameService gameService) {
		if (circleInvasion != null && StarSystem.CurrentInvasionState == StarSystem.InvasionState.During) {
			if (circleInvasion.renderer != null) {
				circleInvasion.renderer.material.SetFloat("SystemControlValue", StarSystem.SystemControl);
			}

			UpdateInvasionProgressionProperties();
		}
	}

	/// <summary>
	/// Loads the circle prefab as a child at this object's origin with unit scale and adds a
	/// fog-of-war manager to it; nothing is created if the resource is missing.
	/// </summary>
	private void CreateCircleInvasion(Empire invader) {
		UnityEngine.Object resource = Resources.Load(circleInvasionPath);
		if (resource != null) {
			circleInvasion = Instantiate(resource) as GameObject;
			circleInvasion.transform.parent = gameObject.transform;
			circleInvasion.transform.localPosition = Vector3.zero;
			circleInvasion.transform.localScale = Vector3.one;

			circleInvasion.SetLayerRecursively(LayerMask.NameToLayer(GalaxyView.LayerMaskName));

			circleInvasion.AddComponent<FogOfWarObjectManager>();
		}
	}

	private void ClearCircleInvasion() {
		if (circleInvasion != null) {
			Destroy(circleInvasion);
			circleInvasion = null;
		}
	}

	private void ClearShieldsGuard() {
		if (shieldTransformParent != null) {
			for (int i = 0; i < shieldTransformParent.childCount; ++i) {
				Destroy(shieldTransformParent.GetChild(i).gameObject);
			}
		}
	}

	/// <summary>
	/// NextTurnControlValue is passed as a fraction of the maximum. For example, a loss of 20 with
	/// ControlMax 100 gives 0.2.
	/// </summary>
	private void RefreshCircleInvasionShaderProperties(bool fadeBlocusMap, Color ownerCorlor, Color grindColor) {
		float opacityMapBlocus = fadeBlocusMap == true ? 0f : 1f;
		if (circleInvasion != null && circleInvasion.renderer != null) {
			circleInvasion.renderer.material.SetFloat("OpacityMapBlocus", opacityMapBlocus);
			circleInvasion.renderer.material.SetFloat("SystemControlValue", StarSystem.SystemControl);
			circleInvasion.renderer.material.SetFloat("NextTurnControlValue", StarSystem.GetControlLossForNextTurn() / StarSystem.ControlMax);
			circleInvasion.renderer.material.SetColor("InvaderColor", grindColor);
			circleInvasion.renderer.material.SetColor("OwnerColor", ownerCorlor);
		}
	}

	private void UpdateInvasionProgressionProperties() {
		if (circleInvasion != null && circleInvasion.renderer != null) {
			circleInvasion.renderer.material.SetFloat("NextTurnControlValue", StarSystem.GetControlLossForNextTurn() / StarSystem.ControlMax);
		}
	}

	#region Static Fields and Constants
	/// <summary>
	/// World distance from the system's centre to each guard shield.
	/// </summary>
	private static float distanceStarSystemToLock = 2;

	private static string circleInvasionPath = "Prefabs/Views/GalaxyView/GL_Circle_Invasion";
	private static string shieldGuardPath = "Prefabs/Views/GalaxyView/GL_Shield_Guard";

	private static int shieldGuardRenderIndex = 3100;

	/// <summary>
	/// Null whenever no invasion or blockade circle is shown.
	/// </summary>
	private GameObject circleInvasion;

	/// <summary>
	/// The empire whose guard color the shields currently show; null when no guard has been
	/// recorded.
	/// </summary>
	private Empire currentGuard;
	#endregion

	/// <summary>
	/// When a local fleet arrives and a foreign fleet already orbiting here is guarding, that
	/// empire's shields are shown, but only if no guard is recorded yet. When the last fleet of the
	/// local empire, or of the recorded guard, leaves, the shields are cleared. Any fleet change by
	/// the invader refreshes the invasion progress.
	/// </summary>
	private void DepartmentOfDefense_FleetsByStarSystemCollectionChanged(object sender, CollectionChangeEventArgs e) {
		if (e.Action == CollectionChangeAction.Add) {
			if (e.Element is KeyValuePair<StarSystem, Fleet>) {
				KeyValuePair<StarSystem, Fleet> newFleet = (KeyValuePair<StarSystem, Fleet>)e.Element;
				if (newFleet.Key == starSystem) {
					if (newFleet.Value.Empire == sessionService.LocalPlayer.Empire && starSystem.OrbitingFleets != null && starSystem.OrbitingFleets.Count > 0) {
						Empire existingGuard = null;
						for (int i = 0; i < starSystem.OrbitingFleets.Count; ++i) {
							if (starSystem.OrbitingFleets[i].Empire != sessionService.LocalPlayer.Empire && starSystem.OrbitingFleets[i].IsGuarding) {
								existingGuard = starSystem.OrbitingFleets[i].Empire;
								break;
							}
						}

						if (existingGuard != null && currentGuard == null) {
							currentGuard = existingGuard;
							StartGuard(existingGuard);
						}

					}

					if (StarSystem.Invader == newFleet.Value.Empire) {
						UpdateInvasionProgressionProperties();
					}
				}
			}
		} else if (e.Action == CollectionChangeAction.Remove) {
			if (e.Element is KeyValuePair<StarSystem, Fleet>) {
				KeyValuePair<StarSystem, Fleet> removedFleet = (KeyValuePair<StarSystem, Fleet>)e.Element;
				if (removedFleet.Key == this.StarSystem) {
					if (removedFleet.Value.Empire == sessionService.LocalPlayer.Empire) {
						Fleet[] fleets = sessionService.LocalPlayer.Empire.DepartmentOfDefense.GetFleetByStarSystem(starSystem);
						// Only an empty array clears the shields; a null array leaves them as they
						// are.
						if (fleets != null && fleets.Length == 0) {
							ClearShieldsGuard();
							currentGuard = null;
						}
					} else if (currentGuard == removedFleet.Value.Empire) {
						Fleet[] fleets = currentGuard.DepartmentOfDefense.GetFleetByStarSystem(starSystem);
						if (fleets != null && fleets.Length == 0) {
							ClearShieldsGuard();
							currentGuard = null;
						}
					}

					if (StarSystem.Invader == removedFleet.Value.Empire) {
						UpdateInvasionProgressionProperties();
					}
				}
			}
		}
	}
}
