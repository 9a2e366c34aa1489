/*
 * A galaxy-view cursor target for a fleet parked in orbit around a star system, drawn through an
 * optional copied ship mesh. Start caches the fog-of-war manager and the local player's empire,
 * then gathers the child renderers. AddShipDummy and CleanShipDummy build or destroy the copied
 * mesh, and both re-gather the renderers. The owner decides the "_ColorFleet" tint and whether fog
 * of war applies. Highlight and selection changes push a "_SlotSelected" value into every cached
 * material.
 */
using System.Collections;
using UnityEngine;

public class OrbitCursorTarget : GalaxyViewCursorTarget
{
	#region Properties
	public Empire Owner { get; private set; }

	public StarSystem StarSystem { get; set; }

	public GameObject ShipDummy { get; private set; }
	#endregion

	#region Methods
	/// <summary>
	/// Does nothing until both Owner and localEmpire are set. localEmpire is only assigned in
	/// Start, so a call from OnEnable that runs earlier has no effect.
	/// </summary>
	public void ActiveFogOfWar()
	{
		if (Owner != null && localEmpire != null)
		{
			if (Owner == localEmpire)
			{
				// For the local player's own orbit, visibility is forced to 1 and then the manager
				// is switched off.
				fogOfWarObjectManager.SetVisibility(1f);
				fogOfWarObjectManager.enabled = false;
			}
			else
			{
				fogOfWarObjectManager.enabled = true;
			}
		}
	}

	/// <summary>
	/// Owner.Color is read for every material, so the owner must not be null while renderers holds
	/// any material.
	/// </summary>
	public void ChangeOwner(Empire owner)
	{
		Owner = owner;

		ActiveFogOfWar();

		if (renderers != null)
		{
			for (int iMesh = 0; iMesh < renderers.Length; ++iMesh)
				for (int iMat = 0; iMat < renderers[iMesh].materials.Length; ++iMat)
					renderers[iMesh].materials[iMat].SetColor("_ColorFleet", Owner.Color);
		}
	}
	#region implements GalaxyViewCursorTarget
	public override void CursorEnter(GalaxyViewCursor.Commands command)
	{
		base.CursorEnter(command);
		// The tooltip is forced only when selection validates, but the hover effect below is
		// toggled in every case.
		if (ValidateSelection())
			AGEmanager.Instance.ForceTooltip("FleetOrbit:dummy", this);
		// Effet mouseOver :
		FleetHilighted hilighted = GetComponentInChildren<FleetHilighted>();
		// A FleetHilighted exists only on a dummy built for the local player's own fleet (see
		// AddShipDummy).
		if (hilighted != null)
			hilighted.SetEnableEffect(true);
	}

	public override void CursorExit(GalaxyViewCursor.Commands command)
	{
		base.CursorExit(command);
		AGEmanager.Instance.ResetTooltip();
		// Effet mouseOver :
		FleetHilighted hilighted = GetComponentInChildren<FleetHilighted>();
		if (hilighted != null)
			hilighted.SetEnableEffect(false);
	}

	public override bool ValidateSelection()
	{
		return base.ValidateSelection();
	}

	/// <summary>
	/// Returns true in three cases: the local empire owns the orbit, the fog manager reports it
	/// visible, or any of the owner's fleets in StarSystem passes CanDetectFleet(localEmpire). The
	/// results are OR-ed with no early exit, and an empty fleet array gives false.
	/// </summary>
	public override bool ValidateHighlight()
	{
		if (localEmpire == Owner)
			return true;
		if (fogOfWarObjectManager.IsVisible)
			return true;
		bool canDetectFleet = false;
		Fleet[] fleets = Owner.DepartmentOfDefense.GetFleetByStarSystem(StarSystem);
		for (int i = 0; i < fleets.Length; i++)
		{
			canDetectFleet |= fleets[i].CanDetectFleet(localEmpire);
		}
		return canDetectFleet;
	}
	#endregion

