/*
 * Runs one battle between exactly two simulation fleets as a coroutine over an ordered sequence of
 * phases, then turns the outcome into a report and encounter mails. Callers load the encounter,
 * build the simulation, the sequence and the action manager, and then drive RunBattle. Each phase
 * goes through begin hooks (AI card requests, card tagging and playing), a round loop, an optional
 * heal, update hooks and end hooks, and the report phase builds the BattleReport. The constructor
 * chooses the vanilla or expansion begin hooks once. LastPhaseIndex gates card playing,
 * BattleReport changes how SendUpdate counts zombie ships, and Shutdown releases the sequence,
 * simulation and encounter.
 */
#region Using Directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;


using Cyrotor;

using UnityEngine;
using Object = UnityEngine.Object;

#endregion

/// <summary>
/// Holds one battle at a time: BuildSimulation asserts that no simulation is loaded, so Shutdown
/// (or nulling through it) has to run before the next battle is built on the same instance.
/// </summary>
public class BattleManager
{
    /// <summary>
    /// Registry prefix; LoadEncounter appends "TerritoryDescriptors/Allied", "/Neutral" and
    /// "/Hostile" to it to read the three descriptor names below.
    /// </summary>
    private const string BattleManagerRegistryPath = "/Game/BattleManager/";

    #region Statics

    // Battle territory descriptors
    private StaticString battleTerritoryNeutral;

    /// <summary>
    /// Descriptor name applied to a fleet fighting in an orbit owned by an ally, or owned and
    /// dominated in influence by an ally; read in LoadEncounter, so it is unset until that call.
    /// </summary>
    private StaticString battleTerritoryAllied;

    /// <summary>
    /// Descriptor name used when the orbit has a highest-influence empire that does not make the
    /// orbit count as allied; the neutral name is used when there is none.
    /// </summary>
    private StaticString battleTerritoryHostile;

    #endregion

    #region Fields

    /// <summary>
    /// Fixed in the constructor to the vanilla or expansion begin-battle method; OnBeginBattle only
    /// forwards to it, so the choice cannot change during the object's life.
    /// </summary>
    private readonly OnBeginBattleHandler onBeginBattleImpl;

    /// <summary>
    /// Fixed in the constructor like onBeginBattleImpl; it returns the enumerator that RunBattle
    /// yields at the start of every phase.
    /// </summary>
    private readonly OnBeginPhaseHandler onBeginPhaseImpl;

    #endregion


    #region Constructors

    /// <summary>
    /// The expansion check is read once here; if the expansion state changes later, an existing
    /// manager keeps the hooks chosen at construction.
    /// </summary>
    public BattleManager()
    {
        // The early return keeps the vanilla assignments below from overwriting the expansion
        // hooks.
        if (DLC.ExpansionPack.Activated)
        {
            this.onBeginBattleImpl = OnBeginBattle_Xp1;
            this.onBeginPhaseImpl = OnBeginPhase_Xp1;
            return;
        }

        this.onBeginBattleImpl = OnBeginBattle_Vanilla;
        this.onBeginPhaseImpl = OnBeginPhase_Vanilla;
    }

    ~BattleManager()
    {
    }

    #endregion

    #region Events

    /// <summary>
    /// Raised with the manager as sender at the end of whichever begin-battle hook ran, after
    /// territory and hero descriptors have been applied.
    /// </summary>
    public event BattleBegunHandler BattleBegun;

    /// <summary>
    /// Raised from SendReport after the report has been stored on both the battle encounter and its
    /// encounter, so handlers can read it from either.
    /// </summary>
    public event BattleReportHandler BattleReported;

    #endregion

    #region Properties

    // Battle outcome
    public BattleReport BattleReport { get; private set; }

    // OnTurnDone event
    public RoundHandler TurnDone { get; set; }

    // OnHealDone event
    public BattlePhaseHandler HealDone { get; set; }

    // Battle Simulation state reference
    public BattleSimulation BattleSimulation { get; private set; }

    // Battle Sequence state reference
    public BattleSequence BattleSequence { get; private set; }

    // Battle Encounter state reference
    public BattleEncounter BattleEncounter { get; private set; }

    // OnBeginUption event
    public BattlePhaseHandler PhaseBegin { get; set; }

    // OnEndUption event
    public BattlePhaseHandler PhaseEnd { get; set; }

    // OnUpdateUption event
    public BattlePhaseUpdateHandler PhaseUpdate { get; set; }

    /// <summary>
    /// Created by BuildBattleActionManager, used by PlayBattleCard and OnEndPhase, and set to null
    /// by OnEndBattle, so it has to be rebuilt before RunBattle is driven again.
    /// </summary>
    public BattleActionManager BattleActionManager { get; private set; }

    /// <summary>
    /// Cleared at the start of RunBattle and set once any simulation fleet is retreating in a phase
    /// with rounds; while true, later phases skip modifiers and fighting, and OnEndPhase treats the
    /// phase as the last one.
    /// </summary>
    public bool Retreat { get; set; }

    /// <summary>
    /// -1 after Reset means the end of the battle is not yet known; while negative, begin hooks
    /// play cards. OnEndPhase sets it to the ending phase's index, and SendReport sets it to the
    /// phase count if it is still negative.
    /// </summary>
    public int LastPhaseIndex { get; set; }

    /// <summary>
    /// -1 while nobody retreats; otherwise the largest remaining turn count among the retreating
    /// fleets, the same value used as the round count of that phase.
    /// </summary>
    public int TurnsLeftBeforeRetreat { get; private set; }

    public bool BattleCardAcknowledged { get; set; }

    #endregion

    #region Methods

    /// <summary>
    /// Scans every parameter and keeps the last BattleEncounter found; other types are ignored. If
    /// none is passed, the previously loaded encounter (or null) stays and the asserts below fire
    /// on null.
    /// </summary>
    public void LoadEncounter(params object[] parameters)
    {
        // A later BattleEncounter in the list overwrites an earlier one.
        foreach (object parameter in parameters)
        {
            if (parameter is BattleEncounter)
            {
                this.BattleEncounter = (BattleEncounter)parameter;
            }
        }

        // Validate parameters
        Diagnostics.Assert(null != this.BattleEncounter);
        // Fleets, formation names and star system are needed by the simulation and the begin
        // hooks, so missing ones are caught here rather than mid-battle.
        Diagnostics.Assert(null != this.BattleEncounter.Fleets);
        Diagnostics.Assert(null != this.BattleEncounter.FormationNames);
        Diagnostics.Assert(null != this.BattleEncounter.StarSystem);

        // The territory descriptor names come from the game registry each time an encounter is
        // loaded, and the begin-battle hooks look them up in the descriptor datatable.
        IGameService gameService = _Services.GetService<IGameService>();
        this.battleTerritoryAllied = (StaticString)gameService.GameInfo.Registry.GetValue(BattleManagerRegistryPath + "TerritoryDescriptors/Allied");
        this.battleTerritoryNeutral = (StaticString)gameService.GameInfo.Registry.GetValue(BattleManagerRegistryPath + "TerritoryDescriptors/Neutral");
        this.battleTerritoryHostile = (StaticString)gameService.GameInfo.Registry.GetValue(BattleManagerRegistryPath + "TerritoryDescriptors/Hostile");
    }

    /// <summary>
    /// Creates a fresh simulation from the encounter's fleets; it must run after LoadEncounter and
    /// before BuildBattleActionManager, which copies the simulation's fleet array.
    /// </summary>
    public void BuildSimulation()
    {
        // Ensure there's no simulation loaded
        Diagnostics.Assert(null == this.BattleSimulation);

        // Instanciate a new BattleSimulation
        this.BattleSimulation = new BattleSimulation();

        // The encounter ID is passed to Load as an integer when it parses as decimal; TryParse
        // sets index to 0 on failure, so "42" gives 42 while "a1" or a missing encounter gives 0.
        int index = 0;
        if (this.BattleEncounter.Encounter != null)
        {
            int.TryParse(this.BattleEncounter.Encounter.ID, out index);
        }

        // Load the battle simulation using the fleets loaded from the encouter
        this.BattleSimulation.Load(this.BattleEncounter.Fleets, index);
    }

    /// <summary>
    /// Stores the given sequence as is, without parsing; Reset and RunBattle use whatever sequence
    /// was set last by either BuildSequence overload.
    /// </summary>
    public void BuildSequence(BattleSequence battleSequence)
    {
        // Load the battle sequence
        this.BattleSequence = battleSequence;
    }

    /// <summary>
    /// Requires the simulation to exist, since the action manager is handed the simulation's fleet
    /// array, which actions started by PlayBattleCard use by fleet index.
    /// </summary>
    public void BuildBattleActionManager()
    {
        Diagnostics.Assert(this.BattleSimulation != null, "[BattleManager] BuildBattleActionManager: BattleSimulation is null. Please build it before the BattleActionManager");

        this.BattleActionManager = new BattleActionManager();
        this.BattleActionManager.SimulationFleets = this.BattleSimulation.BattleSimulationFleets;
    }

    /// <summary>
    /// Replaces the sequence with one deserialized from the text asset's XML; a null asset leaves
    /// the current sequence untouched.
    /// </summary>
    public void BuildSequence(TextAsset textAsset)
    {
        // Compared with the serialization service's Ready flag, so a service that is not ready
        // trips the assert before its cached serializer is used.
        const bool XmlReaderUseGlobalObjects = true;

        if (null != textAsset)
        {
            XmlSerializer xmlSerializer = null;

            // Get serializer
            ISerializationService serializationServie = _Services.GetService<ISerializationService>();
            // A shared serializer from the service is preferred; without the service a new
            // XmlSerializer for BattleSequence is built on each call.
            if (serializationServie != null)
            {
                Diagnostics.Assert(XmlReaderUseGlobalObjects == serializationServie.Ready);
                xmlSerializer = serializationServie.GetXmlSerializerForType(typeof(BattleSequence));
            }
            else
            {
                xmlSerializer = new XmlSerializer(typeof(BattleSequence));
            }

            // Deserialize XML
            TextReader textReader = new StringReader(textAsset.text);
            // The whole asset text is read through a StringReader and cast to BattleSequence.
            this.BattleSequence = (BattleSequence)xmlSerializer.Deserialize(textReader);
            textReader.Close();
        }
    }

    /// <summary>
    /// Prepares a replay of the same battle: the simulation is reset first, then the sequence is
    /// reset against the simulation's fleets, and LastPhaseIndex returns to -1 so begin hooks play
    /// cards again. Both simulation and sequence must already exist.
    /// </summary>
    public void Reset()
    {
        this.BattleSimulation.Reset();
        this.BattleSequence.Reset(this.BattleSimulation.BattleSimulationFleets);
        this.LastPhaseIndex = -1;
    }

    /// <summary>
    /// Resets only the simulation; the sequence and LastPhaseIndex keep their current state.
    /// </summary>
    public void ResetSimulation()
    {
        this.BattleSimulation.Reset();
    }

    #region Coroutines

