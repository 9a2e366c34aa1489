using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// BattleShipDefense_Kinetic.
/// An instance of <see cref="BattleShipDefense"/> to deal with kinetic projectiles.
/// </summary>
public class BattleShipDefense_Kinetic : BattleShipDefense
{
  #region Preview Members

  /// <summary>
  /// Effect path
  /// </summary>
  public UnityEngine.Object EffectPrefab;

  #endregion
  #region Constructors

  /// <summary>
  /// Initializes a new instance of the <see cref="BattleShipDefense_Kinetic"/> class.
  /// </summary>
  public BattleShipDefense_Kinetic()
  {
  }

  #endregion

  #region BattleShipDefense_Kinetic implementation

  /// <summary>
  /// Lock the specified projectile.
  /// </summary>
  /// <param name="projectile">Projectile.</param>
  /// <returns>Response which tells if the defense will take on the projectile.</returns>
  public override Response Lock(Projectile projectile)
  {
    // Only salvoes flagged WillTouch get involved. A positive Damage means the salvo lands, so the
    // projectile is marked as hitting and left alone; zero or negative damage is watched until it
    // comes within Range.
    Diagnostics.Assert(null != projectile.Thread);
    Diagnostics.Assert(null != projectile.Thread.Salvo);
    if (projectile.Thread.Salvo.WillTouch)
    {
      if (0.0f < projectile.Thread.Salvo.Damage)
      {
        projectile.DoesHit = true;
        return Response.Ignore;
      }
      else
      {
        Watch(projectile);
        return Response.Tracking;
      }
    }
    else
    {
      return Response.Ignore;
    }
  }

  /// <summary>
  /// Start this instance.
  /// </summary>
  protected override IEnumerator Start()
  {
    yield return StartCoroutine(base.Start());
  }

  /// <summary>
  /// Engage the specified projectile.
  /// </summary>
  /// <param name="projectile">Projectile.</param>
  /// <returns>Response which tells if the defense has engaged the projectile.</returns>
  protected override Response Track(Projectile projectile)
  {
    Diagnostics.Assert(null != projectile);

    // Distance is measured from this defense's own transform, not from the thread's target.
    float distanceToShip = (projectile.transform.position - transform.position).magnitude;

    // We deflect projectiles only if they're gonna touch one of our ship, not far away from the attacked one
    if (distanceToShip <= Range)
    {
      Diagnostics.Assert(null != BattleShip);
      Diagnostics.Assert(null != BattleShip.Collider);

      // This block must run before Thread is cleared below, because the effect is parented from
      // projectile.Thread.Target.
      if (EffectPrefab != null)
      {
        var objectEffect = Instantiate(EffectPrefab) as GameObject;

        if (objectEffect != null)
        {
          objectEffect.transform.parent = projectile.Thread.Target.transform;

          objectEffect.transform.position = projectile.transform.position;
          objectEffect.transform.right = projectile.transform.forward;
        }
      }

      // Only for homing projectiles
      projectile.Thread = null;

      // The new heading aims at a point beside the ship: x is random within plus or minus the
      // collider width, and y is the full collider height above or below, by the side the
      // projectile comes from. A dot product of zero gives Sign 0, so y is 0.
      Vector3 forwardDirection = transform.position - projectile.transform.position;
      Vector3 explosionPosition = Vector3.zero;
      float result = Vector3.Dot(forwardDirection, transform.up);

      explosionPosition.x = UnityEngine.Random.Range(-BattleShip.Collider.bounds.size.x, BattleShip.Collider.bounds.size.x);
      explosionPosition.y = BattleShip.Collider.bounds.size.y * System.Math.Sign(result);

      projectile.transform.LookAt(transform.position + explosionPosition);

      ISoundService soundService = _Services.GetService<ISoundService>();
      Diagnostics.Assert(null != soundService);
      soundService.PlaySound("BattleScenes/Defense/Deflect/" + (string)Defense.DefenseModule.Name, transform.position);

      // The deflected projectile keeps flying on its new heading, so this defense no longer
      // follows it.
      return Response.Ignore;
    }

    return Response.Tracking;
  }

  #endregion
}
