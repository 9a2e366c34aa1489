using System.Collections;
using UnityEngine;

/// <summary>
/// BattleShipDefense_Laser.
/// An instance of <see cref="BattleShipDefense"/> to deal with laser projectiles.
/// </summary>
public class BattleShipDefense_Laser : BattleShipDefense
{
  #region Preview Members

  /// <summary>
  /// Nested shield type. 
  /// Gives information about one shield information (like the gameobject to instantiate, the range, and the ship type)
  /// </summary>
  [System.Serializable]
  public class TypeShield
  {
    public string ShipSize;
    public float Range;
    public GameObject ShieldEffectPrefab;

  }

  /// <summary>
  /// The shields.
  /// Array which describe all the shields that this defense may instanciate 
  /// </summary>
  public TypeShield[] Shields;

  /// <summary>
  /// Sets the shield prefab.
  /// Sets the shield prefab given the ship type.
  /// </summary>
  private Object ShieldPrefab { get; set; }

  #endregion

  #region BattleShipDefense_Laser methods

  /// <summary>
  /// Lock the specified projectile.
  /// </summary>
  /// <param name="projectile">Projectile.</param>
  /// <returns>Response which tells if the defense will take on the projectile.</returns>
  public override Response Lock(Projectile projectile)
  {
    // Same rule as the kinetic defense: a touching salvo with positive Damage lands, one with zero
    // or less is tracked, and any other is ignored.
    Diagnostics.Assert(null != projectile.Thread);
    Diagnostics.Assert(null != projectile.Thread.Salvo);

    // Is the projectile gonna touch us ?
    if (projectile.Thread.Salvo.WillTouch)
    {
      // a projectile bound to hit us has been successfully intercepted
      if (0.0f < projectile.Thread.Salvo.Damage)
      {
        // The projectile does really hit the target because it wsa previously intercepted
        projectile.DoesHit = true;
        return Response.Ignore;
      }
      // a projectile is gonna hit our ship, we will have to engage it when closer from the ship
      else
      {
        Watch(projectile);
        return Response.Tracking;
      }
    }
    else
    {
      // a projectile is not gonna hit our ship, no need to worry about that one
      return Response.Ignore;
    }
  }

  /// <summary>
  /// Start this instance.
  /// </summary>
  protected override IEnumerator Start()
  {
    // Base Start has to finish first, because BattleShip is read right after.
    yield return StartCoroutine(base.Start());

    // Retrieve the ship size to decide which shield to use
    var shipSize = (string)BattleShip.BattleSimulationShip.ShipSize;

    // Search the good prefab that has been imported in the Unity Editor
    for (int i = 0; i < Shields.Length; ++i)
    {
      // The first entry with a matching ShipSize wins. If none matches, ShieldPrefab stays null
      // and Range keeps its previous value.
      if (Shields[i].ShipSize == shipSize)
      {
        ShieldPrefab = Shields[i].ShieldEffectPrefab;
        Range = Shields[i].Range;
        break;
      }
    }
  }

  /// <summary>
  /// Engage the specified projectile.
  /// Creates a shield around the ship which frees it from a distant projectile
  /// </summary>
  /// <param name="projectile">Projectile.</param>
  /// <returns>Response which tells if the defense has engaged the projectile.</returns>
  protected override Response Track(Projectile projectile)
  {
    Diagnostics.Assert(null != projectile);

    var distanceToShip = (projectile.transform.position - transform.position).magnitude;

    // We deflect projectiles only if they're gonna touch one of our ship, not far away from the attacked one
    if (distanceToShip <= Range)
    {
      // test : us : prevent autodestruct from being called twice in shake case
      if (BattleShip.DestructionPending) return Response.Ignore;

      // Without a prefab, or when the instance isn't a GameObject, no shield shows and the
      // projectile isn't destroyed here, yet the response below is still DealtWith.
      if (null != ShieldPrefab)
      {
        GameObject shield = Instantiate(ShieldPrefab) as GameObject;

        if (null != shield)
        {
          // The shield is centred on this defense with its rotation reset, so only the axis set
          // below orients it.
          shield.transform.parent = transform;
          shield.transform.localPosition = Vector3.zero;
          shield.transform.rotation = Quaternion.identity;

          // cache la base du shield du missile
          var fromProjectile = transform.position - projectile.transform.position;


          // The shield's right axis points from the projectile toward the ship.
          shield.transform.right = Vector3.Normalize(fromProjectile);
          // Projectile is destroyed by the laser defense (to be compliant with display with the actual duration of impact)
          projectile.Destroy(null);

          ISoundService soundService = _Services.GetService<ISoundService>();
          Diagnostics.Assert(null != soundService);
          soundService.PlaySound("BattleScenes/Defense/Shields/" + (string)Defense.DefenseModule.Name, transform.position);
        }
      }
      
      // Once inside Range the projectile counts as handled, whether or not a shield was spawned.
      return Response.DealtWith;
    }

    return Response.Tracking;
  }

  #endregion
}
