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
/// Loads anomaly effects from the "Anomaly" repository and registers them as
/// IDatatable&lt;AnomalyEffect&gt;.
/// </summary>
public class AnomalyEffectDatabase : _Database
{
  private Datatable<AnomalyEffect> anomalyData = new Datatable<AnomalyEffect>();
  public List<TextAsset> AnomalyAssets = new List<TextAsset>();

  protected override void LoadDatatables()
  {
    this.anomalyData.DeserializeFromTargetRepository("Anomaly");
    this._Datatables.AddDatatable<IDatatable<AnomalyEffect>>(this.anomalyData);
  }
}
