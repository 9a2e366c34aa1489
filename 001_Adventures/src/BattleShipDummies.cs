using UnityEngine;

/// <summary>
/// BattleShipDummies.
/// Sets ship's locations to spawn impacts, explosions...
/// </summary>
public class BattleShipDummies : _Behaviour
{
  #region Preview Members

  /// <summary>
  /// All damages locations.
  /// </summary>
  public BattleShipDummy[] Damages = new BattleShipDummy[0];

  /// <summary>
  /// All engines locations.
  /// </summary>
  public BattleShipDummy[] Engines = new BattleShipDummy[0];

  /// <summary>
  /// All explosions locations.
  /// </summary>
  public BattleShipDummy[] Explosions = new BattleShipDummy[0];

  /// <summary>
  /// All impacts locations.
  /// </summary>
  public BattleShipDummy[] Impacts = new BattleShipDummy[0];

  /// <summary>
  /// All weapons locations.
  /// </summary>
  public BattleShipDummy[] Weapons = new BattleShipDummy[0];

  #endregion
}
