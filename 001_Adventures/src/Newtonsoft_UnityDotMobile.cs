using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Serialization;
using Steamworks;
using UnityEngine;


public class ApplicationState_OutGame : ApplicationState
{
  public static StaticString Name { get; private set; }

  protected override string RichPresenceStatus
  {
    get
    {
      return "%RichPresenceInMainMenu";
    }
  }

  /// <summary>
  /// The static constructor runs before any instance is created, so Name is set before the base
  /// constructor receives it.
  /// </summary>
  static ApplicationState_OutGame()
  {
    ApplicationState_OutGame.Name = new StaticString("ApplicationState_OutGame");
  }

  public ApplicationState_OutGame()
    : base(ApplicationState_OutGame.Name)
  {
  }

  /// <summary>
  /// The order matters. The game is released before the session, and only then are unused assets
  /// unloaded, so assets held by the released game can be freed. The view change is posted last,
  /// with the caller's parameters passed through.
  /// </summary>
  public override void Begin(params object[] parameters)
  {
    base.Begin(parameters);
    // The asserts only report a missing service. The next line still calls through the result.
    Diagnostics.Assert(null != this._Services.GetService<IGameManagementService>());
    this._Services.GetService<IGameManagementService>().ReleaseGame(null);
    Diagnostics.Assert(null != this._Services.GetService<ISessionManagementService>());
    this._Services.GetService<ISessionManagementService>().ReleaseSession();
    Resources.UnloadUnusedAssets();
    IViewService service = this._Services.GetService<IViewService>();
    Diagnostics.Assert(null != service, "Unable to get the view service.");
    service.PostViewChange(new StaticString("OutGameView"), parameters);
  }
}

[Serializable]
[XmlRoot("Credits")]
[XmlType("Credits")]
public class Credits
{
  /// <summary>
  /// Each XML element name selects its subtype. Elements keep the order they have in the file, with
  /// the different kinds mixed in one array.
  /// </summary>
  [XmlElement(Type = typeof (Credits.Heading), ElementName = "Heading")]
  [XmlElement(Type = typeof (Credits.CreditLine), ElementName = "CreditLine")]
  [XmlElement(Type = typeof (Credits.Image), ElementName = "Image")]
  [XmlElement(Type = typeof (Credits.H3), ElementName = "H3")]
  [XmlElement(Type = typeof (Credits.Paragraph), ElementName = "Paragraph")]
  [XmlElement(Type = typeof (Credits.H2), ElementName = "H2")]
  [XmlElement(Type = typeof (Credits.H1), ElementName = "H1")]
  [XmlElement(Type = typeof (Credits.H0), ElementName = "H0")]
  public Credits.Element[] Elements { get; set; }

  /// <summary>
  /// Starts empty so a Credits built in code never has a null Elements.
  /// </summary>
  public Credits()
  {
    this.Elements = new Credits.Element[0];
  }

  /// <summary>
  /// Returns null on any failure, such as a missing file (FileMode.Open throws) or malformed XML.
  /// All exceptions are swallowed, so callers must check for null.
  /// </summary>
  public static Credits Deserialize(string path)
  {
    Credits elements = (Credits) null;
    try
    {
      using (FileStream fileStream = new FileStream(path, FileMode.Open))
      {
        XmlSerializer xmlSerializer = new XmlSerializer(typeof (Credits));
        elements = (Credits) xmlSerializer.Deserialize((Stream) fileStream);
      }
    }
    catch
    {
    }
    return elements;
  }

  /// <summary>
  /// Returns null on any failure, including a null textAsset or malformed XML, because all
  /// exceptions are swallowed.
  /// </summary>
  public static Credits Deserialize(TextAsset textAsset)
  {
    Credits elements = (Credits) null;
    try
    {
      using (TextReader textReader = (TextReader) new StringReader(textAsset.text))
      {
        XmlSerializer xmlSerializer = new XmlSerializer(typeof (Credits));
        elements = (Credits) xmlSerializer.Deserialize(textReader);
      }
    }
    catch
    {
    }
    return elements;
  }

  public class Element
  {
  }

  public class Heading : Credits.Element
  {
    [XmlAttribute("Text")]
    public string Text { get; set; }

    [XmlAttribute("Weight")]
    public int Weight { get; set; }
  }

  /// <summary>
  /// The fixed Weight is set in the constructor, but a Weight attribute in the XML is applied
  /// afterwards and takes precedence.
  /// </summary>
  public class H0 : Credits.Heading
  {
    public H0()
    {
      this.Weight = 0;
    }
  }

