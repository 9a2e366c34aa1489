using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Serialization;
using Steamworks;
using UnityEngine;

/// <summary>
/// Loads ship alterations from the "ShipAlteration" repository and registers them as
/// IDatatable&lt;AlterationData&gt;.
/// </summary>
public class AlterationDatabase : _Database
{
  private Datatable<AlterationData> alterationData = new Datatable<AlterationData>();
  public List<TextAsset> AlterationAssets = new List<TextAsset>();

  protected override void LoadDatatables()
  {
    this.alterationData.DeserializeFromTargetRepository("ShipAlteration");
    this._Datatables.AddDatatable<IDatatable<AlterationData>>(this.alterationData);
  }
}
