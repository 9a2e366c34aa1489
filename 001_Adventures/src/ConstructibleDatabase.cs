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
/// Thin wrapper that forwards every query to the inner ConstructibleElementDatatable. The lookups
/// only return loaded data after LoadDatatables has run.
/// </summary>
public class ConstructibleDatabase : _Database, IDatatable<ConstructibleElement>, IConstructibleElementDatatable
{
  private ConstructibleElementDatatable constructibles = new ConstructibleElementDatatable();
  public List<TextAsset> ConstructibleElementAssets = new List<TextAsset>();

  public bool Contains(string name)
  {
    return this.constructibles.Contains(name);
  }

  public ConstructibleElement GetValue(string name)
  {
    return this.constructibles.GetValue(name);
  }

  public ConstructibleElement GetValue(string name, ConstructibleElement defaultValue)
  {
    return this.constructibles.GetValue(name, defaultValue);
  }

  public ConstructibleElement[] GetValues()
  {
    return this.constructibles.GetValues();
  }

  public StaticString[] GetCategories()
  {
    return this.constructibles.GetCategories();
  }

  public ConstructibleElement[] GetConstructibleElementsByCategory(StaticString category)
  {
    return this.constructibles.GetConstructibleElementsByCategory(category);
  }

  public bool TryGetValue(string name, out ConstructibleElement value)
  {
    return this.constructibles.TryGetValue(name, out value);
  }

  protected override void LoadDatatables()
  {
    // Overrides and ExtraTypes must be set before DeserializeFromTargetRepository. Each XML
    // element name maps to one subtype. A new subtype must be added both here and in
    // GetConstructibleOverrides, or its elements are not read.
    this.constructibles.Overrides = new XmlAttributeOverrides();
    this.constructibles.Overrides.Add(typeof (SerializableList<ConstructibleElement>), "Elements", this.GetConstructibleOverrides());
    // Each subtype here must also have an entry in GetConstructibleOverrides, and the reverse.
    // There are eight of each.
    this.constructibles.ExtraTypes = new Type[8]{
      typeof (ConstructibleElement_SystemImprovement),
      typeof (ConstructibleElement_SystemImprovement_Infinite),
      typeof (ConstructibleElement_SystemImprovement_Evacuation),
      typeof (ConstructibleElement_PlanetInfrastructure),
      typeof (ConstructibleElement_PlanetColonization_Colonize),
      typeof (ConstructibleElement_PlanetColonization_MoonSurvey),
      typeof (ConstructibleElement_PlanetImprovement_AnomalyReduction),
      typeof (ConstructibleElement_PlanetImprovement_TerraFormation)
    };
    this.constructibles.DeserializeFromTargetRepository("ConstructibleElement");
    // Registers this database, not the inner table, so category queries are reachable through
    // IConstructibleElementDatatable.
    this._Datatables.AddDatatable<IConstructibleElementDatatable>(this);
  }

  /// <summary>
  /// Maps each XML element name under "Elements" to the subtype it is read as. The names must match
  /// the data files exactly, because XML element names are case-sensitive. Elements whose name is
  /// not listed here are not read as constructibles.
  /// </summary>
  private XmlAttributes GetConstructibleOverrides()
  {
    XmlAttributes attrs = new XmlAttributes();
    attrs.XmlElements.Add(new XmlElementAttribute("StarSystemImprovement", typeof (ConstructibleElement_SystemImprovement)));
    attrs.XmlElements.Add(new XmlElementAttribute("StarSystemInfiniteImprovement", typeof (ConstructibleElement_SystemImprovement_Infinite)));
    attrs.XmlElements.Add(new XmlElementAttribute("StarSystemImprovementEvacuation", typeof (ConstructibleElement_SystemImprovement_Evacuation)));
    attrs.XmlElements.Add(new XmlElementAttribute("PlanetInfrastructure", typeof (ConstructibleElement_PlanetInfrastructure)));
    attrs.XmlElements.Add(new XmlElementAttribute("Colonize", typeof (ConstructibleElement_PlanetColonization_Colonize)));
    attrs.XmlElements.Add(new XmlElementAttribute("MoonSurvey", typeof (ConstructibleElement_PlanetColonization_MoonSurvey)));
    attrs.XmlElements.Add(new XmlElementAttribute("AnomalyReduction", typeof (ConstructibleElement_PlanetImprovement_AnomalyReduction)));
    attrs.XmlElements.Add(new XmlElementAttribute("TerraFormation", typeof (ConstructibleElement_PlanetImprovement_TerraFormation)));
    return attrs;
  }
}