  public class H1 : Credits.Heading
  {
    public H1()
    {
      this.Weight = 1;
    }
  }

  public class H2 : Credits.Heading
  {
    public H2()
    {
      this.Weight = 2;
    }
  }

  public class H3 : Credits.Heading
  {
    public H3()
    {
      this.Weight = 3;
    }
  }

  public class Image : Credits.Element
  {
    [XmlAttribute("Src")]
    public string Src { get; set; }
  }

  public class Paragraph : Credits.Element
  {
    [XmlAttribute("Text")]
    public string Text { get; set; }
  }

  public class CreditLine : Credits.Element
  {
    [XmlAttribute("Name")]
    public string Name { get; set; }

    [XmlAttribute("Title")]
    public string Title { get; set; }
  }
}














public class DLC
{
  /// <summary>
  /// Stands for no downloadable content in the settings that name one.
  /// </summary>
  public static readonly DLC None = new DLC();

  public static class AdmiralEdition
  {
    internal const uint SteamAppId = 208156U;

    /// <summary>
    /// Returns false when SteamApps is null, so no ownership is reported without Steam. The literal
    /// passed must match SteamAppId.
    /// </summary>
    public static bool Installed
    {
      get
      {
        SteamApps steamApps = SteamAPI.SteamApps;
        if(steamApps != null)
          return steamApps.BIsSubscribedApp(208156U);
        return false;
      }
    }
  }

  public static class EmperorEdition
  {
    /// <summary>
    /// Empty, unlike ExpansionPack, so this edition contributes no traits.
    /// </summary>
    public static string[] Traits = new String[0];
    internal const uint SteamAppId = 208155U;

    public static string FactionName
    {
      get
      {
        return string.Empty;
      }
    }

    public static string AffinityMappingName
    {
      get
      {
        return string.Empty;
      }
    }

    /// <summary>
    /// Returns false without Steam. The literal must match SteamAppId.
    /// </summary>
    public static bool Installed
    {
      get
      {
        SteamApps steamApps = SteamAPI.SteamApps;
        if (steamApps != null)
          return steamApps.BIsSubscribedApp(208155U);
        return false;
      }
    }
  }

  public static class ExpansionPack
  {
    /// <summary>
    /// Not set in this class. Activated combines it with Installed.
    /// </summary>
    public static bool IsActivated = false;
    public static string[] Traits = new String[] { "AffinityMappingHarmony", "AffinityHarmony" };
    internal const uint SteamAppId = 241430U;

    public static string FactionName
    {
      get
      {
        return "Harmony";
      }
    }

    public static string AffinityMappingName
    {
      get
      {
        return "AffinityMappingHarmony";
      }
    }

    public static string Name
    {
      get
      {
        return "Disharmony";
      }
    }

    /// <summary>
    /// Returns false without Steam. The literal must match SteamAppId.
    /// </summary>
    public static bool Installed
    {
      get
      {
        SteamApps steamApps = SteamAPI.SteamApps;
        if (steamApps != null)
          return steamApps.BIsSubscribedApp(241430U);
        return false;
      }
    }

    /// <summary>
    /// Both conditions are needed. IsActivated alone is ignored unless Steam reports the pack as
    /// owned.
    /// </summary>
    public static bool Activated
    {
      get
      {
        if (!DLC.ExpansionPack.Installed)
          return false;
        return DLC.ExpansionPack.IsActivated;
      }
    }
  }

  public static class PrimesEdition
  {
    internal const uint SteamAppId = 0U;

    public static bool Installed
    {
      get
      {
        SteamApps steamApps = SteamAPI.SteamApps;
        if (steamApps != null)
          return steamApps.BIsSubscribedApp(0U);
        return false;
      }
    }
  }
}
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
    this.attitudeModifierDatatable.Overrides.Add(typeof (SerializableList<AttitudeModifierDatatableElement>), "Elements", this.GetAttitudeModifierOverrides());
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

  private XmlAttributes GetAttitudeModifierOverrides()
  {
    XmlAttributes attrs = new XmlAttributes();
    attrs.XmlElements.Add(new XmlElementAttribute("SimpleDiplomaticAttitudeModifier", typeof (SimpleAttitudeModifierDatatableElement)));
    attrs.XmlElements.Add(new XmlElementAttribute("CustomDiplomaticAttitudeModifier", typeof (CustomAttitudeModifierDatatableElement)));
    return attrs;
  }
}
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
    this.achievementsDatatable.DeserializeFromTargetRepository("Achievement");
    // Registers this database rather than the inner table, so category queries are reachable
    // through IAchievementElementDatatable.
    this._Datatables.AddDatatable<IAchievementElementDatatable>(this);
  }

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










