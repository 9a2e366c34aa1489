using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Serialization;
using Steamworks;
using UnityEngine;

public class BattleCardsDatatable : Datatable<BattleCard>, IDatatable<BattleCard>, IBattleCardsDatatable
{
  /// <summary>
  /// Only code in the same assembly can set it; to everyone else it is read-only.
  /// </summary>
  public StaticString[] Families { get; internal set; }
}
