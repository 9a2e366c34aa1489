/*
 * Describes a squadron's scripted motion loaded from XML: an ordered list of named states, an
 * initial state and an optional state at which looping begins. GetNextMotionState walks it. A null
 * name gives the initial state, each state gives the one after it in array order, and the last
 * state wraps to the loop beginning or yields null. BuildFightingStates in the fighting group
 * calls it repeatedly with the previous name and turns each state's round counts into seconds. The
 * string properties marked for XML parse enum names, positions and numbers into the typed
 * properties, logging and falling back on bad enum or position text.
 */
using UnityEngine;
using System.Xml.Serialization;
using System.Globalization;

[XmlType("MotionSequence")]
public class BattleSquadronMotionSequence
{
    #region Xml Internal Class
    [XmlType("MotionState")]
    public class MotionState
    {
        public enum MotionManagementType
        {
            Stop,
            Roaming,
            KeepCurrentDirection,
            GoToPosition,
            GoToTarget,
			FollowTarget,
            GoToFightingZone,
            GoToFightingZoneCenter,
            GoToShipAssaultPosition,
            ProcessShipAssault,
        }

		public enum SpeedManagementType
		{
			AbsoluteValue,
			ClampOnDuration
		}

		public enum DurationManagementType
		{
			AbsoluteValue,
			FillSequenceRemainingDuration
		}

        /// <summary>
        /// Durations of -1 make BuildFightingStates treat the state as never ending, since it
        /// checks NumberOfRoundsDurationMax &lt; 0.
        /// </summary>
        public MotionState()
        {
            SpeedValue = 0.0f;
            NumberOfRoundsDurationMin = -1.0f;
            NumberOfRoundsDurationMax = -1.0f;

            MotionType = MotionManagementType.Stop;
			SpeedType = SpeedManagementType.AbsoluteValue;
            PerformAttack = false;
            
            AttackStartingRatioMin = 0.5f;
            AttackStartingRatioMax = 0.5f;
            AttackEndingRatioMin = 1.0f;
            AttackEndingRatioMax = 1.0f;

			DurationType = DurationManagementType.AbsoluteValue;
        }

        /// <summary>
        /// One duration sets both Min and Max, so Random.Range in BuildFightingStates always
        /// returns that value.
        /// </summary>
        public MotionState(MotionManagementType motionType,
                           SpeedManagementType speedType,
                           float speedValue,
                           float numberOfRoundsDuration,
                           bool performAttack,
                           float attackStartingRatioMin = 0.5f,
                           float attackStartingRatioMax = 0.5f)
        {
            SpeedValue = speedValue;
            NumberOfRoundsDurationMin = numberOfRoundsDuration;
            NumberOfRoundsDurationMax = numberOfRoundsDuration;

            MotionType = motionType;
			SpeedType = speedType;
            PerformAttack = performAttack;
            
            AttackStartingRatioMin = attackStartingRatioMin;
            AttackStartingRatioMax = attackStartingRatioMax;
            AttackEndingRatioMin = 1.0f;
            AttackEndingRatioMax = 1.0f;

			DurationType = DurationManagementType.AbsoluteValue;
        }

		#region Properties

		#region Specific to XML Serialization
		
        [XmlAttribute("Name")]
        public string XmlSerializableName
        {
            get 
			{
				// A state with no name serializes as an empty string.
				if (null != Name)
				{
					return Name.ToString();
				}
				
				return string.Empty;
			}

            set { Name = new StaticString(value); }
        }

		[XmlAttribute("SpeedType")]
		public string XmlSerializableSpeedType
		{
			get { return SpeedType.ToString(); }

			private set 
			{
				// Enum.Parse is case-sensitive here, so a misspelled or differently cased name, or
				// a missing value, falls back to AbsoluteValue and logs an error.
				try
				{
					SpeedType = (SpeedManagementType)System.Enum.Parse(typeof(SpeedManagementType), value);
				}
				catch
				{
					SpeedType = SpeedManagementType.AbsoluteValue;
					Diagnostics.LogError("[BattleSquadronMotionSequence.MotionState] Incorrect speed management type");
				}
			}
		}

		[XmlAttribute("DurationType")]
		public string XmlSerializableDurationType
		{
			get { return DurationType.ToString(); }
			
			private set 
			{
				try
				{
					DurationType = (DurationManagementType)System.Enum.Parse(typeof(DurationManagementType), value);
				}
				catch
				{
					DurationType = DurationManagementType.AbsoluteValue;
					Diagnostics.LogError("[BattleSquadronMotionSequence.MotionState] Incorrect duration management type");
				}
			}
		}

		[XmlAttribute("MotionType")]
		public string XmlSerializableMotionType
		{
			get { return MotionType.ToString(); }
			
			private set 
			{
				try
				{
					MotionType = (MotionManagementType)System.Enum.Parse(typeof(MotionManagementType), value);
				}
				catch
				{
					MotionType = MotionManagementType.Stop;
					Diagnostics.LogError("[BattleSquadronMotionSequence.MotionState] Incorrect motion management type");
				}
			}
		}

