using System.Collections;
using UnityEngine;

/// <summary>
/// Deflector.
/// Manage deflector effects, must use a material with a SM2.0 shader to work.
/// </summary>
public class Deflector : _Behaviour
{
  #region Preview Members

  /// <summary>
  /// The deflector life time.
  /// </summary>
  public float DeflectorLifeTime = 1.5f;

  /// <summary>
  /// The fade duration.
  /// </summary>
  public float FadeDuration = 0.5f;

  #endregion

  #region Protected or private members

  private float counter;
  private Timer timer;

  #endregion
  #region MonoBehaviour members

  /// <summary>
  /// Start this instance.
  /// </summary>
  protected override IEnumerator Start()
  {
    base.Start();

    // Disabling stops Update, but the rest of Start still runs.
    if (null == renderer)
    {
      Diagnostics.LogWarning("No renderer was found on this gameobject...");
      enabled = false;
    }

    // A fade longer than the life time would start fading at a negative time, so both values fall
    // back to their defaults.
    if (FadeDuration > DeflectorLifeTime)
    {
      DeflectorLifeTime = 1.5f;
      FadeDuration = 0.5f;
      Diagnostics.LogWarning("Attention : The Fade duration was higher than the deflector life duration !");
    }

    ITimeService timeService = _Services.GetService<ITimeService>();
    // The fade runs on timer index 1 of the time service, not on Time.deltaTime.
    timer = timeService.Timers[1];
    Diagnostics.Assert(null != timer);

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
      counter += timer.Delta;

      // We set up the 'FadeAttenuation' var to make the visual item (effect, shield...) to disappear
      if (counter >= 
          (DeflectorLifeTime - FadeDuration))
      {
        // The denominator reduces to FadeDuration, so the value drops from 1 to 0 over the last
        // FadeDuration seconds. With 1.5 and 0.5, it is 1 at 1.0 s, 0.5 at 1.25 s and 0 at 1.5 s.
        var fadingValue = (DeflectorLifeTime - counter) /
                          (DeflectorLifeTime -
                           (DeflectorLifeTime - FadeDuration));

        renderer.material.SetFloat("FadeAttenuation", fadingValue);
      }

      if (counter >= DeflectorLifeTime)
      {
        Destroy(gameObject);
      }
    }
  }

  #endregion
}
