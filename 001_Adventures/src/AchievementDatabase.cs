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
/// Wraps an AchievementElementDatatable and forwards lookups and category queries to it. The
/// database itself is what gets registered, so callers reach the table through these members.
/// </summary>
public class AchievementDatabase : _Database, IDatatable<AchievementDatatableElement>, IAchievementElementDatatable
{
  private AchievementElementDatatable achievementsDatatable = new AchievementElementDatatable();
  public List<TextAsset> AchievementsAssets = new List<TextAsset>();

  /// <summary>
  /// Keys are StaticString, so the name is converted before the lookup.
  /// </summary>
  public bool Contains(string name)
  {
    return this.achievementsDatatable.ContainsKey((StaticString) name);
  }

  public AchievementDatatableElement GetValue(string name)
  {
    // The name is passed on as a string here, while Contains converts it to StaticString first.
    return this.achievementsDatatable.GetValue(name);
  }

  public AchievementDatatableElement GetValue(string name, AchievementDatatableElement defaultValue)
  {
    return this.achievementsDatatable.GetValue(name, defaultValue);
  }

  public AchievementDatatableElement[] GetValues()
  {
    return this.achievementsDatatable.GetValues();
  }

  public StaticString[] GetCategories()
  {
    return this.achievementsDatatable.GetCategories();
  }

  public AchievementDatatableElement[] GetElementsByCategory(StaticString category)
  {
    return this.achievementsDatatable.GetElementsByCategory(category);
  }

  public bool TryGetValue(string name, out AchievementDatatableElement value)
  {
    return this.achievementsDatatable.TryGetValue(name, out value);
  }

  /// <summary>
  /// The inner table is filled before this database is registered, so registration comes only after
  /// loading has finished.
  /// </summary>
  protected override void LoadDatatables()
  {
    // Overrides and ExtraTypes must be in place before deserializing. Every subtype listed here
    // needs its element name in GetAchievementOverrides. Note that "InteractiveEventOption" maps
    // to AchievementDatatableElement_EventOption.
    this.achievementsDatatable.Overrides = new XmlAttributeOverrides();
    this.achievementsDatatable.Overrides.Add(typeof (SerializableList<AchievementDatatableElement>), "Elements", this.GetAchievementOverrides());
    this.achievementsDatatable.ExtraTypes = new Type[10]
    {
      typeof (AchievementDatatableElement_Elimination),
      typeof (AchievementDatatableElement_NarrativeEvent),
      typeof (AchievementDatatableElement_RandomEvent),
      typeof (AchievementDatatableElement_Tutorial),
      typeof (AchievementDatatableElement_Victory),
      typeof (AchievementDatatableElement_InteractiveEvent),
      typeof (AchievementDatatableElement_EventOption),
      typeof (AchievementDatatableElement_GalaxyFXEvent),
      typeof (AchievementDatatableElement_ExplorationEvent),
      typeof (AchievementDatatableElement_GameIntroduction)
    };
    // Fills the inner table that the forwarding members above read from.
    this.achievementsDatatable.DeserializeFromTargetRepository("Achievement");
    // Registers this database rather than the inner table, so category queries are reachable
    // through IAchievementElementDatatable.
    this._Datatables.AddDatatable<IAchievementElementDatatable>(this);
  }

  /// <summary>
  /// Element names are the XML tags of the Achievement data. Each name must map to exactly one
  /// subtype; two entries with the same name make the serializer fail when it is built.
  /// </summary>
  private XmlAttributes GetAchievementOverrides()
  {
    XmlAttributes attrs = new XmlAttributes();
    attrs.XmlElements.Add(new XmlElementAttribute("Elimination", typeof (AchievementDatatableElement_Elimination)));
    attrs.XmlElements.Add(new XmlElementAttribute("NarrativeEvent", typeof (AchievementDatatableElement_NarrativeEvent)));
    attrs.XmlElements.Add(new XmlElementAttribute("RandomEvent", typeof (AchievementDatatableElement_RandomEvent)));
    attrs.XmlElements.Add(new XmlElementAttribute("Tutorial", typeof (AchievementDatatableElement_Tutorial)));
    attrs.XmlElements.Add(new XmlElementAttribute("Victory", typeof (AchievementDatatableElement_Victory)));
    attrs.XmlElements.Add(new XmlElementAttribute("InteractiveEvent", typeof (AchievementDatatableElement_InteractiveEvent)));
    attrs.XmlElements.Add(new XmlElementAttribute("InteractiveEventOption", typeof (AchievementDatatableElement_EventOption)));
    attrs.XmlElements.Add(new XmlElementAttribute("GalaxyFXEvent", typeof (AchievementDatatableElement_GalaxyFXEvent)));
    attrs.XmlElements.Add(new XmlElementAttribute("ExplorationEvent", typeof (AchievementDatatableElement_ExplorationEvent)));
    attrs.XmlElements.Add(new XmlElementAttribute("GameIntroduction", typeof (AchievementDatatableElement_GameIntroduction)));
    return attrs;
  }
}