		[XmlAttribute("Position")]
		public string XmlSerializablePosition
		{
			// Invariant culture keeps '.' as the decimal mark, e.g. "1.5,0,-2", which the setter
			// can read back.
			get { return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", Position.x, Position.y, Position.z); }

			private set 
			{
				// Accepts either ',' or ';' as a separator. float.Parse uses the invariant culture
				// and throws on bad numbers rather than falling back.
				string[] position = value.Split(new char[] { ',', ';' });
                
				// Example: "10;0,-5" splits into three parts and gives (10,0,-5); "1,2" has two
				// parts and gives Vector3.zero with an error logged.
				if (position.Length == 3)
                {
                    Position = new Vector3(float.Parse(position[0], CultureInfo.InvariantCulture), float.Parse(position[1], CultureInfo.InvariantCulture), float.Parse(position[2], CultureInfo.InvariantCulture));
                }
                else 
                {
                    Position = Vector3.zero;
					Diagnostics.LogError("[BattleSquadronMotionSequence.MotionState] Incorrect position format");
                }
			}
		}

		[XmlAttribute("NumberOfRoundsDuration")]
		public string XmlSerializableNumberOfRoundsDuration
		{
			// Only the maximum is written out; a Min that differs from Max is lost on a round
			// trip.
			get { return NumberOfRoundsDurationMax.ToString(CultureInfo.InvariantCulture); }

			set 
			{ 
				// Unlike the enum setters, nothing catches a parse failure here, so bad text stops
				// deserialization.
				NumberOfRoundsDurationMin = float.Parse(value, CultureInfo.InvariantCulture);
				NumberOfRoundsDurationMax = NumberOfRoundsDurationMin;
			}
		}
		
		#endregion

		[XmlIgnore]
		public StaticString Name { get; private set; }

		[XmlIgnore]
		public SpeedManagementType SpeedType { get; private set; }
		
		[XmlIgnore]
		public DurationManagementType DurationType { get; private set; }

		[XmlAttribute]
		public float NumberOfRoundsDurationMax { get; private set; }

		[XmlAttribute]
		public float NumberOfRoundsDurationMin { get; private set; }

		[XmlAttribute]
        public float SpeedValue { get; private set; }
        
		[XmlIgnore]
		public Vector3 Position { get; private set; }

		[XmlIgnore]
		public MotionManagementType MotionType { get; private set; }
		
		[XmlAttribute]
        public bool PerformAttack { get; private set; }

		[XmlAttribute]
        public float AttackStartingRatioMin { get; private set; }

		[XmlAttribute]
        public float AttackStartingRatioMax { get; private set; }

		[XmlAttribute]
        public float AttackEndingRatioMin { get; private set; }

		[XmlAttribute]
        public float AttackEndingRatioMax { get; private set; }

		#endregion
    }
    #endregion

    public BattleSquadronMotionSequence()
    {
        // -1 means no loop length; BuildFightingStates only uses values above 0, so
        // FillSequenceRemainingDuration states then keep the never-ending duration of -1.
        LoopNumberOfRoundsRequested = -1;
		NeedsSynchronization = false;
    }

    #region Serializable Attributes
    /// <summary>
    /// Compared by BuildFightingStates against each state's Name to mark when a loop starts.
    /// </summary>
    [XmlAttribute("LoopBeginningState")]
    public string LoopBeginningStateName { get; set; }

    [XmlAttribute("InitialState")]
    public string InitialStateName { get; set; }

    [XmlAttribute("LoopNumberOfRoundsRequested")]
    public float LoopNumberOfRoundsRequested { get; set; }

    [XmlAttribute]
    public bool NeedsSynchronization { get; set; }

    [XmlElement(Type = typeof(MotionState), ElementName = "MotionState")]
    public MotionState[] MotionStates { get; private set; }
    #endregion

    /// <summary>
    /// Linear search by the == operator; with duplicate names the first one wins. An unknown name
    /// logs a warning and returns null.
    /// </summary>
    public MotionState GetMotionStateByName(StaticString stateName)
    {
        for (int i = 0; i < MotionStates.Length; i++)
        {
            if (MotionStates[i].Name == stateName)
            {
                return MotionStates[i];
            }
        }

        Diagnostics.LogWarning("[BattleSquadronMotionSequence] GetMotionStateByName: the state (" + (string)stateName + ") doesn't exist in this sequence");
        return null;
    }

    public MotionState GetNextMotionState(StaticString stateName)
    {
		// If no name is provided, it means that we want the first state of the sequence
		if (stateName == null)
        {
            // An InitialStateName that matches no state also ends up as null, after a warning.
            return GetMotionStateByName(new StaticString(InitialStateName));
        }

        for (int i = 0; i < MotionStates.Length; i++)
        {
            if (MotionStates[i].Name == stateName)
            {
                // If there is no more state, we check if the sequence is looping.
                // If yes, we return the beginning state
                if (i + 1 >= MotionStates.Length)
                {
                    if (!string.IsNullOrEmpty(LoopBeginningStateName))
                    {
						StaticString loopBeginningStateName = new StaticString(LoopBeginningStateName);
						// When the last state is itself the loop beginning, it is returned again
						// and repeats indefinitely.
						if (loopBeginningStateName == stateName)
                        {
							return MotionStates[i];
                        }
                        else 
						{
							return GetMotionStateByName(loopBeginningStateName);
						}
                    }
                }
                // If yes, we return the next
                else
                {
                    // A last state with no loop beginning falls out of the search and returns
                    // null, which BuildFightingStates reads as the end of the sequence.
                    return MotionStates[i + 1];
                }
            }
        }

        // If the state is not found (and not null), it is a problem
        return null;
    }
}
