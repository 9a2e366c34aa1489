using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Serialization;
using Steamworks;
using UnityEngine;

public class BattleDatabase : _Database
{
  private BattleCardsDatatable battleCards = new BattleCardsDatatable();
  private Datatable<BattleCardFamily> families = new Datatable<BattleCardFamily>();
  private Datatable<BattleSequence> battleSequences = new Datatable<BattleSequence>();
  private Datatable<BattleSequenceSubShips> battleSequencesSubShips = new Datatable<BattleSequenceSubShips>();
  private FleetSortingDatatable fleetSortings = new FleetSortingDatatable();
  private FleetTargetingDatatable fleetTargetings = new FleetTargetingDatatable();
  public List<TextAsset> BattleCardsAssets = new List<TextAsset>();
  public List<TextAsset> BattleSequencesAssets = new List<TextAsset>();
  public List<TextAsset> FleetSorting = new List<TextAsset>();
  public List<TextAsset> FleetTargeting = new List<TextAsset>();

  /// <summary>
  /// The order matters. Families are read and copied into the static BattleCard.Families only after
  /// the card table has been deserialized. While cards load, BattleCard.Families still holds its
  /// earlier value.
  /// </summary>
  protected override void LoadDatatables()
  {
    this.battleCards.DeserializeFromTargetRepository("BattleCard");
    this._Datatables.AddDatatable<IDatatable<BattleCard>>(this.battleCards);
    this.families.DeserializeFromTargetRepository("BattleCardFamily");
    this._Datatables.AddDatatable<IDatatable<BattleCardFamily>>(this.families);
    // Replaces the whole static array on every load, so it holds only the families from the latest
    // load.
    List<BattleCardFamily> battleCardFamilyList = new List<BattleCardFamily>();
    foreach (BattleCardFamily battleCardFamily in this.families.GetValues())
      battleCardFamilyList.Add(battleCardFamily);
    BattleCard.Families = battleCardFamilyList.ToArray();
    this.battleSequences.DeserializeFromTargetRepository("BattleSequence");
    this._Datatables.AddDatatable<IDatatable<BattleSequence>>(this.battleSequences);
    this.battleSequencesSubShips.DeserializeFromTargetRepository("BattleSequenceSubShips");
    this._Datatables.AddDatatable<IDatatable<BattleSequenceSubShips>>(this.battleSequencesSubShips);
    this.fleetSortings.DeserializeFromTargetRepository("FleetSorting");
    this._Datatables.AddDatatable<IFleetSortingDatatable>(this.fleetSortings);
    this.fleetTargetings.DeserializeFromTargetRepository("FleetTargeting");
    this._Datatables.AddDatatable<IFleetTargetingDatatable>(this.fleetTargetings);
  }
}
