using System.Collections;
using UnityEngine;

/// <summary>
/// Shield.
/// Radar shield effect, must use a material with a SM2.0 shader to work.
/// </summary>
public class Shield : _Behaviour
{
  #region Preview Members

  /// <summary>
  /// The wave speed.
  /// </summary>
  public float WaveSpeed = 2.0f;

  /// <summary>
  /// The wave time.
  /// </summary>
  public float WaveTime = 1.5f;

  /// <summary>
  /// The shield life time.
  /// </summary>
  public float ShieldLifeTime = 3.0f;

  /// <summary>
  /// The opacity curve.
  /// </summary>
  public AnimationCurve OpacityCurve;

  /// <summary>
  /// The auto destruct.
  /// </summary>
  public bool AutoDestruct = true;

  #endregion

  #region Protected or private members

  private float counter;

  #endregion
  #region MonoBehaviour members

  /// <summary>
  /// Start this instance.
  /// </summary>
  protected override IEnumerator Start()
  {
    base.Start();
    counter = 0.0f;
    yield return null;
  }

  /// <summary>
  /// Update this instance.
  /// </summary>
  protected virtual void Update()
  {
    // Check the presence of the renderer (necessary to use the shader)
    if (null != renderer)
    {
      // The counter advances by the frame delta, so it follows Unity's time scale.
      counter += Time.deltaTime;

      // Opacity variation
      renderer.material.SetFloat("_OpacityCurve", OpacityCurve.Evaluate(counter / ShieldLifeTime));

      // Wave
      var waveSpeed = Mathf.Repeat(Time.time * WaveSpeed, WaveTime * WaveSpeed);
      // The value cycles from 0 up to WaveTime * WaveSpeed, which is 0 to 3 with the defaults, and
      // wraps every WaveTime seconds.
      renderer.material.SetFloat("_waveSpeed", waveSpeed);

      // Autodestruction
      if (AutoDestruct && counter >= ShieldLifeTime)
      {
        // With AutoDestruct off the shield stays, and the curve is sampled past 1.
        Destroy(gameObject);
      }
    }
  }

  #endregion
}