	#region Ships dummy management
	public void CleanShipDummy()
	{
		if (null != ShipDummy)
		{
			// The renderer cache is rebuilt afterwards, so the destroyed dummy's renderers drop
			// out of it.
			DestroyImmediate(ShipDummy);
			ShipDummy = null;
		}
		UpdateRenderers();
	}

	/// <summary>
	/// Only one dummy is kept, so later calls return at once until CleanShipDummy runs. The dummy
	/// is built only when the "DummyShip" child has no children. Otherwise only the renderers are
	/// refreshed.
	/// </summary>
	public void AddShipDummy(GalaxyFleet galaxyFleet)
	{
		if (null != ShipDummy)
		{
			return;
		}

		Transform dummyShip = transform.FindChild("DummyShip");
		Diagnostics.Assert(dummyShip != null);

		if (dummyShip.childCount == 0)
		{
			ShipDummy = new GameObject("fake:" + galaxyFleet.Fleet.Empire.Player.Faction.Name);
			ShipDummy.transform.parent = dummyShip;
			ShipDummy.transform.localPosition = Vector3.zero;
			//on le place un chouya au dessus de la sphere pour le clicquage et le move en orbite
			ShipDummy.transform.position += new Vector3(0f, 0.02f, 0f);
			ShipDummy.transform.localRotation = Quaternion.identity;
			ShipDummy.transform.localScale = Vector3.one;
			ShipDummy.transform.LookAt(gameObject.transform.position);
			//sa permet de ce remetre a plat parce que avec le LookAt sa met vers haut et on veux un vaisseaux qui suit les courbe
			ShipDummy.transform.localEulerAngles = new Vector3(ShipDummy.transform.localEulerAngles.x, 0, ShipDummy.transform.localEulerAngles.z);

			MeshRenderer meshRenderer = ShipDummy.AddComponent<MeshRenderer>();
			MeshRenderer meshSource = galaxyFleet.gameObject.GetComponentInChildren<MeshRenderer>();
			// Materials and mesh come from the first MeshRenderer and MeshFilter found under the
			// given fleet.
			meshRenderer.materials = meshSource.materials;

			MeshFilter meshfilter = ShipDummy.AddComponent<MeshFilter>();
			MeshFilter objetToCopie = galaxyFleet.gameObject.GetComponentInChildren<MeshFilter>();
			meshfilter.mesh = objetToCopie.mesh;
			// A BoxCollider is added here, sized to the copied mesh.
			ShipDummy.AddComponent<BoxCollider>();

			ISessionService sessionService = _Services.GetService<ISessionService>();
			Diagnostics.Assert(null != sessionService);

			// For the local player's own fleet, the "Fx_Mesh_MouseOver" child under "Mesh" is
			// copied into a "Push" child scaled by 1.05. A FleetHilighted is also added for the
			// hover effect. For other owners, the fog manager is reset instead.
			if (sessionService.LocalPlayer.Empire == Owner)
			{
				/////////////////////////////////////////////////////////////////////////////
				// Fx_Mesh_MouseOver remets a sa place 
				Transform Fx_MeshMouseOver = null;
				Transform Mesh = galaxyFleet.gameObject.transform.FindChild("Mesh");

				if (Mesh != null)
				{
					for (int i = 0; i < Mesh.childCount; i++)
					{
						if (Mesh.GetChild(i).name.Contains("Fx_Mesh_MouseOver"))
						{
							Fx_MeshMouseOver = Mesh.GetChild(i);
							break;
						}
					}
				}
				//////////////////////////////////////////////////////////////////////////////////

				if (Fx_MeshMouseOver != null)
				{
					GameObject FXMesh = new GameObject("Push");
					FXMesh.transform.parent = ShipDummy.transform;
					FXMesh.transform.localPosition = Vector3.zero;
					FXMesh.transform.localScale = new Vector3(1.05f, 1.05f, 1.05f);

					MeshRenderer meshRendererPush = FXMesh.AddComponent<MeshRenderer>();
					meshRendererPush.materials = Fx_MeshMouseOver.gameObject.GetComponentInChildren<MeshRenderer>().materials;
					MeshFilter meshfilterPush = FXMesh.AddComponent<MeshFilter>();
					meshfilterPush.mesh = Fx_MeshMouseOver.gameObject.GetComponentInChildren<MeshFilter>().mesh;

					FXMesh.transform.LookAt(gameObject.transform.position);
					// The LookAt result is overwritten here, which leaves "Push" aligned with the
					// dummy.
					FXMesh.transform.localEulerAngles = Vector3.zero;
				}

				////////////////////////////////////////
				//Effet du MouseOver pour le hilighting.
				FleetHilighted hilighted = ShipDummy.AddComponent<FleetHilighted>();
				hilighted.Fleet = galaxyFleet.Fleet;
				hilighted.ParkedFleet = true;
			}
			else if (fogOfWarObjectManager != null)
				fogOfWarObjectManager.Reset();

			// The whole dummy hierarchy is put on the galaxy view's layer.
			ShipDummy.SetLayerRecursively(LayerMask.NameToLayer(GalaxyView.Instance.LayerMaskName));
		}

		UpdateRenderers();
	}

