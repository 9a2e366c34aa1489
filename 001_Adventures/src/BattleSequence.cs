    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;

    /// <summary>
    /// A basic battle sequence class. Contains data for the whole battle as well as battle events.
    /// </summary>
    [Serializable()]
    [XmlType("BattleSequence")]
    public class BattleSequence : IDatatableElement, ICloneable
    {
        /// <summary>
        /// Battle template from the datatable. Clone it before calling Reset, because Reset writes
        /// runtime state into the phases.
        /// </summary>
        public BattleSequence()
        {
        }

        /// <summary>
        /// Getss the array of battle phases for this battle sequence.
        /// </summary>
        [XmlElement(Type = typeof(BattlePhase), ElementName = "BattlePhase")]
        public BattlePhase[] BattlePhases { get; set; }

        /// <summary>
        /// Gets the duration (in seconds) of the battle as the sum of all battle phase durations.
        /// </summary>
        [XmlIgnore()]
        public float Duration { get; set; }

        /// <summary>
        /// Gets/sets the battle-phase-lock duration.
        /// </summary>
        [XmlElement()]
        public float LockDuration { get; set; }

        /// <summary>
        /// Gets the battle sequence name.
        /// </summary>
        [XmlIgnore()]
        public StaticString Name { get; set; }

        [XmlAttribute("Name")]
        public string XmlSerializableName
        {
            get
            {
                return ((StaticString)null != this.Name) ? this.Name.ToString() : string.Empty;
            }

            set
            {
                this.Name = new StaticString(value);
            }
        }

        #region ICloneable implementation
        public object Clone()
        {
            BattleSequence battleSequence = (BattleSequence)this.MemberwiseClone();

            // should never be shared
            battleSequence.BattlePhases = new BattlePhase[this.BattlePhases.Length];
            
            for (int i = 0; i < this.BattlePhases.Length; i++)
            {
                battleSequence.BattlePhases[i] = (BattlePhase)this.BattlePhases[i].Clone();
            }

            return battleSequence;
        }
        #endregion

        #region IDatatableElement implementation
        /// <summary>
        /// Resets the battle sequence.
        /// </summary>
        /// <param name="battleSimulationFleets">Non-null collection of battle simulation fleets to determine focus states as well as fleet properties and objects.</param>
        public void Reset(BattleSimulation_Fleet[] battleSimulationFleets)
        {
            Diagnostics.Assert(null != battleSimulationFleets);
            // The code assumes exactly two sides, as the fixed arrays of size 2 below also do.
            Diagnostics.Assert(2 == battleSimulationFleets.Length);

            this.Duration = 0.0f;

            IDatatable<BattleCard> battleCardDatatable = _Datatables.GetDatatable<IDatatable<BattleCard>>();
            Diagnostics.Assert(null != battleCardDatatable);

            // These flags control which phase receives the default fleet targeting. Without the
            // expansion the first flag starts true, so no targeting is ever assigned.
            bool unsetFirstFleetTargeting = false, setSecondFleetTargeting = false;

            IFleetTargetingDatatable fleetTargetingDatatable = _Datatables.GetDatatable<IFleetTargetingDatatable>();
            Diagnostics.Assert(null != fleetTargetingDatatable);

            FleetTargeting defaultFleetTargeing = null;
            if (DLC.ExpansionPack.Activated)
            {
                defaultFleetTargeing = ((IDatatable<FleetTargeting>)fleetTargetingDatatable).GetValue("DefaultFleetTargeting");
                Diagnostics.Assert(null != defaultFleetTargeing);
            }
            else
            {
                unsetFirstFleetTargeting = true;
            }

            for (int i = 0; i < this.BattlePhases.Length; ++i)
            {
                BattlePhase battlePhase = this.BattlePhases[i];

                // StartTime is the sum of the earlier phase durations, e.g. durations 10 and 15
                // give start times 0 and 10.
                battlePhase.Index = i;
                battlePhase.StartTime = this.Duration;
                battlePhase.Duration = battlePhase.XmlSerializableDuration;
                this.Duration += battlePhase.Duration;
                battlePhase.Locked = false;

                // reset battle phase events
                battlePhase.BattleEvents.Clear();

                // reset battle phase card interactions
                battlePhase.Interactions = new BattlePhase.Interaction[2];

                // reset fleet targetings
                battlePhase.FleetTargetings = new FleetTargeting[2];
                
                // for each battle empire
                for (int j = 0; j < 2; j++)
                {
                    Diagnostics.Assert(null != battleSimulationFleets[j], "[BattleSequence] Reset: battle simulation fleet reference is null for (" + j + ").");

                    // create interpreter context only with the current fleet prior to applying the modifiers
                    InterpreterContext interpreterContext = new InterpreterContext(battleSimulationFleets[j].Fleet.SimulationObject);

                    // create list containing all valid battle cards
                    List<BattleCard> validBattlecardList = new List<BattleCard>();
                    foreach (BattleCard var in battleCardDatatable.GetValues())
                    {
                        bool isBattleCardValid = true;

                        // check the battle card tags - each not found tag will implicitly dismiss the battle card
                        if (null != battlePhase.Simulation && null != battlePhase.Simulation.Filters)
                        {
                            foreach (string tag in battlePhase.Simulation.Filters)
                            {
                                if (!var.Tags.Contains(tag))
                                {
                                    isBattleCardValid = false;
                                    break;
                                }
                            }
                        }

                        // A card is rejected if any check fails, but all checks still run for each
                        // card.
                        Empire empire = battleSimulationFleets[j].Fleet.Empire;
                        Diagnostics.Assert(null != empire);

                        // check wether the battle card has been unlocked
                        if (!var.CheckUnlocked(empire.DepartmentOfScience))
                        {
                            isBattleCardValid = false;
                        }

                        // check the battle card prerequisites
                        if (!var.CheckPrerequisites(empire, battleSimulationFleets[j].Fleet.SimulationObject, interpreterContext))
                        {
                            isBattleCardValid = false;
                        }

                        if (isBattleCardValid)
                        {
                            // Each deck gets its own clone of the card, so changes during battle
                            // leave the datatable entry unchanged.
                            validBattlecardList.Add(var.Clone() as BattleCard);
                        }
                    }

                    battlePhase.Interactions[j] = new BattlePhase.Interaction();
                    battlePhase.Interactions[j].BattleCard = null;

                    // With no valid cards the deck stays as the constructor's empty array and the
                    // targeting slot stays null.
                    if (0 != validBattlecardList.Count)
                    {
                        // convert the list to the actual field
                        battlePhase.Interactions[j].Deck = validBattlecardList.ToArray();
                        setSecondFleetTargeting = true;

                        if (!unsetFirstFleetTargeting && setSecondFleetTargeting)
                        {
                            battlePhase.FleetTargetings[j] = defaultFleetTargeing;
                        }
                    }
                }

                // After the first phase in which either side had a deck, no later phase gets the
                // default targeting; only the sides with decks in that phase received it.
                if (setSecondFleetTargeting && !unsetFirstFleetTargeting)
                {
                    unsetFirstFleetTargeting = true;
                    setSecondFleetTargeting = false;
                }
            }
        }

        public void Shutdown()
        {
            for (int i = 0; i < this.BattlePhases.Length; i++)
            {
                this.BattlePhases[i].Shutdown();
            }
            // An empty array rather than null, so Clone or Reset after Shutdown loops over
            // nothing. Phases already handed out have been shut down.
            this.BattlePhases = new BattlePhase[0];
        }
        #endregion
    }
