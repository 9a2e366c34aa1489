using System.Collections;
using UnityEngine;

/// <summary>
/// BattleShipDefense_Missile.
/// An instance of <see cref="BattleShipDefense"/> to deal with missile projectiles.
/// </summary>
public class BattleShipDefense_Missile : BattleShipDefense
{
  #region Preview Members

  /// <summary>
  /// The rate of fire.
  /// </summary>
  public Range RateOfFire = new Range { Min = 0.2f, Max = 0.6f };

  /// <summary>
  /// The point blank range
  /// </summary>
  public float PointBlankRange;

  /// <summary>
  /// Effect path
  /// </summary>
  public UnityEngine.Object EffectPrefab;

  #endregion

  #region Protected or private members

  private float elapsedTime;

  #endregion
  #region Constructors

  /// <summary>
  /// Initializes a new instance of the <see cref="BattleShipDefense_Missile"/> class.
  /// </summary>
  public BattleShipDefense_Missile()
  {
  }

  #endregion

  #region BattleShipDefense_Missile implementation

  /// <summary>
  /// Lock the specified projectile.
  /// </summary>
  /// <param name="projectile">Projectile.</param>
  /// <returns>Response which tells if the defense will take on the projectile.</returns>
  public override Response Lock(Projectile projectile)
  {
    Diagnostics.Assert(null != projectile.Thread);
    Diagnostics.Assert(null != projectile.Thread.Salvo);
    if (projectile.Thread.Salvo.WillTouch)
    {
      // Unlike the kinetic and laser defenses, Damage isn't consulted. Only intercepted salvoes
      // are tracked, and any other touching projectile is marked as hitting.
      if (projectile.Thread.Salvo.IsIntercepted)
      {
        Watch(projectile);
        return Response.Tracking;
      }
      else
      {
        projectile.DoesHit = true;
      }
    }

    return Response.Ignore;
  }

  /// <summary>
  /// Start this instance.
  /// </summary>
  protected override IEnumerator Start()
  {
    yield return StartCoroutine(base.Start());

    // Will a point be set for the current defense
    if (PointBlankRange == 0.0f) PointBlankRange = Range * 0.5f;
    // PointBlankRange is derived from the unscaled Range, so the order matters: Range 10 gives
    // PointBlankRange 5, then Range 15.
    Range *= 1.5f;
  }

  /// <summary>
  /// Engage the specified projectile.
  /// </summary>
  /// <param name="projectile">Projectile.</param>
  /// <returns>Response which tells if the defense has engaged the projectile.</returns>
  protected override Response Track(Projectile projectile)
  {
    Diagnostics.Assert(null != projectile);
    Diagnostics.Assert(null != projectile.Thread);

    // set rate of fire
    if (0.0f < elapsedTime)
    {
      // Cooldown between shots: while time remains the defense answers Busy. A cooldown that runs
      // out this frame lets the shot happen at once.
      elapsedTime -= Time.deltaTime;
      if (0.0f < elapsedTime)
      {
        return Response.Busy;
      }
    }

    // Distance is taken to the thread's target transform, not to this defense.
    var distance = (projectile.transform.position - projectile.Thread.TargetTransform.position).magnitude;
    if (distance <= Range)
    {
      // The Explosion
      if (null != EffectPrefab)
      {
        // Randomly disperse the explosions
        Vector3 explosionPosition = projectile.transform.position;
        float angle = Random.value * Mathf.PI * 2.0f;
        // Explosions sit 10% of the distance ahead, plus the same radius around the flight axis:
        // at distance 12 that is 1.2 forward and 1.2 on a random bearing.
        float dispersionDistance = distance * 0.1f;

        explosionPosition += projectile.transform.forward * dispersionDistance;
        explosionPosition += projectile.transform.right * Mathf.Cos(angle) * dispersionDistance;
        explosionPosition += projectile.transform.up * Mathf.Sin(angle) * dispersionDistance;

        var objectEffect = Instantiate(EffectPrefab, explosionPosition, Quaternion.identity) as GameObject;
      }

      // The cooldown restarts on every shot in range, hit or miss.
      elapsedTime = UnityEngine.Random.Range(RateOfFire.Min, RateOfFire.Max);

      var intercepted = (Random.value < Defense.DefenseModule.Simulation.InterceptionAccuracy);

      // Inside PointBlankRange the projectile is always stopped. Otherwise a failed accuracy roll
      // keeps tracking, and it is tried again after the cooldown.
      if (intercepted || (distance < PointBlankRange))
      {
        ISoundService soundService = _Services.GetService<ISoundService>();
        Diagnostics.Assert(null != soundService);
        soundService.PlaySound("BattleScenes/Defense/Flak/" + (string)Defense.DefenseModule.Name, transform.position);

        return Response.DealtWith;
      }
    }

    return Response.Tracking;
  }

  #endregion
}