    /// <summary>
    /// Coroutine that runs every phase of the sequence in order. It yields null after each round
    /// and after healing, and yields the enumerators from the begin and update hooks, so the driver
    /// has to run those nested enumerators for cards and updates to finish. At the end the
    /// encounter status becomes "Finished".
    /// </summary>
    public IEnumerator RunBattle()
    {
        int battlePhaseIndex;
        bool fighting;
        // Begin-battle hooks run before Retreat is cleared; they apply territory and hero
        // descriptors and, for the expansion, fill fleet targetings for every phase.
        Diagnostics.Log("[BattleManager] RunBattle: starting the battle coroutine...");
        // Notif @on - Battle Begin
        this.OnBeginBattle();
        // Reset the retreat variable
        this.Retreat = false;
        // -1 marks that no retreat has set a round count yet.
        this.TurnsLeftBeforeRetreat = -1;

        // Loop through every uption of the battle sequence
        for (battlePhaseIndex = 0; battlePhaseIndex < this.BattleSequence.BattlePhases.Length; battlePhaseIndex++)
        {
            // Phases are taken by array position; GetNextPhase instead relies on each phase's
            // Index field.
            BattlePhase battlePhase = this.BattleSequence.BattlePhases[battlePhaseIndex];
            // Notif @on - Battle Uption Begin
            yield return this.OnBeginPhase(battlePhase);
            // Reset per phase, so healing in one phase depends only on that phase's turns.
            fighting = false;
            // Fight only if no side is retreating
            if (!this.Retreat)
            {
                // Apply uption modifiers
                if (battlePhase.Simulation != null && battlePhase.Simulation.Modifiers != null)
                {
                    // Modifier names that are not in the descriptor datatable are skipped; found
                    // descriptors are added to every simulation fleet for this phase only.
                    IDatatable<SimulationObjectDescriptor> datatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
                    foreach (string modifier in battlePhase.Simulation.Modifiers)
                    {
                        SimulationObjectDescriptor descriptor;
                        if (datatable.TryGetValue(modifier, out descriptor))
                        {
                            // Both sides receive the same phase descriptor.
                            for (int i = 0; i < this.BattleSimulation.BattleSimulationFleets.Length; i++)
                            {
                                // Descriptors are references that are added for each battle fleet.
                                this.BattleSimulation.BattleSimulationFleets[i].AddDescriptor(descriptor);
                            }
                        }
                    }
                }

                // Check the round definition
                if (battlePhase.Simulation != null && battlePhase.Simulation.NumberOfRounds != 0)
                {
                    // Check necessary round for fleet retreating
                    int nbRounds = -1;
                    // Any retreating fleet sets the phase round count to the largest
                    // TurnsLeftBeforeRetreat among retreating fleets; for example, values 2 and 3
                    // give 3 rounds, and a single retreating fleet with 0 left gives no rounds.
                    for (int i = 0; i < this.BattleSimulation.BattleSimulationFleets.Length; i++)
                    {
                        BattleSimulation_Fleet battleSimulationFleet = this.BattleSimulation.BattleSimulationFleets[i];
                        if (battleSimulationFleet.Retreat)
                        {
                            // Math.Max starting from -1 keeps the largest value seen across both
                            // fleets.
                            nbRounds = Math.Max(nbRounds, battleSimulationFleet.TurnsLeftBeforeRetreat);

                            // The battle is stop if one fleet is retreating
                            this.Retreat = true;
                            // Retreat stays true for the rest of the battle, so following phases
                            // skip this whole block.
                            this.TurnsLeftBeforeRetreat = nbRounds;
                        }
                    }

                    // If nobody is retreating, then we used the default round duration
                    if (nbRounds == -1)
                    {
                        // Without a retreat, the phase's own round count is used.
                        // NumberOfRoundsPerPhase is set from the phase value even when a retreat
                        // shortened nbRounds.
                        nbRounds = battlePhase.Simulation.NumberOfRounds;
                    }

                    // Used by battle actions to determin the center in the battle phase (to extent the battle to time for example).
                    this.BattleSimulation.NumberOfRoundsPerPhase = battlePhase.Simulation.NumberOfRounds;

                    // Loop through every round
                    for (int round = 0; round < nbRounds; round++)
                    {
                        // Each round simulates one turn; the |= keeps fighting true once any round
                        // reports fighting, which enables the heal step below.
                        fighting |= this.BattleSimulation.DoTurns(1);

                        // Notif @on - Battle Turn Done
                        this.OnTurnDone(battlePhase, round);

                        // Tell the waiting coroutine that everything has been done (the actions have been played too)
                        yield return null;
                    }

                    // Healing and its hook run once per phase, after all rounds, and only when at
                    // least one round reported fighting.
                    if (fighting)
                    {
                        // Take care about points, healing, shield and debuffs
                        this.BattleSimulation.Heal();

                        // Notif @on - Battle Turn Done
                        this.OnHealDone(battlePhase);

                        // Tell the waiting coroutine that everything has been done (the actions have been played too)
                        yield return null;
                    }
                }
            }

            // The report phase is matched by its exact name; DoTurns(0) refreshes objects without
            // simulating a turn, so SendReport reads the current health values.
            if (battlePhase.Name == "BattlePhase.Report")
            {
                // Ensure every object is updated
                this.BattleSimulation.DoTurns(0);

                // The report is built before SendUpdate, because SendUpdate reads BattleReport for
                // results, hero experience and zombie handling.
                this.SendReport();
                this.SendUpdate(battlePhase, true);
            }
            else
            {
                // Every other phase sends an update without the report flag.
                this.SendUpdate(battlePhase);
            }

            // Lets the update subscriber run its own coroutine before the phase modifiers are
            // removed.
            yield return this.OnUpdatePhase(battlePhase);

            // Remove uption modifiers
            if (battlePhase.Simulation != null && battlePhase.Simulation.Modifiers != null)
            {
                // Removal uses the same modifier strings as the addition above, so phase modifiers
                // only last for this phase; it also runs when Retreat skipped the addition.
                foreach (string modifier in battlePhase.Simulation.Modifiers)
                {
                    for (int i = 0; i < this.BattleSimulation.BattleSimulationFleets.Length; i++)
                    {
                        this.BattleSimulation.BattleSimulationFleets[i].RemoveDescriptorByName(modifier);
                    }
                }
            }

            // Notif @on - Battle Uption end
            this.OnEndPhase(battlePhase);
        }

        // Notif @on - Battle End
        this.OnEndBattle();

        // Set after OnEndBattle, so the status reads "Finished" only once descriptors are cleaned
        // and the action manager is dropped.
        this.BattleEncounter.Status = "Finished";
    }

    #endregion

    /// <summary>
    /// Releases sequence, simulation and encounter in that order and clears the report; each step
    /// is null-checked, so calling it twice or before a battle does nothing extra.
    /// </summary>
    public void Shutdown()
    {
        if (this.BattleSequence != null)
        {
            this.BattleSequence.Shutdown();
            this.BattleSequence = null;
        }

        if (this.BattleSimulation != null)
        {
            this.BattleSimulation.Unload();
            this.BattleSimulation = null;
        }

        if (this.BattleEncounter != null)
        {
            this.BattleEncounter.Shutdown();
            this.BattleEncounter = null;
        }

        this.BattleReport = null;
    }

    /// <summary>
    /// Uses the phase's Index field rather than searching the array; with 5 phases, index 3 returns
    /// phases[4] and index 4 returns null.
    /// </summary>
    public BattlePhase GetNextPhase(BattlePhase battlePhase)
    {
        if (battlePhase.Index < this.BattleSequence.BattlePhases.Length - 1)
        {
            return this.BattleSequence.BattlePhases[battlePhase.Index + 1];
        }

        return null;
    }

    #region Phase handling

    /// <summary>
    /// Coroutine that asks for battle cards on behalf of AI and pirate actors and waits for each
    /// answer. It quits at once on a non-host when an encounter exists; for each AI or pirate actor
    /// with an interaction in this phase, it mails the request and yields null every frame until
    /// that interaction acknowledges.
    /// </summary>
    public IEnumerator SelectBattleCardsForAI(BattlePhase battlePhase)
    {
        Diagnostics.Assert(null != this.BattleEncounter);

        if (this.BattleEncounter.Encounter != null && !this.BattleEncounter.Encounter.Host)
        {
            yield break;
        }

        int seed = 0;
        if (this.BattleEncounter.Encounter != null)
        {
            try
            {
                if (!int.TryParse(this.BattleEncounter.Encounter.ID, out seed))
                {
                    seed = Convert.ToInt32(this.BattleEncounter.Encounter.ID, 16) + battlePhase.Index;
                }
            }
            catch
            {
                // Nothing to handle
            }
        }

        // The loop index doubles as the side index into Interactions and BattleSimulationFleets,
        // so actor order has to match fleet order.
        int opponentIndex = -1;
        Empire opponent = null;

        // Loop through every interaction
        for (int i = 0; i < this.BattleEncounter.Encounter.Actors.Length; i++)
        {
            opponentIndex = i;
            // Human player types fall to the default branch and are skipped.
            opponent = this.BattleEncounter.Encounter.Actors[opponentIndex].Empire;

            switch (opponent.EmpirePlayerType)
            {
                case Empire.PlayerType.AI:
                case Empire.PlayerType.Pirates:
                    {
                        Diagnostics.Assert(null != this.BattleSequence);
                        Diagnostics.Assert(null != this.BattleSequence.BattlePhases);

                        // Phases without interactions, or without an interaction for this side,
                        // are skipped without sending a request.
                        if (battlePhase.Interactions == null)
                        {
                            continue;
                        }

                        BattlePhase.Interaction interaction = battlePhase.Interactions[opponentIndex];
                        if (interaction == null)
                        {
                            continue;
                        }

                        // XOR with 1 swaps 0 and 1, giving the other side of a two-actor
                        // encounter; for actors [human, AI], i = 1 gives playerIndex 0.
                        int playerIndex = opponentIndex ^ 1;

                        Fleet AIFleet = this.BattleSimulation.BattleSimulationFleets[opponentIndex].Fleet;
                        Fleet playerFleet = this.BattleSimulation.BattleSimulationFleets[playerIndex].Fleet;

                        int to = this.BattleEncounter.Encounter.Actors[opponentIndex].Empire.Index;
                        int from = this.BattleEncounter.Encounter.Actors[playerIndex].Empire.Index;
                        Diagnostics.Assert(null != this.BattleEncounter.Encounter.Actors[playerIndex].Empire.Player.PlayerController);
                        Diagnostics.Assert(from != to);
                        // Body layout is "encounterID;phaseIndex;aiSideIndex".
                        string body = string.Format("{0};{1};{2}", this.BattleEncounter.Encounter.ID, battlePhase.Index, opponentIndex);
                        // The request goes through the other actor's mailbox, sent from that
                        // actor's empire to the AI's empire.
                        this.BattleEncounter.Encounter.Actors[playerIndex].Empire.Player.PlayerController.Mailbox.Send(new Mail(from, to, "Encounter.AskBattleAction", body));

                        // Wait acknowledge
                        while (!interaction.BattleCardAcknowledged)
                        {
                            // Waits one frame at a time; the loop ends only when the interaction's
                            // BattleCardAcknowledged becomes true, and then the switch's break
                            // moves on to the next actor.
                            yield return null;
                        }
                        break;
                    }
                // Non-AI actors need no request.
                default:
                    {
                        continue;
                    }
            }
        }
    }

    /// <summary>
    /// Forwards to the hook chosen in the constructor.
    /// </summary>
    private void OnBeginBattle()
    {
        this.onBeginBattleImpl();
    }

