    using System;
    using System.Xml.Serialization;

    /// <summary>
    /// A basic battle sequence class dealing with sub-ship-battle. Contains data for the whole battle as well as battle events.
    /// </summary>
    [Serializable()]
    [XmlType("BattleSequenceSubShips")]
    public class BattleSequenceSubShips : IDatatableElement
    {
        public BattleSequenceSubShips()
        {
        }

        /// <summary>
        /// The setter is public; XmlSerializer fills an array property only through a setter it
        /// can access.
        /// </summary>
        [XmlElement(Type = typeof(BattleStateSubShips), ElementName = "BattleState")]
        public BattleStateSubShips[] BattleStates { get; set; }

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

        [XmlAttribute("InitialState")]
        public string InitialStateName { get; set; }

        [XmlAttribute("InterruptionState")]
        public string InterruptionStateName { get; set; }

        /// <summary>
        /// Gets a list of the possible next states.
        /// </summary>
        /// <param name="currentStateName">current state's name</param>
        public string[] GetNextAvailableStates(StaticString currentStateName)
        {
            BattleStateSubShips nextState = this.GetBattleStateByName(currentStateName);
            if (nextState != null)
            {
                return nextState.NextStates;
            }

            return null;
        }

        /// <summary>
        /// Returns the "initial" state of that sub-ship-battle sequence
        /// </summary>
        public BattleStateSubShips GetInitialState()
        {
            // A missing or misspelled InitialState attribute gives null with a warning, not an
            // exception.
            return this.GetBattleStateByName((StaticString)this.InitialStateName);
        }

        /// <summary>
        /// Returns the "interruption" state of that sub-ship-battle sequence
        /// </summary>
        public BattleStateSubShips GetInterruptionState()
        {
            return this.GetBattleStateByName((StaticString)this.InterruptionStateName);
        }

        /// <summary>
        /// Linear search by name that returns the first match, so with duplicate names only the
        /// first state can be reached. Throws if BattleStates is null.
        /// </summary>
        public BattleStateSubShips GetBattleStateByName(StaticString stateName)
        {
            for (int i = 0; i < this.BattleStates.Length; ++i)
            {
                if (this.BattleStates[i].Name == stateName)
                {
                    return this.BattleStates[i];
                }
            }

            Diagnostics.LogWarning("[BattleSequenceSubShips] GetBattleStateByName: the state (" + (string)stateName + ") doesn't exist in the sequence " + (string)this.Name);
            return null;
        }
    }
