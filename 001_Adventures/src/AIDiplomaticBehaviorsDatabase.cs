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
/// Loads the three diplomacy tables (attitudes, attitude modifiers and diplomatic behaviors), each
/// from its own repository name, and registers each under its element interface.
/// </summary>
public class AIDiplomaticBehaviorsDatabase : _Database
{
  private Datatable<AttitudeDatatableElement> attitudeDatatable = new Datatable<AttitudeDatatableElement>();
  private Datatable<AttitudeModifierDatatableElement> attitudeModifierDatatable = new Datatable<AttitudeModifierDatatableElement>();
  private Datatable<DiplomaticBehaviorDatatableElement> diplomaticBehaviorsDatatable = new Datatable<DiplomaticBehaviorDatatableElement>();
  public List<TextAsset> AttitudeAssets = new List<TextAsset>();
  public List<TextAsset> AttitudeModifierAssets = new List<TextAsset>();
  public List<TextAsset> DiplomaticBehaviorsAssets = new List<TextAsset>();

  protected override void LoadDatatables()
  {
    this.LoadAttitudeDatatable();
    this.LoadAttitudeModifierDatatable();
    this.LoadDiplomaticBehaviorsDatatable();
  }

  private void LoadAttitudeDatatable()
  {
    this.attitudeDatatable.DeserializeFromTargetRepository("DiplomaticAttitude");
    this._Datatables.AddDatatable<IDatatable<AttitudeDatatableElement>>(this.attitudeDatatable);
  }

  private void LoadAttitudeModifierDatatable()
  {
    // Overrides must be set before deserializing. SimpleDiplomaticAttitudeModifier and
    // CustomDiplomaticAttitudeModifier elements become the two subtypes listed in ExtraTypes.
    this.attitudeModifierDatatable.Overrides = new XmlAttributeOverrides();
    // The "Elements" member of the serialized list takes its element names from
    // GetAttitudeModifierOverrides. An element with any other name is not read as a modifier.
    this.attitudeModifierDatatable.Overrides.Add(typeof (SerializableList<AttitudeModifierDatatableElement>), "Elements", this.GetAttitudeModifierOverrides());
    // Keep this list in step with the element names mapped in GetAttitudeModifierOverrides.
    this.attitudeModifierDatatable.ExtraTypes = new Type[2]
    {
      typeof (SimpleAttitudeModifierDatatableElement),
      typeof (CustomAttitudeModifierDatatableElement)
    };
    this.attitudeModifierDatatable.DeserializeFromTargetRepository("DiplomaticAttitudeModifier");
    this._Datatables.AddDatatable<IDatatable<AttitudeModifierDatatableElement>>(this.attitudeModifierDatatable);
  }

  private void LoadDiplomaticBehaviorsDatatable()
  {
    this.diplomaticBehaviorsDatatable.DeserializeFromTargetRepository("DiplomaticBehavior");
    this._Datatables.AddDatatable<IDatatable<DiplomaticBehaviorDatatableElement>>(this.diplomaticBehaviorsDatatable);
  }

  /// <summary>
  /// Maps the two XML element names to their element types. The names must match the data's tags
  /// exactly, since XML names are case-sensitive.
  /// </summary>
  private XmlAttributes GetAttitudeModifierOverrides()
  {
    XmlAttributes attrs = new XmlAttributes();
    attrs.XmlElements.Add(new XmlElementAttribute("SimpleDiplomaticAttitudeModifier", typeof (SimpleAttitudeModifierDatatableElement)));
    attrs.XmlElements.Add(new XmlElementAttribute("CustomDiplomaticAttitudeModifier", typeof (CustomAttitudeModifierDatatableElement)));
    return attrs;
  }
}
