/*
 * Highlight effect for a fleet. On start it instantiates the fleet's overlap-effect object under
 * this transform and collects its particle systems. It then switches them off and finds the first
 * child renderer material with a _RampMap property. SetEnableEffect turns the particles on or off
 * and runs a fade of that material's _Fade value, with only one fade running at a time. If no
 * effect object can be created, the component disables itself.
 */
using UnityEngine;
using System.Collections;

public class FleetHilighted : _Behaviour
{
    #region Fields
    private ParticleSystem[] particleSystems = null;
    private Material mouseOverMaterial = null;
    /// <summary>
    /// Elapsed seconds of the running fade, reset whenever a fade starts.
    /// </summary>
    private float counter = 0f;
    private UnityEngine.Coroutine fadeCoroutine = null;
    #endregion

    #region Properties
    public bool ParkedFleet { get; set; }
    public Fleet Fleet { get; set; }
    #endregion

    #region Methods
    public void SetEnableEffect(bool value)
    {
        // Stopping the running fade first keeps two coroutines from writing _Fade and the shared
        // counter at the same time.
        if(fadeCoroutine != null)
        {
            StopCoroutine(fadeCoroutine);
        }
        fadeCoroutine = StartCoroutine(FadeEffect(value));
        if(particleSystems != null)
        {
            foreach(ParticleSystem particleSystem in particleSystems)
            {
                if(value == true)
                {
                    particleSystem.startSize = 1;
                    particleSystem.Play();
                    
                }
                else
                {
                    particleSystem.Stop();
                }
                particleSystem.enableEmission = value;
            } 
        }
    }
    #endregion
    #region MonoBehaviour
    protected override IEnumerator Start()
    {
        const bool Required = true;

        IViewMappingService viewMappingService = _Services.GetService<IViewMappingService>();
        Diagnostics.Assert(null != viewMappingService);
        Diagnostics.Assert(Required == viewMappingService.Ready);

        if (Fleet != null)
        {
            InterpreterContext viewContext = new InterpreterContext(Fleet.SimulationObject);
            GameObject fleetGameObjectEffect = viewMappingService.Instantiate(Fleet.SimulationObject, _GameObject.InstantiateOption.PreserveLocalTransform, viewContext, ViewMapper.Type.FleetOverlapEffect.ToString());

            if(fleetGameObjectEffect == null)
            {
                enabled = false;
            }
            else
            {
                fleetGameObjectEffect.transform.parent = this.transform;
                fleetGameObjectEffect.transform.localPosition = Vector3.zero;
                fleetGameObjectEffect.transform.localScale = Vector3.one;
                fleetGameObjectEffect.transform.localRotation = Quaternion.identity;
                if(ParkedFleet)
                {
                    // Parked fleets point the effect along this object's down direction, and every
                    // child of the effect drops 0.2 units in world Y.
                    fleetGameObjectEffect.transform.forward = -this.transform.up;

                    for (int i = 0; i < fleetGameObjectEffect.transform.childCount; i++)
                    {
                        fleetGameObjectEffect.transform.GetChild(i).position -= new Vector3(0, 0.2f, 0);
                    }
                }

                fleetGameObjectEffect.SetLayerRecursively(LayerMask.NameToLayer(GalaxyView.Instance.LayerMaskName));

                particleSystems = fleetGameObjectEffect.GetComponentsInChildren<ParticleSystem>();

                // This runs before the material search below, so this first fade finds no material
                // and only the particles are switched off.
                SetEnableEffect(false);

                Renderer[] renderers = gameObject.GetComponentsInChildren<Renderer>();

                Diagnostics.Assert(null != renderers);
                for (int i = 0; i < renderers.Length; ++i)
                {
                    // Only the first renderer whose material has _RampMap is used.
                    // Renderer.material returns a per-renderer instance, so fading does not change
                    // the shared material asset.
                    if(renderers[i].material.HasProperty("_RampMap"))
                    {
                        mouseOverMaterial = renderers[i].material;
                        break;
                    }
                }
            }
        }

        return base.Start();
    }

    protected virtual void Destroy()
    {
        Fleet = null;

    }
    #endregion
    #region Coroutines
    /// <summary>
    /// Fades _Fade from 0 to 1, or 1 to 0, over half a second; starting a new fade stops the
    /// previous one, which shares the same counter.
    /// </summary>
    IEnumerator FadeEffect(bool enable)
    {
        if(mouseOverMaterial != null)
        {
            mouseOverMaterial.renderQueue = 3650;
            counter = 0;
            float from = enable ? 0f : 1f;
            float to = enable ? 1f : 0f;
            while (counter <= 0.5f)
            {
                counter +=Time.deltaTime;
                // counter/0.5 is the fraction done. For example, after 0.25 s a disable fade gives
                // Lerp(1, 0, 0.5) = 0.5. The loop runs one frame past 0.5 s, where Lerp clamps t
                // to 1.
                float alpha = Mathf.Lerp(from, to, counter/0.5f);
                mouseOverMaterial.SetFloat("_Fade", alpha);
                yield return null;
            }

            if(enable == false)
            {
                // Disable fades are pinned at exactly 0; enable fades keep the last clamped value,
                // which is 1.
                mouseOverMaterial.SetFloat("_Fade", 0f);
            }
        }
        yield return null;
    }
    #endregion
}
