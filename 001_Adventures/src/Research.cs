/*
 * Tracks one empire's progress toward a single technology. RemainingCost is the technology's cost
 * for Empire minus Progress, and both BoostCost and Boost are derived from it. ReadXml restores
 * only Boosted and Progress, because the owning queue resolves the technology and order from the
 * same element's attributes before calling it. WriteXml emits all four attributes.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using Cyrotor;
using UnityEngine;


public class Research : IXmlSerializable
{
    const float BoostMultiplier = 0.333333f;


    const float BoostExponent = 1.25f;


    const float BoostRatio = 0.5f;


    /// <summary>
    /// Example: a RemainingCost of 300 gives 300 × 0.333333 ≈ 100, and 100 raised to 1.25 ≈ 316.
    /// </summary>
    public float BoostCost
    {
        get { return (float)Mathf.Pow((RemainingCost) * BoostMultiplier, BoostExponent); }
    }


    public bool Boosted
    {
        get;
        private set;
    }


    public Empire Empire
    {
        get;
        set;
    }


    /// <summary>
    /// Taken from the first constructor parameter when it is a string; a parameter of any other
    /// type, or an empty array, yields null.
    /// </summary>
    public string Order
    {
        get
        {
            if (Parameters != null && Parameters.Length > 0)
                return Parameters[0] as string;
            return null;
        }
    }


    public object[] Parameters
    {
        get;
        private set;
    }


    public float Progress
    {
        get;
        set;
    }


    /// <summary>
    /// Recomputed on each read, so it follows any change to Empire.
    /// </summary>
    public float RemainingCost
    {
        get { return Technology.GetCost(Empire, null) - Progress; }
    }


    public Technology Technology
    {
        get;
        private set;
    }


    public Research(Technology techno, Empire empire, params object[] parameters)
    {
        Technology = techno;
        Parameters = parameters;
        Empire = empire;

        Boosted = false;
        Progress = 0;
    }


    #region IXmlSerializable

    public virtual System.Xml.Schema.XmlSchema GetSchema()
    {
        return (null);
    }


    /// <summary>
    /// Convert turns a missing attribute into false or 0. Skip moves the reader past this element,
    /// and that is what lets the queue's read loop advance.
    /// </summary>
    public void ReadXml(System.Xml.XmlReader reader)
    {
        reader.MoveToContent();

        this.Boosted = Convert.ToBoolean(reader.GetAttribute("Boosted"));
        this.Progress = (float)Convert.ToDouble(reader.GetAttribute("Progress"));

        reader.Skip();
    }


    public void WriteOuterXml(System.Xml.XmlWriter writer, string elementName = null)
    {
        Diagnostics.Assert(null != writer);
        writer.WriteStartElement(!string.IsNullOrEmpty(elementName) ? elementName : "Research");
        WriteXml(writer);
        writer.WriteEndElement();
	}


    public void WriteXml(System.Xml.XmlWriter writer)
    {
        writer.WriteAttributeString("Technology", this.Technology.Name);
        writer.WriteAttributeString("Order", Order);
        // The R format keeps the float exact across a save and load.
        writer.WriteAttributeString("Progress", Progress.ToString("R"));
        writer.WriteAttributeString("Boosted", Boosted.ToString());
    }

    #endregion IXmlSerializable


    /// <summary>
    /// Closes half the remaining gap, and only once. A cost of 200 with Progress 40 becomes 40 +
    /// 160 × 0.5 = 120; further calls do nothing.
    /// </summary>
    public void Boost()
    {
        if ((!Boosted))
        {
            this.Progress = this.Progress + ((Technology.GetCost(Empire, null) - Progress) * BoostRatio);
            Boosted = true;
        }
    }
}
