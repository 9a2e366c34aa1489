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
/// Loads the AI's star system assignations from the "StarSystemAssignation" repository and
/// registers them as IDatatable&lt;AIStarSystemAssignation&gt;.
/// </summary>
public class AIStarSystemAssignationDatabase : _Database
{
  private Datatable<AIStarSystemAssignation> starSystemAssignationDatatable = new Datatable<AIStarSystemAssignation>();
  public List<TextAsset> AIStarSystemAssignationAssets = new List<TextAsset>();

  protected override void LoadDatatables()
  {
    this.LoadDiplomaticBehaviorsDatatable();
  }

  /// <summary>
  /// Loads the StarSystemAssignation table despite the method name.
  /// </summary>
  private void LoadDiplomaticBehaviorsDatatable()
  {
    this.starSystemAssignationDatatable.DeserializeFromTargetRepository("StarSystemAssignation");
    this._Datatables.AddDatatable<IDatatable<AIStarSystemAssignation>>(this.starSystemAssignationDatatable);
  }
}
