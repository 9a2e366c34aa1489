using System.Collections;

using UnityEngine;

/// <summary>
/// Places the visual for one planet of the star system passed in the parameters. Offset selects the
/// index in Planets.
/// </summary>
public class LayoutNode_Planet : LayoutNode
{
    // constants
    private const ViewMapper.Type Type = ViewMapper.Type.Planet;

    // public data members
    public Object DefaultPlanetPrefab;
    public int Offset;
    public bool IsOffsetRelativeToMain;
    
    // - properties -
    public Planet Planet { get; protected set; } // cached
    public StarSystem StarSystem { get; protected set; } // cached
    
    // 
    public override IEnumerator Load(params object[] parameters)
    {
        // Try to retrieve a usable starsystem...
        if(parameters != null)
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
                Diagnostics.Assert(null != this.StarSystem.SimulationObject);
                int planetIndex = this.Offset;
                if(this.IsOffsetRelativeToMain)
                    planetIndex = (0 + planetIndex);
                // Out-of-range offsets only log a warning, and the node still reports Loaded with
                // no Planet set.
                if(0 <= planetIndex && planetIndex < this.StarSystem.Planets.Length)
                {
                    this.Planet = this.StarSystem.Planets[planetIndex];
                    IViewMappingService viewMappingService = _Services.GetService<IViewMappingService>();
                    if(viewMappingService != null) {
                        GameObject instance = viewMappingService.Instantiate(this.Planet.SimulationObject, ViewMapper.Type.Planet.ToString());
                        if(null != instance)
                        {
                        	// StopGap - for cases where we can't destroy 'DeleteBlueprintAfterCreate'...
                            // from http://answers.unity3d.com/questions/177851/one-frame-delay-when-calling-instantiate.html
                        	yield return null;

                            // SOMETIMES...the prefab returned from CRStudio (when misconfigured incorrectly) is
                            // still connected to our original 'GameObject'...and we have one chance to correct that
                            // condition here...
                            Vector3 restoreScale = instance.transform.localScale;
                            instance.transform.parent = this.transform;
                            instance.transform.localPosition = Vector3.zero;
                            instance.transform.localRotation = Quaternion.identity;
                            instance.transform.localScale = restoreScale;
                            
                            instance.SetLayerRecursively(this.gameObject.layer);
                            
                            // FoF! Face and Turn Around
                            LookAtCamera[] lookAtCameraComponents = instance.GetComponentsInChildren<LookAtCamera>();
                            if(null != lookAtCameraComponents) {
                                foreach(LookAtCamera lookAtCamera in lookAtCameraComponents) {
                                    lookAtCamera.LookAtEnvironmentCamera();
                                }
                            }
                            
                            // NOTE: this is a bit of a hack...particles were configured expecting the default size
                            //       however, we're actually way, way bigger than before, so we need to scale all particle
                            //       components up to account for the new size.
                            float scaleFactor = instance.transform.lossyScale.x;
                            _GameObject.ScaleAllParticleComponents(instance, scaleFactor);
                        }else{
                            Diagnostics.LogError("[LayoutNode_Planet] Load: failed to map anything for simulation object (" + (string)this.Planet.SimulationObject.Name + ").");
                        }
                    }
                }else{
                    Diagnostics.LogWarning("[LayoutNode_Planet] Load: planet index out of bounds.");
                }
            }
        }

        // Must always fall through */
        Loaded = true;
    }
}