    /// <summary>
    /// Applies per-fleet battle descriptors for the vanilla rules: a territory descriptor based on
    /// who owns and influences the orbit, then hero commander descriptors. It then raises
    /// BattleBegun.
    /// </summary>
    private void OnBeginBattle_Vanilla()
    {
        Diagnostics.Assert(null != this.BattleSimulation.BattleSimulationFleets);
        Diagnostics.Assert(2 == this.BattleSimulation.BattleSimulationFleets.Length);

        IDatatable<SimulationObjectDescriptor> descriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
        for (int batteSimulationFleetIndex = 0; batteSimulationFleetIndex < this.BattleSimulation.BattleSimulationFleets.Length; batteSimulationFleetIndex++)
        {
            BattleSimulation_Fleet battleSimulationFleet = this.BattleSimulation.BattleSimulationFleets[batteSimulationFleetIndex];
            // XOR with 1 picks the other of the two fleets asserted above.
            BattleSimulation_Fleet oppositeBattleSimulationFleet = this.BattleSimulation.BattleSimulationFleets[batteSimulationFleetIndex ^ 1];

            // Apply territory modifier
            if (null != battleSimulationFleet.Fleet.Orbit && null != battleSimulationFleet.Fleet.Empire)
            {
                Empire orbitEmpire = battleSimulationFleet.Fleet.Orbit.Empire;
                Empire highestInfluentEmpire = battleSimulationFleet.Fleet.Orbit.HighestInfluentEmpire;
                // Allied if the fleet's alliance includes the orbit owner, or the orbit has an
                // owner and the fleet's alliance includes the highest-influence empire. For
                // example, an unowned orbit influenced by an ally is not allied, and because the
                // highest-influence empire is set, it gets the hostile descriptor.
                bool isOrbitAllied = (null != orbitEmpire && battleSimulationFleet.Fleet.Empire.AllianceBits.AnyOn(orbitEmpire.Bit))
                                     || (null != orbitEmpire && null != highestInfluentEmpire && battleSimulationFleet.Fleet.Empire.AllianceBits.AnyOn(highestInfluentEmpire.Bit));

                SimulationObjectDescriptor territoryDescriptor;
                // Allied wins over the others; with no highest-influence empire the neutral
                // descriptor is used, otherwise the hostile one.
                if (isOrbitAllied)
                {
                    territoryDescriptor = descriptorDatatable.GetValue(this.battleTerritoryAllied);
                }
                else if (null == highestInfluentEmpire)
                {
                    territoryDescriptor = descriptorDatatable.GetValue(this.battleTerritoryNeutral);
                }
                else
                {
                    territoryDescriptor = descriptorDatatable.GetValue(this.battleTerritoryHostile);
                }

                // Descriptors are persistent across battle
                battleSimulationFleet.Fleet.SimulationObject.AddDescriptor(territoryDescriptor);
            }

            // Apply hero abilities
            if (null == battleSimulationFleet.Fleet.Hero)
            {
                // Fleets without a hero have no abilities to apply and skip to the next fleet.
                continue;
            }

            // Each ability's battle descriptor is found by appending "Battle" to its name.
            StaticString[] abilities = battleSimulationFleet.Fleet.Hero.SimulationObject.GetDescriptorNamesFromType("HeroAbilities");
            foreach (StaticString ability in abilities)
            {
                string abilityName = (string)ability;
                // Commander01 and Commander02 put their battle descriptor on the opposing fleet,
                // and on the opposing hero if there is one; an ability with no matching descriptor
                // is skipped.
                if (abilityName == "HeroAbilityCommander01" || abilityName == "HeroAbilityCommander02")
                {
                    // The opponent receives the commander's battle descriptor
                    SimulationObjectDescriptor commanderBattleDescriptor = descriptorDatatable.GetValue(ability + "Battle");
                    if (null == commanderBattleDescriptor)
                    {
                        continue;
                    }

                    if (oppositeBattleSimulationFleet.Fleet.Hero != null)
                    {
                        oppositeBattleSimulationFleet.Fleet.Hero.SimulationObject.AddDescriptor(commanderBattleDescriptor);
                    }

                    // The opposing fleet receives it whether or not it has a hero.
                    oppositeBattleSimulationFleet.Fleet.SimulationObject.AddDescriptor(commanderBattleDescriptor);
                }
                else if (abilityName == "HeroAbilityCommander03" && oppositeBattleSimulationFleet.Fleet.Hero != null)
                {
                    // Only effective against a fleet led by a hero
                    SimulationObjectDescriptor commanderBattleDescriptor = descriptorDatatable.GetValue(ability + "Battle");
                    // Commander03 applies to the hero's own fleet and hero, and only when the
                    // opposing fleet also has a hero.
                    if (null != commanderBattleDescriptor)
                    {
                        battleSimulationFleet.Fleet.Hero.SimulationObject.AddDescriptor(commanderBattleDescriptor);
                        battleSimulationFleet.Fleet.SimulationObject.AddDescriptor(commanderBattleDescriptor);
                    }
                }
            }
        }

        // Notif @p - Battle Begun
        if (this.BattleBegun != null)
        {
            // Only raised once territory and hero descriptors are in place for both fleets.
            this.BattleBegun(this);
        }
    }

    /// <summary>
    /// Same territory and commander logic as the vanilla hook, expressed with a switch, plus
    /// filling any missing fleet targeting for every phase and announcing each filled choice by
    /// mail. It then raises BattleBegun.
    /// </summary>
    private void OnBeginBattle_Xp1()
    {
        Diagnostics.Assert(null != this.BattleSimulation.BattleSimulationFleets);
        Diagnostics.Assert(2 == this.BattleSimulation.BattleSimulationFleets.Length);

        // Use Commander01 or Commander02 from the owner
        IDatatable<SimulationObjectDescriptor> descriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
        for (int batteSimulationFleetIndex = 0; batteSimulationFleetIndex < this.BattleSimulation.BattleSimulationFleets.Length; batteSimulationFleetIndex++)
        {
            BattleSimulation_Fleet battleSimulationFleet = this.BattleSimulation.BattleSimulationFleets[batteSimulationFleetIndex];
            BattleSimulation_Fleet oppositeBattleSimulationFleet = this.BattleSimulation.BattleSimulationFleets[batteSimulationFleetIndex ^ 1];
            // Apply territory modifier
            if (null != battleSimulationFleet.Fleet.Orbit && null != battleSimulationFleet.Fleet.Empire)
            {
                SimulationObjectDescriptor territoryDescriptor = null;
                // Same alliance test as the vanilla version: orbit owner allied, or orbit owned
                // and its highest-influence empire allied.
                bool isOrbitAllied = (null != battleSimulationFleet.Fleet.Orbit.Empire && battleSimulationFleet.Fleet.Empire.AllianceBits.AnyOn(battleSimulationFleet.Fleet.Orbit.Empire.Bit))
                                     || (null != battleSimulationFleet.Fleet.Orbit.Empire && null != battleSimulationFleet.Fleet.Orbit.HighestInfluentEmpire && battleSimulationFleet.Fleet.Empire.AllianceBits.AnyOn(battleSimulationFleet.Fleet.Orbit.HighestInfluentEmpire.Bit));
                if (isOrbitAllied)
                {
                    territoryDescriptor = descriptorDatatable.GetValue(this.battleTerritoryAllied);
                }
                else if (null == battleSimulationFleet.Fleet.Orbit.HighestInfluentEmpire)
                {
                    territoryDescriptor = descriptorDatatable.GetValue(this.battleTerritoryNeutral);
                }
                else
                {
                    territoryDescriptor = descriptorDatatable.GetValue(this.battleTerritoryHostile);
                }

                // Descriptors are persistent across battle
                battleSimulationFleet.Fleet.SimulationObject.AddDescriptor(territoryDescriptor);
            }

            // Apply hero abilities
            if (null != battleSimulationFleet.Fleet.Hero)
            {
                StaticString[] abilities = battleSimulationFleet.Fleet.Hero.SimulationObject.GetDescriptorNamesFromType("HeroAbilities");

                for (int i = 0; i < abilities.Length; i++)
                {
                    // Unlisted abilities fall through the switch without effect.
                    switch ((string)abilities[i])
                    {
                        // Descriptors are persistent across battle
                        case "HeroAbilityCommander01":
                        case "HeroAbilityCommander02":
                        {
                            SimulationObjectDescriptor commanderBattleDescriptor = descriptorDatatable.GetValue(abilities[i] + "Battle");
                            if (null != commanderBattleDescriptor)
                            {
                                if (oppositeBattleSimulationFleet.Fleet.Hero != null)
                                {
                                    oppositeBattleSimulationFleet.Fleet.Hero.SimulationObject.AddDescriptor(commanderBattleDescriptor);
                                }

                                oppositeBattleSimulationFleet.Fleet.SimulationObject.AddDescriptor(commanderBattleDescriptor);
                            }

                            break;
                        }
                        // Commander03 needs a hero on the opposing fleet and buffs its own fleet
                        // and hero.
                        case "HeroAbilityCommander03":
                        {
                            if (oppositeBattleSimulationFleet.Fleet.Hero != null)
                            {
                                SimulationObjectDescriptor commanderBattleDescriptor = descriptorDatatable.GetValue(abilities[i] + "Battle");
                                if (null != commanderBattleDescriptor)
                                {
                                    // Descriptors are persistent across battle
                                    battleSimulationFleet.Fleet.Hero.SimulationObject.AddDescriptor(commanderBattleDescriptor);
                                    battleSimulationFleet.Fleet.SimulationObject.AddDescriptor(commanderBattleDescriptor);
                                }
                            }

                            break;
                        }
                    }
                }
            }

            // Loop trough the existing battle phases
            for (int battlePhaseIndex = 0; battlePhaseIndex < this.BattleSequence.BattlePhases.Length; battlePhaseIndex++)
            {
                // Phases are walked in order so a phase with no targeting can inherit the one just
                // filled for the previous phase.
                BattlePhase battlePhase = this.BattleSequence.BattlePhases[battlePhaseIndex];

                // Only empty slots are filled; a targeting already set for this fleet and phase is
                // kept and not mailed.
                if (battlePhase.FleetTargetings[batteSimulationFleetIndex] == null)
                {
                    FleetTargeting currentFleetTargeting = null;

                    // Get the fleetTargeting of the previous battle phase.
                    if (battlePhaseIndex > 0)
                    {
                        // Inherits the previous phase's targeting; for fleet 0 with only phase 1
                        // set out of phases 0 to 2, phase 0 gets the default and phase 2 inherits
                        // phase 1.
                        currentFleetTargeting = this.BattleSequence.BattlePhases[battlePhaseIndex - 1].FleetTargetings[batteSimulationFleetIndex];
                    }

                    // No fleetTargeting? Take the DefaultFleetTargeting
                    if (currentFleetTargeting == null)
                    {
                        IFleetTargetingDatatable fleetTargetingDatatable = _Datatables.GetDatatable<IFleetTargetingDatatable>();
                        Diagnostics.Assert(null != fleetTargetingDatatable);

                        // The default entry has to exist in the fleet targeting datatable; it is
                        // used for the first phase or after a chain of nulls.
                        currentFleetTargeting = fleetTargetingDatatable.GetValue("DefaultFleetTargeting");
                        Diagnostics.Assert(null != currentFleetTargeting);
                    }

                    // Writing it back makes the slot non-null, so the next phase inherits it and
                    // OnBeginPhase_Xp1 can read FleetRatioPerEnemyShip without a null check.
                    battlePhase.FleetTargetings[batteSimulationFleetIndex] = currentFleetTargeting;

                    Encounter encounter = this.BattleEncounter.Encounter;
                    int playerIndex = encounter.WhoAmI;
                    int toIndex = encounter.Actors[playerIndex ^ 1].Empire.Index;
                    int fromIndex = encounter.Actors[encounter.WhoAmI].Empire.Index;

                    Diagnostics.Assert(null != encounter.Actors[playerIndex ^ 1].Empire.Player.PlayerController);
                    Diagnostics.Assert(toIndex != fromIndex);

                    // Body layout is "encounterID;phaseIndex;localActorIndex;targetingName", using
                    // WhoAmI for the side whichever fleet was filled.
                    string body = string.Format("{0};{1};{2};{3}", encounter.ID, battlePhaseIndex, encounter.WhoAmI, currentFleetTargeting.Name);

                    // Sent through the local actor's mailbox from the local empire to the other
                    // actor's empire.
                    encounter.Actors[encounter.WhoAmI].Empire.Player.PlayerController.Mailbox.Send(new Mail(fromIndex, toIndex, "Encounter.FleetTargetingChoice", body));
                }
            }
        }

        // Notif @p - Battle Begun
        if (this.BattleBegun != null)
        {
            // Raised after both fleets' targetings are complete.
            this.BattleBegun(this);
        }
    }
    