public class AchievementElementDatatable : Datatable<AchievementDatatableElement>, IDatatable<AchievementDatatableElement>, IAchievementElementDatatable
{
  private Dictionary<StaticString, List<AchievementDatatableElement>> achievementElementsByCategory = new Dictionary<StaticString, List<AchievementDatatableElement>>();

  /// <summary>
  /// Returns a copy of the keys in dictionary order. Categories appear only after at least one
  /// element has been added.
  /// </summary>
  public StaticString[] GetCategories()
  {
    StaticString[] array = new StaticString[this.achievementElementsByCategory.Keys.Count];
    this.achievementElementsByCategory.Keys.CopyTo(array, 0);
    return array;
  }

  /// <summary>
  /// Returns null, not an empty array, for a category that has no elements. Callers must check for
  /// it. A found list is copied, so changing the result does not touch the index.
  /// </summary>
  public AchievementDatatableElement[] GetElementsByCategory(StaticString category)
  {
    List<AchievementDatatableElement> childList;
    if (this.achievementElementsByCategory.TryGetValue(category, out childList))
      return childList.ToArray();
    return (AchievementDatatableElement[]) null;
  }

  /// <summary>
  /// Called for each element as it is loaded. The category index only skips an element already in
  /// the list, which is decided by the element's own equality. ConstructibleElementDatatable
  /// instead replaces entries that share a Name. A null Category makes the dictionary lookup throw.
  /// </summary>
  protected override void AddElement(AchievementDatatableElement dataElement)
  {
    base.AddElement(dataElement);
    List<AchievementDatatableElement> achievementDatatableElementList;
    if (!this.achievementElementsByCategory.TryGetValue(dataElement.Category, out achievementDatatableElementList))
    {
      achievementDatatableElementList = new List<AchievementDatatableElement>();
      this.achievementElementsByCategory.Add(dataElement.Category, achievementDatatableElementList);
    }
    if (achievementDatatableElementList.Contains(dataElement))
      return;
    achievementDatatableElementList.Add(dataElement);
  }
}

public class BattleCardsDatatable : Datatable<BattleCard>, IDatatable<BattleCard>, IBattleCardsDatatable
{
  public StaticString[] Families { get; internal set; }
}

public class ConstructibleElementDatatable : Datatable<ConstructibleElement>, IDatatable<ConstructibleElement>, IConstructibleElementDatatable
{
  private Dictionary<StaticString, List<ConstructibleElement>> constructibleElementsByCategory = new Dictionary<StaticString, List<ConstructibleElement>>();

  /// <summary>
  /// Returns a copy of the keys in dictionary order. A category exists only once an element has
  /// been added to it.
  /// </summary>
  public StaticString[] GetCategories()
  {
    StaticString[] array = new StaticString[this.constructibleElementsByCategory.Keys.Count];
    this.constructibleElementsByCategory.Keys.CopyTo(array, 0);
    return array;
  }

  /// <summary>
  /// Returns null, not an empty array, for an unknown category. A found list is copied.
  /// </summary>
  public ConstructibleElement[] GetConstructibleElementsByCategory(StaticString category)
  {
    List<ConstructibleElement> childList;
    if (this.constructibleElementsByCategory.TryGetValue(category, out childList))
      return childList.ToArray();
    return (ConstructibleElement[]) null;
  }

  /// <summary>
  /// Keeps the category index consistent with the base table when the same Name is loaded again,
  /// for example by a later file. The older entry is removed and the new one is appended, so a
  /// redefined element moves to the end of its category list. A null Category makes the dictionary
  /// lookup throw.
  /// </summary>
  protected override void AddElement(ConstructibleElement dataElement)
  {
    base.AddElement(dataElement);
    List<ConstructibleElement> constructibleElementList;
    if (!this.constructibleElementsByCategory.TryGetValue(dataElement.Category, out constructibleElementList))
    {
      constructibleElementList = new List<ConstructibleElement>();
      this.constructibleElementsByCategory.Add(dataElement.Category, constructibleElementList);
    }
    // Matching is by Name only. An element whose Category changed on redefinition stays listed
    // under its old category as well.
    ConstructibleElement constructibleElement = constructibleElementList.Find((Predicate<ConstructibleElement>) (constructible => constructible.Name == dataElement.Name));
    if (null != constructibleElement)
      constructibleElementList.Remove(constructibleElement);
    constructibleElementList.Add(dataElement);
  }
}
