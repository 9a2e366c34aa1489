/*
 * Cursor-target behaviour on a fleet's galaxy-view object that handles its hover tooltip,
 * selection tint, selection effect and fog-of-war state. Awake caches the child renderers, the
 * GalaxyFleet component and the local player's empire, and it adds a FogOfWarObjectManager if the
 * object lacks one. Highlight and selection changes write a shader float to every cached material,
 * and selection changes also create or remove a selection effect child. ActiveFogOfWar only acts
 * once GalaxyFleet.Fleet is set, and GalaxyFleetManager.AddFleet sets it before calling that
 * method.
 */
using UnityEngine;

public class GalaxyFleetCursorTarget : GalaxyViewCursorTarget {
    public Object FxSelectionPrefab;

    GameObject currentFxSelection;

    public GalaxyFleet GalaxyFleet { get; private set; }

    Renderer[] renderers;
    private FogOfWarObjectManager fogOfWarObjectManager;
    private Empire localEmpire;

    private ISoundService soundService;

    // It's not a typo the fog of war the fleets is activate before they are visible ou updated !
    public void ActiveFogOfWar()
    {
        // Unity calls OnEnable after Awake, and that can happen before the manager has assigned
        // GalaxyFleet.Fleet. This guard turns that early call into a no-op, and AddFleet calls the
        // method again once the fleet is set.
        if (this.GalaxyFleet != null && this.GalaxyFleet.Fleet != null && localEmpire != null)
        {
            if (this.GalaxyFleet.Fleet.Empire == localEmpire)
            {
                // Fleets of the local empire get visibility 1, and the fog manager is then
                // disabled so it cannot change that value later.
                fogOfWarObjectManager.SetVisibility(1);
                fogOfWarObjectManager.enabled = false;
            }
            else
            {
                // Any other empire's fleet keeps an active fog manager, and ValidateHighlight
                // reads IsVisible from it.
                fogOfWarObjectManager.enabled = true;
            }
        }
    }

    public override void CursorEnter(GalaxyViewCursor.Commands command) {
        base.CursorEnter(command);
        if(ValidateSelection())
        {
            // The tooltip appears only when selection is valid, but CursorExit resets it whether
            // or not one was shown.
            AGEmanager.Instance.ForceTooltip("Fleet:dummy", this, false, 0);
        }

        FleetHilighted fleetHilighted = GetComponent<FleetHilighted>();
        if (fleetHilighted != null)
        {
            fleetHilighted.SetEnableEffect(true);
        }

    }

    public override void CursorExit(GalaxyViewCursor.Commands command) {
        base.CursorExit(command);
        AGEmanager.Instance.ResetTooltip();

        FleetHilighted fleetHilighted = GetComponent<FleetHilighted>();
        if (fleetHilighted != null)
        {
            fleetHilighted.SetEnableEffect(false);
        }
    }

    public override bool ValidateSelection() {
        return base.ValidateSelection();
    }

    /// <summary>
    /// Fleets in orbit never highlight, own fleets always do, and other fleets highlight only while
    /// the fog manager reports them visible. GalaxyFleet and its Fleet must both be set before this
    /// runs.
    /// </summary>
    public override bool ValidateHighlight()
    {
        if (this.GalaxyFleet.Fleet.Orbit != null)
            return false;

        if (localEmpire == this.GalaxyFleet.Fleet.Empire)
            return true;

        return fogOfWarObjectManager.IsVisible;
    }

    public void SpawnFxFleetSelected(bool enable)
    {
        if (enable)
        {
            // All three conditions must hold, and the null check on currentFxSelection stops
            // repeated calls from stacking up duplicate effects.
            if (Selected && FxSelectionPrefab != null && currentFxSelection == null)
            {
                currentFxSelection = Instantiate(FxSelectionPrefab) as GameObject;
                currentFxSelection.transform.parent = transform;
                currentFxSelection.transform.localPosition = Vector3.zero;
                // The effect uses the galaxy view's layer, the same layer AddFleet gives the fleet
                // object.
                currentFxSelection.SetLayerRecursively(LayerMask.NameToLayer(GalaxyView.Instance.LayerMaskName));

                BoxCollider col = gameObject.GetComponentInChildren<BoxCollider>();
                if (col != null)
                {
                    // The offset is half the collider's x size, applied downward on local y. For
                    // example, a size.x of 4 moves the effect 2 units below the fleet's origin.
                    Vector3 vec = new Vector3(0,col.size.x/2,0);
                    currentFxSelection.transform.localPosition -= vec;
                }
            }
        }
        else
        {
            if (currentFxSelection != null)
            {
                // DestroyImmediate removes the object at once, so the field can be cleared and a
                // new effect spawned without waiting for deferred destruction.
                DestroyImmediate(currentFxSelection);
                currentFxSelection = null;
            }
        }
    }
    protected override void OnHighlightChanged() {
        base.OnHighlightChanged();
        UpdateRendererColor();
    }

    protected override void OnSelectionChanged() {
        base.OnSelectionChanged();
        UpdateRendererColor();
        // The effect follows the new Selected state, being spawned when selected and removed when
        // not.
        SpawnFxFleetSelected(Selected);
    }

    protected override void Awake() {
    
        base.Awake();
        // Store all the renderers attached to this GFleet, they are all setup to use the same material
        // This way you can change the selected state of the GFleet by passing a constant to the material shader
        // which is updated once per frame... (see @UpdateRendererColor)
        this.renderers = gameObject.GetComponentsInChildren<Renderer>();
        
        Diagnostics.Assert(null != this.renderers);
        this.GalaxyFleet = GetComponent<GalaxyFleet>();

        ISessionService sessionService = _Services.GetService<ISessionService>();
        // The local empire is read once here and later compared by reference in ActiveFogOfWar and
        // ValidateHighlight.
        localEmpire = sessionService.LocalPlayer.Empire;
        fogOfWarObjectManager = GetComponent<FogOfWarObjectManager>();
        if (null == fogOfWarObjectManager)
        {
            fogOfWarObjectManager = gameObject.AddComponent<FogOfWarObjectManager>();
        }
    }

    protected virtual void OnDestroy() {

        if (null != this.currentFxSelection)
        {
            // Destroy is used because the selection effect is parented to this object. The cached
            // references are then dropped.
            Destroy(this.currentFxSelection);
        }

        this.GalaxyFleet = null;
        fogOfWarObjectManager = null;
        localEmpire = null;
        renderers = null;
    }

    protected virtual void OnEnable() {
        ActiveFogOfWar();
    }

    private void UpdateRendererColor() {

        float v = 0.5f;
        // The value is 0.5 when selected or highlighted and 0 otherwise, so both states produce
        // the same tint.
        float f = this.Selected || this.Highlighted ? v : 0;
  
        for (int i = 0; i < renderers.Length; i++) {
            // The float is written to every material of every renderer cached in Awake.
            for (int j = 0; j < renderers[i].materials.Length; j++) {
                renderers[i].materials[j].SetFloat("_FleetSelected", f); 
            }
        }

        
    }


}
