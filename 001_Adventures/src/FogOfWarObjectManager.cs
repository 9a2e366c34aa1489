/*
 * Reads the fog-of-war texture at this object's ground position on each physics step and pushes
 * that texel's alpha into every material of the object's child renderers. Child renderers and
 * their materials are collected once when the component is enabled and cached until Reset clears
 * and reloads them. SetVisibility skips the material writes when the opacity has not changed, and
 * Awake seeds Opacity with -1 so the first sampled alpha is always applied.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class FogOfWarObjectManager : _Behaviour
{
  #region Variables

  private const string FogOfWarVisibility = "_FogOfWarVisibility";

  private Renderer[] renderers;
  private Material[] materials;
  private Transform myTransform;

  #endregion

  #region Properties

  public float Opacity { get; private set; }
  public bool IsVisible { get; private set; }

  #endregion

  #region Coroutines

  #endregion

  #region Virtual Methods

  #endregion

  #region Main Methods

  public void SetVisibility(float opacity)
  {
    // Exact float equality: an unchanged texel costs no SetFloat calls.
    if (Opacity == opacity)
    {
      return;
    }

    // An alpha of 0.03 is still written to the materials, but IsVisible stays false;
    // StackingController reads IsVisible to decide whether a fleet may join a stack.
    IsVisible = opacity > 0.05f;
    Opacity = opacity;

    if (this.materials != null)
    {
      for (int i = 0; i < this.materials.Length; ++i)
      {
        this.materials[i].SetFloat(FogOfWarVisibility, opacity);
      }
    }
  }

  /// <summary>
  /// Force reloading of renderers and materials of children objects
  /// </summary>
  public void Reset()
  {
    // Both caches must be null, because LoadRenderersAndMaterials only fills a field that is still
    // null.
    if (this.renderers != null)
    {
      this.renderers = null;
    }

    if (this.materials != null)
    {
      this.materials = null;
    }

    this.LoadRenderersAndMaterials();
  }

  #endregion

  #region MonoBehaviour Methods

  protected override void Awake()
  {
    base.Awake();

    this.myTransform = this.gameObject.transform;
    this.Opacity = -1;
  }

  protected override IEnumerator Start()
  {
    // Disable FogOfWarObject when FogOfWar completely broken
    if (FogOfWarLayer.Instance == null)
    {
      Diagnostics.LogWarning("FogOfWar Instance is null.");
      // Disabling the component stops FixedUpdate, which reads FogOfWarLayer.Instance without a
      // null check. OnEnable has already loaded the materials by the time Start runs.
      this.enabled = false;
      this.IsVisible = false;
    }

    return base.Start();
  }

  protected virtual void OnEnable()
  {
    this.LoadRenderersAndMaterials();
  }

  protected virtual void FixedUpdate()
  {
    // Check visibility of gameobject
    if (null != this.myTransform)
    {
      // Maps world x to a texel column. For example, x = 2 with Scale.x = 0.1 and GridResolution =
      // 64 gives (0.5 + 0.2) * 64 = 44.8, and the int cast truncates it to 44.
      float xWithOffset  = (0.5f + this.myTransform.position.x * FogOfWarLayer.Instance.Scale.x) * FogOfWarLayer.Instance.GridResolution;
      float zWithOffset = (0.5f + this.myTransform.position.z * FogOfWarLayer.Instance.Scale.z) * FogOfWarLayer.Instance.GridResolution;

      // We want a smoothly transition between 0 and 1
      float newVisibility = FogOfWarLayer.Instance.FogOfWarTexture.GetPixel((int)xWithOffset, (int)zWithOffset).a;

      SetVisibility(newVisibility);
    }
  }
  #endregion

  #region Utility Methods

  private void LoadRenderersAndMaterials()
  {
    if (this.renderers == null)
    {
      this.renderers = this.gameObject.GetComponentsInChildren<Renderer>();
    }

    if (this.materials == null)
    {
      List<Material> maters = new List<Material>();
      for (int i = 0; i < this.renderers.Length; i++)
      {
        if (null == this.renderers[i])
        {
          continue;
        }

        // Renderer.materials returns this renderer's own material instances. The list skips any
        // material already added, so each one is written once per update.
        Material[] mats = this.renderers[i].materials;
        for (int j = 0; j < mats.Length; j++)
        {
          if (!maters.Contains(mats[j]))
          {
            maters.Add(mats[j]);
          }
        }
      }
      this.materials = maters.ToArray();
    }
  }

  #endregion
}
