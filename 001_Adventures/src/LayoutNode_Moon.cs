/*
 * Layout node for a moon that waits for the planet node above it before marking itself loaded.
 * Load takes the first StarSystem among its parameters, walks up the transform hierarchy from its
 * own GameObject to the nearest LayoutNode_Planet, and yields each frame until that node's Loaded
 * is set. Loaded becomes true on every path, including when no parameters, no star system or no
 * planet node are found, so anything waiting on this node always continues.
 */
using System.Collections;

using UnityEngine;

public class LayoutNode_Moon : LayoutNode
{
    // constants
    private const ViewMapper.Type Type = ViewMapper.Type.Moon;
    
    // public data members
    public Object DefaultMoonPrefab;
    public int    Offset;
    
    // - properties -
    public Planet Planet { get; protected set; } // cached
    public StarSystem StarSystem { get; protected set; } // cached
    
    // 
    public override IEnumerator Load(params object[] parameters)
    {
        if(null != parameters)
        {
            // Find the starsystem
            for(int index = 0; index < parameters.Length; ++index)
            {
                if(parameters[index] is StarSystem) {
                    this.StarSystem = (StarSystem)parameters[index];
                    break;
                }
            }
            
            if(null != this.StarSystem)
            {
                // The search covers this GameObject first and then each ancestor, stopping at the
                // first planet node or at the root.
                Diagnostics.Assert(null != this.StarSystem.SimulationObject);
                
                // Node assumes a hierarchy of 'GameObjects' like star-Planet-Moon(this). If this is incorrect, this node will
                // fail to find its planet.
                Transform returnValue = this.transform;
                LayoutNode_Planet moonNode = base.GetComponent<LayoutNode_Planet>();
                while(null == moonNode && null != returnValue.parent)
                {
                    returnValue = returnValue.parent;
                    moonNode = returnValue.GetComponent<LayoutNode_Planet>();
                }
                if(null != moonNode) {
                    // Waiting on the planet node orders loading so the moon completes only after
                    // its planet has created its instance.
                    while(false == moonNode.Loaded) {
                        yield return null;
                    }
                }else{
                    // A missing planet node is logged, but loading still falls through and marks
                    // the node loaded.
                    Diagnostics.LogError("[LayoutNode_Moon] Load: failed to retrieve a parent node of type 'LayoutNode_Planet'.", "Moons must be attached to planets.");
                }
            }
        }

        // Must always fall through */
        Loaded = true;
    }
}
