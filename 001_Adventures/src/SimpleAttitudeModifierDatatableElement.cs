/*
 * Describes a simple attitude modifier whose Value and Trend, each with a weighting coefficient,
 * are read from XML attributes of a SimpleDiplomaticAttitudeModifier element.
 */
using Cyrotor;
using System;
using System.Xml.Serialization;
[Serializable]
[XmlRoot("SimpleDiplomaticAttitudeModifier")]
[XmlType("SimpleDiplomaticAttitudeModifier")]
public class SimpleAttitudeModifierDatatableElement : AttitudeModifierDatatableElement
{
    public SimpleAttitudeModifierDatatableElement()
    {
    }
    [XmlAttribute("Value")]
    public float Value { get; set; }
    [XmlAttribute("ValueWeightingCoef")]
    public float ValueWeightingCoef { get; set; }
    [XmlAttribute("Trend")]
    public float Trend { get; set; }
    [XmlAttribute("TrendWeightingCoef")]
    public float TrendWeightingCoef { get; set; }
}
