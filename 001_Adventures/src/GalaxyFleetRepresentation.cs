/*
 * View-side part of a fleet that is shown or hidden as a whole through SetEnable. SetEnable
 * toggles all child renderers, adds or removes a BoxCollider on this object, and on enable moves
 * the hierarchy to the galaxy view layer. wasEnable keeps the last state, so the virtual animation
 * hooks fire only on transitions.
 */
using UnityEngine;

public class GalaxyFleetRepresentation : _Behaviour
{
    bool wasEnable = false;

    public void SetEnable(bool enable)
    {
        // The hooks run only on a change of state. For example, calling SetEnable(true) twice
        // starts the animation once.
        if (!wasEnable && enable)
        {
            StartStateAnimation();
        }
        else if (wasEnable && !enable)
        {
            StopStateAnimations();
        }

        if(enable)
        {
            BoxCollider boxC = gameObject.GetComponent<BoxCollider>();
            if(boxC == null)
            {
                // The added collider lets the fleet be hit by cursor raycasts. Disabling removes
                // it so hidden fleets cannot be picked.
                gameObject.AddComponent<BoxCollider>();
            }
        }
        else
        {
            BoxCollider boxC = gameObject.GetComponent<BoxCollider>();
            if (boxC != null)
            {
                Destroy(boxC);
            }
        }
        
        Renderer[] renderers = gameObject.GetComponentsInChildren<Renderer>();
        if (renderers != null)
        {
            for (int i = 0; i < renderers.Length; i++)
            {
                renderers[i].enabled = enable;
            }
        }

        wasEnable = enable;

        if (enable)
        {
            // The layer is set only on enable, so a disabled representation keeps whatever layer
            // it had.
            gameObject.SetLayerRecursively(UnityEngine.LayerMask.NameToLayer(GalaxyView.Instance.LayerMaskName));
        }
    }

    /// <summary>
    /// Called when SetEnable(false)
    /// </summary>
    protected virtual void StopStateAnimations()
    {

    }

    /// <summary>
    /// Called when SetEnable(true)
    /// </summary>
    protected virtual void StartStateAnimation()
    {
        
    }

    public FleetLayer.DrawMask LayerMask = FleetLayer.DrawMask.Fleet;
}
