using System;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// BattleShipPointDefense.
/// </summary>
[Serializable]
public class BattleShipPointDefense
{
  #region Preview Members

  /// <summary>
  /// Gets or sets the point defense module.
  /// </summary>
  /// <value>The point defense module.</value>
  public PointDefenseModule PointDefenseModule
  {
    get;
    set;
  }

  /// <summary>
  /// Gets or sets the ship.
  /// </summary>
  /// <value>The ship.</value>
  public BattleShip Ship
  {
    get;
    set;
  }

  /// <summary>
  /// Gets or sets the target.
  /// </summary>
  /// <value>The target.</value>
  public BattleSquadron Target
  {
    get;
    set;
  }

  /// <summary>
  /// Gets the explosion prefab.
  /// </summary>
  /// <value>The explosion prefab.</value>
  public Object ExplosionPrefab { get; private set; }

  #endregion

  #region Methods

  /// <summary>
  /// Loads the prefabs.
  /// </summary>
  public void LoadPrefabs()
  {
    Diagnostics.Assert(null != PointDefenseModule);
    Diagnostics.Assert(null != PointDefenseModule.Reflection);

    if (PointDefenseModule.Reflection.ExplosionPrefab != null)
    {
      string prefabPath = PointDefenseModule.Reflection.ExplosionPrefab.Path;

      if (!string.IsNullOrEmpty(prefabPath))
      {
        Object explosionPrefabs = Resources.Load(prefabPath);

        // On a failed load ExplosionPrefab keeps its previous value.
        if (null == explosionPrefabs)
        {
          Diagnostics.LogError("[BattleShipPointDefense] LoadPrefabs: invalid prefab path (" + prefabPath +
                    ") for module " + (string)PointDefenseModule.Name);
          return;
        }

        if (null != explosionPrefabs)
        {
          ExplosionPrefab = explosionPrefabs;
        }
      }
    }
  }

  /// <summary>
  /// Prepares the fire.
  /// </summary>
  /// <param name="target">Target.</param>
  /// <param name="firingMaxDuration">Firing max duration.</param>
  public void PrepareFire(BattleSquadron target, float firingMaxDuration)
  {
    Target = target;
    this.firingMaxDuration = firingMaxDuration;
    firingCurrentDuration = 0.0f;

    // The first shot is staggered by a random 0 to RateOfFireRandomDelayMax seconds.
    nextShotCountdown = UnityEngine.Random.Range(0.0f, PointDefenseModule.Reflection.RateOfFireRandomDelayMax);
  }

  /// <summary>
  /// Updates the firing.
  /// </summary>
  /// <param name="deltaTime">Delta time.</param>
  public void UpdateFiring(float deltaTime)
  {
    // Still firing ?
    if (firingCurrentDuration < firingMaxDuration)
    {
      // Time to fire ?
      nextShotCountdown -= deltaTime;
      // At most one shot per update, and Fire overwrites the countdown, so any overshoot is
      // dropped.
      if (nextShotCountdown <= 0.0f)
      {
        Fire();
      }

      firingCurrentDuration += deltaTime;
    }
  }

  /// <summary>
  /// Ceases the fire.
  /// </summary>
  public void CeaseFire()
  {
    // A zero max duration makes UpdateFiring stop until the next PrepareFire.
    firingMaxDuration = 0.0f;
    nextShotCountdown = 0.0f;
    Target = null;
  }

  #endregion

  #region Private Members

  private float nextShotCountdown;

  private int remainingShotsToLaunchCount;
  private int endedShotsCount;

  private float firingMaxDuration;
  private float firingCurrentDuration;

  #endregion

  #region Internal Methods

  /// <summary>
  /// Fire this instance.
  /// </summary>
  private void Fire()
  {
    // CeaseFire clears Target, so SpawnExplosion below spawns nothing, but the countdown is still
    // reset.
    if ((null == Target) || (Target.IsDestroyed))
    {
      CeaseFire();
    }

    var doesHit = UnityEngine.Random.Range(0f, 1f) <= PointDefenseModule.Reflection.Accuracy;
    SpawnExplosion(doesHit);
    
    float randomDelay = UnityEngine.Random.Range(0.0f, PointDefenseModule.Reflection.RateOfFireRandomDelayMax);
    // With RateOfFire 2 and a delay max of 0.5, shots come 0.5 to 1.0 s apart. With RateOfFire 0
    // the countdown becomes infinite and no further shot fires.
    nextShotCountdown = (1.0f / PointDefenseModule.Reflection.RateOfFire) + randomDelay;
  }

  /// <summary>
  /// Spawns the explosion.
  /// </summary>
  /// <param name="doesHit">If set to <c>true</c> does hit.</param>
  private void SpawnExplosion(bool doesHit)
  {
    if (Target != null && ExplosionPrefab != null)
    {
      var explosionGo = Object.Instantiate(ExplosionPrefab) as GameObject;

      if (explosionGo != null)
      {
        var autoDestruct = explosionGo.AddComponent<AutoDestructParticule>();
        Diagnostics.Assert(autoDestruct != null, "[BattleShipPointDefense] SpawnExplosion : autoDestructParticule instance is null.");
        // Place the effect in the center of the squadron box
        // Retrieve the box
      
        float radius     = Target.Collider.extents.magnitude;
        // The centre is pushed half the box's half-diagonal ahead along the squadron's current
        // rotation. Extents (2,2,1) give a radius of 3, a 1.5 offset, and a scatter sphere of
        // radius 4.5.
        Vector3 target   = Target.TheoricalRotationCurrent * Vector3.forward * radius / 2f;
        Vector3 position = Target.TheoricalPositionCurrent + target;
        
        // Randomly disperse the explosions in a radius
        Vector3 explosionPosition = UnityEngine.Random.insideUnitSphere;
        explosionPosition *= (radius * 1.5f);

        // The instance has no parent, so local position equals world position.
        explosionGo.transform.localPosition = position + explosionPosition;
        explosionGo.transform.localRotation = Quaternion.identity;
      }
    }
  }

  #endregion
}
