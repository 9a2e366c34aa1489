    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Xml.Serialization;

    /// <summary>
    /// Battle phase definition loaded from XML. Only the attributed Xml* members and the Gui,
    /// Simulation and Realization elements are read; runtime state such as Index, StartTime,
    /// Interactions and FleetTargetings is XmlIgnore'd and filled by BattleSequence.Reset.
    /// </summary>
    [Serializable()]
    [XmlType("BattlePhase")]
    public class BattlePhase : ICloneable
    {
        private List<BattleEvent> battleEvents = new List<BattleEvent>();

        /// <summary>
        /// Public default constructor
        /// </summary>
        public BattlePhase()
        {
        }

        /// <summary>
        /// Separator used in the xml serializable fields.
        /// </summary>
        public static char[] ElementSeparators = new char[] { ';', ',', };

        /// <summary>
        /// Gets the collection of battle events
        /// </summary>
        [XmlIgnore()]
        public List<BattleEvent> BattleEvents
        {
            // Returns the live list, so callers add and remove events directly; Clone gives each
            // copy its own empty list.
            get { return battleEvents; }
        }

        /// <summary>
        /// Gets the duration (in seconds) of the battle phase.
        /// </summary>
        [XmlIgnore()]
        public float Duration { get; set; }

        /// <summary>
        /// Mapped to the "Gui" element; Clone copies this reference, so clones share the same
        /// object.
        /// </summary>
        [XmlElement("Gui")]
        public _GuiDatatableElement _GuiDatatableElement { get; set; }

        /// <summary>
        /// Gets the phase index
        /// </summary>
        [XmlIgnore()]
        public int Index { get; set; }

        /// <summary>
        /// Gets the array of all phase interactions per battle empire.
        /// </summary>
        [XmlIgnore()]
        public Interaction[] Interactions { get; set; }

        /// <summary>
        /// Gets the array of all phase fleet-targetings per battle empire.
        /// </summary>
        [XmlIgnore()]
        public FleetTargeting[] FleetTargetings { get; set; }

        /// <summary>
        /// Gets whether this phase has been locked in read-only state. 
        /// </summary>
        [XmlIgnore()]
        public bool Locked { get; internal set; }

        /// <summary>
        /// Gets the battle phase name.
        /// </summary>
        [XmlIgnore()]
        public string Name { get; private set; }

        /// <summary>
        /// Gets the duration (in seconds) of a battle round.
        /// </summary>
        [XmlIgnore()]
        public float RoundDuration
        {
            get
            {
                // Simulation comes from XML and Shutdown sets it to null, so reading this after
                // Shutdown fails the assert.
                Diagnostics.Assert(null != this.Simulation);
                // Duration split evenly across rounds, e.g. a 12 s phase with 4 rounds gives 3 s
                // per round. A NumberOfRounds of zero makes float division yield infinity instead
                // of throwing.
                return this.Duration / (float)this.Simulation.NumberOfRounds;
            }
        }

        [XmlElement("Simulation")]
        public BattlePhaseSimulation Simulation { get; set; }

        /// <summary>
        /// Gets the start time of this battle phase. 
        /// </summary>
        [XmlIgnore()]
        public float StartTime { get; set; }

        /// <summary>
        /// Shared by reference between clones, because MemberwiseClone copies the reference.
        /// </summary>
        [XmlElement("Realization")]
        public BattlePhaseRealization Realization { get; set; }

        /// <summary>
        /// Raw value from XML. Reset copies it into Duration each time, so changes made to Duration
        /// at runtime last only until the next Reset.
        /// </summary>
        [XmlAttribute("Duration")]
        public float XmlSerializableDuration { get; set; }

        [XmlAttribute("Name")]
        public string XmlSerializableName
        {
            get
            {
                return this.Name;
            }

            set
            {
                this.Name = value;
            }
        }

        /// <summary>
        /// Cloning.
        /// </summary>
        public object Clone()
        {
            // Shallow copy: Simulation, Realization and the Gui element stay shared with the
            // source phase.
            BattlePhase battlePhase = (BattlePhase)MemberwiseClone();

            // should never be shared.
            battlePhase.Interactions = null;
            // Per-battle state must not leak between clones; Reset builds fresh arrays later.
            battlePhase.FleetTargetings = null;
            // A new list rather than Clear(), because clearing would also empty the source phase's
            // shared list.
            battlePhase.battleEvents = new List<BattleEvent>();

            return battlePhase;
        }

        /// <summary>
        /// BattlePhase must provide this explicit shutdown method since it may
        /// encapsualte lifetime-contollable objects
        /// </summary>
        public void Shutdown()
        {
            // Each event is shut down before the list is cleared, so none is dropped while it
            // still holds resources.
            for (int i = 0; i < this.battleEvents.Count; i++)
            {
                this.battleEvents[i].Shutdown();
            }
            this.battleEvents.Clear();

            // Empty arrays rather than null, so code that loops over Interactions or
            // FleetTargetings after Shutdown does not hit a null.
            this.Interactions = new Interaction[0];
            this.FleetTargetings = new FleetTargeting[0];

            this.Realization = null;
            // Simulation becomes null here, so RoundDuration must not be read after Shutdown.
            this.Simulation = null;
        }

        /// <summary>
        /// The fighting phases by index in the battle sequence.
        /// </summary>
        public enum EPhaseType
        {
            LongRange,
            MediumRange,
            ShortRange,
        }

        /// <summary>
        /// Card state of one battle empire for one phase; Reset creates one per side.
        /// </summary>
        [Serializable()]
        public class Interaction
        {
            public Interaction()
            {
                this.Deck = new BattleCard[0];
                // Starts at full power (1.0) with no card chosen and nothing acknowledged.
                this.Power = 1.0f;
                this.BattleCardAcknowledged = false;
            }

            /// <summary>
            /// Possible battle cards of the battle empire for this phase.
            /// </summary>
            public BattleCard[] Deck { get; set; }

            /// <summary>
            /// Gets the battle card selected for this battle phase.
            /// </summary>
            public BattleCard BattleCard { get; set; }

            /// <summary>
            /// Gets whether the battle card effects have been applied to all battle empire fleets.
            /// </summary>
            public bool BattleCardAcknowledged { get; set; }

            /// <summary>
            /// Gets the phase power of the corresponding battle card.
            /// </summary>
            public float Power { get; set; }
        }

        /// <summary>
        /// Rules for picking cards, read from XML. Filters and Modifiers are stored as one
        /// separated string.
        /// </summary>
        [Serializable()]
        public class BattlePhaseSimulation
        {
            public BattlePhaseSimulation()
            {
            }

            /// <summary>
            /// Gets list of tags each battle card has to have to be filtered in this battle phase.
            /// </summary>
            [XmlIgnore()]
            public string[] Filters { get; private set; }

            /// <summary>
            /// Gets list of battle card modifiers applied to the resulting battle card, if found
            /// </summary>
            [XmlIgnore()]
            public string[] Modifiers { get; private set; }

            public int NumberOfRounds { get; set; }

            [XmlElement("Filters")]
            public string XmlSerializableFilters
            {
                get
                {
                    // A null list is written as an empty string. Reading that back gives an empty
                    // array, not null.
                    if (null != this.Filters)
                    {
                        StringBuilder xmlSerializableTags = new StringBuilder();

                        for (int i = 0; i < this.Filters.Length; i++)
                        {
                            xmlSerializableTags.Append(this.Filters[i]);

                            if (i < this.Filters.Length - 1)
                            {
                                // Always joins with ';', the first separator. Reading accepts
                                // either ';' or ','.
                                xmlSerializableTags.Append(BattlePhase.ElementSeparators[0]);
                            }
                        }

                        return xmlSerializableTags.ToString();
                    }
                    else
                    {
                        return string.Empty;
                    }
                }

                set
                {
                    // Empty items are dropped, so ";;a,,b;" reads back as ["a","b"]. A null value
                    // would throw here.
                    this.Filters = value.Split(BattlePhase.ElementSeparators, StringSplitOptions.RemoveEmptyEntries);
                }
            }

            [XmlElement("Modifiers")]
            public string XmlSerializableModifiers
            {
                get
                {
                    if (null != Modifiers)
                    {
                        StringBuilder xmlSerializableModifiers = new StringBuilder();

                        for (int i = 0; i < this.Modifiers.Length; i++)
                        {
                            xmlSerializableModifiers.Append(this.Modifiers[i]);

                            if (i < this.Modifiers.Length - 1)
                            {
                                xmlSerializableModifiers.Append(BattlePhase.ElementSeparators[0]);
                            }
                        }

                        return xmlSerializableModifiers.ToString();
                    }
                    else
                    {
                        return string.Empty;
                    }
                }

                set
                {
                    // Same rule as Filters: either separator is accepted and empty items are
                    // dropped.
                    this.Modifiers = value.Split(BattlePhase.ElementSeparators, StringSplitOptions.RemoveEmptyEntries);
                }
            }
        }

        /// <summary>
        /// Chooses which realization stack applies at a given time within the phase.
        /// </summary>
        [Serializable()]
        public class BattlePhaseRealization
        {
            public BattlePhaseRealization()
            {
            }

            /// <summary>
            /// Gets the (current) realization stack name of that battle phase.
            /// 
            /// Note: the realization stack contains a list of battle phase actions.
            /// </summary>
            [XmlIgnore()]
            public StaticString DefaultRealizationStackName { get; private set; }

            /// <summary>
            /// Gets the list of realization stacks over the time of that battle phase
            /// </summary>
            [XmlElement("RealizationStack")]
            public List<KeyRealizationStackPair> RealizationStackByTime { get; set; }

            [XmlAttribute("DefaultStack")]
            public string XmlSerializableDefaultRealizationStackName
            {
                get
                {
                    // The conversion between string and StaticString depends on how StaticString
                    // defines its conversion operators.
                    return (string)this.DefaultRealizationStackName;
                }

                set
                {
                    this.DefaultRealizationStackName = (StaticString)value;
                }
            }

            /// <summary>
            /// Returns the stack of the last key whose Time is not greater than the given time.
            /// Falls back to the default stack when no keys exist or the time comes before the
            /// first key.
            /// </summary>
            public StaticString GetRealizationStackNameByTime(float time)
            {
                if (null != this.RealizationStackByTime)
                {
                    // Sorts the shared list in place on every call, because the lookup below
                    // depends on ascending Time order.
                    this.RealizationStackByTime.Sort();

                    for (int i = 0; i < this.RealizationStackByTime.Count; i++)
                    {
                        // The first key later than the time ends the search, so the previous key
                        // is the one in effect.
                        if (RealizationStackByTime[i].Time > time)
                        {
                            if (i > 0)
                            {
                                return RealizationStackByTime[i - 1].RealizationStackName;
                            }

                            break;
                        }

                        // Every key is at or before the time, so the last key applies.
                        if (i == RealizationStackByTime.Count - 1)
                        {
                            return RealizationStackByTime[i].RealizationStackName;
                        }
                    }
                }

                return this.DefaultRealizationStackName;
            }

            [Serializable()]
            public class KeyRealizationStackPair : IComparable<KeyRealizationStackPair>
            {
                public KeyRealizationStackPair()
                {
                }

                [XmlIgnore()]
                public StaticString RealizationStackName { get; private set; }

                [XmlAttribute()]
                public float Time { get; set; }

                [XmlAttribute("Name")]
                public string XmlSerializableRealizationStackName
                {
                    get
                    {
                        return (string)this.RealizationStackName;
                    }

                    set
                    {
                        this.RealizationStackName = (StaticString)value;
                    }
                }

                /// <summary>
                /// Orders keys by Time alone, so keys with equal times can end up in any order
                /// after Sort.
                /// </summary>
                public int CompareTo(KeyRealizationStackPair other)
                {
                    return this.Time.CompareTo(other.Time);
                }
            }
        }
    }
