/*
 * Holds one empire's state and coordinates its fixed set of departments, which the constructor
 * creates and keys by concrete type. The bound Player decides the player type. That type selects
 * game speed and difficulty factors, which are applied to the simulation object, personalities and
 * game registry, and undone before each reapplication. Each turn phase runs every agency in
 * repeated passes until none defers, then refreshes simulation properties; BeginTurnAsync also
 * mails victory progress. Bind, Rebind and Unbind pass player changes down to the agencies and
 * scoring, and ReadXml restores the saved elements in whatever order they appear.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

using UnityEngine;

public class Empire : SimulationObjectWrapper, IDisposable
{
    #region Fields

    /// <summary>
    /// Saved as a "0x"-prefixed hexadecimal attribute of the Bits element and parsed back as base
    /// 16.
    /// </summary>
    public BitField AllianceBits;

    /// <summary>
    /// Keyed by each department's concrete type, so GetAgency finds a department only by that exact
    /// type; Dispose sets it to null.
    /// </summary>
    private Dictionary<Type /* agency type*/, Agency> agencies = new Dictionary<Type, Agency>();
    /// <summary>
    /// Victory kinds not yet announced for this empire. BeginTurnAsync removes each one after
    /// mailing it, so each is sent at most once for this instance.
    /// </summary>
    private readonly List<StaticString> victoryProgressNotificationsStillToCheck;
    private List<GameFactor> appliedGameFactors = new List<GameFactor>();
    /// <summary>
    /// Seed for the still-to-check list in the constructor; the array itself is never modified.
    /// </summary>
    private readonly StaticString[] victoryProgressNotificationsToHandle = new StaticString[]{new StaticString("ScoreVictory"),
                                                                                     new StaticString("SupremacyVictory"),
                                                                                     new StaticString("ExpansionVictory"),
                                                                                     new StaticString("ScientificVictory"),
                                                                                     new StaticString("WonderVictory"),
                                                                                    new StaticString("EconomicVictory"),
                                                                                    new StaticString("DiplomaticVictory"),
                                                                                };
    /// <summary>
    /// -1 is the value before any target is set, and loading an SA element resets all four to -1.
    /// </summary>
    private int targetTechDiplomacy = -1;
    private int targetTechExpansion = -1;
    private int targetTechScience = -1;
    private int targetTechWarfare = -1;
    private bool homeSystemHasBeenLost;
    private bool foodImprovementBuilt;
    private int numberOfTechReceived;
    private int numberOfTechGiven;
    private StaticString homeSystemStartingPlanetType;

    private static Dictionary<string, int> specialTechRequirements;
    #endregion
    #region Properties

    /// <summary>
    /// Every department is created and registered under its own type before the loop gives each one
    /// this empire, so agencies exist but stay unbound until Bind(Player). Index starts at -1,
    /// which BeginTurnAsync treats as having no slot, so it sends no victory mail.
    /// </summary>
    public Empire()
    {
        this.DepartmentOfCommerce = new DepartmentOfCommerce();
        this.agencies.Add(typeof(DepartmentOfCommerce), this.DepartmentOfCommerce);
        this.DepartmentOfDefense = new DepartmentOfDefense();
        this.agencies.Add(typeof(DepartmentOfDefense), this.DepartmentOfDefense);
        this.DepartmentOfIndustry = new DepartmentOfIndustry();
        this.agencies.Add(typeof(DepartmentOfIndustry), this.DepartmentOfIndustry);
        this.DepartmentOfScience = new DepartmentOfScience();
        this.agencies.Add(typeof(DepartmentOfScience), this.DepartmentOfScience);
        this.DepartmentOfTheInterior = new DepartmentOfTheInterior();
        this.agencies.Add(typeof(DepartmentOfTheInterior), this.DepartmentOfTheInterior);
        this.DepartmentOfTheTreasury = new DepartmentOfTheTreasury();
        this.agencies.Add(typeof(DepartmentOfTheTreasury), this.DepartmentOfTheTreasury);
        this.DepartmentOfTransportation = new DepartmentOfTransportation();
        this.agencies.Add(typeof(DepartmentOfTransportation), this.DepartmentOfTransportation);
        this.DepartmentOfEducation = new DepartmentOfEducation();
        this.agencies.Add(typeof(DepartmentOfEducation), this.DepartmentOfEducation);
        this.DepartmentOfForeignAffairs = new DepartmentOfForeignAffairs();
        this.agencies.Add(typeof(DepartmentOfForeignAffairs), this.DepartmentOfForeignAffairs);
        foreach (Agency agency in this.Agencies)
        {
            agency.Empire = this;
        }
        Index = -1;
        this.EmpirePlayerType = PlayerType.Unknown;
        this.Scoring = new Scoring();
        this.PersonalityController = new PersonalityController();
        this.victoryProgressNotificationsStillToCheck = new List<StaticString>(this.victoryProgressNotificationsToHandle);
    }

    public int TargetTechExpansion
    {
        get
        {
            return this.targetTechExpansion;
        }
        set
        {
            this.targetTechExpansion = value;
        }
    }

    public int TargetTechDiplomacy
    {
        get
        {
            return this.targetTechDiplomacy;
        }
        set
        {
            this.targetTechDiplomacy = value;
        }
    }

    public int TargetTechScience
    {
        get
        {
            return this.targetTechScience;
        }
        set
        {
            this.targetTechScience = value;
        }
    }

    public int TargetTechWarfare
    {
        get
        {
            return this.targetTechWarfare;
        }
        set
        {
            this.targetTechWarfare = value;
        }
    }

    public StaticString HomeSystemStartingPlanetType
    {
        get
        {
            return homeSystemStartingPlanetType;
        }
        set
        {
            homeSystemStartingPlanetType = value;
        }
    }
    public bool HomeSystemHasBeenLost
    {
        get
        {
            return homeSystemHasBeenLost;
        }
        set
        {
            homeSystemHasBeenLost = value;
        }
    }
    public bool FoodImprovementBuilt
    {
        get
        {
            return foodImprovementBuilt;
        }
        set
        {
            foodImprovementBuilt = value;
        }
    }

    public int SystemPurifiedCount
    {
        get; set;
    }

    public int HomeSystemsCapturedDuringCurrentTurn
    {
        get; set;
    }

    public int NumberOfTechReceived
    {
        get { return numberOfTechReceived; }
        set { numberOfTechReceived = value; }
    }

    public int NumberOfTechGiven
    {
        get { return numberOfTechGiven; }
        set { numberOfTechGiven = value; }
    }

    /// <summary>
    /// Live view of the dictionary values; no member but the constructor adds to it.
    /// </summary>
    public IEnumerable<Agency> Agencies
    {
        get
        {
            return this.agencies.Values;
        }
    }
    /// <summary>
    /// One bit per empire index: Index 3 gives 1 &lt;&lt; 3 = 8.
    /// </summary>
    public int Bit
    {
        get
        {
            return (1 << Index);
        }
    }

    /// <summary>
    /// Falls back to white while no player is bound.
    /// </summary>
    public Color Color
    {
        get
        {
            if (Player != null)
            {
                return (this.Player.Color);
            }

            return (Color.white);
        }
    }

    public DepartmentOfCommerce DepartmentOfCommerce
    {
        get; private set;
    }

    public DepartmentOfDefense DepartmentOfDefense
    {
        get; private set;
    }

    public DepartmentOfEducation DepartmentOfEducation
    {
        get; private set;
    }
    public DepartmentOfForeignAffairs DepartmentOfForeignAffairs
    {
        get; private set;
    }

    public DepartmentOfIndustry DepartmentOfIndustry
    {
        get; private set;
    }

    public DepartmentOfScience DepartmentOfScience
    {
        get; private set;
    }

    public DepartmentOfTheInterior DepartmentOfTheInterior
    {
        get; private set;
    }

    public DepartmentOfTheTreasury DepartmentOfTheTreasury
    {
        get; private set;
    }

    public DepartmentOfTransportation DepartmentOfTransportation
    {
        get; private set;
    }

    public Galaxy Galaxy
    {
        get;
        set;
    }

    public int Index
    {
        get;
        set;
    }

    public StarSystem HomeSystem
    {
        get;
        set;
    }

    public Player Player
    {
        get; private set;
    }

    public PersonalityController PersonalityController
    {
        get; private set;
    }

    public AI EmpireAI
    {
        get;
        set;
    }


    public AI AI
    {
        get;
        set;
    }

    public Scoring Scoring
    {
        get; private set;
    }

    public PlayerType EmpirePlayerType
    {
        get; private set;
    }

    /// <summary>
    /// Pending player type. RefreshPlayerType applies it and resets it to Unknown, while Bind and
    /// Unbind copy it straight into EmpirePlayerType.
    /// </summary>
    public PlayerType NewEmpirePlayerType
    {
        get; set;
    }

    /// <summary>
    /// True exactly when the simulation object carries a descriptor of type Elimination.
    /// </summary>
    public bool IsEliminated
    {
        get
        {
            return !(null == SimulationObject.GetDescriptorFromType("Elimination"));
        }
    }

    #endregion


    #region Methods

    /// <summary>
    /// The controller is marked not ready for the whole phase and ready again at the end. Any
    /// pending player type is applied first, so this turn's agencies see the current game factors.
    /// </summary>
    public IEnumerator BeginTurnAsync()
    {
        Player.PlayerController.Ready = false;
        this.RefreshPlayerType();
        int pass = 0;
        bool deferred = false;
        // Passes repeat while any agency returns true, and every agency is called on every pass,
        // not only the one that deferred. If one agency defers on pass 0 and none defer on pass 1,
        // all agencies run with pass 0 and then with pass 1, with one yield after each pass.
        do
        {
            deferred = false;
            foreach (Agency agency in Agencies)
            {
                deferred |= agency.BeginTurn(pass);
            }
            yield return null;
            pass++;
        } while (deferred);

        // Refreshing after all passes makes property values reflect every agency's work for the
        // phase.
        SimulationObject.RefreshProperties();

        // Runs on every begin turn while the empire stays eliminated, not only on the turn
        // elimination happens.
        if (IsEliminated)
        {
            Diagnostics.Assert(AchievementManager.Instance != null);
            AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_NarrativeEvent.EmpireDeath, this, null);
        }

        //VictoryProgress Notifications
        if (this.Index != -1)
        {
            // Reached only by empires with an assigned Index; both services are required here.
            IGameService gameService = _Services.GetService<IGameService>();
            ISessionService sessionService = _Services.GetService<ISessionService>();
            Diagnostics.Assert(gameService != null);
            Diagnostics.Assert(sessionService != null);
            // Iterating a snapshot lets sent notifications be removed from the live list without
            // disturbing the loop index.
            StaticString[] victoryProgressNotificationsStillToCheckEnumeration = this.victoryProgressNotificationsStillToCheck.ToArray();
            int i = 0;
            while (i < victoryProgressNotificationsStillToCheckEnumeration.Length)
            {
                string notification = victoryProgressNotificationsStillToCheckEnumeration[i];
                if (gameService.Game.VictoryController.CanNotifyVictoryConditionForEmpire(notification, this))
                {
                    // The body is "index,victory", e.g. "2,ScoreVictory" for empire 2. The mail
                    // goes from this empire to the local player's empire through this player's
                    // mailbox.
                    string completedBody = string.Format("{0},{1}", this.Index, notification);
                    //Create the mail
                    Mail mail = new Mail(Index, sessionService.LocalPlayer.Empire.Index, "Event.VictoryProgressNotification", completedBody);
                    this.Player.PlayerController.Mailbox.Send(mail);
                    this.victoryProgressNotificationsStillToCheck.Remove(notification);
                }
                i++;
            }
        }

        // Reset at each begin turn, so the count covers captures made until the next
        // BeginTurnAsync.
        HomeSystemsCapturedDuringCurrentTurn = 0;

        Player.PlayerController.Ready = true;
    }

    /// <summary>
    /// Does nothing unless a new type is pending. EmpirePlayerType must change before
    /// RefreshGameSpeedAndDifficulty, because that method picks difficulty factors by comparing
    /// their Target with EmpirePlayerType's name.
    /// </summary>
    public void RefreshPlayerType()
    {
        if (PlayerType.Unknown != NewEmpirePlayerType)
        {
            EmpirePlayerType = NewEmpirePlayerType;
            RefreshGameSpeedAndDifficulty();
            NewEmpirePlayerType = PlayerType.Unknown;

            RefreshProperties(false);
        }
    }

    /// <summary>
    /// Refuses a second player with an error and false. Otherwise it applies the computed player
    /// type at once, binds every agency and then scoring. NewEmpirePlayerType stays set, so the
    /// next RefreshPlayerType applies the same type again and reloads the game factors.
    /// </summary>
    public bool Bind(Player player)
    {
        if (Player != null)
        {
            #region Logging
            Diagnostics.LogError("[Empire] Bind: attempting to bind a new player while another was already bound.");
            #endregion
            return false;
        }

        Player = player;
        RefreshEmpirePlayerType();
        EmpirePlayerType = NewEmpirePlayerType;

        foreach (Agency agency in Agencies)
        {
            agency.Bind();
        }

        Scoring.Bind(this);
        return true;
    }

    /// <summary>
    /// Only stores the result as pending; the caller either applies it now or leaves it for
    /// RefreshPlayerType.
    /// </summary>
    public void RefreshEmpirePlayerType()
    {
        NewEmpirePlayerType = ComputeEmpirePlayerType();
    }

    /// <summary>
    /// Simulation properties are updated before the passes and refreshed after them. Then only an
    /// AI_Empire controller gets its attitude layer updated.
    /// </summary>
    public IEnumerator EndTurnAsync()
    {

        SimulationObject.UpdateProperties();
        int pass = 0;
        bool deferred = false;
        do
        {
            deferred = false;
            foreach (Agency agency in Agencies)
            {
                deferred |= agency.EndTurn(pass);
            }
            yield return null;
            pass++;
        } while (deferred);

        SimulationObject.RefreshProperties();

        AI_Empire aiEmpire = EmpireAI as AI_Empire;
        if (aiEmpire != null)
        {
            aiEmpire.AttitudeLayer.EndTurnUpdate();
        }
    }

    /// <summary>
    /// Same deferred-pass scheme as BeginTurnAsync, with FinishTurn as the per-agency step.
    /// </summary>
    public IEnumerator FinishTurnAsync()
    {
        int pass = 0;
        bool deferred = false;
        do
        {
            deferred = false;
            foreach (Agency agency in Agencies)
            {
                deferred |= agency.FinishTurn(pass);
            }
            yield return null;
            pass++;
        } while (deferred);

        SimulationObject.RefreshProperties();
    }

    /// <summary>
    /// Calls each agency once with no deferral and yields a single time.
    /// </summary>
    public IEnumerator PostBeginTurnAsync()
    {
        foreach (Agency agency in Agencies)
        {
            agency.PostBeginTurn();
        }
        yield return null;
    }

    /// <summary>
    /// Exact-type lookup. The keys are the concrete department types registered in the constructor,
    /// so a base type, an interface or an unknown type returns null.
    /// </summary>
    public Agency GetAgency(System.Type type)
    {
        Agency agency = null;
        if (this.agencies.TryGetValue(type, out agency))
        {
            return agency;
        }
        return null;
    }

    /// <summary>
    /// Same lookup as GetAgency(Type), with the result cast to T.
    /// </summary>
    public T GetAgency<T>() where T : Agency
    {
        Agency agency = null;
        if (this.agencies.TryGetValue(typeof(T), out agency))
        {
            return agency as T;
        }
        return null;
    }

    /// <summary>
    /// Reads child elements in any order and dispatches on their names; an empty Empire element is
    /// skipped whole. Galaxy must already be set before a HomeSystem element is read, and unknown
    /// elements are logged and skipped.
    /// </summary>
    public override void ReadXml(XmlReader reader)
    {
        if (false == reader.IsEmptyElement)
        {
            reader.ReadStartElement();
            while (XmlNodeType.Element == reader.NodeType)
            {
                switch (reader.Name)
                {
                    case "Agencies":
                        reader.ReadStartElement("Agencies");
                        reader.MoveToContent();
                        // If the current element is not an Agency, ReadToNextSibling moves to the
                        // next Agency sibling. The loop ends once neither condition holds.
                        while (XmlNodeType.Element == reader.NodeType
                            && ("Agency" == reader.Name || reader.ReadToNextSibling("Agency")))
                        {
                            reader.MoveToContent();

                            string agencyName = reader.GetAttribute("Name");
                            string agencyClass = reader.GetAttribute("Class");

                            #region Logging

                            Diagnostics.Log("[Empire] ReadXml: reading 'Agency' of class '" + agencyClass + "'...");

                            #endregion
                            // Agencies are matched on their Name attribute, not Class. An empty
                            // element, or one with no matching agency, is skipped so the reader
                            // moves on to the next sibling.
                            if (false == reader.IsEmptyElement)
                            {
                                Agency agency = null;
                                foreach (Agency empireAgency in this.Agencies)
                                {
                                    if (empireAgency.Name == agencyName)
                                    {
                                        agency = empireAgency;
                                        agency.ReadXml(reader);
                                        break;
                                    }
                                }

                                if (null == agency)
                                {
                                    #region Logging

                                    Diagnostics.LogError("[Empire] ReadXml: unable to retrieve matching agency in empire's collection.");

                                    #endregion
                                    reader.Skip();
                                }
                            }
                            else
                            {
                                reader.Skip();
                            }
                        }
                        reader.ReadEndElement();
                        break;
                    case "Bits":
                        reader.MoveToContent();
                        // The base-16 conversion accepts the "0x" prefix that WriteXml adds.
                        AllianceBits.Bits = Convert.ToUInt32(reader.GetAttribute("Alliance"), 16);
                        reader.Skip();
                        break;
                    case "HomeSystem":
                        reader.MoveToContent();

                        // Index into Galaxy.StarSystems, as written by WriteXml from
                        // HomeSystem.Index.
                        int homeSystemIndex = Convert.ToInt32(reader.GetAttribute("Index"));
                        Diagnostics.Assert(0 <= homeSystemIndex && homeSystemIndex < Galaxy.StarSystems.Length,
                                           "[Empire] ReadXml: home system index (" + homeSystemIndex + ") is out of range (" + Galaxy.StarSystems.Length + ").");
                        Diagnostics.Assert(Galaxy.StarSystems[homeSystemIndex] != null);

                        HomeSystem = Galaxy.StarSystems[homeSystemIndex];
                        reader.Skip();
                        break;
                    case "Simulation":
                        // A fresh simulation object gets the ClassEmpire descriptor before the
                        // base reader fills it; a missing descriptor is only logged.
                        SimulationObject = new SimulationObject("Empire");

                        IDatatable<SimulationObjectDescriptor> simulationObjectDescriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
                        Diagnostics.Assert(simulationObjectDescriptorDatatable != null);
                        SimulationObjectDescriptor empireDescriptor;
                        if (simulationObjectDescriptorDatatable.TryGetValue("ClassEmpire", out empireDescriptor))
                        { 
                            SimulationObject.AddDescriptor(empireDescriptor);
                        }
                        else
                        {
                            Diagnostics.LogError("[Empire] ReadXml: cannot find the empire class descriptor.");
                        }

                        base.ReadXml(reader);
                        break;
                    case "AI_Master":
                        if (false == reader.IsEmptyElement)
                        {
                            Session session = _Services.GetService<ISessionManagementService>().Session;
                            // Master AI state is loaded only in single-player sessions or on the
                            // host; other clients skip the element entirely.
                            if ((SessionMode.Single == session.SessionMode) || session.Hosting)
                            {
                                AI = new AI_Master(this);
                                AI.ReadXml(reader);
                            }
                            else
                            {
                                // We are in multiplayer, and not the server, lets skip the AI parsing. This avoid neeing a ScriptEnv on the clients.
                                reader.Skip();
                            }
                        }
                        else
                        {
                            reader.Skip();
                        }
                        break;
                    case "AI_Pirate":
                        if (false == reader.IsEmptyElement)
                        {
                            AI = new AI_Pirate(this);
                            AI.ReadXml(reader);
                        }
                        else
                        {
                            reader.Skip();
                        }
                        break;
                    case "AI_Empire":
                        if (false == reader.IsEmptyElement)
                        {
                            this.EmpireAI = new AI_Empire(this);
                            this.EmpireAI.ReadXml(reader);
                        }
                        else
                        {
                            reader.Skip();
                        }
                        break;
                    case "Personalities":
                        if (false == reader.IsEmptyElement)
                        {
                            this.PersonalityController.ReadXml(reader);
                        }
                        else
                        {
                            reader.Skip();
                        }
                        break;
                    case "SA":
                        // On a missing or malformed F, H, TR or TG attribute, TryParse writes
                        // false or 0 into its out argument, and SPT is taken as read. The four
                        // target tech values are not part of this element and are reset to -1
                        // here.
                        foodImprovementBuilt = true;
                        homeSystemHasBeenLost = true;
                        numberOfTechGiven = 0;
                        numberOfTechReceived = 0;
                        targetTechDiplomacy = -1;
                        targetTechExpansion = -1;
                        targetTechScience = -1;
                        targetTechWarfare = -1;
                        homeSystemStartingPlanetType = StaticString.Empty;
                        Boolean.TryParse(reader.GetAttribute("F"), out foodImprovementBuilt);
                        Boolean.TryParse(reader.GetAttribute("H"), out homeSystemHasBeenLost);
                        Int32.TryParse(reader.GetAttribute("TR"), NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out numberOfTechReceived);
                        Int32.TryParse(reader.GetAttribute("TG"), NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out numberOfTechGiven);
                        homeSystemStartingPlanetType = reader.GetAttribute("SPT");
                        reader.Skip();
                        break;
                    default:
                        Diagnostics.LogWarning("[Empire] ReadXml: skiping unhandled empire element '" + reader.Name + "'...");
                        reader.Skip();
                        break;
                }

                // Skips whitespace so the loop condition sees the next element or the closing tag.
                reader.MoveToContent();
            }
            reader.ReadEndElement();
            reader.MoveToContent();
        }
        else
        {
            reader.Skip();
        }
    }

    /// <summary>
    /// Accepts only the player already bound. It recomputes the pending player type, which the next
    /// RefreshPlayerType applies, and has every agency rebind to that player's current controller.
    /// </summary>
    public bool Rebind(Player player)
    {
        // Warning: This method will not work when multiple players are assigned to the same empire

        if (player != Player)
        {
            #region Logging

            Diagnostics.LogError("[Empire] Rebind: attempting to rebind to a player that is not the bound one.");

            #endregion
            return false;
        }

        RefreshEmpirePlayerType();

        foreach (Agency agency in Agencies)
        {
            agency.Rebind();
        }

        return true;
    }

    /// <summary>
    /// Forwards the frame update to each agency; the empire itself changes nothing here.
    /// </summary>
    public void Update()
    {
        foreach (Agency agency in Agencies)
        {
            agency.Update();
        }
    }

    /// <summary>
    /// Agencies are unbound only when a player was bound. With Player null, ComputeEmpirePlayerType
    /// yields Unknown, so both the pending and the current player types end as Unknown.
    /// </summary>
    public void Unbind()
    {
        Scoring.Unbind();

        if (Player != null)
        {
            foreach (Agency agency in Agencies)
            {
                agency.Unbind();
            }
        }

        Player = null;

        RefreshEmpirePlayerType();
        EmpirePlayerType = NewEmpirePlayerType;
    }

    /// <summary>
    /// Game factors are reapplied for the current EmpirePlayerType before the agencies run their
    /// own post-load steps.
    /// </summary>
    public void PostSerialization()
    {
        // Refresh the game speed and difficulty.
        RefreshGameSpeedAndDifficulty();

        foreach (Agency agency in Agencies)
        {
            agency.PostSerialization();
        }
    }

    /// <summary>
    /// Ratio of this empire's score to the highest score among the other empires, clamped to 0..1.
    /// A score of 30 against a best rival of 60 gives 0.5, 90 against 60 gives 1, and if no other
    /// empire scores above 0 the result is 0. Other empires are told apart by array position, so
    /// Index must equal this empire's slot in Galaxy.Empires.
    /// </summary>
    public float ComputeScoreInfluence(StaticString scoreType)
    {
        IGameService gameService = _Services.GetService<IGameService>();
        float maximumScoreButMineInTheEmpires = (float)(0);
        Empire[] empires = gameService.Game.Galaxy.Empires;
        for (int i = 0; i < empires.Length; i++)
        {
            Empire empire = empires[i];
            float empireScore = empire.Scoring.GetScore(scoreType);
            if (i != Index && empireScore > maximumScoreButMineInTheEmpires)
            {
                maximumScoreButMineInTheEmpires = empireScore;
            }
        }
        float myScore = this.Scoring.GetScore(scoreType);
        float influence = 0;
        if (maximumScoreButMineInTheEmpires > 0)
        {
            influence = Mathf.Clamp01(myScore / maximumScoreButMineInTheEmpires);
        }
        return influence;
    }

    /// <summary>
    /// The Index goes on the outer element as an attribute.
    /// </summary>
    public override void WriteOuterXml(XmlWriter writer, string elementName = null)
    {
        Diagnostics.Assert(writer != null);
        writer.WriteStartElement((string.IsNullOrEmpty(elementName)) ? "Empire" : elementName);
        writer.WriteAttributeString("Index", Index.ToString());
        WriteXml(writer);
        writer.WriteEndElement();
    }

    /// <summary>
    /// Writes base content, an optional HomeSystem, Bits, Agencies, SA, the AI, AI_Empire, then
    /// personality data. ReadXml dispatches on element names, so it does not depend on this order.
    /// </summary>
    public override void WriteXml(XmlWriter writer)
    {
        Diagnostics.Assert(writer != null);
        base.WriteXml(writer);

        if (HomeSystem != null)
        {
            writer.WriteStartElement("HomeSystem");
            writer.WriteAttributeString("Index", HomeSystem.Index.ToString());
            writer.WriteEndElement();
        }

        writer.WriteStartElement("Bits");
        writer.WriteAttributeString("Alliance", "0x" + AllianceBits.ToStringHexadecimal());
        writer.WriteEndElement();

        writer.WriteStartElement("Agencies");
        foreach (Agency agency in Agencies)
        {
            agency.WriteOuterXml(writer);
        }
        writer.WriteEndElement();
        writer.WriteStartElement("SA");
        {
            // Invariant formatting keeps these values readable by the invariant-culture parsing in
            // ReadXml.
            writer.WriteAttributeString("H", HomeSystemHasBeenLost.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("F", FoodImprovementBuilt.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("TR", NumberOfTechReceived.ToString(NumberFormatInfo.InvariantInfo));
            writer.WriteAttributeString("TG", NumberOfTechGiven.ToString(NumberFormatInfo.InvariantInfo));
            writer.WriteAttributeString("SPT", HomeSystemStartingPlanetType);
        }
        writer.WriteEndElement();

        // Only AI_Master and AI_Pirate are written for the AI property; the element name tells
        // ReadXml which class to create.
        if (this.AI != null)
        {
            if (this.AI is AI_Master)
            {
                writer.WriteStartElement("AI_Master");
                this.AI.WriteXml(writer);
                writer.WriteEndElement();
            }
            else if (this.AI is AI_Pirate)
            {
                writer.WriteStartElement("AI_Pirate");
                this.AI.WriteXml(writer);
                writer.WriteEndElement();
            }
        }

        if (this.EmpireAI != null)
        {
            // The name AI_Empire is passed in to match the ReadXml case that rebuilds EmpireAI.
            this.EmpireAI.WriteOuterXml(writer, "AI_Empire");
        }

        if (this.PersonalityController != null)
        {
            this.PersonalityController.WriteXml(writer);
        }
    }

    /// <summary>
    /// On explicit disposal it unbinds and drops the player, then disposes every agency and
    /// detaches it from this empire. On either path it clears references to agencies, departments,
    /// AI, galaxy, home system and scoring before the base disposal runs.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!disposed)
        {
            if (disposing)
            {
                #region Logging

                Diagnostics.Log("[Empire] Dispose: disposing of empire #" + Index +
                                ", (bit)" + Bit);
                #endregion
                if (Player != null)
                {
                    Player.Unbind();
                    Player = null;
                }

                if (agencies != null)
                {
                    foreach (Agency agency in agencies.Values)
                    {
                        agency.Dispose();
                        agency.Empire = null;
                    }
                }
            }

            agencies = null;
            DepartmentOfCommerce = null;
            DepartmentOfDefense = null;
            DepartmentOfIndustry = null;
            DepartmentOfScience = null;
            DepartmentOfTheInterior = null;
            DepartmentOfTheTreasury = null;
            DepartmentOfTransportation = null;
            DepartmentOfEducation = null;
            DepartmentOfForeignAffairs = null;
            AI = null;
            EmpireAI = null;
            Galaxy = null;
            HomeSystem = null;
            Player = null;
            this.Scoring = null;
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// The AI tag alone gives AI, AI together with Pirates gives Pirates, and a player without the
    /// AI tag counts as Human; Natives is never produced here.
    /// </summary>
    private PlayerType ComputeEmpirePlayerType()
    {
        if (Player == null)
        {
            return PlayerType.Unknown;
        }

        if (Player.Tags.Contains("AI"))
        {
            if (Player.Tags.Contains("Pirates"))
            {
                return PlayerType.Pirates;
            }

            return PlayerType.AI;
        }

        return PlayerType.Human;
    }

    /// <summary>
    /// Removes every factor applied before. It then applies the speed factor for the current game
    /// speed, plus each difficulty factor whose Target equals the player type's name, e.g. "Human".
    /// Applied factors are recorded so ClearGameFactors can undo exactly them next time. Agencies
    /// refresh afterwards, then the empire AI if present, and properties are recomputed last.
    /// </summary>
    private void RefreshGameSpeedAndDifficulty()
    {
        // Clear the game speed and difficulty factors previously set.
        if (this.appliedGameFactors.Count > 0)
        {
            this.ClearGameFactors();
        }

        // Get the current session.
        IGameService gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(gameService != null);

        // Get game speed and difficulty factors.
        IDatatable<GameSpeedFactor> gameSpeedFactorDatatable = _Datatables.GetDatatable<IDatatable<GameSpeedFactor>>();
        Diagnostics.Assert(gameSpeedFactorDatatable != null);
        GameSpeedFactor gameSpeedFactor = gameSpeedFactorDatatable.GetValue(gameService.GameInfo.GameSpeed);

        // Append the game speed factor.
        if (null != gameSpeedFactor)
        {
            this.appliedGameFactors.Add(gameSpeedFactor);
            this.AddGameFactor(gameSpeedFactor);
        }

        // Append the game difficulty factors.
        IDatatable<GameDifficultyFactor> gameDifficultyFactorDatatable = _Datatables.GetDatatable<IDatatable<GameDifficultyFactor>>();
        Diagnostics.Assert(gameDifficultyFactorDatatable != null);
        GameDifficultyFactor gameDifficultyFactor = gameDifficultyFactorDatatable.GetValue(gameService.GameInfo.GameDifficulty);
        if ((gameDifficultyFactor != null) && (gameDifficultyFactor.GameFactors != null))
        {
            foreach (GameFactor gameFactor in gameDifficultyFactor.GameFactors)
            {
                if (gameFactor.Target == this.EmpirePlayerType.ToString())
                {
                    this.appliedGameFactors.Add(gameFactor);
                    this.AddGameFactor(gameFactor);
                }
            }
        }


        foreach (Agency agency in Agencies)
        {
            agency.RefreshGameSpeedAndDifficulty();
        }

        #region Handling Empire AI differences of GameSpeed and GameDifficulty

        if (this.EmpireAI != null)
        {
            this.PersonalityController.UpdatePersonality();
            this.EmpireAI.RefreshRegistryValues();
        }
        #endregion

        this.SimulationObject.RefreshProperties();
    }

    /// <summary>
    /// Adds each of the factor's descriptors found in the datatable, ignoring unknown names. It
    /// also adds the factor's personalities and writes its registry values as strings.
    /// </summary>
    private void AddGameFactor(GameFactor gameFactor)
    {
        IDatatable<SimulationObjectDescriptor> simulationObjectDescriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
        Diagnostics.Assert(simulationObjectDescriptorDatatable != null);

        IGameService gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(gameService != null);
        Diagnostics.Assert(gameService.GameInfo != null);
        Diagnostics.Assert(gameService.GameInfo.Registry != null);


        if (gameFactor.Descriptors != null)
        {
            foreach (string descriptor in gameFactor.Descriptors) 
            { 
                SimulationObjectDescriptor simulationObjectDescriptor = simulationObjectDescriptorDatatable.GetValue(descriptor);
                if (simulationObjectDescriptor != null)
                {
                    SimulationObject.AddDescriptor(simulationObjectDescriptor);
                }
            }
        }

        if (gameFactor.Personalities != null)
        {
            for (int i = 0; i < gameFactor.Personalities.Count; i++)
            {
                this.PersonalityController.AddPersonality(gameFactor.Personalities[i]);
            }
        }

        if (gameFactor.RegistryKeys != null)
        {
            foreach (GameFactor.RegistryKey registryKey in gameFactor.RegistryKeys) 
            { 
                gameService.GameInfo.Registry.SetValue(registryKey.Path, registryKey.Value.ToString());
            }
        }
    }

    /// <summary>
    /// Mirror of AddGameFactor: removes the same descriptors and personalities and asks the
    /// registry to restore each path the factor set.
    /// </summary>
    private void RemoveGameFactor(GameFactor gameFactor)
    {
        IDatatable<SimulationObjectDescriptor> simulationObjectDescriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
        Diagnostics.Assert(simulationObjectDescriptorDatatable != null);

        IGameService gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(gameService != null);
        Diagnostics.Assert(gameService.GameInfo != null);
        Diagnostics.Assert(gameService.GameInfo.Registry != null);

        if (gameFactor.Descriptors != null)
        {
            foreach (string descriptor in gameFactor.Descriptors) 
            { 
                SimulationObjectDescriptor simulationObjectDescriptor = simulationObjectDescriptorDatatable.GetValue(descriptor);
                if (simulationObjectDescriptor != null)
                {
                    SimulationObject.RemoveDescriptor(simulationObjectDescriptor);
                }
            }
        }

        if (gameFactor.Personalities != null)
        {
            for (int i = 0; i < gameFactor.Personalities.Count; i++)
            {
                this.PersonalityController.RemovePersonality(gameFactor.Personalities[i]);
            }
        }

        if (gameFactor.RegistryKeys != null)
        {
            foreach (GameFactor.RegistryKey registryKey in gameFactor.RegistryKeys)
            {
                gameService.GameInfo.Registry.RestoreValue(registryKey.Path);
            }
        }
    }

    /// <summary>
    /// Undoes factors in the order they were applied, then empties the list.
    /// </summary>
    private void ClearGameFactors()
    {
        for (int i = 0; i < this.appliedGameFactors.Count; i++)
        {
            this.RemoveGameFactor(this.appliedGameFactors[i]);
        }
        this.appliedGameFactors.Clear();
    }
    #endregion

    /// <summary>
    /// Stored in EmpirePlayerType; its names are compared with GameFactor.Target when picking
    /// difficulty factors.
    /// </summary>
    public enum PlayerType 
    { 
        Unknown = 0, 
        Human = 1, 
        AI = 2, 
        Pirates = 3, 
        Natives = 4,
    }
}
