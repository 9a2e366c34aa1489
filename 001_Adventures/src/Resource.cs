/*
 * Describes a map resource read from XML and tracks, for each empire, whether the resource is
 * visible and whether it can be exploited. Each empire has one bit in each of two bit fields. The
 * string wrapper properties carry the XML attribute and elements into the StaticString properties.
 * InitializeBitFields must run once Type is set, because it gives the starting bits for that type.
 * Unlock later turns bits on and raises Unlocked.
 */
using System;
using System.Xml.Serialization;

[XmlTypeAttribute("Resource")]
[XmlRootAttribute("Resource")]
public class Resource : BaseElement
{
    public static StaticString StrategicResource = "StrategicResource";

    public static StaticString Luxury = "LuxuryResource";
    /// <summary>
    /// Same value as Luxury, so a Type set to either name counts as luxury.
    /// </summary>
    public static StaticString LuxuryResource = Resource.Luxury;

    /// <summary>
    /// Tested and set through empire.Bit, so the field holds one bit per empire.
    /// </summary>
    public BitField VisibilityBits;

    public BitField ExploitationBits;

    [XmlIgnore]
    public StaticString Type { get; set; }

    [XmlIgnore]
    public StaticString BonusDescriptor { get; private set; }

    [XmlAttributeAttribute("Points")]
    public int Points { get; set; }

    [XmlIgnore]
    public StaticString MonopolyDescriptor { get; private set; }

    [XmlAttributeAttribute("Type")]
    public string XmlSerializableType
    {
        get
        {
            return Type;
        }
        set
        {
            Type = value;
        }
    }

    [XmlElementAttribute("BonusDescriptor")]
    public string XmlSerializableBonusDescriptor
    {
        get
        {
            return BonusDescriptor;
        }
        set
        {
            BonusDescriptor = value;
        }
    }

    [XmlElementAttribute("MonopolyDescriptor")]
    public string XmlSerializableMonopolyDescriptor
    {
        get
        {
            return MonopolyDescriptor;
        }
        set
        {
            MonopolyDescriptor = value;
        }
    }

    public event EventHandler Unlocked;

    /// <summary>
    /// True only when the empire's bit is on in both fields.
    /// </summary>
    public bool IsAvailable(Empire empire)
    {
        return (IsVisible(empire) && ExploitationBits.AnyOn(empire.Bit));
    }

    public bool IsVisible(Empire empire)
    {
        return VisibilityBits.AnyOn(empire.Bit);
    }

    /// <summary>
    /// Strategic resources get both bits, and luxury only the exploitation bit because it already
    /// starts visible to everyone. Any other Type changes no bits but still raises Unlocked.
    /// </summary>
    public void Unlock(Empire empire)
    {
        if (Type == StrategicResource)
        {
            VisibilityBits.SetOn(empire.Bit);
            ExploitationBits.SetOn(empire.Bit);
        }
        else if (Type == Luxury)
        {
            ExploitationBits.SetOn(empire.Bit);
        }
        if (Unlocked != null)
        {
            Unlocked(this, new EventArgs());
        }
    }

    /// <summary>
    /// Strategic resources start hidden and unusable for every empire, while luxury starts visible
    /// to all but unusable. Any other type leaves both fields as they were.
    /// </summary>
    internal void InitializeBitFields()
    {
        Diagnostics.Assert(Type != null, "[Resource] InitializeBitFields : the variable Type is null.");
        if (Type == StrategicResource)
        {
            VisibilityBits.ClearField();
            ExploitationBits.ClearField();
        }
        else if (Type == Luxury)
        {
            VisibilityBits.FillField();
            ExploitationBits.ClearField();
        }
    }
}
