using System;
using UnityEngine;

/// <summary>
/// BattleShipDummy.
/// Contains ship's damage/engine/explosion...
/// </summary>
[System.Serializable]
public class BattleShipDummy
{
  /// <summary>
  /// Gets the tag.
  /// </summary>
  /// <value>The tag.</value>
  public string Tag { get { return this.tag; } }

  /// <summary>
  /// The transform.
  /// </summary>
  public Transform Transform;

  /// <summary>
  /// The alt transform.
  /// </summary>
  public Transform AltTransform;

  /// <summary>
  /// The tag.
  /// </summary>
  public string tag = string.Empty;
}
