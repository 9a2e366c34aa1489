using System;
using System.Globalization;
using System.Xml.Serialization;

[Serializable]
public class SimulationObjectPropertyDescriptor
{
    /// <summary>
    /// Bits 16, 32, 256 and 2048 are single flags. CompoundMinimum (5) is Compound 4 plus bit 1,
    /// and CompoundMaximum (6) is 4 plus bit 2, so those two overlap Compound. The Context* members
    /// are aliases with the same values.
    /// </summary>
    [Flags]
    public enum SimulationObjectPropertyBitField
    {
        Compound = 4,
        CompoundMinimum = 5,
        CompoundMaximum = 6,
        Permanent = 16,
        Output = 32,
        Modified = 256,
        Serializable = 2048,
        ContextWideProperty = Compound,
        ContextMinProperty = CompoundMinimum,
        ContextMaxProperty = CompoundMaximum
    }

    /// <summary>
    /// Flags starts at 0, so every bool view reads false, and the range starts at 0 to
    /// float.MaxValue until the XML attributes overwrite it.
    /// </summary>
    public SimulationObjectPropertyDescriptor()
    {
        MinValue = 0f;
        MaxValue = float.MaxValue;
        TooltipOperationType = SimulationObjectPropertyModifierDescriptor.OperationTypes.Unknown;
    }

    public SimulationObjectPropertyDescriptor(StaticString name, float value, float minValue = 0, float maxValue = float.MaxValue, 
        SimulationObjectPropertyBitField flags = 0)
    {
        Name = name;
        Value = value;
        MinValue = minValue;
        MaxValue = maxValue;
        // Only the Compound, Output and Permanent bits of flags are read. For example, passing
        // CompoundMaximum (6) sets IsCompound, which leaves Flags = 4 and IsCompoundMaximum false.
        IsCompound = ((int)flags & (int)SimulationObjectPropertyBitField.Compound) == (int)SimulationObjectPropertyBitField.Compound;
        IsOutput = ((int)flags & (int)SimulationObjectPropertyBitField.Output) == (int)SimulationObjectPropertyBitField.Output;
        IsPermanent = ((int)flags & (int)SimulationObjectPropertyBitField.Permanent) == (int)SimulationObjectPropertyBitField.Permanent;
        TooltipOperationType = SimulationObjectPropertyModifierDescriptor.OperationTypes.Unknown;
    }

    /// <summary>
    /// Flags itself is not written to XML; it round-trips through the bool attributes below.
    /// </summary>
    [XmlIgnore]
    public SimulationObjectPropertyBitField Flags { get; set; }

    [XmlAttribute]
    public bool IsCompound
    {
        get
        {
            // This is also true when CompoundMinimum or CompoundMaximum is set, because both of
            // them contain bit 4.
            return (Flags & SimulationObjectPropertyBitField.Compound) == SimulationObjectPropertyBitField.Compound;
        }

        set
        {
            if (value)
            {
                Flags |= SimulationObjectPropertyBitField.Compound;
            }
            else
            {
                Flags &= ~SimulationObjectPropertyBitField.Compound;
            }
        }
    }

    [XmlAttribute]
    public bool IsCompoundMaximum
    {
        get
        {
            // Both bits 4 and 2 must be set, so Compound alone (4) reads false here.
            return (Flags & SimulationObjectPropertyBitField.CompoundMaximum) == SimulationObjectPropertyBitField.CompoundMaximum;
        }

        set
        {
            if (value)
            {
                // Setting this sets bits 4 and 2 together, so IsCompound becomes true as well.
                Flags |= SimulationObjectPropertyBitField.CompoundMaximum;
            }
            else
            {
                // Clearing this clears bit 4 too, so IsCompound turns false, and so does
                // IsCompoundMinimum, even though its bit 1 may remain.
                Flags &= ~SimulationObjectPropertyBitField.CompoundMaximum;
            }
        }
    }

