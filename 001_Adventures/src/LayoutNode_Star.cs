using System.Collections;

using UnityEngine;

/// <summary>
/// Places the star visual, using the battle-view star mapping. The star is always reset to unit
/// local scale, unlike the planet, which keeps its own scale.
/// </summary>
public class LayoutNode_Star : LayoutNode
{
    // constants
    private const ViewMapper.Type Type = ViewMapper.Type.Star;

    // exposed variables
    public Object DefaultStarPrefab;
    public bool ScaleParticles;
    
    // - properties -
    public StarSystem StarSystem { get; protected set; } // cached

    // 
    override public IEnumerator Load(params object[] parameters)
    {
        // Use the input information to provide a solution...
        if(null != parameters)
        {
            // Locate the starsystem
            for(int index = 0; index < parameters.Length; ++index)
            {
                if(parameters[index] is StarSystem) {
                    this.StarSystem = (StarSystem)parameters[index];
                    break;
                }
            }
            
            if(null != this.StarSystem)
            {
                Diagnostics.Assert(null != this.StarSystem.SimulationObject);
                
                // attempt to create something for the star system...
                IViewMappingService viewMappingService = _Services.GetService<IViewMappingService>();
                if(null != viewMappingService) {
                    // The BattleViewStar mapping is used here, not the Star type declared as this
                    // class's constant.
                    GameObject instance = viewMappingService.Instantiate(this.StarSystem.SimulationObject, ViewMapper.Type.BattleViewStar.ToString());
                    if(null != instance)
                    {
                        // StopGap - for cases where we can't destroy 'DeleteBlueprintAfterCreate'...
                        // from http://answers.unity3d.com/questions/177851/one-frame-delay-when-calling-instantiate.html
                    	yield return null;

                        // SOMETIMES...the prefab returned from CRStudio (when misconfigured incorrectly) is
                        // still connected to our original 'GameObject'...and we have one chance to correct that
                        // condition here...
                        instance.transform.parent = this.transform;
                        instance.transform.localPosition = Vector3.zero;
                        instance.transform.localRotation = Quaternion.identity;
                        instance.transform.localScale = Vector3.one;
                        
                        instance.SetLayerRecursively(this.gameObject.layer);
                        
                        if(this.ScaleParticles) {
                            // The particle factor is the length of this node's local scale vector.
                            // For example, a scale of (1,1,1) gives about 1.73, not 1.
                            _GameObject.ScaleAllParticleComponents(instance, transform.localScale.magnitude);
                        }

                        SkyboxSettings settings = instance.GetComponent<SkyboxSettings>();
                        if(null != settings) {
                            // A skybox found on the star prefab is forced back to the normal type
                            // each time the star is placed.
                            settings.Reset(SkyboxSettings.SkyboxType.Normal);
                        }
                    }else{
                        Diagnostics.LogError("[LayoutNode_Star] Load: failed to map anything for simulation object (" + (string)this.StarSystem.SimulationObject.Name + ").");
                    }
                }
            }
        }

        // Must always fall through */
        Loaded = true;
    }
}