    /// <summary>
    /// Forwards to the hook chosen in the constructor and returns its enumerator for RunBattle to
    /// yield.
    /// </summary>
    private IEnumerator OnBeginPhase(BattlePhase phase)
    {
        return this.onBeginPhaseImpl(phase);
    }

    /// <summary>
    /// First waits for AI card choices, then for both sides tags each chosen card against the other
    /// side's card and plays it while the battle end is unknown. In the report phase it sets zombie
    /// ships' health, then raises PhaseBegin and sets the encounter status.
    /// </summary>
    private IEnumerator OnBeginPhase_Vanilla(BattlePhase phase)
    {
        yield return SelectBattleCardsForAI(phase);

        for (int interactionIndex = 0; interactionIndex < 2; interactionIndex++)
        {
            // Both interactions are read directly, so every phase needs exactly two interactions
            // here.
            BattleCard battleCard = phase.Interactions[interactionIndex].BattleCard;
            if (null != battleCard)
            {
                // (i + 1) % 2 gives the other side: 0 pairs with 1 and 1 with 0.
                BattleCard opponentCard = phase.Interactions[(interactionIndex + 1) % 2].BattleCard;

                // Tag the card according to how it fares against the opponent's card
                battleCard.RuntimeTags.Clear();
                // Countered excludes the other tags; otherwise the card is Regular and also
                // Counter when it beats the opponent's card. PlayBattleCard only runs action packs
                // whose name matches one of these tags.
                if (battleCard.DoesGetCounteredBy(opponentCard))
                {
                    battleCard.RuntimeTags.AddTag("Countered");
                }
                else
                {
                    battleCard.RuntimeTags.AddTag("Regular");
                    if (battleCard.DoesCounter(opponentCard))
                    {
                        battleCard.RuntimeTags.AddTag("Counter");
                    }
                }

                // Cards are played only while LastPhaseIndex is negative and the phase has a
                // positive round duration; after a replay's Reset the index is -1 again.
                if (this.LastPhaseIndex < 0 && phase.RoundDuration > 0.0f)
                {
                    this.PlayBattleCard(interactionIndex, battleCard, phase);
                }
            }

            // Zombie health is only set in the report phase; other phases go to the next side.
            if (phase.Name != "BattlePhase.Report")
            {
                continue;
            }

            // Restore the health of the zombie ships
            foreach (Fleet fleet in this.BattleSimulation.BattleSimulationFleets[interactionIndex].Fleets)
            {
                // Null fleet and ship slots are skipped.
                if (fleet == null)
                {
                    continue;
                }

                foreach (Ship ship in fleet.Ships)
                {
                    if (null == ship || !ship.Tags.Contains("Zombie"))
                    {
                        continue;
                    }

                    SimulationObjectProperty healthProperty = ship.SimulationObject.GetProperty(SimulationObjectProperties.Health);
                    float restoration = ship.SimulationObject.GetPropertyValue("EmergencyShelterHealthRestoration", 0.05f);
                    // Health and base health are both set to max health times the restoration
                    // fraction, 0.05 when the property is missing; a max health of 400 gives 20.
                    healthProperty.Value = healthProperty.BaseValue = ship.GetPropertyValue(SimulationObjectProperties.MaxHealth) * restoration;
                }
            }
        }

        // Subscribers see the cards already tagged and started for this phase.
        if (this.PhaseBegin != null)
        {
            this.PhaseBegin(this, phase);
        }

        // Status becomes "<phase name>.Begin".
        this.BattleEncounter.Status = phase.Name + ".Begin";
    }

    /// <summary>
    /// Same card tagging, playing and zombie handling as the vanilla hook, plus setting each side's
    /// targeting ratio from its phase fleet targeting and counting the local player's targeting and
    /// sorting choices. It then raises PhaseBegin and sets the status.
    /// </summary>
    private IEnumerator OnBeginPhase_Xp1(BattlePhase phase)
    {
        yield return SelectBattleCardsForAI(phase);

        // Grab interactions
        for (int interactionIndex = 0; interactionIndex < 2; interactionIndex++)
        {
            // Grab the playCard...
            BattleCard battleCard = phase.Interactions[interactionIndex].BattleCard;
            if (null != battleCard)
            {
                // ...and grab the opponentCard.
                BattleCard opponentCard = phase.Interactions[(interactionIndex + 1) % 2].BattleCard;

                // Add some runtime tags to the battle card about counter, counter by, regular... whatever needed
                battleCard.RuntimeTags.Clear();

                if (battleCard.DoesGetCounteredBy(opponentCard))
                {
                    battleCard.RuntimeTags.AddTag("Countered");
                }
                else
                {
                    battleCard.RuntimeTags.AddTag("Regular");

                    if (battleCard.DoesCounter(opponentCard))
                    {
                        battleCard.RuntimeTags.AddTag("Counter");
                    }
                }

                // If all battletime has to be played, play the regular battle card now.
                if (this.LastPhaseIndex < 0 && phase.RoundDuration > 0.0f)
                {
                    // Uses the same gate as the vanilla hook: LastPhaseIndex still negative and a
                    // positive round duration.
                    this.PlayBattleCard(interactionIndex, battleCard, phase);
                }
            }

            // Relies on OnBeginBattle_Xp1 having filled every phase's fleet targeting for both
            // sides.
            this.BattleSimulation.BattleSimulationFleets[interactionIndex].TargetingRatio = phase.FleetTargetings[interactionIndex].FleetRatioPerEnemyShip;

            // Statistics - Targeting settings and sorting
            ISessionService sessionService = _Services.GetService<ISessionService>();
            // Statistics are counted only for the side whose fleet belongs to the local player's
            // empire, once per phase.
            if (sessionService.LocalPlayer != null && sessionService.LocalPlayer.Empire == this.BattleSimulation.BattleSimulationFleets[interactionIndex].Fleet.Empire)
            {
                IGameService gameService = _Services.GetService<IGameService>();
                SteamStatisticsTracker steamStatisticsTracker = gameService.Game.SteamStatisticsTracker;

                // Each known targeting name adds 1 to its own counter; unknown names are ignored.
                switch ((string)phase.FleetTargetings[interactionIndex].Name)
                {
                    case "DefaultFleetTargeting":
                        steamStatisticsTracker.OnStatModification(this, SteamAchievementManager.StatName.FLEET_TARGETING_ACTION_1, 1);
                        break;
                    case "FocusFireFleetTargeting":
                        steamStatisticsTracker.OnStatModification(this, SteamAchievementManager.StatName.FLEET_TARGETING_ACTION_2, 1);
                        break;
                    case "StrongFireFleetTargeting":
                        steamStatisticsTracker.OnStatModification(this, SteamAchievementManager.StatName.FLEET_TARGETING_ACTION_3, 1);
                        break;
                    case "SpreadFireFleetTargeting":
                        steamStatisticsTracker.OnStatModification(this, SteamAchievementManager.StatName.FLEET_TARGETING_ACTION_4, 1);
                        break;
                    default:
                        break;
                }

                // Sorting is read from the simulation's selected sorting for this side; each known
                // name adds 1 to its counter.
                switch ((string)this.BattleSimulation.SelectedFleetSorting[interactionIndex].Name)
                {
                    case "DefaultFleetSorting":
                        steamStatisticsTracker.OnStatModification(this, SteamAchievementManager.StatName.FLEET_SORTING_ACTION_1, 1);
                        break;
                    case "DefensiveFleetSorting":
                       steamStatisticsTracker.OnStatModification(this, SteamAchievementManager.StatName.FLEET_SORTING_ACTION_2, 1);
                        break;
                    case "WeakerFirstFleetSorting":
                       steamStatisticsTracker.OnStatModification(this, SteamAchievementManager.StatName.FLEET_SORTING_ACTION_3, 1);
                        break;
                    case "MostExperiencedFleetSorting":
                       steamStatisticsTracker.OnStatModification(this, SteamAchievementManager.StatName.FLEET_SORTING_ACTION_4, 1);
                        break;
                    case "StrongestFleetSorting":
                       steamStatisticsTracker.OnStatModification(this, SteamAchievementManager.StatName.FLEET_SORTING_ACTION_5, 1);
                        break;
                    case "ProtectInvadersFleetSorting":
                       steamStatisticsTracker.OnStatModification(this, SteamAchievementManager.StatName.FLEET_SORTING_ACTION_6, 1);
                        break;
                    default:
                        break;
                }
            }

            // Zombie health uses the same formula as the vanilla hook: max health times
            // EmergencyShelterHealthRestoration, 0.05 when missing.
            if (phase.Name == "BattlePhase.Report")
            {
                // Set zombie ship health
                for (int fleetIndex = 0; fleetIndex < this.BattleSimulation.BattleSimulationFleets[interactionIndex].Fleets.Length; fleetIndex++)
                {
                    Fleet fleet = this.BattleSimulation.BattleSimulationFleets[interactionIndex].Fleets[fleetIndex];
                    if (fleet != null)
                    {
                        for (int shipIndex = 0; shipIndex < fleet.Ships.Length; shipIndex++)
                        {
                            Ship ship = fleet.Ships[shipIndex];
                            if (null != ship)
                            {
                                if (ship.Tags.Contains("Zombie"))
                                {
                                    SimulationObjectProperty healthProperty = ship.SimulationObject.GetProperty(SimulationObjectProperties.Health);
                                    float restoration = ship.SimulationObject.GetPropertyValue("EmergencyShelterHealthRestoration", 0.05f);
                                    healthProperty.Value = healthProperty.BaseValue = ship.GetPropertyValue(SimulationObjectProperties.MaxHealth) * restoration;
                                }
                            }
                        }
                    }
                }
            }
        }

        // Notif - Battle Uption Begin
        if (this.PhaseBegin != null)
        {
            // Raised after both sides are processed.
            this.PhaseBegin(this, phase);
        }

        // We've entered a new phase. Change ui to battle report screen.
        this.BattleEncounter.Status = phase.Name + ".Begin";
    }

    /// <summary>
    /// With no PhaseUpdate subscriber the enumerator ends at once; with several subscribers, C#
    /// returns only the last handler's enumerator from the delegate call, and that one is yielded.
    /// </summary>
    private IEnumerator OnUpdatePhase(BattlePhase phase)
    {
        // Notif @on - Battle Uption end
        if (this.PhaseUpdate != null)
        {
            yield return this.PhaseUpdate(this, phase);
        }
    }

