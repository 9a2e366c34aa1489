using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Serialization;
using Steamworks;
using UnityEngine;

public class AIParametersDatabase : _Database, IDatatable<AIParametersDatatableElement>, IAIParametersDatatable
{
  private Datatable<AIParametersDatatableElement> aiParametersDatatable = new Datatable<AIParametersDatatableElement>();
  private string AIParameterPath;

  public bool Contains(string name)
  {
    return this.aiParametersDatatable.Contains(name);
  }

  public AIParametersDatatableElement GetValue(string name)
  {
    return this.aiParametersDatatable.GetValue(name);
  }

  public AIParametersDatatableElement GetValue(string name, AIParametersDatatableElement defaultValue)
  {
    return this.aiParametersDatatable.GetValue(name, defaultValue);
  }

  public AIParametersDatatableElement[] GetValues()
  {
    return this.aiParametersDatatable.GetValues();
  }

  public bool TryGetValue(string name, out AIParametersDatatableElement value)
  {
    return this.aiParametersDatatable.TryGetValue(name, out value);
  }

  /// <summary>
  /// The folder is chosen only on the first load, while AIParameterPath is empty. Toggling the
  /// expansion later does not switch folders. Either folder may be missing, in which case it is
  /// skipped.
  /// </summary>
  protected override void LoadDatatables()
  {
    if (string.IsNullOrEmpty(this.AIParameterPath))
    {
      if (DLC.ExpansionPack.Activated)
        this.AIParameterPath = "Public_xp1/AI/Parameters/";
      else
        this.AIParameterPath = "Public/AI/Parameters/";
    }
    Diagnostics.LogWarning("***** " + this.AIParameterPath);
    if (Directory.Exists(this.AIParameterPath))

    {
      foreach (string file in Directory.GetFiles(this.AIParameterPath, "*.xml"))
         this.aiParametersDatatable.Deserialize(file);
    }
    // The modified folder is read after the base folder, so its files are deserialized last.
    // Directory.GetFiles gives no guaranteed order within a folder.
    string fullModifiedPath = Application.Path.GetFullModifiedPath(this.AIParameterPath);
    if (Directory.Exists(fullModifiedPath))

    {
      foreach (string file in Directory.GetFiles(fullModifiedPath, "*.xml"))
         this.aiParametersDatatable.Deserialize(file);
    }
    // Registers this wrapper rather than the inner table, so lookups through
    // IAIParametersDatatable go through the methods above.
    this._Datatables.AddDatatable<IAIParametersDatatable>(this);
  }
}