	protected override void Awake()
	{
		base.Awake();
	}

	/// <summary>
	/// A coroutine that finishes in its first step.
	/// </summary>
	protected override IEnumerator Start()
	{
		fogOfWarObjectManager = GetComponent<FogOfWarObjectManager>();
		if (null == fogOfWarObjectManager)
			fogOfWarObjectManager = gameObject.AddComponent<FogOfWarObjectManager>();

		ISessionService sessionService = _Services.GetService<ISessionService>();
		localEmpire = sessionService.LocalPlayer.Empire;

		UpdateRenderers();
		yield break;
	}

	virtual protected void OnEnable()
	{
		ActiveFogOfWar();
	}

	virtual protected void OnDestroy()
	{
		StarSystem = null;
		Owner = null;
		fogOfWarObjectManager = null;
		localEmpire = null;
		renderers = null;

		// The tooltip is reset in case the object is destroyed while hovered, provided the tooltip
		// manager still exists.
		if (null != AGEmanager.Instance)
		{
			AGEmanager.Instance.ResetTooltip();
		}
	}
	#endregion

	protected override void OnHighlightChanged()
	{
		base.OnHighlightChanged();
		UpdateColor();
	}

	protected override void OnSelectionChanged()
	{
		base.OnSelectionChanged();
		UpdateColor();
	}

	#region Private methods
	void UpdateColor()
	{
		float end = 0.3f;
		// The value is 0.3 while selected or highlighted, and 0 otherwise.
		float _slotSelected = (Selected || Highlighted) ? end : 0;

		for (int iMesh = 0; iMesh < renderers.Length; ++iMesh)
			for (int iMat = 0; iMat < renderers[iMesh].materials.Length; ++iMat)
				renderers[iMesh].materials[iMat].SetFloat("_SlotSelected", _slotSelected);
	}

	void UpdateRenderers()
	{
		// The cache is re-scanned from all children, so dummy renderers added or removed since the
		// last scan are picked up.
		renderers = gameObject.GetComponentsInChildren<Renderer>();
		Diagnostics.Assert(null != renderers);
		if (Owner != null && renderers != null)
		{
			for (int iMesh = 0; iMesh < renderers.Length; ++iMesh)
				for (int iMat = 0; iMat < renderers[iMesh].materials.Length; ++iMat)
					renderers[iMesh].materials[iMat].SetColor("_ColorFleet", Owner.Color);
		}
	}
	#endregion

	#region Private variables
	private Renderer[] renderers = null;
	private FogOfWarObjectManager fogOfWarObjectManager = null;
	private Empire localEmpire;
	#endregion
	#endregion
}