    /// <summary>
    /// Removes descriptors typed NonPersistentBattle from both fleets and their heroes and the
    /// BattleTerritory descriptor from both fleets, then drops the action manager, which
    /// BuildBattleActionManager must recreate before another run.
    /// </summary>
    private void OnEndBattle()
    {
        Diagnostics.Assert(null != this.BattleSimulation.BattleSimulationFleets);
        Diagnostics.Assert(2 == this.BattleSimulation.BattleSimulationFleets.Length);

        for (int fleetIndex = 0; fleetIndex < this.BattleSimulation.BattleSimulationFleets.Length; fleetIndex++)
        {
            BattleSimulation_Fleet battleSimulationFleet = this.BattleSimulation.BattleSimulationFleets[fleetIndex];

            // Remove all the non persistent modifiers added by hero abilities
            if (null != battleSimulationFleet.Fleet.Hero)
            {
                battleSimulationFleet.Fleet.Hero.SimulationObject.RemoveDescriptorsByType("NonPersistentBattle");
            }

            // Territory descriptors are removed from the fleet only, matching where the begin
            // hooks add them.
            battleSimulationFleet.Fleet.SimulationObject.RemoveDescriptorsByType("NonPersistentBattle");
            battleSimulationFleet.Fleet.SimulationObject.RemoveDescriptorsByType("BattleTerritory");
        }

        this.BattleActionManager = null;
    }

    /// <summary>
    /// Stops the phase's actions, then decides once whether this phase ends the battle: a retreat,
    /// or a fleet whose destroyed count equals its ship count. The first such phase is stored in
    /// LastPhaseIndex and announced by mail; later phases skip the check because the index is no
    /// longer negative.
    /// </summary>
    private void OnEndPhase(BattlePhase phase)
    {
        this.BattleActionManager.StopAll(phase);

        if (this.LastPhaseIndex < 0)
        {
            bool foundLastPhase = false;
            if (this.Retreat)
            {
                foundLastPhase = true;
            }
            else
            {
                for (int fleetIndex = 0; fleetIndex < this.BattleSimulation.BattleSimulationFleets.Length; fleetIndex++)
                {
                    // A fleet with 5 ships and 5 destroyed ends the battle; the first such fleet
                    // is enough.
                    if (this.BattleSimulation.BattleSimulationFleets[fleetIndex].DestroyedShips.Count == this.BattleSimulation.BattleSimulationFleets[fleetIndex].Ships.Length)
                    {
                        foundLastPhase = true;
                        break;
                    }
                }
            }

            if (foundLastPhase)
            {
                this.LastPhaseIndex = phase.Index;
                int toIndex = this.BattleEncounter.Encounter.Actors[this.BattleEncounter.Encounter.WhoAmI].Empire.Index;
                // (WhoAmI + 1) % 2 selects the other actor.
                int playerIndex = (this.BattleEncounter.Encounter.WhoAmI + 1) % 2;
                int fromIndex = this.BattleEncounter.Encounter.Actors[playerIndex].Empire.Index;
                Diagnostics.Assert(null != this.BattleEncounter.Encounter.Actors[playerIndex].Empire.Player.PlayerController);
                Diagnostics.Assert(toIndex != fromIndex);
                // Body layout is "encounterID;lastPhaseIndex".
                string body = string.Format("{0};{1}", this.BattleEncounter.Encounter.ID, this.LastPhaseIndex);
                // Sent through the local mailbox with the local empire index in the first
                // position, the same position used for senders elsewhere in this class, and the
                // other empire second.
                this.BattleEncounter.Encounter.Actors[this.BattleEncounter.Encounter.WhoAmI].Empire.Player.PlayerController.Mailbox.Send(new Mail(toIndex, fromIndex, "Encounter.SimulationFinished", body));
            }
        }

        // Notif @on - Battle Uption end
        if (this.PhaseEnd != null)
        {
            // Runs after the end-of-battle check, so subscribers see an updated LastPhaseIndex.
            this.PhaseEnd(this, phase);
        }

        // Status becomes "<phase name>.End".
        this.BattleEncounter.Status = phase.Name + ".End";
    }

    /// <summary>
    /// roundNumber counts from 0 within the current phase.
    /// </summary>
    private void OnTurnDone(BattlePhase phase, int roundNumber)
    {
        if (this.TurnDone != null)
        {
            this.TurnDone(this, phase, roundNumber);
        }
    }

    /// <summary>
    /// Raised only when the phase reported fighting and the simulation healed.
    /// </summary>
    private void OnHealDone(BattlePhase phase)
    {
        if (this.HealDone != null)
        {
            this.HealDone(this, phase);
        }
    }

    /// <summary>
    /// Starts the card's actions for one side and records it. Only action packs whose name is among
    /// the card's runtime tags run, and in interactive mode only immediate actions start. Then the
    /// card is added as a phase event, announced by mail with its tags and cost, and counted for
    /// the local player.
    /// </summary>
    private void PlayBattleCard(int index, BattleCard battleCard, BattlePhase battlePhase)
    {
        // A side that chose no card does nothing.
        if (null == battleCard)
        {
            return;
        }

        Diagnostics.Assert(0 <= index);
        Diagnostics.Assert(index < this.BattleSimulation.BattleSimulationFleets.Length);
        Diagnostics.Assert(null != battlePhase);

        // Foreach action pack in the list
        foreach (BattleCard.Pack actionPack in battleCard.Actions)
        {
            // If there's no action, then go on the next action pack.
            if (null == actionPack.BattleActions)
            {
                continue;
            }

            // A card tagged Regular and Counter runs its packs named Regular and Counter but not
            // Countered.
            if (battleCard.RuntimeTags.Contains(actionPack.Name) == false)
            {
                continue;
            }

            // Foreach action in the pack
            foreach (BattleAction battleAction in actionPack.BattleActions)
            {
                // Start the action (create only its BattleBehaviour instances)
                if (this.BattleEncounter.Encounter.Actors[this.BattleEncounter.Encounter.WhoAmI].Mode == Encounter.Mode.Interactive && !battleAction.ImmediateMode)
                {
                    continue;
                }

                this.BattleActionManager.Start(index, battleCard, battleAction, battlePhase);
            }
        }

        // The event spans the whole phase, using the phase's start time and duration, and keeps
        // the action manager so it can reach the started actions.
        BattleEvent_BattleCard battleEvent = new BattleEvent_BattleCard(index, battleCard, battlePhase);
        battleEvent.StartTime = battlePhase.StartTime;
        battleEvent.Duration = battlePhase.Duration;
        battleEvent.BattleActionManager = this.BattleActionManager;
        battlePhase.BattleEvents.Add(battleEvent);

        float cost = 0;
        // Cost is computed on the host only, from the side's empire and hero; elsewhere the mail
        // carries 0.
        if (this.BattleEncounter.Encounter != null && this.BattleEncounter.Encounter.Host)
        {
            Hero hero = this.BattleSimulation.BattleSimulationFleets[index].Fleet.Hero;
            cost = battleCard.GetCost(this.BattleSimulation.BattleSimulationFleets[index].Fleet.Empire, hero);
        }

        // to is this side's empire and from the other side's, and they are passed to Mail in that
        // order below.
        int to = this.BattleEncounter.Encounter.Actors[index].Empire.Index;
        int playerIndex = (index + 1) % 2;
        int from = this.BattleEncounter.Encounter.Actors[playerIndex].Empire.Index;
        Diagnostics.Assert(null != this.BattleEncounter.Encounter.Actors[this.BattleEncounter.Encounter.WhoAmI].Empire.Player.PlayerController);
        // Body layout is "encounterID;phaseIndex;side;tag1|tag2;cost", with the cost in round-trip
        // format so 2.5 is sent as "2.5".
        string body = string.Format("{0};{1};{2};{3};{4}", this.BattleEncounter.Encounter.ID, battlePhase.Index, index, battleCard.RuntimeTags.ToString("|"), cost.ToString("R"));
        // Both mails go through the local actor's mailbox; the first is addressed to the other
        // side's empire, the second to this side's own empire.
        this.BattleEncounter.Encounter.Actors[this.BattleEncounter.Encounter.WhoAmI].Empire.Player.PlayerController.Mailbox.Send(new Mail(to, from, "Encounter.PlayBattleAction", body));
        this.BattleEncounter.Encounter.Actors[this.BattleEncounter.Encounter.WhoAmI].Empire.Player.PlayerController.Mailbox.Send(new Mail(to, to, "Encounter.PlayBattleAction", body));

        // Statistics - Battlecard action completion
        ISessionService sessionService = _Services.GetService<ISessionService>();
        // Card statistics are counted only when this side is the local player's empire.
        if (sessionService.LocalPlayer != null && sessionService.LocalPlayer.Empire == this.BattleSimulation.BattleSimulationFleets[index].Fleet.Empire)
        {
            IGameService gameService = _Services.GetService<IGameService>();
            SteamStatisticsTracker steamStatisticsTracker = gameService.Game.SteamStatisticsTracker;

            // Each known hero action card adds 1 to its counter; any other card name is ignored.
            switch ((string)battleCard.Name)
            {
                case "BattleHeroAction1":
                    steamStatisticsTracker.OnStatModification(this, SteamAchievementManager.StatName.BATTLECARD_HERO_1, 1);
                    break;
                case "BattleHeroAction2":
                    steamStatisticsTracker.OnStatModification(this, SteamAchievementManager.StatName.BATTLECARD_HERO_2, 1);
                    break;
                case "BattleHeroAction3":
                    steamStatisticsTracker.OnStatModification(this, SteamAchievementManager.StatName.BATTLECARD_HERO_3, 1);
                    break;
                case "BattleHeroAction4":
                    steamStatisticsTracker.OnStatModification(this, SteamAchievementManager.StatName.BATTLECARD_HERO_4, 1);
                    break;
                case "BattleHeroAction5":
                    steamStatisticsTracker.OnStatModification(this, SteamAchievementManager.StatName.BATTLECARD_HERO_5, 1);
                    break;
                case "BattleHeroAction6":
                    steamStatisticsTracker.OnStatModification(this, SteamAchievementManager.StatName.BATTLECARD_HERO_6, 1);
                    break;
                case "BattleHeroAction7":
                    steamStatisticsTracker.OnStatModification(this, SteamAchievementManager.StatName.BATTLECARD_HERO_7, 1);
                    break;
                case "BattleHeroAction8":
                    steamStatisticsTracker.OnStatModification(this, SteamAchievementManager.StatName.BATTLECARD_HERO_8, 1);
                    break;
                case "BattleHeroAction9":
                    steamStatisticsTracker.OnStatModification(this, SteamAchievementManager.StatName.BATTLECARD_HERO_9, 1);
                    break;
                default:
                    break;
            }

            // Statistics are committed right after each counted card, not once per battle.
            ISteamAchievementService steamAchievementService = _Services.GetService<ISteamAchievementService>();
            steamAchievementService.CommitGameStatistics();
        }
    }