    [XmlAttribute]
    public bool IsCompoundMinimum
    {
        get
        {
            // Both bits 4 and 1 must be set; Flags = 4 or Flags = 6 reads false.
            return (Flags & SimulationObjectPropertyBitField.CompoundMinimum) == SimulationObjectPropertyBitField.CompoundMinimum;
        }

        set
        {
            if (value)
            {
                Flags |= SimulationObjectPropertyBitField.CompoundMinimum;
            }
            else
            {
                // As with the maximum, clearing this clears bit 4 along with bit 1.
                Flags &= ~SimulationObjectPropertyBitField.CompoundMinimum;
            }
        }
    }

    [XmlAttribute]
    public bool IsOutput
    {
        get
        {
            return (Flags & SimulationObjectPropertyBitField.Output) == SimulationObjectPropertyBitField.Output;
        }

        set
        {
            if (value)
            {
                Flags |= SimulationObjectPropertyBitField.Output;
            }
            else
            {
                Flags &= ~SimulationObjectPropertyBitField.Output;
            }
        }
    }

    [XmlAttribute]
    public bool IsPermanent
    {
        get
        {
            return (Flags & SimulationObjectPropertyBitField.Permanent) == SimulationObjectPropertyBitField.Permanent;
        }

        set
        {
            if (value)
            {
                Flags |= SimulationObjectPropertyBitField.Permanent;
            }
            else
            {
                Flags &= ~SimulationObjectPropertyBitField.Permanent;
            }
        }
    }

    [XmlAttribute]
    public bool IsSerializable
    {
        get
        {
            return (Flags & SimulationObjectPropertyBitField.Serializable) == SimulationObjectPropertyBitField.Serializable;
        }
        set
        {
            if (value)
            {
                Flags |= SimulationObjectPropertyBitField.Serializable;
            }
            else
            {
                Flags &= ~SimulationObjectPropertyBitField.Serializable;
            }
        }
    }

    [XmlIgnore]
    public StaticString Name { get; set; }

    [XmlAttribute("Name")]
    public string XmlSerializableName
    {
        get
        {
            // A null Name is written as an empty attribute.
            if (Name != null)
            {
                return Name.ToString();
            }

            return string.Empty;
        }
        set
        {
            Name = new StaticString(value);
        }
    }

    [XmlIgnore]
    public float MaxValue { get; set; }
    [XmlIgnore]
    public float MinValue { get; set; }

    [XmlAttribute]
    public SimulationObjectPropertyModifierDescriptor.OperationTypes TooltipOperationType { get; set; }
    
    [XmlAttribute("MinValue")]
    public string XmlSerializableMinValue
    {
        get
        {
            // The text "Negative" stands for float.MinValue, and the setter maps it back to the
            // same value.
            if (MinValue == float.MinValue)
            {
                return "Negative";
            }

            return MinValue.ToString(CultureInfo.InvariantCulture);
        }
        set
        {
            if (value == "Negative")
            {
                MinValue = float.MinValue;
            }
            else
            {
                float minValue = 0f;
                // On failure TryParse sets minValue to 0, so an unparsable attribute gives
                // MinValue 0. AllowThousands accepts "1,000" as 1000.
                float.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out minValue);
                MinValue = minValue;
            }
        }
    }

    [XmlAttribute("MaxValue")]
    public string XmlSerializableMaxValue
    {
        get
        {
            // The default upper bound float.MaxValue is written as an empty string.
            if (MaxValue == float.MaxValue)
            {
                return string.Empty;
            }

            return MaxValue.ToString(CultureInfo.InvariantCulture);
        }
        set
        {
            // An empty attribute restores float.MaxValue. Other text is parsed with invariant
            // culture, and text that does not parse gives 0.
            if (value == string.Empty)
            {
                MaxValue = float.MaxValue;
            }
            else
            {
                float maxValue = 0f;
                float.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out maxValue);
                MaxValue = maxValue;
            }
        }
    }

    [XmlAttribute]
    public float Value { get; set; }
}
