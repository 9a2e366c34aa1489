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
/// Loads bailiff distrainees, which the data keeps under the "Agency" repository name, and
/// registers them as IDatatable&lt;BailiffDistrainee&gt;.
/// </summary>
public class AgenciesDatabase : _Database
{
  private Datatable<BailiffDistrainee> bailiffDistraineeDatatable = new Datatable<BailiffDistrainee>();
  public List<TextAsset> BailiffDistraineesAssets = new List<TextAsset>();

  protected override void LoadDatatables()
  {
    this.bailiffDistraineeDatatable.DeserializeFromTargetRepository("Agency");
    this._Datatables.AddDatatable<IDatatable<BailiffDistrainee>>(this.bailiffDistraineeDatatable);
  }
}
