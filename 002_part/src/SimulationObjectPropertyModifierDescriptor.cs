/*
 * Describes one modifier as read from XML: where it applies (Path, TargetProperty), its operand
 * text (Value), the operation, the priority, and flag bits. Every constructor takes a fresh UID
 * from a static counter, and the modifier's CompareTo uses that UID as its last tie-breaker.
 * CreatePropertyModifier is the virtual factory that builds the runtime modifier for an owner and
 * a provider.
 */
using System;
using System.Xml.Serialization;

[Serializable]
public class SimulationObjectPropertyModifierDescriptor
{
	/// <summary>
	/// These bits are stored in Flags and read by IsBase, ValueMustBePositive and the modifier's
	/// HasFlag.
	/// </summary>
	[Flags]
	public enum SimulationObjectPropertyModifierDescriptorFlags : uint {
		IsBase = 1,
		ValueMustBePositive = 2
	}

    /// <summary>
    /// The aliases share numbers with the main names, so CompareTo and the switch in Process treat
    /// them alike. Unknown has no case in Process.
    /// </summary>
    public enum OperationTypes
    {
        Addition = 0,
        Soustraction = 1,
        Multiplication = 2,
        Division = 3,
        Percent = 4,
        Unknown = 5,
        AdditiveValue = Addition,
        Substraction = Soustraction,
        Multiply = Multiplication,
        Divide = Division
    }

    private SimulationObjectPropertyPath path;

    //this attribut is used only for sorting propertyModifierDescriptors.
    public static int NextUID = 0;
    /// <summary>
    /// Each instance gets the current NextUID and then increments it, so UIDs are distinct while
    /// NextUID is only changed by the constructors. The setter is limited to this class and
    /// subclasses.
    /// </summary>
    [XmlIgnore]
    public int UID
    {
        get;
        protected set;
    }

    [XmlIgnore]
    public uint Flags { get; protected set; }

    #region Xml Serialization

    /// <summary>
    /// This chooses whether "$(Name)" operands are looked up on the provider's Source (true) or on
    /// the modifier's Owner.
    /// </summary>
    [XmlAttribute]
    public bool BindOnSource { get; set; }
    [XmlAttribute]
    public bool IsBase
    {
        get
        {
			return (Flags & (uint)SimulationObjectPropertyModifierDescriptor.SimulationObjectPropertyModifierDescriptorFlags.IsBase) == (uint)SimulationObjectPropertyModifierDescriptor.SimulationObjectPropertyModifierDescriptorFlags.IsBase;
        }
        set
        {
            if(value)
            {
				Flags |= (uint)SimulationObjectPropertyModifierDescriptor.SimulationObjectPropertyModifierDescriptorFlags.IsBase;
            }
            else
            {
				Flags &= ~(uint)SimulationObjectPropertyModifierDescriptor.SimulationObjectPropertyModifierDescriptorFlags.IsBase;
            }
        }
    }

    [XmlAttribute]
    public bool ValueMustBePositive
    {
        get
        {
			return (Flags & (uint)SimulationObjectPropertyModifierDescriptor.SimulationObjectPropertyModifierDescriptorFlags.ValueMustBePositive) == (uint)SimulationObjectPropertyModifierDescriptor.SimulationObjectPropertyModifierDescriptorFlags.ValueMustBePositive;
        }
        set
        {
            if(value)
            {
				Flags |= (uint)SimulationObjectPropertyModifierDescriptor.SimulationObjectPropertyModifierDescriptorFlags.ValueMustBePositive;
            }
            else
            {
				Flags &= ~(uint)SimulationObjectPropertyModifierDescriptor.SimulationObjectPropertyModifierDescriptorFlags.ValueMustBePositive;
            }
        }
    }

    /// <summary>
    /// Raw operand text, which the modifier's Eval turns into a number or a "$(Name)" property
    /// binding.
    /// </summary>
    [XmlAttribute]
    public virtual string Value { get; set; }
    [XmlAttribute]
    public virtual OperationTypes OperationType { get; set; }
    [XmlIgnore]
    public SimulationObjectPropertyPath Path { get; set; }    

    /// <summary>
    /// This is the first sort key in the modifier's CompareTo.
    /// </summary>
    [XmlAttribute]
    public float Priority { get; set; }

    /// <summary>
    /// The serialized path from xml file
    /// </summary>
    [XmlAttribute("Path")]
    public string SerializablePath
    {
        get
        {
            if (Path != null)
            {
                string serializedValue = string.Empty;
                // Joins the tokens with "/", so the tokens "..", "A" and "B" give "../A/B".
                for (int i = 0; i < Path.Length; ++i)
                {
                    serializedValue += (serializedValue.Length == 0 ? string.Empty : "/") + Path[i];
                }

                return serializedValue;
            }

            return string.Empty;
        }

        set
        {
            // Every assignment builds a new path object from the text.
            Path = new SimulationObjectPropertyPath(value);
        }
    }

    [XmlAttribute("TargetProperty")]
    public string SerializableTargetProperty
    {
        get
        {
            if (TargetProperty != null)
            {
                return TargetProperty.ToString();
            }

            return string.Empty;
        }

        set
        {
            TargetProperty = new StaticString(value);
        }
    }

    [XmlIgnore]
    public StaticString TargetProperty { get; set; }

    [XmlAttribute]
    public bool TooltipVisibility { get; set; }

    #endregion

    #region Constructor

    /// <summary>
    /// The defaults are Addition, no flags, priority 0, binding on the source, and a visible
    /// tooltip.
    /// </summary>
    public SimulationObjectPropertyModifierDescriptor()
    {
        OperationType = OperationTypes.Addition;
        Flags = 0;
        IsBase = false;
        ValueMustBePositive = false;
        Priority = 0f;
        BindOnSource = true;
        TooltipVisibility = true;

        // Post-increment: the first descriptor gets UID 0, and the counter then holds 1.
        UID = NextUID++;
    }

    public SimulationObjectPropertyModifierDescriptor(StaticString path, StaticString targetProperty, string value, OperationTypes operationType)
    {
        // Assigning through SerializablePath parses the text into a path object.
        SerializablePath = path;
        TargetProperty = targetProperty;
        Value = value;
        OperationType = operationType;
        Flags = 0;
        IsBase = false;
        ValueMustBePositive = false;
        Priority = 0f;
        BindOnSource = true;
        TooltipVisibility = true;

        UID = NextUID++;
    }

    /// <summary>
    /// Copy constructor
    /// </summary>
    public SimulationObjectPropertyModifierDescriptor(SimulationObjectPropertyModifierDescriptor other)
        : this()
    {
        // Chaining to this() gives the copy a new UID and default Priority, flags, BindOnSource
        // and TooltipVisibility. Only the path, target, value and operation come from other, and
        // the path is rebuilt from its joined text.
        this.SerializablePath = other.SerializablePath;
        TargetProperty = other.TargetProperty;
        Value = other.Value;
        OperationType = other.OperationType;
    }
    #endregion

    public virtual SimulationObjectPropertyModifier CreatePropertyModifier(SimulationObject owner, SimulationObjectPropertyModifierProvider provider)
    {
        return new SimulationObjectPropertyModifier(owner, provider);
    }
}