    /// <summary>
    /// Builds the battle report from the current simulation state. It records each side's cards,
    /// ship health and points, win or lose, and hero injury, then detects a draw and computes ship
    /// and hero experience. It encodes each side as a message string, mails the report on the host,
    /// stores it on the encounter and raises BattleReported.
    /// </summary>
    private void SendReport()
    {
        BattleReport battleReport = new BattleReport();

        battleReport.Encounter = this.BattleEncounter.Encounter;
        // Per side, the sum of rounded ship levels of that side's lost ships; it feeds the enemy's
        // experience multiplier.
        int[] numberOfShipsLostBySimulationFleet = new int[this.BattleSimulation.BattleSimulationFleets.Length];
        battleReport.EmpireInfos = new BattleReport.EmpireInfo[this.BattleSimulation.BattleSimulationFleets.Length];
        for (int i = 0; i < this.BattleSimulation.BattleSimulationFleets.Length; i++)
        {
            BattleSimulation_Fleet battleSimulationFleet = this.BattleSimulation.BattleSimulationFleets[i];
            BattleReport.EmpireInfo empireInfo = new BattleReport.EmpireInfo();
            empireInfo.Empire = battleSimulationFleet.Fleet.Empire;
            // One slot per phase, holding the card name or null when that side chose none.
            empireInfo.BattleCards = new string[this.BattleSequence.BattlePhases.Length];
            for (int j = 0; j < this.BattleSequence.BattlePhases.Length; j++)
            {
                Diagnostics.Assert(this.BattleSimulation.BattleSimulationFleets.Length == 2);
                BattlePhase.Interaction interaction = this.BattleSequence.BattlePhases[j].Interactions[i];
                if (interaction.BattleCard != null)
                {
                    empireInfo.BattleCards[j] = interaction.BattleCard.Name;
                }
            }

            int numberOfShipAlive = 0;
            empireInfo.FleetInfos = new BattleReport.FleetInfo[battleSimulationFleet.Fleets.Length];
            for (int j = 0; j < battleSimulationFleet.Fleets.Length; j++)
            {
                Fleet fleet = battleSimulationFleet.Fleets[j];
                BattleReport.FleetInfo fleetInfo = new BattleReport.FleetInfo();
                fleetInfo.Fleet = fleet;
                // Sized to the fleet's ship slots, so a null ship leaves a null entry, which the
                // message encodes as ",,,".
                fleetInfo.ShipInfos = new BattleReport.ShipInfo[fleet.Ships.Length];
                for (int k = 0; k < fleet.Ships.Length; k++)
                {
                    if (null == fleet.Ships[k])
                    {
                        continue;
                    }

                    // The simulation ship is looked up at the same index k as the fleet's ship.
                    BattleSimulation_Ship battleSimulationShip = battleSimulationFleet.Ships[k];
                    Ship ship = fleet.Ships[k];
                    BattleReport.ShipInfo shipInfo = new BattleReport.ShipInfo();
                    shipInfo.RemainingHealth = ship.GetPropertyValue(SimulationObjectProperties.Health);
                    // Only ships with positive health add health, command and military points,
                    // count toward NumberOfShips and get their damaged sub-ship modules listed.
                    if (0.0f < shipInfo.RemainingHealth)
                    {
                        fleetInfo.Health += shipInfo.RemainingHealth;
                        fleetInfo.CommandPoints += ship.GetPropertyValue(SimulationObjectProperties.CommandPoint);
                        fleetInfo.MilitaryPoints += ship.GetPropertyValue(SimulationObjectProperties.MilitaryPower);
                        empireInfo.NumberOfShips++;
                        numberOfShipAlive++;
                        // Zombies count as ships but not as survivors; 3 living ships including 1
                        // zombie give 2 survivors, and a side with only zombie survivors loses.
                        if (ship.Tags.Contains("Zombie"))
                        {
                            numberOfShipAlive--;
                        }

                        // Set the SubShip damaged states
                        shipInfo.DamagedSubShipModuleNames = new List<StaticString>();
                        if (null != battleSimulationShip && null != battleSimulationShip.SubShipsBySubShipClasses)
                        {
                            foreach (KeyValuePair<StaticString, List<BattleSimulation_SubShip>> subShipsBySubShipClass in battleSimulationShip.SubShipsBySubShipClasses)
                            {
                                for (int indexSubShip = 0; indexSubShip < subShipsBySubShipClass.Value.Count; indexSubShip++)
                                {
                                    // A sub-ship whose remaining quantity is zero or below counts
                                    // as a damaged module.
                                    if (subShipsBySubShipClass.Value[indexSubShip].RemainingQuantity <= 0)
                                    {
                                        shipInfo.DamagedSubShipModuleNames.Add(subShipsBySubShipClass.Value[indexSubShip].SubShipModule.Name);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        empireInfo.NumberOfShipsLost++;
                        // Lost ships of levels 2 and 3.4 add 2 + 3 = 5 to the side's level total.
                        numberOfShipsLostBySimulationFleet[i] += Mathf.RoundToInt(ship.SimulationObject.GetPropertyBaseValue(SimulationObjectProperties.ShipLevel, 0.0f));
                    }

                    fleetInfo.ShipInfos[k] = shipInfo;
                }

                empireInfo.FleetInfos[j] = fleetInfo;
            }

            // Win with any non-zombie survivor; a retreating side always loses.
            empireInfo.Result = (0 < numberOfShipAlive) ? BattleReport.Result.Win : BattleReport.Result.Lose;
            if (battleSimulationFleet.Retreat)
            {
                empireInfo.Result = BattleReport.Result.Lose;
            }

            if (null != battleSimulationFleet.Fleet.Hero)
            {
                BattleReport.HeroInfo heroInfo = new BattleReport.HeroInfo();
                heroInfo.Hero = battleSimulationFleet.Fleet.Hero;

                // At this point Result is only Win or Lose. A winner's hero is not injured, a
                // loser's hero is injured unless the side retreated, and Draw would leave Injured
                // at its default.
                switch (empireInfo.Result)
                {
                    case BattleReport.Result.Win:
                        heroInfo.Injured = 0;
                        break;
                    case BattleReport.Result.Draw:
                        break;
                    case BattleReport.Result.Lose:
                        if (!battleSimulationFleet.Retreat)
                        {
                            heroInfo.Injured = 1;
                        }
                        else
                        {
                            heroInfo.Injured = 0;
                            break;
                        }

                        break;
                }

                empireInfo.HeroInfo = heroInfo;
            }

            battleReport.EmpireInfos[i] = empireInfo;
        }

        // It is a draw when every side has the same result, so both winning or both losing becomes
        // a draw for both.
        if (1 < battleReport.EmpireInfos.Length)
        {
            // Defining if there's a draw
            bool isDraw = true;
            BattleReport.Result firstResult = battleReport.EmpireInfos[0].Result;
            for (int i = 1; i < battleReport.EmpireInfos.Length; i++)
            {
                if (battleReport.EmpireInfos[i].Result != firstResult)
                {
                    isDraw = false;
                    break;
                }
            }

            // Experience
            for (int i = 0; i < battleReport.EmpireInfos.Length; i++)
            {
                BattleReport.EmpireInfo playerInfo = battleReport.EmpireInfos[i];
                float playerXPPerEnnemyShip = 0.0f;
                float playerXPPerHero = 0.0f;
                float playerXPPerInjuredEnnemy = 0.0f;
                // Base rates come from the empire's properties for draw, victory or defeat; the
                // injured-enemy bonus stays 0 unless this side won against a side that has hero
                // info.
                if (isDraw)
                {
                    playerInfo.Result = BattleReport.Result.Draw;
                    playerXPPerEnnemyShip = playerInfo.Empire.GetPropertyValue(SimulationObjectProperties.ShipXPPerBattleDraw);
                    playerXPPerHero = playerInfo.Empire.GetPropertyValue(SimulationObjectProperties.HeroXPPerBattleDraw);
                }
                else
                {
                    if (playerInfo.Result == BattleReport.Result.Win)
                    {
                        playerXPPerEnnemyShip = playerInfo.Empire.GetPropertyValue(SimulationObjectProperties.ShipXPPerBattleVictory);
                        playerXPPerHero = playerInfo.Empire.GetPropertyValue(SimulationObjectProperties.HeroXPPerBattleVictory);
                    }
                    else
                    {
                        playerXPPerEnnemyShip = playerInfo.Empire.GetPropertyValue(SimulationObjectProperties.ShipXPPerBattleDefeat);
                        playerXPPerHero = playerInfo.Empire.GetPropertyValue(SimulationObjectProperties.HeroXPPerBattleDefeat);
                    }
                }

                for (int j = 0; j < battleReport.EmpireInfos.Length; j++)
                {
                    // Count only in relation with enemy
                    if (i == j)
                    {
                        continue;
                    }

                    // Both rates are scaled by the enemy's level total plus its lost ship count;
                    // an enemy that lost ships of level 3 and 4 gives 7 + 2 = 9, so a rate of 10
                    // becomes 90.
                    playerXPPerEnnemyShip *= numberOfShipsLostBySimulationFleet[j] + battleReport.EmpireInfos[j].NumberOfShipsLost;
                    playerXPPerHero *= numberOfShipsLostBySimulationFleet[j] + battleReport.EmpireInfos[j].NumberOfShipsLost;
                    if (playerInfo.Result == BattleReport.Result.Win && battleReport.EmpireInfos[j].HeroInfo != null)
                    {
                        playerXPPerInjuredEnnemy = playerInfo.Empire.GetPropertyValue(SimulationObjectProperties.HeroXPPerEnnemyInjured);
                    }
                }

                // Ship experience is split across this side's surviving ships (zombies included)
                // when there are more than one: 90 over 3 ships gives 30 each.
                if (playerInfo.NumberOfShips > 1)
                {
                    playerXPPerEnnemyShip /= playerInfo.NumberOfShips;
                }

                if (playerInfo.HeroInfo != null)
                {
                    // Hero experience is (default + scaled hero rate) times the hero's bonus, plus
                    // the injured bonus times its own hero multiplier when that bonus is positive.
                    playerInfo.HeroInfo.Experience = playerInfo.Empire.GetPropertyValue(SimulationObjectProperties.HeroXPPerBattleDefault) + playerXPPerHero;
                    playerInfo.HeroInfo.Experience *= playerInfo.HeroInfo.Hero.GetPropertyValue(SimulationObjectProperties.XPPerBattleBonus);
                    if (playerXPPerInjuredEnnemy > 0f)
                    {
                        playerXPPerInjuredEnnemy *= playerInfo.HeroInfo.Hero.GetPropertyValue(SimulationObjectProperties.XPPerEnnemyInjuredBonus);
                        playerInfo.HeroInfo.Experience += playerXPPerInjuredEnnemy;
                    }
                }

                for (int j = 0; j < playerInfo.FleetInfos.Length; j++)
                {
                    BattleReport.FleetInfo playerFleetInfo = playerInfo.FleetInfos[j];
                    for (int k = 0; k < playerFleetInfo.ShipInfos.Length; k++)
                    {
                        BattleReport.ShipInfo playerShipInfo = playerFleetInfo.ShipInfos[k];
                        if (playerShipInfo != null)
                        {
                            // Every non-null ship entry, dead or alive, gets the default ship
                            // experience plus the per-ship share.
                            playerShipInfo.Experience = playerInfo.Empire.GetPropertyValue(SimulationObjectProperties.ShipXPPerBattleDefault) + playerXPPerEnnemyShip;
                        }
                    }
                }
            }
        }

        // Replaced by the encounter ID when an encounter exists.
        battleReport.Message = "no encounter";

        if (battleReport.Encounter != null)
        {
            battleReport.Message = string.Format("{0}", battleReport.Encounter.ID);
        }

        // A battle that ran through every phase without an early end gets the phase count, for
        // example 5 for a 5-phase sequence.
        if (this.LastPhaseIndex < 0)
        {
            this.LastPhaseIndex = this.BattleSequence.BattlePhases.Length;
        }

        battleReport.LastPhaseIndex = this.LastPhaseIndex;
        foreach (BattleReport.EmpireInfo empireInfo in battleReport.EmpireInfos)
        {
            // The empire part is "empireIndex,result,shipCount,shipsLost", with the result written
            // as its integer value.
            string empireMessage = string.Format("{0},{1},{2},{3}", empireInfo.Empire.Index, (int)empireInfo.Result, empireInfo.NumberOfShips, empireInfo.NumberOfShipsLost);
            // Cards are a backslash then one comma-separated slot per phase; with three phases and
            // a card only in the second, it reads "\,CardName,".
            string battleCardsMessage = "\\";
            for (int i = 0; i < empireInfo.BattleCards.Length; i++)
            {
                string battleCardMessage = empireInfo.BattleCards[i];
                battleCardsMessage += string.IsNullOrEmpty(battleCardMessage) ? string.Empty : battleCardMessage;
                if (i < empireInfo.BattleCards.Length - 1)
                {
                    battleCardsMessage += ",";
                }
            }

            // A bare backslash means no hero; otherwise "\heroID,experience,injured", with
            // experience truncated to an integer.
            string heroMessage = "\\";
            if (empireInfo.HeroInfo != null)
            {
                heroMessage = string.Format("\\{0},{1},{2}", empireInfo.HeroInfo.Hero.ID, (int)empireInfo.HeroInfo.Experience, empireInfo.HeroInfo.Injured);
            }

            string shipMessage = string.Empty;
            foreach (BattleReport.FleetInfo fleetInfo in empireInfo.FleetInfos)
            {
                // Each fleet appends "\fleetIndex" and then ",experience,health,damagedModules"
                // per ship, module names joined with "|" and numbers truncated to integers.
                string fleetMessage = string.Format("\\{0}", fleetInfo.Fleet.Index);
                foreach (BattleReport.ShipInfo shipInfo in fleetInfo.ShipInfos)
                {
                    if (shipInfo == null)
                    {
                        fleetMessage += ",,,";
                    }
                    else
                    {
                        string damagedSubShip = string.Empty;
                        if (null != shipInfo.DamagedSubShipModuleNames)
                        {
                            for (int indexDamagedSubShip = 0; indexDamagedSubShip < shipInfo.DamagedSubShipModuleNames.Count; indexDamagedSubShip++)
                            {
                                damagedSubShip += shipInfo.DamagedSubShipModuleNames[indexDamagedSubShip].ToString();
                                if (indexDamagedSubShip < shipInfo.DamagedSubShipModuleNames.Count - 1)
                                {
                                    damagedSubShip += "|";
                                }
                            }
                        }

                        fleetMessage += string.Format(",{0},{1},{2}", (int)shipInfo.Experience, (int)shipInfo.RemainingHealth, damagedSubShip);
                    }
                }

                shipMessage += fleetMessage;
            }

            empireInfo.Message = empireMessage + battleCardsMessage + heroMessage + shipMessage;
        }

        // Stored before SendUpdate runs, so the report-phase update can include results and hero
        // experience.
        this.BattleReport = battleReport;

        // Only the host mails the report, to its own empire and to the other actor's empire,
        // through the local mailbox.
        if (this.BattleEncounter.Encounter != null && this.BattleEncounter.Encounter.Host)
        {
            Diagnostics.Assert(-1 != this.BattleEncounter.Encounter.WhoAmI);
            string report = battleReport.ToString();
            Encounter.Actor actor = this.BattleEncounter.Encounter.Actors[this.BattleEncounter.Encounter.WhoAmI];
            Encounter.Actor otherActor = this.BattleEncounter.Encounter.Actors[this.BattleEncounter.Encounter.WhoAmI ^ 1];
            actor.Empire.Player.PlayerController.Mailbox.Send(new Mail(actor.Empire.Index, actor.Empire.Index, "Encounter.Report", report));
            actor.Empire.Player.PlayerController.Mailbox.Send(new Mail(actor.Empire.Index, otherActor.Empire.Index, "Encounter.Report", report));
        }

        this.BattleEncounter.BattleReport = this.BattleReport;
        // Both the battle encounter and its encounter receive the same report object.
        this.BattleEncounter.Encounter.BattleReport = this.BattleReport;

        // Notif @p - Battle Report is build
        if (this.BattleReported != null)
        {
            // Raised after the report is stored and mailed.
            this.BattleReported(this, this.BattleReport);
        }
    }

    #endregion

    #region Mails subscriptions

    /// <summary>
    /// Handles only added mails. "Encounter.Action" sets the opposing side's card for one phase
    /// from a comma-separated body "encounterID,phaseIndex,cardName". Other subjects and other
    /// change actions are ignored.
    /// </summary>
    public void Mailbox_InboxCollectionChange(object sender, CollectionChangeEventArgs e)
    {
        ISessionService sessionService = _Services.GetService<ISessionService>();
        switch (e.Action)
        {
            case CollectionChangeAction.Add:
                if (e.Element is Mail)
                {
                    Mail mail = e.Element as Mail;
                    switch (mail.Subject)
                    {
                        case "Encounter.Action":
                            {
                                // The IA has chosen an action battlecard
                                Diagnostics.Assert(null != sessionService.LocalPlayer);
                                Diagnostics.Assert(null != sessionService.LocalPlayer.Empire);
                                Diagnostics.Assert(mail.To == sessionService.LocalPlayer.Empire.Index);

                                string[] parameters = mail.Body.Split(',');
                                Diagnostics.Assert(3 == parameters.Length);
                                string encounterId = parameters[0];
                                // The encounter is looked up through the local empire's defense
                                // department and only asserted to exist; the phase is indexed in
                                // this manager's own sequence.
                                Encounter encounter = sessionService.LocalPlayer.Empire.DepartmentOfDefense.FindEncounterByID(encounterId);
                                Diagnostics.Assert(null != encounter);

                                // Convert.ToInt32 throws on a non-numeric phase index.
                                int index = Convert.ToInt32(parameters[1]);
                                string battleCardName = parameters[2];
                                // The card is stored on the side opposite the local actor.
                                int opponentIndex = encounter.WhoAmI ^ 1;
                                BattlePhase.Interaction interaction = this.BattleSequence.BattlePhases[index].Interactions[opponentIndex];
                                // Cleared first, so an empty name or a name not in the deck leaves
                                // that side with no card.
                                interaction.BattleCard = null;
                                if (!string.IsNullOrEmpty(battleCardName))
                                {
                                    foreach (BattleCard battleCard in interaction.Deck)
                                    {
                                        // The first deck card with a matching name is used.
                                        if (battleCard.Name == battleCardName)
                                        {
                                            interaction.BattleCard = battleCard;
                                            Diagnostics.Log("[BattleManager][Mailbox] Encounter.Action: opponent has chosen action '" + battleCard.Name + "' for phase #" + index + ".");
                                            break;
                                        }
                                    }
                                }
                                break;
                            }
                        case "Encounter.ActionChoice":
                            {
                                // The IS has chosen a new battlecard for the next coming phase
                                break;
                            }
                    }
                }

                break;
        }
    }

    #endregion

    /// <summary>
    /// On the host only, builds an update mail with phase timing and per-side totals and
    /// statistics, and sends it to both empires. Once a report exists, destroyed zombie ships are
    /// counted with the living ones.
    /// </summary>
    private void SendUpdate(BattlePhase battlePhase, bool report = false)
    {
        if (this.BattleEncounter.Encounter != null && this.BattleEncounter.Encounter.Host)
        {
            // The header is "encounterID;phaseName,startTime,duration,sequenceDuration", with
            // times truncated to integers.
            string body = string.Format("{0};{1},{2},{3},{4}", this.BattleEncounter.Encounter.ID, battlePhase.Name, (int)battlePhase.StartTime, (int)battlePhase.Duration, (int)this.BattleSequence.Duration);
            string bodyForApi = body;
            string bodyForReport = body;
            for (int batteSimulationFleetIndex = 0; batteSimulationFleetIndex < this.BattleSimulation.BattleSimulationFleets.Length; batteSimulationFleetIndex++)
            {
                BattleSimulation_Fleet battleSimulationFleet = this.BattleSimulation.BattleSimulationFleets[batteSimulationFleetIndex];

                float health = 0.0f;
                float maxHealth = 0.0f;
                float commandPoints = 0.0f;
                float milPoints = 0.0f;
                int shipsLiving = 0;
                BattleSimulation_Ship.Statistics fleetStatistics = new BattleSimulation_Ship.Statistics();
                Dictionary<StaticString, BattleSimulation_Ship.Statistics> fleetStatisticsByWeaponClass = new Dictionary<StaticString, BattleSimulation_Ship.Statistics>();
                // These two-entry arrays are indexed by isLiving below: 0 for living ships, 1 for
                // destroyed ones.
                Dictionary<ShipDesign, int>[] shipDesignCount = { new Dictionary<ShipDesign, int>(), new Dictionary<ShipDesign, int>() };
                Dictionary<ShipDesign, Dictionary<StaticString, BattleSimulation_Ship.Statistics>>[] fleetStatisticsByShipDesign = { new Dictionary<ShipDesign, Dictionary<StaticString, BattleSimulation_Ship.Statistics>>(), new Dictionary<ShipDesign, Dictionary<StaticString, BattleSimulation_Ship.Statistics>>() };

                // Copies of the fleet's collections, so moving zombies between them leaves the
                // simulation's own lists unchanged.
                List<BattleSimulation_Ship> livingShip = new List<BattleSimulation_Ship>(battleSimulationFleet.LivingShips);
                List<BattleSimulation_Ship> destroyedShip = new List<BattleSimulation_Ship>(battleSimulationFleet.DestroyedShips);
                for (int i = 0; i < destroyedShip.Count; i++)
                {
                    BattleSimulation_Ship battleSimulationShip = destroyedShip[i];
                    if (null != this.BattleReport && battleSimulationShip.Ship.Tags.Contains("Zombie"))
                    {
                        // RemoveAt(i--) steps back after removal, so the next ship is not skipped.
                        destroyedShip.RemoveAt(i--);
                        livingShip.Add(battleSimulationShip);
                    }
                }

                Dictionary<int, BattleStatistics.FleetStatistics.ShipStatistics> dShipStatistics = new Dictionary<int, BattleStatistics.FleetStatistics.ShipStatistics>();
                for (int isLiving = 0; isLiving < 2; isLiving++)
                {
                    // Living ships are processed first, then destroyed ones, each into its own
                    // design counts and design statistics.
                    List<BattleSimulation_Ship> ships = isLiving == 0 ? livingShip : destroyedShip;
                    Dictionary<ShipDesign, Dictionary<StaticString, BattleSimulation_Ship.Statistics>> currentFleetStatisticsByShipDesign = fleetStatisticsByShipDesign[isLiving];
                    foreach (var ship in ships)
                    {
                        if (null == ship.Ship || null == ship.Ship.ShipDesign)
                        {
                            continue;
                        }

                        // Only ships with positive health add to the side's totals; others are
                        // reported with health -1 in their ship statistics.
                        float shipHealth = ship.Health;
                        if (0.0f < ship.Health)
                        {
                            health += ship.Health;
                            maxHealth += ship.Ship.SimulationObject.GetPropertyValue(SimulationObjectProperties.MaxHealth, 0.0f);
                            commandPoints += ship.Ship.SimulationObject.GetPropertyValue(SimulationObjectProperties.CommandPoint, 0.0f);
                            milPoints += ship.Ship.SimulationObject.GetPropertyValue(SimulationObjectProperties.MilitaryPower, 0.0f);
                            shipsLiving++;
                        }
                        else
                        {
                            shipHealth = -1.0f;
                        }

                        BattleStatistics.FleetStatistics.ShipStatistics shipStatistics = new BattleStatistics.FleetStatistics.ShipStatistics(ship.Ship.Index, shipHealth, ship.MaxHealthProperty.Value, ship.Ship.GetPropertyValue(SimulationObjectProperties.Level), ship.Ship.ShipDesign);
                        // Keyed by ship index, so a ship met twice keeps its last entry, the one
                        // from the destroyed list.
                        if (!dShipStatistics.ContainsKey(ship.Ship.Index))
                        {
                            dShipStatistics.Add(ship.Ship.Index, shipStatistics);
                        }
                        else
                        {
                            dShipStatistics[ship.Ship.Index] = shipStatistics;
                        }

                        // Counts ships per design separately for living and destroyed lists.
                        if (!shipDesignCount[isLiving].ContainsKey(ship.Ship.ShipDesign))
                        {
                            shipDesignCount[isLiving].Add(ship.Ship.ShipDesign, 1);
                        }
                        else
                        {
                            shipDesignCount[isLiving][ship.Ship.ShipDesign]++;
                        }

                        Dictionary<StaticString, BattleSimulation_Ship.Statistics> currentFleetStatisticsByShipDesignAndWeaponClass = null;
                        if (!currentFleetStatisticsByShipDesign.TryGetValue(ship.Ship.ShipDesign, out currentFleetStatisticsByShipDesignAndWeaponClass))
                        {
                            currentFleetStatisticsByShipDesignAndWeaponClass = new Dictionary<StaticString, BattleSimulation_Ship.Statistics>();
                            currentFleetStatisticsByShipDesign.Add(ship.Ship.ShipDesign, currentFleetStatisticsByShipDesignAndWeaponClass);
                        }

                        // Weapon class and sub-ship class statistics are merged into the same
                        // dictionaries, keyed by class name.
                        foreach (var shipStatisticsByWeaponClass in ship.StatisticsByWeaponClasses)
                        {
                            fleetStatistics += shipStatisticsByWeaponClass.Value;
                            if (!fleetStatisticsByWeaponClass.ContainsKey(shipStatisticsByWeaponClass.Key))
                            {
                                fleetStatisticsByWeaponClass.Add(shipStatisticsByWeaponClass.Key, new BattleSimulation_Ship.Statistics());
                            }

                            fleetStatisticsByWeaponClass[shipStatisticsByWeaponClass.Key] += shipStatisticsByWeaponClass.Value;

                            if (!currentFleetStatisticsByShipDesignAndWeaponClass.ContainsKey(shipStatisticsByWeaponClass.Key))
                            {
                                currentFleetStatisticsByShipDesignAndWeaponClass.Add(shipStatisticsByWeaponClass.Key, new BattleSimulation_Ship.Statistics());
                            }

                            currentFleetStatisticsByShipDesignAndWeaponClass[shipStatisticsByWeaponClass.Key] += shipStatisticsByWeaponClass.Value;
                        }

                        foreach (var shipStatisticsByWeaponClass in ship.StatisticsBySubShipClasses)
                        {
                            fleetStatistics += shipStatisticsByWeaponClass.Value;
                            if (!fleetStatisticsByWeaponClass.ContainsKey(shipStatisticsByWeaponClass.Key))
                            {
                                fleetStatisticsByWeaponClass.Add(shipStatisticsByWeaponClass.Key, new BattleSimulation_Ship.Statistics());
                            }

                            fleetStatisticsByWeaponClass[shipStatisticsByWeaponClass.Key] += shipStatisticsByWeaponClass.Value;

                            if (!currentFleetStatisticsByShipDesignAndWeaponClass.ContainsKey(shipStatisticsByWeaponClass.Key))
                            {
                                currentFleetStatisticsByShipDesignAndWeaponClass.Add(shipStatisticsByWeaponClass.Key, new BattleSimulation_Ship.Statistics());
                            }

                            currentFleetStatisticsByShipDesignAndWeaponClass[shipStatisticsByWeaponClass.Key] += shipStatisticsByWeaponClass.Value;
                        }
                    }
                }

                int result = 0;
                if (this.BattleReport != null)
                {
                    // 0 until the report exists; afterwards the side's result is read at the same
                    // index, since SendReport builds its entries in fleet order.
                    result = (int)this.BattleReport.EmpireInfos[batteSimulationFleetIndex].Result;
                }

                // -1 means the side has no hero; experience stays 0 until the report exists.
                int heroID = -1;
                int heroExperience = 0;
                if (null != battleSimulationFleet.Fleet.Hero)
                {
                    heroID = battleSimulationFleet.Fleet.Hero.ID;
                    if (this.BattleReport != null)
                    {
                        heroExperience = (int)this.BattleReport.EmpireInfos[batteSimulationFleetIndex].HeroInfo.Experience;
                    }
                }

                string subShipsFormat = String.Empty;
                foreach (var subShipsByClass in battleSimulationFleet.SubShipsBySubShipClasses)
                {
                    int subShipsLiving = 0;
                    // Total sub-ships of the class; with 10 total and 7 living the entry is
                    // "Class|7|3||".
                    int subShipsDestroyed = battleSimulationFleet.SubShipsBySubShipClasses[subShipsByClass.Key].Count;
                    if (battleSimulationFleet.LivingSubShips.ContainsKey(subShipsByClass.Key))
                    {
                        subShipsLiving = battleSimulationFleet.LivingSubShips[subShipsByClass.Key].Count;
                    }

                    subShipsFormat += string.Format("{0}|{1}|{2}||", subShipsByClass.Key, subShipsLiving, (subShipsDestroyed - subShipsLiving));
                }

                StringBuilder shipStatisticsBuilder = new StringBuilder();
                foreach (var iShipStatistics in dShipStatistics)
                {
                    // Encoded ship statistics are appended one after another without a separator.
                    shipStatisticsBuilder.Append(iShipStatistics.Value.Encode());
                }

                string shipStatisticsFormat = shipStatisticsBuilder.ToString();
                // Each side appends
                // ";empireIndex,result,health,maxHealth,commandPoints,militaryPoints,livingShips,heroID,heroExperience,subShips,shipStatistics".
                bodyForReport += string.Format(";{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10}", battleSimulationFleet.Fleet.Empire.Index, result, (int)health, (int)maxHealth, (int)commandPoints, (int)milPoints, shipsLiving, heroID, heroExperience, subShipsFormat, shipStatisticsFormat);
                bodyForApi += string.Format(";{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10}", battleSimulationFleet.Fleet.Empire.Index, result, (int)health, (int)maxHealth, (int)commandPoints, (int)milPoints, shipsLiving, heroID, heroExperience, subShipsFormat, shipStatisticsFormat);

                // Two ",long[...]" blocks follow for each side, living first and destroyed second.
                for (int isLiving = 0; isLiving < 2; isLiving++)
                {
                    Dictionary<ShipDesign, Dictionary<StaticString, BattleSimulation_Ship.Statistics>> shipsStatisticsByShipDesign = fleetStatisticsByShipDesign[isLiving];
                    string currentFleetStatisticsByShipDesign = String.Empty;
                    foreach (var shipStatisticsByShipDesign in shipsStatisticsByShipDesign)
                    {
                        int shipCount = shipDesignCount[isLiving][shipStatisticsByShipDesign.Key];
                        if (!string.IsNullOrEmpty(currentFleetStatisticsByShipDesign))
                        {
                            currentFleetStatisticsByShipDesign += "##";
                        }

                        // Designs are separated by "##", and each design starts with
                        // "serial#count", followed by
                        // "#class|salvosFired|damageFired|salvosReceived|damageReceived" per class
                        // with truncated integers.
                        currentFleetStatisticsByShipDesign += string.Format("{0}#{1}", shipStatisticsByShipDesign.Key.Serial, shipCount);

                        foreach (var shipStatisticsByWeaponClass in shipStatisticsByShipDesign.Value)
                        {
                            BattleSimulation_Ship.Statistics statistics = shipStatisticsByWeaponClass.Value;
                            currentFleetStatisticsByShipDesign += string.Format("#{0}|{1}|{2}|{3}|{4}", shipStatisticsByWeaponClass.Key, (int)statistics.NumberOfSalvosFired, (int)statistics.DamageFired, (int)statistics.NumberOfSalvosReceived, (int)statistics.DamageReceived);
                        }
                    }

                    bodyForReport += string.Format(",long[{0}]", currentFleetStatisticsByShipDesign);
                }
            }

            // Only the report body, with the long blocks, is mailed, to the local empire and to
            // the other actor's empire through the local mailbox.
            body = bodyForReport;
            Encounter.Actor actor = this.BattleEncounter.Encounter.Actors[this.BattleEncounter.Encounter.WhoAmI];
            Encounter.Actor otherActor = this.BattleEncounter.Encounter.Actors[this.BattleEncounter.Encounter.WhoAmI ^ 1];
            actor.Empire.Player.PlayerController.Mailbox.Send(new Mail(actor.Empire.Index, actor.Empire.Index, "Encounter.Update", body));
            actor.Empire.Player.PlayerController.Mailbox.Send(new Mail(actor.Empire.Index, otherActor.Empire.Index, "Encounter.Update", body));
        }
    }

    #endregion

    #region Nested type: BattleBegunHandler

    /// <summary>
    /// Raised by the begin-battle hooks with the manager as sender.
    /// </summary>
    public delegate void BattleBegunHandler(object sender);

    #endregion

    #region Nested type: BattlePhaseHandler

    /// <summary>
    /// Used for the phase begin, phase end and heal hooks.
    /// </summary>
    public delegate void BattlePhaseHandler(object sender, BattlePhase currentBattlePhase);
    
    #endregion

    #region Nested type: BattlePhaseUpdateHandler

    /// <summary>
    /// Its returned enumerator is yielded by RunBattle through OnUpdatePhase, so a subscriber can
    /// spread its work over several frames.
    /// </summary>
    public delegate IEnumerator BattlePhaseUpdateHandler(object sender, BattlePhase currentBattlePhase);

    #endregion

    #region Nested type: BattleReportHandler

    /// <summary>
    /// Receives the report that SendReport has just stored.
    /// </summary>
    public delegate void BattleReportHandler(object sender, BattleReport battleRaport);

    #endregion

    #region Nested type: OnBeginBattleHandler

    /// <summary>
    /// Matched by the vanilla and expansion begin-battle methods chosen in the constructor.
    /// </summary>
    public delegate void OnBeginBattleHandler();

    #endregion

    #region Nested type: OnBeginPhaseHandler

    /// <summary>
    /// Matched by the vanilla and expansion begin-phase coroutines; the returned enumerator is
    /// yielded at the start of every phase.
    /// </summary>
    public delegate IEnumerator OnBeginPhaseHandler(BattlePhase battlePhase);

    #endregion

    #region Nested type: RoundHandler

    /// <summary>
    /// roundNumber is the zero-based round within the phase passed in.
    /// </summary>
    public delegate void RoundHandler(object sender, BattlePhase currentBattlePhase, int roundNumber);

    #endregion
}
